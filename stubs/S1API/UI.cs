// Stand-in for S1API (modding API): UIFactory, which builds UnityEngine.UI pieces (panels, texts, scroll lists, buttons), and EventHelper.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace S1API.UI
{
    public static class UIFactory
    {
        private static RectTransform Make(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.AddComponent<RectTransform>();
        }

        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        }

        public static GameObject Panel(string name, Transform parent, Color bgColor, Vector2? anchorMin = null, Vector2? anchorMax = null, bool fullAnchor = false)
        {
            var rt = Make(name, parent);
            if (fullAnchor) Stretch(rt);
            else
            {
                rt.anchorMin = anchorMin ?? new Vector2(0.5f, 0.5f);
                rt.anchorMax = anchorMax ?? new Vector2(0.5f, 0.5f);
            }
            rt.gameObject.AddComponent<Image>().color = bgColor;
            return rt.gameObject;
        }

        public static Text Text(string name, string content, Transform parent, int fontSize = 14, TextAnchor anchor = TextAnchor.UpperLeft, FontStyle style = FontStyle.Normal)
        {
            var t = Make(name, parent).gameObject.AddComponent<Text>();
            t.text = content;
            t.fontSize = fontSize;
            t.alignment = anchor;
            t.fontStyle = style;
            t.color = Color.white;
            return t;
        }

        // A scroll view stretched over its parent; returns the content, whose rows a vertical layout stacks from the top.
        public static RectTransform ScrollableVerticalList(string name, Transform parent, out ScrollRect scrollRect)
        {
            var view = Make(name, parent);
            Stretch(view);
            scrollRect = view.gameObject.AddComponent<ScrollRect>();
            var viewport = Make("Viewport", view);
            Stretch(viewport);
            var content = Make("Content", viewport);
            content.anchorMin = new Vector2(0f, 1f); content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 6f;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scrollRect.viewport = viewport;
            scrollRect.content = content;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            return content;
        }

        // A button of the given size with its background colour and a label stretched over it.
        public static (GameObject, Button, Text) ButtonWithLabel(string name, string label, Transform parent, Color bgColor, float width, float height)
        {
            var rt = Make(name, parent);
            rt.sizeDelta = new Vector2(width, height);
            var image = rt.gameObject.AddComponent<Image>();
            image.color = bgColor;
            var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            var text = Text("Text", label, rt, 14, TextAnchor.MiddleCenter);
            Stretch(text.rectTransform);
            return (rt.gameObject, button, text);
        }
    }
}

namespace S1API.Utils
{
    public static class EventHelper
    {
        public static void AddListener(Action listener, UnityEvent unityEvent) => unityEvent.AddListener(new UnityAction(listener));
    }
}
