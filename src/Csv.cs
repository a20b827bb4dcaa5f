using System.Text;
using Cultured.Pipeline;

namespace Cultured;

/// <summary>
/// The quoted CSV of string tables and round trip files: read through
/// <see cref="Formats.ParseCsvCells"/>, written with every cell quoted, UTF-8 without BOM.
/// </summary>
static class Csv {
    /// <summary>First row is the header; an empty file has an empty header and no rows.</summary>
    public static (string[] Header, List<string[]> Rows) Load(string path) {
        var Cells = Formats.ParseCsvCells(File.ReadAllText(path));

        if (Cells.Count == 0) {
            return (Array.Empty<string>(), new List<string[]>());
        }

        return (Cells[0].ToArray(), Cells.Skip(1).Select(Row => Row.ToArray()).ToList());
    }

    public static void Save(string path, string[] header, IEnumerable<string[]> rows) {
        var Text = new StringBuilder();

        foreach (var Row in rows.Prepend(header)) {
            Text.Append(string.Join(",", Row.Select(Formats.Q))).Append('\n');
        }

        File.WriteAllText(path, Text.ToString(), new UTF8Encoding(false));
    }
}
