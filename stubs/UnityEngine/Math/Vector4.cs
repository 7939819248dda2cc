// Stand-in for UnityEngine.Vector4 (engine value type).
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Vector4: no == or != operators, and no Vector3 conversions.
    /// </summary>
    public struct Vector4 : IEquatable<Vector4>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static implicit operator Vector4(Vector2 v) => new Vector4(v.x, v.y, 0f, 0f);

        public bool Equals(Vector4 other) => x == other.x && y == other.y && z == other.z && w == other.w;
        public override bool Equals(object other) => other is Vector4 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);

        public override string ToString() => $"({F(x)}, {F(y)}, {F(z)}, {F(w)})";
        static string F(float v, string format = "F2") => v.ToString(format, CultureInfo.InvariantCulture);
    }
}
