// Stand-in for the Unity engine: legacy Input, KeyCode and the input state the host drives.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Minus, Equals, BackQuote,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        public static Vector3 mousePosition
        {
            get { Vector2 p = Mouse.current.position.ReadValue(); return new Vector3(p.x, p.y, 0f); }
        }

        public static bool GetKey(KeyCode key) { ButtonControl c = Control(key); return c != null && c.isPressed; }
        public static bool GetKeyDown(KeyCode key) { ButtonControl c = Control(key); return c != null && c.wasPressedThisFrame; }
        public static bool GetKeyUp(KeyCode key) { ButtonControl c = Control(key); return c != null && c.wasReleasedThisFrame; }
        /// <summary>
        /// Button numbers other than 0, 1 and 2 map to no control and always read false, as does
        /// KeyCode.Mouse3 to Mouse6 through Control, unlike Unity, where those read the extra mouse
        /// buttons.
        /// </summary>
        public static bool GetMouseButton(int button) { ButtonControl c = Mouse.current.Button(button); return c != null && c.isPressed; }
        public static bool GetMouseButtonDown(int button) { ButtonControl c = Mouse.current.Button(button); return c != null && c.wasPressedThisFrame; }
        public static bool GetMouseButtonUp(int button) { ButtonControl c = Mouse.current.Button(button); return c != null && c.wasReleasedThisFrame; }

        private static ButtonControl Control(KeyCode code)
        {
            if (code >= KeyCode.Mouse0) return Mouse.current.Button(code - KeyCode.Mouse0);
            string name = code.ToString().Replace("Alpha", "Digit").Replace("Keypad", "Numpad").Replace("Control", "Ctrl");
            if (name == "Return") name = "Enter"; else if (name == "BackQuote") name = "Backquote";
            return Enum.TryParse(name, out Key key) && key != Key.None ? Keyboard.current[key] : null;
        }
    }

    internal static class InputState
    {
        internal static int frame;
        private static readonly List<Action> queue = new List<Action>();

        internal static void Reset()
        {
            frame = 0;
            queue.Clear();
            Keyboard.current.Clear();
            Mouse.current.Clear();
        }

        internal static void QueueKey(Key key, bool down) { queue.Add(() => Keyboard.current[key].Set(down)); }
        internal static void QueueMouseButton(int button, bool down) { queue.Add(() => Mouse.current.Button(button)?.Set(down)); }
        internal static void QueueMousePosition(Vector2 position) { queue.Add(() => Mouse.current.position.value = position); }

        internal static void BeginFrame()
        {
            frame++;
            Mouse mouse = Mouse.current;
            Vector2 previous = mouse.position.value;
            for (int i = 0; i < queue.Count; i++) queue[i]();
            queue.Clear();
            mouse.delta.value = mouse.position.value - previous;
        }
    }
}
