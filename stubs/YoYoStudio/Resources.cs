// Stand-in of the IDE's project model: the open project's folder and the sprite and font assets
// it loads from it, plus the IDE's asset browser as a plain window of buttons.
using System.Text.Json;
using System.Text.Json.Nodes;
using YoYoStudio.GUI;
using YoYoStudio.GUI.Gadgets;
using YoYoStudio.Plugins;

namespace YoYoStudio.Resources
{
    public class ResourceBase
    {
        public string name = "";
        public List<string> tags = new();
    }

    public sealed class GMSprite : ResourceBase
    {
        /// <summary>Each frame's png path, in frame order.</summary>
        public List<string> frames = new();
    }

    public sealed class GMFont : ResourceBase
    {
        public int glyphCount;
    }

    /// <summary>The project the IDE has open.</summary>
    public static class ProjectInfo
    {
        private static readonly JsonDocumentOptions YyOptions = new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

        public static string ProjectDir { get; private set; } = "";
        public static List<ResourceBase> Resources { get; } = new();

        /// <summary>Opens a project folder and loads its sprites/&lt;name&gt;/&lt;name&gt;.yy and fonts/&lt;name&gt;/&lt;name&gt;.yy.</summary>
        public static void Open(string projectDir)
        {
            ProjectDir = Path.GetFullPath(projectDir);
            Resources.Clear();
            foreach (var (dir, yy) in AssetFiles("sprites"))
            {
                if (!yy.ContainsKey("$GMSprite")) continue;
                var sprite = Named(new GMSprite(), dir, yy);
                foreach (JsonNode? frame in yy["frames"] as JsonArray ?? new JsonArray())
                    sprite.frames.Add(Path.Combine(dir, frame?["name"]?.GetValue<string>() + ".png"));
                Resources.Add(sprite);
            }
            foreach (var (dir, yy) in AssetFiles("fonts"))
            {
                if (!yy.ContainsKey("$GMFont")) continue;
                var font = Named(new GMFont(), dir, yy);
                font.glyphCount = (yy["glyphs"] as JsonObject)?.Count ?? 0;
                Resources.Add(font);
            }
        }

        private static IEnumerable<(string Dir, JsonObject Yy)> AssetFiles(string folder)
        {
            string root = Path.Combine(ProjectDir, folder);
            if (!Directory.Exists(root)) yield break;
            foreach (string dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
            {
                string file = Path.Combine(dir, Path.GetFileName(dir) + ".yy");
                if (File.Exists(file) && JsonNode.Parse(File.ReadAllText(file), documentOptions: YyOptions) is JsonObject yy)
                    yield return (dir, yy);
            }
        }

        private static T Named<T>(T resource, string dir, JsonObject yy) where T : ResourceBase
        {
            resource.name = yy["%Name"]?.GetValue<string>() ?? Path.GetFileName(dir);
            foreach (JsonNode? tag in yy["tags"] as JsonArray ?? new JsonArray())
                if (tag is not null) resource.tags.Add(tag.GetValue<string>());
            return resource;
        }
    }

    public sealed class ResourceListViewParams
    {
        public ResourceListViewParams(IProvideIDE? ide, Type[] types, ResourceBase[] selected)
        {
            Types = types;
        }

        public Type[] Types { get; }
        public GUIBase? FocusParent { get; set; }
        public bool AddNone { get; set; }
    }

    public static class ResourcesHelper
    {
        /// <summary>Opens the asset browser: a "None" button when asked for, then a button for each
        /// asset of the asked types. A click hands that asset (null for None) on and closes it.</summary>
        public static void ShowResourceAssetExplorer(ResourceListViewParams pars, Action<ResourceBase?> onPicked)
        {
            var window = new Window("Asset Browser", 0, 0, 400, 500);
            var choices = pars.Types.SelectMany(t => ProjectInfo.Resources.Where(t.IsInstanceOfType)).Cast<ResourceBase?>();
            if (pars.AddNone) choices = choices.Prepend(null);
            foreach (ResourceBase? resource in choices)
            {
                var button = new Button(eButtonFlags.None, resource?.name ?? "None");
                button.OnButtonClick.DoEveryTime(() =>
                {
                    onPicked(resource);
                    window.Close(eWindowCloseReason.Accept);
                });
                window.AddChildGadget(button);
            }
            YoYoStudio.IDE.WindowManager.AddWindow(window, false, true);
            YoYoStudio.IDE.WindowManager.SetFocus(window, true);
        }
    }
}
