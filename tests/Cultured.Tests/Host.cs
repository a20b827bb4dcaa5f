using System.Text.Json.Nodes;
using Cultured.Pipeline;
using YoYoStudio.GUI;
using YoYoStudio.GUI.Gadgets;
using YoYoStudio.Plugins;
using YoYoStudio.Resources;
using IDEWindowManager = YoYoStudio.IDE.WindowManager;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cultured.Tests;

/// <summary>
/// Plays the IDE as the example does: a project folder of its own, the plug-in loaded, the
/// dashboard module activated, frames run on demand. Disposing closes every window.
/// </summary>
internal sealed class Host : IDisposable
{
    /// <summary>Two strings of one group; Start is translated to French and has a comment locked from the source.</summary>
    public const string TwoStrings = """
        { "version": 1, "strings": {
          "menu::Start": { "text": "Start", "file": "scripts/a.gml", "line": "1", "comment_locked": true, "comments": "From source", "translations": { "fr": "Démarrer" } },
          "menu::Quit": { "text": "Quit", "file": "scripts/a.gml", "line": "2", "comment_locked": false, "comments": "", "translations": {} } } }
        """;

    public static readonly string Repo = FindRepo();
    public readonly string ProjectDir = Directory.CreateTempSubdirectory("cultured").FullName;
    public readonly List<string> Log = new();
    public Window Dashboard = null!;

    static Host()
    {
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("ComSpec", Path.Combine(Repo, "stubs", "bin", "cmd"));
        PluginManager.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "Cultured.dll"));
    }

    public Host()
    {
        Pipeline.Log.Writer = line => { lock (Log) Log.Add(line); };
    }

    public string CulturedDir => Path.Combine(ProjectDir, "Cultured");

    /// <summary>Writes a file under the project folder, creating its folders.</summary>
    public string Write(string relative, string text)
    {
        string path = Path.Combine(ProjectDir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public string Read(string relative) => File.ReadAllText(Path.Combine(ProjectDir, relative));

    public JsonNode ReadConfig() => JsonNode.Parse(Read("Cultured/config.json"))!;

    /// <summary>A set-up project: config.json with these target languages and this pipeline and extra JSON.</summary>
    public Host Config(string languages = "", string extra = "", string pipeline = "")
    {
        Write("Cultured/config.json", $$"""
            { "format": "csv", "native": "en", "languages": [{{languages}}], "pipeline": [{{pipeline}}],
              "language_codes": { "en": "English", "fr": "French", "de": "German", "fr-CA": "French (Canada)" }{{extra}} }
            """);
        return this;
    }

    public Host Open()
    {
        ProjectInfo.Open(ProjectDir);
        PluginManager.ResourceEditorManager.ActivateModule("Cultured Dashboard");
        Frame();
        Dashboard = IDEWindowManager.Windows.Single(w => w.Title.StartsWith("Cultured Dashboard"));
        return this;
    }

    public void Frame() => IDEWindowManager.Update();

    public string Screen(Window? window = null) => YoYoStudio.GUI.Screen.Dump(window ?? Dashboard);

    /// <summary>Activates the tab and returns its body.</summary>
    public GUIBase Tab(string label)
    {
        TabControl tabs = All<TabControl>(Dashboard).Single();
        TabItem tab = tabs.Tabs.Single(t => t.Label == label);
        tabs.ActivateTab(tab);
        return tab.Children[0];
    }

    public static List<T> All<T>(GUIBase root) where T : GUIBase
    {
        var found = new List<GUIBase>();
        root.FindGadgets(typeof(T), found, true, false, true);
        return found.Cast<T>().ToList();
    }

    public static Button Button(GUIBase root, string caption) => All<Button>(root).First(b => b.Label == caption);

    public static void Click(GUIBase root, string caption) => Input.Click(Button(root, caption));

    /// <summary>The newest window other than the dashboard (a dialog it opened).</summary>
    public Window Dialog() => IDEWindowManager.Windows.Last(w => w != Dashboard);

    /// <summary>Runs frames until the pipeline runner is idle again.</summary>
    public void WaitForRun()
    {
        Button run = All<Button>(Dashboard).First(b => b.Icon is not null);
        for (int i = 0; i < 500; i++)
        {
            Frame();
            if (!run.RequestDisabled) return;
            Thread.Sleep(20);
        }
        throw new TimeoutException("the pipeline did not finish");
    }

    public void Dispose()
    {
        foreach (Window window in IDEWindowManager.Windows.ToList()) window.Close(eWindowCloseReason.UserClosed);
        Pipeline.Log.Writer = Console.WriteLine;
        Directory.Delete(ProjectDir, true);
    }

    private static string FindRepo()
    {
        string dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "bin"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
