using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YoYoStudio.Core.Utils;
using YoYoStudio.Graphics;
using YoYoStudio.GUI;
using YoYoStudio.GUI.Gadgets;
using YoYoStudio.GUI.Styles;
using YoYoStudio.IDE;

namespace Cultured
{
    /// <summary>
    /// Panel with the Import/Export format selector and a reorderable, drag-and-drop list of
    /// pipeline steps (the builtins gather/transfer/compile plus any .bat files in the pipeline
    /// directory). After a drag the order is saved back to config.json's `pipeline` array.
    /// </summary>
    internal sealed class CulturedPipelinePanel : GUIBase
    {
        // DPI-px layout of this panel.
        private const int FormatTitleTop = 12;
        private const int FormatButtonsTop = 36;
        private const int PipelineTitleTop = 96;
        private const int PipelineHostTop = 120;
        private const int PipelineHostHeight = 128;
        private const int PipelineWidth = 414;
        private const int PipelineGripWidth = 22;

        // Format options (lowercase). Index 0 is the default and fallback.
        private static readonly string[] FormatOptions = { "csv", "po" };

        // The three builtin pipeline steps, in their default order.
        private static readonly string[] BuiltinSteps = { "gather", "transfer", "compile" };

        private readonly string configPath;          // path to config.json
        private readonly string pipelineDir;         // pipeline/ next to config.json
        private readonly List<string> pipelineSteps = new List<string>(); // current order, persisted to config.json
        private Action runConvert;                   // run when the format changes
        private bool wasConverting;

        private string format = "csv";

        // Selected import/export serialization format
        private ComboBox formatCombo;
        private InputValueChanged formatComboHandler;
        private bool loadingFormatCombo;  // re-entrancy guard: ignore combo changed events while populating
        private bool inFormatChange;    // re-entrancy guard: ignore combo changed events while we update the combo display
        private Label statusLabel;
        private TableGadget pipelineTable;
        private GadgetMoved pipelineMovedHandler;
        private bool pipelineMovedHooked;

        private DateTime configSeen;
        private bool disposed;

        public CulturedPipelinePanel(string path, Action runConvertCallback)
            : base("cultured_pipeline")
        {
            configPath = path;
            // If the path has no directory part, this falls back to a relative "pipeline"
            // directory.
            pipelineDir = Path.Combine(Path.GetDirectoryName(path) ?? "", "pipeline");
            runConvert = runConvertCallback;
            this.FillParent<CulturedPipelinePanel>(0, 0, 0, 0);

            AddTitle("Import/Export Format", FormatTitleTop);
            AddDivider(78);

            formatCombo = new ComboBox
            {
                StyleName = "combobox_panel"
            }.PlaceDpi<ComboBox>(20, FormatButtonsTop, 160, 26);
            AddChildGadget(formatCombo);
            // Populate the display item for each option before registering the
            // value-changed handler, so populating doesn't fire spurious conversions.
            loadingFormatCombo = true;
            foreach (var option in FormatOptions)
            {
                formatCombo.AddItem(new Label(option.ToUpperInvariant())
                {
                    Height = GUIMeasurement.DpiPixels(22f),
                    AutoEllipsis = true
                });
            }
            loadingFormatCombo = false;
            // Drops events raised while the combo is being filled or while the display is
            // rewritten. Only a real user selection reaches RequestFormatChange.
            formatComboHandler = _ => {
                if (loadingFormatCombo || inFormatChange)
                    return;

                inFormatChange = true;
                try
                {
                    int idx = formatCombo.GetSelectedItemIndex();
                    // A negative index, meaning no selection, or one past the options is ignored
                    // rather than indexed.
                    if (idx >= 0 && idx < FormatOptions.Length)
                        RequestFormatChange(FormatOptions[idx]);
                }
                finally
                {
                    inFormatChange = false;
                }
            };
            formatCombo.OnValueChanged.DoEveryTime(formatComboHandler);

            AddTitle("Pipeline Order", PipelineTitleTop);

            var pipelineHost = new GUIBase("cultured_pipeline_host");
            pipelineHost.Left = GUIMeasurement.DpiPixels(20f);
            pipelineHost.Top = GUIMeasurement.DpiPixels(PipelineHostTop);
            pipelineHost.Width = GUIMeasurement.DpiPixels(PipelineWidth);
            // Anchoring the bottom 34 px up leaves room for the status label below the list.
            pipelineHost.Bottom = GUIMeasurement.DpiPixels(34f);
            AddChildGadget(pipelineHost);

            pipelineTable = new TableGadget().FillParent<TableGadget>(0, 0, 0, 0);
            pipelineHost.AddChildGadget(pipelineTable);

            // Drag-to-reorder rows.
            if (pipelineTable.ListBox != null)
            {
                pipelineTable.ListBox.AllowReorder = true;
                pipelineMovedHandler = OnPipelineMoved;
                pipelineTable.ListBox.OnGadgetMoved.DoEveryTime(pipelineMovedHandler);
                // Recorded so Destroy removes the handler only if it was actually added.
                pipelineMovedHooked = true;
            }

            statusLabel = new Label("")
            {
                Left = GUIMeasurement.DpiPixels(20f),
                Right = GUIMeasurement.DpiPixels(20f),
                Bottom = GUIMeasurement.DpiPixels(8f),
                Height = GUIMeasurement.DpiPixels(18f),
                AutoEllipsis = true
            };
            AddChildGadget(statusLabel);

            Load();
        }

        /// <summary>
        /// A missing file gives DateTime.MinValue, so a file that appears or disappears also counts
        /// as a change.
        /// </summary>
        private static DateTime Mtime(string path)
        {
            if (!File.Exists(path))
                return DateTime.MinValue;
            // UTC, so comparisons don't depend on the local time zone.
            return File.GetLastWriteTimeUtc(path);
        }

        public void PollIfChanged()
        {
            // Only the write time is compared. A rewrite that keeps the same timestamp is not
            // noticed.
            if (Mtime(configPath) != configSeen)
                Load();
        }

        private void Load()
        {
            // Recorded before the existence check, so a missing file is stored as
            // DateTime.MinValue and PollIfChanged does not reload on every poll until the file
            // appears.
            configSeen = Mtime(configPath);
            if (!File.Exists(configPath))
            {
                statusLabel.Caption = "config.json not found at " + configPath;
                return;
            }

            // Any read or parse failure is shown in the status line. The previous format and
            // pipeline list are kept.
            try
            {
                CulturedConfig cfg = CulturedConfig.Read(configPath);
                // Any value other than "po", including null or a different case, falls back to
                // csv.
                SetFormat(cfg.Format == "po" ? "po" : "csv");
                // Cleared before LoadPipeline, whose merge write-back may report a save error.
                statusLabel.Caption = "";
                LoadPipeline(cfg.Pipeline);
            }
            catch (Exception e)
            {
                statusLabel.Caption = "Could not read config.json: " + e.GetType().Name + ": " + e.Message;
            }

            DirtyLayoutTree();
        }

        private void SetFormat(string value)
        {
            format = value;
            UpdateFormatDisplay();
        }

        /// <summary>
        /// Writes the combo display without firing a re-entrant change event, so
        /// polls (and restores after Cancel) never trigger a conversion.
        /// </summary>
        private void UpdateFormatDisplay()
        {
            // Restores the previous value instead of clearing it. When this runs inside the change
            // handler, the handler's guard stays set until its own finally block.
            bool prevInChange = inFormatChange;
            inFormatChange = true;
            try
            {
                // Use a fresh (unbound) label so SetDisplayGadget doesn't reparent a row cell.
                formatCombo.SetDisplayGadget(new Label(format.ToUpperInvariant()) { AutoEllipsis = true });
            }
            finally
            {
                inFormatChange = prevInChange;
            }
        }

        private void RequestFormatChange(string target)
        {
            // No-op when re-selecting the current format.
            if (target == format)
            {
                UpdateFormatDisplay();
                return;
            }

            var confirm = new CulturedConfirmWindow(
                "Convert format",
                "Warning: this will convert all files in the import and export directories to " +
                    target.ToUpperInvariant() + ". Are you sure you want to proceed?",
                () => DoConvert(target),
                () => UpdateFormatDisplay());

            YoYoStudio.IDE.WindowManager.AddWindow(confirm, false, true, YoYoStudio.GUI.WindowManager.CurrentDesktopID);
            YoYoStudio.IDE.WindowManager.SetFocus(confirm, true);
        }

        private void DoConvert(string target)
        {
            try
            {
                CulturedConfig.WriteFormat(configPath, target);
                // Same reason as in PersistPipeline: our own write must not be taken for an
                // external change on the next poll.
                configSeen = Mtime(configPath);
            }
            catch (Exception e)
            {
                statusLabel.Caption = "Could not update format in config.json: "
                    + e.GetType().Name + ": " + e.Message;
                // Returns before SetFormat, so the stored format and the convert callback stay
                // untouched when the config write fails, and the combo shows the stored format again.
                UpdateFormatDisplay();
                return;
            }

            SetFormat(target);
            wasConverting = true;
            // Stays disabled until SetRunning(false) is called after the run ends.
            formatCombo.RequestDisabled = true;
            statusLabel.Caption = "Converting import/export files to " + target.ToUpperInvariant() + "…";
            runConvert();
        }

        /// <summary>
        /// Disables the Format control while a run is in progress, and reports the
        /// outcome once a conversion started here finishes.
        /// </summary>
        public void SetRunning(bool running)
        {
            formatCombo.RequestDisabled = running;

            // wasConverting is set only by DoConvert, so the completion message appears once per
            // conversion started here, not for other runs.
            if (!running && wasConverting)
            {
                wasConverting = false;
                statusLabel.Caption = "Conversion to " + format.ToUpperInvariant() + " complete.";
            }
        }

        #region Pipeline Order (drag-and-drop)

        /// <summary>
        /// Loads the pipeline order from the saved order plus any step .bat files found in the
        /// pipeline directory (missing steps appended, builtins first). If that yields a different
        /// order than what was saved, persist it back so the file always has all the steps.
        /// </summary>
        private void LoadPipeline(IReadOnlyList<string> savedOrder)
        {
            var discoveredSet = new List<string>(BuiltinSteps);
            if (Directory.Exists(pipelineDir))
            {
                foreach (var name in Directory.GetFiles(pipelineDir, "*.bat")
                    .Select(Path.GetFileNameWithoutExtension)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Select(n => n!)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                {
                    // A .bat named like a builtin, such as "Compile.bat", does not add a second
                    // entry, so each step appears once.
                    if (!discoveredSet.Contains(name, StringComparer.OrdinalIgnoreCase))
                        discoveredSet.Add(name);
                }
            }

            var merged = new List<string>();
            foreach (var saved in savedOrder)
            {
                // Keeps a saved step only if it is a builtin or has a .bat on disk, and only its
                // first occurrence, ignoring case. Saved ["Gather","gather","old"] with no
                // "old.bat" yields ["Gather"], keeping the saved spelling.
                if (discoveredSet.Contains(saved, StringComparer.OrdinalIgnoreCase) && !merged.Contains(saved, StringComparer.OrdinalIgnoreCase))
                    merged.Add(saved);
            }
            // Steps that are not in the saved order follow the saved ones in discovery order: the
            // builtins first, then the .bat names sorted case-insensitively.
            foreach (var name in discoveredSet)
            {
                if (!merged.Contains(name, StringComparer.OrdinalIgnoreCase))
                    merged.Add(name);
            }

            pipelineSteps.Clear();
            pipelineSteps.AddRange(merged);
            // Rewrites config.json only when the merged order differs from the saved one, ignoring
            // case, so an unchanged config is never touched. Example: saved ["compile","gather"]
            // with nothing on disk merges to compile, gather, transfer and is written back.
            if (!merged.SequenceEqual(savedOrder, StringComparer.OrdinalIgnoreCase)) PersistPipeline();
            RenderPipeline();
        }

        private void RenderPipeline()
        {
            pipelineTable.ClearContents(true);
            pipelineTable.SetHeadings(new GUIBase[] { new Label("") { AutoEllipsis = true }, new Label("") { AutoEllipsis = true } });
            // The 22 px first column matches PipelineGripWidth and holds the grip glyph. The name
            // column takes the rest of the width.
            var dragGrid = new[] { GridLayout.DpiPixels(22f), GridLayout.RemainderProportion(1f) };
            pipelineTable.Header.GridColumnLayout = dragGrid;
            // A zero-height header row hides the empty headings, while the column layout is still
            // set.
            pipelineTable.Header.GridRowLayout = new[] { GridLayout.DpiPixels(0f) };

            // With no steps the table keeps only its header. Layout is still dirtied so the
            // cleared rows disappear.
            if (pipelineSteps.Count == 0)
            {
                DirtyLayoutTree();
                return;
            }

            foreach (string step in pipelineSteps)
            {
                // The grip does not take mouse events, so presses pass through to the row and
                // reorder dragging can start.
                var handle = new Label("≡") { HAlignment = eFontAlign.Centre | eFontAlign.Middle, HandleMouseEvents = false, AutoEllipsis = false };
                var nameLabel = new Label(step) { AutoEllipsis = true };
                var row = pipelineTable.AddRow(new GUIBase[] { handle, nameLabel }, dragGrid, true);
                // The step name stored on the row is the only link from the displayed order back
                // to the step names.
                row.Tag = step; // used to re-read the row order after a drag
            }
            DirtyLayoutTree();
        }

        private void OnPipelineMoved(int oldIndex, int newIndex)
        {
            // Rebuilds the order from the row tags set in RenderPipeline. Rows without a tag are
            // skipped, which would shorten the list.
            var current = pipelineTable.GetRows().Select(r => r.Tag as string).Where(s => !string.IsNullOrEmpty(s)).Select(s => s!).ToList();
            // Ignore incomplete row sets and no-op moves.
            if (current.Count != pipelineSteps.Count)
                return;
            // A drop back into the same place changes nothing, so config.json is not rewritten.
            if (current.SequenceEqual(pipelineSteps, StringComparer.OrdinalIgnoreCase))
                return;
            pipelineSteps.Clear();
            pipelineSteps.AddRange(current);
            PersistPipeline();
        }

        /// <summary>
        /// Persists the current pipeline step order into config.json's `pipeline` array.
        /// </summary>
        private void PersistPipeline()
        {
            try
            {
                CulturedConfig.WritePipeline(configPath, pipelineSteps);
                // Without this, the next PollIfChanged would see our own write as a change and
                // reload and re-render the list.
                configSeen = Mtime(configPath); // don't bounce our own write back as an external change
                statusLabel.Caption = $"Saved pipeline order ({pipelineSteps.Count} steps).";
            }
            catch (Exception e)
            {
                statusLabel.Caption = "Could not save pipeline order: " + e.GetType().Name + ": " + e.Message;
            }
        }

        #endregion

        private void AddTitle(string text, int top)
        {
            var label = new Label(text)
            {
                Left = GUIMeasurement.DpiPixels(20f),
                Top = GUIMeasurement.DpiPixels(top),
                Width = GUIMeasurement.DpiPixels(400f),
                Height = GUIMeasurement.DpiPixels(18f),
                HAlignment = eFontAlign.Left | eFontAlign.Middle,
                FontBold = true,
                FontSize = 12f,
                FontAntiAlias = true
            };
            AddChildGadget(label);
        }

        private void AddDivider(int top)
        {
            var divider = new Label(" ")
            {
                Left = GUIMeasurement.DpiPixels(20f),
                Right = GUIMeasurement.DpiPixels(20f),
                Top = GUIMeasurement.DpiPixels(top),
                Height = GUIMeasurement.DpiPixels(1f),
                BGColour = new Colour(80, 80, 80, 255),
                AutoSize = false,
                HandleMouseEvents = false
            };
            AddChildGadget(divider);
        }

        public override void Destroy()
        {
            if (!disposed)
            {
                disposed = true;
                // Unhooks both handlers once, even if Destroy runs twice, so the combo and list
                // box stop calling into this panel after it is torn down.
                formatCombo.OnValueChanged.Remove(formatComboHandler);
                if (pipelineMovedHooked && pipelineMovedHandler != null
                    && pipelineTable.ListBox != null)
                {
                    pipelineTable.ListBox.OnGadgetMoved.Remove(pipelineMovedHandler);
                }
            }

            base.Destroy();
        }
    }
}
