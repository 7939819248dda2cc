// Stand-in for UnityEngine.Color32 (engine 8-bit RGBA color value type).
using System;

namespace UnityEngine
{
    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        static byte ToByte(float value) => (byte)Math.Round(Mathf.Clamp01(value) * 255f);

        /// <summary>
        /// Unity also converts Color32 back to Color implicitly; this stub does not.
        /// </summary>
        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));

        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }
}
