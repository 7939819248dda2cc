// Stand-in for the Input System's devices (InputControl, InputDevice, Keyboard, Mouse, Touchscreen) and the Key enum.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal string controlName;
        /// <summary>
        /// Gives only the control name or type name, whereas Unity's gives the layout and full
        /// path, such as Key:/Keyboard/e.
        /// </summary>
        public override string ToString() => controlName ?? GetType().Name;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
    }

    public class InputDevice : InputControl
    {
        public bool added { get; internal set; }

        public virtual void MakeCurrent() { }

        /// <summary>Shifts this frame's values to "previous" at the start of an input update.</summary>
        internal virtual void BeginFrame() { }
        internal virtual bool Accepts(object state) => false;
        internal virtual void ApplyState(object state) { }
        internal virtual void OnRemoved() { }

        /// <summary>Reads a control by its path name (e.g. "leftButton") at this or the previous frame.</summary>
        internal virtual bool TryRead(string control, bool previous, out Vector2 value, out bool isVector)
        {
            value = default;
            isVector = false;
            return false;
        }

        internal static bool ReadButton(ButtonControl button, bool previous, out Vector2 value, out bool isVector)
        {
            value = new Vector2((previous ? button.previous : button.current) ? 1f : 0f, 0f);
            isVector = false;
            return true;
        }
    }

    public class Pointer : InputDevice
    {
    }

    public class Keyboard : InputDevice
    {
        internal static readonly int KeyCount = Enum.GetValues(typeof(Key)).Length;
        readonly KeyControl[] keys = new KeyControl[KeyCount];

        public Keyboard()
        {
            for (int i = 1; i < KeyCount; i++) keys[i] = new KeyControl { controlName = ((Key)i).ToString() };
        }

        public static Keyboard current { get; private set; }

        public KeyControl eKey => keys[(int)Key.E];
        public KeyControl enterKey => keys[(int)Key.Enter];
        public KeyControl escapeKey => keys[(int)Key.Escape];
        public KeyControl numpadEnterKey => keys[(int)Key.NumpadEnter];
        public KeyControl spaceKey => keys[(int)Key.Space];
        public KeyControl wKey => keys[(int)Key.W];

        public override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }
        internal static void ClearCurrent() => current = null;

        internal override void BeginFrame()
        {
            for (int i = 1; i < KeyCount; i++) keys[i].previous = keys[i].current;
        }

        internal override bool Accepts(object state) => state is KeyboardState;

        internal override void ApplyState(object state)
        {
            var s = (KeyboardState)state;
            for (int i = 1; i < KeyCount; i++) keys[i].current = s.IsPressed((Key)i);
        }

        internal override bool TryRead(string control, bool previous, out Vector2 value, out bool isVector)
        {
            Key key = KeyOf(control);
            if (key != Key.None) return ReadButton(keys[(int)key], previous, out value, out isVector);
            return base.TryRead(control, previous, out value, out isVector);
        }

        /// <summary>Key of a control name as written in binding paths: "e", "leftCtrl", "1", "numpadEnter".</summary>
        internal static Key KeyOf(string control)
        {
            if (string.IsNullOrEmpty(control)) return Key.None;
            if (char.IsDigit(control[0]))
                return control.Length == 1 ? (control[0] == '0' ? Key.Digit0 : Key.Digit1 + (control[0] - '1')) : Key.None;
            return Enum.TryParse(control, true, out Key key) ? key : Key.None;
        }
    }

    public class Mouse : Pointer
    {
        readonly ButtonControl left = new ButtonControl { controlName = "leftButton" };
        readonly ButtonControl right = new ButtonControl { controlName = "rightButton" };
        readonly ButtonControl middle = new ButtonControl { controlName = "middleButton" };
        Vector2 position, previousPosition, delta, previousDelta;

        public static Mouse current { get; private set; }

        public ButtonControl leftButton => left;

        public override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }
        internal static void ClearCurrent() => current = null;

        internal override void BeginFrame()
        {
            left.previous = left.current;
            right.previous = right.current;
            middle.previous = middle.current;
            previousPosition = position;
            previousDelta = delta;
            delta = Vector2.zero;
        }

        internal override bool Accepts(object state) => state is MouseState;

        internal override void ApplyState(object state)
        {
            var s = (MouseState)state;
            left.current = s.IsPressed(MouseButton.Left);
            right.current = s.IsPressed(MouseButton.Right);
            middle.current = s.IsPressed(MouseButton.Middle);
            position = s.position;
            delta += s.delta;
        }

        internal override bool TryRead(string control, bool previous, out Vector2 value, out bool isVector)
        {
            switch (control.ToLowerInvariant())
            {
                case "leftbutton": case "press": return ReadButton(left, previous, out value, out isVector);
                case "rightbutton": return ReadButton(right, previous, out value, out isVector);
                case "middlebutton": return ReadButton(middle, previous, out value, out isVector);
                case "delta": value = previous ? previousDelta : delta; isVector = true; return true;
                case "position": value = previous ? previousPosition : position; isVector = true; return true;
            }
            // Only the three buttons, press, delta and position are readable, so Unity Mouse
            // controls such as scroll, backButton or forwardButton read nothing here.
            return base.TryRead(control, previous, out value, out isVector);
        }
    }

    public class Touchscreen : Pointer
    {
        readonly TouchControl primary = new TouchControl { controlName = "primaryTouch" };

        /// <summary>
        /// Nothing assigns this, so it stays null here, unlike Unity, where it is set when a
        /// touchscreen is added or used; Touchscreen also takes no state and reads no controls, so
        /// &lt;Touchscreen&gt; bindings give nothing.
        /// </summary>
        public static Touchscreen current { get; private set; }

        public TouchControl primaryTouch => primary;
    }

    /// <summary>Keyboard keys by their physical position, named as the Input System names them.</summary>
    public enum Key
    {
        /// <summary>
        /// Unlike Unity's Key, this enum has no alias members such as AltGr or LeftWindows, so
        /// KeyOf cannot parse those names.
        /// </summary>
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }
}
