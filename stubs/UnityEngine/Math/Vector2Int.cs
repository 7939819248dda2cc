// Stand-in for UnityEngine.Vector2Int (engine value type).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Defines no == or != operators, unlike Unity's Vector2Int.
    /// </summary>
    public struct Vector2Int : IEquatable<Vector2Int>
    {
        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public int x { get; set; }
        public int y { get; set; }

        public bool Equals(Vector2Int other) => x == other.x && y == other.y;
        public override bool Equals(object other) => other is Vector2Int v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x}, {y})";
    }
}
