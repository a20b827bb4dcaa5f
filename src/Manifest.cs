/*
 * Reads and edits manifest.json in two ways. The path-based Load turns each entry under "strings"
 * into a ManifestRow, while SetTranslation and SetComment parse the file as an editable JsonNode
 * tree, change one field of one entry and write the whole tree back. The pipeline-facing Load
 * wraps the row reader into a ManifestDoc keyed by id, and its Save rebuilds the file from that
 * doc. Every write ends in the private Save, which sets the output format.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace Cultured;

/// <summary>
/// Reader/writer for manifest.json.
///
/// Schema: { "version", "mod", "strings": { id: { "text", "file", "line",
/// "comment_locked", "comments", "translations": { LangCode: text } } } }
///
/// Writing goes through JsonNode and only touches the field being edited, so
/// the existing field order is preserved on round-trip.
/// </summary>
static class Manifest {
    /// <summary>Loads every row in entry order.</summary>
    public static List<ManifestRow> Load(string path) {
        var Rows = new List<ManifestRow>();

        using var Doc = JsonDocument.Parse(File.ReadAllText(path));

        // A document without a "strings" object yields an empty list rather than an error.
        if (!Doc.RootElement.TryGetProperty("strings", out var Strings) || Strings.ValueKind != JsonValueKind.Object) {
            return Rows;
        }

        foreach (var Prop in Strings.EnumerateObject()) {
            var Obj = Prop.Value;
            var Trans = new Dictionary<string, string>();

            // Only string-valued translations are kept, so a null or numeric value under a
            // language code is dropped from the row.
            if (Obj.TryGetProperty("translations", out var T) && T.ValueKind == JsonValueKind.Object) {
                foreach (var TProp in T.EnumerateObject()) {
                    if (TProp.Value.ValueKind == JsonValueKind.String) {
                        Trans[TProp.Name] = TProp.Value.GetString() ?? "";
                    }
                }
            }

            // Only a JSON true locks the comment; false, a missing key or the string "true" all
            // read as unlocked.
            var Locked = Obj.TryGetProperty("comment_locked", out var L) && L.ValueKind == JsonValueKind.True;

            Rows.Add(new ManifestRow(Prop.Name, ep(Obj, "text"), ep(Obj, "file"), ep(Obj, "line"), Locked, Trans) {
                Comments = ep(Obj, "comments")
            });
        }

        return Rows;
    }

    /// <summary>
    /// Returns the property when it is a JSON string and "" otherwise, so a missing field and one
    /// of another type look the same; a numeric "line" comes back as "".
    /// </summary>
    internal static string ep(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var V) && V.ValueKind == JsonValueKind.String ? V.GetString() ?? "" : "";

    /// <summary>Sets one translation in place; an empty value removes it.</summary>
    public static void SetTranslation(string path, string id, string lang, string value) {
        if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject Root) {
            return;
        }

        if (Root["strings"] is not JsonObject Strings) {
            return;
        }

        if (Strings[id] is not JsonObject Obj) {
            return;
        }

        // A missing or non-object "translations" value is replaced by a new empty object.
        if (Obj["translations"] is not JsonObject Translations) {
            Translations = new JsonObject();
            Obj["translations"] = Translations;
        }

        // Removing a language that is not present changes nothing, but the file is still rewritten
        // below.
        if (string.IsNullOrEmpty(value)) {
            Translations.Remove(lang);
        } else {
            Translations[lang] = value;
        }

        Save(Root, path);
    }

    /// <summary>
    /// Replaces the "comments" string on an entry.
    /// </summary>
    public static void SetComment(string path, string id, string value) {
        if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject Root) {
            return;
        }

        if (Root["strings"] is not JsonObject Strings) {
            return;
        }

        if (Strings[id] is not JsonObject Obj) {
            return;
        }

        Obj["comments"] = value ?? "";

        Save(Root, path);
    }

    /// <summary>
    /// The pipeline's view of WorkingDir/manifest.json; a missing file loads as an empty doc.
    /// </summary>
    public static Pipeline.ManifestDoc Load(Pipeline.PipelineContext ctx) {
        var Path = ManifestPath(ctx);
        var Doc = new Pipeline.ManifestDoc();

        if (!File.Exists(Path)) {
            return Doc;
        }

        // A manifest without a "version" key reads as version 1.
        Doc.Version = JsonNode.Parse(File.ReadAllText(Path))?["version"]?.GetValue<int>() ?? 1;

        foreach (var Row in Load(Path)) {
            // Rows arrive in file order, so if an id appears twice the later entry replaces the
            // earlier one.
            Doc.Strings[Row.Id] = new Pipeline.ManifestEntry {
                Text = Row.Text, File = Row.File, Line = Row.Line, Comments = Row.Comments,
                CommentLocked = Row.CommentLocked, Translations = Row.Translations
            };
        }

        return Doc;
    }

    public static void Save(Pipeline.PipelineContext ctx, Pipeline.ManifestDoc doc) {
        // A fresh tree is built instead of editing the file, so each entry gets the fixed field
        // order below and only the fields ManifestEntry carries.
        var Strings = new JsonObject();

        foreach (var (Id, Entry) in doc.Strings) {
            Strings[Id] = new JsonObject {
                ["text"] = Entry.Text, ["file"] = Entry.File, ["line"] = Entry.Line,
                ["comment_locked"] = Entry.CommentLocked, ["comments"] = Entry.Comments,
                ["translations"] = new JsonObject(Entry.Translations.Select(T => KeyValuePair.Create(T.Key, (JsonNode?)T.Value)))
            };
        }

        Save(new JsonObject { ["version"] = doc.Version, ["strings"] = Strings }, ManifestPath(ctx));
    }

    static string ManifestPath(Pipeline.PipelineContext ctx) => System.IO.Path.Combine(ctx.WorkingDir, "manifest.json");

    static void Save(JsonObject Root, string path) {
        var Options = new JsonSerializerOptions {
            WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, TypeInfoResolver = new DefaultJsonTypeInfoResolver()
        };

        File.WriteAllText(path, Root.ToJsonString(Options) + "\n", new System.Text.UTF8Encoding(false));
    }
}
