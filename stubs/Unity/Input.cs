// Stand-in for the host engine (UnityEngine, UnityEngine.InputSystem): legacy Input and the Input System's Mouse, driven by host calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Escape = 27, E = 101, P = 112, Mouse0 = 323, Mouse1 = 324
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
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetMouseButton(int button) => Held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => new Vector3(_mouse.x, _mouse.y, 0f);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private readonly KeyCode _key;
        internal ButtonControl(KeyCode key) { _key = key; }
        public bool wasPressedThisFrame => Input.GetKeyDown(_key);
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

    public class Mouse
    {
        /// <summary>
        /// Never null here, while Unity's Mouse.current is null when no mouse is present.
        /// </summary>
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl(KeyCode.Mouse0);
        /// <summary>
        /// Reads the legacy Input mouse position here, while in Unity the Input System tracks the
        /// mouse on its own.
        /// </summary>
        public Vector2Control position { get; } = new Vector2Control(() => Input.mousePosition);
    }
}
