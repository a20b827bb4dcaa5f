/*
 * Writes one translation into an existing source file, choosing the format by extension. .po files
 * are edited line by line; other files go through Csv.Load and Csv.Save, and are saved only when
 * the value changes.
 */
using System.Text;

namespace Cultured;

/// <summary>
/// Writes one id+translation back into a round trip source without touching
/// anything else in the file. Format is picked by extension: .po for gettext
/// files, CSV for everything else.
///
/// A missing file is skipped silently.
/// </summary>
static class RoundTripFile {
    public static void SetTranslation(string path, string id, string translation) {
        if (!File.Exists(path)) {
            return;
        }

        if (path.EndsWith(".po", StringComparison.OrdinalIgnoreCase)) {
            SetPo(path, id, translation);
        } else {
            SetCsv(path, id, translation);
        }
    }

    static void SetCsv(string path, string id, string translation) {
        var (Header, Rows) = Csv.Load(path);

        if (Header.Length == 0) {
            return;
        }

        // Headers match case-insensitively, so "ID" and "Translation" are found; without both,
        // nothing is written.
        var IdCol = Array.FindIndex(Header, h => string.Equals(h, "id", StringComparison.OrdinalIgnoreCase));
        var TransCol = Array.FindIndex(Header, h => string.Equals(h, "translation", StringComparison.OrdinalIgnoreCase));

        if (IdCol < 0 || TransCol < 0) {
            return;
        }

        // Only the first row with an exactly matching id is handled; the method returns after it.
        foreach (var Row in Rows) {
            if (IdCol >= Row.Length || Row[IdCol] != id) {
                continue;
            }

            if (TransCol < Row.Length && Row[TransCol] != translation) {
                Row[TransCol] = translation;
                Csv.Save(path, Header, Rows);
            }

            return;
        }
    }

    static void SetPo(string path, string id, string translation) {
        var Lines = File.ReadAllText(path).Replace("\r\n", "\n").Split('\n').ToList();
        // The id is escaped like the file's msgctxt values, so id a"b is searched as msgctxt
        // "a\"b".
        var Needle = "msgctxt \"" + PoEscape(id) + "\"";

        for (var i = 0; i < Lines.Count; i++) {
            if (Lines[i].Trim() != Needle) {
                continue;
            }

            for (var j = i + 1; j < Lines.Count; j++) {
                var Trimmed = Lines[j].TrimStart();

                // A blank line or the next msgctxt ends the entry, so another entry's msgstr is
                // never touched.
                if (Trimmed.Length == 0 || Trimmed.StartsWith("msgctxt ")) {
                    return;
                }

                if (Trimmed.StartsWith("msgstr ")) {
                    Lines[j] = "msgstr \"" + PoEscape(translation) + "\"";

                    // Drop any continuation lines the multi-line msgstr used to occupy.
                    while (j + 1 < Lines.Count && Lines[j + 1].TrimStart().StartsWith("\"")) {
                        Lines.RemoveAt(j + 1);
                    }

                    // CRLFs were normalized on read, so the file is written back with \n line
                    // endings.
                    File.WriteAllText(path, string.Join("\n", Lines), new UTF8Encoding(false));

                    return;
                }
            }

            return;
        }
    }

    static string PoEscape(string s) => (s ?? "")
       .Replace("\\", "\\\\")
       .Replace("\"", "\\\"")
       .Replace("\r", "")
       .Replace("\n", "\\n")
       .Replace("\t", "\\t");
}
