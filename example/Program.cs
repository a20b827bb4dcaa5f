// The short host example: plays the IDE's part. It opens a game project folder, loads the
// plug-in, activates its dashboard module as the IDE's menu does, runs one frame of the UI loop,
// prints what every open window shows, closes the dashboard and exits.
using YoYoStudio.GUI;
using YoYoStudio.Plugins;
using YoYoStudio.Resources;
using IDEWindowManager = YoYoStudio.IDE.WindowManager;

ProjectInfo.Open(args.Length > 0 ? args[0] : ".");
PluginManager.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "Cultured.dll"));
PluginManager.ResourceEditorManager.ActivateModule("Cultured Dashboard");
IDEWindowManager.Update();

foreach (Window window in IDEWindowManager.Windows) Console.Write(Screen.Dump(window));

foreach (Window window in IDEWindowManager.Windows.ToList()) window.Close(eWindowCloseReason.UserClosed);
Console.WriteLine($"Active modules: {PluginManager.ResourceEditorManager.ActiveModules.Count}");
