using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using YoYoStudio.GUI;
using YoYoStudio.GUI.Gadgets;
using YoYoStudio.GUI.Styles;
using YoYoStudio.Graphics;
using YoYoStudio.IDE;

namespace Cultured;

/// Editor panel for the extension's string tables: one CSV file per table in a directory.
/// A file combo at top-left, Add Row / New Table / Delete Table buttons, a header-aware grid
/// of cells with a drag grip and a delete button per row, and an info line at the bottom.
/// Edits are written back to the CSV when a cell loses focus, and after every row add, move
/// or delete.
///
/// PollIfChanged never touches the panel while there are unsaved cell edits. Once the buffer
/// is clean it re-lists the directory (rebuilding the combo when the file list changed) and
/// re-reads the open file when its mtime changed on disk.
internal sealed class CulturedStringTablesPanel : GUIBase
{
    private readonly string dir;
    private readonly ComboBox fileCombo;
    private readonly InputValueChanged comboChanged;
    private readonly Button addRowButton;
    private readonly ButtonClick addRowClick;
    private readonly Button newTableButton;
    private readonly ButtonClick newTableClick;
    private readonly Button deleteTableButton;
    private readonly ButtonClick deleteTableClick;
    private readonly Label infoLabel;
    private readonly TableGadget table;

    private readonly List<string> files = new List<string>();
    private string currentCsv;
    private DateTime csvSeen;  // mtime of currentCsv when we last read it
    private bool loadingCombo;
    private GadgetMoved movedHandler;
    private bool movedHooked;
    private bool disposed;

    // Current CSV contents: header + rows.
    // Row widths are normalised to header.Length.
    private string[] header = Array.Empty<string>();
    private readonly List<string[]> rows = new List<string[]>();
    // One TextBox[] per rendered row, parallel to rows; RowMoved and delete work off this.
    // Column 0 of each rendered row is the grip label and the last column the delete button,
    // so cell c sits in column c + 1. Only cell TextBoxes are given a 2px padding.
    private readonly List<TextBox[]> rowBoxes = new List<TextBox[]>();
    // Per-row handlers, kept so RenderRows/Destroy can remove them again.
    private readonly List<(Button b, ButtonClick h)> rowButtons = new List<(Button, ButtonClick)>();
    private readonly List<(TextBox t, FocusCallback h)> cellFocusHandlers =
        new List<(TextBox, FocusCallback)>();
    // What's actually on disk (or freshly created on disk), for dirty detection.
    // Snapshot after every load and save.
    private List<string[]> loadedRows = new List<string[]>();

    // Row-action strip: left col = grip, right col = delete, middle cols = data cells.
    private const int FileTop = 10;
    private const int FileHeight = 24;
    private const int ContentTop = 44;
    private const int GripColWidth = 22;
    private const int DeleteColWidth = 26;

    public CulturedStringTablesPanel(string stringTablesDir) : base("cultured_stringtables")
    {
        dir = stringTablesDir;
        this.FillParent();

        fileCombo = new ComboBox
        {
            StyleName = "combobox_panel",
            Left = GUIMeasurement.DpiPixels(12),
            Top = GUIMeasurement.DpiPixels(FileTop),
            Width = GUIMeasurement.DpiPixels(240),
            Height = GUIMeasurement.DpiPixels(FileHeight),
        };
        AddChildGadget(fileCombo, -1);
        comboChanged = (_) => OnComboChanged();
        fileCombo.OnValueChanged.DoEveryTime(comboChanged);

        addRowButton = AddToolButton("Add Row", left: 264, width: 90, out addRowClick, () => AddRow());
        newTableButton = AddToolButton("New Table", left: 362, width: 96, out newTableClick, () => PromptNewTable());
        deleteTableButton = AddToolButton("Delete Table", left: 464, width: 104, out deleteTableClick, () => ConfirmDeleteTable());

        infoLabel = new Label("")
        {
            Left = GUIMeasurement.DpiPixels(12),
            Right = GUIMeasurement.DpiPixels(12),
            Bottom = GUIMeasurement.DpiPixels(6),
            Height = GUIMeasurement.DpiPixels(18),
            AutoEllipsis = true,
        };
        AddChildGadget(infoLabel, -1);

        var content = new GUIBase("cultured_stringtables_content").FillParent(12, ContentTop, 12, 30);
        AddChildGadget(content, -1);

        table = new TableGadget().FillParent();
        content.AddChildGadget(table, -1);
        if (table.ListBox != null)
        {
            table.ListBox.AllowReorder = true;
            movedHandler = OnRowMoved;
            table.ListBox.OnGadgetMoved.DoEveryTime(movedHandler);
            movedHooked = true;
        }

        Load();
    }

    /// Toolbar-row button factory shared by Add Row / New Table / Delete Table. Each Button's
    /// ButtonClick delegate is handed back so Destroy can remove it individually.
    private Button AddToolButton(string label, int left, int width, out ButtonClick click, Action action)
    {
        var b = new Button(eButtonFlags.None, label).PlaceDpi(left, 11, width, GripColWidth);
        AddChildGadget(b, -1);
        click = () => action();
        b.OnButtonClick.DoEveryTime(click);
        return b;
    }

    // ---------- file combo / loading ----------

    private void Load()
    {
        // loadingCombo makes OnComboChanged ignore the value changes that rebuilding the items may
        // fire.
        loadingCombo = true;
        fileCombo.RemoveAllItems(true);
        files.Clear();
        if (Directory.Exists(dir))
        {
            foreach (var f in Directory.GetFiles(dir, "*.csv").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                files.Add(f);
                fileCombo.AddItem(new Label(Path.GetFileNameWithoutExtension(f)) { Height = GUIMeasurement.DpiPixels(22), AutoEllipsis = true });
            }
        }
        loadingCombo = false;

        if (files.Count == 0)
        {
            currentCsv = null;
            SetComboDisplay("(no files)");
            ClearModel();
            RenderRows();
            infoLabel.Caption = "No CSV files in " + dir;
            return;
        }

        // The open file is kept across rebuilds when it still exists, compared without case as the
        // sorted listing is; otherwise the first file alphabetically is opened.
        string target = (currentCsv != null && files.Contains(currentCsv, StringComparer.OrdinalIgnoreCase))
            ? currentCsv
            : files[0];

        currentCsv = target;
        SetComboDisplay(Path.GetFileNameWithoutExtension(target));
        LoadCsv(target);
    }

    private bool inComboChange;

    private void OnComboChanged()
    {
        if (loadingCombo || inComboChange) return;

        // Guards against re-entry, since SetComboDisplay and LoadCsv change the combo while its
        // change handler is still running.
        inComboChange = true;
        try
        {
            int idx = fileCombo.GetSelectedItemIndex();
            // A negative index, or one past files, is ignored and leaves the current table loaded.
            if (idx < 0 || idx >= files.Count) return;

            currentCsv = files[idx];
            SetComboDisplay(Path.GetFileNameWithoutExtension(files[idx]));
            LoadCsv(files[idx]);
        }
        finally
        {
            inComboChange = false;
        }
    }

    /// Replaces the combo's display gadget with a label showing the given text.
    private void SetComboDisplay(string text)
    {
        fileCombo.SetDisplayGadget(new Label(text) { AutoEllipsis = true });
    }

    private void LoadCsv(string csv)
    {
        // The mtime is taken before reading, so a write that lands during the read leaves it older
        // than the file and the next poll reads again.
        csvSeen = Mtime(csv);
        try
        {
            var (hdr, data) = Csv.Load(csv);
            header = hdr;
            rows.Clear();
            // Short rows are padded with empty strings and long rows truncated, so every row is
            // exactly header.Length wide.
            rows.AddRange(data.Select(r => Normalize(r, header.Length)));
            infoLabel.Caption = header.Length == 0
                ? Path.GetFileName(csv) + " is empty."
                : Path.GetFileName(csv) + " - " + rows.Count + " rows";
        }
        catch (Exception ex)
        {
            ClearModel();
            infoLabel.Caption = "Could not read " + Path.GetFileName(csv) + ": " + ex.GetType().Name + ": " + ex.Message;
        }
        // The snapshot is taken on failure as well, which leaves an empty model that is not dirty
        // and so can still be reloaded by polling.
        Snapshot();
        RenderRows();
    }

    private static DateTime Mtime(string path)
        => File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;

    private void Snapshot()
        => loadedRows = rows.Select(r => (string[])r.Clone()).ToList();

    /// True when any visible cell text differs from the last on-disk/freshly-created copy. Drives
    /// PollIfChanged's "don't touch the buffer" rule and AutoSave's "don't bother writing" rule.
    private bool IsDirty()
    {
        // A row count mismatch alone counts as dirty, so an added or deleted row that failed to
        // save still blocks reloads.
        if (rowBoxes.Count != loadedRows.Count) return true;
        for (int r = 0; r < rowBoxes.Count; r++)
        {
            var boxes = rowBoxes[r];
            var orig = loadedRows[r];
            for (int c = 0; c < boxes.Length; c++)
            {
                // Cells are compared against the snapshot, not against rows, because rows only
                // catches up with the boxes in SyncFromBoxes.
                string cur = boxes[c].Text ?? string.Empty;
                // A snapshot row shorter than the grid reads as empty text, so a blank cell in a
                // short row is not reported as an edit.
                string snap = c < orig.Length ? orig[c] : string.Empty;
                if (cur != snap) return true;
            }
        }
        return false;
    }

    /// Re-lists the directory and re-reads the open file when either changed, unless there
    /// are unsaved cell edits.
    public void PollIfChanged()
    {
        // Unsaved cell edits pin both Load() and LoadCsv() until they are saved.
        if (IsDirty()) return;

        // Rebuild the combo when the set of CSV files changed.
        var diskFiles = Directory.Exists(dir)
            ? Directory.GetFiles(dir, "*.csv").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string>();
        // The comparison ignores case, so a rename that only changes letter case does not rebuild
        // the combo.
        if (!diskFiles.SequenceEqual(files, StringComparer.OrdinalIgnoreCase))
        {
            Load();
            return;
        }

        // Same file list, currentCsv changed on disk -> reload only the open table.
        if (currentCsv != null && Mtime(currentCsv) != csvSeen)
            LoadCsv(currentCsv);
    }

    // ---------- render ----------

    private void RenderRows()
    {
        // Handlers are removed before the gadgets are cleared so that the discarded TextBoxes and
        // buttons stop calling back into this panel.
        foreach (var (b, h) in rowButtons) b.OnButtonClick.Remove(h);
        foreach (var (t, h) in cellFocusHandlers) t.OnFocus.Remove(h);
        rowButtons.Clear();
        cellFocusHandlers.Clear();

        rowBoxes.Clear();

        table.ClearContents(true);

        // With no header there are no columns, so the grid is left empty and no rows are rendered.
        if (header.Length == 0)
        {
            DirtyLayoutTree();
            return;
        }

        // gutter col + one col per CSV column + delete col
        var headings = new GUIBase[header.Length + 2];
        // Columns: 0 is the grip, 1..N hold the CSV columns, and N+1 is the delete button; for a
        // two-column header that is four headings.
        headings[0] = Heading("");
        for (int c = 0; c < header.Length; c++) headings[c + 1] = Heading(header[c]);
        headings[headings.Length - 1] = Heading("");
        table.SetHeadings(headings);

        var cols = ColumnLayouts();
        table.Header.GridColumnLayout = cols;

        foreach (var row in rows)
        {
            var cells = new GUIBase[header.Length + 2];
            var boxes = new TextBox[header.Length];

            for (int c = 0; c < header.Length; c++)
            {
                // row[c] is always in range because every row in rows is normalised to
                // header.Length.
                var tb = new TextBox { Text = row[c] };
                ((GUIStyle)tb).Left = GUIMeasurement.DpiPixels(2);
                ((GUIStyle)tb).Right = GUIMeasurement.DpiPixels(2);
                ((GUIStyle)tb).Top = GUIMeasurement.DpiPixels(2);
                ((GUIStyle)tb).Bottom = GUIMeasurement.DpiPixels(2);
                tb.EnableDefaultContextMenu = true;

                FocusCallback fh = (gained) =>
                {
                    // On focus-leave, write back if the visible cells diverge from the
                    // last saved copy.
                    if (!gained) AutoSave();
                };
                tb.OnFocus.DoEveryTime(fh);
                cellFocusHandlers.Add((tb, fh));

                boxes[c] = tb;
                cells[c + 1] = tb;
            }

            cells[0] = GripHandle();
            cells[cells.Length - 1] = DeleteButton(boxes);

            rowBoxes.Add(boxes);

            table.AddRow(cells, cols, true).Tag = boxes;
        }

        DirtyLayoutTree();
    }

    /// [grip | N data columns share remainder | delete]. Grip and delete are fixed DpiPixels.
    private GridLayout[] ColumnLayouts()
    {
        var cols = new GridLayout[header.Length + 2];
        cols[0] = GridLayout.DpiPixels(GripColWidth);
        // Every data column gets an equal share of the width left after the fixed grip and delete
        // columns.
        for (int c = 0; c < header.Length; c++) cols[c + 1] = GridLayout.RemainderProportion(1);
        cols[cols.Length - 1] = GridLayout.DpiPixels(DeleteColWidth);
        return cols;
    }

    private static Label GripHandle() => new Label("≡")
    {
        HAlignment = eFontAlign.o_hfull_centleft,
        HandleMouseEvents = false,
        AutoEllipsis = false,
    };

    private Button DeleteButton(TextBox[] boxes)
    {
        var b = new Button(eButtonFlags.None, "✕", GripColWidth, 20);
        ((GUIStyle)b).Width = GUIMeasurement.DpiPixels(DeleteColWidth - 4);
        ((GUIStyle)b).Height = GUIMeasurement.DpiPixels(20);
        ButtonClick h = () => DeleteRow(boxes);
        b.OnButtonClick.DoEveryTime(h);
        rowButtons.Add((b, h));
        return b;
    }

    private void OnRowMoved(int oldIndex, int newIndex)
    {
        // Refetch the rows in their new order to keep rowBoxes/rows aligned with the
        // gadget tree; rows without a cell array in their Tag are skipped.
        var reordered = table.GetRows()
            .Cast<GUIBase>()
            .Select(r => r.Tag as TextBox[])
            .Where(b => b != null)
            .Cast<TextBox[]>()
            .ToList();

        // If any rendered row lacks its cell array, the new order cannot be mapped back onto rows,
        // so the move is left unsaved and the grid stays as shown.
        if (reordered.Count != rowBoxes.Count)
        {
            return;
        }

        rowBoxes.Clear();
        rowBoxes.AddRange(reordered);
        rows.Clear();
        // rows is rebuilt from the box text in the new order, which takes in unsaved edits along
        // with the move before Save writes them.
        rows.AddRange(reordered.Select(bx => bx.Select(b => b.Text ?? string.Empty).ToArray()));
        Save();
    }

    private static Label Heading(string text) => new Label(text) { FontBold = true, AutoEllipsis = true };

    // ---------- read/write back ----------

    private void SyncFromBoxes()
    {
        // Both bounds are checked because rowBoxes and rows can differ in length between AddRow or
        // DeleteRow and the RenderRows that follows.
        for (int r = 0; r < rowBoxes.Count && r < rows.Count; r++)
            for (int c = 0; c < rowBoxes[r].Length && c < rows[r].Length; c++)
                rows[r][c] = rowBoxes[r][c].Text ?? string.Empty;
    }

    /// Persist the current cell grid to disk when the live typed buffer differs from the
    /// last saved copy.
    private void AutoSave()
    {
        // Without an open file or a header there is nothing to write, and this returns quietly
        // rather than showing "Nothing to save." as Save would.
        if (currentCsv == null || header.Length == 0) return;
        if (!IsDirty()) return;
        Save();
    }

    // ---------- rows ----------

    private void AddRow()
    {
        // A new row needs a width to normalise to, which only a loaded header provides.
        if (header.Length == 0) { infoLabel.Caption = "Open a CSV first."; return; }
        // Typed text must reach rows before RenderRows, since the rebuild makes new TextBoxes from
        // rows and drops the old ones.
        SyncFromBoxes();
        rows.Add(Normalize(Array.Empty<string>(), header.Length));
        RenderRows();
        Save();
    }

    private void DeleteRow(TextBox[] boxes)
    {
        // Take over unsaved cell edits before the grid is rebuilt.
        SyncFromBoxes();
        // The row is found by the identity of its TextBox array, so the index stays right after
        // the grid has been reordered by dragging.
        int i = rowBoxes.IndexOf(boxes);
        if (i >= 0 && i < rows.Count)
        {
            rows.RemoveAt(i);
            RenderRows();
            Save();
        }
    }

    // ---------- new / delete table ----------

    /// 'New Table' tools-row button. Asks for a name, then hands it to CreateTable.
    private void PromptNewTable()
    {
        var prompt = new CulturedTextPromptWindow(
            "New String Table",
            "Table name:",
            name => CreateTable(name));
        YoYoStudio.IDE.WindowManager.AddWindow(prompt, false, true, YoYoStudio.GUI.WindowManager.CurrentDesktopID);
        YoYoStudio.IDE.WindowManager.SetFocus(prompt, true);
    }

    private void CreateTable(string rawName)
    {
        string name = SanitizeTableName(rawName);
        if (name.Length == 0)
        {
            infoLabel.Caption = "'" + rawName.Trim() + "' is not a valid file name.";
            return;
        }

        string path = Path.Combine(dir, name + ".csv");
        // An existing file is never overwritten; it is opened instead.
        if (File.Exists(path))
        {
            // Jump to the existing file so the name the user typed does something useful.
            currentCsv = path;
            Load();
            infoLabel.Caption = name + ".csv already exists.";
            return;
        }

        try
        {
            Directory.CreateDirectory(dir);
            // The new table holds only the default header and no rows.
            Csv.Save(path, NewTableHeader, Array.Empty<string[]>());
            currentCsv = path;
            Load();
            infoLabel.Caption = "Created " + name + ".csv.";
        }
        catch (Exception ex)
        {
            infoLabel.Caption = "Could not create " + name + ".csv: " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    private void ConfirmDeleteTable()
    {
        if (currentCsv == null) { infoLabel.Caption = "No table selected to delete."; return; }

        string nameNoExt = Path.GetFileName(currentCsv);
        // The path is captured now so the confirm callback deletes the file that was open when
        // asked, even if the selection changes meanwhile.
        string target = currentCsv;

        var confirm = new CulturedConfirmWindow(
            "Delete String Table",
            "Delete " + nameNoExt + "? This removes the file from disk. This cannot be undone.",
            () => DeleteTable(target),
            null);
        YoYoStudio.IDE.WindowManager.AddWindow(confirm, false, true, YoYoStudio.GUI.WindowManager.CurrentDesktopID);
        YoYoStudio.IDE.WindowManager.SetFocus(confirm, true);
    }

    private void DeleteTable(string path)
    {
        string name = Path.GetFileName(path);
        try
        {
            if (File.Exists(path)) File.Delete(path);
            // currentCsv is cleared only when it is still the deleted file, so Load falls back to
            // the first remaining file.
            if (string.Equals(currentCsv, path, StringComparison.OrdinalIgnoreCase))
                currentCsv = null;
            Load();
            infoLabel.Caption = "Deleted " + name + ".";
        }
        catch (Exception ex)
        {
            infoLabel.Caption = "Could not delete " + name + ": " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// Returns the sanitised file name (no .csv, no directory), or empty string on bad input.
    /// Strips leading/trailing whitespace and a trailing .csv; rejects path separators, invalid
    /// path chars, and empty/whitespace-only input.
    private static string SanitizeTableName(string raw)
    {
        string name = raw.Trim();
        if (name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            name = name.Substring(0, name.Length - 4).Trim();
        if (name.Length == 0) return "";
        // Rejecting invalid file-name characters also rejects directory separators, which keeps
        // the table inside dir.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return "";
        return name;
    }

    // ---------- save ----------

    private void Save()
    {
        if (currentCsv == null || header.Length == 0) { infoLabel.Caption = "Nothing to save."; return; }
        SyncFromBoxes();
        try
        {
            Csv.Save(currentCsv, header, rows);
            // Snapshot runs only after a successful write, so a failed save keeps the buffer dirty
            // and polling leaves it alone.
            Snapshot();
            // The mtime is refreshed after our own write so that the next PollIfChanged does not
            // reload the file just saved.
            csvSeen = Mtime(currentCsv);
            infoLabel.Caption = "Saved " + Path.GetFileName(currentCsv) + " - " + rows.Count + " rows.";
        }
        catch (Exception ex)
        {
            infoLabel.Caption = "Could not save " + Path.GetFileName(currentCsv) + ": " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    private void ClearModel()
    {
        header = Array.Empty<string>();
        rows.Clear();
        loadedRows = new List<string[]>();
    }

    private static string[] Normalize(string[] row, int width)
    {
        var r = new string[width];
        for (int i = 0; i < width; i++) r[i] = i < row.Length ? row[i] : string.Empty;
        return r;
    }

    /// Header written into newly created tables.
    private static readonly string[] NewTableHeader = { "Key", "NativeText" };

    public override void Destroy()
    {
        // Guards against Destroy running twice removing handlers a second time; base.Destroy is
        // still called each time.
        if (!disposed)
        {
            disposed = true;
            addRowButton.OnButtonClick.Remove(addRowClick);
            newTableButton.OnButtonClick.Remove(newTableClick);
            deleteTableButton.OnButtonClick.Remove(deleteTableClick);
            fileCombo.OnValueChanged.Remove(comboChanged);
            if (movedHooked && movedHandler != null && table.ListBox != null)
                table.ListBox.OnGadgetMoved.Remove(movedHandler);
            foreach (var (b, h) in rowButtons) b.OnButtonClick.Remove(h);
            foreach (var (t, h) in cellFocusHandlers) t.OnFocus.Remove(h);
            rowButtons.Clear();
            cellFocusHandlers.Clear();
        }
        base.Destroy();
    }
}
