// Stand-in of the IDE's GUI core (gadget tree, measurements, events, windows). It keeps what is set
// and raises events from the input side (Input.cs); it lays nothing out and renders nothing.
using YoYoStudio.GUI.Styles;

namespace YoYoStudio.GUI.Styles
{
    /// <summary>Placement and style of a gadget, kept as set.</summary>
    public class GUIStyle
    {
        public GUIMeasurement? Left { get; set; }
        public GUIMeasurement? Top { get; set; }
        public GUIMeasurement? Right { get; set; }
        public GUIMeasurement? Bottom { get; set; }
        public GUIMeasurement? Width { get; set; }
        public GUIMeasurement? Height { get; set; }
        public string StyleName { get; set; } = "";
    }
}

namespace YoYoStudio.GUI
{
    public sealed record GUIMeasurement(float Value, string Unit)
    {
        public static GUIMeasurement DpiPixels(float value) => new(value, "dpi");
        public static GUIMeasurement Percentage(float value) => new(value, "%");
        public static GUIMeasurement ZeroDpiPixels => DpiPixels(0);
    }

    public sealed record GridLayout(GUIMeasurement Size)
    {
        public static GridLayout DpiPixels(float value) => new(GUIMeasurement.DpiPixels(value));
        public static GridLayout RemainderProportion(float value) => new(new GUIMeasurement(value, "remainder"));
    }

    public delegate void ButtonClick();
    public delegate void InputValueChanged(string value);
    public delegate void OnCloseDelegate();
    public delegate void FocusCallback(bool gained);
    public delegate void GadgetMoved(int oldIndex, int newIndex);

    /// <summary>An event's handlers: DoEveryTime adds one, Remove takes that same instance away.</summary>
    public sealed class GUIEvent<T> where T : Delegate
    {
        private readonly List<T> handlers = new();
        public void DoEveryTime(T handler) => handlers.Add(handler);
        public void Remove(T handler) => handlers.Remove(handler);
        /// <summary>A copy, so a handler may add or remove handlers while the event is raised.</summary>
        public T[] Handlers => handlers.ToArray();
    }

    public class GUIBase : GUIStyle
    {
        private readonly List<GUIBase> children = new();

        public GUIBase(string name = "") => Name = name;

        public string Name { get; }
        public GUIBase? Parent { get; private set; }
        public IReadOnlyList<GUIBase> Children => children;
        public object? Tag { get; set; }
        public bool HandleMouseEvents { get; set; } = true;
        public bool RequestDisabled { get; set; }
        public bool Destroyed { get; private set; }

        public void AddChildGadget(GUIBase child, int index = -1)
        {
            child.Parent?.RemoveGadget(child);
            if (index < 0 || index >= children.Count) children.Add(child);
            else children.Insert(index, child);
            child.Parent = this;
        }

        public void AddChildGadget(GUIBase child, bool addAsFirstChild) => AddChildGadget(child, addAsFirstChild ? 0 : -1);

        public void RemoveGadget(GUIBase child)
        {
            if (children.Remove(child)) child.Parent = null;
        }

        /// <summary>Adds the descendants of the given type (this gadget too when includeSelf).</summary>
        public void FindGadgets(Type type, List<GUIBase> found, bool recursive, bool includeSelf, bool includeDisabled)
        {
            if (includeSelf && type.IsInstanceOfType(this)) found.Add(this);
            foreach (GUIBase child in children)
            {
                if (!includeDisabled && child.RequestDisabled) continue;
                if (recursive) child.FindGadgets(type, found, true, true, includeDisabled);
                else if (type.IsInstanceOfType(child)) found.Add(child);
            }
        }

        /// <summary>
        /// An empty body here, since this stub keeps no layout at all; in the IDE the call marks
        /// the gadget tree for a fresh layout pass.
        /// </summary>
        public void DirtyLayoutTree() { }

        public virtual void Destroy()
        {
            Destroyed = true;
            foreach (GUIBase child in children.ToArray())
                if (!child.Destroyed) child.Destroy();
        }
    }

    [Flags]
    public enum eWindowFlags { None = 0, Modal = 1, LockDragSize = 2 }

    public enum eWindowCloseReason { UserClosed = 0, Accept = 1, Cancel = 2 }

    public class Window : GUIBase
    {
        public Window(string title, int x, int y, int width, int height)
            : this(title, x, y, width, height, eWindowFlags.None, null) { }

        public Window(string title, int x, int y, int width, int height, eWindowFlags flags, object? owner) : base("window")
        {
            Title = title;
            WindowFlags = flags;
            Owner = owner;
            Left = GUIMeasurement.DpiPixels(x);
            Top = GUIMeasurement.DpiPixels(y);
            Width = GUIMeasurement.DpiPixels(width);
            Height = GUIMeasurement.DpiPixels(height);
        }

        public string Title { get; set; }
        public eWindowFlags WindowFlags { get; }
        public object? Owner { get; set; }
        public bool Closing { get; private set; }
        public eWindowCloseReason CloseReason { get; private set; }
        public GUIEvent<OnCloseDelegate> OnCloseComplete { get; } = new();

        /// <summary>Closes once: the window leaves the IDE's list, OnCloseComplete is raised, then the
        /// gadget tree is destroyed.</summary>
        public void Close(eWindowCloseReason reason)
        {
            if (Closing || Destroyed) return;
            Closing = true;
            CloseReason = reason;
            YoYoStudio.IDE.WindowManager.RemoveWindow(this);
            foreach (OnCloseDelegate handler in OnCloseComplete.Handlers) handler();
            Destroy();
        }
    }

    /// <summary>The one stand-in desktop.</summary>
    public static class WindowManager
    {
        /// <summary>
        /// Fixed values in this stub, whatever the screen; the IDE reports the real desktop's id
        /// and size.
        /// </summary>
        public static int CurrentDesktopID => 0;
        public static int Width => 1920;
        public static int Height => 1080;
    }
}
