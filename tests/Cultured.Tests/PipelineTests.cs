/*
 * Drives the dashboard's run controls and checks the files each step writes and the lines it logs.
 * Run picks a step in the first combo of the Dashboard tab, clicks the run button, the first
 * button carrying an icon, and lets WaitForRun run frames until that button is enabled again.
 * Steps that are not built in come from .bat files in Cultured/pipeline; Host's static constructor
 * puts stubs/bin first on PATH and points ComSpec at stubs/bin/cmd.
 */
using Cultured.Pipeline;
using YoYoStudio.GUI;
using YoYoStudio.GUI.Gadgets;

namespace Cultured.Tests;

/// <summary>Jobs 5, 6, 17 and 20 to 24: the runner's steps through the dashboard's buttons.</summary>
public class PipelineTests
{
    /// <summary>Picks a step in the Dashboard's action combo ("" for All Stages), clicks run and waits.</summary>
    private static void Run(Host host, string step = "")
    {
        ComboBox steps = Host.All<ComboBox>(host.Tab("Dashboard")).First();
        host.Frame();
        // Index 0 is All Stages; a named step is found by its label, and a missing one gives -1,
        // which the assert reports with the name.
        int index = step == "" ? 0 : steps.Items.Select(i => ((Label)i).Caption).ToList().IndexOf(step);
        Assert.True(index >= 0, step + " is not offered");
        Input.Choose(steps, index);
        Input.Click(Host.All<Button>(host.Dashboard).First(b => b.Icon is not null));
        host.WaitForRun();
    }

    [Fact]
    public void All_stages_run_gather_transfer_and_compile_in_config_order_with_the_run_buttons_disabled()
    {
        using var host = new Host().Config("\"fr\"", pipeline: "\"gather\", \"compile\", \"transfer\"");
        host.Write("scripts/a.gml", "show(cultured(\"menu\", \"Start\"));");
        host.Open();
        var gate = new ManualResetEventSlim();
        // Log lines block on the gate, so the run cannot finish before the disabled state is
        // checked; this writer replaces Host's, and Dispose resets it.
        Log.Writer = line => { gate.Wait(); lock (host.Log) host.Log.Add(line); };

        // No step is chosen, so the combo's first item, All Stages, runs the config's pipeline
        // list.
        Input.Click(Host.All<Button>(host.Dashboard).First(b => b.Icon is not null));
        host.Frame();
        Assert.True(Host.Button(host.Dashboard, "Generate Report").RequestDisabled);
        gate.Set();
        host.WaitForRun();

        // The order is the config's gather, compile, transfer, not a fixed one.
        Assert.Equal(new[] { "Running gather", "Running compile", "Running transfer" }, host.Log.Where(l => l.StartsWith("Running")));
        Assert.Contains("\"menu::Start\"", host.Read("Cultured/export/fr.csv"));
        Assert.True(File.Exists(Path.Combine(host.ProjectDir, "datafiles", "loc.bin")));
        Assert.False(Host.Button(host.Dashboard, "Generate Report").RequestDisabled);
    }

    [Fact]
    public void Generate_Report_writes_coverage_untranslated_ids_and_duplicate_keys()
    {
        using var host = new Host().Config("\"fr\"");
        // Both strings share the key menu and only Start has French, giving 1/2 with Quit
        // untranslated.
        host.Write("Cultured/manifest.json", Host.TwoStrings);
        host.Open();

        Host.Click(host.Dashboard, "Generate Report");
        host.WaitForRun();

        string[] expected = { "fr: 1/2 translated", "  menu::Quit", "duplicate key \"menu\" used for 2 different strings" };
        Assert.Equal(expected, File.ReadAllLines(Path.Combine(host.CulturedDir, "report.txt")));
        Assert.Equal(expected, host.Log);
    }

    [Fact]
    public void Transfer_imports_translations_for_known_ids_and_exports_every_target_language()
    {
        using var host = new Host().Config("\"fr\", \"de\"");
        host.Write("Cultured/manifest.json", Host.TwoStrings);
        // One known id and one unknown; the unknown gone::x must not enter the manifest.
        var import = new List<EntryRow> { new() { Id = "menu::Quit", Translation = "Quitter" }, new() { Id = "gone::x", Translation = "X" } };
        Directory.CreateDirectory(Path.Combine(host.CulturedDir, "import"));
        Formats.WriteEntries("csv", Path.Combine(host.CulturedDir, "import", "fr.csv"), import);
        host.Open();

        Run(host, "transfer");

        var manifest = Manifest.Load(new PipelineContext(host.ProjectDir, host.CulturedDir));
        Assert.Equal("Quitter", manifest.Strings["menu::Quit"].Translations["fr"]);
        Assert.False(manifest.Strings.ContainsKey("gone::x"));
        var fr = Formats.ReadEntries("csv", Path.Combine(host.CulturedDir, "export", "fr.csv"));
        Assert.Equal(new[] { "Démarrer", "Quitter" }, fr.Select(r => r.Translation));
        // German has no translations, so both exported rows are empty.
        Assert.Equal(new[] { "", "" }, Formats.ReadEntries("csv", Path.Combine(host.CulturedDir, "export", "de.csv")).Select(r => r.Translation));
    }

    [Fact]
    public void Compile_writes_every_native_text_and_the_non_empty_translations_to_loc_bin()
    {
        using var host = new Host().Config("\"fr\"");
        host.Write("Cultured/manifest.json", Host.TwoStrings);
        host.Open();

        Run(host, "compile");

        // Layout as read: native code "en", then 2 language blocks, each a code, an entry count
        // and id/text pairs; en holds both strings, fr only Start, since Quit's French is empty.
        using var reader = new BinaryReader(File.OpenRead(Path.Combine(host.ProjectDir, "datafiles", "loc.bin")));
        Assert.Equal("en", reader.ReadString());
        Assert.Equal(2, reader.ReadInt32());
        Assert.Equal(("en", 2), (reader.ReadString(), reader.ReadInt32()));
        Assert.Equal(new[] { "menu::Start", "Start", "menu::Quit", "Quit" }, Enumerable.Range(0, 4).Select(_ => reader.ReadString()));
        Assert.Equal(("fr", 1), (reader.ReadString(), reader.ReadInt32()));
        Assert.Equal(("menu::Start", "Démarrer"), (reader.ReadString(), reader.ReadString()));
        // After the compile, the dashboard must drop its "Pipeline run needed" notice.
        host.Frame();
        Assert.DoesNotContain("Pipeline run needed", host.Screen());
    }

    [Fact]
    public void A_custom_bat_step_runs_in_the_Cultured_folder_and_its_output_goes_to_the_log()
    {
        using var host = new Host().Config();
        // The body is shell syntax for the stub cmd; it prints the working folder's name, and the
        // log indents step output by two spaces.
        host.Write("Cultured/pipeline/hello.bat", "echo hello from $(basename \"$PWD\")\n");
        host.Open();

        Run(host, "hello");

        Assert.Contains("  hello from Cultured", host.Log);
        Assert.DoesNotContain(host.Log, l => l.StartsWith("error"));
    }

    [Fact]
    public void A_failing_bat_ends_the_run_before_the_next_step()
    {
        // fail comes first and exits 3, so no later step may run and loc.bin is never written.
        using var host = new Host().Config(pipeline: "\"fail\", \"gather\", \"transfer\", \"compile\"");
        host.Write("Cultured/pipeline/fail.bat", "exit 3\n");
        host.Open();

        Run(host);

        Assert.Contains("error: fail exited with code 3", host.Log);
        Assert.DoesNotContain("Running compile", host.Log);
        Assert.False(File.Exists(Path.Combine(host.ProjectDir, "datafiles", "loc.bin")));
    }

    [Fact]
    public void A_step_with_no_builtin_and_no_bat_is_logged_as_failed()
    {
        using var host = new Host().Config();
        // The .bat exists at Open, so the step is offered in the combo, then is deleted before the
        // run.
        string bat = host.Write("Cultured/pipeline/gone.bat", "echo never\n");
        host.Open();
        File.Delete(bat);

        Run(host, "gone");

        Assert.Contains("error: unknown step 'gone'", host.Log);
    }

    [Fact]
    public void Switching_the_format_to_PO_converts_import_and_export_files()
    {
        using var host = new Host().Config("\"fr\"");
        var rows = new List<EntryRow> { new() { Id = "menu::Start", Source = "Start", Translation = "Démarrer" } };
        foreach (string dir in new[] { "import", "export" })
        {
            Directory.CreateDirectory(Path.Combine(host.CulturedDir, dir));
            Formats.WriteEntries("csv", Path.Combine(host.CulturedDir, dir, "fr.csv"), rows);
        }
        host.Open();
        GUIBase pipeline = host.Tab("Pipeline");

        // Item 1 is expected to be PO; the OK in the confirmation dialog starts a conversion that
        // WaitForRun waits out.
        Input.Choose(Host.All<ComboBox>(pipeline).Single(), 1);
        Host.Click(host.Dialog(), "OK");
        host.WaitForRun();

        Assert.Contains("\"format\": \"po\"", host.Read("Cultured/config.json"));
        foreach (string dir in new[] { "import", "export" })
        {
            Assert.False(File.Exists(Path.Combine(host.CulturedDir, dir, "fr.csv")));
            // Each fr.csv is gone and fr.po holds the same translation.
            Assert.Equal("Démarrer", Formats.ReadEntries("po", Path.Combine(host.CulturedDir, dir, "fr.po")).Single().Translation);
        }
        Assert.Contains("Conversion to PO complete.", host.Screen());
    }
}
