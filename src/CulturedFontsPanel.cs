/*
 * Edits the composite-font settings in a config.json file: global code-point ranges, extra ranges
 * per language, and named composite fonts that map each project language to a font asset. The
 * constructor builds the fixed gadgets and calls Load, which reads the file through
 * CulturedConfig, aligns every composite with the language list, and renders the left name list
 * and the right detail table. Each edit writes back at once and records the file's time stamp in
 * configSeen, so PollIfChanged, called from outside, reloads only after changes made elsewhere.
 * Rebuilt gadgets and handlers are tracked in lists for teardown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YoYoStudio.Core.Utils;
using YoYoStudio.Graphics;
using YoYoStudio.GUI;
using YoYoStudio.GUI.Gadgets;
using YoYoStudio.IDE;
using WindowManager = YoYoStudio.IDE.WindowManager;

namespace Cultured;

internal sealed class CulturedFontsPanel : GUIBase
{
    /// <summary>
    /// Placed first in langOptions by Load, shown bold in the detail table, and used as the
    /// per-language picker's fallback selection.
    /// </summary>
    private const string NativeLanguage = "en";

    /// <summary>
    /// Layout positions and sizes are in unscaled pixels, and each use goes through
    /// GUIMeasurement.DpiPixels or PlaceDpi. The Top values stack the rows from the global header
    /// down to the detail table, so changing one row's height means shifting every row below it.
    /// </summary>
    private const int GlobalHeaderTop = 10;
    private const int GlobalRangesTop = 38;
    private const int PerLangRangesTop = 68;
    private const int DividerTop = 96;
    private const int EditorHeaderTop = 104;
    private const int CompositeLeft = 20;
    private const int CompositeButtonWidth = 150;
    private const int CompositeDelWidth = 22;
    private const int CompositeButtonTop = 132;
    private const int CompositeListTop = 168;
    private const int DetailLeft = 232;
    private const int DetailTitleTop = 132;
    private const int RowDelWidth = 22;
    private const int AutoTagCheckTop = 134;
    private const int ManageCheckTop = 162;
    private const int RangesLabelTop = 190;
    private const int RangesBoxTop = 210;
    private const int DetailListTop = 246;
    private const int RowHeight = 30;
    private const int ComboHeight = 26;
    /// <summary>
    /// Dark fill and light text shared by every range summary box that RangeBox builds.
    /// </summary>
    private static readonly Colour RangeBoxBg = new(38, 38, 38, 255);
    private static readonly Colour RangeBoxText = new(210, 210, 210, 255);

    /// <summary>
    /// Path read and written by every load and save; it is readonly, so the panel keeps one file
    /// for its whole life.
    /// </summary>
    private readonly string configPath;
    /// <summary>
    /// Host-supplied callbacks: the project's font asset names, a glyph count per font name (a
    /// negative result leaves the Glyphs cell empty), and an action that tags a font asset when
    /// auto-tag is on.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> getFontAssets;
    private readonly Func<string, int> getFontGlyphCount;
    private readonly Action<string> tagFont;
    private readonly Label statusLabel;
    private readonly Label globalRangesSummary;
    private readonly Button globalRangesButton;
    /// <summary>
    /// Each handler is kept in a field so Destroy can remove the same delegate instance that was
    /// registered; a freshly written lambda would not match it.
    /// </summary>
    private readonly ButtonClick globalRangesClick;
    private readonly ComboBox perLangCombo;
    private readonly InputValueChanged perLangComboHandler;
    private readonly Label perLangBox;
    private readonly Button perLangButton;
    private readonly ButtonClick perLangClick;
    private readonly Button addCompositeButton;
    private readonly ButtonClick addCompositeClick;
    private readonly ScrollPanel compositeScroll;
    private readonly Label detailTitle;
    private readonly TableGadget fontsTable;
    /// <summary>
    /// Last-write time (UTC) of configPath as of the panel's last load or save, or
    /// DateTime.MinValue while the file is missing; PollIfChanged reloads whenever the file's
    /// current time differs.
    /// </summary>
    private DateTime configSeen;
    /// <summary>
    /// True while RenderDetail builds its rows, so the font combos ignore change events raised
    /// during construction; loadingPerLangCombo does the same for the picker while it is refilled,
    /// and inPerLangChange stops OnPerLangChanged from re-entering itself.
    /// </summary>
    private bool loadingCombo;
    private bool loadingPerLangCombo;
    private bool inPerLangChange;
    private bool disposed;

    /// <summary>
    /// Global ranges and per-language ranges as last loaded or saved; language keys compare
    /// ignoring case, so "FR" and "fr" share one entry.
    /// </summary>
    private readonly List<string> globalRanges = new();
    private readonly Dictionary<string, List<string>> languageRanges =
        new(StringComparer.OrdinalIgnoreCase);
    private string perLangSelected = NativeLanguage;

    /// <summary>
    /// In-memory copy of the composite fonts, written back whole by Persist; selectedComposite
    /// indexes it, with -1 meaning none.
    /// </summary>
    private readonly List<CulturedConfig.CompositeFont> composites = new();
    /// <summary>
    /// en followed by the config's languages, with case-insensitive duplicates dropped; this order
    /// sets the mapping order of every composite and the picker's item order.
    /// </summary>
    private readonly List<string> langOptions = new();
    private Dictionary<string, string> codeNames = new();
    private int selectedComposite = -1;
    /// <summary>
    /// compositeGadgets and compositeButtons hold what RenderComposites put in the scroll list;
    /// compositeButtons stores a name button and then a delete button per composite, so the name
    /// button of composite i sits at index i * 2.
    /// </summary>
    private readonly List<GUIBase> compositeGadgets = new();
    private readonly List<(Button button, ButtonClick click)> compositeButtons = new();
    /// <summary>
    /// Gadgets and handlers created by RenderDetail and BuildRangesEditor, torn down at the start
    /// of each RenderDetail and, for the handlers, in Destroy.
    /// </summary>
    private readonly List<GUIBase> rowGadgets = new();
    private readonly List<(ComboBox combo, InputValueChanged handler)> rowCombos = new();
    private readonly List<(Button button, ButtonClick click)> rowButtons = new();
    private readonly List<(TextBox box, FocusCallback handler)> rowFocus = new();
    private readonly List<(CheckBox check, InputValueChanged handler)> rowChecks = new();
    /// <summary>
    /// Asset list as of the last Load or the last change PollIfChanged noticed; it is used only to
    /// detect that the project's fonts changed.
    /// </summary>
    private List<string> lastFontAssets = new();

    public CulturedFontsPanel(
        string path, Func<IReadOnlyList<string>> fontAssetProvider,
        Func<string, int> glyphCountProvider, Action<string> fontTagger) : base("cultured_fonts")
    {
        configPath = path;
        getFontAssets = fontAssetProvider;
        getFontGlyphCount = glyphCountProvider;
        tagFont = fontTagger;

        this.FillParent();

        // Global section: ranges applied to every composite font on top of its own list.
        AddSectionHeader("Global Settings", CompositeLeft, GlobalHeaderTop);
        AddChildGadget(RowCaption("Global ranges (all fonts):", CompositeLeft, GlobalRangesTop, 176));
        // Caption is rewritten by UpdateGlobalRangesSummary after each load and each save.
        globalRangesSummary = RangeBox(200, GlobalRangesTop, 340);
        AddChildGadget(globalRangesSummary);
        globalRangesButton = PencilButton(546, GlobalRangesTop);
        AddChildGadget(globalRangesButton);
        globalRangesClick = () => EditGlobalRanges();
        globalRangesButton.OnButtonClick.DoEveryTime(globalRangesClick);

        // Per-language ranges, on the same line as the language picker.
        AddChildGadget(RowCaption("Per-language ranges:", CompositeLeft, PerLangRangesTop, 176));
        perLangCombo = new ComboBox
        {
            StyleName = "combobox_panel",
            Left = GUIMeasurement.DpiPixels(200),
            Top = GUIMeasurement.DpiPixels(PerLangRangesTop),
            Width = GUIMeasurement.DpiPixels(150),
            Height = GUIMeasurement.DpiPixels(24),
        };
        AddChildGadget(perLangCombo);
        // A selection change only switches which language the box and pencil refer to; nothing is
        // written until the ranges window saves.
        perLangComboHandler = _ => OnPerLangChanged();
        perLangCombo.OnValueChanged.DoEveryTime(perLangComboHandler);
        // Starts after the picker (200 + 150 = 350, plus a gap) and ends at 540, leaving the
        // pencil at 546, the same column as the global row's pencil, whose box also ends at 200 +
        // 340 = 540.
        perLangBox = RangeBox(358, PerLangRangesTop, 182);
        AddChildGadget(perLangBox);
        perLangButton = PencilButton(546, PerLangRangesTop);
        AddChildGadget(perLangButton);
        perLangClick = () => EditPerLangRanges();
        perLangButton.OnButtonClick.DoEveryTime(perLangClick);

        // Divider between global settings and the composite editor.
        AddChildGadget(new Label(" ")
        {
            AutoSize = false,
            Left = GUIMeasurement.DpiPixels(CompositeLeft),
            Right = GUIMeasurement.DpiPixels(CompositeLeft),
            Top = GUIMeasurement.DpiPixels(DividerTop),
            Height = GUIMeasurement.DpiPixels(1),
            BGColour = new Colour(70, 70, 70, 255),
            HandleMouseEvents = false,
        });

        // Composite editor: add/select/delete a named composite font via the left list.
        AddSectionHeader("Composite Font Editor", CompositeLeft, EditorHeaderTop);

        addCompositeButton = AddButton("Add Composite Font", CompositeLeft,
            CompositeButtonTop, CompositeListTop, CompositeDelWidth);
        addCompositeClick = () => PromptAddComposite();
        addCompositeButton.OnButtonClick.DoEveryTime(addCompositeClick);

        // Holds the name and delete buttons laid out by RenderComposites; its width of 200 fits a
        // 150-wide name button plus a 22-wide delete button at x = 156.
        compositeScroll = new ScrollPanel("cultured_font_list_scroll")
        {
            StyleName = "window_inner_panel",
            ScrollPanelFlags = eScrollPanelFlags.ShowVerticalScrollBar |
                               eScrollPanelFlags.AutoHideScrollBars,
            Left = GUIMeasurement.DpiPixels(CompositeLeft),
            Top = GUIMeasurement.DpiPixels(CompositeListTop),
            Width = GUIMeasurement.DpiPixels(200),
            Bottom = GUIMeasurement.DpiPixels(30),
        };
        AddChildGadget(compositeScroll);
        // Scroll buttons are turned off on each bar; a slot in ScrollBars can be null, so each one
        // is checked first.
        foreach (ScrollBar bar in compositeScroll.ScrollBars)
        {
            if (bar != null)
            {
                bar.ScrollBarFlags |= eScrollBarFlags.DisableScrollButtons;
            }
        }

        // Starts empty; RenderDetail sets it to a prompt only when no composite is selected.
        detailTitle = AddTitle("", DetailLeft, DetailTitleTop);

        // Table host sits directly inside the editor so there's no extra left inset.
        var tableHost = new GUIBase("cultured_fonts_table_host")
        {
            Left = GUIMeasurement.DpiPixels(232),
            Top = GUIMeasurement.DpiPixels(246),
            Right = GUIMeasurement.DpiPixels(20),
            Bottom = GUIMeasurement.DpiPixels(30),
        };
        // The host's Left and Top equal DetailLeft and DetailListTop, placing the table under the
        // ranges rows; the table fills the host, so it stretches with the panel's right and bottom
        // edges.
        AddChildGadget(tableHost);
        fontsTable = new TableGadget().FillParent();
        tableHost.AddChildGadget(fontsTable);

        // Single status line for every success and error message; each new message replaces the
        // previous one.
        statusLabel = new Label("")
        {
            Left = GUIMeasurement.DpiPixels(20),
            Right = GUIMeasurement.DpiPixels(20),
            Bottom = GUIMeasurement.DpiPixels(8),
            Height = GUIMeasurement.DpiPixels(18),
            AutoEllipsis = true,
        };
        AddChildGadget(statusLabel);

        // Load runs last because it writes to statusLabel, the per-language picker and the scroll
        // list, all of which must exist by then.
        Load();
    }

    /// <summary>
    /// Returns DateTime.MinValue for a missing file, so a file that stays missing compares equal on
    /// every poll and only its appearance triggers a reload.
    /// </summary>
    private static DateTime Mtime(string path) =>
        File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;

    /// <summary>
    /// refreshes the editor when config.json changes on disk or when the project's
    /// font-asset list changes, and repopulates the glyph-count column.
    /// </summary>
    public void PollIfChanged()
    {
        // An outside change to the file wins: Load re-renders everything and refreshes the asset
        // list itself, so the asset comparison is skipped. Saves made by this panel update
        // configSeen first and so do not land here.
        if (Mtime(configPath) != configSeen)
        {
            Load();
            return;
        }
        IReadOnlyList<string> fonts = getFontAssets.Invoke();
        // SequenceEqual is order-sensitive but ignores case, so a reordered asset list triggers a
        // redraw while a case-only rename does not. Only the detail table is rebuilt, which
        // refreshes its font choices and glyph counts.
        if (!fonts.SequenceEqual(lastFontAssets, StringComparer.OrdinalIgnoreCase))
        {
            lastFontAssets = fonts.ToList();
            RenderDetail();
        }
    }

    /// <summary>
    /// loads config.json into the editor.
    /// </summary>
    private void Load()
    {
        // The time stamp is taken before reading; for a missing file it is MinValue and the method
        // returns without rendering, leaving the previous lists and gadgets as they were.
        configSeen = Mtime(configPath);
        if (!File.Exists(configPath))
        {
            statusLabel.Caption = "config.json not found at " + configPath;
            return;
        }
        try
        {
            // Any failure from here on (reading, parsing, syncing or saving) lands in the catch
            // below; lists already cleared and refilled keep their new contents and are still
            // rendered after the catch.
            CulturedConfig config = CulturedConfig.Read(configPath);
            codeNames = config.LanguageCodes;
            langOptions.Clear();
            // en is always offered first.
            langOptions.Add(NativeLanguage);
            foreach (string code in config.Languages)
            {
                if (!langOptions.Contains(code, StringComparer.OrdinalIgnoreCase))
                {
                    langOptions.Add(code);
                }
            }

            composites.Clear();
            composites.AddRange(CulturedConfig.ReadCompositeFonts(configPath));
            // A reload selects the first composite, or none when the list is empty, regardless of
            // what was selected before.
            selectedComposite = composites.Count > 0 ? 0 : -1;
            statusLabel.Caption = "";

            globalRanges.Clear();
            globalRanges.AddRange(CulturedConfig.ReadGlobalRanges(configPath));
            UpdateGlobalRangesSummary();

            languageRanges.Clear();
            // Keys go through the case-insensitive dictionary, so two codes that differ only in
            // case leave the later list in place.
            foreach ((string code, List<string> ranges) in
                     CulturedConfig.ReadLanguageRanges(configPath))
            {
                languageRanges[code] = ranges;
            }
            // Rebuilt after langOptions is filled, so a previously picked language that the config
            // no longer lists falls back to en.
            RefreshPerLangCombo();

            // Keep every composite mapping exactly the same set as the project's
            // languages; write back only if the file actually had to change.
            if (SyncCompositesToLanguages())
            {
                // Persist updates configSeen after writing, so this self-made change does not
                // trigger a reload on the next poll.
                Persist();
            }
            else
            {
                // Nothing was written: the time stamp is re-recorded so the next poll compares
                // against the file as it stood after this load.
                configSeen = Mtime(configPath);
            }
        }
        catch (Exception ex)
        {
            statusLabel.Caption = "Could not read config.json: " + ex.GetType().Name + ": " + ex.Message;
        }

        // Reached after success or after a caught failure (not when the file was missing), so the
        // panel shows whatever in-memory state the load reached, together with a fresh asset list.
        lastFontAssets = getFontAssets.Invoke().ToList();
        RenderComposites();
        RenderDetail();
    }

    /// <summary>
    /// makes each composite font carry exactly one mapping per project language, in
    /// langOptions order: missing languages get a blank font, extras are dropped.
    /// Returns true if the in-memory lists changed.
    /// </summary>
    private bool SyncCompositesToLanguages()
    {
        bool changed = false;
        foreach (CulturedConfig.CompositeFont composite in composites)
        {
            // A composite holding the same language twice (ignoring case) makes ToDictionary throw
            // ArgumentException; when called from Load, that is reported by Load's catch.
            Dictionary<string, CulturedConfig.FontEntry> existing = composite.Entries
                .ToDictionary(e => e.Language, e => e, StringComparer.OrdinalIgnoreCase);
            var synced = new List<CulturedConfig.FontEntry>(langOptions.Count);
            // Example: with langOptions en, fr, de and entries fr→A, ja→B, the result is en→"",
            // fr→A, de→""; ja is dropped and the composite counts as changed.
            foreach (string lang in langOptions)
            {
                synced.Add(existing.TryGetValue(lang, out CulturedConfig.FontEntry entry)
                    ? new CulturedConfig.FontEntry { Language = lang, Font = entry.Font }
                    : new CulturedConfig.FontEntry { Language = lang, Font = "" });
            }

            // Unchanged means the same length and, position by position, the same language and
            // font ignoring case. A reorder counts as a change, but a case-only difference does
            // not, so a file entry "FR" becomes "fr" in memory without forcing a write.
            bool sameList = synced.Count == composite.Entries.Count &&
                !synced.Zip(composite.Entries, (a, b) =>
                    !string.Equals(a.Language, b.Language, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(a.Font, b.Font, StringComparison.OrdinalIgnoreCase)).Any(diff => diff);
            if (!sameList)
            {
                changed = true;
            }
            // Entries are replaced even when unchanged; only the return value depends on the
            // comparison.
            composite.Entries.Clear();
            composite.Entries.AddRange(synced);
        }
        return changed;
    }

    /// <summary>
    /// Opens the shared ranges editor for the global ranges (applied to every
    /// composite, on top of its own list) and saves the result into config.json.
    /// </summary>
    private void EditGlobalRanges()
    {
        // The callback runs when the ranges window saves: it replaces the in-memory list, writes
        // only the global section, and refreshes the summary whether or not the write succeeded.
        var window = new CulturedRangesWindow(
            "Global font ranges (all composite fonts)", globalRanges, saved =>
        {
            globalRanges.Clear();
            globalRanges.AddRange(saved);
            try
            {
                CulturedConfig.WriteGlobalRanges(configPath, globalRanges);
                configSeen = Mtime(configPath);
                statusLabel.Caption = "Saved global ranges.";
            }
            catch (Exception ex)
            {
                statusLabel.Caption = "Could not save config.json: "
                    + ex.GetType().Name + ": " + ex.Message;
            }
            UpdateGlobalRangesSummary();
        });
        WindowManager.AddWindow(window, false, true);
        WindowManager.SetFocus(window, true);
    }

    private void UpdateGlobalRangesSummary()
    {
        globalRangesSummary.Caption = RangesSummary(globalRanges);
    }

    /// <summary>Fills the per-language picker with every project language (plus en) and
    /// reselects the current one.</summary>
    private void RefreshPerLangCombo()
    {
        // Keeps the current pick if it is still offered; otherwise it falls back to the first
        // option, which is en after a successful Load.
        if (!langOptions.Contains(perLangSelected, StringComparer.OrdinalIgnoreCase))
        {
            perLangSelected = langOptions.Count > 0 ? langOptions[0] : NativeLanguage;
        }
        // Set while items are removed and re-added so OnPerLangChanged ignores any change events
        // the rebuild raises; the finally clears it even if a gadget call throws.
        loadingPerLangCombo = true;
        try
        {
            perLangCombo.RemoveAllItems();
            foreach (string code in langOptions)
            {
                perLangCombo.AddItem(new Label(LangDisplay(code))
                {
                    Height = GUIMeasurement.DpiPixels(22),
                    AutoEllipsis = true,
                });
            }
            // The display label is set directly from perLangSelected rather than by selecting an
            // item index.
            perLangCombo.SetDisplayGadget(new Label(LangDisplay(perLangSelected)) { AutoEllipsis = true });
        }
        finally
        {
            loadingPerLangCombo = false;
        }
        UpdatePerLangBox();
    }

    /// <summary>Switches which language the summary below (and the pencil) refers to.</summary>
    private void OnPerLangChanged()
    {
        if (loadingPerLangCombo || inPerLangChange)
        {
            return;
        }
        inPerLangChange = true;
        try
        {
            // Item i of the picker corresponds to langOptions[i] because RefreshPerLangCombo adds
            // them in that order; an index outside the list, such as -1, is ignored.
            int index = perLangCombo.GetSelectedItemIndex();
            if (index >= 0 && index < langOptions.Count)
            {
                perLangSelected = langOptions[index];
                perLangCombo.SetDisplayGadget(new Label(LangDisplay(perLangSelected)) { AutoEllipsis = true });
                UpdatePerLangBox();
            }
        }
        finally
        {
            inPerLangChange = false;
        }
    }

    /// <summary>
    /// Opens the shared ranges editor for the currently selected language's extra
    /// ranges, and saves the result into config.json.
    /// </summary>
    private void EditPerLangRanges()
    {
        // A language with no stored entry opens the editor on an empty list.
        List<string> current = languageRanges.TryGetValue(perLangSelected, out List<string> r)
            ? r : new List<string>();
        // The language is captured now, so a save applies to the language picked when the window
        // opened, even if the picker has moved since.
        string lang = perLangSelected;
        var window = new CulturedRangesWindow($"Ranges for language '{lang}'",
            current, saved =>
        {
            // Rewrite the whole language ranges section from the editor's map.
            if (saved.Count > 0)
            {
                // A non-empty result replaces the language's list; an empty one removes the key,
                // so the written map holds no empty entries.
                languageRanges[lang] = saved;
            }
            else
            {
                languageRanges.Remove(lang);
            }
            try
            {
                CulturedConfig.WriteLanguageRanges(configPath, languageRanges);
                configSeen = Mtime(configPath);
                statusLabel.Caption = $"Saved ranges for '{lang}'.";
            }
            catch (Exception ex)
            {
                statusLabel.Caption = "Could not save config.json: "
                    + ex.GetType().Name + ": " + ex.Message;
            }
            // The summary box is refreshed only if the saved language is still the one on show.
            if (lang == perLangSelected)
            {
                UpdatePerLangBox();
            }
        });
        WindowManager.AddWindow(window, false, true);
        WindowManager.SetFocus(window, true);
    }

    private void UpdatePerLangBox()
    {
        // A language with no entry shows "(none)".
        perLangBox.Caption = RangesSummary(
            languageRanges.TryGetValue(perLangSelected, out List<string> r)
                ? r : new List<string>());
    }

    /// <summary>
    /// A read-only "range summary box" label used for the global and per-language range rows.
    /// </summary>
    private static Label RangeBox(int left, int top, int width) => new("")
    {
        Left = GUIMeasurement.DpiPixels(left),
        Top = GUIMeasurement.DpiPixels(top),
        Width = GUIMeasurement.DpiPixels(width),
        Height = GUIMeasurement.DpiPixels(24),
        AutoSize = false,
        HAlignment = eFontAlign.MIDDLE,
        BGColour = RangeBoxBg,
        ContentColour = RangeBoxText,
        AutoEllipsis = true,
        FontAntiAlias = true,
    };

    /// <summary>
    /// The shared "open the ranges editor" / widget button used on every ranges field.
    /// </summary>
    private static Button PencilButton(int left, int top) =>
        new Button(eButtonFlags.None, "✎", 0, 0).PlaceDpi(left, top, RowHeight, 24);

    /// <summary>
    /// The summary shown next to the edit pencil: the range tokens, plus how many
    /// distinct glyphs the whole list expands to.
    /// </summary>
    private static string RangesSummary(IReadOnlyList<string> tokens)
    {
        // Example: tokens "32-126" and "65" give 95 distinct code points, since 65 lies inside
        // 32-126, so the caption reads "32-126, 65  ·  95 glyphs". Malformed tokens still appear
        // in the text but add no glyphs.
        if (tokens.Count == 0)
        {
            return "(none)";
        }
        // Distinct makes overlapping tokens count each code point once; every range is enumerated
        // point by point to get there.
        int glyphs = tokens.SelectMany(ExpandToken).Distinct().Count();
        return $"{string.Join(", ", tokens)}  ·  {glyphs} glyphs";
    }

    /// <summary>
    /// Expands one range token ("32", "100-200") to its code points; bad tokens expand
    /// to nothing.
    /// </summary>
    private static IEnumerable<int> ExpandToken(string token)
    {
        // A null token becomes empty, fails to parse and yields nothing.
        string t = (token ?? "").Trim();
        int dash = t.IndexOf('-');
        // Only a dash after the first character marks a range, so "-5" falls through to the
        // single-number branch and yields -5; a reversed range such as "200-100" yields nothing.
        if (dash > 0)
        {
            if (int.TryParse(t.Substring(0, dash).Trim(), out int lo) &&
                int.TryParse(t.Substring(dash + 1).Trim(), out int hi) && lo <= hi)
            {
                // Both ends are inclusive: "100-102" yields 100, 101 and 102.
                for (int cp = lo; cp <= hi; cp++)
                {
                    yield return cp;
                }
            }
        }
        else if (int.TryParse(t, out int single))
        {
            yield return single;
        }
    }

    /// <summary>builds the left-hand list of composite-font name buttons.</summary>
    private void RenderComposites()
    {
        // Old handlers are detached and old buttons destroyed before the rebuild, so no click
        // reaches a button built for an outdated index.
        foreach ((Button button, ButtonClick click) in compositeButtons)
        {
            button.OnButtonClick.Remove(click);
        }
        compositeButtons.Clear();
        foreach (GUIBase gadget in compositeGadgets)
        {
            compositeScroll.RemoveGadget(gadget);
            gadget.Destroy();
        }
        compositeGadgets.Clear();

        int y = 4;
        for (int i = 0; i < composites.Count; i++)
        {
            // A fresh copy per iteration, so each closure keeps its own index. The index is fixed
            // at build time, so every change to composites has to be followed by a new
            // RenderComposites.
            int index = i;
            Button nameButton = new Button(eButtonFlags.Toggle, composites[i].Name, 0, 0)
            {
                Pressed = i == selectedComposite,
            }.PlaceDpi(0, y, CompositeButtonWidth, ComboHeight);
            ButtonClick nameClick = () => SelectComposite(index);
            nameButton.OnButtonClick.DoEveryTime(nameClick);
            compositeScroll.AddChildGadget(nameButton);
            compositeButtons.Add((nameButton, nameClick));
            compositeGadgets.Add(nameButton);

            // The delete button sits at x = 156, six pixels right of the 150-wide name button.
            Button delButton = new Button(eButtonFlags.None, "✕", 0, 0)
                .PlaceDpi(100 + 56, y, CompositeDelWidth, ComboHeight);
            ButtonClick delClick = () => ConfirmDeleteComposite(index);
            delButton.OnButtonClick.DoEveryTime(delClick);
            compositeScroll.AddChildGadget(delButton);
            compositeButtons.Add((delButton, delClick));
            compositeGadgets.Add(delButton);

            y += RowHeight;
        }

        DirtyLayoutTree();
    }

    private void SelectComposite(int index)
    {
        selectedComposite = index;
        // Name buttons sit at even indices of compositeButtons, and the Count / 2 bound keeps i
        // within the pairs built by the last render. Only the Pressed states change; the list
        // itself is not rebuilt.
        for (int i = 0; i < composites.Count && i < compositeButtons.Count / 2; i++)
        {
            compositeButtons[i * 2].button.Pressed = i == selectedComposite;
        }
        RenderDetail();
    }

    private void PromptAddComposite()
    {
        // CreateComposite receives the entered text when the prompt completes.
        var prompt = new CulturedTextPromptWindow("New composite font", "Name:", CreateComposite);
        WindowManager.AddWindow(prompt, false, true);
        WindowManager.SetFocus(prompt, true);
    }

    private void CreateComposite(string rawName)
    {
        string name = rawName.Trim();
        if (name.Length == 0)
        {
            statusLabel.Caption = "Name can't be empty.";
            return;
        }
        // Names are unique ignoring case; an empty or clashing name only sets the status text and
        // leaves the list untouched.
        if (composites.Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            statusLabel.Caption = $"A composite font named '{name}' already exists.";
            return;
        }
        var composite = new CulturedConfig.CompositeFont { Name = name };
        // A new composite starts with the single range 32-126, which is 95 code points.
        composite.Ranges.Add("32-126");
        composites.Add(composite);
        // The new composite gets one blank mapping per project language, as Load gives the others.
        SyncCompositesToLanguages();
        // The new composite is selected and saved at once; the sync leaves the other composites
        // unchanged, since Load already aligned them with the same langOptions.
        selectedComposite = composites.Count - 1;
        Persist();
        RenderComposites();
        RenderDetail();
    }

    private void ConfirmDeleteComposite(int index)
    {
        // Guards against an index from a button built before the list shrank.
        if (index < 0 || index >= composites.Count)
        {
            return;
        }
        string name = composites[index].Name;
        // The confirmation deletes by name, not by index, so the intended composite goes even if
        // the list changed while the dialog was open; a name no longer present does nothing.
        var confirm = new CulturedConfirmWindow("Delete composite font",
            $"Delete the '{name}' composite font and all its language mappings? This cannot be undone.",
            () => DeleteComposite(name));
        WindowManager.AddWindow(confirm, false, true);
        WindowManager.SetFocus(confirm, true);
    }

    /// <summary>
    /// removes the composite font with the given name (case-insensitive) and saves.
    /// </summary>
    private void DeleteComposite(string name)
    {
        int index = composites.FindIndex(
            g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return;
        }
        composites.RemoveAt(index);
        // The selection follows its composite when one above it is removed; when the selected one
        // goes, it stays at the same index, moving to the new last item only when it fell off the
        // end.
        if (composites.Count == 0)
        {
            selectedComposite = -1;
        }
        else if (index < selectedComposite)
        {
            // Example with A, B, C and C selected (2): deleting A gives 1, still C; deleting C
            // leaves 2 past the end of the two-item list, so the selection becomes 1 (B).
            selectedComposite--;
        }
        else if (selectedComposite >= composites.Count)
        {
            selectedComposite = composites.Count - 1;
        }
        // After the write, both panes are rebuilt so the button indices match the shortened list.
        Persist();
        RenderComposites();
        RenderDetail();
    }

    /// <summary>rebuilds the right-hand table for the currently selected composite font.</summary>
    private void RenderDetail()
    {
        // Teardown mirrors the build: handlers first, then the table contents, then the loose
        // gadgets BuildRangesEditor placed directly on the panel.
        foreach ((ComboBox combo, InputValueChanged handler) in rowCombos)
        {
            combo.OnValueChanged.Remove(handler);
        }
        foreach ((Button button, ButtonClick click) in rowButtons)
        {
            button.OnButtonClick.Remove(click);
        }
        foreach ((TextBox box, FocusCallback handler) in rowFocus)
        {
            box.OnFocus.Remove(handler);
        }
        foreach ((CheckBox check, InputValueChanged handler) in rowChecks)
        {
            check.OnValueChanged.Remove(handler);
        }
        fontsTable.ClearContents();
        rowCombos.Clear();
        rowButtons.Clear();
        rowFocus.Clear();
        rowChecks.Clear();

        foreach (GUIBase gadget in rowGadgets)
        {
            RemoveGadget(gadget);
            gadget.Destroy();
        }
        rowGadgets.Clear();

        // An out-of-range selection is treated as no selection.
        CulturedConfig.CompositeFont composite = selectedComposite >= 0 && selectedComposite < composites.Count
            ? composites[selectedComposite] : null;
        detailTitle.Caption = composite == null ? "Select or add a composite font" : "";

        if (composite == null)
        {
            DirtyLayoutTree();
            return;
        }

        BuildRangesEditor(composite);
        IReadOnlyList<string> fontAssets = getFontAssets.Invoke();

        // Combos are created while this flag is set; it is cleared after the last row, so only
        // later user picks reach onChosen.
        loadingCombo = true;
        fontsTable.SetHeadings(
            new Label("Language") { FontBold = true, AutoEllipsis = true },
            new Label("Font") { FontBold = true, AutoEllipsis = true },
            new Label("Glyphs") { FontBold = true, AutoEllipsis = true });
        GridLayout[] columnLayout = FontColumnLayout();
        fontsTable.Header.GridColumnLayout = columnLayout;
      
        // Rows follow composite.Entries, which the sync aligned with langOptions, so each project
        // language gets one row.
        for (int i = 0; i < composite.Entries.Count; i++)
        {
            CulturedConfig.FontEntry entry = composite.Entries[i];
            bool isNative = string.Equals(entry.Language, NativeLanguage, StringComparison.OrdinalIgnoreCase);

            var langLabel = new Label(LangDisplay(entry.Language)) { FontBold = isNative, AutoEllipsis = true };

            // If this row's mapped font isn't currently in the project's asset
            // list (renamed / deleted in the IDE), still offer it so the combo
            // can show the broken mapping instead of silently dropping it.
            var fontOptions = fontAssets.ToList();
            if (!string.IsNullOrEmpty(entry.Font) &&
                !fontOptions.Contains(entry.Font, StringComparer.OrdinalIgnoreCase))
            {
                fontOptions.Insert(0, entry.Font);
            }
            // The options list passed here is the one the combo's items are built from, so a
            // picked index maps straight back to a font name, including a missing font inserted at
            // index 0.
            var combo = MakeComboCell(fontOptions,
                f => f, entry.Font, chosen =>
            {
                // Choosing a font saves the whole composite list and, with auto-tag on, tags the
                // font; the rebuild that follows discards this combo along with its handler.
                entry.Font = chosen;
                if (composite.AutoTag && !string.IsNullOrEmpty(chosen))
                {
                    tagFont(chosen);
                }
                Persist();
                // Redrawn so the glyph count of the newly mapped font shows.
                RenderDetail();
            });

            // -1 marks an unmapped row; any negative count leaves the Glyphs cell blank.
            int glyphs = string.IsNullOrEmpty(entry.Font) ? -1 : getFontGlyphCount(entry.Font);
            var glyphsLabel = new Label(glyphs >= 0 ? $"{glyphs} glyphs" : "") { AutoEllipsis = true };

            fontsTable.AddRow(new GUIBase[] { langLabel, combo, glyphsLabel }, columnLayout);
        }
        loadingCombo = false;

        // The status line is overwritten only when the project has no fonts; otherwise it keeps
        // the last save or error message.
        if (getFontAssets.Invoke().Count == 0)
        {
            statusLabel.Caption = "No font assets found in the project.";
        }
        DirtyLayoutTree();
    }

    /// <returns>language/font/glyphs columns, shared by the header and every data row</returns>
    private static GridLayout[] FontColumnLayout() => new[]
    {
        GridLayout.RemainderProportion(1f),
        GridLayout.RemainderProportion(1f),
        GridLayout.DpiPixels(90),
    };

    /// <summary>
    /// The composite font's ranges editor, shown inside the Composite Font Editor
    /// section of the panel: an "Auto-tag" checkbox, a "Manage glyphs" checkbox, then a
    /// compact display of the current ranges plus a pencil button that opens
    /// <see cref="CulturedRangesWindow"/>. Edits replace <paramref name="composite"/>.Ranges
    /// and repersist to config.json. The ranges row is left out when "Manage glyphs" is off.
    /// </summary>
    private void BuildRangesEditor(CulturedConfig.CompositeFont composite)
    {
        // Both checkboxes and the ranges row are added to the panel itself rather than to the
        // table, and are listed in rowGadgets so the next RenderDetail removes them.
        var autoTagCheck = new CheckBox("Auto-tag this font's assets (cultured_font) so GameMaker keeps them in the build")
        {
            Left = GUIMeasurement.DpiPixels(DetailLeft),
            Top = GUIMeasurement.DpiPixels(AutoTagCheckTop),
            Width = GUIMeasurement.DpiPixels(700),
            Height = GUIMeasurement.DpiPixels(22),
            Checked = composite.AutoTag,
        };
        AddChildGadget(autoTagCheck);
        rowGadgets.Add(autoTagCheck);

        InputValueChanged autoTagHandler = _ =>
        {
            // An event that leaves the value unchanged saves nothing.
            if (composite.AutoTag == autoTagCheck.Checked)
            {
                return;
            }
            composite.AutoTag = autoTagCheck.Checked;
            Persist();
            // Turning auto-tag off calls no tagging callback, and fonts tagged earlier are left as
            // they are.
            if (composite.AutoTag)
            {
                // turning it on tags mapped fonts right away rather than only the
                // next time each one's dropdown is touched
                foreach (CulturedConfig.FontEntry entry in composite.Entries)
                {
                    if (!string.IsNullOrEmpty(entry.Font))
                    {
                        tagFont(entry.Font);
                    }
                }
            }
        };
        autoTagCheck.OnValueChanged.DoEveryTime(autoTagHandler);
        rowChecks.Add((autoTagCheck, autoTagHandler));

        var check = new CheckBox("Let Cultured manage this font's glyphs")
        {
            Left = GUIMeasurement.DpiPixels(DetailLeft),
            Top = GUIMeasurement.DpiPixels(ManageCheckTop),
            Width = GUIMeasurement.DpiPixels(460),
            Height = GUIMeasurement.DpiPixels(22),
            Checked = composite.ManageGlyphs,
        };
        AddChildGadget(check);
        rowGadgets.Add(check);

        InputValueChanged handler = _ =>
        {
            if (composite.ManageGlyphs == check.Checked)
            {
                return;
            }
            composite.ManageGlyphs = check.Checked;
            Persist();
            // The rebuild adds or removes the ranges row below to match the new setting.
            RenderDetail();
        };
        check.OnValueChanged.DoEveryTime(handler);
        rowChecks.Add((check, handler));

        // With glyph management off, the method stops here, so no ranges label, box or pencil is
        // created.
        if (!composite.ManageGlyphs)
        {
            return;
        }

        // Label up here, box + widget button down on their own row.
        var label = new Label("Extra ranges (this font, added to global + language):")
        {
            Left = GUIMeasurement.DpiPixels(DetailLeft),
            Top = GUIMeasurement.DpiPixels(RangesLabelTop),
            Width = GUIMeasurement.DpiPixels(460),
            Height = GUIMeasurement.DpiPixels(18),
            HAlignment = eFontAlign.MIDDLE,
            FontBold = true,
            FontAntiAlias = true,
        };
        AddChildGadget(label);
        rowGadgets.Add(label);

        const int boxWidth = 300;
        var box = RangeBox(DetailLeft, RangesBoxTop, boxWidth);
        box.Caption = RangesSummary(composite.Ranges);
        AddChildGadget(box);
        rowGadgets.Add(box);

        // The pencil sits six pixels right of the box: 232 + 300 + 6 = 538.
        const int widgetLeft = DetailLeft + boxWidth + 6;
        Button widgetButton = PencilButton(widgetLeft, RangesBoxTop);
        AddChildGadget(widgetButton);
        rowGadgets.Add(widgetButton);

        // Store the saved list and refresh the label after.
        ButtonClick widgetHandler = () =>
        {
            // The window gets the composite's own Ranges list; on save, that list is refilled in
            // place and the whole composite list persisted, and only the box caption is refreshed,
            // not the table.
            var window = new CulturedRangesWindow($"Ranges for '{composite.Name}'",
                composite.Ranges, saved =>
            {
                composite.Ranges.Clear();
                composite.Ranges.AddRange(saved);
                Persist();
                box.Caption = RangesSummary(composite.Ranges);
            });
            WindowManager.AddWindow(window, false, true);
            WindowManager.SetFocus(window, true);
        };
        widgetButton.OnButtonClick.DoEveryTime(widgetHandler);
        rowButtons.Add((widgetButton, widgetHandler));
    }

    /// <summary>
    /// Builds a table-cell combo whose items are display(option) for each option, in order;
    /// onChosen receives the option at the picked index.
    /// </summary>
    private ComboBox MakeComboCell(IReadOnlyList<string> options, Func<string, string> display, string current,
        Action<string> onChosen)
    {
        var combo = new ComboBox
        {
            StyleName = "combobox_panel",
            Left = GUIMeasurement.DpiPixels(2),
            Right = GUIMeasurement.DpiPixels(2),
            Top = GUIMeasurement.DpiPixels(2),
            Bottom = GUIMeasurement.DpiPixels(2),
        };
        foreach (string option in options)
        {
            combo.AddItem(new Label(display(option))
            {
                Height = GUIMeasurement.DpiPixels(22),
                AutoEllipsis = true,
            });
        }
        // Seed the current value as the display gadget rather than relying on
        // index lookup.
        combo.SetDisplayGadget(new Label(string.IsNullOrEmpty(current) ? "(none)" : display(current))
        {
            AutoEllipsis = true,
        });

        // Per-combo re-entry flag captured by the handler, while the shared loadingCombo flag
        // silences every combo during RenderDetail's build.
        bool inChange = false;
        InputValueChanged handler = _ =>
        {
            if (loadingCombo || inChange)
            {
                return;
            }
            inChange = true;
            try
            {
                int index = combo.GetSelectedItemIndex();
                // A selection outside options, such as -1 for none, is ignored.
                if (index >= 0 && index < options.Count)
                {
                    combo.SetDisplayGadget(new Label(display(options[index])) { AutoEllipsis = true });
                    onChosen(options[index]);
                }
            }
            finally
            {
                inChange = false;
            }
        };
        combo.OnValueChanged.DoEveryTime(handler);
        // Recorded so RenderDetail and Destroy can detach the handler.
        rowCombos.Add((combo, handler));
        return combo;
    }

    /// <summary>
    /// Writes only the composite list; the ranges sections are saved by their own write calls.
    /// After a successful write, the new time stamp goes into configSeen so polling does not reload
    /// the panel's own save; on failure, configSeen is left as it is and the error shows in the
    /// status line.
    /// </summary>
    private void Persist()
    {
        try
        {
            CulturedConfig.WriteCompositeFonts(configPath, composites);
            configSeen = Mtime(configPath);
            statusLabel.Caption = $"Saved ({composites.Count} composite fonts).";
        }
        catch (Exception ex)
        {
            statusLabel.Caption = "Could not save config.json: " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// <summary>Renders a language code with the full English language name, e.g.
    /// "en" -> "en - English"; unknown codes are returned as-is.</summary>
    private string LangDisplay(string code) =>
        codeNames.TryGetValue(code, out string name) ? $"{code} - {name}" : code;

    private void AddSectionHeader(string text, int left, int top)
    {
        AddChildGadget(new Label(text)
        {
            Left = GUIMeasurement.DpiPixels(left),
            Top = GUIMeasurement.DpiPixels(top),
            Width = GUIMeasurement.DpiPixels(400),
            Height = GUIMeasurement.DpiPixels(20),
            HAlignment = eFontAlign.MIDDLE,
            FontBold = true,
            FontSize = 14,
            FontAntiAlias = true,
        });
    }

    /// <summary>
    /// Nudged down three pixels so the 18-high caption is centred against the 24-high box and
    /// picker on the same row: (24 − 18) / 2 = 3.
    /// </summary>
    private static Label RowCaption(string text, int left, int top, int width)
    {
        return new Label(text)
        {
            Left = GUIMeasurement.DpiPixels(left),
            Top = GUIMeasurement.DpiPixels(top + 3),
            Width = GUIMeasurement.DpiPixels(width),
            Height = GUIMeasurement.DpiPixels(18),
            HAlignment = eFontAlign.MIDDLE,
            FontBold = true,
            FontAntiAlias = true,
        };
    }

    private Label AddTitle(string text, int left, int top)
    {
        var label = new Label(text)
        {
            Left = GUIMeasurement.DpiPixels(left),
            Top = GUIMeasurement.DpiPixels(top),
            Width = GUIMeasurement.DpiPixels(400),
            Height = GUIMeasurement.DpiPixels(18),
            HAlignment = eFontAlign.MIDDLE,
            FontBold = true,
            FontSize = 12,
            FontAntiAlias = true,
        };
        AddChildGadget(label);
        return label;
    }

    private Button AddButton(string caption, int left, int top, int width, int height)
    {
        var button = new Button(eButtonFlags.None, caption, 0, 0)
            .PlaceDpi(left, top, width, height);
        AddChildGadget(button);
        return button;
    }

    /// <summary>
    /// The disposed flag makes handler removal happen only once, even if Destroy is called again,
    /// while base.Destroy runs on every call; this override removes handlers and destroys no gadget
    /// itself.
    /// </summary>
    public override void Destroy()
    {
        if (!disposed)
        {
            disposed = true;
            globalRangesButton.OnButtonClick.Remove(globalRangesClick);
            perLangCombo.OnValueChanged.Remove(perLangComboHandler);
            perLangButton.OnButtonClick.Remove(perLangClick);
            addCompositeButton.OnButtonClick.Remove(addCompositeClick);
            foreach ((Button button, ButtonClick click) in compositeButtons)
            {
                button.OnButtonClick.Remove(click);
            }
            foreach ((ComboBox combo, InputValueChanged handler) in rowCombos)
            {
                combo.OnValueChanged.Remove(handler);
            }
            foreach ((Button button, ButtonClick click) in rowButtons)
            {
                button.OnButtonClick.Remove(click);
            }
            foreach ((TextBox box, FocusCallback handler) in rowFocus)
            {
                box.OnFocus.Remove(handler);
            }
            foreach ((CheckBox check, InputValueChanged handler) in rowChecks)
            {
                check.OnValueChanged.Remove(handler);
            }
            compositeButtons.Clear();
            rowCombos.Clear();
            rowButtons.Clear();
            rowFocus.Clear();
            rowChecks.Clear();
        }
        base.Destroy();
    }
}
