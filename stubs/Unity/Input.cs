// Stand-in for Unity's Input System (UnityEngine.InputSystem): one keyboard and one mouse, fed by the host
// (HostConsole's typed commands, or tests) instead of a device.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter,
        /// <summary>
        /// The enum has fewer keys than Unity's Key enum, which also has the numpad digits and
        /// operators, among others.
        /// </summary>
        F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        /// <summary>
        /// Always set here, unlike Unity, where Keyboard.current is null while no keyboard is
        /// connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        readonly Dictionary<Key, KeyControl> keys = Enum.GetValues(typeof(Key)).Cast<Key>().Distinct().ToDictionary(k => k, k => new KeyControl());
        readonly List<(Key key, bool down)> pending = new List<(Key, bool)>();

        public KeyControl this[Key key] => keys[key];
        public ButtonControl anyKey => new ButtonControl(keys.Values.ToArray());
        public ButtonControl ctrlKey => new ButtonControl(keys[Key.LeftCtrl], keys[Key.RightCtrl]);
        public ButtonControl shiftKey => new ButtonControl(keys[Key.LeftShift], keys[Key.RightShift]);
        public ButtonControl altKey => new ButtonControl(keys[Key.LeftAlt], keys[Key.RightAlt]);
        public KeyControl cKey => keys[Key.C];

        /// <summary>The keys go down at the next frame.</summary>
        public void Press(params Key[] down) { foreach (Key k in down) pending.Add((k, true)); }

        /// <summary>The keys go up at the next frame.</summary>
        public void Release(params Key[] up) { foreach (Key k in up) pending.Add((k, false)); }

        internal void BeginFrame()
        {
            foreach ((Key key, bool down) in pending) keys[key].Set(down);
            pending.Clear();
        }
    }

    public class Mouse
    {
        /// <summary>
        /// Always set here too, whereas in Unity Mouse.current is null when there is no mouse.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control();
        public void WarpCursorPosition(Vector2 p) => position.value = p;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        readonly KeyControl[] parts;
        internal ButtonControl(params KeyControl[] parts) { this.parts = parts; }
        public virtual bool isPressed => parts.Any(p => p.isPressed);
        public virtual bool wasPressedThisFrame => parts.Any(p => p.wasPressedThisFrame);
        public virtual bool wasReleasedThisFrame => parts.Any(p => p.wasReleasedThisFrame);
    }

    public class KeyControl : ButtonControl
    {
        bool pressed;
        int changedFrame = -1;

        internal KeyControl() { }
        internal void Set(bool down)
        {
            pressed = down;
            changedFrame = Time.frameCount;
        }
        public override bool isPressed => pressed;
        public override bool wasPressedThisFrame => pressed && changedFrame == Time.frameCount;
        public override bool wasReleasedThisFrame => !pressed && changedFrame == Time.frameCount;
    }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}
