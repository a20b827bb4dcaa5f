// Stand-in of the IDE's gadgets: each keeps what the plug-in sets and raises its events when the
// input side (Input.cs) acts on it. Nothing is laid out or drawn.
using YoYoStudio.Core.Utils;
using YoYoStudio.Graphics;

namespace YoYoStudio.Graphics
{
    [Flags]
    public enum eFontAlign
    {
        Left = 0, Centre = 1, Center = Centre, Right = 2, Middle = 4, MIDDLE = Middle,
        ALIGNCENTRE = Centre | Middle, ALIGNVCENTRE = Left | Middle, o_hfull_centleft = 8
    }

    [Flags]
    public enum eImageFlags
    {
        None = 0, Left = 1, Right = 2, Centre = 4, Centered = 8, FitProportional = 16,
        CenteredVertical = 32, CenteredHorizontal = 64
    }
}

namespace YoYoStudio.GUI.Gadgets
{
    public class Label : GUIBase
    {
        public Label(string caption = "") : base("label") => Caption = caption;

        public string Caption { get; set; }
        public Colour ContentColour { get; set; } = new(220, 220, 220);
        public Colour BGColour { get; set; } = new(0, 0, 0, 0);
        public bool FontBold { get; set; }
        public float FontSize { get; set; } = 10;
        public bool FontAntiAlias { get; set; }
        public bool AutoEllipsis { get; set; }
        public bool AutoSize { get; set; } = true;
        public bool WordWrap { get; set; }
        public eFontAlign HAlignment { get; set; }

        /// <summary>No fonts here: measures nothing, so callers use their own estimate.</summary>
        public void MeasureString(string text, out float width, out float height)
        {
            width = 0;
            height = 0;
        }

        /// <summary>
        /// Zero in this stub, so any size multiplied by it comes out as 0; in the IDE this is a
        /// real, non-zero scale between screen and DPI pixels.
        /// </summary>
        public float ScreenToDPIPixelConversion => 0f;
    }

    [Flags]
    public enum eButtonFlags { None = 0, Toggle = 1, On = 2 }

    public class Button : GUIBase
    {
        /// <summary>
        /// The width, height, x and y arguments are ignored by this stub, which neither sizes nor
        /// places the button.
        /// </summary>
        public Button(eButtonFlags flags = eButtonFlags.None, string caption = "", int width = 0, int height = 0, int x = 0, int y = 0)
            : base("button")
        {
            ButtonFlags = flags;
            Label = caption;
        }

        public eButtonFlags ButtonFlags { get; }
        public string Label { get; set; }
        public bool Pressed { get; set; }
        public string? Icon { get; set; }
        public eImageFlags IconFlags { get; set; }
        public GUIEvent<ButtonClick> OnButtonClick { get; } = new();
    }

    public class CheckBox : GUIBase
    {
        public CheckBox(string caption = "") : base("checkbox") => Caption = caption;

        public string Caption { get; set; }
        public bool Checked { get; set; }
        public GUIEvent<InputValueChanged> OnValueChanged { get; } = new();
    }

    public class TextBox : GUIBase
    {
        public TextBox() : base("textbox") { }

        public string? Text { get; set; } = "";
        public bool EnableDefaultContextMenu { get; set; }
        public GUIEvent<FocusCallback> OnFocus { get; } = new();
    }

    public class ComboBox : GUIBase
    {
        private readonly List<GUIBase> items = new();

        public ComboBox() : base("combobox") { }

        public IReadOnlyList<GUIBase> Items => items;
        public GUIBase? DisplayGadget { get; private set; }
        internal int SelectedIndex { get; set; } = -1;
        public GUIEvent<InputValueChanged> OnValueChanged { get; } = new();

        public void AddItem(GUIBase item) => items.Add(item);

        public void RemoveAllItems(bool destroy = true)
        {
            if (destroy) foreach (GUIBase item in items) item.Destroy();
            items.Clear();
            SelectedIndex = -1;
        }

        public void SetDisplayGadget(GUIBase gadget) => DisplayGadget = gadget;
        public int GetSelectedItemIndex() => SelectedIndex;
    }

    public class Image : GUIBase
    {
        public Image() : base("image") { }

        public eImageFlags ImageFlags { get; set; }
        public string ImagePath { get; set; } = "";
    }

    [Flags]
    public enum eScrollPanelFlags
    {
        None = 0, HScrollBarAlwaysHide = 1, ShowVerticalScrollBar = 2, AutoHideScrollBars = 4,
        HIDE_VSCROLLBARS_WHEN_NOT_NEEDED = 8, NO_BOUNCE = 16
    }

    [Flags]
    public enum eScrollBarFlags { None = 0, DisableScrollButtons = 1 }

    public class ScrollBar : GUIBase
    {
        public ScrollBar() : base("scrollbar") { }
        public eScrollBarFlags ScrollBarFlags { get; set; }
    }

    public class ScrollPanel : GUIBase
    {
        public ScrollPanel(string name) : base(name) { }
        public eScrollPanelFlags ScrollPanelFlags { get; set; }
        public ScrollBar[] ScrollBars { get; } = { new(), new() };
    }

    /// <summary>The resize handle a table puts between two headings.</summary>
    public class GridSplitter : GUIBase
    {
        public GridSplitter() : base("splitter") { }
    }

    public class TableHeader : GUIBase
    {
        public TableHeader() : base("table_header") { }
        public GridLayout[] GridColumnLayout { get; set; } = Array.Empty<GridLayout>();
        public GridLayout[] GridRowLayout { get; set; } = Array.Empty<GridLayout>();
    }

    /// <summary>The rows of a table, in display order.</summary>
    public class ListBox : GUIBase
    {
        public ListBox() : base("listbox") { }
        public bool AllowReorder { get; set; }
        public GUIEvent<GadgetMoved> OnGadgetMoved { get; } = new();
    }

    public class TableGadget : GUIBase
    {
        public TableGadget() : base("table")
        {
            AddChildGadget(Header);
            AddChildGadget(ListBox);
        }

        public TableHeader Header { get; } = new();
        public ListBox ListBox { get; } = new();

        public void SetHeadings(params GUIBase[] headings)
        {
            ClearChildren(Header, true);
            for (int i = 0; i < headings.Length; i++)
            {
                if (i > 0) Header.AddChildGadget(new GridSplitter());
                Header.AddChildGadget(headings[i]);
            }
        }

        /// <summary>
        /// The columns and fixedHeight arguments are ignored by this stub: the cells are simply
        /// added to a bare row gadget, with no grid layout applied.
        /// </summary>
        public GUIBase AddRow(GUIBase[] cells, GridLayout[] columns, bool fixedHeight = false)
        {
            var row = new GUIBase("table_row");
            foreach (GUIBase cell in cells) row.AddChildGadget(cell);
            ListBox.AddChildGadget(row);
            return row;
        }

        public List<GUIBase> GetRows() => ListBox.Children.ToList();

        /// <summary>Removes every row and the headings.</summary>
        public void ClearContents(bool destroy = true)
        {
            ClearChildren(ListBox, destroy);
            ClearChildren(Header, destroy);
        }

        private static void ClearChildren(GUIBase parent, bool destroy)
        {
            foreach (GUIBase child in parent.Children.ToArray())
            {
                parent.RemoveGadget(child);
                if (destroy) child.Destroy();
            }
        }
    }

    [Flags]
    public enum eTabControlFlags { None = 0, TabbingMode_Mask = 3 }

    public class TabItem : GUIBase
    {
        public TabItem() : base("tab") { }
        public string Label { get; set; } = "";
        public string TabPanelStyle { get; set; } = "";
    }

    public class TabControl : GUIBase
    {
        private readonly List<TabItem> tabs = new();

        public TabControl(string style, string containerStyle, bool doesNotLoseFocusOnClickUnremovableCloseButton = false)
            : base("tabcontrol")
        {
            StyleName = style;
            TabContainer.StyleName = containerStyle;
            TabControlFlags = eTabControlFlags.TabbingMode_Mask;
        }

        public IReadOnlyList<TabItem> Tabs => tabs;
        public TabItem? ActiveTab { get; private set; }
        public string TabItemStyle { get; set; } = "";
        public GUIBase TabContainer { get; } = new("tab_container");
        public GUIBase FocusStroke { get; } = new("focus_stroke");
        public eTabControlFlags TabControlFlags { get; set; }

        public TabItem AddTab()
        {
            var tab = new TabItem();
            tabs.Add(tab);
            AddChildGadget(tab);
            return tab;
        }

        public void ActivateTab(TabItem tab) => ActiveTab = tab;

        public void CloseAllTabs()
        {
            foreach (TabItem tab in tabs)
            {
                RemoveGadget(tab);
                tab.Destroy();
            }
            tabs.Clear();
            ActiveTab = null;
        }
    }
}
