// Stand-in for the Unity engine: Input System keys, devices and controls.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        /// <summary>
        /// This returns the same keyboard every time and is never null, unlike Unity, where
        /// Keyboard.current is null while no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out KeyControl control)) keys[key] = control = new KeyControl(key);
                return control;
            }
        }

        internal void Clear() { foreach (KeyControl control in keys.Values) control.Clear(); }

        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl qKey => this[Key.Q];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl leftShiftKey => this[Key.LeftShift];
    }

    public class Mouse
    {
        /// <summary>
        /// This returns the same mouse every time and is never null, unlike Unity, where
        /// Mouse.current is null while no mouse is connected.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();

        internal ButtonControl Button(int button)
        {
            return button == 0 ? leftButton : button == 1 ? rightButton : button == 2 ? middleButton : null;
        }

        internal void Clear()
        {
            position.value = delta.value = Vector2.zero;
            leftButton.Clear(); rightButton.Clear(); middleButton.Clear();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private bool down;
        private int pressedFrame = -1, releasedFrame = -1;

        public bool isPressed => down;
        public bool wasPressedThisFrame => pressedFrame == InputState.frame;
        public bool wasReleasedThisFrame => releasedFrame == InputState.frame;
        public float ReadValue() { return down ? 1f : 0f; }

        internal void Set(bool value)
        {
            if (value == down) return;
            down = value;
            if (value) pressedFrame = InputState.frame; else releasedFrame = InputState.frame;
        }

        internal void Clear() { down = false; pressedFrame = releasedFrame = -1; }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; }
    }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() { return value; }
    }
}
