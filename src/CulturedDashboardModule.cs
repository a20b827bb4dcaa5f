/*
 * Sets up a localization dashboard module. On initialise it builds its window through the static
 * factory, adds the window to the package's window manager without showing it, and gives it focus.
 * If no factory is set, or the factory returns null, the module deactivates itself at once. When
 * the window closes, the module unhooks its close handler, drops the window and deactivates.
 * Disposing closes a window that is still live.
 */
using System.Text.Json;
using YoYoStudio;
using YoYoStudio.Core.Utils;
using YoYoStudio.GUI;
using YoYoStudio.GUI.Gadgets;
using YoYoStudio.Resources;
using CorePlugins.Attributes;
using YoYoStudio.Plugins;
using PluginManager = YoYoStudio.Plugins.PluginManager;

namespace Cultured
{
    [global::CorePlugins.Attributes.Module("Cultured Dashboard", "Cultured localization dashboard")]
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class CulturedDashboardModule : IProvideIDE, global::System.IDisposable, global::YoYoStudio.KeyboardShortcuts.IShortcutContext
    {
        /// <summary>
        /// Must be assigned before Initialise runs; if it is still null there, the window is null
        /// and the module shuts itself down straight away.
        /// </summary>
        internal static global::System.Func<CulturedDashboardWindow>? WindowFactory;
        private ModulePackage? package;
        private CulturedDashboardWindow? window;
        private OnCloseDelegate? closeHandler;

        public ModulePackage Package => package!;

        public void Initialise(ModulePackage pkg)
        {
            package = pkg;
            window = WindowFactory?.Invoke();
            if (window is null)
            {
                Shutdown();
                return;
            }
            // The delegate is kept in a field so that OnWindowClosed can remove this same instance
            // later.
            closeHandler = OnWindowClosed;
            window.OnCloseComplete.DoEveryTime(closeHandler);
            pkg.WindowManager.AddWindow(window, showing: false);
            pkg.WindowManager.SetFocus(window, setFromCode: true);
        }

        private void OnWindowClosed()
        {
            // Unhooks the handler stored in Initialise, so a later close completion does not call
            // back into this module.
            if (closeHandler is not null && window is not null)
                window.OnCloseComplete.Remove(closeHandler);
            closeHandler = null;
            window = null;
            Shutdown();
        }

        private void Shutdown() => PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        public void Dispose()
        {
            // Skips windows that are already destroyed or closing, so Close is not issued a second
            // time.
            if (window is not null && !window.Destroyed && !window.Closing)
                window.Close(eWindowCloseReason.Accept);
            window = null;
        }
    }
}
