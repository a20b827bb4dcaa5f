/*
 * Reads a JSON config file into node trees and writes back one section at a time. Each static
 * Write method re-parses the file, or starts from an empty object if the file is missing or its
 * root is not an object. It then rebuilds only its own key and saves the whole tree through
 * SaveRoot, so keys it does not touch keep their values. Readers return empty results when the
 * file or section is absent, except Read, which requires an existing object file. The nested
 * classes carry font, sprite and number-format rows between each reader and its writer. Sprite
 * composites are stored under a key taken from the native-language entry, so that writer needs the
 * native language.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace Cultured;

/// <summary>
/// Reads and writes the Cultured settings in the project's existing config.json. Each
/// writer patches only the keys it is responsible for and leaves every other key
/// exactly as it is.
/// </summary>
internal sealed class CulturedConfig
{
    /// <summary>
    /// Both composite readers take this key as the flag rather than as a language entry, so a
    /// language literally named auto_tag cannot be stored in a composite.
    /// </summary>
    private const string AutoTagKey = "auto_tag";

    /// <summary>
    /// NumberFormatDefault yields only "indian" or "", and the synthesized fallback row in
    /// ReadNumberFormats uses "thousands".
    /// </summary>
    public static readonly string[] NumberStyles = new[] { "thousands", "indian" };

    /// <summary>Default <c>number_format</c> (decimal, group) per primary language. Languages
    /// not listed default to "." / ",".</summary>
    private static readonly Dictionary<string, (string Decimal, string Group)> NumberDefaults =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // comma-decimal: decimal ",", group "."
            ["de"] = (",", "."), ["nl"] = (",", "."), ["it"] = (",", "."), ["da"] = (",", "."),
            ["es"] = (",", "."), ["pt"] = (",", "."), ["tr"] = (",", "."), ["id"] = (",", "."),
            ["ro"] = (",", "."), ["hr"] = (",", "."), ["sl"] = (",", "."), ["el"] = (",", "."),
            ["bg"] = (",", "."), ["ca"] = (",", "."), ["is"] = (",", "."), ["vi"] = (",", "."),
            // comma-decimal, space group
            ["fr"] = (",", " "), ["ru"] = (",", " "), ["pl"] = (",", " "), ["cs"] = (",", " "),
            ["sk"] = (",", " "), ["hu"] = (",", " "), ["sv"] = (",", " "), ["fi"] = (",", " "),
            ["nb"] = (",", " "), ["nn"] = (",", " "), ["no"] = (",", " "), ["uk"] = (",", " "),
            ["lt"] = (",", " "), ["lv"] = (",", " "), ["et"] = (",", " "),
            // dot-decimal, comma group
            ["en"] = (".", ","), ["ja"] = (".", ","), ["ko"] = (".", ","), ["zh"] = (".", ","),
            ["th"] = (".", ","), ["he"] = (".", ","), ["ms"] = (".", ","), ["ar"] = (".", ","),
        };

    /// <summary>
    /// Reads config.json. The format is lower-cased and defaults to "csv"; the native
    /// language defaults to "en".
    /// </summary>
    public static CulturedConfig Read(string path)
    {
        // A missing file throws from File.ReadAllText, and a root that is an array, a scalar or
        // null raises InvalidDataException.
        var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                   ?? throw new InvalidDataException("config.json is not a JSON object.");

        // Maps each name under language_codes to a code string; a value that is a string of
        // another JSON kind makes GetValue throw.
        var codes = new Dictionary<string, string>();
        if (root["language_codes"] is JsonObject codeMap)
        {
            foreach (var (name, node) in codeMap)
            {
                // A null value maps the name to itself. For example, {"French":"fr","en":null}
                // gives French→fr and en→en.
                codes[name] = node?.GetValue<string>() ?? name;
            }
        }

        // "CSV" becomes "csv". A missing or empty native becomes "en", but a non-string format or
        // native throws.
        return new CulturedConfig
        {
            Format = (root["format"]?.GetValue<string>() ?? "csv").ToLowerInvariant(),
            Native = root["native"]?.GetValue<string>() is { Length: > 0 } native ? native : "en",
            Languages = ReadStringArray(root, "languages"),
            Pipeline = ReadStringArray(root, "pipeline"),
            LanguageCodes = codes,
        };
    }

    /// <summary>
    /// Rewrites only config.json's <c>pipeline</c> key, leaving every other key intact.
    /// </summary>
    public static void WritePipeline(string path, IReadOnlyList<string> steps)
    {
        // A file whose content parses to something other than an object is replaced by a fresh
        // object when saved.
        var root = File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj
            ? obj : new JsonObject();
        var arr = new JsonArray();
        foreach (var s in steps)
        {
            arr.Add(s);
        }
        // Replaces the whole array with the steps in their given order; an empty list writes []
        // rather than removing the key.
        root["pipeline"] = arr;
        SaveRoot(path, root);
    }

    /// <summary>
    /// Name is the key under fonts. The flag defaults of true match the defaults ReadCompositeFonts
    /// applies when the keys are absent.
    /// </summary>
    public sealed class CompositeFont
    {
        public string Name { get; set; } = "";
        public List<FontEntry> Entries { get; } = new();   // language → native font file
        public List<string> Ranges { get; } = new();        // default Unicode ranges (fallback)
        public bool ManageGlyphs { get; set; } = true;
        public bool AutoTag { get; set; } = true;
    }

    public sealed class FontEntry
    {
        public string Language { get; set; } = "";
        public string Font { get; set; } = "";               // native font name (may be "")
    }

    public sealed class CompositeSprite
    {
        /// <summary>
        /// The language match ignores case, and only the first matching entry counts; later
        /// duplicates are ignored.
        /// </summary>
        private SpriteEntry? NativeEntry(string nativeLanguage) =>
            Entries.FirstOrDefault(e => string.Equals(e.Language, nativeLanguage, StringComparison.OrdinalIgnoreCase));

        /// <summary>The native language's sprite name, or "" when there is none.</summary>
        public string Source(string nativeLanguage) => NativeEntry(nativeLanguage)?.Sprite ?? "";

        /// <summary>The key the composite is stored under: the native entry's sprite, with its
        /// subimage appended when it is above zero; "" when there is no native sprite.</summary>
        public string Identity(string nativeLanguage)
        {
            var native = NativeEntry(nativeLanguage);
            // A native entry whose sprite is empty is treated the same as no native entry, so the
            // composite gets no identity.
            if (native == null || string.IsNullOrEmpty(native.Sprite))
            {
                return "";
            }
            return SpriteEntry.MakeIdentity(native.Sprite, native.Subimage);
        }

        /// <summary>
        /// Holds one entry per language. WriteCompositeSprites drops entries with a blank language
        /// or an empty sprite.
        /// </summary>
        public List<SpriteEntry> Entries { get; } = new();   // language → sprite
        public bool AutoTag { get; set; } = true;
    }

    public sealed class SpriteEntry
    {
        public string Language { get; set; } = "";
        public string Sprite { get; set; } = "";              // locale-map sprite name (may be "")
        public int Subimage { get; set; }                     // 0 = whole sprite; else frame index

        /// <summary>
        /// ("flag", 0) gives "flag" and ("flag", 3) gives "flag:3". A negative subimage is treated
        /// like 0.
        /// </summary>
        public static string MakeIdentity(string sprite, int subimage)
        {
            if (subimage <= 0)
            {
                return sprite;
            }
            return $"{sprite}:{subimage}";
        }
    }

    // ---- fonts (composites) ----

    /// <summary>Reads the <c>fonts.&lt;name&gt;</c> objects as composite fonts; non-object values
    /// under <c>fonts</c> and <c>fonts.language_ranges</c> are skipped.</summary>
    public static List<CompositeFont> ReadCompositeFonts(string path)
    {
        var list = new List<CompositeFont>();
        // A missing file or a missing or non-object fonts section yields an empty list instead of
        // throwing.
        if (!(File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root
              && root["fonts"] is JsonObject fonts))
        {
            return list;
        }
        foreach (var (name, node) in fonts)
        {
            // The default_ranges array is skipped because it is not an object, and language_ranges
            // is skipped by name.
            if (node is not JsonObject comp || name == "language_ranges")
            {
                continue;
            }
            var c = new CompositeFont { Name = name };
            List<string>? ranges = null;
            // The nullable locals let keys that are absent, or that are not booleans, fall back to
            // true after the loop.
            bool? managed = null, autoTag = null;
            foreach (var (key, value) in comp)
            {
                // Only an array counts as ranges. A string-valued default_ranges falls through to
                // the last branch and becomes a font entry.
                if (key == "default_ranges" && value is JsonArray arr)
                {
                    ranges = ReadRangeArray(arr);
                }
                else if (key == "manage_glyphs")
                {
                    managed = ReadBool(value);
                }
                else if (key == AutoTagKey)
                {
                    autoTag = ReadBool(value);
                }
                else if (value?.GetValueKind() == JsonValueKind.String)
                {
                    c.Entries.Add(new FontEntry { Language = key, Font = value.GetValue<string>() });
                }
            }
            c.Ranges.AddRange(ranges ?? new List<string>());
            c.ManageGlyphs = managed ?? true;
            c.AutoTag = autoTag ?? true;
            list.Add(c);
        }
        return list;
    }

    public static void WriteCompositeFonts(string path, IReadOnlyList<CompositeFont> composites)
    {
        var root = File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj
            ? obj : new JsonObject();
        if (root["fonts"] is not JsonObject fonts)
        {
            fonts = new JsonObject();
            root["fonts"] = fonts;
        }
        // Only object-valued entries are composites; of the other keys under fonts,
        // default_ranges (an array) is left because it is not an object, and language_ranges
        // (an object) is left by name.
        foreach (var nameKey in fonts.Where(kv => kv.Value is JsonObject && kv.Key != "language_ranges").Select(kv => kv.Key).ToList())
        {
            fonts.Remove(nameKey);
        }
        foreach (var c in composites)
        {
            // A composite with a blank name is not written, so it disappears from the file.
            if (string.IsNullOrWhiteSpace(c.Name))
            {
                continue;
            }
            var comp = new JsonObject();
            foreach (var e in c.Entries)
            {
                if (!string.IsNullOrWhiteSpace(e.Language))
                {
                    // If two entries share a language, the later one's font wins.
                    comp[e.Language] = e.Font ?? "";
                }
            }
            // Ranges are trimmed and blank ones are dropped. A list of only blanks still writes an
            // empty default_ranges array.
            if (c.Ranges.Count > 0)
            {
                var arr = new JsonArray();
                foreach (var r in c.Ranges)
                {
                    if (!string.IsNullOrWhiteSpace(r))
                    {
                        arr.Add(r.Trim());
                    }
                }
                comp["default_ranges"] = arr;
            }
            // Both flags are always written, even at their default of true.
            comp["manage_glyphs"] = c.ManageGlyphs;
            comp[AutoTagKey] = c.AutoTag;
            // If two composites share a name, the later one replaces the earlier.
            fonts[c.Name] = comp;
        }
        SaveRoot(path, root);
    }

    /// <summary>The file-level default Unicode ranges (<c>fonts.default_ranges</c>).</summary>
    public static List<string> ReadGlobalRanges(string path)
    {
        if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root
            && root["fonts"] is JsonObject fonts)
        {
            // A missing or non-array default_ranges gives an empty list, because ReadRangeArray
            // accepts null.
            return ReadRangeArray(fonts["default_ranges"] as JsonArray);
        }
        return [];
    }

    public static void WriteGlobalRanges(string path, IReadOnlyList<string> ranges)
    {
        var root = File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj
            ? obj : new JsonObject();
        // A fonts value that is not an object is replaced by a new object, and its old content is
        // lost.
        var fonts = root["fonts"] as JsonObject ?? new JsonObject();
        var arr = new JsonArray();
        foreach (var r in ranges)
        {
            if (!string.IsNullOrWhiteSpace(r))
            {
                arr.Add(r.Trim());
            }
        }
        fonts["default_ranges"] = arr;
        root["fonts"] = fonts;
        SaveRoot(path, root);
    }

    /// <summary>Per-language Unicode ranges (<c>fonts.language_ranges</c>).</summary>
    public static Dictionary<string, List<string>> ReadLanguageRanges(string path)
    {
        // Keys that differ only by case collapse into one entry, and the later one in the file
        // wins. A non-array value becomes an empty list.
        var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root
            && root["fonts"] is JsonObject fonts
            && fonts["language_ranges"] is JsonObject langs)
        {
            foreach (var (key, node) in langs)
            {
                map[key] = ReadRangeArray(node as JsonArray);
            }
        }
        return map;
    }

    public static void WriteLanguageRanges(string path,
        IReadOnlyDictionary<string, List<string>> ranges)
    {
        var root = File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj
            ? obj : new JsonObject();
        var fonts = root["fonts"] as JsonObject ?? new JsonObject();
        // Built from scratch, so languages left out of the argument are removed. For example,
        // {"ja":[" 4E00-9FFF "," "],"ko":[]} writes {"ja":["4E00-9FFF"]}.
        var langs = new JsonObject();
        foreach (var (lang, list) in ranges)
        {
            if (string.IsNullOrWhiteSpace(lang) || list.Count == 0)
            {
                continue;
            }
            var arr = new JsonArray();
            foreach (var r in list)
            {
                if (!string.IsNullOrWhiteSpace(r))
                {
                    arr.Add(r.Trim());
                }
            }
            if (arr.Count > 0)
            {
                langs[lang] = arr;
            }
        }
        // Written even when empty, which leaves "language_ranges": {} in place.
        fonts["language_ranges"] = langs;
        root["fonts"] = fonts;
        SaveRoot(path, root);
    }

    // ---- sprites (composites) ----

    /// <summary>Reads the <c>sprites.&lt;name&gt;</c> objects as composite sprites.</summary>
    public static List<CompositeSprite> ReadCompositeSprites(string path)
    {
        var list = new List<CompositeSprite>();
        if (!(File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root
              && root["sprites"] is JsonObject sprites))
        {
            return list;
        }
        foreach (var (name, node) in sprites)
        {
            // Non-object values are skipped here, and WriteCompositeSprites also leaves them in
            // the file.
            if (node is not JsonObject comp)
            {
                continue;
            }
            // The composite's key in the file is not kept. WriteCompositeSprites recomputes it
            // from the native entry, so the key changes if the native sprite or language changes.
            var c = new CompositeSprite();
            bool? autoTag = null;
            foreach (var (key, value) in comp)
            {
                if (key == AutoTagKey)
                {
                    autoTag = ReadBool(value);
                    continue;
                }
                // Object form {"sprite":..,"subimage":..}. An entry with an empty sprite is
                // dropped, and a subimage that is missing or not a number becomes 0.
                if (value is JsonObject obj)
                {
                    var sprite = obj["sprite"]?.GetValue<string>() ?? "";
                    if (!string.IsNullOrEmpty(sprite))
                    {
                        int sub = obj["subimage"]?.GetValueKind() == JsonValueKind.Number
                            ? obj["subimage"]!.GetValue<int>() : 0;
                        c.Entries.Add(new SpriteEntry { Language = key, Sprite = sprite, Subimage = sub });
                    }
                }
                else if (value?.GetValueKind() == JsonValueKind.String)
                {
                    c.Entries.Add(new SpriteEntry { Language = key, Sprite = value.GetValue<string>() });
                }
            }
            c.AutoTag = autoTag ?? true;
            list.Add(c);
        }
        return list;
    }

    public static void WriteCompositeSprites(string path, string nativeLanguage,
        IReadOnlyList<CompositeSprite> composites)
    {
        var root = File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj
            ? obj : new JsonObject();
        if (root["sprites"] is not JsonObject sprites)
        {
            sprites = new JsonObject();
            root["sprites"] = sprites;
        }
        // Removes every object-valued composite before writing, so composites not in the argument
        // are deleted; non-object values stay.
        foreach (var nameKey in sprites.Where(kv => kv.Value is JsonObject).Select(kv => kv.Key).ToList())
        {
            sprites.Remove(nameKey);
        }
        foreach (var c in composites)
        {
            var identity = c.Identity(nativeLanguage);
            // Composites without a native sprite are not written. Two composites with the same
            // identity overwrite each other, and the later one wins.
            if (string.IsNullOrWhiteSpace(identity))
            {
                continue;
            }
            var comp = new JsonObject();
            foreach (var e in c.Entries)
            {
                if (string.IsNullOrWhiteSpace(e.Language) || string.IsNullOrEmpty(e.Sprite))
                {
                    continue;
                }
                // Writes the object form only when there is a frame. For example, Sprite "flag"
                // with Subimage 2 gives {"sprite":"flag","subimage":2}, and Subimage 0 gives
                // "flag"; ReadCompositeSprites reads both forms back.
                comp[e.Language] = e.Subimage > 0
                    ? new JsonObject { ["sprite"] = e.Sprite, ["subimage"] = e.Subimage }
                    : e.Sprite;
            }
            comp[AutoTagKey] = c.AutoTag;
            sprites[identity] = comp;
        }
        SaveRoot(path, root);
    }

    // ---- number formats (<c>number_format</c>: language → decimal / group / style) ----

    /// <summary>The <c>number_format</c> decimal / group / style defaults for a language.</summary>
    public static (string Decimal, string Group, string Style) NumberFormatDefault(string code)
    {
        // Uses the subtag before the first hyphen: "pt-BR" gives (",", ".", ""), and a null code
        // becomes "". Underscore forms such as "pt_BR" are not split, so they miss the table.
        var primary = (code ?? "").Split('-')[0];
        // Hindi uses the Indian digit-group style.
        string style = string.Equals(primary, "hi", StringComparison.OrdinalIgnoreCase) ? "indian" : "";
        // "hi" is not in the table, so "hi-IN" gives (".", ",", "indian").
        if (NumberDefaults.TryGetValue(primary, out var sep))
        {
            return (sep.Decimal, sep.Group, style);
        }
        return (".", ",", style);
    }

    public sealed class NumberFormat
    {
        public string Language { get; set; } = "";
        public string Decimal { get; set; } = "";
        public string Group { get; set; } = "";
        public string Style { get; set; } = "";
    }

    public static List<NumberFormat> ReadNumberFormats(string path)
    {
        var list = new List<NumberFormat>();
        if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root
            && root["number_format"] is JsonObject nf)
        {
            // Non-object values under number_format are skipped, and missing fields read as "".
            foreach (var (lang, node) in nf)
            {
                if (node is JsonObject f)
                {
                    list.Add(new NumberFormat
                    {
                        Language = lang,
                        Decimal = f["decimal"]?.GetValue<string>() ?? "",
                        Group = f["group"]?.GetValue<string>() ?? "",
                        Style = f["style"]?.GetValue<string>() ?? "",
                    });
                }
            }
        }
        // Pin the "default" fallback row first; add it (at "." / ",") if it's missing.
        var fallback = list.FirstOrDefault(r => r.Language == "default");
        // The "default" match is case-sensitive. A synthesized row has style "thousands", unlike
        // NumberFormatDefault's "".
        if (fallback == null)
        {
            list.Insert(0, new NumberFormat { Language = "default", Decimal = ".", Group = ",", Style = "thousands" });
        }
        else
        {
            // Moves the first "default" row to index 0; any further "default" rows stay where they
            // were.
            list.Remove(fallback);
            list.Insert(0, fallback);
        }
        return list;
    }

    public static void WriteNumberFormats(string path, IReadOnlyList<NumberFormat> rows)
    {
        var root = File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj
            ? obj : new JsonObject();
        // Rebuilt from the rows, so languages not passed in are removed. Rows with a duplicate
        // language overwrite earlier ones, and a row with all fields empty writes {}.
        var nf = new JsonObject();
        foreach (var r in rows)
        {
            if (string.IsNullOrWhiteSpace(r.Language))
            {
                continue;
            }
            var f = new JsonObject();
            if (!string.IsNullOrEmpty(r.Decimal))
            {
                f["decimal"] = r.Decimal;
            }
            if (!string.IsNullOrEmpty(r.Group))
            {
                f["group"] = r.Group;
            }
            if (!string.IsNullOrEmpty(r.Style))
            {
                f["style"] = r.Style;
            }
            nf[r.Language] = f;
        }
        root["number_format"] = nf;
        SaveRoot(path, root);
    }

    /// <summary>Patches only <c>format</c> in config.json, leaving every other key intact.</summary>
    public static void WriteFormat(string path, string format)
    {
        var root = File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj
            ? obj : new JsonObject();
        // Stored exactly as given; only Read lower-cases the format.
        root["format"] = format;
        SaveRoot(path, root);
    }

    /// <summary>Patches only <c>native</c> in config.json, leaving every other key intact.</summary>
    public static void WriteNative(string path, string native)
    {
        var root = File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj
            ? obj : new JsonObject();
        root["native"] = native;
        SaveRoot(path, root);
    }

    /// <summary>Patches only <c>languages</c> in config.json.</summary>
    public static void WriteLanguages(string path, IReadOnlyList<string> languages)
    {
        var root = File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj
            ? obj : new JsonObject();
        var arr = new JsonArray();
        foreach (var l in languages)
        {
            arr.Add(l);
        }
        // Replaces the whole array; passing an empty list writes [].
        root["languages"] = arr;
        SaveRoot(path, root);
    }

    /// <summary>Reads <c>language_map.aliases</c>: source tag → variant, in file order.</summary>
    public static List<(string From, string To)> ReadAliases(string path)
    {
        var list = new List<(string, string)>();
        if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root
            && root["language_map"] is JsonObject map
            && map["aliases"] is JsonObject aliases)
        {
            foreach (var (from, node) in aliases)
            {
                // A null value becomes "", while a non-string value makes GetValue throw.
                list.Add((from, node?.GetValue<string>() ?? ""));
            }
        }
        return list;
    }

    /// <summary>Reads <c>language_map.regions</c> as (locale, tag, text) triples.</summary>
    public static List<(string Locale, string Tag, string Text)> ReadRegions(string path)
    {
        var regions = new List<(string, string, string)>();
        if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root
            && root["language_map"] is JsonObject map
            && map["regions"] is JsonObject all)
        {
            // Flattens each locale bucket into triples, in file order; non-object buckets are
            // skipped.
            foreach (var (locale, node) in all)
            {
                if (node is not JsonObject bucket)
                {
                    continue;
                }
                foreach (var (tag, tn) in bucket)
                {
                    regions.Add((locale, tag, tn?.GetValue<string>() ?? ""));
                }
            }
        }
        return regions;
    }

    /// <summary>Patches only <c>language_map.aliases</c>/<c>.regions</c> in config.json, leaving every
    /// other key intact.</summary>
    public static void WriteLanguageMap(string path,
        IReadOnlyList<(string From, string To)> aliases,
        IReadOnlyList<(string Locale, string Tag, string Text)> regions)
    {
        var root = File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj
            ? obj : new JsonObject();
        // Keeps other keys under language_map, but aliases and regions are rebuilt entirely from
        // the arguments.
        var map = root["language_map"] as JsonObject ?? new JsonObject();
        var a = new JsonObject();
        foreach (var (from, to) in aliases)
        {
            if (!string.IsNullOrWhiteSpace(from))
            {
                // For a duplicate From, the later alias wins. A null target is written as "".
                a[from] = to ?? "";
            }
        }
        map["aliases"] = a;
        var r = new JsonObject();
        foreach (var (locale, tag, text) in regions)
        {
            if (string.IsNullOrWhiteSpace(locale) || string.IsNullOrWhiteSpace(tag))
            {
                continue;
            }
            // Triples are regrouped by locale. For example, (en,a,x), (fr,b,y), (en,c,z) give
            // {"en":{"a":"x","c":"z"},"fr":{"b":"y"}}.
            if (r[locale] is not JsonObject bucket)
            {
                bucket = new JsonObject();
                r[locale] = bucket;
            }
            bucket[tag] = text ?? "";
        }
        map["regions"] = r;
        root["language_map"] = map;
        SaveRoot(path, root);
    }

    /// <summary>Reads a JSON boolean; <c>null</c> when the value is absent or not a boolean,
    /// so the caller can substitute its own default.</summary>
    private static bool? ReadBool(JsonNode? node) => node?.GetValueKind() switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    /// <summary>
    /// Numbers are kept as their JSON text, so 255 becomes "255". Null items and blank strings are
    /// dropped, but strings are not trimmed here. Other kinds, such as booleans, make GetValue
    /// throw.
    /// </summary>
    private static List<string> ReadRangeArray(JsonArray? array)
    {
        var list = new List<string>();
        if (array == null)
        {
            return list;
        }
        foreach (var item in array)
        {
            if (item == null)
            {
                continue;
            }
            var r = item.GetValueKind() == JsonValueKind.Number
                ? item.ToJsonString()
                : item.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(r))
            {
                list.Add(r);
            }
        }
        return list;
    }

    /// <summary>The JSON-serializer options every config write uses: indented, with the
    /// <see cref="DefaultJsonTypeInfoResolver"/>.</summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
    };

    private static void SaveRoot(string path, JsonObject root)
    {
        // Rewrites the whole file as indented UTF-8 without a byte-order mark, with a trailing
        // newline.
        File.WriteAllText(path, root.ToJsonString(WriteOptions) + Environment.NewLine,
            new UTF8Encoding(false));
    }

    /// <summary>
    /// Null items are skipped and non-string items make GetValue throw. A missing or non-array key
    /// gives an empty list.
    /// </summary>
    private static List<string> ReadStringArray(JsonObject root, string key)
    {
        var list = new List<string>();
        if (root[key] is JsonArray array)
        {
            foreach (var item in array)
            {
                if (item != null)
                {
                    list.Add(item.GetValue<string>());
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Rewrites format and languages in place and drops working_dir / project_dir, leaving
    /// every other key exactly as it is.
    /// </summary>
    public void Write(string path)
    {
        // Writes only format and languages. Native, Pipeline and LanguageCodes are not saved by
        // this method.
        var root = File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj
            ? obj : new JsonObject();
        root.Remove("working_dir");
        root.Remove("project_dir");
        root["format"] = Format;
        var arr = new JsonArray();
        foreach (var l in Languages)
        {
            arr.Add(l);
        }
        root["languages"] = arr;
        SaveRoot(path, root);
    }

    /// <summary>
    /// These defaults match the fallbacks Read applies to a missing format or native.
    /// </summary>
    public string Format { get; set; } = "csv";
    public string Native { get; set; } = "en";
    public List<string> Languages { get; set; } = new();

    /// <summary>Ordered conversion pipeline steps, or empty for the default pipeline.</summary>
    public List<string> Pipeline { get; set; } = new();
    /// <summary>
    /// Filled by Read from language_codes, name to code; nothing in this class writes it back.
    /// </summary>
    public Dictionary<string, string> LanguageCodes { get; set; } = new();
}
