// Stand-in for Unity's IMGUI styles: GUIStyle, GUIStyleState, GUISkin, GUIContent, RectOffset, FontStyle, TextAnchor.
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic,
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int horizontal => left + right;
        public int vertical => top + bottom;

        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor };
    }

    public class GUIContent
    {
        public string text;
        public string tooltip;

        public GUIContent() : this("", "") { }
        public GUIContent(string text) : this(text, "") { }

        public GUIContent(string text, string tooltip)
        {
            this.text = text ?? "";
            this.tooltip = tooltip ?? "";
        }

        public GUIContent(GUIContent src) : this(src.text, src.tooltip) { }

        public static GUIContent none => new GUIContent("");
    }

    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText;
        public RectOffset padding = new RectOffset();
        public RectOffset margin = new RectOffset();
        public float fixedWidth;
        public float fixedHeight;
        public bool stretchWidth = true;
        public bool stretchHeight;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            normal = other.normal.Copy();
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            padding = other.padding.Copy();
            margin = other.margin.Copy();
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
        }

        public static GUIStyle none => new GUIStyle { name = "none" };

        static readonly Regex Tags = new Regex("<[^<>]+>");

        /// <summary>Estimated size of the text at this style's font (no font rasteriser here: a fixed advance per character).</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? "";
            if (richText) text = Tags.Replace(text, "");
            int longest = 0;
            var lines = text.Split('\n');
            foreach (var l in lines) if (l.Length > longest) longest = l.Length;
            float w = longest * CharWidth + padding.horizontal;
            float h = lines.Length * LineHeight + padding.vertical;
            if (fixedWidth > 0) w = fixedWidth;
            if (fixedHeight > 0) h = fixedHeight;
            return new Vector2(w, h);
        }

        /// <summary>Height of the text wrapped (if wordWrap) into the given width.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            string text = content?.text ?? "";
            if (richText) text = Tags.Replace(text, "");
            float inner = Mathf.Max(1f, width - padding.horizontal);
            int perLine = Mathf.Max(1, (int)(inner / CharWidth));
            int count = 0;
            foreach (var l in text.Split('\n'))
                count += wordWrap ? Mathf.Max(1, (l.Length + perLine - 1) / perLine) : 1;
            return count * LineHeight + padding.vertical;
        }

        float FontPx => fontSize > 0 ? fontSize : 13f;
        float CharWidth => FontPx * 0.55f;
        float LineHeight => Mathf.Round(FontPx * 1.3f);
    }

    public class GUISkin
    {
        public string name = "";
        public GUIStyle box = Make("box", 4, 4, 4, 4, false);
        public GUIStyle label = Make("label", 2, 2, 3, 3, false);
        public GUIStyle textField = Make("textfield", 3, 3, 3, 3, false);
        public GUIStyle textArea = Make("textarea", 3, 3, 3, 3, true);
        public GUIStyle button = Make("button", 6, 6, 3, 3, false);
        public GUIStyle toggle = Make("toggle", 15, 0, 3, 3, false);
        public GUIStyle window = Make("window", 6, 6, 18, 4, false);
        public GUIStyle scrollView = Make("scrollview", 0, 0, 0, 0, false);

        static GUIStyle Make(string name, int padL, int padR, int padT, int padB, bool wrap)
        {
            return new GUIStyle
            {
                name = name,
                padding = new RectOffset(padL, padR, padT, padB),
                margin = new RectOffset(4, 4, 2, 2),
                wordWrap = wrap,
            };
        }
    }
}
