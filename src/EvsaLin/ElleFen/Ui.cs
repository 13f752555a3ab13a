/*
 * Mouse state arrives once per frame from FrameShare.Mouse through Capture, and Hover and Click
 * test rectangles against it; Click consumes the pending press, so one press triggers at most one
 * control. Drawing goes through IMGUI labels: solid fills use cached 2×2 textures per colour, and
 * text uses cached label styles per size, anchor and flag combination. Capture has to run each
 * frame before any Button or Click call.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace EvsaLin.ElleFen
{
    /// <summary>Mouse input and IMGUI drawing helpers for the mod's own screens.</summary>
    internal static class Ui
    {
        private static Vector2 _mouse;
        private static bool _click;
        private static int _clickFrame;

        public static void Capture()
        {
            Schedule2.FrameShare.Mouse(out _mouse, out bool down);
            // A press records its frame; with a press on frame 10, the click is still pending on
            // frame 11 and cleared on frame 12.
            if (down) { _click = true; _clickFrame = Time.frameCount; return; }
            // A click nothing used doesn't linger past the next frame.
            if (_click && (Time.frameCount - _clickFrame) > 1) _click = false;
        }

        public static bool Hover(Rect r) => r.Contains(_mouse);
        /// <summary>
        /// The first Click whose rectangle holds the mouse takes the click, so later overlapping
        /// controls in the same frame see none.
        /// </summary>
        public static bool Click(Rect r) { if (!_click || !r.Contains(_mouse)) return false; _click = false; return true; }

        private static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();
        /// <summary>One solid style per colour, keyed by its RGBA bytes; the cache is flushed once it holds more than 600 entries.</summary>
        private static readonly Dictionary<int, GUIStyle> Solid = new Dictionary<int, GUIStyle>();

        private static GUIStyle SolidStyle(Color c)
        {
            // Each channel is clamped and rounded to a byte, e.g. 0.5 → 128, so nearly equal
            // colours share one cached style.
            int r = (int)(Math.Clamp(c.r, 0f, 1f) * 255f + 0.5f), g = (int)(Math.Clamp(c.g, 0f, 1f) * 255f + 0.5f),
                b = (int)(Math.Clamp(c.b, 0f, 1f) * 255f + 0.5f), a = (int)(Math.Clamp(c.a, 0f, 1f) * 255f + 0.5f);
            // Packs the four bytes into one int; with red at 128 or more the key is negative,
            // which is still a distinct dictionary key.
            int key = r << 24 | g << 16 | b << 8 | a;
            // A cached style is reused only while its texture still exists; otherwise a new one is
            // built under the same key.
            if (Solid.TryGetValue(key, out GUIStyle existing) && existing != null && existing.normal.background != null) return existing;
            if (Solid.Count > 600)
            {
                // Flushing destroys the textures too, so styles handed out earlier lose their
                // background.
                foreach (GUIStyle s in Solid.Values) if (s != null && s.normal.background != null) UnityEngine.Object.Destroy(s.normal.background);
                Solid.Clear();
            }
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            Color32 c32 = new Color32((byte)r, (byte)g, (byte)b, (byte)a);
            t.SetPixels32(new Il2CppStructArray<Color32>(new Color32[] { c32, c32, c32, c32 }));
            t.Apply();
            // Keeps Unity's unused-asset unloading from freeing the texture while the cache still
            // refers to it.
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            GUIStyle s2 = new GUIStyle();
            s2.normal.background = t;
            s2.border = new RectOffset(0, 0, 0, 0);
            s2.padding = new RectOffset(0, 0, 0, 0);
            s2.margin = new RectOffset(0, 0, 0, 0);
            Solid[key] = s2;
            return s2;
        }

        /// <summary>
        /// Near-transparent colours draw nothing and create no texture.
        /// </summary>
        public static void Fill(Rect r, Color c) { if (!(c.a <= 0.003f)) GUI.Label(r, "", SolidStyle(c)); }
        public static void Frame(Rect r, Color c, float t = 2f)
        {
            // The four bars lie inside the rectangle, each t pixels thick.
            Fill(new Rect(r.x, r.y, r.width, t), c); Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c); Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }
        public static void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
        {
            // TextAnchor has nine values, so anchor*4 plus the two flags stays below 64 and each
            // size gets its own range of keys.
            int key = size * 64 + (int)a * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
            if (!Styles.TryGetValue(key, out GUIStyle st) || st == null)
            {
                st = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = a, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = wrap };
                Styles[key] = st;
            }
            // The colour is set on the shared cached style at each call, so it only holds for this
            // draw.
            st.normal.textColor = c;
            GUI.Label(r, s ?? "", st);
        }

        /// <summary>A flat button with hover, selected and disabled tints.</summary>
        public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
        {
            bool hot = enabled && Hover(r);
            Color fill = !enabled ? new Color(0.18f, 0.18f, 0.2f, 0.9f)
                : selected ? new Color(0.85f, 0.65f, 0.2f, 0.97f)
                : hot ? new Color(0.36f, 0.32f, 0.46f, 0.97f) : new Color(0.24f, 0.22f, 0.3f, 0.95f);
            Fill(r, fill);
            Frame(r, enabled ? new Color(1f, 1f, 1f, hot ? 0.55f : 0.25f) : new Color(1f, 1f, 1f, 0.08f), 2f);
            Text(r, label, size, !enabled ? new Color(0.5f, 0.5f, 0.55f) : selected ? Color.black : Color.white);
            return enabled && Click(r);
        }
    }
}
