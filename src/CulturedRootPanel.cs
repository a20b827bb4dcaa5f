/*
 * builds a tabbed window around seven sub-panels, each created from paths and callbacks the caller
 * passes in, plus a floating help button and a bottom warning label. the host is expected to call
 * PollActive repeatedly. each call checks config.json for setup problems, rebuilds the covering
 * overlay only when that list differs from the one last drawn, rechecks whether loc.bin is older
 * than its sources, and then polls only the frontmost panel. the overlay's Install button writes
 * any missing scaffolding and then refreshes every panel at once. click handlers are kept in
 * fields so teardown and Destroy can unhook the same delegate instances they registered.
 */
using System.Diagnostics;
using YoYoStudio.GUI;
using YoYoStudio.GUI.Gadgets;
using YoYoStudio.GUI.Styles;

namespace Cultured;

/// <summary>root panel for the Cultured dashboard window. seven tabs:
/// Dashboard, String Tables, Composite Fonts, Composite Sprites,
/// Number Formats, Languages and Pipeline. shows a setup overlay while the
/// project's config is missing or unreadable</summary>
internal sealed class CulturedRootPanel : GUIBase {
	private readonly TabControl tabControl;
	private readonly TabItem dashboardTab;
	private readonly TabItem stringTablesTab;
	private readonly TabItem fontsTab;
	private readonly TabItem spritesTab;
	private readonly TabItem numberFormatsTab;
	private readonly TabItem languagesTab;
	private readonly TabItem pipelineTab;
	private readonly CulturedDashboardPanel dashboardPanel;
	private readonly CulturedStringTablesPanel stringTablesPanel;
	private readonly CulturedFontsPanel fontsPanel;
	private readonly CulturedSpritesPanel spritesPanel;
	private readonly CulturedNumberFormatsPanel numberFormatsPanel;
	private readonly CulturedLanguagesPanel languagesPanel;
	private readonly CulturedPipelinePanel pipelinePanel;
	private readonly Button helpButton;
	/// <summary>
	/// kept as a field so Destroy can Remove the exact delegate instance that was registered with
	/// DoEveryTime.
	/// </summary>
	private readonly ButtonClick helpClick;
	private readonly Label pipelineWarning;
	/// <summary>
	/// the overlay buttons and their handlers only exist while the setup overlay is up.
	/// TeardownProblemOverlay resets all four to null.
	/// </summary>
	private Button? problemLinkButton;
	private ButtonClick? problemLinkClick;
	private Button? installButton;
	private ButtonClick? installClick;
	private readonly string culturedDir;
	private readonly string configPath;
	/// <summary>
	/// container for the whole setup overlay. it is null whenever there are no install problems.
	/// </summary>
	private GUIBase? problemView;
	/// <summary>
	/// guards the unhooking and panel teardown in Destroy so a second call skips them.
	/// </summary>
	private bool disposed;

	/// <summary>
	/// help and install-guide links are built by appending a page path or fragment to this.
	/// </summary>
	private const string DocsBase = "https://docs.example/cultured";

	// last setup-state list we drew; we only tear down + rebuild the overlay
	// when this actually changes
	private List<string> shownProblems = new List<string>();

	public CulturedRootPanel(
		string manifestPath,
		string configPath,
		string stringTablesDir,
		string culturedDir,
		IReadOnlyList<string> pipelineSteps,
		IReadOnlyDictionary<string, string> languageNames,
		Func<IReadOnlyList<string>> getFontAssets,
		Func<string, int> getFontGlyphCount,
		Func<IReadOnlyList<string>> getSpriteAssets,
		Func<string, int> getSpriteFrameCount,
		Func<string, int, string> getSpritePreviewPath,
		Action<string> tagFont,
		Action<string> tagSprite,
		Action<string> runStep,
		Action runReport,
		Action runConvert
	) : base("cultured_root") {
		// both paths are stored because the install check, pipeline check and installer all read
		// them after construction.
		this.culturedDir = culturedDir;
		this.configPath = configPath;

		this.FillParent();

		this.dashboardPanel = new CulturedDashboardPanel(manifestPath, culturedDir, configPath, languageNames, runStep, runReport);
		this.stringTablesPanel = new CulturedStringTablesPanel(stringTablesDir);
		this.fontsPanel = new CulturedFontsPanel(configPath, getFontAssets, getFontGlyphCount, tagFont);
		this.spritesPanel = new CulturedSpritesPanel(configPath, getSpriteAssets, getSpriteFrameCount, getSpritePreviewPath, tagSprite);
		this.numberFormatsPanel = new CulturedNumberFormatsPanel(configPath);
		this.languagesPanel = new CulturedLanguagesPanel(configPath);
		this.pipelinePanel = new CulturedPipelinePanel(configPath, runConvert);

		this.tabControl = new TabControl("text_editor_control", "text_editor_control", doesNotLoseFocusOnClickUnremovableCloseButton: true);
		this.tabControl.FillParent(0, 0, 0, 22);
		this.AddChildGadget(this.tabControl);
		// clears the tab strip so it starts empty before the AddTab calls below.
		this.tabControl.CloseAllTabs();

		this.tabControl.StyleName = "code_tab_control";
		this.tabControl.TabItemStyle = "ab_code_tab_item";
		this.tabControl.TabContainer.StyleName = "code_tab_container";
		this.tabControl.FocusStroke.StyleName = "code_tab_stroke_frame";
		// clears every bit under TabbingMode_Mask and leaves the other flags as they were.
		this.tabControl.TabControlFlags &= ~(eTabControlFlags.TabbingMode_Mask);

		this.dashboardTab = this.AddTab("Dashboard", this.dashboardPanel);
		this.stringTablesTab = this.AddTab("String Tables", this.stringTablesPanel);
		this.fontsTab = this.AddTab("Composite Fonts", this.fontsPanel);
		this.spritesTab = this.AddTab("Composite Sprites", this.spritesPanel);
		this.numberFormatsTab = this.AddTab("Number Formats", this.numberFormatsPanel);
		this.languagesTab = this.AddTab("Languages", this.languagesPanel);
		this.pipelineTab = this.AddTab("Pipeline", this.pipelinePanel);
		// the dashboard starts frontmost, so it is the panel the first PollActive reloads.
		this.tabControl.ActivateTab(this.dashboardTab);

		// help button floats over the tab strip's top-right
		this.helpButton = new Button(eButtonFlags.None, "?") {
			Left = null,
			Top = GUIMeasurement.DpiPixels(40),
			Right = GUIMeasurement.DpiPixels(14),
			Width = GUIMeasurement.DpiPixels(24),
			Height = GUIMeasurement.DpiPixels(22)
		};
		this.AddChildGadget(this.helpButton);
		// the method group is stored once, so the same instance can later be removed in Destroy.
		this.helpClick = this.OpenActiveTabHelp;
		this.helpButton.OnButtonClick.DoEveryTime(this.helpClick);

		// the caption stays empty until UpdatePipelineWarning finds stale data.
		this.pipelineWarning = new Label("") {
			Left = GUIMeasurement.DpiPixels(12),
			Right = GUIMeasurement.DpiPixels(12),
			Bottom = GUIMeasurement.DpiPixels(2),
			Height = GUIMeasurement.DpiPixels(18),
			HAlignment = YoYoStudio.Graphics.eFontAlign.Left,
			ContentColour = new YoYoStudio.Core.Utils.Colour(240, 180, 60),
			FontAntiAlias = true,
			AutoEllipsis = true
		};
		this.AddChildGadget(this.pipelineWarning);

		// shownProblems starts empty, so with a healthy config this draws nothing. with a missing
		// config the lists differ and the overlay is built right away, before any poll.
		this.RefreshInstallProblem();
		this.UpdatePipelineWarning();
	}

	/// <summary>shows a warning when the compiled loc data is older than
	/// config.json, manifest.json or any CSV.</summary>
	private void UpdatePipelineWarning() {
		// an empty caption is how the warning hides. the label itself stays in the tree.
		this.pipelineWarning.Caption = this.IsPipelineDirty() ? "⚠  Pipeline run needed for uncompiled changes" : "";
	}

	/// <summary>true when the build's data is out of date relative to this
	/// project's config/sources</summary>
	private bool IsPipelineDirty() {
		// with no config the setup overlay is showing, so this returns false and the warning stays
		// quiet.
		if (!File.Exists(this.configPath)) return false;
		// loc.bin is looked up in the datafiles folder next to culturedDir, not inside it.
		string? projectDir = Directory.GetParent(this.culturedDir)?.FullName;
		if (projectDir == null) return false;
		string locPath = Path.Combine(projectDir, "datafiles", "loc.bin");
		// a missing loc.bin means nothing has been compiled yet, so it counts as dirty.
		if (!File.Exists(locPath)) return true;
		DateTime locTime = File.GetLastWriteTimeUtc(locPath);
		// example: loc.bin written at t=100, config at t=90, one CSV saved at t=120. that CSV is
		// newer, so the result is true. sources that don't exist, such as a missing manifest, are
		// skipped by the File.Exists check.
		List<string> sources = [this.configPath, Path.Combine(this.culturedDir, "manifest.json")];
		string csvDir = Path.Combine(this.culturedDir, "StringTables");
		if (Directory.Exists(csvDir)) sources.AddRange(Directory.EnumerateFiles(csvDir, "*.csv"));
		return sources.Any(s => File.Exists(s) && File.GetLastWriteTimeUtc(s) > locTime);
	}

	/// <summary>the list we show in the install guide. empty means healthy.</summary>
	private List<string> ComputeInstallProblems() {
		List<string> problems = [];
		// produces at most one entry: either missing or unreadable, never both.
		if (!File.Exists(this.configPath)) problems.Add("config.json missing");
		else {
			// the parsed config is thrown away. the read only tests that it parses, and any
			// exception counts as unreadable.
			try { CulturedConfig.Read(this.configPath); }
			catch { problems.Add("config.json not readable"); }
		}
		return problems;
	}

	/// <summary>
	/// default templates are looked up beside the plugin assembly. the ! asserts the directory name
	/// is non-null.
	/// </summary>
	private static string PluginDir => Path.GetDirectoryName(typeof(CulturedRootPanel).Assembly.Location)!;

	/// <summary>creates the plugin folder (config, .gitignore, manifest and
	/// pipeline folder) and adds anything thats missing</summary>
	private void InstallCultured() {
		// every step only fills in what is absent. an existing config or .gitignore is never
		// overwritten, and if config.default.json isn't beside the plugin, config stays missing
		// and the overlay stays up.
		try {
			Directory.CreateDirectory(this.culturedDir);

			if (!File.Exists(this.configPath)) {
				string defaultConfig = Path.Combine(PluginDir, "config.default.json");
				if (File.Exists(defaultConfig)) File.Copy(defaultConfig, this.configPath);
			}

			string gitignorePath = Path.Combine(this.culturedDir, ".gitignore");
			string gitignoreDefault = Path.Combine(PluginDir, "gitignore.default");
			if (!File.Exists(gitignorePath) && File.Exists(gitignoreDefault)) File.Copy(gitignoreDefault, gitignorePath);

			// seed a valid empty manifest, also replacing one that doesnt load
			string manifestPath = Path.Combine(this.culturedDir, "manifest.json");
			// unlike config, a manifest that exists but fails Manifest.Load is replaced with the
			// minimal valid JSON below.
			bool seedManifest = !File.Exists(manifestPath);
			if (!seedManifest) {
				try { Manifest.Load(manifestPath); }
				catch { seedManifest = true; }
			}
			if (seedManifest) File.WriteAllText(manifestPath, "{\"strings\":{}}");

			// make the pipeline folder real up front
			string pipelineDir = Path.Combine(this.culturedDir, "pipeline");
			Directory.CreateDirectory(pipelineDir);
			// a readme telling users what goes in the pipeline folder
			string readmePath = Path.Combine(pipelineDir, "readme.md");
			if (!File.Exists(readmePath)) File.WriteAllText(readmePath, "place .bat files here to add them to your customizable pipeline. order them in the Cultured Dashboard");
		} catch {
		}

		// this runs even after an exception above, so the overlay shows whatever state the folder
		// was left in. every panel is then polled, not just the active one, since any of them may
		// read the new files.
		this.RefreshInstallProblem();
		this.RefreshAll();
	}

	/// <summary>
	/// polls all seven panels regardless of which tab is frontmost. the dashboard uses
	/// ReloadIfChanged, the rest use PollIfChanged.
	/// </summary>
	private void RefreshAll() {
		this.dashboardPanel.ReloadIfChanged();
		this.stringTablesPanel.PollIfChanged();
		this.fontsPanel.PollIfChanged();
		this.spritesPanel.PollIfChanged();
		this.numberFormatsPanel.PollIfChanged();
		this.languagesPanel.PollIfChanged();
		this.pipelinePanel.PollIfChanged();
	}

	private void RefreshInstallProblem() {
		// only tear down and rebuild the overlay when something actually changed
		List<string> problems = this.ComputeInstallProblems();
		// the comparison is order-sensitive. identical problem lists leave the existing overlay
		// and its buttons untouched, so repeated polls don't flicker or lose hover state.
		if (problems.SequenceEqual(this.shownProblems)) return;

		this.shownProblems = problems;
		// the old overlay is always torn down first, so at most one problemView is ever attached.
		this.TeardownProblemOverlay();
		if (problems.Count > 0) this.BuildProblemOverlay(problems);
		// marks layout dirty in both cases, after adding the overlay or after only removing it.
		this.DirtyLayoutTree();
	}

	private void TeardownProblemOverlay() {
		// handlers are unhooked before the references are dropped, so the discarded buttons hold
		// no delegate back into this panel.
		if (this.problemLinkButton != null && this.problemLinkClick != null) this.problemLinkButton.OnButtonClick.Remove(this.problemLinkClick);
		this.problemLinkButton = null;
		this.problemLinkClick = null;
		if (this.installButton != null && this.installClick != null) this.installButton.OnButtonClick.Remove(this.installClick);
		this.installButton = null;
		this.installClick = null;

		if (this.problemView != null) {
			// the overlay is detached from this gadget before being destroyed.
			this.RemoveGadget(this.problemView);
			this.problemView.Destroy();
			this.problemView = null;
		}
	}

	/// <summary>draw the setup-problem overlay: either the welcome screen
	/// (no config yet) or the full problem list, plus the install button and
	/// a link to the install guide</summary>
	private void BuildProblemOverlay(List<string> problems) {
		// starts 30 dpi pixels below the top, so that top strip stays uncovered.
		this.problemView = new GUIBase("cultured_install_problem") {
			Left = GUIMeasurement.DpiPixels(0),
			Right = GUIMeasurement.DpiPixels(0),
			Bottom = GUIMeasurement.DpiPixels(0),
			Top = GUIMeasurement.DpiPixels(30)
		};
		this.AddChildGadget(this.problemView);

		// paint over the TabControl placed behind in z-order
		this.problemView.AddChildGadget(new Label(" ") {
			Left = GUIMeasurement.DpiPixels(0),
			Right = GUIMeasurement.DpiPixels(0),
			Top = GUIMeasurement.DpiPixels(0),
			Bottom = GUIMeasurement.DpiPixels(0),
			BGColour = new YoYoStudio.Core.Utils.Colour(32, 32, 32, 255),
			HandleMouseEvents = false,
			AutoSize = false
		});

		// this is the same condition that yields the "config.json missing" problem. an unreadable
		// config takes the else branch.
		bool firstRun = !File.Exists(this.configPath);
		// y is the running top offset in dpi pixels. first run: 24, then 56, then 90, so the
		// buttons sit at 90. one problem: 24, then 56 for the problem line, then 80, the guide
		// text at 86, and buttons at 114.
		int y = 24;

		// first use vs broken install are different messages: theres nothing
		// wrong yet, you just havent done it. same install fix either way
		if (firstRun) {
			this.problemView.AddChildGadget(new Label("Welcome to Cultured") {
				Left = GUIMeasurement.DpiPixels(20),
				Top = GUIMeasurement.DpiPixels(y),
				Width = GUIMeasurement.DpiPixels(760),
				Height = GUIMeasurement.DpiPixels(26),
				HAlignment = YoYoStudio.Graphics.eFontAlign.Left,
				FontBold = true,
				FontSize = 15,
				FontAntiAlias = true
			});
			y += 32;
			this.problemView.AddChildGadget(new Label("Set Cultured up in this project. This creates a \"Cultured\" folder with your config and pipeline, ready to translate.") {
				Left = GUIMeasurement.DpiPixels(20),
				Top = GUIMeasurement.DpiPixels(y),
				Width = GUIMeasurement.DpiPixels(760),
				Height = GUIMeasurement.DpiPixels(20),
				HAlignment = YoYoStudio.Graphics.eFontAlign.Left,
				FontAntiAlias = true
			});
			y += 34;
		} else {
			// each problem, plain english, listed so its obvious what to fix
			this.problemView.AddChildGadget(new Label("There seems to be a problem with your Cultured installation.") {
				Left = GUIMeasurement.DpiPixels(20),
				Top = GUIMeasurement.DpiPixels(y),
				Width = GUIMeasurement.DpiPixels(760),
				Height = GUIMeasurement.DpiPixels(22),
				HAlignment = YoYoStudio.Graphics.eFontAlign.Left,
				FontBold = true,
				FontSize = 13,
				FontAntiAlias = true
			});
			y += 32;

			// the same amber as the pipeline warning label.
			YoYoStudio.Core.Utils.Colour warn = new YoYoStudio.Core.Utils.Colour(240, 180, 60);
			foreach (string problem in problems) {
				this.problemView.AddChildGadget(new Label("⚠ " + problem) {
					Left = GUIMeasurement.DpiPixels(20),
					Top = GUIMeasurement.DpiPixels(y),
					Width = GUIMeasurement.DpiPixels(760),
					Height = GUIMeasurement.DpiPixels(20),
					HAlignment = YoYoStudio.Graphics.eFontAlign.Left,
					ContentColour = warn,
					FontAntiAlias = true
				});
				y += 24;
			}
			this.problemView.AddChildGadget(new Label("Click Install to set up the missing pieces, or follow the installation guide.") {
				Left = GUIMeasurement.DpiPixels(20),
				Top = GUIMeasurement.DpiPixels(y + 6),
				Width = GUIMeasurement.DpiPixels(760),
				Height = GUIMeasurement.DpiPixels(18),
				HAlignment = YoYoStudio.Graphics.eFontAlign.Left,
				FontAntiAlias = true
			});
			y += 34;
		}

		// both buttons share the row at the final y, whichever branch ran.
		this.installButton = new Button(eButtonFlags.None, "Install").PlaceDpi(20, y, 120, 26);
		this.problemView.AddChildGadget(this.installButton);
		// stored so TeardownProblemOverlay and Destroy can remove this exact handler.
		this.installClick = this.InstallCultured;
		this.installButton.OnButtonClick.DoEveryTime(this.installClick);

		this.problemLinkButton = new Button(eButtonFlags.None, "Open Installation Guide").PlaceDpi(150, y, 190, 26);
		this.problemView.AddChildGadget(this.problemLinkButton);
		// the lambda is kept in a field for the same reason. a new lambda would not match on
		// Remove.
		this.problemLinkClick = () => {
			// UseShellExecute is needed for Process.Start to hand a URL to the default handler on
			// .NET Core. failures are swallowed.
			try { Process.Start(new ProcessStartInfo { FileName = $"{DocsBase}/#installing-cultured", UseShellExecute = true }); }
			catch { }
		};
		this.problemLinkButton.OnButtonClick.DoEveryTime(this.problemLinkClick);
	}

	/// <summary>opens the docs page for whichever tab is frontmost</summary>
	private void OpenActiveTabHelp() {
		// tabs are matched by reference. the dashboard, a null ActiveTab or any unrecognised tab
		// all fall through to the dashboard page.
		TabItem? tab = this.tabControl.ActiveTab;
		string page = tab == this.stringTablesTab ? "authoring-text/#author-externally-string-tables" :
					  tab == this.fontsTab ? "automating-fonts/" :
					  tab == this.spritesTab ? "localizing-sprites/" :
					  tab == this.numberFormatsTab ? "authoring-text/#formating-numbers" :
					  tab == this.languagesTab ? "language-mapping/" :
					  tab == this.pipelineTab ? "translating-text/#customizing-the-pipeline" :
					  "translating-text/#the-cultured-ide-plugin-dashboard";
		try { Process.Start(new ProcessStartInfo { FileName = $"{DocsBase}/{page}", UseShellExecute = true }); }
		catch { }
	}

	/// <summary>
	/// the body is inserted as the tab's first child, and the panel style is set before the tab is
	/// returned to the constructor.
	/// </summary>
	private TabItem AddTab(string label, GUIBase body) {
		TabItem tab = this.tabControl.AddTab();
		tab.Label = label;
		tab.TabPanelStyle = "dock_tab_control_client_panel";
		tab.AddChildGadget(body, addAsFirstChild: true);
		return tab;
	}

	/// <summary>refreshes the setup overlay and pipeline warning, then polls
	/// whichever tab is active for on-disk changes</summary>
	public void PollActive() {
		// the setup and pipeline checks run on every poll, whatever the tab. only the frontmost
		// panel is checked for on-disk changes, unlike RefreshAll.
		this.RefreshInstallProblem();
		this.UpdatePipelineWarning();
		TabItem? tab = this.tabControl.ActiveTab;
		if (tab == this.dashboardTab) this.dashboardPanel.ReloadIfChanged();
		else if (tab == this.stringTablesTab) this.stringTablesPanel.PollIfChanged();
		else if (tab == this.fontsTab) this.fontsPanel.PollIfChanged();
		else if (tab == this.spritesTab) this.spritesPanel.PollIfChanged();
		else if (tab == this.numberFormatsTab) this.numberFormatsPanel.PollIfChanged();
		else if (tab == this.languagesTab) this.languagesPanel.PollIfChanged();
		else if (tab == this.pipelineTab) this.pipelinePanel.PollIfChanged();
	}

	/// <summary>tells the dashboard and pipeline panels whether a run is in progress</summary>
	public void ReflectRunning(bool running) {
		// only these two panels get the running flag.
		this.dashboardPanel.SetRunning(running);
		this.pipelinePanel.SetRunning(running);
	}

	public override void Destroy() {
		// a repeated Destroy skips the unhooking and panel teardown but still reaches base.Destroy
		// below.
		if (!this.disposed) {
			this.disposed = true;
			this.helpButton.OnButtonClick.Remove(this.helpClick);
			if (this.problemLinkButton != null && this.problemLinkClick != null) this.problemLinkButton.OnButtonClick.Remove(this.problemLinkClick);
			if (this.installButton != null && this.installClick != null) this.installButton.OnButtonClick.Remove(this.installClick);
			// panels are destroyed explicitly, checking Destroyed so one already torn down isn't
			// destroyed twice.
			foreach (GUIBase panel in new GUIBase[] { this.dashboardPanel, this.stringTablesPanel, this.fontsPanel, this.spritesPanel, this.numberFormatsPanel, this.languagesPanel, this.pipelinePanel }) {
				if (!panel.Destroyed) panel.Destroy();
			}
		}
		// runs outside the guard, so every call reaches the base implementation.
		base.Destroy();
	}
}
