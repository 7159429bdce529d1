// Stand-in for Unity's immediate-mode GUI class: records each frame's windows and their controls instead of drawing them.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>What one window showed this frame (stand-in only).</summary>
    public class GuiWindow
    {
        public int Id;
        public string Title;
        public Rect Rect;
        public List<string> Lines = new List<string>();
        /// <summary>Textures drawn in the window: "name rect color".</summary>
        public List<string> Textures = new List<string>();
        /// <summary>The area registered by GUI.DragWindow (where a mouse drag would move the window).</summary>
        public Rect DragRect;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();

        /// <summary>The windows of the last finished frame (stand-in only).</summary>
        public static List<GuiWindow> LastFrame = new List<GuiWindow>();

        // Id of the pseudo-window that holds controls drawn outside any window.
        const int LooseWindowId = int.MinValue;

        static List<GuiWindow> frame = new List<GuiWindow>();
        static readonly Stack<WindowPass> passes = new Stack<WindowPass>();
        static WindowPass loose;
        static readonly List<string> queuedClicks = new List<string>();
        static readonly List<KeyValuePair<string, string>> queuedTexts = new List<KeyValuePair<string, string>>();

        /// <summary>Starts recording a frame (stand-in only).</summary>
        public static void BeginFrame()
        {
            frame = new List<GuiWindow>();
            passes.Clear();
            loose = null;
        }

        /// <summary>Publishes the recorded frame as LastFrame (stand-in only).</summary>
        public static void EndFrame()
        {
            LastFrame = frame;
            BeginFrame();
        }

        /// <summary>The next Button/Toggle drawn with exactly this label reports a click, once (stand-in only).</summary>
        public static void QueueClick(string label) => queuedClicks.Add(label);

        /// <summary>The next TextField drawn after a Label with this text (same window) returns <paramref name="text"/>, once (stand-in only).</summary>
        public static void QueueText(string label, string text) => queuedTexts.Add(new KeyValuePair<string, string>(label, text));

        public static void DragWindow(Rect position)
        {
            if (passes.Count > 0) passes.Peek().Window.DragRect = position;
        }

        public static void Label(Rect position, string text) => DoLabel(text);

        public static bool Button(Rect position, string text) => DoButton(text);

        public static void DrawTexture(Rect position, Texture image)
        {
            Current.Window.Textures.Add((image != null ? image.name : "null") + " " + position + " " + color);
        }

        // ---- recording (shared with GUILayout) ------------------------------------------------

        internal sealed class Group
        {
            public bool Horizontal;
            public float X, Y, Width;
            public float CursorX, CursorY;
            public float ExtentW, ExtentH;
            public float FixedHeight;
        }

        internal sealed class WindowPass
        {
            public GuiWindow Window;
            public string LastLabel;
            public readonly Group Root;
            public readonly Stack<Group> Groups = new Stack<Group>();

            public WindowPass(GuiWindow window, float x, float y, float width)
            {
                Window = window;
                Root = new Group { X = x, Y = y, Width = width, CursorX = x, CursorY = y };
                Groups.Push(Root);
            }
        }

        internal static WindowPass Current
        {
            get
            {
                if (passes.Count > 0) return passes.Peek();
                if (loose == null)
                {
                    var w = new GuiWindow { Id = LooseWindowId, Title = "", Rect = new Rect(0, 0, Screen.width, Screen.height) };
                    loose = new WindowPass(w, 0, 0, Screen.width);
                    frame.Add(w);
                }
                return loose;
            }
        }

        /// <summary>Runs a layout window's function; the window grows to hold its content.</summary>
        internal static Rect DoWindow(int id, Rect rect, WindowFunction func, string title)
        {
            var w = new GuiWindow { Id = id, Title = title ?? "", Rect = rect };
            RectOffset pad = skin.window.padding;
            var pass = new WindowPass(w, pad.left, pad.top, rect.width - pad.horizontal);
            passes.Push(pass);
            try
            {
                func(id);
            }
            finally
            {
                passes.Pop();
            }
            rect.height = Mathf.Max(rect.height, pass.Root.ExtentH + pad.vertical);
            w.Rect = rect;
            // A window function may run several times a frame: keep the last pass only.
            int i = frame.FindIndex(x => x.Id == id && x.Id != LooseWindowId);
            if (i >= 0) frame[i] = w;
            else frame.Add(w);
            return rect;
        }

        static void Record(string line) => Current.Window.Lines.Add(line);

        internal static void DoLabel(string text)
        {
            text = text ?? "";
            Record("label: " + text);
            Current.LastLabel = text;
        }

        internal static bool DoButton(string text)
        {
            text = text ?? "";
            Record("[button] " + text);
            return TakeClick(text);
        }

        internal static bool DoToggle(bool value, string text)
        {
            text = text ?? "";
            if (TakeClick(text)) value = !value;
            Record((value ? "[x] " : "[ ] ") + text);
            return value;
        }

        internal static string DoTextField(string text)
        {
            text = text ?? "";
            var pass = Current;
            int i = pass.LastLabel == null ? -1 : queuedTexts.FindIndex(p => p.Key == pass.LastLabel);
            if (i >= 0)
            {
                text = queuedTexts[i].Value ?? "";
                queuedTexts.RemoveAt(i);
            }
            pass.LastLabel = null;
            Record("field: " + text);
            return text;
        }

        static bool TakeClick(string label) => queuedClicks.Remove(label);
    }
}
