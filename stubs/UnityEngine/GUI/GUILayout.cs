// Stand-in for Unity's automatic-layout IMGUI (GUILayout, GUILayoutOption, GUILayoutUtility): records controls and lays them out in simple rows and columns.
using System;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Kind { FixedWidth, FixedHeight, MinWidth, MaxWidth, MinHeight, MaxHeight, StretchWidth, StretchHeight }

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

        // ---- windows --------------------------------------------------------------------------

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            return DoWindow(id, screenRect, func, text, GUI.skin.window, options);
        }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return DoWindow(id, screenRect, func, text, style, options);
        }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, params GUILayoutOption[] options)
        {
            return DoWindow(id, screenRect, func, content.text, GUI.skin.window, options);
        }

        static Rect DoWindow(int id, Rect rect, GUI.WindowFunction func, string text, GUIStyle style, GUILayoutOption[] options)
        {
            if (options != null)
                foreach (var o in options)
                {
                    switch (o.kind)
                    {
                        case GUILayoutOption.Kind.FixedWidth: rect.width = o.value; break;
                        case GUILayoutOption.Kind.MinWidth: rect.width = Mathf.Max(rect.width, o.value); break;
                        case GUILayoutOption.Kind.MaxWidth: rect.width = Mathf.Min(rect.width, o.value); break;
                        case GUILayoutOption.Kind.FixedHeight: rect.height = o.value; break;
                        case GUILayoutOption.Kind.MinHeight: rect.height = Mathf.Max(rect.height, o.value); break;
                        case GUILayoutOption.Kind.MaxHeight: rect.height = Mathf.Min(rect.height, o.value); break;
                    }
                }
            return GUI.DoWindow(id, rect, func, text, style, true);
        }

        // ---- controls -------------------------------------------------------------------------

        public static void Label(string text, params GUILayoutOption[] options) => Label(new GUIContent(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(text), style, options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Label(content, GUI.skin.label, options);

        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            Control(content, style, options);
            GUI.DoLabel(content.text);
        }

        public static bool Button(string text, params GUILayoutOption[] options) => Button(new GUIContent(text), GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(text), style, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content, GUI.skin.button, options);

        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            Control(content, style, options);
            return GUI.DoButton(content.text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUI.skin.toggle, options);

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Control(new GUIContent(text), style, options);
            return GUI.DoToggle(value, text);
        }

        public static string TextField(string text, params GUILayoutOption[] options) => DoTextField(text, -1, GUI.skin.textField, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => DoTextField(text, maxLength, GUI.skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => DoTextField(text, -1, style, options);

        static string DoTextField(string text, int maxLength, GUIStyle style, GUILayoutOption[] options)
        {
            Control(new GUIContent(text), style, options);
            return GUI.DoTextField(text, maxLength);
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

        /// <summary>Counted in the group; the stand-in layout does not distribute leftover space.</summary>
        public static void FlexibleSpace()
        {
            GUI.Current.Groups.Peek().Flexible++;
        }

        // ---- groups ---------------------------------------------------------------------------

        public static void BeginHorizontal(params GUILayoutOption[] options) => BeginGroup(true, options, 0);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => BeginGroup(true, options, 0);
        public static void EndHorizontal() => EndGroup("EndHorizontal");

        public static void BeginVertical(params GUILayoutOption[] options) => BeginGroup(false, options, 0);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => BeginGroup(false, options, 0);
        public static void EndVertical() => EndGroup("EndVertical");

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            BeginGroup(false, options, 16f);
            return scrollPosition;
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options)
        {
            BeginGroup(false, options, 16f);
            return scrollPosition;
        }

        public static void EndScrollView() => EndGroup("EndScrollView");

        static void BeginGroup(bool horizontal, GUILayoutOption[] options, float scrollbar)
        {
            var parent = GUI.Current.Groups.Peek();
            float width = parent.Horizontal ? Mathf.Max(0f, parent.X + parent.Width - parent.CursorX) : parent.Width;
            float fixedHeight = 0;
            if (options != null)
                foreach (var o in options)
                {
                    if (o.kind == GUILayoutOption.Kind.FixedWidth) width = o.value;
                    else if (o.kind == GUILayoutOption.Kind.MaxWidth) width = Mathf.Min(width, o.value);
                    else if (o.kind == GUILayoutOption.Kind.FixedHeight) fixedHeight = o.value;
                }
            width -= scrollbar;
            GUI.Current.Groups.Push(new GUI.Group
            {
                Horizontal = horizontal,
                X = parent.CursorX,
                Y = parent.CursorY,
                Width = width,
                CursorX = parent.CursorX,
                CursorY = parent.CursorY,
                FixedHeight = fixedHeight,
            });
        }

        static void EndGroup(string call)
        {
            var groups = GUI.Current.Groups;
            if (groups.Count < 2) throw new InvalidOperationException(call + " called without a matching Begin call");
            var g = groups.Pop();
            Advance(groups.Peek(), g.Horizontal ? g.ExtentW : g.Width, g.FixedHeight > 0 ? g.FixedHeight : g.ExtentH);
        }

        // ---- options --------------------------------------------------------------------------

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.FixedWidth, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.FixedHeight, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption(GUILayoutOption.Kind.MaxWidth, maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption(GUILayoutOption.Kind.MaxHeight, maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.StretchWidth, expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.StretchHeight, expand ? 1 : 0);

        // ---- layout ---------------------------------------------------------------------------

        /// <summary>Places a control of this content and style in the current group and returns its rect.</summary>
        internal static Rect Control(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            var g = GUI.Current.Groups.Peek();
            var natural = style.CalcSize(content);
            bool stretch = style.stretchWidth && !g.Horizontal && style.fixedWidth <= 0;
            float w = stretch ? g.Width : natural.x;
            w = ApplyWidth(g, w, options);
            float h = style.wordWrap ? style.CalcHeight(content, w) : natural.y;
            return Place(g, w, ApplyHeight(h, options));
        }

        /// <summary>Places a control of the given size in the current group and returns its rect.</summary>
        internal static Rect Place(float width, float height, GUILayoutOption[] options)
        {
            var g = GUI.Current.Groups.Peek();
            return Place(g, ApplyWidth(g, width, options), ApplyHeight(height, options));
        }

        static Rect Place(GUI.Group g, float w, float h)
        {
            var r = new Rect(g.CursorX, g.CursorY, w, h);
            Advance(g, w, h);
            return r;
        }

        static float ApplyWidth(GUI.Group g, float w, GUILayoutOption[] options)
        {
            if (options == null) return w;
            foreach (var o in options)
            {
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.StretchWidth:
                        if (o.value > 0) w = g.Horizontal ? Mathf.Max(w, g.X + g.Width - g.CursorX) : g.Width;
                        break;
                    case GUILayoutOption.Kind.FixedWidth: w = o.value; break;
                }
            }
            foreach (var o in options)
            {
                if (o.kind == GUILayoutOption.Kind.MinWidth) w = Mathf.Max(w, o.value);
                else if (o.kind == GUILayoutOption.Kind.MaxWidth) w = Mathf.Min(w, o.value);
            }
            return w;
        }

        static float ApplyHeight(float h, GUILayoutOption[] options)
        {
            if (options == null) return h;
            foreach (var o in options)
                if (o.kind == GUILayoutOption.Kind.FixedHeight) h = o.value;
            foreach (var o in options)
            {
                if (o.kind == GUILayoutOption.Kind.MinHeight) h = Mathf.Max(h, o.value);
                else if (o.kind == GUILayoutOption.Kind.MaxHeight) h = Mathf.Min(h, o.value);
            }
            return h;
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
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            return GUILayout.Place(width, height, options);
        }

        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUILayout.Place(width, height, options);
        }
    }
}
