/*
 * Drives the dashboard through a test Host on a project folder and checks the rendered screen
 * text, the project files and the IDE's registrations. Each test builds a Host, may write a config
 * with Config(), then calls Open(). After it changes files on disk it calls Frame() so the
 * dashboard picks up the change before the next Screen() check.
 */
using YoYoStudio.GUI;
using YoYoStudio.Plugins;
using IDEWindowManager = YoYoStudio.IDE.WindowManager;

namespace Cultured.Tests;

/// <summary>Jobs 1 to 4: the dashboard as the IDE opens it, the setup overlay, the pipeline warning, help links.</summary>
public class StartTests
{
    [Fact]
    public void Dashboard_opens_with_its_title_and_seven_tabs_and_closing_deactivates_the_module()
    {
        // Unlike the setup-overlay test, a config is written before opening.
        using var host = new Host().Config().Open();

        Assert.Equal("Cultured Dashboard", host.Dashboard.Title);
        // The active tab is the one shown in square brackets.
        Assert.Contains("Tabs: [Dashboard] | String Tables | Composite Fonts | Composite Sprites | Number Formats | Languages | Pipeline", host.Screen());
        Assert.Single(PluginManager.ResourceEditorManager.ActiveModules);

        // Closing as the user does must undo each registration shown here: the active module, the
        // IDE window and the per-frame update handler.
        host.Dashboard.Close(eWindowCloseReason.UserClosed);
        Assert.Empty(PluginManager.ResourceEditorManager.ActiveModules);
        Assert.Empty(IDEWindowManager.Windows);
        Assert.Empty(IDEWindowManager.OnUpdate.Handlers);
    }

    [Fact]
    public void Setup_overlay_welcomes_a_new_project_lists_a_broken_config_and_Install_sets_the_project_up()
    {
        using var host = new Host().Open();
        Assert.Contains("Welcome to Cultured", host.Screen());

        // A config that is not JSON is listed on the overlay after one frame. Deleting it and
        // running another frame puts the project back in the new state before Install.
        host.Write("Cultured/config.json", "{ not json");
        host.Frame();
        Assert.Contains("⚠ config.json not readable", host.Screen());
        File.Delete(Path.Combine(host.CulturedDir, "config.json"));
        host.Frame();

        Host.Click(host.Dashboard, "Install");

        Assert.Contains("\"native\": \"en\"", host.Read("Cultured/config.json"));
        Assert.Contains("export/", host.Read("Cultured/.gitignore"));
        Assert.True(File.Exists(Path.Combine(host.CulturedDir, "manifest.json")));
        Assert.True(File.Exists(Path.Combine(host.CulturedDir, "pipeline", "readme.md")));
        Assert.DoesNotContain("Install", host.Screen());
    }

    [Fact]
    public void Pipeline_warning_shows_while_loc_bin_is_missing_or_older_than_a_source()
    {
        using var host = new Host().Config().Open();
        const string Warning = "Pipeline run needed";
        Assert.Contains(Warning, host.Screen());

        // An empty loc.bin stamped a minute ahead is newer than every source, so the warning
        // clears. The table stamped two minutes ahead is newer again and brings the warning back.
        string loc = host.Write("datafiles/loc.bin", "");
        File.SetLastWriteTimeUtc(loc, DateTime.UtcNow.AddMinutes(1));
        host.Frame();
        Assert.DoesNotContain(Warning, host.Screen());

        string table = host.Write("Cultured/StringTables/ui.csv", "\"Key\",\"NativeText\"\n");
        File.SetLastWriteTimeUtc(table, DateTime.UtcNow.AddMinutes(2));
        host.Frame();
        Assert.Contains(Warning, host.Screen());
    }

    [Fact]
    public void Help_and_link_buttons_open_their_page_or_folder_through_the_desktop_opener()
    {
        string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
        Environment.SetEnvironmentVariable("OPENER_LOG", log);
        using var host = new Host().Config().Open();

        host.Tab("Pipeline");
        Host.Click(host.Dashboard, "?");
        Host.Click(host.Dashboard, "Open Cultured Directory");

        string[] expected = { "open https://docs.example/cultured/translating-text/#customizing-the-pipeline", "open " + host.CulturedDir };
        // The lines may be written after the click returns, so this polls for both for up to 250 ×
        // 20 ms, about five seconds.
        for (int i = 0; i < 250 && !(File.Exists(log) && expected.All(File.ReadAllText(log).Contains)); i++) Thread.Sleep(20);
        // Cleared before asserting, so a failing assertion cannot leave the variable set for later
        // tests.
        Environment.SetEnvironmentVariable("OPENER_LOG", null);
        Assert.All(expected, line => Assert.Contains(line, File.ReadAllLines(log)));
    }
}
