// Stand-in of the IDE's host side: its open windows and per-frame update, plug-in loading and
// module activation, and the UI strings. It hosts no real editor.
using System.Reflection;
using System.Text.Json;
using YoYoStudio.Core.Utils;
using YoYoStudio.GUI;

namespace CorePlugins.Attributes
{
    /// <summary>Marks a class as an IDE module the user can activate by name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModuleAttribute : Attribute
    {
        public ModuleAttribute(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }
        public string Description { get; }
    }
}

namespace YoYoStudio.KeyboardShortcuts
{
    public interface IShortcutContext { }
}

namespace YoYoStudio.Core.Utils
{
    public readonly record struct Colour(int R, int G, int B, int A = 255);

    /// <summary>The IDE's UI strings, looked up by id; an unknown id comes back as itself.</summary>
    public static class Language
    {
        private static readonly Dictionary<string, string> strings = new(StringComparer.Ordinal);

        public static string GetString(string id) => strings.TryGetValue(id, out string? text) ? text : id;

        /// <summary>Adds the id-to-text pairs of a JSON string file.</summary>
        public static void Load(string path)
        {
            foreach (var (id, text) in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!)
                strings[id] = text;
        }
    }
}

namespace YoYoStudio.IDE
{
    public sealed class StackPanel
    {
        public float DPIPixelToScreenConversion => 1f;
    }

    public sealed class DesktopDetails
    {
        public StackPanel stackPanel { get; } = new();
    }

    /// <summary>The IDE's open windows, the focused one, and the update that runs every frame of its UI loop.</summary>
    public static class WindowManager
    {
        private static readonly List<Window> windows = new();

        public static IReadOnlyList<Window> Windows => windows;
        public static Window? ActiveWindow { get; private set; }
        public static GUIEvent<Action> OnUpdate { get; } = new();

        public static void AddWindow(Window window, bool maximised, bool showing, int desktopID = 0)
        {
            if (!windows.Contains(window)) windows.Add(window);
        }

        public static void SetFocus(Window window, bool setFromCode) => ActiveWindow = window;

        internal static void RemoveWindow(Window window)
        {
            windows.Remove(window);
            if (ActiveWindow == window) ActiveWindow = windows.LastOrDefault();
        }

        public static DesktopDetails GetDesktopDetails(int desktopID) => new();

        /// <summary>One frame of the UI loop: runs every hooked update.</summary>
        public static void Update()
        {
            foreach (Action update in OnUpdate.Handlers) update();
        }
    }
}

namespace YoYoStudio.Plugins
{
    using CorePlugins.Attributes;

    /// <summary>What the IDE hands a module: its package, and Initialise when the module is activated.</summary>
    public interface IProvideIDE
    {
        ModulePackage Package { get; }
        void Initialise(ModulePackage package);
    }

    public sealed class ModuleWindowManager
    {
        public void AddWindow(Window window, bool showing) => YoYoStudio.IDE.WindowManager.AddWindow(window, false, showing);
        public void SetFocus(Window window, bool setFromCode) => YoYoStudio.IDE.WindowManager.SetFocus(window, setFromCode);
    }

    public sealed class ModulePackage
    {
        public ModuleWindowManager WindowManager { get; } = new();
    }

    public sealed class ResourceEditorManager
    {
        private readonly List<object> active = new();

        public IReadOnlyList<object> ActiveModules => active;

        /// <summary>Creates the loaded module of that name and initialises it, as the IDE's menu does.</summary>
        public IProvideIDE ActivateModule(string name)
        {
            Type type = PluginManager.ModuleTypes.First(t => t.GetCustomAttribute<ModuleAttribute>()!.Name == name);
            var module = (IProvideIDE)Activator.CreateInstance(type)!;
            active.Add(module);
            module.Initialise(new ModulePackage());
            return module;
        }

        public void DeactivateModule(Type type, object module)
        {
            if (active.Remove(module)) (module as IDisposable)?.Dispose();
        }
    }

    public static class PluginManager
    {
        private static readonly List<Type> moduleTypes = new();

        public static ResourceEditorManager ResourceEditorManager { get; } = new();
        public static IReadOnlyList<Type> ModuleTypes => moduleTypes;

        /// <summary>Loads a plug-in assembly, its modules, and the UI strings it ships beside it
        /// (&lt;assembly name&gt;.strings.json).</summary>
        public static Assembly LoadPlugin(string assemblyPath)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            foreach (Type type in assembly.GetTypes())
                if (type.GetCustomAttribute<ModuleAttribute>() is not null && !moduleTypes.Contains(type)) moduleTypes.Add(type);
            string strings = Path.ChangeExtension(assemblyPath, ".strings.json");
            if (File.Exists(strings)) Language.Load(strings);
            return assembly;
        }
    }
}
