// The stand-in's mouse and keyboard, and its screen: the input side raises the gadgets' events as
// a user's clicks, picks and typing would, and Screen.Dump writes what a window shows as text.
using System.Text;
using YoYoStudio.GUI.Gadgets;

namespace YoYoStudio.GUI
{
    public static class Input
    {
        /// <summary>A click; a disabled or destroyed button takes none, a Toggle button flips Pressed.</summary>
        public static void Click(Button button)
        {
            if (button.RequestDisabled || button.Destroyed) return;
            if (button.ButtonFlags.HasFlag(eButtonFlags.Toggle)) button.Pressed = !button.Pressed;
            foreach (ButtonClick handler in button.OnButtonClick.Handlers) handler();
        }

        /// <summary>Picks the combo's item at that index.</summary>
        public static void Choose(ComboBox combo, int index)
        {
            if (combo.RequestDisabled || index < 0 || index >= combo.Items.Count) return;
            combo.SelectedIndex = index;
            string text = (combo.Items[index] as Label)?.Caption ?? "";
            foreach (InputValueChanged handler in combo.OnValueChanged.Handlers) handler(text);
        }

        public static void Toggle(CheckBox check)
        {
            check.Checked = !check.Checked;
            foreach (InputValueChanged handler in check.OnValueChanged.Handlers) handler(check.Checked.ToString());
        }

        /// <summary>Focuses the box, replaces its text, then leaves it.</summary>
        public static void Type(TextBox box, string text)
        {
            foreach (FocusCallback handler in box.OnFocus.Handlers) handler(true);
            box.Text = text;
            foreach (FocusCallback handler in box.OnFocus.Handlers) handler(false);
        }

        /// <summary>Drags a table row to another index of a reorderable table.</summary>
        public static void Drag(TableGadget table, int from, int to)
        {
            if (!table.ListBox.AllowReorder) return;
            GUIBase row = table.ListBox.Children[from];
            table.ListBox.RemoveGadget(row);
            table.ListBox.AddChildGadget(row, to);
            foreach (GadgetMoved handler in table.ListBox.OnGadgetMoved.Handlers) handler(from, to);
        }
    }

    public static class Screen
    {
        /// <summary>One line a visible gadget, indented by depth; a tab control shows its tab strip
        /// and the active tab only, a table one line for its headings and one per row.</summary>
        public static string Dump(GUIBase root)
        {
            var text = new StringBuilder();
            Write(root, 0, text);
            return text.ToString();
        }

        private static void Write(GUIBase gadget, int depth, StringBuilder text)
        {
            string? line = Describe(gadget);
            if (line is not null) text.Append(' ', depth * 2).AppendLine(line);
            if (line is not null) depth++;
            switch (gadget)
            {
                case TabControl tabs:
                    text.Append(' ', depth * 2).AppendLine("Tabs: " + string.Join(" | ", tabs.Tabs.Select(t => t == tabs.ActiveTab ? "[" + t.Label + "]" : t.Label)));
                    if (tabs.ActiveTab is not null) Write(tabs.ActiveTab, depth, text);
                    return;
                case TableGadget table:
                    text.Append(' ', depth * 2).AppendLine("Table: " + Cells(table.Header));
                    foreach (GUIBase row in table.GetRows()) text.Append(' ', depth * 2).AppendLine("  Row: " + Cells(row));
                    return;
            }
            if (gadget is not ComboBox) foreach (GUIBase child in gadget.Children) Write(child, depth, text);
        }

        private static string Cells(GUIBase row) =>
            string.Join(" | ", row.Children.Where(c => c is not GridSplitter).Select(Flat));

        private static string Flat(GUIBase gadget) =>
            string.Join(" ", new[] { Describe(gadget) }.Concat(gadget is ComboBox ? Array.Empty<string>() : gadget.Children.Select(Flat)).Where(s => !string.IsNullOrEmpty(s)));

        private static string? Describe(GUIBase gadget)
        {
            string state = (gadget is Button { Pressed: true } ? " [pressed]" : "") + (gadget.RequestDisabled ? " [disabled]" : "");
            return gadget switch
            {
                Window window => $"Window \"{window.Title}\"",
                Button button => $"Button \"{button.Label}\"{(button.Icon is null ? "" : " icon " + Path.GetFileName(button.Icon))}{state}",
                CheckBox check => $"CheckBox \"{check.Caption}\" {(check.Checked ? "[x]" : "[ ]")}{state}",
                TextBox box => $"TextBox \"{box.Text}\"{state}",
                ComboBox combo => $"ComboBox \"{(combo.DisplayGadget as Label)?.Caption}\"{state}",
                Label label when !string.IsNullOrWhiteSpace(label.Caption) => $"Label \"{label.Caption}\"",
                Image image when image.ImagePath.Length > 0 => $"Image {Path.GetFileName(image.ImagePath)}",
                _ => null,
            };
        }
    }
}
