// Stand-in for Unity's IMGUI styles: GUIStyle, GUISkin, RectOffset.
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyle
    {
        public bool wordWrap;
        public bool richText;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            wordWrap = other.wordWrap;
            richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        static readonly Regex Tags = new Regex("<[^<>]+>");
        const float CharWidth = 7.15f, LineHeight = 17f;

        /// <summary>Estimated size of the text (no font rasteriser here: a fixed advance per character), wrapped into width if wordWrap.</summary>
        internal Vector2 Size(string text, float width)
        {
            text ??= "";
            // This strips every <...> run, whether or not Unity's rich text recognises the tag.
            // Unity shows unrecognised tags as literal text, so such strings are measured shorter
            // here than Unity would draw them.
            if (richText) text = Tags.Replace(text, "");
            int perLine = Mathf.Max(1, (int)((width - padding.horizontal) / CharWidth)), longest = 0, count = 0;
            foreach (var l in text.Split('\n'))
            {
                longest = Mathf.Max(longest, l.Length);
                count += wordWrap ? Mathf.Max(1, (l.Length + perLine - 1) / perLine) : 1;
            }
            return new Vector2(longest * CharWidth + padding.horizontal, count * LineHeight + padding.vertical);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = Make(2, 2, 3, 3);
        public GUIStyle textField = Make(3, 3, 3, 3);
        public GUIStyle button = Make(6, 6, 3, 3);
        public GUIStyle toggle = Make(15, 0, 3, 3);
        public GUIStyle window = Make(6, 6, 18, 4);

        static GUIStyle Make(int padL, int padR, int padT, int padB) => new GUIStyle { padding = new RectOffset(padL, padR, padT, padB) };
    }
}
