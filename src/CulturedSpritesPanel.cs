/*
 * Shows the composite sprites stored in a JSON config as a left-hand list and a right-hand detail
 * table, and writes each edit straight back to that file. The constructor builds the fixed gadgets
 * and calls Load, which reads the config, aligns every composite's rows with the current language
 * list, and renders both columns. Edits made through the list buttons, sprite pickers, frame
 * steppers and auto-tag checkbox change the in-memory composites and then call Persist. Persist
 * records the file's new write time in configSeen. PollIfChanged, called from outside, reloads
 * only when the file time differs from configSeen, so the panel's own saves do not cause a reload.
 * Every button click handler is stored with its button so it can be detached before the gadgets
 * are rebuilt or destroyed.
 */
using System.Collections.Generic;
using YoYoStudio.GUI.Gadgets;
using YoYoStudio.GUI.Styles;
using YoYoStudio.Graphics;
using YoYoStudio.IDE;
using YoYoStudio.Plugins;
using YoYoStudio.Resources;
using YoYoStudio.GUI;
using Label = YoYoStudio.GUI.Gadgets.Label;

namespace Cultured;

/// <summary>
/// Composite Sprites panel: a list on the left (every composite plus an Add button), the selected composite's editable
/// language-to-sprite table on the right, with a subimage stepper and a pick button that opens the standard sprite browser.
/// It edits config.json (the `composites` object). GameMaker keeps only the sprites the game references, so the
/// non-chosen language sprites drop out of the build automatically.
/// </summary>
// ReSharper disable once UnusedType.Global
internal sealed class CulturedSpritesPanel : GUIBase
{
    // Left list column.
    private const int CompositeLeft = 20;
    /// <summary>
    /// Width of the list's select column (168) and of the delete button (22); together they give
    /// the 190-wide list item.
    /// </summary>
    private const int CompositeButtonWidth = 168;
    private const int CompositeDelWidth = 22;
    private const int CompositeButtonTop = 12;
    private const int CompositeListTop = 48;

    // Right detail column.
    private const int DetailLeft = 232;
    /// <summary>
    /// Vertical offsets of the detail title, the auto-tag checkbox placed over it, and the table
    /// host below both.
    /// </summary>
    private const int DetailTitleTop = 12;
    private const int AutoTagCheckTop = 14;
    private const int DetailListTop = 44;
    private const int RowHeight = 30;

    // ComboHeight is the control height of the per-row buttons (the sprite button and the - / + buttons).
    // PreviewH is the height each row's preview cell is rendered at.
    private const int ComboHeight = 26;
    private const int PreviewH = 96;

    /// <summary>
    /// Path of the config file that Load reads and Persist writes.
    /// </summary>
    private readonly string configPath;
    /// <summary>
    /// Host callbacks: the project's sprite names, a sprite's frame count, a preview image path for
    /// a sprite frame, and an action that tags a sprite so it stays in the build.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> getSpriteAssets;
    private readonly Func<string, int> getSpriteFrameCount;
    private readonly Func<string, int, string> getSpritePreviewPath;
    private readonly Action<string> tagSprite;
    /// <summary>
    /// Select and delete button pairs of the left list, in composite order, so that entry 2*i is
    /// composite i's select button.
    /// </summary>
    private readonly List<(Button Button, ButtonClick Handler)> compositeButtons = new List<(Button Button, ButtonClick Handler)>();
    /// <summary>
    /// Sprite picker and stepper buttons of the detail table; their handlers are detached on every
    /// RenderDetail.
    /// </summary>
    private readonly List<(Button Button, ButtonClick Handler)> rowButtons = new List<(Button Button, ButtonClick Handler)>();
    private readonly Button addCompositeButton;
    private readonly ButtonClick addCompositeClick;
    private readonly Label detailTitle;
    private readonly Label statusLabel;
    private readonly List<CulturedConfig.CompositeSprite> composites = new List<CulturedConfig.CompositeSprite>();
    private readonly List<string> langOptions = new List<string>();
    private readonly ScrollPanel compositeScroll;
    private readonly TableGadget spritesTable;
    /// <summary>
    /// Sprite names seen at the last render, compared case-insensitively by PollIfChanged.
    /// </summary>
    private List<string> lastSpriteAssets = new List<string>();
    private readonly List<GUIBase> compositeGadgets = new List<GUIBase>();
    private CheckBox? detailAutoTagCheck;
    private InputValueChanged? detailAutoTagHandler;
    /// <summary>
    /// Maps a language code to a display name for LangDisplay; it is replaced on each Load.
    /// </summary>
    private Dictionary<string, string> codeNames = new Dictionary<string, string>();
    private string nativeLanguage = "en";
    /// <summary>
    /// Index into composites of the shown composite, or -1 when none is selected.
    /// </summary>
    private int selectedComposite = -1;
    /// <summary>
    /// Config write time last read or written by this panel; PollIfChanged compares the file
    /// against it.
    /// </summary>
    private DateTime configSeen;
    private bool disposed;

    /// <summary>
    /// Builds the panel and takes the host's sprite callbacks. statusLabel is created before Load
    /// runs, because Load writes its caption.
    /// </summary>
    public CulturedSpritesPanel(
        string path,
        Func<IReadOnlyList<string>> spriteAssetProvider,
        Func<string, int> frameCountProvider,
        Func<string, int, string> previewPathProvider,
        Action<string> spriteTagger) : base("cultured_sprites")
    {
        configPath = path;
        getSpriteAssets = spriteAssetProvider;
        getSpriteFrameCount = frameCountProvider;
        getSpritePreviewPath = previewPathProvider;
        tagSprite = spriteTagger;
        this.FillParent();

        // The Add button is 168 wide and 22 high. Its handler is kept in a field so Destroy can
        // detach it.
        addCompositeButton = AddButton("Add Composite Sprite", CompositeLeft, CompositeButtonTop, CompositeButtonWidth, CompositeDelWidth);
        addCompositeClick = AddComposite;
        addCompositeButton.OnButtonClick.DoEveryTime(addCompositeClick);

        compositeScroll = new ScrollPanel("cultured_sprite_list_scroll")
        {
            StyleName = "window_inner_panel",
            ScrollPanelFlags = eScrollPanelFlags.HScrollBarAlwaysHide,
            Left = GUIMeasurement.DpiPixels(CompositeLeft),
            Top = GUIMeasurement.DpiPixels(CompositeListTop),
            Width = GUIMeasurement.DpiPixels(200f),
            Bottom = GUIMeasurement.DpiPixels(30)
        };
        this.AddChildGadget(compositeScroll);

        detailTitle = AddTitle("", DetailLeft, DetailTitleTop);

        // The table sits inside a host gadget anchored 20 from the right and 30 from the bottom,
        // which leaves room for the status line.
        GUIBase host = new GUIBase("cultured_sprites_table_host");
        host.Left    = GUIMeasurement.DpiPixels(DetailLeft);
        host.Top     = GUIMeasurement.DpiPixels(DetailListTop);
        host.Right   = GUIMeasurement.DpiPixels(20);
        host.Bottom  = GUIMeasurement.DpiPixels(30);
        this.AddChildGadget(host);

        spritesTable = new TableGadget().FillParent();
        host.AddChildGadget(spritesTable);

        statusLabel = new Label("")
        {
            Left = GUIMeasurement.DpiPixels(CompositeLeft),
            Right = GUIMeasurement.DpiPixels(CompositeLeft),
            Bottom = GUIMeasurement.DpiPixels(8),
            Height = GUIMeasurement.DpiPixels(RowHeight - 12),
            AutoEllipsis = true
        };
        this.AddChildGadget(statusLabel);

        // Load runs last because it renders into compositeScroll, detailTitle and spritesTable.
        Load();
    }

    // ---- state sync

    private static DateTime Mtime(string path) => File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;

    /// <summary>
    /// Reloads everything when the config's write time differs from configSeen. Otherwise it
    /// rebuilds only the detail table, and only when the sprite asset list differs from the last
    /// snapshot.
    /// </summary>
    public void PollIfChanged()
    {
        if (Mtime(configPath) != configSeen)
        {
            Load();
            return;
        }

        // Also refresh the current composite's detail table when the project's sprite assets changed, even while config.json is untouched.
        var current = getSpriteAssets();
        if (!current.SequenceEqual(lastSpriteAssets, StringComparer.OrdinalIgnoreCase))
        {
            // The snapshot is taken before re-rendering, so an unchanged list on the next poll
            // does nothing.
            lastSpriteAssets = current.ToList();
            RenderDetail();
        }
    }

    /// <summary>
    /// Stores the time before reading, so a write made during the read still differs from
    /// configSeen on the next poll.
    /// </summary>
    private void Load()
    {
        configSeen = Mtime(configPath);
        if (!File.Exists(configPath))
        {
            // When the file is missing, the lists and both columns are left as they are and
            // nothing is re-rendered.
            statusLabel.Caption = $"config.json not found at {configPath}";
            return;
        }
        try
        {
            var config = CulturedConfig.Read(configPath);
            codeNames = config.LanguageCodes;
            nativeLanguage = config.Native;
            // The native language always comes first, followed by the configured languages without
            // case-insensitive duplicates. For example, native "en" with languages fr, EN, de
            // gives en, fr, de.
            langOptions.Clear();
            langOptions.Add(nativeLanguage);
            foreach (var code in config.Languages)
                if (!langOptions.Contains(code, StringComparer.OrdinalIgnoreCase)) langOptions.Add(code);
            composites.Clear();
            composites.AddRange(CulturedConfig.ReadCompositeSprites(configPath));
            // A reload always selects the first composite, or none when the list is empty.
            selectedComposite = composites.Count > 0 ? 0 : -1;
            statusLabel.Caption = "";
            // When the sync changed any rows, they are saved at once. Otherwise the write time is
            // read again so configSeen matches the file as it was read.
            if (SyncCompositesToLanguages())
                Persist();
            else
                configSeen = Mtime(configPath);
        }
        catch (Exception e)
        {
            // A failed read shows the exception type and message. The code after the catch still
            // renders whatever state the lists hold.
            statusLabel.Caption = $"Could not read config.json: {e.GetType().Name}: {e.Message}";
        }

        lastSpriteAssets = getSpriteAssets().ToList();
        RenderComposites();
        RenderDetail();
    }

    /// <summary>
    /// Re-syncs every composite's Entries to exactly one row per current language, keeping any existing sprite and subimage
    /// and leaving languages without one empty. Returns whether anything changed.
    /// </summary>
    private bool SyncCompositesToLanguages()
    {
        // Rows are rebuilt in langOptions order, not edited in place. Rows for languages no longer
        // configured are dropped.
        bool changed = false;
        foreach (var composite in composites)
        {
            // The lookup ignores case. Two entries whose languages differ only by case make
            // ToDictionary throw, and Load reports that through its catch.
            var existing = composite.Entries.ToDictionary(e => e.Language, e => e, StringComparer.OrdinalIgnoreCase);
            var synced = new List<CulturedConfig.SpriteEntry>(langOptions.Count);
            foreach (var language in langOptions)
            {
                synced.Add(existing.TryGetValue(language, out var entry)
                    ? new CulturedConfig.SpriteEntry { Language = language, Sprite = entry.Sprite, Subimage = entry.Subimage }
                    : new CulturedConfig.SpriteEntry { Language = language, Sprite = "", Subimage = 0 });
            }
            // Checks position by position, so a reorder alone counts as a change. For example,
            // entries fr, en against languages en, fr report changed.
            if (synced.Count != composite.Entries.Count
                || synced.Zip(composite.Entries, (a, b) => !string.Equals(a.Language, b.Language, StringComparison.OrdinalIgnoreCase) || !string.Equals(a.Sprite, b.Sprite, StringComparison.OrdinalIgnoreCase) || a.Subimage != b.Subimage).Any(diff => diff))
                changed = true;
            // The entries are replaced even when nothing differed, so every language's spelling
            // follows langOptions.
            composite.Entries.Clear();
            composite.Entries.AddRange(synced);
        }
        return changed;
    }

    // ---- "Composite" list (left)

    private void RenderComposites()
    {
        // Handlers are detached before the gadgets are destroyed, then every list item is rebuilt
        // from composites.
        foreach (var (button, handler) in compositeButtons) button.OnButtonClick.Remove(handler);
        compositeButtons.Clear();
        foreach (var gadget in compositeGadgets)
        {
            compositeScroll.RemoveGadget(gadget);
            gadget.Destroy();
        }
        compositeGadgets.Clear();

        int segTop = 4;
        for (int i = 0; i < composites.Count; i++)
        {
            // A per-iteration copy of the index; the closures below would otherwise all see the
            // final value of the for-loop variable.
            int index = i;
            var item = new GUIBase("cultured_sprite_list_item")
            {
                Left = GUIMeasurement.DpiPixels(0),
                Top = GUIMeasurement.DpiPixels(segTop),
                Width = GUIMeasurement.DpiPixels(CompositeButtonWidth + CompositeDelWidth),
                Height = GUIMeasurement.DpiPixels(48),
            };
            compositeScroll.AddChildGadget(item);
            compositeGadgets.Add(item);

            var thumbHost = new GUIBase("cultured_sprite_list_thumb")
            {
                Left = GUIMeasurement.DpiPixels(2),
                Top = GUIMeasurement.DpiPixels(2),
                Width = GUIMeasurement.DpiPixels(54),
                Height = GUIMeasurement.DpiPixels(44),
            };
            var thumb = new Image
            {
                ImageFlags = eImageFlags.Centered | eImageFlags.FitProportional | eImageFlags.CenteredVertical | eImageFlags.CenteredHorizontal,
                Left = GUIMeasurement.DpiPixels(0), Top = GUIMeasurement.DpiPixels(0),
                Right = GUIMeasurement.DpiPixels(0), Bottom = GUIMeasurement.DpiPixels(0)
            };
            // The thumbnail uses the native language's sprite and frame, with a negative subimage
            // treated as 0. It stays empty when there is no native sprite or no preview path.
            var sourceEntry = composites[i].Entries.FirstOrDefault(e => string.Equals(e.Language, nativeLanguage, StringComparison.OrdinalIgnoreCase));
            if (sourceEntry != null && !string.IsNullOrEmpty(sourceEntry.Sprite))
            {
                string? sourcePath = getSpritePreviewPath(sourceEntry.Sprite, Math.Max(0, sourceEntry.Subimage));
                if (!string.IsNullOrEmpty(sourcePath)) thumb.ImagePath = sourcePath;
            }
            thumbHost.AddChildGadget(thumb);
            item.AddChildGadget(thumbHost);

            // Toggle button 96 wide at x 62, pressed only for the selected composite.
            var select = new Button(eButtonFlags.Toggle, CompositeLabel(composites[i]), 0, 0) { Pressed = i == selectedComposite }
                .PlaceDpi(62, 11, PreviewH, ComboHeight);
            ButtonClick selectHandler = () => SelectComposite(index);
            select.OnButtonClick.DoEveryTime(selectHandler);
            item.AddChildGadget(select);
            compositeButtons.Add((select, selectHandler));

            // The delete button is added right after its select button, which keeps the
            // select/delete pairing that SelectComposite relies on.
            var del = new Button(eButtonFlags.On, "✕", 0, 0)
                .PlaceDpi(162, 11, CompositeDelWidth, ComboHeight);
            ButtonClick delHandler = () => ConfirmDeleteComposite(index);
            del.OnButtonClick.DoEveryTime(delHandler);
            item.AddChildGadget(del);
            compositeButtons.Add((del, delHandler));

            // Items are 48 high and stacked every 50 units, starting at 4.
            segTop += 50;
        }
        DirtyLayoutTree();
    }

    /// <summary>
    /// Labels a composite by its native sprite, adding the frame when it is above 0. For example,
    /// sprite spr_logo at subimage 2 reads "spr_logo [2]", and at 0 just "spr_logo".
    /// </summary>
    private string CompositeLabel(CulturedConfig.CompositeSprite composite)
    {
        var source = composite.Entries.FirstOrDefault(e => string.Equals(e.Language, nativeLanguage, StringComparison.OrdinalIgnoreCase));
        if (source == null || string.IsNullOrEmpty(source.Sprite)) return "(no source sprite)";
        return source.Subimage > 0 ? $"{source.Sprite} [{source.Subimage}]" : source.Sprite;
    }

    private void SelectComposite(int index)
    {
        // Changes only the pressed state of the existing buttons, without rebuilding the list, and
        // then rebuilds the detail table.
        selectedComposite = index;
        // Each composite owns a select/delete button pair; the select button is the first of the pair.
        for (int i = 0; i < composites.Count && i < compositeButtons.Count / 2; i++)
            compositeButtons[i * 2].Button.Pressed = i == selectedComposite;
        RenderDetail();
    }

    private void AddComposite()
    {
        // A new composite gets one empty row per current language. It is selected but not saved
        // until a sprite or frame is set.
        var composite = new CulturedConfig.CompositeSprite();
        foreach (var code in langOptions)
            composite.Entries.Add(new CulturedConfig.SpriteEntry { Language = code, Sprite = "", Subimage = 0 });
        composites.Add(composite);
        selectedComposite = composites.Count - 1;
        RenderComposites();
        RenderDetail();
        statusLabel.Caption = "Pick the native sprite (and optionally a frame), then a sprite per language.";
    }

    /// <summary>
    /// Asks for confirmation before deleting. The composite object is captured rather than the
    /// index, and looked up again when the user confirms, because a reload or another delete may
    /// have moved it. If it is gone by then, IndexOf returns -1 and DeleteComposite does nothing.
    /// </summary>
    private void ConfirmDeleteComposite(int index)
    {
        if (index < 0 || index >= composites.Count) return;
        var target = composites[index];
        string label = CompositeLabel(target);
        var confirm = new CulturedConfirmWindow("Delete composite sprite",
            $"Delete the '{label}' composite sprite and all its language mappings? This cannot be undone.",
            () => DeleteComposite(composites.IndexOf(target)), null);
        YoYoStudio.IDE.WindowManager.AddWindow(confirm, false, true, YoYoStudio.GUI.WindowManager.CurrentDesktopID);
        YoYoStudio.IDE.WindowManager.SetFocus(confirm, true);

    }

    /// <summary>
    /// Keeps the selection on the same composite where possible. With 3 items and item 2 selected,
    /// deleting item 0 selects item 1. Deleting the selected last item moves the selection to the
    /// new last item. Deleting a selected middle item leaves the same index, which now shows the
    /// next composite.
    /// </summary>
    private void DeleteComposite(int index)
    {
        if (index < 0 || index >= composites.Count) return;
        composites.RemoveAt(index);
        if (composites.Count == 0) selectedComposite = -1;
        else if (index < selectedComposite) selectedComposite--;
        else if (selectedComposite >= composites.Count) selectedComposite = composites.Count - 1;
        Persist();
        RenderComposites();
        RenderDetail();
    }

    // ---- Right detail table

    // Rebuilds the selected composite's table contents from scratch from its current state, clearing the table first.
    private void RenderDetail()
    {
        // Handlers are detached before ClearContents destroys the row gadgets. The auto-tag
        // checkbox is not part of the table, so it is removed separately.
        foreach (var (button, handler) in rowButtons) button.OnButtonClick.Remove(handler);
        spritesTable.ClearContents(true); // this destroys all of the rows (and the header, which we'll re-add now)
        rowButtons.Clear();
        TeardownAutoTagCheck();

        var composite = selectedComposite >= 0 && selectedComposite < composites.Count ? composites[selectedComposite] : null;
        detailTitle.Caption = composite == null ? "Select or add a composite sprite" : "";
        if (composite == null)
        {
            DirtyLayoutTree();
            return;
        }

        // The checkbox is rebuilt for every render, so its handler always captures the composite
        // being shown.
        BuildAutoTagCheck(composite);

        // Ensure the studio model gets a fresh snapshot right before we build pickers.
        getSpriteAssets();

        spritesTable.SetHeadings([
            new Label("Language") { FontBold = true, AutoEllipsis = true },
            new Label("Sprite") { FontBold = true, AutoEllipsis = true },
            new Label("Subimage") { FontBold = true, AutoEllipsis = true },
            new Label("Preview") { FontBold = true, AutoEllipsis = true }
        ]);

        // The same layout array is given to the header and to each row, so their columns line up.
        var colLayout = SpriteColumnLayout();
        spritesTable.Header.GridColumnLayout = colLayout;
        DisableColumnResize(); // TableGadget inserts column-resize splitters; this one isn't tabular, so those just get in the way of the stepper/preview cells

        foreach (var entry in composite.Entries)
        {
            // Language matches ignore case, the same as in the sync and the labels.
            bool isNative = string.Equals(entry.Language, nativeLanguage, StringComparison.OrdinalIgnoreCase);
            var langLabel = new Label($"{LangDisplay(entry.Language)}{(isNative ? "  (source)" : "")}") { FontBold = isNative, AutoEllipsis = true };
            var previewImage = MakePreviewImage();
            SetPreview(previewImage, entry.Sprite, entry.Subimage);
            var previewHost = new GUIBase("cultured_sprite_preview_cell")
            {
                Left = GUIMeasurement.DpiPixels(2),
                Right = GUIMeasurement.DpiPixels(2),
                Top = GUIMeasurement.DpiPixels(2),
                Height = GUIMeasurement.DpiPixels(PreviewH),
            };
            previewHost.AddChildGadget(previewImage);

            var subimageCell = MakeSubimageStepper(entry, previewImage, isNative, out var subimageLabel);

            // After a new sprite is picked, a frame index beyond that sprite's frame count resets
            // to 0. For example, subimage 5 on a 3-frame sprite becomes 0. The native row also
            // rebuilds the left list, because its label and thumbnail come from the native entry.
            var spritePicker = MakeSpritePickerCell(entry.Sprite,
                chosen =>
                {
                    entry.Sprite = chosen;
                    if (composite.AutoTag && !string.IsNullOrEmpty(chosen)) tagSprite(chosen);
                    if (entry.Subimage >= getSpriteFrameCount(chosen)) entry.Subimage = 0;
                    Persist();
                    if (isNative) RenderComposites();
                    RenderDetail();
                });

            spritesTable.AddRow([langLabel, spritePicker, subimageCell, previewHost], colLayout, false);
        }

        // Only sets the status; an earlier status message stays when sprites exist.
        if (getSpriteAssets().Count == 0) statusLabel.Caption = "No sprite assets found in the project.";

        DirtyLayoutTree();
    }

    // TableGadget inserts column-resize splitters between header columns; disable them so they don't intercept clicks/drags on the stepper and preview cells.
    private void DisableColumnResize()
    {
        // Collects the splitters found in the header and disables each one.
        var splitters = new List<GUIBase>();
        spritesTable.Header.FindGadgets(typeof(GridSplitter), splitters, true, false, true);
        foreach (var gadget in splitters) gadget.RequestDisabled = true;
    }

    // The detail-panel checkbox that toggles this composite's own auto-tag (see CulturedConfig.CompositeSprite.AutoTag). It sits above the
    // Language/Sprite table rather than in a header row, so the header row only ever holds the 4 column titles.
    private void BuildAutoTagCheck(CulturedConfig.CompositeSprite composite)
    {
        // The checkbox shows the composite's AutoTag value at the moment it is built.
        detailAutoTagCheck = new CheckBox("Auto-tag this composite's sprites (cultured_sprite) so GameMaker keeps them in the build")
        {
            Left = GUIMeasurement.DpiPixels(DetailLeft),
            Top = GUIMeasurement.DpiPixels(AutoTagCheckTop),
            Width = GUIMeasurement.DpiPixels(700f),
            Height = GUIMeasurement.DpiPixels(RowHeight - 8),
            Checked = composite.AutoTag
        };
        // Added to the panel itself, not to the table's Header.
        AddChildGadget(detailAutoTagCheck);
        // Turning auto-tag on saves the flag and then tags every sprite already chosen in the
        // composite. Turning it off only saves the flag.
        detailAutoTagHandler = _ =>
        {
            if (composite.AutoTag == detailAutoTagCheck.Checked) return; // only write config when the value actually changed
            composite.AutoTag = detailAutoTagCheck.Checked;
            Persist();
            if (composite.AutoTag)
                foreach (var entry in composite.Entries)
                    if (!string.IsNullOrEmpty(entry.Sprite)) tagSprite(entry.Sprite);
        };
        detailAutoTagCheck.OnValueChanged.DoEveryTime(detailAutoTagHandler);
    }

    /// <summary>
    /// Detaches the handler, then removes and destroys the checkbox. Clearing both fields makes a
    /// second call do nothing, which lets both RenderDetail and Destroy call it.
    /// </summary>
    private void TeardownAutoTagCheck()
    {
        if (detailAutoTagCheck == null) return;
        if (detailAutoTagHandler != null) detailAutoTagCheck.OnValueChanged.Remove(detailAutoTagHandler);
        RemoveGadget(detailAutoTagCheck);
        detailAutoTagCheck.Destroy();
        detailAutoTagCheck = null;
        detailAutoTagHandler = null;
    }

    /// <summary>
    /// Three fixed columns (200, 150 and 80) and a preview column that takes the remaining width.
    /// </summary>
    private static GridLayout[] SpriteColumnLayout() =>
    [
        GridLayout.DpiPixels(200), // Language name, with "(source)" on the native row - constant width
        GridLayout.DpiPixels(150), // Sprite name - constant width
        GridLayout.DpiPixels(80), // The [- # +] subimage/frame stepper - constant width
        GridLayout.RemainderProportion(1)
    ];

    private static Image MakePreviewImage() => new Image
    {
        ImageFlags = eImageFlags.Centered | eImageFlags.FitProportional | eImageFlags.CenteredVertical | eImageFlags.CenteredHorizontal,
        Left = GUIMeasurement.DpiPixels(0), Top = GUIMeasurement.DpiPixels(0),
        Right = GUIMeasurement.DpiPixels(0), Bottom = GUIMeasurement.DpiPixels(0)
    };

    // Points the image at the preview of the given sprite frame, or clears it when no sprite is set.
    private void SetPreview(Image image, string sprite, int subimage)
    {
        // A negative subimage asks for frame 0. A missing sprite, or a null path from the
        // callback, clears the image with an empty path.
        string? path = string.IsNullOrEmpty(sprite) ? null : getSpritePreviewPath(sprite, subimage < 0 ? 0 : subimage);
        image.ImagePath = path ?? "";
    }

    /// <summary>
    /// Builds the frame cell. The number label sits at x 2, the minus button at x 22 and the plus
    /// button at x 48, each 24 wide. The label is also returned through numberLabel.
    /// </summary>
    private GUIBase MakeSubimageStepper(CulturedConfig.SpriteEntry entry, Image preview, bool isNative, out Label numberLabel)
    {
        var host = new GUIBase("cultured_subimage_stepper")
        {
            Left = GUIMeasurement.DpiPixels(2),
            Right = GUIMeasurement.DpiPixels(2),
            Top = GUIMeasurement.DpiPixels(35),
            Height = GUIMeasurement.DpiPixels(ComboHeight),
        };
        var label = new Label($"{entry.Subimage}")
        {
            Left = GUIMeasurement.DpiPixels(2), Top = GUIMeasurement.DpiPixels(4),
            Width = GUIMeasurement.DpiPixels(16), Height = GUIMeasurement.DpiPixels(18),
            HAlignment = eFontAlign.Centre, FontBold = true, FontAntiAlias = true
        };
        numberLabel = label;

        void Step(int delta)
        {
            // The frame count is treated as at least 1, so the clamp's upper bound is never
            // negative. For example, subimage 2 of 3 frames plus 1 clamps back to 2 and returns
            // without saving.
            int frameCount = Math.Max(1, getSpriteFrameCount(entry.Sprite));
            int next = Math.Clamp(entry.Subimage + delta, 0, frameCount - 1);
            if (next == entry.Subimage) return;
            entry.Subimage = next;
            label.Caption = $"{next}";
            // A step updates the label and preview in place instead of rebuilding the table. The
            // native row still refreshes the left list's label and thumbnail.
            SetPreview(preview, entry.Sprite, next);
            Persist();
            if (isNative) RenderComposites();
        }

        host.AddChildGadget(label);
        // The stepper buttons exist only for sprites with more than one frame. An empty or
        // single-frame sprite shows just the number.
        if (getSpriteFrameCount(entry.Sprite) > 1)
        {
            var minus = new Button(eButtonFlags.On, "−", 0, 0).PlaceDpi(CompositeDelWidth, 0, 24, ComboHeight);
            ButtonClick minusClick = () => Step(-1);
            minus.OnButtonClick.DoEveryTime(minusClick);
            var plus = new Button(eButtonFlags.On, "+", 0, 0).PlaceDpi(CompositeListTop, 0, 24, ComboHeight);
            ButtonClick plusClick = () => Step(+1);
            plus.OnButtonClick.DoEveryTime(plusClick);
            host.AddChildGadget(minus);
            host.AddChildGadget(plus);
            rowButtons.Add((minus, minusClick));
            rowButtons.Add((plus, plusClick));
        }
        return host;
    }

    // Name-only button that opens the stock sprite browser (SPRITE filter) when the name column cell is clicked
    private Button MakeSpritePickerCell(string current, Action<string> onChosen)
    {
        // The caption shows "(none)" for an empty sprite name.
        var button = new Button(eButtonFlags.On, string.IsNullOrEmpty(current) ? "(none)" : current, 0, 0)
        {
            Left = GUIMeasurement.DpiPixels(2),
            Right = GUIMeasurement.DpiPixels(2),
            Top = GUIMeasurement.DpiPixels(35),
            Height = GUIMeasurement.DpiPixels(ComboHeight),
        };
        void OnClick()
        {
            // The caption is updated before onChosen is called, and onChosen may rebuild the whole
            // table.
            OpenSpritePicker(button, name => { button.Label = string.IsNullOrEmpty(name) ? "(none)" : name; onChosen(name); });
        }
        ButtonClick handler = OnClick;
        button.OnButtonClick.DoEveryTime(handler);
        rowButtons.Add((button, handler));
        return button;
    }

    // Opens the stock sprite browser from the editable table.
    private static void OpenSpritePicker(GUIBase focusParent, Action<string> onPicked)
    {
        // The IDE owner is taken from the active window and is null when there is none or it is
        // not an IProvideIDE.
        IProvideIDE? ide = YoYoStudio.IDE.WindowManager.ActiveWindow?.Owner as IProvideIDE;
        var parsParams = new ResourceListViewParams(ide, [typeof(GMSprite)], Array.Empty<ResourceBase>())
        {
            FocusParent = focusParent,
            AddNone = true
        };
        // AddNone offers a "none" choice. A null result is passed on as an empty name, which
        // clears that row's sprite.
        ResourcesHelper.ShowResourceAssetExplorer(parsParams, res => onPicked.Invoke(res?.name ?? ""));
    }

    /// <summary>
    /// Writes all composites. Storing the new write time in configSeen stops PollIfChanged from
    /// reloading this save. The count covers only composites whose Source for the native language
    /// is non-empty. A failed write keeps the in-memory edits and shows the error.
    /// </summary>
    private void Persist()
    {
        try
        {
            CulturedConfig.WriteCompositeSprites(configPath, nativeLanguage, composites);
            configSeen = Mtime(configPath);
            int written = composites.Count(c => !string.IsNullOrEmpty(c.Source(nativeLanguage)));
            statusLabel.Caption = $"Saved ({written} composite sprites).";
        }
        catch (Exception e)
        {
            statusLabel.Caption = $"Could not save config.json: {e.GetType().Name}: {e.Message}";
        }
    }

    /// <summary>
    /// Shows "code - name" when the code has a display name, otherwise just the code; for example
    /// "fr - French".
    /// </summary>
    private string LangDisplay(string code) =>
        codeNames.TryGetValue(code, out var name) ? $"{code} - {name}" : code;

    // ---- DPI-aware control helpers

    private Label AddTitle(string text, int left, int top)
    {
        // Bold, centred, 400 wide and 18 high; the detail title uses it.
        var label = new Label(text)
        {
            Left = GUIMeasurement.DpiPixels(left),
            Top = GUIMeasurement.DpiPixels(top),
            Width = GUIMeasurement.DpiPixels(400),
            Height = GUIMeasurement.DpiPixels(26 - 8),
            HAlignment = eFontAlign.Centre,
            FontBold = true,
            FontSize = 12,
            FontAntiAlias = true
        };
        AddChildGadget(label);
        return label;
    }

    /// <summary>
    /// Places a button in DPI units and adds it to the panel itself.
    /// </summary>
    private Button AddButton(string caption, int left, int top, int width, int height)
    {
        var button = new Button(eButtonFlags.On, caption, 0, 0).PlaceDpi(left, top, width, height);
        AddChildGadget(button);
        return button;
    }

    /// <summary>
    /// The disposed flag makes the handler removal run once, while base.Destroy runs on every call.
    /// The auto-tag checkbox is torn down first, then all stored click handlers are detached.
    /// </summary>
    public override void Destroy()
    {
        if (!disposed)
        {
            disposed = true;
            TeardownAutoTagCheck();
            addCompositeButton.OnButtonClick.Remove(addCompositeClick);
            foreach (var (button, handler) in compositeButtons) button.OnButtonClick.Remove(handler);
            foreach (var (button, handler) in rowButtons) button.OnButtonClick.Remove(handler);
            compositeButtons.Clear();
            rowButtons.Clear();
        }
        base.Destroy();
    }
}
