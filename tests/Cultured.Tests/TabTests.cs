/*
 * Drives each dashboard tab with simulated input, then reads back the files the edit should have
 * changed: manifest.json, the import and export CSVs, the string-table CSVs and config.json. The
 * helpers read cell text out of table rows. Dashboard seeds a two-string manifest with French as a
 * target before opening. Host.All finds gadgets of a type under a panel, and Host.Dialog returns
 * the dialog window now open. Dialog steps therefore act inside that window and finish with OK,
 * Save or Cancel.
 */
using System.Text.Json.Nodes;
using Cultured.Pipeline;
using YoYoStudio.GUI;
using YoYoStudio.GUI.Gadgets;

namespace Cultured.Tests;

/// <summary>Jobs 7 to 12, 15, 16 and 18: the tabs' editing, driven as a user would.</summary>
public class TabTests
{
    /// <summary>
    /// Label and TextBox cells give their visible text, a TextBox with null text gives "", and any
    /// other gadget, such as a button, gives "".
    /// </summary>
    private static string Text(GUIBase cell) => cell switch { Label l => l.Caption, TextBox t => t.Text ?? "", _ => "" };

    private static List<string> Column(TableGadget table, int column) => table.GetRows().Select(r => Text(r.Children[column])).ToList();

    /// <summary>
    /// Writes the two-string manifest and a config with "fr" as a target, then opens on the
    /// Dashboard tab. The second combo box on that panel is the language picker.
    /// </summary>
    private static (GUIBase Panel, ComboBox Languages, TableGadget Table) Dashboard(Host host)
    {
        host.Write("Cultured/manifest.json", Host.TwoStrings);
        host.Config("\"fr\"").Open();
        GUIBase panel = host.Tab("Dashboard");
        return (panel, Host.All<ComboBox>(panel)[1], Host.All<TableGadget>(panel).Single());
    }

    [Fact]
    public void Language_table_lists_native_first_flags_incomplete_languages_sorts_and_reloads()
    {
        using var host = new Host();
        var (panel, languages, table) = Dashboard(host);

        // French carries ⚠ and the "(!) 1" count because the seeded manifest leaves one string
        // untranslated.
        Assert.Equal(new[] { "English - en (native)", "⚠ French - fr" }, languages.Items.Select(Text));
        Assert.Contains("Label \"(!) 1\"", host.Screen());
        Assert.Equal(new[] { "Start", "Quit" }, Column(table, 1));

        // The first click sorts ascending (Quit, Start) and renames the header "Source  ▲".
        // Clicking that header sorts descending (Start, Quit).
        Host.Click(panel, "Source");
        Assert.Equal(new[] { "Quit", "Start" }, Column(table, 1));
        Host.Click(panel, "Source  ▲");
        Assert.Equal(new[] { "Start", "Quit" }, Column(table, 1));

        // Inserts menu::Help and stamps the file ahead so the next frame reloads it. The reloaded
        // table reads Start, Quit, Help, so the descending sort survives the reload rather than
        // falling back to manifest order (Start, Help, Quit).
        string manifest = host.Write("Cultured/manifest.json", Host.TwoStrings.Replace("\"menu::Quit\"", "\"menu::Help\": { \"text\": \"Help\" }, \"menu::Quit\""));
        File.SetLastWriteTimeUtc(manifest, DateTime.UtcNow.AddMinutes(1));
        host.Frame();
        Assert.Equal(new[] { "Start", "Quit", "Help" }, Column(table, 1));
    }

    [Fact]
    public void Editing_a_translation_saves_the_manifest_and_patches_the_import_and_export_files()
    {
        using var host = new Host();
        var rows = new List<EntryRow> { new() { Id = "menu::Start", Translation = "Démarrer" }, new() { Id = "menu::Quit" } };
        // Both folders get the same French CSV, with Start translated and Quit empty, so the test
        // can check that one edit patches both files.
        foreach (string dir in new[] { "import", "export" })
        {
            Directory.CreateDirectory(Path.Combine(host.CulturedDir, dir));
            Formats.WriteEntries("csv", Path.Combine(host.CulturedDir, dir, "fr.csv"), rows);
        }
        var (_, languages, table) = Dashboard(host);

        Input.Choose(languages, 1);
        // With French chosen, column 2 holds the translation box. Row 1 is menu::Quit.
        Input.Type((TextBox)table.GetRows()[1].Children[2], "Quitter");

        Assert.Equal("Quitter", Manifest.Load(Path.Combine(host.CulturedDir, "manifest.json")).Single(r => r.Id == "menu::Quit").Translations["fr"]);
        foreach (string dir in new[] { "import", "export" })
            Assert.Equal(new[] { "Démarrer", "Quitter" }, Formats.ReadEntries("csv", Path.Combine(host.CulturedDir, dir, "fr.csv")).Select(r => r.Translation));
        // Filling the only missing translation removes the incomplete count from the screen.
        Assert.DoesNotContain("(!) 1", host.Screen());
    }

    [Fact]
    public void An_unlocked_comment_is_edited_and_saved_while_a_locked_one_is_read_only()
    {
        using var host = new Host();
        var (_, _, table) = Dashboard(host);

        // With no target language chosen, column 2 holds the comment. Row 0's is a Label, which is
        // read-only, while row 1's is an editable TextBox.
        Assert.IsType<Label>(table.GetRows()[0].Children[2]);
        Input.Type((TextBox)table.GetRows()[1].Children[2], "Leaves the game");

        Assert.Equal("Leaves the game", Manifest.Load(Path.Combine(host.CulturedDir, "manifest.json")).Single(r => r.Id == "menu::Quit").Comments);
    }

    [Fact]
    public void String_table_cells_rows_and_order_are_written_back_to_the_CSV()
    {
        using var host = new Host().Config();
        string csv = host.Write("Cultured/StringTables/ui.csv", "\"Key\",\"NativeText\"\n\"a\",\"Alpha\"\n\"b\",\"Beta\"\n");
        host.Open();
        GUIBase tables = host.Tab("String Tables");
        TableGadget table = Host.All<TableGadget>(tables).Single();
        // Joins each CSV row's cells with "=", so an empty row added by Add Row reads "=".
        List<string> Keys() => Csv.Load(csv).Rows.Select(r => string.Join("=", r)).ToList();

        Input.Type((TextBox)table.GetRows()[0].Children[2], "Alpha!");
        Assert.Equal(new[] { "a=Alpha!", "b=Beta" }, Keys());
        Host.Click(tables, "Add Row");
        Assert.Equal(new[] { "a=Alpha!", "b=Beta", "=" }, Keys());
        // Column 3 of each row is its delete button.
        Input.Click((Button)table.GetRows()[0].Children[3]);
        Assert.Equal(new[] { "b=Beta", "=" }, Keys());
        // Dragging row 1 to row 0 reorders the CSV rows as well as the table.
        Input.Drag(table, 1, 0);
        Assert.Equal(new[] { "=", "b=Beta" }, Keys());
    }

    [Fact]
    public void New_Table_creates_a_CSV_refusing_a_path_and_Delete_Table_removes_it_after_the_confirm()
    {
        using var host = new Host().Config().Open();
        GUIBase tables = host.Tab("String Tables");
        void NewTable(string name)
        {
            Host.Click(tables, "New Table");
            Input.Type(Host.All<TextBox>(host.Dialog()).Single(), name);
            Host.Click(host.Dialog(), "OK");
        }

        // A name containing a slash is refused with a message, and no file is written.
        NewTable("a/b");
        Assert.Contains("'a/b' is not a valid file name.", host.Screen());
        NewTable("menu");
        string csv = Path.Combine(host.CulturedDir, "StringTables", "menu.csv");
        // A new table holds only the header row.
        Assert.Equal("\"Key\",\"NativeText\"\n", File.ReadAllText(csv));

        Host.Click(tables, "Delete Table");
        Host.Click(host.Dialog(), "OK");
        Assert.False(File.Exists(csv));
    }

    [Fact]
    public void Ranges_editors_write_global_and_per_language_ranges_and_Cancel_writes_nothing()
    {
        using var host = new Host().Config("\"fr\"").Open();
        GUIBase fonts = host.Tab("Composite Fonts");
        List<Button> pencils = Host.All<Button>(fonts).Where(b => b.Label == "✎").ToList();

        Input.Click(pencils[0]);
        Window editor = host.Dialog();
        List<TextBox> boxes = Host.All<TextBox>(editor);
        // Adds the range 65-70 and the single code 48. "xy" becomes 120-121, the codes of x and y.
        // Removing the first listed entry then drops 48, as the saved array shows.
        Input.Type(boxes[0], "65");
        Input.Type(boxes[1], "70");
        Host.Click(editor, "Add range");
        Input.Type(boxes[2], "48");
        Host.Click(editor, "Add code");
        Input.Type(boxes[3], "xy");
        Host.Click(editor, "Add from text");
        Input.Click(Host.All<Button>(Host.All<TableGadget>(editor).Single().GetRows()[0]).Single());
        Host.Click(editor, "Save");
        Assert.Equal("[\"65-70\",\"120-121\"]", host.ReadConfig()["fonts"]!["default_ranges"]!.ToJsonString());

        // Picking the second language in the fonts combo sends the second pencil to French's own
        // ranges rather than the defaults.
        Input.Choose(Host.All<ComboBox>(fonts)[0], 1);
        Input.Click(pencils[1]);
        Host.Click(host.Dialog(), "ASCII");
        Host.Click(host.Dialog(), "Save");
        Assert.Equal("[\"32-126\"]", host.ReadConfig()["fonts"]!["language_ranges"]!["fr"]!.ToJsonString());

        string before = host.Read("Cultured/config.json");
        Input.Click(pencils[0]);
        Host.Click(host.Dialog(), "Digits");
        List<TextBox> rangeBoxes = Host.All<TextBox>(host.Dialog());
        // The reopened editor starts from the saved 65-70 and 120-121, which is 6 + 2 glyphs. The
        // range 2147483646-2147483647 (int.MaxValue at the top) counts as 2 glyphs. Expecting 4
        // ranges and 20 glyphs therefore leaves one 10-glyph range for Digits.
        Input.Type(rangeBoxes[0], "2147483646");
        Input.Type(rangeBoxes[1], "2147483647");
        Host.Click(host.Dialog(), "Add range");
        Assert.Contains("4 ranges · 20 glyphs total", host.Screen(host.Dialog()));
        Host.Click(host.Dialog(), "Cancel");
        Assert.Equal(before, host.Read("Cultured/config.json"));

        // Adding a composite font and reopening the dashboard must not lose or show the French
        // ranges written earlier.
        Host.Click(fonts, "Add Composite Font");
        Input.Type(Host.All<TextBox>(host.Dialog()).Single(), "Main");
        Host.Click(host.Dialog(), "OK");
        Assert.Equal("[\"32-126\"]", host.ReadConfig()["fonts"]!["language_ranges"]!["fr"]!.ToJsonString());
        host.Dashboard.Close(eWindowCloseReason.UserClosed);
        host.Open();
        host.Tab("Composite Fonts");
        Assert.DoesNotContain("language_ranges", host.Screen());
        Assert.Equal("{\"fr\":[\"32-126\"]}", host.ReadConfig()["fonts"]!["language_ranges"]!.ToJsonString());
    }

    [Fact]
    public void Number_formats_write_a_new_languages_defaults_at_once_and_save_edits()
    {
        using var host = new Host().Config("\"fr\"").Open();
        // Adding French as a target writes its default number format to config.json before any
        // edit.
        Assert.Equal("{\"decimal\":\",\",\"group\":\" \"}", host.ReadConfig()["number_format"]!["fr"]!.ToJsonString());
        TableGadget table = Host.All<TableGadget>(host.Tab("Number Formats")).Single();

        Input.Type((TextBox)table.GetRows()[1].Children[1], ".");
        // Index 2 of the style combo saves as "indian", and the new key is added after the
        // existing ones.
        Input.Choose((ComboBox)table.GetRows()[1].Children[3], 2);

        Assert.Equal("{\"decimal\":\".\",\"group\":\" \",\"style\":\"indian\"}", host.ReadConfig()["number_format"]!["fr"]!.ToJsonString());
    }

    [Fact]
    public void Languages_tab_sets_native_targets_region_mappings_and_aliases()
    {
        using var host = new Host().Config("\"fr\"").Open();
        GUIBase languages = host.Tab("Languages");
        ComboBox Combo(string display) => Host.All<ComboBox>(languages).First(c => Text(c.DisplayGadget!) == display);

        Input.Click(Host.All<Button>(languages).First(b => b.Label == "+"));
        // The first entry in the add-language dialog is fr-CA.
        Input.Choose(Host.All<ComboBox>(host.Dialog()).Single(), 1);
        Host.Click(host.Dialog(), "OK");
        Assert.Equal("[\"fr\",\"fr-CA\"]", host.ReadConfig()["languages"]!.ToJsonString());

        // Row 0's button removes fr once the confirm dialog is accepted.
        Input.Click((Button)Host.All<TableGadget>(languages)[0].GetRows()[0].Children[1]);
        Host.Click(host.Dialog(), "OK");
        Assert.Equal("[\"fr-CA\"]", host.ReadConfig()["languages"]!.ToJsonString());

        Host.Click(languages, "Add mapping");
        Input.Click(Host.All<Button>(languages).Last(b => b.Label == "+"));
        GUIBase alias = Host.All<TableGadget>(languages)[2].GetRows()[0];
        // Choosing 3 and 2 in the alias row's two combos gives the alias fr-CA → fr seen in the
        // config.
        Input.Choose((ComboBox)alias.Children[0], 3);
        Input.Choose((ComboBox)alias.Children[2], 2);
        // Choosing index 0 in the combo now showing "en - English" sets native to "de".
        Input.Choose(Combo("en - English"), 0);

        JsonNode config = host.ReadConfig();
        Assert.Equal("de", (string?)config["native"]);
        Assert.Equal("{\"fallback\":\"fr\",\"fr-ca\":\"fr-CA\"}", config["language_map"]!["regions"]!["fr"]!.ToJsonString());
        Assert.Equal("{\"fr-CA\":\"fr\"}", config["language_map"]!["aliases"]!.ToJsonString());

        // A region value that is a number rather than a string makes the config unreadable to the
        // tab. It reports this, and the file must stay byte-for-byte unchanged.
        host.Config("\"fr\"", ", \"language_map\": { \"regions\": { \"fr\": { \"fr-be\": 5 } } }");
        string unreadable = host.Read("Cultured/config.json");
        host.Frame();
        Assert.Contains("Could not read config.json", host.Screen());
        Assert.Equal(unreadable, host.Read("Cultured/config.json"));
    }

    [Fact]
    public void Pipeline_order_lists_builtins_and_bat_steps_and_a_drag_saves_it()
    {
        using var host = new Host().Config();
        host.Write("Cultured/pipeline/zz.bat", "echo zz\n");
        host.Open();
        TableGadget table = Host.All<TableGadget>(host.Tab("Pipeline")).Single();
        // The three built-in steps come first, then each .bat in the pipeline folder, named
        // without its extension.
        Assert.Equal(new[] { "gather", "transfer", "compile", "zz" }, Column(table, 1));

        // Moving zz from row 3 to row 0 saves the whole order at once.
        Input.Drag(table, 3, 0);

        Assert.Equal("[\"zz\",\"gather\",\"transfer\",\"compile\"]", host.ReadConfig()["pipeline"]!.ToJsonString());
        Assert.Contains("Saved pipeline order (4 steps).", host.Screen());
    }
}
