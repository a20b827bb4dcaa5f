namespace Cultured.Pipeline;

/// <summary>One row of an import or export file, in either format.</summary>
public sealed class EntryRow
{
    public string Id = "";
    public string Source = "";
    public string Translation = "";
    public string Comments = "";
}
