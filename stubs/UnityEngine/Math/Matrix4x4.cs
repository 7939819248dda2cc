// Stand-in for UnityEngine.Matrix4x4 (engine transform matrix value type).
using System;
using System.Linq;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Matrix4x4 also has a [row, column] indexer, zero, transpose, MultiplyPoint and
    /// GetColumn; this stub offers none of them.
    /// </summary>
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        // Element mRC is row R, column C; stored column by column as in the engine.
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        float Get(int row, int column)
        {
            switch (row + column * 4)
            {
                case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
                case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
                case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
                case 12: return m03; case 13: return m13; case 14: return m23; default: return m33;
            }
        }

        static Matrix4x4 FromArray(float[,] a) => new Matrix4x4
        {
            m00 = a[0, 0], m01 = a[0, 1], m02 = a[0, 2], m03 = a[0, 3],
            m10 = a[1, 0], m11 = a[1, 1], m12 = a[1, 2], m13 = a[1, 3],
            m20 = a[2, 0], m21 = a[2, 1], m22 = a[2, 2], m23 = a[2, 3],
            m30 = a[3, 0], m31 = a[3, 1], m32 = a[3, 2], m33 = a[3, 3],
        };

        public static Matrix4x4 Scale(Vector3 vector) => new Matrix4x4 { m00 = vector.x, m11 = vector.y, m22 = vector.z, m33 = 1f };

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 right = q * new Vector3(s.x, 0f, 0f);
            Vector3 up = q * new Vector3(0f, s.y, 0f);
            Vector3 forward = q * new Vector3(0f, 0f, s.z);
            return new Matrix4x4
            {
                m00 = right.x, m10 = right.y, m20 = right.z,
                m01 = up.x, m11 = up.y, m21 = up.z,
                m02 = forward.x, m12 = forward.y, m22 = forward.z,
                m03 = pos.x, m13 = pos.y, m23 = pos.z, m33 = 1f,
            };
        }

        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            var a = new float[4, 4];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    a[r, c] = lhs.Get(r, 0) * rhs.Get(0, c) + lhs.Get(r, 1) * rhs.Get(1, c) + lhs.Get(r, 2) * rhs.Get(2, c) + lhs.Get(r, 3) * rhs.Get(3, c);
            return FromArray(a);
        }

        public Vector3 MultiplyPoint3x4(Vector3 point) => new Vector3(
            m00 * point.x + m01 * point.y + m02 * point.z + m03,
            m10 * point.x + m11 * point.y + m12 * point.z + m13,
            m20 * point.x + m21 * point.y + m22 * point.z + m23);

        public Vector3 MultiplyVector(Vector3 vector) => new Vector3(
            m00 * vector.x + m01 * vector.y + m02 * vector.z,
            m10 * vector.x + m11 * vector.y + m12 * vector.z,
            m20 * vector.x + m21 * vector.y + m22 * vector.z);

        // Gauss-Jordan elimination with partial pivoting; a singular matrix gives the zero matrix.
        public Matrix4x4 inverse
        {
            get
            {
                var a = new double[4, 8];
                for (int r = 0; r < 4; r++)
                {
                    for (int c = 0; c < 4; c++)
                        a[r, c] = Get(r, c);
                    a[r, 4 + r] = 1.0;
                }
                for (int col = 0; col < 4; col++)
                {
                    int pivot = col;
                    for (int r = col + 1; r < 4; r++)
                        if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col]))
                            pivot = r;
                    if (Math.Abs(a[pivot, col]) < 1e-12)
                        return new Matrix4x4();
                    for (int c = 0; c < 8; c++)
                        (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);
                    double inv = 1.0 / a[col, col];
                    for (int c = 0; c < 8; c++)
                        a[col, c] *= inv;
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == col || a[r, col] == 0.0)
                            continue;
                        double factor = a[r, col];
                        for (int c = 0; c < 8; c++)
                            a[r, c] -= factor * a[col, c];
                    }
                }
                var result = new float[4, 4];
                for (int r = 0; r < 4; r++)
                    for (int c = 0; c < 4; c++)
                        result[r, c] = (float)a[r, 4 + c];
                return FromArray(result);
            }
        }

        public bool Equals(Matrix4x4 other)
        {
            for (int i = 0; i < 16; i++)
                if (!Get(i % 4, i / 4).Equals(other.Get(i % 4, i / 4)))
                    return false;
            return true;
        }

        public override bool Equals(object other) => other is Matrix4x4 m && Equals(m);

        public override int GetHashCode()
        {
            var hash = new HashCode();
            for (int i = 0; i < 16; i++)
                hash.Add(Get(i % 4, i / 4));
            return hash.ToHashCode();
        }

        public override string ToString()
        {
            string text = "";
            for (int r = 0; r < 4; r++)
                text += string.Join("\t", new[] { Get(r, 0), Get(r, 1), Get(r, 2), Get(r, 3) }.Select(v => v.ToString("F5", CultureInfo.InvariantCulture))) + "\n";
            return text;
        }
    }
}
