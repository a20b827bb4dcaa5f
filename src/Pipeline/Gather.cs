/*
 * Scans a project for translatable strings and rebuilds the manifest from them. Run collects
 * matches from cultured(...) calls in .gml scripts, from listed instance variables in room .yy
 * files and from CSV string tables. It warns about keys reused for different texts, sorts the
 * matches and merges them with the manifest from Manifest.Load, keeping earlier translations and
 * unlocked comments per key. It then logs added and removed keys and saves the merged set, so the
 * saved manifest holds exactly the keys found in this run.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Cultured.Pipeline;

internal sealed class GatherMatch
{
    public string File = "";
    public string Line = "";
    public string Key = "";
    public string Text = "";
    public string Comments = "";
    public bool CommentLocked;
}

public static class Gather
{
    /// <summary>
    /// These patterns match only literal string arguments, with \" allowed inside a literal. The
    /// groups capture the raw literal contents.
    /// </summary>
    private static readonly Regex TwoArgs = new Regex("cultured\\(\"((?:\\\\\"|[^\"])*)\",\\s*\"((?:\\\\\"|[^\"])*)\"\\)", RegexOptions.Compiled);
    private static readonly Regex OneArg = new Regex("cultured\\(\"((?:\\\\\"|[^\"])*)\"\\)", RegexOptions.Compiled);
    private static readonly Regex LocComment = new Regex("//\\s*@cultured\\s*(.*)", RegexOptions.Compiled);

    private static readonly HashSet<string> ExcludedDirs = new HashSet<string>
        { ".claude", ".git", "node_modules" };

    private static readonly JsonDocumentOptions YyOptions = new JsonDocumentOptions
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>
    /// Backslashes are doubled before colons are escaped, so escaped text never contains "::" and
    /// FindDuplicateKeys can split the text off. Example: a::b becomes a\:\:b.
    /// </summary>
    private static string EscapeNative(string s) => (s ?? "").Replace("\\", "\\\\").Replace(":", "\\:");

    public static void Run(PipelineContext ctx)
    {
        var matches = new List<GatherMatch>();
        SearchGml(ctx.ProjectDir, ctx.ProjectDir, matches);

        var roomMatches = new List<GatherMatch>();
        SearchRooms(ctx.ProjectDir, roomMatches);

        // String tables come from the working directory, not the project directory, and a missing
        // folder adds nothing.
        var stMatches = SearchStringTables(Path.Combine(ctx.WorkingDir, "StringTables"));

        var all = new List<GatherMatch>();
        all.AddRange(matches);
        all.AddRange(roomMatches);
        all.AddRange(stMatches);

        Log.Info($"Gather: {all.Count} strings ({matches.Count} in scripts, {roomMatches.Count} in rooms, {stMatches.Count} in string tables)");
        WarnDuplicateKeys(all.Select(m => (m.Key, m.Text)));

        // Sorting by key, file and line fixes which occurrence of each key is kept. Line is
        // compared as text, so "10" sorts before "9".
        all.Sort((a, b) =>
        {
            int c = string.CompareOrdinal(a.Key, b.Key);
            if (c != 0) return c;
            c = string.CompareOrdinal(a.File, b.File);
            if (c != 0) return c;
            return string.CompareOrdinal(a.Line, b.Line);
        });

        ManifestDoc doc = Manifest.Load(ctx);

        var newStrings = new Dictionary<string, ManifestEntry>(StringComparer.Ordinal);
        foreach (var m in all)
        {
            // Only the first occurrence of each key after sorting becomes an entry, and later
            // duplicates are dropped.
            if (newStrings.ContainsKey(m.Key)) continue;
            doc.Strings.TryGetValue(m.Key, out var prev);
            // A locked marker comment always wins. Otherwise a previous unlocked, non-empty
            // manifest comment is kept. Example: when a @cultured line is removed, the entry was
            // locked before, so it takes the new empty comment.
            string mergedComment = (m.CommentLocked ? m.Comments
                : (prev != null && !prev.CommentLocked && !string.IsNullOrEmpty(prev.Comments) ? prev.Comments : m.Comments)) ?? "";
            // Translations carry over only by exact key, so editing the text, or moving the file
            // behind an autogen key, starts the entry with no translations.
            newStrings[m.Key] = new ManifestEntry
            {
                Text = m.Text,
                File = m.File ?? "",
                Line = m.Line ?? "",
                Comments = mergedComment,
                CommentLocked = m.CommentLocked,
                Translations = prev?.Translations ?? new Dictionary<string, string>(StringComparer.Ordinal)
            };
        }

        var prevKeys = new HashSet<string>(doc.Strings.Keys, StringComparer.Ordinal);
        var newKeys = new HashSet<string>(newStrings.Keys, StringComparer.Ordinal);
        var added = newKeys.Where(k => !prevKeys.Contains(k)).OrderBy(k => k, StringComparer.Ordinal).ToList();
        var removed = prevKeys.Where(k => !newKeys.Contains(k)).OrderBy(k => k, StringComparer.Ordinal).ToList();
        if (added.Count > 0 || removed.Count > 0)
        {
            Log.Info($"Gather: {added.Count} added, {removed.Count} removed");
            foreach (var k in added) Log.Detail("+ " + k);
            foreach (var k in removed) Log.Detail("- " + k);
        }

        // The loaded version number is kept, while the string set is replaced wholesale, which
        // removes keys no longer found.
        Manifest.Save(ctx, new ManifestDoc
        {
            Version = doc.Version,
            Strings = newStrings
        });
    }

    private static void SearchGml(string dir, string projectDir, List<GatherMatch> outp)
    {
        string[] entries;
        // An unreadable directory is logged and skipped, and scanning continues with its siblings.
        try { entries = Directory.GetFileSystemEntries(dir); }
        catch (Exception ex) { Log.Fail("could not read directory: " + ex.Message); return; }

        foreach (var path in entries)
        {
            string name = Path.GetFileName(path);
            if (ExcludedDirs.Contains(name)) continue;
            if (Directory.Exists(path))
                SearchGml(path, projectDir, outp);
            else if (Path.GetExtension(name) == ".gml")
                SearchFile(path, projectDir, outp);
        }
    }

    private static void SearchFile(string filePath, string projectDir, List<GatherMatch> outp)
    {
        string autoKey = FileAutoKey(filePath, projectDir);
        string text;
        try { text = File.ReadAllText(filePath); }
        catch { Log.Fail("could not read file " + filePath); return; }

        var lines = text.Split('\n');
        string? prev = null;
        bool inBlock = false;

        for (int i = 0; i < lines.Length; i++)
        {
            string raw = lines[i];
            string code = StripComments(raw, ref inBlock);

            string comment = "";
            bool locked = false;
            // The marker is looked for on the raw previous line, so it applies to every call on
            // this line. A marker with no text still locks an empty comment.
            if (prev != null)
            {
                var mc = LocComment.Match(prev);
                if (mc.Success)
                {
                    comment = mc.Groups[1].Value.Trim();
                    locked = true;
                }
            }

            foreach (Match mm in TwoArgs.Matches(code))
            {
                // Only \" is unescaped in captured literals, and other escapes stay as written in
                // both key and text.
                string k = mm.Groups[1].Value.Replace("\\\"", "\"");
                string t = mm.Groups[2].Value.Replace("\\\"", "\"");
                outp.Add(new GatherMatch
                {
                    File = filePath, Line = (i + 1).ToString(),
                    Key = k + "::" + EscapeNative(t), Text = t,
                    Comments = comment, CommentLocked = locked
                });
            }
            // Single-argument calls get a key from the file path. Example:
            // projectDir/scripts/ui/menu.gml with text Start gives
            // autogen::scripts_ui_menu::Start.
            foreach (Match m1 in OneArg.Matches(code))
            {
                string t = m1.Groups[1].Value.Replace("\\\"", "\"");
                outp.Add(new GatherMatch
                {
                    File = filePath, Line = (i + 1).ToString(),
                    Key = "autogen::" + autoKey + "::" + EscapeNative(t), Text = t,
                    Comments = comment, CommentLocked = locked
                });
            }

            prev = raw;
        }
    }

    private static string StripComments(string line, ref bool inBlock)
    {
        var sb = new System.Text.StringBuilder(line.Length);
        bool inString = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (inBlock)
            {
                if (ch == '*' && i + 1 < line.Length && line[i + 1] == '/') { inBlock = false; i++; }
                continue;
            }
            if (inString)
            {
                sb.Append(ch);
                // A backslash also copies the next character, so an escaped quote does not end the
                // string.
                if (ch == '\\' && i + 1 < line.Length) { sb.Append(line[i + 1]); i++; }
                else if (ch == '"') inString = false;
                continue;
            }
            if (ch == '"') { inString = true; sb.Append(ch); continue; }
            if (ch == '/' && i + 1 < line.Length && line[i + 1] == '/') break;
            if (ch == '/' && i + 1 < line.Length && line[i + 1] == '*') { inBlock = true; i++; continue; }
            sb.Append(ch);
        }
        return sb.ToString();
    }

    private static string FileAutoKey(string filePath, string projectDir)
    {
        string rel = Path.GetRelativePath(projectDir, filePath);
        if (rel.EndsWith(".gml", StringComparison.Ordinal))
            rel = rel[..^4];
        return rel.Replace('\\', '_').Replace('/', '_');
    }

    private static void SearchRooms(string dir, List<GatherMatch> outp)
    {
        string[] entries;
        try { entries = Directory.GetFileSystemEntries(dir); }
        catch (Exception ex) { Log.Fail("could not read directory: " + ex.Message); return; }

        foreach (var path in entries)
        {
            string name = Path.GetFileName(path);
            if (ExcludedDirs.Contains(name)) continue;
            if (Directory.Exists(path))
                SearchRooms(path, outp);
            else if (Path.GetExtension(name) == ".yy")
                SearchRoom(path, outp);
        }
    }

    private static void SearchRoom(string filePath, List<GatherMatch> outp)
    {
        JsonObject root;
        string roomName;
        try
        {
            // Trailing commas and comments are accepted. Parse errors log a warning, while
            // non-object JSON and files without $GMRoom are skipped silently.
            if (JsonNode.Parse(File.ReadAllText(filePath), documentOptions: YyOptions) is not JsonObject obj) return;
            root = obj;
        }
        catch { Log.Warn("could not parse room " + filePath); return; }

        if (!root.ContainsKey("$GMRoom")) return;
        roomName = root["%Name"]?.GetValue<string>() ?? "";

        var layers = root["layers"] as JsonArray ?? new JsonArray();
        foreach (var layerNode in layers)
        {
            var instances = layerNode?["instances"] as JsonArray ?? new JsonArray();
            foreach (var instNode in instances)
            {
                if (instNode is not JsonObject inst) continue;
                string? objName = inst["objectId"]?["name"]?.GetValue<string>();
                string? path = inst["objectId"]?["path"]?.GetValue<string>();

                var props = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
                var propsArr = inst["properties"] as JsonArray ?? new JsonArray();
                foreach (var p in propsArr)
                {
                    string? pname = p?["propertyId"]?["name"]?.GetValue<string>();
                    if (pname != null) props[pname] = p?["value"];
                }
                // Only instances with cultured_data contribute. Its first part is a group key and
                // the rest name the variables to extract. Example: "dialog, line1, line2" on
                // obj_npc in rm_town yields rm_town::obj_npc::dialog::line1 and
                // rm_town::obj_npc::dialog::line2.
                if (!props.TryGetValue("cultured_data", out var cdRaw)) continue;
                string cdStr = cdRaw?.GetValue<string>() ?? "";

                var parts = cdStr.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                if (parts.Count == 0) { Log.Warn($"room {roomName}: {objName} has empty cultured_data"); continue; }
                string groupKey = parts[0];

                for (int j = 1; j < parts.Count; j++)
                {
                    string varName = parts[j];
                    if (!props.ContainsKey(varName))
                    {
                        Log.Warn($"room {roomName}: {objName} cultured_data lists '{varName}' but no such instance variable exists");
                        continue;
                    }
                    // File records the object's resource path from objectId rather than the room
                    // file, and Line records the variable name.
                    outp.Add(new GatherMatch
                    {
                        File = path ?? "", Line = varName,
                        Key = $"{roomName}::{objName}::{groupKey}::{varName}",
                        Text = props[varName]?.GetValue<string>() ?? "",
                        Comments = ""
                    });
                }
            }
        }
    }

    private static List<GatherMatch> SearchStringTables(string dir)
    {
        var outp = new List<GatherMatch>();
        string[] files;
        // Only the folder's top level is scanned, and a failure to list it returns an empty list.
        try { files = Directory.GetFiles(dir); }
        catch { return outp; }

        foreach (var filePath in files)
        {
            if (!string.Equals(Path.GetExtension(filePath), ".csv", StringComparison.OrdinalIgnoreCase)) continue;
            string stem = Path.GetFileNameWithoutExtension(filePath);
            var cells = Formats.ParseCsvCells(File.ReadAllText(filePath));
            for (int r = 1; r < cells.Count; r++)
            {
                var row = cells[r];
                // Column 0 is the key, trimmed, and column 1 is the text, left untrimmed. Row 0 is
                // treated as the header and skipped.
                string k = (row.Count > 0 ? row[0] : "").Trim();
                string t = row.Count > 1 ? row[1] : "";
                // Rows with no key or with blank text are dropped. Only a row that has text but no
                // key gets a warning.
                if (k.Length == 0 || t.Trim().Length == 0)
                {
                    if (k.Length == 0 && t.Trim().Length != 0)
                        Log.Warn($"skipped keyless row in {stem}.csv line {r + 1}");
                    continue;
                }
                // Line is the 1-based row index counting the header, and the key is
                // stem::key::escaped text.
                outp.Add(new GatherMatch
                {
                    File = filePath, Line = (r + 1).ToString(),
                    Key = $"{stem}::{k}::{EscapeNative(t)}", Text = t,
                    Comments = ""
                });
            }
        }
        return outp;
    }

    /// <summary>
    /// Reports each group seen with more than one distinct text, along with that count. Example:
    /// menu::title::Start and menu::title::Begin give ("menu::title", 2).
    /// </summary>
    public static List<(string Id, int Count)> FindDuplicateKeys(IEnumerable<(string Key, string Text)> matches)
    {
        var seenByGroup = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var (key, text) in matches)
        {
            int splitIndex = -1;
            // The group is everything before the last "::", which is safe because text is escaped.
            // Keys whose last part is not the escaped text (room ids end in a variable name) are
            // left out, and so are autogen keys, because their text is part of the group.
            for (int i = key.Length - 2; i >= 0; i--)
            {
                if (key[i] == ':' && key[i + 1] == ':') { splitIndex = i; break; }
            }
            if (splitIndex < 0 || key[(splitIndex + 2)..] != EscapeNative(text)) continue;
            string groupKey = key[..splitIndex];
            if (groupKey.StartsWith("autogen::", StringComparison.Ordinal)) continue;
            if (!seenByGroup.TryGetValue(groupKey, out var set)) seenByGroup[groupKey] = set = new HashSet<string>();
            set.Add(text);
        }
        var result = new List<(string, int)>();
        foreach (var (id, texts) in seenByGroup)
            if (texts.Count > 1) result.Add((id, texts.Count));
        return result;
    }

    private static void WarnDuplicateKeys(IEnumerable<(string Key, string Text)> matches)
    {
        foreach (var (id, count) in FindDuplicateKeys(matches))
            Log.Warn($"duplicate key \"{id}\" used for {count} different strings");
    }
}
