/*
 * Edits the language settings in a config file through a scrollable panel: a native language, a
 * list of target languages, region mappings for each base language with a fallback row, and alias
 * pairs. Load reads the whole file into in-memory lists, and LayoutAll discards every per-row
 * gadget and rebuilds the view from those lists. It places each section below the previous one
 * using running row counts. Each edit updates the lists, calls one Persist method to write only
 * the affected part, and usually calls LayoutAll again. Load and every successful save record the
 * file's write time, so PollIfChanged reloads only for edits made outside this panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YoYoStudio.Core.Utils;
using YoYoStudio.GUI;
using YoYoStudio.GUI.Gadgets;
using YoYoStudio.GUI.Styles;
using YoYoStudio.IDE;

namespace Cultured
{
    /// <summary>
    /// Plugin window (aux "cultured_languages"). Scrollable column, sections separated by lines and 32px gaps:
    /// Native Language, Target Languages table with delete buttons and a "+" beside its title, Regions
    /// (per base language, chosen in a dropdown: locale → target language rows plus a fallback row, with
    /// "Add mapping") and Aliases with a "+". A config file edited from outside is reloaded when polled.
    /// All measurement DPI-aware (GUIMeasurement.DpiPixels).
    /// </summary>
    internal sealed class CulturedLanguagesPanel : GUIBase
    {
        // 32px gaps between sections (DPI-scaled)
        private const int SectionGap = 32;
        /// <summary>
        /// Distance from a section title's top to the top of that section's content, whether a
        /// dropdown or a table.
        /// </summary>
        const int TitleToContent = 24;
        private const int AddButtonX = 220;       // "+" x so the button sits beside a ~200px combo
        private const int TitleLeft = 20;
        private const int TitlePlusGap = 10;       // gap between a title and its "+" button
        /// <summary>
        /// Height of every table row; host heights and section bottoms are both computed as row
        /// count times this value.
        /// </summary>
        private const int TableRowH = 30;
        /// <summary>
        /// MakeTableHost gives this width to every host at first, and PlaceHost then sets each
        /// host's own width on every layout.
        /// </summary>
        private const int LangHostWidth = 440;
        private const int MapHostWidth = 480;
        // mapping table: code | arrow | target code | delete
        private const int LocaleColWidth = 200;
        private const int ArrowColWidth = 24;
        private const int DelColWidth = 30;

        private readonly string configPath;
        private readonly ScrollPanel scroll;
        private readonly Label nativeTitle;
        private readonly Label langTitle;
        private readonly Button addLangButton;
        private readonly ButtonClick addLangClick;
        private readonly Label aliasTitle;
        private readonly Button addAliasButton;
        private readonly ButtonClick addAliasClick;
        private readonly Label regionTitle;
        private readonly Button addRegionButton;
        private readonly ButtonClick addRegionClick;
        private readonly Label statusLabel;
        private readonly GUIBase langHost;
        private readonly TableGadget langTable;
        private readonly GUIBase regionHost;
        private readonly TableGadget regionTable;
        private readonly GUIBase aliasHost;
        private readonly TableGadget aliasTable;
        /// <summary>
        /// Shows as "en" only until a successful Load replaces it with the configured native code.
        /// </summary>
        private string native = "en";
        private readonly List<string> codes = new List<string>();        // target languages
        private readonly List<string> optionCodes = new List<string>();  // all known codes (config language_codes)
        /// <summary>
        /// Each successful Load replaces this with a case-insensitive dictionary, so CodeDisplay
        /// and LangNameDisplay match codes in any case.
        /// </summary>
        private Dictionary<string, string> codeNames = new Dictionary<string, string>(); // config language_codes: code -> language name
        /// <summary>
        /// Rows are edited in place by their dropdown handlers; a row whose From is blank is still
        /// shown but left out when saved.
        /// </summary>
        private readonly List<AliasRow> aliases = new List<AliasRow>();
        private readonly List<RegionRow> regions = new List<RegionRow>();
        /// <summary>
        /// Kept across rebuilds; LayoutAll resets it to the first base language when it is empty or
        /// no longer among the current bases.
        /// </summary>
        private string selectedRegionLang = "";
        /// <summary>
        /// Write time recorded at the last Load or successful save; PollIfChanged compares the
        /// file's current time against it.
        /// </summary>
        private DateTime configSeen;
        /// <summary>
        /// LayoutAll adds gadgets straight to the scroll panel (the free-standing dropdowns and
        /// divider lines) and tracks them here, so they are removed and destroyed at the start of
        /// the next rebuild. Titles, add buttons and table hosts are created once and only moved.
        /// </summary>
        private readonly List<GUIBase> dynamicGadgets = new List<GUIBase>();
        // Every dropdown/button handler wired during layout, kept so it can be unhooked on rebuild and in Destroy.
        private readonly List<(ComboBox combo, InputValueChanged handler)> combos = new List<(ComboBox, InputValueChanged)>();
        private readonly List<(Button button, ButtonClick action)> buttons = new List<(Button, ButtonClick)>();
        /// <summary>
        /// True while LayoutAll builds dropdowns, so value-change events raised while their items
        /// and displays are being set do not run the chosen-value actions.
        /// </summary>
        private bool loadingCombo;
        /// <summary>
        /// Ensures the unhooking in Destroy runs once even if Destroy is called again.
        /// </summary>
        private bool disposed;

        public CulturedLanguagesPanel(string path) : base("cultured_languages")
        {
            configPath = path;
            this.FillParent();

            scroll = new ScrollPanel("scroll_panel");
            scroll.StyleName = "window_inner_panel";
            scroll.ScrollPanelFlags = eScrollPanelFlags.HIDE_VSCROLLBARS_WHEN_NOT_NEEDED | eScrollPanelFlags.NO_BOUNCE;
            // The 28px bottom inset leaves a strip for the status label, which is 18px tall and
            // sits 8px above the bottom.
            scroll.FillParent(0, 0, 0, 28);
            AddChildGadget(scroll);

            nativeTitle = AddTitle("Native Language");
            langTitle = AddTitle("Target Languages");                                      // "+" placed in LayoutAll beside this title
            // Created at a placeholder spot, 20 wide and 18 high; PlaceSection moves it beside its
            // title on every layout.
            addLangButton = AddButton("+", TitleLeft, 18);
            // Each click handler is kept in a field so Destroy can remove the exact delegate
            // instance that was added.
            addLangClick = () => AddLanguage();
            this.addLangButton.OnButtonClick.DoEveryTime(addLangClick);
            regionTitle = AddTitle("Regions");                                             // "Add mapping" placed in LayoutAll
            addRegionButton = AddButton("Add mapping", 120, 22);
            addRegionClick = () => AddRegion();
            this.addRegionButton.OnButtonClick.DoEveryTime(addRegionClick);
            aliasTitle = AddTitle("Aliases");
            addAliasButton = AddButton("+", TitleLeft, 18);
            // A new alias starts with an empty From and To; it stays in the list and is shown, but
            // PersistMap skips it until a From is chosen.
            addAliasClick = () => { aliases.Add(new AliasRow()); PersistMap(); LayoutAll(); };
            this.addAliasButton.OnButtonClick.DoEveryTime(addAliasClick);

            (langHost, langTable) = MakeTableHost("cultured_lang");
            (regionHost, regionTable) = MakeTableHost("cultured_region");
            (aliasHost, aliasTable) = MakeTableHost("cultured_alias");

            statusLabel = new Label("");
            statusLabel.Left = GUIMeasurement.DpiPixels(20f);
            statusLabel.Right = GUIMeasurement.DpiPixels(20f);
            statusLabel.Bottom = GUIMeasurement.DpiPixels(8f);
            statusLabel.Height = GUIMeasurement.DpiPixels(18f);
            statusLabel.AutoEllipsis = true;
            AddChildGadget(statusLabel);

            // Load runs last because it writes to the status label and lays out the titles,
            // buttons and tables created above.
            Load();
        }

        /// <summary>
        /// A section's table gets its own host so its position and height can be set from that section's own row count.
        /// </summary>
        private (GUIBase host, TableGadget table) MakeTableHost(string name)
        {
            // The host starts at zero height; PlaceHost later sets its top, width and row-based
            // height, and the table fills whatever space the host gets.
            var host = new GUIBase(name + "_host");
            host.Left = GUIMeasurement.DpiPixels(20f);
            host.Top = GUIMeasurement.DpiPixels(0f);
            host.Width = GUIMeasurement.DpiPixels(LangHostWidth);
            host.Height = GUIMeasurement.DpiPixels(0f);
            scroll.AddChildGadget(host);
            var table = new TableGadget();
            table.FillParent();
            host.AddChildGadget(table);
            return (host, table);
        }

        // Last write time of the config file, used to detect outside edits.
        private static DateTime Mtime(string path) => File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;

        public void PollIfChanged()
        {
            // A missing file reads as DateTime.MinValue, so deleting or recreating the file also
            // triggers a reload.
            if (Mtime(this.configPath) != this.configSeen)
            {
                Load();
            }
        }

        private void Load()
        {
            // The time is recorded before the existence check, so a missing file is not reported
            // again on every poll until its write time changes.
            configSeen = Mtime(this.configPath);
            if (!File.Exists(this.configPath))
            {
                statusLabel.Caption = "config.json not found at " + this.configPath;
                // Returns without calling LayoutAll, so the previous lists and gadgets stay on
                // screen.
                return;
            }
            try
            {
                var config = CulturedConfig.Read(this.configPath);
                // Every read comes before any list is cleared, so a failed read keeps the lists as
                // they were and nothing half-read is laid out or saved.
                var fileAliases = CulturedConfig.ReadAliases(this.configPath);
                var fileRegions = CulturedConfig.ReadRegions(this.configPath);
                codeNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in config.LanguageCodes) codeNames[kv.Key] = kv.Value;
                this.optionCodes.Clear();
                // Dropdown options are the language_codes keys, sorted case-insensitively.
                this.optionCodes.AddRange(codeNames.Keys.OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
                this.native = config.Native;
                this.codes.Clear();
                this.codes.AddRange(config.Languages);
                this.aliases.Clear();
                foreach (var (from, to) in fileAliases)
                    this.aliases.Add(new AliasRow { From = from, To = to });
                regions.Clear();
                foreach (var (b, r, t) in fileRegions)
                {
                    // A region written as "default" is treated as "fallback", and only the first
                    // fallback per base is kept. For example, rows (fr, default, fr-ca) followed
                    // by (fr, fallback, fr) produce one fallback for fr that resolves to fr-ca.
                    var region = Same(r, "default") ? "fallback" : r;
                    if (Same(region, "fallback") && regions.Any(x => Same(x.Base, b) && Same(x.Region, "fallback"))) continue;
                    regions.Add(new RegionRow { Base = b, Region = region, Resolved = t });
                }
                statusLabel.Caption = "";
            }
            catch (Exception ex)
            {
                // On a read error the lists keep their earlier contents, and LayoutAll below still
                // rebuilds the view from them.
                statusLabel.Caption = "Could not read config.json: " + ex.GetType().Name + ": " + ex.Message;
            }
            LayoutAll();
        }

        private void LayoutAll()
        {
            // Handlers from the previous build are removed before their gadgets go away, and the
            // lists are emptied so they hold only the handlers this build registers.
            foreach (var (combo, handler) in combos) combo.OnValueChanged.Remove(handler);
            foreach (var (button, action) in buttons) button.OnButtonClick.Remove(action);
            combos.Clear();
            buttons.Clear();

            foreach (var gadget in dynamicGadgets)
            {
                scroll.RemoveGadget(gadget);
                gadget.Destroy();
            }
            dynamicGadgets.Clear();
            // Table rows, which hold the cell dropdowns, delete buttons and labels, are cleared
            // through the tables rather than through dynamicGadgets.
            this.langTable.ClearContents(true);
            this.regionTable.ClearContents(true);
            this.aliasTable.ClearContents(true);
            // One deterministic order for every language/base-language dropdown (all display codes by their code).
            codes.Sort(StringComparer.OrdinalIgnoreCase);

            // Stays set for the whole build so no dropdown created below fires its action; it is
            // cleared just before the layout is marked dirty.
            loadingCombo = true;
            // --- Native Language ---
            nativeTitle.Top = GUIMeasurement.DpiPixels(12f);
            // Positions are logical pixels and are scaled with DpiPixels only when assigned.
            // Tracing the layout: the native combo sits at 36 and the divider at 36 + 42 = 78. The
            // Target Languages title then sits at 94 and its list starts at 118.
            int y = 36;
            // Choosing a native language saves it and rebuilds, so the combo's options are
            // regenerated around the new value.
            MakeAbsoluteCombo(TitleLeft, y, AddButtonX, CodeOptions(native), CodeDisplay, native, chosen => { native = chosen; PersistNative(); LayoutAll(); });
            y += 30 + 12;
            MakeDivider(y);

            // --- Target Languages ---
            PlaceSection(langTitle, addLangButton, y + 16, out var langListTop);
            var langCols = new GridLayout[] { GridLayout.RemainderProportion(1f), GridLayout.DpiPixels(DelColWidth) };
            SetupTable(langTable, langCols);
            for (int i = 0; i < codes.Count; i++)
            {
                int captured = i;
                var code = new Label(CodeDisplay(codes[i])) { AutoSize = false, AutoEllipsis = true, HAlignment = YoYoStudio.Graphics.eFontAlign.ALIGNVCENTRE };
                code.Left = GUIMeasurement.DpiPixels(6f); code.Right = GUIMeasurement.DpiPixels(2f); code.Top = GUIMeasurement.DpiPixels(2f); code.Height = GUIMeasurement.DpiPixels(TableRowH - 4);
                // The code is copied into a local so each delete button's closure keeps the code
                // of its own row.
                var capturedCode = codes[captured];
                var delCode = MakeCellDelete(() => ConfirmDeleteLanguage(capturedCode));
                langTable.AddRow(new GUIBase[] { code, delCode }, langCols, true);
            }
            PlaceHost(langHost, LangHostWidth, langListTop, codes.Count);
            // This bottom does not include the 8px padding PlaceHost adds. With 3 targets it is
            // 118 + 90 = 208, so the divider goes at 224 and the Regions title at 240.
            int langBottom = langListTop + codes.Count * TableRowH;
            MakeDivider(langBottom + 16);

            // --- Regions ---
            int regionTitleTop = langBottom + SectionGap;
            regionTitle.Top = GUIMeasurement.DpiPixels(regionTitleTop);
            int regionListTop = regionTitleTop + TitleToContent;
            var mapCols = new GridLayout[] { GridLayout.DpiPixels(LocaleColWidth), GridLayout.DpiPixels(ArrowColWidth), GridLayout.RemainderProportion(1f), GridLayout.DpiPixels(DelColWidth) };
            SetupTable(regionTable, mapCols);
            var bases = BaseLanguages();
            if (bases.Count == 0)
            {
                // With no target languages there are no bases, so the button is disabled and the
                // table collapses. The next section then starts where the list would have begun.
                addRegionButton.RequestDisabled = true;
                addRegionButton.Top = GUIMeasurement.DpiPixels(regionTitleTop - 5);
                addRegionButton.Left = GUIMeasurement.DpiPixels(AddButtonX);
                regionHost.Height = GUIMeasurement.DpiPixels(0f);
                // From here on, langBottom tracks the bottom of the Regions section, which places
                // the divider and the Aliases section.
                langBottom = regionListTop;
            }
            else
            {
                // A base that is empty or missing from the current bases, compared
                // case-insensitively, falls back to the first base.
                if (string.IsNullOrEmpty(selectedRegionLang) || !bases.Contains(selectedRegionLang, StringComparer.OrdinalIgnoreCase))
                    selectedRegionLang = bases[0];
                addRegionButton.RequestDisabled = false;
                MakeAbsoluteCombo(TitleLeft, regionListTop, AddButtonX, bases, LangNameDisplay, selectedRegionLang, chosen => { selectedRegionLang = chosen; LayoutAll(); });
                // The base dropdown takes the first line of the section, with Add mapping beside
                // it; the mapping table starts 46px below.
                addRegionButton.Top = GUIMeasurement.DpiPixels(regionListTop - 1);
                addRegionButton.Left = GUIMeasurement.DpiPixels(AddButtonX + 32f);
                regionListTop += 46;

                var language = selectedRegionLang;
                // Only rows of the selected base are shown; rows of other bases stay in the list
                // and are still saved.
                var customRows = regions.Where(r => Same(r.Base, language) && !Same(r.Region, "fallback")).ToList();
                foreach (var row in customRows)
                {
                    // These handlers change the row in place and save it without a rebuild, so the
                    // other cells keep their options.
                    var localeCombo = MakeCellCombo(LocaleOptions(language, row.Region), CodeDisplay, row.Region, chosen => { row.Region = chosen; PersistMap(); });
                    var targetCombo = MakeCellCombo(TargetOptions(language, row.Resolved), CodeDisplay, row.Resolved, chosen => { row.Resolved = chosen; PersistMap(); });
                    var deleteButton = MakeCellDelete(() => { regions.Remove(row); PersistMap(); LayoutAll(); });
                    regionTable.AddRow(new GUIBase[] { localeCombo, ArrowCell(), targetCombo, deleteButton }, mapCols, true);
                }

                var fallback = regions.FirstOrDefault(r => Same(r.Base, language) && Same(r.Region, "fallback"));
                if (fallback is null)
                {
                    // When the base has no fallback yet, the first target code with the same base
                    // is picked and saved immediately, even during the build. For example, base pt
                    // with targets pt-br and pt-pt gets pt-br.
                    var defaultTarget = TargetOptions(language, "").FirstOrDefault(code => Same(code.Split('-')[0], language));
                    if (defaultTarget is not null) { fallback = new RegionRow { Base = language, Region = "fallback", Resolved = defaultTarget }; regions.Add(fallback); PersistMap(); }
                }
                // The handler shares the fallback variable, so a fallback row created inside it is
                // reused by later picks in the same build instead of being added twice.
                var fallbackCombo = MakeCellCombo(TargetOptions(language, fallback?.Resolved ?? ""), CodeDisplay, fallback?.Resolved ?? "",
                    chosen =>
                    {
                        if (fallback is null) { fallback = new RegionRow { Base = language, Region = "fallback", Resolved = chosen }; regions.Add(fallback); }
                        else fallback.Resolved = chosen;
                        PersistMap();
                    });
                // The fallback row shows a plain label instead of a locale dropdown and an empty
                // cell instead of a delete button, so it cannot be removed here.
                regionTable.AddRow(new GUIBase[] { CellLabel("fallback"), ArrowCell(), fallbackCombo, CellLabel("") }, mapCols, true);

                // The extra row is the fallback, which this branch adds to the table in every
                // case.
                int regionRows = customRows.Count + 1;
                PlaceHost(regionHost, MapHostWidth, regionListTop, regionRows);
                langBottom = regionListTop + regionRows * TableRowH;
            }
            MakeDivider(langBottom + 16);

            // --- Aliases ---
            int aliasTop = langBottom + SectionGap;
            PlaceSection(aliasTitle, addAliasButton, aliasTop, out var aliasListTop);
            var mapCols2 = new GridLayout[] { GridLayout.DpiPixels(LocaleColWidth), GridLayout.DpiPixels(ArrowColWidth), GridLayout.RemainderProportion(1f), GridLayout.DpiPixels(DelColWidth) };
            SetupTable(aliasTable, mapCols2);
            foreach (var row in aliases)
            {
                // From and To both offer every known code, listing the row's current value first
                // when it is not a known code.
                var fromCombo = MakeCellCombo(CodeOptions(row.From), CodeDisplay, row.From, chosen => { row.From = chosen; PersistMap(); });
                var toCombo = MakeCellCombo(CodeOptions(row.To), CodeDisplay, row.To, chosen => { row.To = chosen; PersistMap(); });
                var deleteButton = MakeCellDelete(() => { aliases.Remove(row); PersistMap(); LayoutAll(); });
                aliasTable.AddRow(new GUIBase[] { fromCombo, ArrowCell(), toCombo, deleteButton }, mapCols2, true);
            }
            PlaceHost(aliasHost, MapHostWidth, aliasListTop, aliases.Count);

            // Dropdown events are acted on again from here, and the layout is marked for
            // recalculation so the moved gadgets take their new positions.
            loadingCombo = false;
            DirtyLayoutTree();
        }

        /// <summary>Case-insensitive equality for language codes (Lang-/Region-Code comparisons).</summary>
        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>Sets a table's columns and a hidden (zero-height) header.</summary>
        private static void SetupTable(TableGadget table, GridLayout[] cols)
        {
            // One empty label is created per column and placed in a header whose only row is zero
            // high, so the column widths apply without a visible header.
            var headings = new GUIBase[cols.Length];
            for (int i = 0; i < cols.Length; i++) headings[i] = new Label("") { AutoEllipsis = true };
            table.SetHeadings(headings);
            table.Header.GridColumnLayout = cols;
            table.Header.GridRowLayout = new GridLayout[] { GridLayout.DpiPixels(0f) };
        }

        private void PlaceHost(GUIBase host, int width, int top, int rowCount)
        {
            host.Left = GUIMeasurement.DpiPixels(20f);
            host.Top = GUIMeasurement.DpiPixels(top);
            host.Width = GUIMeasurement.DpiPixels(width);
            // Zero rows give a zero-high host; otherwise 8px of padding is added below the rows,
            // so 2 rows give 68.
            int rows = Math.Max(0, rowCount);
            host.Height = GUIMeasurement.DpiPixels(rows == 0 ? 0 : rows * TableRowH + 8);
        }

        /// <summary>
        /// Takes the lower-cased part before the first '-' of each target code, then deduplicates
        /// and sorts; en-US, en-GB and fr give en and fr.
        /// </summary>
        private List<string> BaseLanguages()
            => codes.Select(c => c.Split('-')[0].ToLowerInvariant()).Where(b => !string.IsNullOrEmpty(b)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(b => b, StringComparer.OrdinalIgnoreCase).ToList();
        /// <summary>Dropdown options: every known language code, the current value first if it isn't a known code.</summary>
        private IReadOnlyList<string> CodeOptions(string current)
        {
            // For example, known codes de and en with current xx give xx, de, en; the insert goes
            // into a copy, leaving optionCodes unchanged.
            var list = optionCodes.ToList();
            if (!string.IsNullOrEmpty(current) && !list.Contains(current, StringComparer.OrdinalIgnoreCase)) list.Insert(0, current);
            return list;
        }
        /// <summary>Display text for a language selector. The stored value stays the code alone (config.json
        /// alias/region maps key on language codes); only the dropdown label shows "code - Language".</summary>
        private string LangNameDisplay(string lang)
            => codeNames.TryGetValue(lang, out var name) ? lang + " - " + name : lang;
        /// <summary>Locale options for a base language: language_codes entries that start with "&lt;base&gt;-", current value first if absent.</summary>
        private IReadOnlyList<string> LocaleOptions(string baseLang, string current)
        {
            // The trailing '-' excludes the base itself and longer codes that share its letters:
            // for base en, en-gb and en-us qualify, but en and eng do not. Matches are
            // lower-cased.
            var prefix = baseLang + "-";
            var list = optionCodes.Where(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Select(c => c.ToLowerInvariant()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
            if (!string.IsNullOrEmpty(current) && !list.Contains(current, StringComparer.OrdinalIgnoreCase)) list.Insert(0, current);
            return list;
        }

        /// <summary>Regional targets: target languages (of our app) whose base is baseLang, current value first if absent.</summary>
        private IReadOnlyList<string> TargetOptions(string baseLang, string current)
        {
            // If no target shares the base, every target code is offered instead.
            var matching = codes.Where(c => Same(c.Split('-')[0], baseLang)).ToList();
            var list = (matching.Count > 0 ? matching : codes.ToList()).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
            if (!string.IsNullOrEmpty(current) && !list.Contains(current, StringComparer.OrdinalIgnoreCase)) list.Insert(0, current);
            return list;
        }

        /// <summary>Title at titleTop with its "+" button immediately to its right on the title's row; list top = below the title.</summary>
        private void PlaceSection(Label title, Button add, int titleTop, out int listTop)
        {
            title.Top = GUIMeasurement.DpiPixels(titleTop);
            // The button's logical x is 20 plus the measured title width plus 10; with the
            // fallback estimate, "Aliases" (7 characters) gives 20 + 56 + 10 = 86.
            add.Left = GUIMeasurement.DpiPixels(TitleLeft + MeasureTitleWidthDpi(title) + TitlePlusGap);
            add.Top = GUIMeasurement.DpiPixels(titleTop + 2);
            listTop = titleTop + TitleToContent;
        }

        /// <summary>Logical width (DPI px) of a title label's caption, measured from its actual font — so the "+" sits right after any text.</summary>
        private static int MeasureTitleWidthDpi(Label title)
        {
            var caption = title.Caption ?? "";
            float screenW = 0f;
            try { title.MeasureString(caption, out screenW, out _); } catch { /* font/backend unavailable → estimate below */ }
            // When measuring fails or returns nothing, the width is estimated at 8px per
            // character.
            if (screenW <= 0f) return caption.Length * 8; // rough fallback
            var screenToDip = 1f;
            // The measured width is in screen pixels; it is multiplied by the label's conversion
            // factor when that factor is above zero, otherwise used as is.
            try { var conv = title.ScreenToDPIPixelConversion; if (conv > 0f) screenToDip = conv; } catch { /* no conversion available on this backend */ }
            return (int)Math.Ceiling(screenW * screenToDip);
        }

        private void AddLanguage()
        {
            // Candidates exclude codes that are already targets and the native language, both
            // compared case-insensitively.
            var available = optionCodes.Where(c => !codes.Contains(c, StringComparer.OrdinalIgnoreCase) && !Same(c, native)).ToList();
            if (available.Count == 0)
            {
                statusLabel.Caption = optionCodes.Count == 0 ? "No language_codes defined in config.json." : "All known languages are already targets.";
                return;
            }
            // The picker's callback adds the chosen code, saves the language list and rebuilds the
            // panel.
            var picker = new CulturedLanguagePickWindow("Add language", available, CodeDisplay, code => { codes.Add(code); PersistLanguages(); LayoutAll(); });
            YoYoStudio.IDE.WindowManager.AddWindow(picker, false, true, YoYoStudio.GUI.WindowManager.CurrentDesktopID);
            YoYoStudio.IDE.WindowManager.SetFocus(picker, true);
        }

        private void ConfirmDeleteLanguage(string code)
        {
            // Removal happens only in the confirm callback; region and alias rows that refer to
            // the code are left as they are.
            var confirm = new CulturedConfirmWindow("Remove target language",
                $"Remove '{CodeDisplay(code)}' from the target languages? Its translations won't be generated until you add it back.",
                () => { codes.Remove(code); PersistLanguages(); LayoutAll(); }, null);
            YoYoStudio.IDE.WindowManager.AddWindow(confirm, false, true, YoYoStudio.GUI.WindowManager.CurrentDesktopID);
            YoYoStudio.IDE.WindowManager.SetFocus(confirm, true);
        }

        private void AddRegion()
        {
            if (string.IsNullOrEmpty(selectedRegionLang)) return;
            // Locales already mapped for this base are skipped. For example, with base en, en-gb
            // already used and en-gb and en-us known, the new row gets en-us.
            var used = regions.Where(r => Same(r.Base, selectedRegionLang) && !Same(r.Region, "fallback")).Select(r => r.Region);
            // When every locale is already used, the region is left empty, and PersistMap keeps
            // the row out of the file until a locale is picked.
            string region = LocaleOptions(selectedRegionLang, "").FirstOrDefault(l => !used.Contains(l, StringComparer.OrdinalIgnoreCase)) ?? "";
            string target = TargetOptions(selectedRegionLang, "").FirstOrDefault() ?? "";
            regions.Add(new RegionRow { Base = selectedRegionLang, Region = region, Resolved = target });
            PersistMap();
            LayoutAll();
        }

        private void PersistNative()
        {
            // Each save records the new write time right after writing, so PollIfChanged does not
            // reload the panel's own change.
            try { CulturedConfig.WriteNative(configPath, native); configSeen = Mtime(configPath); statusLabel.Caption = "Saved native language (" + CodeDisplay(native) + ")."; }
            catch (Exception ex) { statusLabel.Caption = "Could not save native language: " + ex.GetType().Name + ": " + ex.Message; }
        }
        private void PersistLanguages()
        {
            // Only the copy being written is cleaned: blanks are dropped, case-insensitive
            // duplicates keep their first occurrence, and the result is sorted. Codes fr, FR and a
            // blank write just fr.
            var clean = codes.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
            try { CulturedConfig.WriteLanguages(configPath, clean); configSeen = Mtime(configPath); statusLabel.Caption = $"Saved ({clean.Count} languages)."; }
            catch (Exception ex) { statusLabel.Caption = "Could not save languages: " + ex.GetType().Name + ": " + ex.Message; }
        }
        private void PersistMap()
        {
            // Aliases need a From to be written; an empty To is still saved.
            var aliasesToWrite = aliases.Where(a => !string.IsNullOrWhiteSpace(a.From)).Select(a => (a.From, a.To)).ToList();
            // Region rows need both a base and a region; an empty resolved target is still saved.
            var regionsToWrite = regions.Where(r => !string.IsNullOrWhiteSpace(r.Base) && !string.IsNullOrWhiteSpace(r.Region)).Select(r => (r.Base, r.Region, r.Resolved)).ToList();
            try { CulturedConfig.WriteLanguageMap(configPath, aliasesToWrite, regionsToWrite); configSeen = Mtime(configPath); statusLabel.Caption = $"Saved language map ({aliasesToWrite.Count} aliases, {regionsToWrite.Count} regions)."; }
            catch (Exception ex) { statusLabel.Caption = "Could not save language map: " + ex.GetType().Name + ": " + ex.Message; }
        }

        /// <summary>"code - Language name" when a name is known for the code, else just the code.</summary>
        private string CodeDisplay(string code) => codeNames.TryGetValue(code, out var name) ? code + " - " + name : code;

        /// <summary>Dropdown for a table cell; current may be outside the known list (then it's listed first).</summary>
        private ComboBox MakeCellCombo(IReadOnlyList<string> options, Func<string, string> display, string current, Action<string> onChosen)
        {
            var combo = new ComboBox();
            combo.StyleName = "combobox_panel";
            combo.Left = GUIMeasurement.DpiPixels(2f); combo.Right = GUIMeasurement.DpiPixels(2f); combo.Top = GUIMeasurement.DpiPixels(2f); combo.Bottom = GUIMeasurement.DpiPixels(2f);
            foreach (var option in options)
            {
                // Each item is a label 8px shorter than the table row, which leaves room for the
                // combo's 2px insets.
                var item = new Label(display(option)) { Height = GUIMeasurement.DpiPixels(TableRowH - 8), AutoEllipsis = true };
                combo.AddItem(item);
            }
            // The display label is set straight from the current value; no selected index is set
            // here.
            combo.SetDisplayGadget(new Label(string.IsNullOrEmpty(current) ? "" : display(current)) { AutoEllipsis = true });
            // Guards each combo against its handler running again while it is already running, for
            // example if changing the display or the chosen action raises OnValueChanged on the
            // same combo.
            bool inChange = false;
            InputValueChanged handler = _ =>
            {
                if (loadingCombo || inChange) return;
                inChange = true;
                try
                {
                    int i = combo.GetSelectedItemIndex();
                    // The index is checked against the options the items were built from, so -1
                    // (no selection) or any out-of-range value is ignored.
                    if (i >= 0 && i < options.Count)
                    {
                        combo.SetDisplayGadget(new Label(display(options[i])) { AutoEllipsis = true });
                        onChosen(options[i]);
                    }
                }
                finally { inChange = false; }
            };
            combo.OnValueChanged.DoEveryTime(handler);
            // Held so LayoutAll and Destroy can unhook it.
            combos.Add((combo, handler));
            return combo;
        }

        private Button MakeCellDelete(Action onClick)
        {
            // The button is not added to dynamicGadgets; it goes into a table row and is cleared
            // along with the table's contents.
            var button = new Button(0, "✕", 0, 0, 0, 0);
            button.Left = GUIMeasurement.DpiPixels(2f); button.Right = GUIMeasurement.DpiPixels(2f); button.Top = GUIMeasurement.DpiPixels(2f); button.Bottom = GUIMeasurement.DpiPixels(2f);
            // The click goes through a delegate of its own so that exact instance can be removed
            // later.
            ButtonClick action = () => onClick();
            button.OnButtonClick.DoEveryTime(action);
            // Held so Destroy can unhook it (see MakeCellCombo).
            buttons.Add((button, action));
            return button;
        }
        /// <summary>
        /// The arrow cell does not handle mouse events.
        /// </summary>
        private static Label ArrowCell() => new Label("→") { HAlignment = YoYoStudio.Graphics.eFontAlign.ALIGNVCENTRE, HandleMouseEvents = false };
        private static Label CellLabel(string text) => new Label(text) { AutoEllipsis = true, HAlignment = YoYoStudio.Graphics.eFontAlign.ALIGNCENTRE };

        private void MakeAbsoluteCombo(int left, int top, int width, IReadOnlyList<string> options, Func<string, string> display, string current, Action<string> onChosen)
        {
            // Unlike MakeCellCombo, this combo is placed absolutely on the scroll panel at a fixed
            // 26px height and is tracked in dynamicGadgets, so the next rebuild destroys it.
            var combo = new ComboBox();
            combo.StyleName = "combobox_panel";
            combo.Left = GUIMeasurement.DpiPixels(left); combo.Top = GUIMeasurement.DpiPixels(top);
            combo.Width = GUIMeasurement.DpiPixels(width); combo.Height = GUIMeasurement.DpiPixels(26);
            scroll.AddChildGadget(combo);
            foreach (var option in options)
            {
                var item = new Label(display(option)) { Height = GUIMeasurement.DpiPixels(22) };
                item.AutoEllipsis = true;
                combo.AddItem(item);
            }
            combo.SetDisplayGadget(new Label(string.IsNullOrEmpty(current) ? "" : display(current)) { AutoEllipsis = true });
            bool inChange = false;
            InputValueChanged handler = _ =>
            {
                if (loadingCombo || inChange) return;
                inChange = true;
                try
                {
                    int i = combo.GetSelectedItemIndex();
                    if (i >= 0 && i < options.Count)
                    {
                        combo.SetDisplayGadget(new Label(display(options[i])) { AutoEllipsis = true });
                        onChosen(options[i]);
                    }
                }
                finally { inChange = false; }
            };
            combo.OnValueChanged.DoEveryTime(handler);
            combos.Add((combo, handler));
            dynamicGadgets.Add(combo);
        }

        private void MakeDivider(int top)
        {
            // A one-pixel-high label with a grey background serves as the line; the space caption
            // with AutoSize off keeps the size set here.
            var line = new Label(" ") { AutoSize = false };
            line.Left = GUIMeasurement.DpiPixels(20f); line.Right = GUIMeasurement.DpiPixels(20f);
            line.Top = GUIMeasurement.DpiPixels(top); line.Height = GUIMeasurement.DpiPixels(1);
            line.BGColour = new Colour(80, 80, 80, 255);
            line.HandleMouseEvents = false;
            scroll.AddChildGadget(line);
            dynamicGadgets.Add(line);
        }

        private Label AddTitle(string text)
        {
            // Every title starts at y 12; LayoutAll and PlaceSection move each one to its
            // section's position.
            var label = new Label(text);
            label.Left = GUIMeasurement.DpiPixels(20f); label.Top = GUIMeasurement.DpiPixels(12f);
            label.Width = GUIMeasurement.DpiPixels(400f); label.Height = GUIMeasurement.DpiPixels(18f);
            label.HAlignment = YoYoStudio.Graphics.eFontAlign.ALIGNVCENTRE;
            label.FontBold = true; label.FontSize = 12f; label.FontAntiAlias = true;   // same style for all section headings
            scroll.AddChildGadget(label);
            return label;
        }
        private Button AddButton(string caption, int width, int height = 22)
        {
            // Every add button starts at x 220, y 8; LayoutAll repositions all of them on each
            // build.
            var button = new Button(0, caption, 0, 0).PlaceDpi(AddButtonX, 8, width, height);
            scroll.AddChildGadget(button);
            return button;
        }

        /// <summary>Unhooks every button and dropdown handler this panel wired, then destroys the panel.</summary>
        public override void Destroy()
        {
            // Cell and free-standing dropdown handlers are unhooked here too; only the unhooking
            // is guarded, and base.Destroy runs on every call.
            if (!disposed)
            {
                disposed = true;
                addLangButton.OnButtonClick.Remove(addLangClick);
                addAliasButton.OnButtonClick.Remove(addAliasClick);
                addRegionButton.OnButtonClick.Remove(addRegionClick);
                foreach (var (combo, handler) in combos) combo.OnValueChanged.Remove(handler);
                foreach (var (button, action) in buttons) button.OnButtonClick.Remove(action);
                combos.Clear();
                buttons.Clear();
            }
            base.Destroy();
        }

        /// <summary>
        /// These rows are mutable on purpose: dropdown handlers write their fields in place, and
        /// PersistMap reads them when saving.
        /// </summary>
        private sealed class AliasRow { public string From = ""; public string To = ""; }
        private sealed class RegionRow { public string Base = ""; public string Region = ""; public string Resolved = ""; }
    }
}
