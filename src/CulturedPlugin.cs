using System.Runtime.CompilerServices;
using Cultured.Pipeline;
using YoYoStudio.Resources;
using IDEWindowManager = YoYoStudio.IDE.WindowManager;

namespace Cultured;

/// <summary>
/// The plug-in's start: loading the assembly hands the dashboard module the factory that builds
/// its window for the IDE's open project, with the project's assets and the pipeline runner.
/// </summary>
internal static class CulturedPlugin
{
    [ModuleInitializer]
    internal static void Start() => CulturedDashboardModule.WindowFactory = CreateDashboard;

    private static CulturedDashboardWindow CreateDashboard()
    {
        string projectDir = ProjectInfo.ProjectDir;
        string culturedDir = Path.Combine(projectDir, "Cultured");
        string configPath = Path.Combine(culturedDir, "config.json");
        // A missing or broken config leaves both lists empty; the setup overlay covers that case.
        var config = new CulturedConfig();
        try { config = CulturedConfig.Read(configPath); }
        catch { }

        var runner = new PipelineRunner(new PipelineContext(projectDir, culturedDir));
        CulturedDashboardWindow? window = null;
        Action poll = () => window?.Poll();
        window = new CulturedDashboardWindow(Path.Combine(culturedDir, "manifest.json"), configPath,
            Path.Combine(culturedDir, "StringTables"), culturedDir, config.Pipeline, config.LanguageCodes,
            () => Assets<GMFont>().Select(f => f.name).ToList(),
            name => Asset<GMFont>(name)?.glyphCount ?? -1,
            () => Assets<GMSprite>().Select(s => s.name).ToList(),
            name => Asset<GMSprite>(name)?.frames.Count ?? 0,
            (name, frame) => Asset<GMSprite>(name)?.frames.ElementAtOrDefault(frame) ?? "",
            name => Tag(Asset<GMFont>(name), "cultured_font"),
            name => Tag(Asset<GMSprite>(name), "cultured_sprite"),
            runner.RunStep, runner.RunReport, runner.RunConvert, () => runner.IsRunning,
            () => IDEWindowManager.OnUpdate.Remove(poll));
        IDEWindowManager.OnUpdate.DoEveryTime(poll);
        return window;
    }

    private static IEnumerable<T> Assets<T>() where T : ResourceBase => ProjectInfo.Resources.OfType<T>();

    private static T? Asset<T>(string name) where T : ResourceBase => Assets<T>().FirstOrDefault(a => a.name == name);

    private static void Tag(ResourceBase? asset, string tag)
    {
        if (asset is not null && !asset.tags.Contains(tag)) asset.tags.Add(tag);
    }
}
