/*
 * Reads and writes lists of translation entries as either CSV or gettext PO text. The format
 * string "po" selects PO, and any other value selects CSV. Writers emit UTF-8 without a byte order
 * mark. Readers load the whole file and map either the CSV columns id, source, translation and
 * comments, or the PO msgctxt, msgid and msgstr, onto EntryRow fields. Gather also calls
 * ParseCsvCells directly for its string tables.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Cultured.Pipeline;

public static class Formats
{
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    public static string ExtFor(string format) => format == "po" ? ".po" : ".csv";

    public static List<EntryRow> ReadEntries(string format, string path) =>
        format == "po" ? ParsePo(File.ReadAllText(path)) : ReadCsv(path);

    public static void WriteEntries(string format, string path, IReadOnlyList<EntryRow> rows)
    {
        string text = format == "po" ? WritePoString(rows) : WriteCsvString(rows);
        File.WriteAllText(path, text, Utf8NoBom);
    }

    private static List<EntryRow> ReadCsv(string path)
    {
        var rows = ParseCsvCells(File.ReadAllText(path));
        var result = new List<EntryRow>();
        if (rows.Count == 0) return result;
        var header = rows[0];
        // Finds a header column case-insensitively and returns -1 when it is absent. Get then
        // returns an empty string for -1 or for a short row, so missing columns read as empty and
        // column order does not matter.
        int Col(string name)
        {
            for (int i = 0; i < header.Count; i++)
                if (string.Equals(header[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }
        int id = Col("id"), src = Col("source"), tr = Col("translation"), cm = Col("comments");
        for (int r = 1; r < rows.Count; r++)
        {
            var cells = rows[r];
            string Get(int i) => (i < 0 || i >= cells.Count) ? "" : cells[i];
            result.Add(new EntryRow { Id = Get(id), Source = Get(src), Translation = Get(tr), Comments = Get(cm) });
        }
        return result;
    }

    private static string WriteCsvString(IReadOnlyList<EntryRow> rows)
    {
        var sb = new StringBuilder();
        sb.Append("\"id\",\"source\",\"translation\",\"comments\"\n");
        foreach (var r in rows)
            sb.Append(Q(r.Id)).Append(',').Append(Q(r.Source)).Append(',').Append(Q(r.Translation)).Append(',').Append(Q(r.Comments)).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Every value is quoted and inner quotes are doubled, so commas and newlines survive, and null
    /// becomes an empty quoted cell. Example: say "hi" is written as "say ""hi""".
    /// </summary>
    internal static string Q(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>Parse CSV text into rows of cells (RFC 4180, lenient about CRLF). First row is the header.</summary>
    public static List<List<string>> ParseCsvCells(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    // A doubled quote emits one literal quote and skips the second. A lone quote
                    // closes quoting, and any later characters go into the same cell.
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else inQuotes = false;
                }
                else cell.Append(c);
            }
            else
            {
                // Outside quotes a carriage return is dropped and a newline ends the row, so CRLF
                // and LF files parse alike.
                if (c == '"') inQuotes = true;
                else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
                else if (c == '\r') { /* ignore */ }
                else if (c == '\n')
                {
                    row.Add(cell.ToString()); cell.Clear();
                    rows.Add(row); row = new List<string>();
                }
                else cell.Append(c);
            }
        }
        // Flushes a last row that has no trailing newline. Text ending in a newline produces no
        // extra empty row, and empty text yields no rows.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }

    /// <summary>
    /// Backslashes are escaped first so the ones added for quotes, newlines and tabs are not
    /// doubled again. Carriage returns are dropped, so CRLF is written as \n.
    /// </summary>
    private static string PoEscape(string? s) => (s ?? "")
        .Replace("\\", "\\\\").Replace("\"", "\\\"")
        .Replace("\r", "").Replace("\n", "\\n").Replace("\t", "\\t");

    /// <summary>
    /// Only \n, \t, \" and \\ are decoded. Any other backslash pair stays as written, so \x remains
    /// two characters.
    /// </summary>
    private static string PoUnescape(string s) => Regex.Replace(s, @"\\(.)", m => m.Groups[1].Value switch
    {
        "n" => "\n",
        "t" => "\t",
        "\"" => "\"",
        "\\" => "\\",
        _ => m.Value
    });

    private static string WritePoString(IReadOnlyList<EntryRow> rows)
    {
        var sb = new StringBuilder();
        // PO header with no msgctxt marks the file as UTF-8 so translators see the right encoding.
        sb.Append("msgid \"\"\nmsgstr \"\"\n\"Content-Type: text/plain; charset=UTF-8\\n\"\n\n");
        foreach (var r in rows)
        {
            if (!string.IsNullOrEmpty(r.Comments))
                sb.Append("#. ").Append(Regex.Replace(r.Comments, @"[\r\n]+", " ")).Append('\n');
            sb.Append("msgctxt \"").Append(PoEscape(r.Id)).Append("\"\n");
            sb.Append("msgid \"").Append(PoEscape(r.Source)).Append("\"\n");
            sb.Append("msgstr \"").Append(PoEscape(r.Translation)).Append("\"\n\n");
        }
        return sb.ToString();
    }

    private static readonly Regex PoCtx = new(@"^msgctxt\s+""([\s\S]*)""$");
    private static readonly Regex PoId = new(@"^msgid\s+""([\s\S]*)""$");
    private static readonly Regex PoStr = new(@"^msgstr\s+""([\s\S]*)""$");
    private static readonly Regex PoCont = new(@"^""([\s\S]*)""$");

    /// <summary>Parse a .po file. msgstr "" entries round-trip as empty (meaning untranslated).</summary>
    public static List<EntryRow> ParsePo(string text)
    {
        var entries = new List<EntryRow>();
        // Blocks split on blank or whitespace-only lines. The header block has an empty msgid and
        // no msgctxt, so the check below drops it.
        foreach (var block in Regex.Split(text, @"\r?\n\s*\r?\n"))
        {
            string? ctx = null, id = null, str = null;
            string collecting = "";
            foreach (var raw in Regex.Split(block, @"\r?\n"))
            {
                var line = raw.Trim();
                // Every comment line, including the "#." lines written above, is skipped, so
                // Comments always reads back empty.
                if (line.Length == 0 || line.StartsWith('#')) continue;
                Match m;
                if ((m = PoCtx.Match(line)).Success) { ctx = PoUnescape(m.Groups[1].Value); collecting = "ctx"; }
                else if ((m = PoId.Match(line)).Success) { id = PoUnescape(m.Groups[1].Value); collecting = "id"; }
                else if ((m = PoStr.Match(line)).Success) { str = PoUnescape(m.Groups[1].Value); collecting = "str"; }
                else if ((m = PoCont.Match(line)).Success)
                {
                    string v = PoUnescape(m.Groups[1].Value);
                    if (collecting == "ctx") ctx += v;
                    else if (collecting == "id") id += v;
                    else if (collecting == "str") str += v;
                }
            }
            // Id falls back to msgid when there is no msgctxt, so PO files without contexts still
            // get identifiers.
            if (ctx != null || !string.IsNullOrEmpty(id))
                entries.Add(new EntryRow { Id = ctx ?? id ?? "", Source = id ?? "", Translation = str ?? "", Comments = "" });
        }
        return entries;
    }
}
