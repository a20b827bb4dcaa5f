/*
 * Runs the built-in Transfer and Compile steps, the Report and the ConvertFormat run, each reading
 * config.json and manifest.json afresh from the working directory on every call. Transfer merges
 * imported translations into the manifest and writes the export files; Compile packs the manifest
 * into datafiles/loc.bin; Report counts untranslated ids and lists duplicate keys; ConvertFormat
 * moves import and export files between the CSV and PO formats. StepConfig supplies the shared
 * lookups, and the empty string it returns for a missing translation is what every step treats as
 * untranslated.
 */
namespace Cultured.Pipeline;

/// <summary>The config.json beside the manifest, and the target languages it names (the native one aside).</summary>
internal static class StepConfig
{
    public static CulturedConfig Read(PipelineContext ctx) => CulturedConfig.Read(Path.Combine(ctx.WorkingDir, "config.json"));

    /// <summary>
    /// Keeps the order of config.Languages, e.g. Languages [en, fr, de] with Native en gives fr,
    /// de; Native need not be listed, since Compile writes it first regardless.
    /// </summary>
    public static IEnumerable<string> Targets(CulturedConfig config) => config.Languages.Where(l => l != config.Native);

    /// <summary>
    /// An absent language key and an empty translation both come back as "", so no caller can tell
    /// them apart.
    /// </summary>
    public static string Translation(ManifestEntry entry, string language) => entry.Translations.GetValueOrDefault(language, "");
}

/// <summary>
/// import/&lt;lang&gt; translations into the manifest for ids it holds; then export/&lt;lang&gt;
/// written with one row per manifest string.
/// </summary>
public static class Transfer
{
    public static void Run(PipelineContext ctx)
    {
        CulturedConfig config = StepConfig.Read(ctx);
        string ext = Formats.ExtFor(config.Format);
        ManifestDoc doc = Manifest.Load(ctx);
        Directory.CreateDirectory(Path.Combine(ctx.WorkingDir, "export"));
        foreach (string lang in StepConfig.Targets(config))
        {
            int imported = 0;
            // The import file must carry the configured format's extension; a file in the other
            // format is not read until ConvertFormat rewrites it.
            string importPath = Path.Combine(ctx.WorkingDir, "import", lang + ext);
            if (File.Exists(importPath))
            {
                foreach (EntryRow row in Formats.ReadEntries(config.Format, importPath))
                {
                    // Empty translations are skipped so an import cannot clear a stored one, and
                    // ids the manifest lacks are dropped; a repeated id keeps its last non-empty
                    // row but is counted each time.
                    if (row.Translation.Length == 0 || !doc.Strings.TryGetValue(row.Id, out var entry)) continue;
                    entry.Translations[lang] = row.Translation;
                    imported++;
                }
            }
            Formats.WriteEntries(config.Format, Path.Combine(ctx.WorkingDir, "export", lang + ext), doc.Strings
                .Select(s => new EntryRow { Id = s.Key, Source = s.Value.Text, Translation = StepConfig.Translation(s.Value, lang), Comments = s.Value.Comments })
                .ToList());
            Log.Info($"Transfer: {lang}: {imported} imported, {doc.Strings.Count} exported");
        }
        // Saved once after every language; an exception partway leaves earlier export files
        // written but nothing imported saved.
        Manifest.Save(ctx, doc);
    }
}

/// <summary>
/// datafiles/loc.bin: the native code, the language count, then per language its code, its count
/// and the id/text pairs (every text for the native language, the non-empty translations for the others).
/// </summary>
public static class Compile
{
    public static void Run(PipelineContext ctx)
    {
        CulturedConfig config = StepConfig.Read(ctx);
        ManifestDoc doc = Manifest.Load(ctx);
        // The native list takes every manifest text, empty ones included, so its count always
        // equals the manifest's string count.
        var languages = new List<(string Code, List<(string Id, string Text)> Strings)>
        {
            (config.Native, doc.Strings.Select(s => (s.Key, s.Value.Text)).ToList())
        };
        foreach (string lang in StepConfig.Targets(config))
            languages.Add((lang, doc.Strings.Select(s => (s.Key, StepConfig.Translation(s.Value, lang))).Where(s => s.Item2.Length > 0).ToList()));

        string path = Path.Combine(ctx.ProjectDir, "datafiles", "loc.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // BinaryWriter writes each string with a 7-bit encoded length prefix and UTF-8 bytes, and
        // each int as four little-endian bytes; the native code appears twice, once in the header
        // and again as the first language's code.
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write(config.Native);
            writer.Write(languages.Count);
            foreach (var (code, strings) in languages)
            {
                writer.Write(code);
                writer.Write(strings.Count);
                foreach (var (id, text) in strings)
                {
                    writer.Write(id);
                    writer.Write(text);
                }
            }
        }
        Log.Info("Compile: " + string.Join(", ", languages.Select(l => $"{l.Code} {l.Strings.Count}")) + " strings into datafiles/loc.bin");
    }
}

/// <summary>Coverage per target language with the ids still untranslated, then duplicate keys; to report.txt and the log.</summary>
public static class Report
{
    public static void Run(PipelineContext ctx)
    {
        CulturedConfig config = StepConfig.Read(ctx);
        ManifestDoc doc = Manifest.Load(ctx);
        var lines = new List<string>();
        foreach (string lang in StepConfig.Targets(config))
        {
            // With 10 strings and 3 untranslated this gives "fr: 7/10 translated" followed by the
            // 3 ids, each indented by two spaces.
            var missing = doc.Strings.Where(s => StepConfig.Translation(s.Value, lang).Length == 0).Select(s => s.Key).ToList();
            lines.Add($"{lang}: {doc.Strings.Count - missing.Count}/{doc.Strings.Count} translated");
            lines.AddRange(missing.Select(id => "  " + id));
        }
        foreach (var (id, count) in Gather.FindDuplicateKeys(doc.Strings.Select(s => (s.Key, s.Value.Text))))
            lines.Add($"duplicate key \"{id}\" used for {count} different strings");
        // report.txt is overwritten on each run, not appended to.
        File.WriteAllLines(Path.Combine(ctx.WorkingDir, "report.txt"), lines);
        foreach (string line in lines) Log.Info(line);
    }
}

/// <summary>Rewrites every import/export file of the other format in the configured one, removing the old file.</summary>
public static class ConvertFormat
{
    public static void Run(PipelineContext ctx)
    {
        string format = StepConfig.Read(ctx).Format;
        string ext = Formats.ExtFor(format);
        foreach (string dir in new[] { "import", "export" }.Select(d => Path.Combine(ctx.WorkingDir, d)).Where(Directory.Exists))
        {
            foreach (string file in Directory.GetFiles(dir))
            {
                string old = Path.GetExtension(file).ToLowerInvariant();
                // Only .csv and .po files not already in the configured format are rewritten; with
                // the configured extension .po, fr.csv becomes fr.po and an existing fr.po is left
                // alone.
                if (old is not (".csv" or ".po") || old == ext) continue;
                string target = Path.ChangeExtension(file, ext);
                // The new file is written before the old one is deleted, so a failed read or write
                // leaves the source file in place.
                Formats.WriteEntries(format, target, Formats.ReadEntries(old.TrimStart('.'), file));
                File.Delete(file);
                Log.Detail($"{Path.GetFileName(file)} -> {Path.GetFileName(target)}");
            }
        }
    }
}
