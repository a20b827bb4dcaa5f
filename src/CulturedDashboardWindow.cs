/*
 * Supplies DPI-aware layout helpers, a confirm dialog and the dashboard window that hosts the root
 * panel. The dialog's size and position come from DialogLayout, which scales by the current
 * desktop's DPI and centres on the window manager's dimensions. The dialog records whether OK was
 * pressed. A close by any other route then runs the dismiss callback exactly once, after which the
 * dialog unhooks its handlers. The dashboard window passes all its inputs to the panel, forwards
 * Poll calls to it, and calls its closed callback once its close completes.
 */
using YoYoStudio.GUI;
using YoYoStudio.Core.Utils;
using YoYoStudio.Resources;
using YoYoStudio;
using YoYoStudio.GUI.Gadgets;
using System.Text.Json;

namespace Cultured;

internal static class DialogLayout
{
    public static float DpiScale
    {
        get
        {
            // If reading the desktop details fails for any reason, the scale falls back to 1, and
            // Scale then returns its input unchanged.
            try { return YoYoStudio.IDE.WindowManager.GetDesktopDetails(WindowManager.CurrentDesktopID).stackPanel.DPIPixelToScreenConversion; }
            catch { return 1f; }
        }
    }
    /// <summary>
    /// Rounds to the nearest pixel: for example, 460 at a scale of 1.25 gives 575.
    /// </summary>
    public static int Scale(int dpiPixels) => (int)MathF.Round(dpiPixels * DpiScale);
    /// <summary>
    /// Clamps the result at 0, so an oversized dialog starts at the edge instead of off-screen. For
    /// example, a width of 1200 on a Width of 1000 gives -100, which becomes 0.
    /// </summary>
    public static int CentreX(int width) => Math.Max(0, (WindowManager.Width - width) / 2);
    public static int CentreY(int height) => Math.Max(0, (WindowManager.Height - height) / 2);
}

/// <summary>
/// Confirm dialog centred on the screen and sized by the desktop's DPI scale; hosts the
/// message label, OK/Cancel buttons and their click handlers. OK runs the accept action,
/// closing without OK runs the optional dismiss action.
/// </summary>
internal sealed class CulturedConfirmWindow : Window
{
    private readonly Button okButton;
    private readonly Button cancelButton;
    private readonly ButtonClick okClick;
    private readonly ButtonClick cancelClick;
    private readonly OnCloseDelegate closeComplete;
    private readonly Action onConfirm;
    private readonly Action? onCancel;
    private bool confirmed;
    private bool disposed;

    public CulturedConfirmWindow(string title, string message, Action onAccept, Action? onDismiss = null)
        : base(title, DialogLayout.CentreX(DialogLayout.Scale(460)), DialogLayout.CentreY(DialogLayout.Scale(190)), DialogLayout.Scale(460), DialogLayout.Scale(190))
    {
        onConfirm = onAccept;
        onCancel = onDismiss;

        var content = new GUIBase("cultured_confirm_content").FillParent(0, 0, 0, 0);
        this.AddChildGadget(content);

        var label = new Label(message)
        {
            Left = GUIMeasurement.DpiPixels(16f),
            Top = GUIMeasurement.DpiPixels(16f),
            Right = GUIMeasurement.DpiPixels(16f),
            Height = GUIMeasurement.DpiPixels(80f),
            AutoEllipsis = false,
            WordWrap = true,
        };
        content.AddChildGadget(label);

        okButton = new Button(default(eButtonFlags), "OK").PlaceDpi(260, 112, 84, 30);
        cancelButton = new Button(default(eButtonFlags), "Cancel").PlaceDpi(352, 112, 84, 30);
        okClick = OnOk;
        // Cancel closes without setting confirmed, so HandleCloseComplete treats it as a dismiss
        // and runs onCancel.
        cancelClick = () => { this.Close(eWindowCloseReason.Accept); };
        okButton.OnButtonClick.DoEveryTime(okClick);
        cancelButton.OnButtonClick.DoEveryTime(cancelClick);
        content.AddChildGadget(okButton);
        content.AddChildGadget(cancelButton);

        // Stored in a field so that HandleCloseComplete can remove this same delegate instance.
        closeComplete = HandleCloseComplete;
        this.OnCloseComplete.DoEveryTime(closeComplete);
    }

    private void OnOk()
    {
        // Set before Close, because the close completion checks this flag to decide whether to
        // skip the dismiss action.
        confirmed = true;
        onConfirm();
        Close(eWindowCloseReason.Accept);
    }

    private void HandleCloseComplete()
    {
        // Guards against a repeat close completion, which would otherwise run onCancel or the
        // removals a second time.
        if (disposed) return;
        disposed = true;
        if (!confirmed) onCancel?.Invoke();
        okButton.OnButtonClick.Remove(okClick);
        cancelButton.OnButtonClick.Remove(cancelClick);
        this.OnCloseComplete.Remove(closeComplete);
    }
}

/// <summary>
/// The dashboard window. The panel (<see cref="CulturedRootPanel"/>) owns all the
/// UI; this Window just hosts it.
/// </summary>
internal sealed class CulturedDashboardWindow : Window
{
    private readonly Action closed;
    private readonly OnCloseDelegate closeComplete;
    private readonly CulturedRootPanel panel;
    private readonly Func<bool> isRunning;

    /// <summary>
    /// Opens at a fixed position and size that are not passed through DialogLayout. Every callback
    /// is handed to the panel, except isRunning, which Poll reads, and onClosed, which runs once
    /// the close completes.
    /// </summary>
    public CulturedDashboardWindow(string manifestPath, string configPath, string stringTablesDir,
        string culturedDir,
        IReadOnlyList<string> pipelineSteps, IReadOnlyDictionary<string, string> languageNames,
        Func<IReadOnlyList<string>> getFontAssets, Func<string, int> getFontGlyphCount,
        Func<IReadOnlyList<string>> getSpriteAssets, Func<string, int> getSpriteFrameCount,
        Func<string, int, string> getSpritePreviewPath, Action<string> tagFont, Action<string> tagSprite,
        Action<string> runStep, Action runReport, Action runConvert,
        Func<bool> isRunning, Action onClosed)
        : base(TitleWithVersion(), 200, 110, 1000, 720)
    {
        closed = onClosed;
        this.isRunning = isRunning;
        closeComplete = HandleCloseComplete;
        this.OnCloseComplete.DoEveryTime(closeComplete);

        panel = new CulturedRootPanel(manifestPath, configPath, stringTablesDir, culturedDir,
            pipelineSteps, languageNames, getFontAssets, getFontGlyphCount,
            getSpriteAssets, getSpriteFrameCount, getSpritePreviewPath,
            tagFont, tagSprite, runStep, runReport, runConvert);
        this.AddChildGadget(panel);
    }

    // The dashboard's window title: the plugin's own display-name string plus this
    // build's version from Cultured.gmplugin's bundle_version, read at runtime.
    private static string TitleWithVersion()
    {
        var title = YoYoStudio.Core.Utils.Language.GetString("Cultured_Dashboard_Title");
        var version = PluginVersion();
        // Joins the version with two spaces and a "v": for example, "X" and "1.2" give "X  v1.2".
        // A missing or empty version leaves the title unchanged.
        return string.IsNullOrEmpty(version) ? title : $"{title}  v{version}";
    }

    private static string PluginVersion()
    {
        // A missing directory, missing file, missing property or null string value yields an empty
        // string, and so does any read or parse exception.
        try
        {
            var dir = Path.GetDirectoryName(typeof(CulturedDashboardWindow).Assembly.Location);
            if (dir is null) return "";
            var path = Path.Combine(dir, "Cultured.gmplugin");
            if (!File.Exists(path)) return "";
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("bundle_version", out var v) ? v.GetString() ?? "" : "";
        }
        catch { return ""; }
    }

    public void Poll()
    {
        // The panel refreshes its active state first, and only then receives the current running
        // flag.
        panel.PollActive();
        panel.ReflectRunning(isRunning());
    }

    private void HandleCloseComplete()
    {
        // Unhooks before calling closed, so later close completions no longer reach the callback.
        this.OnCloseComplete.Remove(closeComplete);
        closed();
    }
}

/// <summary>Layout helpers that set gadget coordinates in DPI pixels.</summary>
internal static class LayoutExtensions
{
    /// <summary>
    /// Sets all four edges as insets from the parent; with the default zeros the gadget covers the
    /// whole parent.
    /// </summary>
    public static T FillParent<T>(this T gadget, int left = 0, int top = 0, int right = 0, int bottom = 0) where T : GUIBase
    {
        gadget.Left = GUIMeasurement.DpiPixels(left);
        gadget.Top = GUIMeasurement.DpiPixels(top);
        gadget.Right = GUIMeasurement.DpiPixels(right);
        gadget.Bottom = GUIMeasurement.DpiPixels(bottom);
        return gadget;
    }

    /// <summary>Sets absolute DPI-pixel position and size in one call.</summary>
    public static T PlaceDpi<T>(this T gadget, int x, int y, int width, int height) where T : GUIBase
    {
        gadget.Left = GUIMeasurement.DpiPixels(x);
        gadget.Top = GUIMeasurement.DpiPixels(y);
        // Sets width and height rather than Right and Bottom, so the gadget keeps a fixed size
        // measured from its top-left corner.
        gadget.Width = GUIMeasurement.DpiPixels(width);
        gadget.Height = GUIMeasurement.DpiPixels(height);
        return gadget;
    }
}
