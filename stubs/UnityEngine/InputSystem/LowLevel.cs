// Stand-in for UnityEngine.InputSystem.LowLevel: the device state structs that QueueStateEvent delivers.
using System;

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo
    {
    }

    public enum MouseButton { Left, Right, Middle, Forward, Back }

    /// <summary>The whole state of a keyboard: the set of keys held down.</summary>
    public struct KeyboardState : IInputStateTypeInfo
    {
        ulong low, high;

        public KeyboardState(params Key[] pressedKeys)
        {
            low = high = 0;
            if (pressedKeys == null) return;
            foreach (Key key in pressedKeys)
            {
                int bit = (int)key;
                if (bit < 0 || bit >= 128) throw new ArgumentOutOfRangeException(nameof(pressedKeys), key, "Not a keyboard key");
                if (bit < 64) low |= 1UL << bit;
                else high |= 1UL << (bit - 64);
            }
        }

        internal bool IsPressed(Key key)
        {
            int bit = (int)key;
            return bit < 64 ? (low & (1UL << bit)) != 0 : (high & (1UL << (bit - 64))) != 0;
        }
    }

    /// <summary>The whole state of a mouse: position, motion since the last state, and the buttons held.</summary>
    public struct MouseState : IInputStateTypeInfo
    {
        public Vector2 position;
        public Vector2 delta;
        public ushort buttons;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            ushort bit = (ushort)(1 << (int)button);
            buttons = state ? (ushort)(buttons | bit) : (ushort)(buttons & ~bit);
            return this;
        }

        internal bool IsPressed(MouseButton button) => (buttons & (1 << (int)button)) != 0;
    }

    public struct TouchState : IInputStateTypeInfo
    {
    }
}
