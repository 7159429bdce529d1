// Stand-in for Unity's automatic-layout IMGUI (GUILayout, GUILayoutOption, GUILayoutUtility): records controls and lays them out in simple rows and columns.
namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, ExpandWidth }

        internal readonly Kind kind;
        internal readonly float value;

        internal GUILayoutOption(Kind kind, float value)
        {
            this.kind = kind;
            this.value = value;
        }
    }

    public static class GUILayout
    {
        const float Spacing = 4f;

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text) => GUI.DoWindow(id, screenRect, func, text);

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Control(text, style, options);
            GUI.DoLabel(text);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Control(text, GUI.skin.button, options);
            return GUI.DoButton(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            Control(text, GUI.skin.toggle, options);
            return GUI.DoToggle(value, text);
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            Control(text, GUI.skin.textField, options);
            return GUI.DoTextField(text);
        }

        public static void Space(float pixels)
        {
            var g = GUI.Current.Groups.Peek();
            if (g.Horizontal)
            {
                g.CursorX += pixels;
                g.ExtentW = Mathf.Max(g.ExtentW, g.CursorX - g.X);
            }
            else
            {
                g.CursorY += pixels;
                g.ExtentH = Mathf.Max(g.ExtentH, g.CursorY - g.Y);
            }
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => BeginGroup(true, options, 0);
        public static void EndHorizontal() => EndGroup();

        /// <summary>
        /// This returns scrollPosition unchanged, so the view never scrolls. Unity's version
        /// returns the position as the user changed it, and it shows a vertical scrollbar only when
        /// the content overflows. Here BeginGroup always takes 16 pixels off the width for one.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            BeginGroup(false, options, 16f);
            return scrollPosition;
        }

        public static void EndScrollView() => EndGroup();

        static void BeginGroup(bool horizontal, GUILayoutOption[] options, float scrollbar)
        {
            var parent = GUI.Current.Groups.Peek();
            float width = parent.Horizontal ? Mathf.Max(0f, parent.X + parent.Width - parent.CursorX) : parent.Width;
            float fixedHeight = 0;
            foreach (var o in options)
            {
                if (o.kind == GUILayoutOption.Kind.Width) width = o.value;
                else if (o.kind == GUILayoutOption.Kind.Height) fixedHeight = o.value;
            }
            GUI.Current.Groups.Push(new GUI.Group
            {
                Horizontal = horizontal,
                X = parent.CursorX,
                Y = parent.CursorY,
                Width = width - scrollbar,
                CursorX = parent.CursorX,
                CursorY = parent.CursorY,
                FixedHeight = fixedHeight,
            });
        }

        static void EndGroup()
        {
            var groups = GUI.Current.Groups;
            var g = groups.Pop();
            Advance(groups.Peek(), g.Horizontal ? g.ExtentW : g.Width, g.FixedHeight > 0 ? g.FixedHeight : g.ExtentH);
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1 : 0);

        /// <summary>Places a control of this text and style in the current group (full width in a column).</summary>
        static void Control(string text, GUIStyle style, GUILayoutOption[] options)
        {
            var g = GUI.Current.Groups.Peek();
            float w = Resized(g, g.Horizontal ? style.Size(text, 0f).x : g.Width, options, GUILayoutOption.Kind.Width);
            Place(w, style.Size(text, w).y, options);
        }

        /// <summary>Places a control of the given size (changed by the options) in the current group and returns its rect.</summary>
        internal static Rect Place(float width, float height, GUILayoutOption[] options)
        {
            var g = GUI.Current.Groups.Peek();
            var r = new Rect(g.CursorX, g.CursorY, Resized(g, width, options, GUILayoutOption.Kind.Width), Resized(g, height, options, GUILayoutOption.Kind.Height));
            Advance(g, r.width, r.height);
            return r;
        }

        static float Resized(GUI.Group g, float size, GUILayoutOption[] options, GUILayoutOption.Kind kind)
        {
            foreach (var o in options)
            {
                if (o.kind == kind) size = o.value;
                else if (kind == GUILayoutOption.Kind.Width && o.kind == GUILayoutOption.Kind.ExpandWidth && o.value > 0)
                    size = g.Horizontal ? Mathf.Max(size, g.X + g.Width - g.CursorX) : g.Width;
            }
            return size;
        }

        static void Advance(GUI.Group g, float w, float h)
        {
            if (g.Horizontal)
            {
                g.CursorX += w + Spacing;
                g.ExtentW = Mathf.Max(g.ExtentW, g.CursorX - Spacing - g.X);
                g.ExtentH = Mathf.Max(g.ExtentH, h);
            }
            else
            {
                g.CursorY += h + Spacing;
                g.ExtentH = Mathf.Max(g.ExtentH, g.CursorY - Spacing - g.Y);
                g.ExtentW = Mathf.Max(g.ExtentW, w);
            }
        }
    }

    public static class GUILayoutUtility
    {
        /// <summary>Reserves a layout rect of the given size in the current group.</summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUILayout.Place(width, height, options);
    }
}
