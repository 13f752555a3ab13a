// Stand-in for the host engine (UnityEngine.UI): the Canvas and uGUI components that hold their values; nothing is drawn.
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// With only four anchors, MiddleLeft and MiddleCenter are 2 and 3 here, whereas Unity's
    /// nine-value TextAnchor numbers them 3 and 4.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum HorizontalWrapMode { Wrap }
    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;
    }

    public class Image : Graphic
    {
    }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public Graphic targetGraphic { get; set; }
    }

    public class ScrollRect : Behaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
    }

    public class LayoutElement : Behaviour
    {
        public float minHeight { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    public class VerticalLayoutGroup : Behaviour
    {
        public float spacing { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class ContentSizeFitter : Behaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }
        public FitMode verticalFit { get; set; }
    }
}
