// Stand-in for UnityEngine.InputSystem devices and controls (Keyboard, Mouse, Key, KeyControl, ButtonControl, Vector2Control); state is driven by UnityEngine.StandIn.InputFeed.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    // Order matters to the mod: A..Z and Digit1..Digit0 are consecutive, Digit0 last.
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract class InputDevice { }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Never null here, unlike Unity, where Keyboard.current is null when no keyboard is
        /// present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        // Text typed this frame, raised by InputFeed.NextFrame. `+=` works through Il2CppSystem.Action's operator +.
        public Il2CppSystem.Action<char> onTextInput { get; set; }

        public KeyControl this[Key key] { get { if (!keys.TryGetValue(key, out var k)) keys[key] = k = new KeyControl(); return k; } }
        internal IEnumerable<KeyControl> All => keys.Values;

        public KeyControl fKey => this[Key.F];
        public KeyControl hKey => this[Key.H];
        public KeyControl pKey => this[Key.P];
        public KeyControl tKey => this[Key.T]; public KeyControl uKey => this[Key.U];
        public KeyControl vKey => this[Key.V];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f7Key => this[Key.F7]; public KeyControl f8Key => this[Key.F8]; public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl spaceKey => this[Key.Space]; public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape]; public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl minusKey => this[Key.Minus]; public KeyControl equalsKey => this[Key.Equals];
        public KeyControl leftShiftKey => this[Key.LeftShift]; public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl]; public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl upArrowKey => this[Key.UpArrow]; public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow]; public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl pageUpKey => this[Key.PageUp]; public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter]; public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];
    }

    public class Mouse : InputDevice
    {
        /// <summary>
        /// Never null here, unlike Unity, where Mouse.current is null when no mouse is present.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool down, pressedNow, releasedNow;
        public bool isPressed => down;
        public bool wasPressedThisFrame => pressedNow;
        public bool wasReleasedThisFrame => releasedNow;
        internal void Set(bool d) { if (d == down) return; down = d; if (d) pressedNow = true; else releasedNow = true; }
        internal void EndFrame() { pressedNow = releasedNow = false; }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}
