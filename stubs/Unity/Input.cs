// Stand-in for the host engine (UnityEngine, UnityEngine.InputSystem): legacy Input and the Input System's Mouse/Keyboard, driven by host calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, LeftWindows = 311, RightWindows = 312,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
        private static Vector2 _mouse;

        // --- host side ---
        public static void Press(KeyCode k)
        {
            if (Held.Add(k)) Down.Add(k);
        }

        public static void Release(KeyCode k)
        {
            if (Held.Remove(k)) Up.Add(k);
        }

        public static void PressMouse(int button) => Press(KeyCode.Mouse0 + button);
        public static void ReleaseMouse(int button) => Release(KeyCode.Mouse0 + button);
        public static void SetMouse(Vector2 screenPos) => _mouse = screenPos;

        public static void Clear()
        {
            Held.Clear(); Down.Clear(); Up.Clear();
            _mouse = Vector2.zero;
        }

        internal static void EndFrame() { Down.Clear(); Up.Clear(); }

        // --- game side ---
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        public static bool GetMouseButton(int button) => Held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => Up.Contains(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => new Vector3(_mouse.x, _mouse.y, 0f);
        public static bool anyKey => Held.Count > 0;
        public static bool anyKeyDown => Down.Count > 0;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private readonly KeyCode _key;
        internal ButtonControl(KeyCode key) { _key = key; }
        public bool isPressed => Input.GetKey(_key);
        public bool wasPressedThisFrame => Input.GetKeyDown(_key);
        public bool wasReleasedThisFrame => Input.GetKeyUp(_key);
        public float ReadValue() => isPressed ? 1f : 0f;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(KeyCode key) : base(key) { }
    }

    public class Vector2Control
    {
        private readonly Func<Vector2> _read;
        internal Vector2Control(Func<Vector2> read) { _read = read; }
        public Vector2 ReadValue() => _read();
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl(KeyCode.Mouse0);
        public ButtonControl rightButton { get; } = new ButtonControl(KeyCode.Mouse1);
        public ButtonControl middleButton { get; } = new ButtonControl(KeyCode.Mouse2);
        public Vector2Control position { get; } = new Vector2Control(() => Input.mousePosition);
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        public KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out KeyControl c)) _keys[key] = c = new KeyControl(ToKeyCode(key));
                return c;
            }
        }

        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];

        private static KeyCode ToKeyCode(Key key)
        {
            if (key >= Key.A && key <= Key.Z) return KeyCode.A + (key - Key.A);
            if (key >= Key.Digit1 && key <= Key.Digit9) return KeyCode.Alpha1 + (key - Key.Digit1);
            if (key >= Key.Numpad0 && key <= Key.Numpad9) return KeyCode.Keypad0 + (key - Key.Numpad0);
            if (key >= Key.F1 && key <= Key.F12) return KeyCode.F1 + (key - Key.F1);
            switch (key)
            {
                case Key.Digit0: return KeyCode.Alpha0;
                case Key.Space: return KeyCode.Space;
                case Key.Enter: return KeyCode.Return;
                case Key.Tab: return KeyCode.Tab;
                case Key.Escape: return KeyCode.Escape;
                case Key.Backspace: return KeyCode.Backspace;
                case Key.Delete: return KeyCode.Delete;
                case Key.LeftShift: return KeyCode.LeftShift;
                case Key.RightShift: return KeyCode.RightShift;
                case Key.LeftCtrl: return KeyCode.LeftControl;
                case Key.RightCtrl: return KeyCode.RightControl;
                case Key.LeftAlt: return KeyCode.LeftAlt;
                case Key.RightAlt: return KeyCode.RightAlt;
                case Key.UpArrow: return KeyCode.UpArrow;
                case Key.DownArrow: return KeyCode.DownArrow;
                case Key.LeftArrow: return KeyCode.LeftArrow;
                case Key.RightArrow: return KeyCode.RightArrow;
                case Key.Home: return KeyCode.Home;
                case Key.End: return KeyCode.End;
                case Key.PageUp: return KeyCode.PageUp;
                case Key.PageDown: return KeyCode.PageDown;
                case Key.Insert: return KeyCode.Insert;
                case Key.Backquote: return KeyCode.BackQuote;
                case Key.Minus: return KeyCode.Minus;
                case Key.Equals: return KeyCode.Equals;
                case Key.Comma: return KeyCode.Comma;
                case Key.Period: return KeyCode.Period;
                case Key.Slash: return KeyCode.Slash;
                default: return KeyCode.None;
            }
        }
    }
}
