using UnityEngine;
using UnityEngine.UI;

namespace Schedule2
{
    /// <summary>Small builders for the phone app's uGUI pieces.</summary>
    internal static class S2Ui
    {
        /// <summary>A coloured button of the given size under parent, with its label in a child Text.</summary>
        public static (GameObject, Button, Text) ButtonWithLabel(string name, string label, Transform parent, Color color, float width, float height)
        {
            GameObject go = new GameObject(name);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(width, height);
            Image img = go.AddComponent<Image>();
            img.color = color;
            Button btn = go.AddComponent<Button>();
            btn.targetGraphic = img;

            GameObject tgo = new GameObject("Text");
            RectTransform trt = tgo.AddComponent<RectTransform>();
            trt.SetParent(rt, false);
            // The label fills the button.
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero; trt.offsetMax = Vector2.zero;
            Text txt = tgo.AddComponent<Text>();
            txt.text = label;
            txt.alignment = TextAnchor.MiddleCenter;
            txt.color = Color.white;
            return (go, btn, txt);
        }
    }
}
