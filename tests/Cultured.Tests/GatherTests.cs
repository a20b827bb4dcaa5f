/*
 * Runs the gather step straight from a PipelineContext, with no dashboard, and reads back the
 * manifest.json it writes. A second test round-trips entry files through Formats and
 * RoundTripFile. Host only supplies the temporary project and collects the log.
 */
using Cultured.Pipeline;

namespace Cultured.Tests;

/// <summary>Job 19 (gather) and the round trip patching that jobs 8 rests on.</summary>
public class GatherTests
{
    [Fact]
    public void Gather_collects_scripts_rooms_and_string_tables_into_the_manifest_and_keeps_translations()
    {
        using var host = new Host();
        // An @cultured comment above a keyed call, an unkeyed call, and a second text under the
        // key "title"; keyed ids come out as key::text, the unkeyed one as
        // autogen::scripts_main::Bye.
        host.Write("scripts/main.gml", "// @cultured Shown on the title\ndraw_text(0, 0, cultured(\"title\", \"Welcome\"));\nshow(cultured(\"Bye\"));\nshow(cultured(\"title\", \"Hello\"));\n");
        // The cultured_data value gives an id part, start, then the properties to collect, so ids
        // read room::object::start::property and hold the property values.
        host.Write("rooms/rm_title/rm_title.yy", """
            { "$GMRoom": "", "%Name": "rm_title", "layers": [ { "instances": [ {
              "objectId": { "name": "obj_button", "path": "objects/obj_button/obj_button.yy" },
              "properties": [ { "propertyId": { "name": "cultured_data" }, "value": "start, label, tooltip" },
                              { "propertyId": { "name": "label" }, "value": "Play" },
                              { "propertyId": { "name": "tooltip" }, "value": "Starts the game" }, ] } ] } ], }
            """);
        host.Write("Cultured/StringTables/ui.csv", "\"Key\",\"NativeText\"\n\"ok\",\"OK\"\n");
        var ctx = new PipelineContext(host.ProjectDir, host.CulturedDir);
        string manifest = Path.Combine(host.CulturedDir, "manifest.json");

        Gather.Run(ctx);

        var rows = Manifest.Load(manifest).ToDictionary(r => r.Id);
        Assert.Equal(new[] { "autogen::scripts_main::Bye", "rm_title::obj_button::start::label", "rm_title::obj_button::start::tooltip", "title::Hello", "title::Welcome", "ui::ok::OK" }, rows.Keys.Order());
        Assert.Equal("Play", rows["rm_title::obj_button::start::label"].Text);
        Assert.Equal(("Welcome", "Shown on the title", true), (rows["title::Welcome"].Text, rows["title::Welcome"].Comments, rows["title::Welcome"].CommentLocked));
        // Welcome and Hello share the key title, so exactly one warning names 2 strings.
        Assert.Equal(new[] { "  warning: duplicate key \"title\" used for 2 different strings" }, host.Log.Where(l => l.Contains("duplicate")));

        Manifest.SetTranslation(manifest, "title::Welcome", "fr", "Bienvenue");
        // The rewrite drops Bye, Hello and the @cultured comment; the second run must keep the
        // French text, unlock the comment and log Bye as removed.
        host.Write("scripts/main.gml", "draw_text(0, 0, cultured(\"title\", \"Welcome\"));\n");
        Gather.Run(ctx);

        rows = Manifest.Load(manifest).ToDictionary(r => r.Id);
        Assert.Equal("Bienvenue", rows["title::Welcome"].Translations["fr"]);
        Assert.False(rows["title::Welcome"].CommentLocked);
        Assert.Contains("  - autogen::scripts_main::Bye", host.Log);
    }

    [Theory]
    [InlineData("csv")]
    [InlineData("po")]
    public void SetTranslation_patches_only_the_matching_entry_of_a_file_the_pipeline_wrote(string format)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "fr." + format);
        Formats.WriteEntries(format, path, new List<EntryRow>
        {
            new() { Id = "a::A", Source = "A", Translation = "old", Comments = "note" },
            new() { Id = "b::B", Source = "B", Translation = "keep" },
        });

        // The new text holds quotes and a newline so both formats' escaping is exercised; only
        // a::A may change, and b::B keeps its place.
        RoundTripFile.SetTranslation(path, "a::A", "say \"hi\"\nthen");

        var rows = Formats.ReadEntries(format, path);
        Assert.Equal(new[] { "say \"hi\"\nthen", "keep" }, rows.Select(r => r.Translation));
        Assert.Equal(new[] { "a::A", "b::B" }, rows.Select(r => r.Id));
    }
}
