/*
 * Shows the number-format entries of a config file as an editable four-column table and writes
 * every change straight back to disk. Load reads the file and builds the row list with the default
 * row first, adding an entry for each target language that lacks one. RenderRows then rebuilds all
 * gadgets from that list. Each text box and dropdown closes over its own row object, so an edit
 * changes that row in place and Persist writes the whole list. Load, Persist and PollIfChanged
 * share the write time in configSeen, so the panel's own saves are not taken as outside edits.
 */
using YoYoStudio.GUI;
using YoYoStudio.GUI.Gadgets;

namespace Cultured;

/// <summary>
/// Main-window tab for editing the per-language number formats in config.json: a decimal
/// separator, a grouping separator and an optional style for each target language, plus a
/// row for the <c>default</c> entry.
///
/// Target languages missing from the number formats are added with their defaults and
/// written back straight away. Each separator box commits its value on focus loss, each
/// style dropdown takes effect the moment a new entry is picked. When config.json changes
/// on disk (see <see cref="PollIfChanged" />) the table is rebuilt from the file.
/// </summary>
internal sealed class CulturedNumberFormatsPanel : GUIBase
{
    /// <summary>
    /// Dropdown entry for a non-default row whose Style is empty; choosing it stores "" on the row.
    /// </summary>
    private const string InheritLabel = "(inherit)";
    /// <summary>
    /// Code used to label the default row, looked up in codeNames like any other language.
    /// </summary>
    private const string NativeLanguage = "en";
    private const int ContentTop = 40;

    private readonly string configPath;
    private readonly Label statusLabel;
    private readonly TableGadget table;
    /// <summary>
    /// Write time of config.json when last read or written; DateTime.MinValue while the file is
    /// absent, so a file that appears later differs and causes a reload.
    /// </summary>
    private DateTime configSeen;
    /// <summary>
    /// True for the whole of RenderRows, so value-changed events raised while combos are being
    /// built persist nothing.
    /// </summary>
    private bool loadingCombo;
    /// <summary>
    /// Makes sure the handler detach in Destroy runs only once.
    /// </summary>
    private bool disposed;

    /// The rows, in display order: the default row first, then one per target language.
    /// Each entry's Decimal/Group/Style fields are the source of truth; the panel edits them
    /// and <see cref="Persist" /> writes them straight back to config.json.
    private readonly List<CulturedConfig.NumberFormat> rows = [];
    /// <summary>
    /// Target languages in the order the config lists them; after the default row, this order sets
    /// the row order.
    /// </summary>
    private readonly List<string> targetLangs = [];
    /// <summary>
    /// Code-to-name map used by LangDisplay; replaced on each successful Load.
    /// </summary>
    private Dictionary<string, string> codeNames = [];

    /// <summary>
    /// Each gadget is stored with the exact delegate attached to it, because Remove needs that same
    /// instance to detach it.
    /// </summary>
    private readonly List<(ComboBox Combo, InputValueChanged Handler)> rowCombos = [];
    private readonly List<(TextBox Box, FocusCallback Handler)> rowFocus = [];

    public CulturedNumberFormatsPanel(string path) : base("cultured_numberformats")
    {
        configPath = path;
        this.FillParent(0, 0, 0, 0);

        // The 30-pixel bottom inset leaves room for the status label, which sits 8 pixels from the
        // bottom and is 18 pixels high.
        GUIBase host = new GUIBase("cultured_numberformats_host").FillParent(12, ContentTop, 12, 30);
        AddChildGadget(host);
        table = new TableGadget().FillParent(0, 0, 0, 0);
        host.AddChildGadget(table);

        statusLabel = new Label("")
        {
            Left = GUIMeasurement.DpiPixels(20),
            Right = GUIMeasurement.DpiPixels(20),
            Bottom = GUIMeasurement.DpiPixels(8),
            Height = GUIMeasurement.DpiPixels(18),
            AutoEllipsis = true,
        };
        AddChildGadget(statusLabel);

        Load();
    }

    /// <summary>
    /// Uses the UTC write time; a missing file maps to MinValue.
    /// </summary>
    private static DateTime Mtime(string path)
    {
        if (!File.Exists(path)) return DateTime.MinValue;
        return File.GetLastWriteTimeUtc(path);
    }

    /// Rebuilds the table when config.json has changed since the last Load.
    public void PollIfChanged()
    {
        // Any difference counts, not only a newer time. For example, deleting the file yields
        // MinValue and Load then shows the not-found message.
        if (Mtime(configPath) != configSeen) Load();
    }

    // ---------- loading / model ----------

    private void Load()
    {
        // Recorded before reading, so a file that fails to parse is not re-read on every poll
        // until it changes again.
        configSeen = Mtime(configPath);

        // The early return skips RenderRows, so the previous table stays on screen while the
        // status label explains.
        if (!File.Exists(configPath))
        {
            statusLabel.Caption = "config.json not found at " + configPath;
            return;
        }

        try
        {
            CulturedConfig config = CulturedConfig.Read(configPath);
            codeNames = config.LanguageCodes;

            targetLangs.Clear();
            targetLangs.AddRange(config.Languages);

            // Keys ignore case, so an entry stored as "DE" matches target "de". Two entries
            // differing only in case make ToDictionary throw, and the catch below reports it.
            var existing = CulturedConfig.ReadNumberFormats(configPath)
                .ToDictionary(r => r.Language, r => r, StringComparer.OrdinalIgnoreCase);

            rows.Clear();
            CulturedConfig.NumberFormat defaultRow;
            // The built-in fallback for the default row is saved only if some language row is also
            // added, because only those set changed.
            if (existing.TryGetValue("default", out var d)) defaultRow = d;
            else
            {
                defaultRow = new CulturedConfig.NumberFormat
                {
                    Language = "default",
                    Decimal = ".",
                    Group = ",",
                    Style = "thousands",
                };
            }
            rows.Add(defaultRow);

            bool changed = false;
            foreach (string language in targetLangs)
            {
                // Existing entry objects are reused, so later edits change these same objects.
                if (existing.TryGetValue(language, out CulturedConfig.NumberFormat? row))
                {
                    rows.Add(row);
                    continue;
                }

                (string newDecimal, string newGroup, string newStyle) = CulturedConfig.NumberFormatDefault(language);
                rows.Add(new CulturedConfig.NumberFormat
                {
                    Language = language,
                    Decimal = newDecimal,
                    Group = newGroup,
                    Style = newStyle,
                });
                changed = true;
            }

            statusLabel.Caption = "";
            // One Persist writes the whole list, added rows included. Otherwise the time is read
            // again after the read finishes.
            if (changed) Persist();
            else configSeen = Mtime(configPath);
        }
        catch (Exception ex)
        {
            // The rows built so far stay as they are; RenderRows below still draws the list in
            // whatever state it reached.
            statusLabel.Caption = "Could not read config.json: " + ex.GetType().Name + ": " + ex.Message;
        }

        RenderRows();
    }

    // ---------- build ----------

    private static GridLayout[] ColumnLayout() =>
    [
        GridLayout.RemainderProportion(1f),            // Language: fills leftover space
        GridLayout.DpiPixels(110),                     // Decimal
        GridLayout.DpiPixels(110),                     // Group
        GridLayout.DpiPixels(180),                     // Style
    ];

    private void RenderRows()
    {
        // Old handlers are detached before the gadgets that hold them are destroyed.
        foreach ((ComboBox c, InputValueChanged h) in rowCombos) c.OnValueChanged.Remove(h);
        foreach ((TextBox b, FocusCallback h) in rowFocus) b.OnFocus.Remove(h);
        rowCombos.Clear();
        rowFocus.Clear();

        table.ClearContents(destroy: true);
        table.SetHeadings(
            new Label("Language") { FontBold = true, AutoEllipsis = true },
            new Label("Decimal") { FontBold = true, AutoEllipsis = true },
            new Label("Group") { FontBold = true, AutoEllipsis = true },
            new Label("Style") { FontBold = true, AutoEllipsis = true });

        GridLayout[] widths = ColumnLayout();
        table.Header.GridColumnLayout = widths;
        table.Header.GridRowLayout = [GridLayout.DpiPixels(28)];

        loadingCombo = true;
        foreach (CulturedConfig.NumberFormat row in rows)
        {
            // The default row is labelled with NativeLanguage's display text rather than the word
            // "default".
            bool isDefault = row.Language == "default";
            var nameLabel = new Label(isDefault ? LangDisplay(NativeLanguage) : LangDisplay(row.Language))
            {
                AutoEllipsis = true,
            };

            TextBox decimalBox = MakeField(row.Decimal, value => { row.Decimal = value; Persist(); });
            TextBox groupBox = MakeField(row.Group, value => { row.Group = value; Persist(); });

            // Only non-default rows get the inherit choice, listed first.
            var options = isDefault
                ? CulturedConfig.NumberStyles.ToList()
                : new[] { InheritLabel }.Concat(CulturedConfig.NumberStyles).ToList();
            // An empty Style shows "thousands" on the default row and the inherit label elsewhere.
            string selected = string.IsNullOrEmpty(row.Style) ? (isDefault ? "thousands" : InheritLabel) : row.Style;
            ComboBox combo = MakeCombo(options, selected, chosen =>
            {
                // "(inherit)" clears the override; the label itself is never written to disk.
                row.Style = chosen == InheritLabel ? "" : chosen;
                Persist();
            });

            // Uses the same widths as the header, so the cells line up under the headings.
            table.AddRow(new GUIBase[] { nameLabel, decimalBox, groupBox, combo }, widths, true);
        }
        loadingCombo = false;

        DirtyLayoutTree();
    }

    /// <summary>
    /// Commits on focus loss, and only when the text differs from the last committed value. For
    /// example, changing "." to "," and back before leaving the box commits nothing. A null Text
    /// counts as "".
    /// </summary>
    private TextBox MakeField(string current, Action<string> onCommit)
    {
        var box = new TextBox
        {
            Text = current,
            Left = GUIMeasurement.DpiPixels(2), Right = GUIMeasurement.DpiPixels(2),
            Top = GUIMeasurement.DpiPixels(2), Bottom = GUIMeasurement.DpiPixels(2),
            EnableDefaultContextMenu = true,
        };
        // Per-box copy of the last committed value, starting at the loaded value.
        string last = current;
        FocusCallback handler = gained =>
        {
            if (gained) return;
            string now = box.Text ?? "";
            if (now == last) return;
            last = now;
            onCommit(now);
        };
        box.OnFocus.DoEveryTime(handler);
        rowFocus.Add((box, handler));
        return box;
    }

    private ComboBox MakeCombo(IReadOnlyList<string> options, string current, Action<string> onChosen)
    {
        var combo = new ComboBox
        {
            StyleName = "combobox_panel",
            Left = GUIMeasurement.DpiPixels(2), Right = GUIMeasurement.DpiPixels(2),
            Top = GUIMeasurement.DpiPixels(2), Bottom = GUIMeasurement.DpiPixels(2),
        };
        foreach (string o in options)
        {
            combo.AddItem(new Label(o) { Height = GUIMeasurement.DpiPixels(22), AutoEllipsis = true });
        }
        // The shown value is a separate label, so it is replaced by hand after each choice.
        combo.SetDisplayGadget(new Label(current) { AutoEllipsis = true });

        bool inChange = false;
        InputValueChanged handler = _ =>
        {
            // inChange drops any event that fires again while a choice is still being handled.
            if (loadingCombo || inChange) return;
            inChange = true;
            try
            {
                int idx = combo.GetSelectedItemIndex();
                // Ignores a selection index outside the options, such as -1 when nothing is
                // selected.
                if (idx >= 0 && idx < options.Count)
                {
                    combo.SetDisplayGadget(new Label(options[idx]) { AutoEllipsis = true });
                    onChosen(options[idx]);
                }
            }
            finally
            {
                inChange = false;
            }
        };
        combo.OnValueChanged.DoEveryTime(handler);
        rowCombos.Add((combo, handler));

        return combo;
    }

    /// Commits a cell edit; refreshes configSeen so the write is not read back as a hand-edit.
    private void Persist()
    {
        try
        {
            // Writes all rows on every edit. If the write fails, the edited values stay in memory
            // and configSeen is unchanged, so no reload discards them.
            CulturedConfig.WriteNumberFormats(configPath, rows);
            configSeen = Mtime(configPath);
            statusLabel.Caption = $"Saved ({rows.Count} rows).";
        }
        catch (Exception ex)
        {
            statusLabel.Caption = "Could not save config.json: " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// <summary>
    /// A code missing from codeNames is shown bare; a known one becomes "code - name".
    /// </summary>
    private string LangDisplay(string code) =>
        codeNames.TryGetValue(code, out string? name) ? code + " - " + name : code;

    public override void Destroy()
    {
        if (!disposed)
        {
            disposed = true;
            foreach ((ComboBox c, InputValueChanged h) in rowCombos) c.OnValueChanged.Remove(h);
            foreach ((TextBox b, FocusCallback h) in rowFocus) b.OnFocus.Remove(h);
            rowCombos.Clear();
            rowFocus.Clear();
        }
        // base.Destroy runs on every call, even when the detach above was skipped.
        base.Destroy();
    }
}
