/*
 * Builds a panel that edits a localisation manifest. A top row passes pipeline steps, read from
 * the config file, to host callbacks. Below it, a sortable table lists every manifest row for one
 * language chosen in a combo box. The constructor lays out the fixed gadgets and calls LoadData,
 * which reads the manifest and config, refills the language combo and renders the table;
 * BuildActionRow reads the pipeline into the action combo on its own. Editable cells save when
 * they lose focus and record the new write time, so ReloadIfChanged ignores the panel's own
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using YoYoStudio.Graphics;
using YoYoStudio.GUI;
using YoYoStudio.GUI.Gadgets;
using YoYoStudio.GUI.Styles;
using YoYoStudio.Core.Utils;

namespace Cultured;

/// <summary>
/// Dashboard panel: run-pipeline steps as buttons (so no CLI is needed) plus
/// a per-language table with editable translation and comment columns.
/// Edits write through to manifest.json and the per-language files.
/// Comments locked by the manifest are shown read-only. Live-reloads when
/// either the manifest or the config file changes.
/// </summary>
internal sealed class CulturedDashboardPanel : GUIBase
{
    /// <summary>
    /// Layout positions are in unscaled pixels; each one goes through DpiPixels or PlaceDpi before
    /// use, so the rows keep their spacing at any DPI. TabHeight also sizes the play button.
    /// </summary>
    private const int ActionsTitleTop = 12;
    private const int RunLabelTop = 34;
    private const int StepTop = 52;
    private const int StepHeight = 22;
    private const int TablesTitleTop = 106;
    private const int TabTop = 130;
    private const int TabHeight = 26;
    private const int ContentTop = 168;
    private static readonly Colour MissingColour = new(255, 68, 80, 221);
    private static readonly Colour SubLabelColour = new(160, 160, 160, 255);
    /// <summary>
    /// Taken from a fresh Label's default text colour, so a key cell reset after a save returns to
    /// the normal theme colour rather than to a fixed value.
    /// </summary>
    private static readonly Colour NormalKeyColour = new Label(" ").ContentColour;

    // The native language is shown directly from the manifest's source
    // shipped strings (the Text field) rather than demoted to a translation.
    private const string NativeLang = "en";
    private const string DocsUrl = "https://docs.example/cultured";

    /// <summary>
    /// The three paths are fixed at construction; every reload and save reads the files at these
    /// paths again rather than caching their contents.
    /// </summary>
    private readonly string manifestPath;
    private readonly string culturedDir;
    private readonly string configPath;
    private readonly IReadOnlyDictionary<string, string> languageNames;
    /// <summary>
    /// runStep receives a pipeline step name, or null to mean all stages, as chosen in
    /// RunSelectedAction; runReport takes no arguments.
    /// </summary>
    private readonly Action<string?> runStep;
    private readonly Action runReport;

    /// <summary>
    /// Created on the first BuildLanguageTabs call and kept, with its handler, so Destroy can
    /// unsubscribe it. loadingLanguageCombo mutes the handler while items are repopulated, and
    /// inLanguageChange blocks re-entry while SelectLanguage updates the combo.
    /// </summary>
    private ComboBox? languageCombo;
    private InputValueChanged? languageComboHandler;
    private bool loadingLanguageCombo;
    private bool inLanguageChange;
    /// <summary>
    /// selectedAction indexes the action combo, where 0 is "All Stages" and index i above 0 maps to
    /// actionSteps[i - 1]; with a pipeline of [extract, translate], index 2 runs "translate".
    /// </summary>
    private ComboBox? actionCombo;
    private InputValueChanged? actionComboHandler;
    /// <summary>
    /// stepButtons holds every top-row button with its click delegate so Destroy can unsubscribe
    /// them all; runButtons holds only the ones SetRunning disables.
    /// </summary>
    private readonly List<StepButton> stepButtons = new();
    private readonly List<Button> runButtons = new();
    private readonly List<string> actionSteps = new();
    private int selectedAction;
    private bool loadingActionCombo;
    private bool inActionChange;
    private readonly Label statusLabel;
    private readonly Label missingLangLabel;
    private readonly GUIBase content;
    private readonly TableGadget table;
    private Label? emptyLabel;

    /// <summary>
    /// Null means the manifest file is absent or failed to load; an empty list means it loaded with
    /// no rows. Each case gets a different empty-state message in LoadData.
    /// </summary>
    private List<ManifestRow>? manifest;
    private List<string> targetLanguages = new();
    private List<string> tabLanguages = new();
    private string? currentLanguage;
    /// <summary>
    /// Last-write times (UTC) seen for the manifest and config; ReloadIfChanged compares the
    /// current times against these.
    /// </summary>
    private DateTime manifestSeen;
    private DateTime pipelineSeen;
    /// <summary>
    /// Index into the current header array; it starts at 0, the Key column, sorted ascending.
    /// </summary>
    private int sortColumn;
    private bool sortAscending = true;
    private bool disposed;
    private readonly List<(Button Button, ButtonClick Click)> headerButtons = new();
    /// <summary>
    /// The editable boxes of the rendered table, paired with their rows. They are rebuilt by each
    /// RenderTable and scanned by IsDirty.
    /// </summary>
    private readonly List<(ManifestRow Row, Label KeyCell, TextBox Box)> editRows = new();
    private readonly List<(ManifestRow Row, TextBox Box)> editComments = new();
    /// <summary>
    /// Focus handlers attached to table text boxes, kept so the next render or Destroy can detach
    /// them.
    /// </summary>
    private readonly List<(TextBox Box, FocusCallback Callback)> cellFocusHandlers = new();

    public CulturedDashboardPanel(string manifestJsonPath, string culturedDirPath, string configJsonPath,
        IReadOnlyDictionary<string, string> languageDisplayNames,
        Action<string?> runStepCallback, Action runReportCallback)
        : base("cultured_dashboard")
    {
        manifestPath = manifestJsonPath;
        culturedDir = culturedDirPath;
        configPath = configJsonPath;
        languageNames = languageDisplayNames;
        runStep = runStepCallback;
        runReport = runReportCallback;

        // statusLabel and missingLangLabel are assigned before LoadData runs at the end, because
        // LoadData and UpdateMissingCount write their captions.
        this.FillParent();
        AddTitle("Translation Actions", ActionsTitleTop);
        AddSubLabel("Run Pipeline", 14, RunLabelTop);
        AddSubLabel("Utilities", 276, RunLabelTop);
        BuildActionRow();
        AddDivider(90);
        AddTitle("Language Tables", TablesTitleTop);

        missingLangLabel = new Label("")
        {
            Left = GUIMeasurement.DpiPixels(150), Top = GUIMeasurement.DpiPixels(108),
            Width = GUIMeasurement.DpiPixels(120), Height = GUIMeasurement.DpiPixels(18),
            HAlignment = eFontAlign.Left, ContentColour = MissingColour, FontAntiAlias = true
        };
        AddChildGadget(missingLangLabel);
        statusLabel = new Label("")
        {
            Left = GUIMeasurement.DpiPixels(12), Right = GUIMeasurement.DpiPixels(12),
            Bottom = GUIMeasurement.DpiPixels(6), Height = GUIMeasurement.DpiPixels(18),
            AutoEllipsis = true
        };
        AddChildGadget(statusLabel);

        // The content area starts at ContentTop, below the title, combos and buttons, and leaves a
        // strip at the bottom where statusLabel sits.
        content = new GUIBase("cultured_dashboard_content").FillParent(ActionsTitleTop, ContentTop, ActionsTitleTop, 30);
        AddChildGadget(content);

        // The table fills the content area directly rather than living
        // inside a Scroller gadget.
        table = new TableGadget().FillParent();
        content.AddChildGadget(table);

        // Called last, once the table, labels and content area all exist, because LoadData renders
        // into them.
        LoadData();
    }

    private void AddDivider(int top)
    {
        var divider = new Label(" ")
        {
            AutoSize = false,
            Left = GUIMeasurement.DpiPixels(12), Right = GUIMeasurement.DpiPixels(12),
            Top = GUIMeasurement.DpiPixels(top), Height = GUIMeasurement.DpiPixels(1),
            BGColour = new Colour(80, 80, 80, 255),
            HandleMouseEvents = false,
        };
        AddChildGadget(divider);
    }

    private void AddTitle(string text, int top)
    {
        var title = new Label(text)
        {
            Left = GUIMeasurement.DpiPixels(12), Top = GUIMeasurement.DpiPixels(top),
            Width = GUIMeasurement.DpiPixels(400), Height = GUIMeasurement.DpiPixels(18),
            HAlignment = eFontAlign.Left, FontBold = true, FontSize = 12, FontAntiAlias = true,
        };
        AddChildGadget(title);
    }

    private void AddSubLabel(string text, int left, int top)
    {
        var label = new Label(text)
        {
            Left = GUIMeasurement.DpiPixels(left), Top = GUIMeasurement.DpiPixels(top),
            Width = GUIMeasurement.DpiPixels(300), Height = GUIMeasurement.DpiPixels(14),
            HAlignment = eFontAlign.Left, FontSize = 10, FontAntiAlias = true,
            ContentColour = SubLabelColour,
        };
        AddChildGadget(label);
    }

    private void BuildActionRow()
    {
        // The config time is recorded before the read, so a missing or unreadable config still
        // counts as seen. A failed read leaves an empty pipeline and only "All Stages" in the
        // combo.
        pipelineSeen = Mtime(configPath);
        List<string> pipeline = new();
        try
        {
            if (File.Exists(configPath)) pipeline = CulturedConfig.Read(configPath).Pipeline;
        }
        catch { }
        actionSteps.Clear();
        actionSteps.AddRange(pipeline);

        // The combo and the four buttons are created only on the first call; later calls from
        // ReloadIfChanged only refill the combo items.
        if (actionCombo is null)
        {
            actionCombo = new ComboBox { StyleName = "combobox_panel" }.PlaceDpi(12, StepTop, 200, 26);
            AddChildGadget(actionCombo);
            actionComboHandler = _ =>
            {
                // Ignores events raised while items are being refilled, and events that arrive
                // while a change is already being handled.
                if (loadingActionCombo || inActionChange) return;
                inActionChange = true;
                try
                {
                    int idx = actionCombo!.GetSelectedItemIndex();
                    // The upper bound is inclusive because the combo holds actionSteps.Count + 1
                    // items, with "All Stages" at index 0.
                    if (idx >= 0 && idx <= actionSteps.Count) { selectedAction = idx; actionCombo.SetDisplayGadget(ActionLabel(idx)); }
                }
                finally { inActionChange = false; }
            };
            actionCombo.OnValueChanged.DoEveryTime(actionComboHandler);

            // Button positions are fixed literals, so the next-left value each helper returns is
            // not used here.
            AddRunButton("", () => RunSelectedAction(), 212, 40, TabHeight, "IDE_Toolbar/icon_IDE_play.png");
            AddRunButton("Generate Report", () => runReport(), 276, 130, StepHeight);
            AddActionButton("Open Cultured Directory", () => OpenDir(culturedDir), 414, 170);
            AddActionButton("Open Documentation", () => OpenUrl(DocsUrl), 592, 170);
        }

        // The loading flag keeps RemoveAllItems and AddItem from firing the handler and
        // overwriting selectedAction.
        loadingActionCombo = true;
        actionCombo.RemoveAllItems(true);
        actionCombo.AddItem(ActionItemLabel("All Stages"));
        foreach (string s in actionSteps) actionCombo.AddItem(ActionItemLabel(s));
        loadingActionCombo = false;
        // Resets to "All Stages" when the pipeline shrank past the selection; for example, a
        // selection of 3 with a pipeline now of 2 steps becomes 0.
        if (selectedAction > actionSteps.Count) selectedAction = 0;
        actionCombo.SetDisplayGadget(ActionLabel(selectedAction));
        DirtyLayoutTree();
    }

    /// <summary>
    /// Builds a new label each time; index 0 is "All Stages" and any other index is shifted by one
    /// into actionSteps.
    /// </summary>
    private Label ActionLabel(int index) => ActionItemLabel(index == 0 ? "All Stages" : actionSteps[index - 1]);
    private static Label ActionItemLabel(string text) => new(text) { Height = GUIMeasurement.DpiPixels(22), AutoEllipsis = true, HAlignment = eFontAlign.Left };

    private void RunSelectedAction()
    {
        // Index 0, or an index now past the end of the pipeline, runs all stages by passing null.
        if (selectedAction <= 0 || selectedAction - 1 >= actionSteps.Count) { runStep(null); return; }
        runStep(actionSteps[selectedAction - 1]);
    }

    /// <summary>
    /// Returns the next free left coordinate, left + width plus an 8-pixel gap. The button joins
    /// runButtons, so SetRunning also disables it.
    /// </summary>
    private int AddRunButton(string caption, Action action, int left, int width, int height = StepHeight, string? icon = null)
    {
        var button = new Button(caption: caption).PlaceDpi(left, StepTop, width, height);
        if (icon is not null) { button.Icon = icon; button.IconFlags = eImageFlags.Left | eImageFlags.Right | eImageFlags.Centre; }
        AddChildGadget(button);
        var click = new ButtonClick(() => action());
        button.OnButtonClick.DoEveryTime(click);
        stepButtons.Add(new StepButton(button, click));
        runButtons.Add(button);
        return left + width + 8;
    }

    /// <summary>
    /// Like AddRunButton, but the button is not added to runButtons, so it stays enabled while a
    /// run is in progress.
    /// </summary>
    private int AddActionButton(string caption, Action action, int left, int width)
    {
        var button = new Button(caption: caption).PlaceDpi(left, StepTop, width, StepHeight);
        AddChildGadget(button);
        var click = new ButtonClick(() => action());
        button.OnButtonClick.DoEveryTime(click);
        stepButtons.Add(new StepButton(button, click));
        return left + width + 8;
    }

    private void OpenUrl(string url)
    {
        // UseShellExecute hands the URL to the OS's default handler; a failure is shown in the
        // status line instead of being thrown.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch (Exception ex) { statusLabel.Caption = $"Could not open {url}: {ex.GetType().Name}: {ex.Message}"; }
    }

    private void OpenDir(string dir)
    {
        // Hand the directory itself to the OS file-open association.
        try
        {
            // A missing directory is reported in the status line instead of being passed to the
            // shell.
            if (!Directory.Exists(dir)) { statusLabel.Caption = "Directory not found: " + dir; return; }
            Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
        }
        catch (Exception ex) { statusLabel.Caption = $"Could not open {dir}: {ex.GetType().Name}: {ex.Message}"; }
    }

    /// <summary>
    /// Disables or re-enables the play and report buttons and the action combo; the two open
    /// buttons are not affected.
    /// </summary>
    public void SetRunning(bool running) { foreach (Button button in runButtons) button.RequestDisabled = running; if (actionCombo is not null) actionCombo.RequestDisabled = running; }

    /// <summary>Reload when manifest.json (pipeline got new rows) or the
    /// pipeline definition changed on disk, unless the user has unsaved
    /// typed-but-not-refocused edits that a reload would wipe.</summary>
    public void ReloadIfChanged()
    {
        // Both times are read once up front, so the two checks below compare the same snapshot.
        DateTime manifestTime = Mtime(manifestPath);
        DateTime pipelineTime = Mtime(configPath);
        if ((manifestTime != manifestSeen || pipelineTime != pipelineSeen) && !IsDirty()) LoadData();
        // The action row waits with the reload while the table is dirty, because BuildActionRow
        // records pipelineSeen itself and the skipped reload would then never be retried.
        if (pipelineTime != pipelineSeen && !IsDirty()) BuildActionRow();
    }

    /// <summary>
    /// A missing file maps to DateTime.MinValue, so deleting or creating the file also counts as a
    /// change.
    /// </summary>
    private static DateTime Mtime(string path) => File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;

    private void LoadData()
    {
        // The manifest time is stamped before the read, so a file that fails to load is not
        // retried until it changes again.
        manifestSeen = Mtime(manifestPath);
        manifest = File.Exists(manifestPath) ? SafeLoadManifest() : null;
        // With no usable manifest, the table is cleared and the missing count drops to zero,
        // because UpdateMissingCount skips a null manifest.
        if (manifest is null)
        {
            SetEmpty(File.Exists(manifestPath) ? "Could not read manifest.json." : "Run the pipeline to generate translations.");
            statusLabel.Caption = "";
            table.ClearContents(true);
            UpdateMissingCount();
            DirtyLayoutTree();
            return;
        }

        // Tabs start with the native language, then add config languages in order, skipping
        // duplicates and the native code; config [fr, en, de, fr] gives tabs [en, fr, de].
        targetLanguages = ReadTargetLanguages();
        tabLanguages = new List<string> { NativeLang };
        foreach (string language in targetLanguages) if (language != NativeLang && !tabLanguages.Contains(language)) tabLanguages.Add(language);
        // Picks an empty-state hint only when the manifest has no rows; null clears the hint and
        // leaves the table to render.
        SetEmpty(manifest.Count == 0
            ? (targetLanguages.Count == 0
                ? "No languages yet. Add target languages in the Languages tab, then run the pipeline."
                : "No strings yet. Author text in your game, then run the pipeline.")
            : null);
        // Keeps the current language if it is still a tab; otherwise it falls back to the first
        // tab, which is the native language.
        currentLanguage = (currentLanguage is not null && tabLanguages.Contains(currentLanguage)) ? currentLanguage
            : tabLanguages.FirstOrDefault();
        BuildLanguageTabs();
        UpdateMissingCount();
        if (currentLanguage is not null) RenderTable(currentLanguage);
        DirtyLayoutTree();
    }

    private void SetEmpty(string? message)
    {
        // The label is created once inside the content area, over the table. A null message blanks
        // it without touching the table.
        if (emptyLabel is null)
        {
            emptyLabel = new Label("")
            {
                Left = GUIMeasurement.DpiPixels(0), Right = GUIMeasurement.DpiPixels(0),
                Top = GUIMeasurement.DpiPixels(30), Height = GUIMeasurement.DpiPixels(22),
                HAlignment = eFontAlign.Center, FontAntiAlias = true, HandleMouseEvents = false
            };
            content.AddChildGadget(emptyLabel);
        }

        emptyLabel.Caption = message ?? "";
        // Any message also empties the table, so stale rows never show under a hint.
        if (message is not null) table.ClearContents(true);
    }

    private void BuildLanguageTabs()
    {
        if (languageCombo is null)
        {
            languageCombo = new ComboBox { StyleName = "combobox_panel" }.PlaceDpi(12, TabTop, 260, TabHeight);
            AddChildGadget(languageCombo);
            languageComboHandler = _ =>
            {
                if (loadingLanguageCombo || inLanguageChange) return;
                inLanguageChange = true;
                try
                {
                    int idx = languageCombo!.GetSelectedItemIndex();
                    // Combo indices match tabLanguages because BuildLanguageTabs adds items in
                    // that same order.
                    if (idx >= 0 && idx < tabLanguages.Count) SelectLanguage(tabLanguages[idx]);
                }
                finally { inLanguageChange = false; }
            };
            languageCombo.OnValueChanged.DoEveryTime(languageComboHandler);
        }

        loadingLanguageCombo = true;
        languageCombo.RemoveAllItems(true);
        foreach (string language in tabLanguages) languageCombo.AddItem(LanguageItemLabel(language));
        loadingLanguageCombo = false;
        // The shown entry is set from currentLanguage, not by index, so the selection survives a
        // refill even if the tab order changes.
        if (currentLanguage is not null) languageCombo.SetDisplayGadget(LanguageItemLabel(currentLanguage));
        DirtyLayoutTree();
    }

    private Label LanguageItemLabel(string language)
    {
        bool isNative = language == NativeLang;
        (int translatedCount, int manifestCount) = Coverage(language);
        // Flags a non-native language that lacks text for any row; with 10 rows and 8 translated,
        // the caption gets a ⚠ prefix and the missing colour.
        bool looselyTagged = !isNative && translatedCount < manifestCount;
        string caption = LanguageLabel(language) + (isNative ? " (native)" : "");
        var label = new Label(looselyTagged ? "⚠ " + caption : caption)
        {
            Height = GUIMeasurement.DpiPixels(22), AutoEllipsis = true,
            ContentColour = looselyTagged ? MissingColour : NormalKeyColour,
            HAlignment = eFontAlign.Left
        };
        return label;
    }

    private List<ManifestRow>? SafeLoadManifest()
    {
        // Any load exception becomes null, which LoadData reports as "Could not read
        // manifest.json."
        try { return Manifest.Load(manifestPath); }
        catch { return null; }
    }

    private List<string> ReadTargetLanguages()
    {
        // A missing or unreadable config yields no target languages, leaving only the native tab.
        try { if (File.Exists(configPath)) return CulturedConfig.Read(configPath).Languages; }
        catch { }
        return new List<string>();
    }

    private string ReadFormat()
    {
        // Falls back to "csv" when the config is missing or unreadable. It is read again on every
        // translation save, so a format change takes effect without a reload.
        try { if (File.Exists(configPath)) return CulturedConfig.Read(configPath).Format; }
        catch { }
        return "csv";
    }

    private void UpdateMissingCount()
    {
        // Counts distinct non-native target languages that have at least one untranslated row;
        // with fr complete and de missing two rows, the caption is "(!) 1".
        int missing = 0;
        if (manifest is not null)
        {
            foreach (string language in targetLanguages.Distinct())
            {
                if (language == NativeLang) continue;
                (int translatedCount, int manifestCount) = Coverage(language);
                if (translatedCount < manifestCount) missing++;
            }
        }
        missingLangLabel.Caption = missing > 0 ? $"(!) {missing}" : "";
    }

    /// <summary>(strings with a non-empty translation for the language, total
    /// manifest strings) — the numerator/denominator the language-tab
    /// untranslated-count marker is built from.</summary>
    private (int Translated, int Total) Coverage(string language)
    {
        // Returns (0, 0) without a manifest; the native language always counts as fully covered,
        // because its text is the source itself.
        if (manifest is null) return (0, 0);
        int total = manifest.Count;
        if (language == NativeLang) return (total, total);
        // A row counts as translated only when its entry for the language exists and is non-empty.
        return (manifest.Count(row => !string.IsNullOrEmpty(Translation(row, language))), total);
    }

    private static string Translation(ManifestRow row, string language)
        => row.Translations.TryGetValue(language, out string? value) ? value : "";

    private string LanguageLabel(string code)
    {
        // Gives "Name - code" when a non-empty display name is known, else the bare code.
        if (!languageNames.TryGetValue(code, out string? name) || string.IsNullOrEmpty(name)) return code;

        return name + " - " + code;
    }

    private void SelectLanguage(string language)
    {
        // Ignored when no manifest is loaded, so the table is never rendered from null data.
        if (manifest is null) return;
        currentLanguage = language;
        languageCombo?.SetDisplayGadget(LanguageItemLabel(language));
        RenderTable(language);
    }

    /// <summary>Key/Source/Translation/Comments/Location columns. The native
    /// view has no Translation column; unlocked comments are editable in
    /// both views.</summary>
    private void RenderTable(string language)
    {
        if (manifest is null) return;
        bool isNative = language == NativeLang;
        // Column indices depend on the view; -1 never matches a cell index, so the native view
        // gets no translation boxes.
        int TranslationColumn = isNative ? -1 : 2;
        int CommentsColumn = isNative ? 2 : 3;
        string[] headers = [.. isNative ? new[] { "Key", "Source", "Comments", "Location" } : new[] { "Key", "Source", "Translation", "Comments", "Location" }];

        // Each entry: cell text per column (aligned with `headers`), plus
        // whether this row is a missing translation (non-native tabs only).
        var sorted = new List<(ManifestRow Row, string[] Cells, bool Missing)>();
        foreach (ManifestRow row in manifest)
        {
            string key = ShortKey(row.Id);
            string translation = Translation(row, language);
            string location = Location(row.File, row.Line);
            bool missing = !isNative && string.IsNullOrEmpty(translation);
            sorted.Add((row, isNative
                ? [key, row.Text, row.Comments, location]
                : [key, row.Text, translation, row.Comments, location], missing));
        }

        // Sorts by the text of the chosen column, case-insensitive. A descending sort reverses the
        // ascending order, and an out-of-range sortColumn keeps manifest order.
        if (sortColumn >= 0 && sortColumn < headers.Length)
        {
            var ordered = sorted.OrderBy(r => sortColumn < r.Cells.Length ? r.Cells[sortColumn] : "", StringComparer.OrdinalIgnoreCase);
            sorted = (sortAscending ? ordered : ordered.Reverse()).ToList();
        }

        // Old handlers are detached and the tracking lists emptied before the table is cleared, so
        // IsDirty and Destroy only see boxes from the new table.
        foreach ((TextBox box, FocusCallback callback) in cellFocusHandlers) box.OnFocus.Remove(callback);
        cellFocusHandlers.Clear();
        editRows.Clear();
        editComments.Clear();
        table.ClearContents(true);
        foreach ((Button button, ButtonClick click) in headerButtons) button.OnButtonClick.Remove(click);
        headerButtons.Clear();

        var headings = new GUIBase[headers.Length];
        for (int i = 0; i < headers.Length; i++) headings[i] = HeaderCell(headers[i], i);
        table.SetHeadings(headings);
        // The header uses the same percentage layout as the rows, so the columns line up.
        table.Header.GridColumnLayout = ColumnLayout(isNative);

        foreach ((ManifestRow row, string[] cells, bool missing) in sorted)
        {
            var cellGadgets = new GUIBase[cells.Length];
            // The key cell is captured by the translation box's save callback so a save can
            // recolour it.
            Label? keyCell = KeyCell(cells[0], missing);
            cellGadgets[0] = keyCell;
            for (int c = 1; c < cells.Length; c++)
            {
                if (c == TranslationColumn)
                {
                    TextBox box = TranslationCell(cells[c]);
                    // Saves only on focus loss (gained is false). The closure captures the row,
                    // key cell and language as they were at render time.
                    FocusCallback callback = gained => { if (!gained) SaveTranslation(row, keyCell, box, language); };
                    box.OnFocus.DoEveryTime(callback);
                    cellFocusHandlers.Add((box, callback));
                    editRows.Add((row, keyCell, box));
                    cellGadgets[c] = box;
                }
                else if (c == CommentsColumn && !row.CommentLocked)
                {
                    TextBox box = TranslationCell(cells[c]);
                    FocusCallback callback = gained => { if (!gained) SaveComment(row, box); };
                    box.OnFocus.DoEveryTime(callback);
                    cellFocusHandlers.Add((box, callback));
                    editComments.Add((row, box));
                    cellGadgets[c] = box;
                }
                else cellGadgets[c] = Cell(cells[c]);
            }

            _ = table.AddRow(cellGadgets, ColumnLayout(isNative), true);
        }

        statusLabel.Caption = "";
        DirtyLayoutTree();
    }

    private static TextBox TranslationCell(string text) => new()
    {
        Text = text,
        Left = GUIMeasurement.DpiPixels(2), Right = GUIMeasurement.DpiPixels(2),
        Top = GUIMeasurement.DpiPixels(2), Bottom = GUIMeasurement.DpiPixels(2),
        EnableDefaultContextMenu = true
    };

    /// <summary>Writes the typed translation through to manifest.json and
    /// the per-language files, and updates the row's translations.</summary>
    private void SaveTranslation(ManifestRow row, Label keyCell, TextBox box, string language)
    {
        // Null text counts as empty, and an unchanged value writes nothing, so leaving a cell
        // without typing costs no disk access.
        string value = box.Text ?? "";
        string previous = Translation(row, language);
        if (value == previous) return;

        // The manifest is written first; if that fails, the method returns before the files or the
        // in-memory row change.
        try { Manifest.SetTranslation(manifestPath, row.Id, language, value); }
        catch (Exception ex) { statusLabel.Caption = "Could not save translation: " + ex.GetType().Name + ": " + ex.Message; return; }
        manifestSeen = Mtime(manifestPath); // our own write isn't an outside change

        // Also patch both the import and export copies of the per-language
        // file in place.
        string languageExtension = string.Equals(ReadFormat(), "po", StringComparison.OrdinalIgnoreCase) ? ".po" : ".csv";
        RoundTripFile.SetTranslation(Path.Combine(culturedDir, "import", language + languageExtension), row.Id, value);
        RoundTripFile.SetTranslation(Path.Combine(culturedDir, "export", language + languageExtension), row.Id, value);

        bool wasMissing = string.IsNullOrEmpty(previous);
        bool nowMissing = string.IsNullOrEmpty(value);
        // An empty value removes the entry, so Translation returns "" and the row counts as
        // missing again.
        if (nowMissing) row.Translations.Remove(language); else row.Translations[language] = value;
        keyCell.ContentColour = nowMissing ? MissingColour : NormalKeyColour;

        // The untranslated count / language-tab marker tallies per-language
        // columns, so a missing<->filled transition here changes it.
        if (wasMissing != nowMissing)
        {
            BuildLanguageTabs();
            UpdateMissingCount();
        }

        statusLabel.Caption = "";
    }

    private void SaveComment(ManifestRow row, TextBox box)
    {
        string value = box.Text ?? "";
        // Compared with the in-memory comment, which is updated only after a successful write.
        if (value == row.Comments) return;

        try
        {
            Manifest.SetComment(manifestPath, row.Id, value);
        }
        catch (Exception ex)
        {
            statusLabel.Caption = "Could not save comment: " + ex.GetType().Name + ": " + ex.Message;
            return;
        }

        // Stamps the manifest time so this write is not taken as an outside change that triggers a
        // reload.
        manifestSeen = Mtime(manifestPath);
        row.Comments = value;
        statusLabel.Caption = "";
    }

    /// <summary>True if any cell still differs from the manifest — used to
    /// hold off a live-reload that would discard typed-but-unsaved edits.</summary>
    private bool IsDirty()
    {
        // With no language rendered there are no edit boxes, so nothing can be dirty.
        if (currentLanguage is null) return false;

        foreach ((ManifestRow row, _, TextBox box) in editRows)
            if ((box.Text ?? "") != Translation(row, currentLanguage)) return true;

        foreach ((ManifestRow row, TextBox box) in editComments)
            if ((box.Text ?? "") != row.Comments) return true;

        return false;
    }

    private Button HeaderCell(string text, int column)
    {
        // Only the active sort column shows an arrow, ▲ for ascending and ▼ for descending.
        string arrow = column == sortColumn ? (sortAscending ? "  ▲" : "  ▼") : "";
        var button = new Button(caption: text + arrow)
        {
            StyleName = "data_grid_column",
            Left = GUIMeasurement.ZeroDpiPixels, Right = GUIMeasurement.ZeroDpiPixels,
            Top = GUIMeasurement.ZeroDpiPixels,
            Height = GUIMeasurement.DpiPixels(20)
        };
        var click = new ButtonClick(() => OnHeaderClick(column));
        button.OnButtonClick.DoEveryTime(click);
        headerButtons.Add((button, click));
        return button;
    }

    private void OnHeaderClick(int column)
    {
        // Clicking the active column flips the direction; clicking another column sorts it
        // ascending.
        if (column == sortColumn) sortAscending = !sortAscending;
        else { sortColumn = column; sortAscending = true; }
        if (currentLanguage is not null) RenderTable(currentLanguage);
    }

    // Percentage widths per column: key, source, [translation,] comments,
    // location.
    private static GridLayout[] ColumnLayout(bool isNative) => isNative
        ? [Col(16), Col(48), Col(24), Col(12)]
        : [Col(14), Col(27), Col(27), Col(20), Col(12)];

    private static GridLayout Col(float percent) =>
        new(GUIMeasurement.Percentage(percent));

    /// <summary>Key is the string ID up to (not including) its last "::";
    /// Location is the file name plus the line, when there is one. Shared
    /// by the native and per-language column layouts.</summary>
    private static string ShortKey(string id)
    {
        // "menu::title::3" becomes "menu::title"; an ID with no "::" is shown whole.
        int sep = id.LastIndexOf("::", StringComparison.Ordinal);
        return sep < 0 ? id : id[..sep];
    }

    private static string Location(string file, string line)
    {
        // A path of "src/ui/menu.gml" with line "42" gives "menu.gml:42"; with no line it gives
        // "menu.gml", and an empty file gives an empty cell.
        if (string.IsNullOrEmpty(file)) return "";
        string name = Path.GetFileName(file);
        return string.IsNullOrEmpty(line) ? name : name + ":" + line;
    }

    private static Label Cell(string text) => new(text) { AutoEllipsis = true };

    /// <summary>The key cell, coloured as missing when the row has no
    /// translation for the shown language.</summary>
    private static Label KeyCell(string key, bool missing)
    {
        Label cell = Cell(key);
        if (missing) cell.ContentColour = MissingColour;
        return cell;
    }

    public override void Destroy()
    {
        // The disposed flag makes unsubscribing happen only once, while base.Destroy still runs on
        // every call.
        if (!disposed)
        {
            disposed = true;
            foreach (StepButton step in stepButtons) step.Button.OnButtonClick.Remove(step.Click);
            if (actionCombo is not null && actionComboHandler is not null) actionCombo.OnValueChanged.Remove(actionComboHandler);
            if (languageCombo is not null && languageComboHandler is not null) languageCombo.OnValueChanged.Remove(languageComboHandler);
            foreach ((Button button, ButtonClick click) in headerButtons) button.OnButtonClick.Remove(click);
            foreach ((TextBox box, FocusCallback callback) in cellFocusHandlers) box.OnFocus.Remove(callback);
            stepButtons.Clear();
            headerButtons.Clear();
            cellFocusHandlers.Clear();
            editRows.Clear();
            editComments.Clear();
        }

        base.Destroy();
    }

    /// <summary>
    /// Pairs a button with the exact delegate subscribed to it, so Destroy can remove that same
    /// delegate.
    /// </summary>
    private sealed record StepButton(Button Button, ButtonClick Click);
}
