// Stands in for Unity's legacy Input class and the Input System package (Keyboard, Mouse, Key, the key, button
// and vector controls). There is no device: HostInput is fed by the game host between frames, and each frame
// turns it into the state the plug-ins read (a press counts as wasPressedThisFrame for exactly one frame).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus = 45,
        Period = 46, Slash = 47, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod,
        KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public enum IMECompositionMode { Auto, On, Off }

    public static class Input
    {
        public static Vector3 mousePosition => new Vector3(HostInput.MouseX, Screen.height - HostInput.MouseY, 0);
        /// <summary>
        /// KeyCode values that ToKey cannot name, such as Mouse0 to Mouse2, F13 to F15 and Numlock,
        /// are read as Key.None here. In Unity, GetKeyDown(KeyCode.Mouse0) reports the left mouse
        /// button instead.
        /// </summary>
        public static bool GetKeyDown(KeyCode k) => HostInput.Pressed.Contains(HostInput.ToKey(k));
        public static bool GetMouseButtonDown(int b) => HostInput.ButtonPressed(b);
        public static bool GetMouseButton(int b) => HostInput.Buttons[b];
        /// <summary>
        /// The setter only stores the value in this stub, while in Unity setting it turns the IME
        /// on or off.
        /// </summary>
        public static IMECompositionMode imeCompositionMode { get; set; }
    }

    /// <summary>What the game host feeds (between frames) and what each frame makes of it.</summary>
    public static class HostInput
    {
        private static readonly HashSet<Key> HostDown = new HashSet<Key>(), Tapped = new HashSet<Key>();
        internal static HashSet<Key> Down = new HashSet<Key>(), Pressed = new HashSet<Key>();
        private static readonly bool[] HostButtons = new bool[3], TappedButtons = new bool[3];
        internal static bool[] Buttons = new bool[3], PrevButtons = new bool[3];
        private static float _scroll;
        private static readonly List<char> Typed = new List<char>();
        internal static float MouseX, MouseY, FrameScroll;
        private static float _hostX, _hostY;
        /// <summary>The IMGUI events this frame's OnGUI passes see before the repaint.</summary>
        internal static readonly List<Event> FrameEvents = new List<Event>();

        /// <summary>Parses an Input System key name, or a legacy KeyCode name mapped onto it.</summary>
        public static Key ParseKey(string name)
        {
            if (Enum.TryParse(name, true, out Key k) && k != Key.None) return k;
            if (Enum.TryParse(name, true, out KeyCode c)) return ToKey(c);
            throw new ArgumentException("unknown key " + name);
        }

        internal static Key ToKey(KeyCode c)
        {
            string n = c.ToString();
            switch (c)
            {
                case KeyCode.Return: return Key.Enter;
                case KeyCode.KeypadEnter: return Key.NumpadEnter;
                case KeyCode.LeftControl: return Key.LeftCtrl;
                case KeyCode.RightControl: return Key.RightCtrl;
                case KeyCode.BackQuote: return Key.Backquote;
            }
            if (n.StartsWith("Alpha")) n = "Digit" + n.Substring(5);
            else if (n.StartsWith("Keypad")) n = "Numpad" + n.Substring(6);
            return Enum.TryParse(n, out Key k) ? k : Key.None;
        }

        internal static KeyCode ToKeyCode(Key k)
        {
            foreach (KeyCode c in Enum.GetValues(typeof(KeyCode))) if (c != KeyCode.None && ToKey(c) == k) return c;
            return KeyCode.None;
        }

        /// <summary>Down for the next frame only (a tap).</summary>
        public static void Press(Key k) { lock (Typed) Tapped.Add(k); }
        public static void Hold(Key k, bool down) { lock (Typed) { if (down) HostDown.Add(k); else HostDown.Remove(k); } }
        /// <summary>Mouse position in screen pixels, top-left origin (as IMGUI counts).</summary>
        public static void MoveMouse(float x, float y) { lock (Typed) { _hostX = x; _hostY = y; } }
        public static void Button(int b, bool down) { lock (Typed) { HostButtons[b] = down; if (down) TappedButtons[b] = true; } }
        /// <summary>Wheel notches; positive is towards the user (down), as IMGUI's delta.y.</summary>
        public static void Wheel(float notches) { lock (Typed) _scroll += notches; }
        public static void Type(string text) { lock (Typed) Typed.AddRange(text); }

        internal static bool ButtonPressed(int b) => Buttons[b] && !PrevButtons[b];
        internal static bool ButtonReleased(int b) => !Buttons[b] && PrevButtons[b];

        internal static void Apply()
        {
            char[] typed;
            lock (Typed)
            {
                var now = new HashSet<Key>(HostDown); now.UnionWith(Tapped); Tapped.Clear();
                Pressed = new HashSet<Key>(now.Except(Down)); Down = now;
                PrevButtons = Buttons; Buttons = new bool[3];
                for (int i = 0; i < 3; i++) { Buttons[i] = HostButtons[i] || TappedButtons[i]; TappedButtons[i] = false; }
                MouseX = _hostX; MouseY = _hostY; FrameScroll = _scroll; _scroll = 0;
                typed = Typed.ToArray(); Typed.Clear();
            }
            FrameEvents.Clear();
            var pos = new Vector2(MouseX, MouseY);
            EventModifiers mods = (Down.Contains(Key.LeftCtrl) || Down.Contains(Key.RightCtrl) ? EventModifiers.Control : 0)
                                | (Down.Contains(Key.LeftShift) || Down.Contains(Key.RightShift) ? EventModifiers.Shift : 0);
            for (int i = 0; i < 3; i++)
            {
                if (ButtonPressed(i)) FrameEvents.Add(new Event { type = EventType.MouseDown, button = i, mousePosition = pos, modifiers = mods });
                if (ButtonReleased(i)) FrameEvents.Add(new Event { type = EventType.MouseUp, button = i, mousePosition = pos, modifiers = mods });
            }
            if (FrameScroll != 0) FrameEvents.Add(new Event { type = EventType.ScrollWheel, delta = new Vector2(0, FrameScroll * 3f), mousePosition = pos, modifiers = mods });
            foreach (var k in Pressed) FrameEvents.Add(new Event { type = EventType.KeyDown, keyCode = ToKeyCode(k), mousePosition = pos, modifiers = mods });
            foreach (var c in typed) FrameEvents.Add(new Event { type = EventType.KeyDown, character = c, mousePosition = pos, modifiers = mods });
            foreach (var c in typed) Keyboard.current.Typed(c);
        }
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8,
        Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        /// <summary>
        /// This is never null in this stub, whereas the Input System's Keyboard.current is null
        /// when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        public event Action<char> onTextInput;
        internal void Typed(char c) => onTextInput?.Invoke(c);
        public KeyControl this[Key k] { get { if (!_keys.TryGetValue(k, out var c)) _keys[k] = c = new KeyControl(k); return c; } }
        public ButtonControl ctrlKey => new AnyKey(Key.LeftCtrl, Key.RightCtrl);

        private sealed class AnyKey : ButtonControl
        {
            private readonly Key[] _k;
            public AnyKey(params Key[] k) { _k = k; }
            public override bool isPressed => _k.Any(HostInput.Down.Contains);
            public override bool wasPressedThisFrame => _k.Any(HostInput.Pressed.Contains);
        }
    }

    public class Mouse
    {
        /// <summary>
        /// This is also never null here, unlike the Input System's Mouse.current, which is null
        /// when no mouse is present.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        /// <summary>Bottom-left origin, as the Input System reports it.</summary>
        public Vector2Control position { get; } = new Vector2Control(() => new Vector2(HostInput.MouseX, Screen.height - HostInput.MouseY));
        /// <summary>120 per notch, positive away from the user.</summary>
        public Vector2Control scroll { get; } = new Vector2Control(() => new Vector2(0, -HostInput.FrameScroll * 120f));
        public ButtonControl leftButton { get; } = new MouseButton(0);

        private sealed class MouseButton : ButtonControl
        {
            private readonly int _b;
            public MouseButton(int b) { _b = b; }
            public override bool isPressed => HostInput.Buttons[_b];
            public override bool wasPressedThisFrame => HostInput.ButtonPressed(_b);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl<T>
    {
        public abstract T ReadValue();
    }

    public abstract class ButtonControl
    {
        public abstract bool isPressed { get; }
        public abstract bool wasPressedThisFrame { get; }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        public KeyControl(Key k) { keyCode = k; }
        public override bool isPressed => HostInput.Down.Contains(keyCode);
        public override bool wasPressedThisFrame => HostInput.Pressed.Contains(keyCode);
    }

    public class Vector2Control : InputControl<Vector2>
    {
        private readonly Func<Vector2> _read;
        public Vector2Control(Func<Vector2> read) { _read = read; }
        public override Vector2 ReadValue() => _read();
    }
}
