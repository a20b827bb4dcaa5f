/*
 * Manifest data that Gather loads and saves: a version number and entries keyed by ordinal string
 * key, each with location, comment and translations.
 */
namespace Cultured.Pipeline;

public sealed class ManifestEntry
{
    public string Text = "";
    public string File = "";
    public string Line = "";
    public string Comments = "";
    public bool CommentLocked;
    public Dictionary<string, string> Translations = new Dictionary<string, string>(StringComparer.Ordinal);
}

public sealed class ManifestDoc
{
    public int Version = 1;
    public Dictionary<string, ManifestEntry> Strings = new Dictionary<string, ManifestEntry>(StringComparer.Ordinal);
}
