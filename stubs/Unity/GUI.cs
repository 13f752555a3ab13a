// Stand-in for the host engine's IMGUI (UnityEngine.GUI): nothing is drawn; the labels of this frame are kept with their rects.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();

        public GUIStyle() { }
        /// <summary>
        /// Border, padding and margin are not copied and start at zero, unlike Unity's copy
        /// constructor, which copies them.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
        }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        // This frame's labels, in the order they were drawn; the frame step clears them.
        public static readonly List<(Rect rect, string text)> Labels = new List<(Rect, string)>();

        private static GUISkin _skin;
        public static GUISkin skin => _skin != null ? _skin : (_skin = ScriptableObject.CreateInstance<GUISkin>());

        /// <summary>
        /// The style is ignored here, while Unity draws the text with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Labels.Add((position, text ?? ""));
    }
}
