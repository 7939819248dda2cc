// Stand-in for UnityEngine.BoxCollider, SphereCollider and CapsuleCollider: their sizes placed in world space by the transform.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set { m_Center = value; ShapeChanged(); } }
        public Vector3 size { get => m_Size; set { m_Size = value; ShapeChanged(); } }

        internal override PhysicsShape ShapeAt(Matrix4x4 m)
        {
            Vector3 x = m.MultiplyVector(Vector3.right), y = m.MultiplyVector(Vector3.up), z = m.MultiplyVector(Vector3.forward);
            var extents = new Vector3(m_Size.x * x.magnitude, m_Size.y * y.magnitude, m_Size.z * z.magnitude) * 0.5f;
            return PhysicsShape.Box(m.MultiplyPoint3x4(m_Center), x, y, z, extents);
        }
    }

    public class SphereCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;

        public Vector3 center { get => m_Center; set { m_Center = value; ShapeChanged(); } }
        public float radius { get => m_Radius; set { m_Radius = value; ShapeChanged(); } }

        internal override PhysicsShape ShapeAt(Matrix4x4 m)
        {
            float scale = Mathf.Max(m.MultiplyVector(Vector3.right).magnitude,
                Mathf.Max(m.MultiplyVector(Vector3.up).magnitude, m.MultiplyVector(Vector3.forward).magnitude));
            Vector3 c = m.MultiplyPoint3x4(m_Center);
            return PhysicsShape.Segment(c, c, Mathf.Abs(m_Radius) * scale);
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;
        [SerializeField] float m_Height = 2f;
        [SerializeField] int m_Direction = 1;

        public Vector3 center { get => m_Center; set { m_Center = value; ShapeChanged(); } }
        public float radius { get => m_Radius; set { m_Radius = value; ShapeChanged(); } }
        public float height { get => m_Height; set { m_Height = value; ShapeChanged(); } }
        /// <summary>The capsule's axis: 0 is X, 1 is Y, 2 is Z.</summary>
        public int direction { get => m_Direction; set { m_Direction = value; ShapeChanged(); } }

        internal override PhysicsShape ShapeAt(Matrix4x4 m)
        {
            int axis = Mathf.Clamp(m_Direction, 0, 2);
            Vector3 along = m.MultiplyVector(axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward);
            Vector3 across1 = m.MultiplyVector(axis == 0 ? Vector3.up : Vector3.right);
            Vector3 across2 = m.MultiplyVector(axis == 2 ? Vector3.up : Vector3.forward);
            return Capsule(m.MultiplyPoint3x4(m_Center), along, Mathf.Max(across1.magnitude, across2.magnitude), m_Height, m_Radius);
        }

        /// <summary>A capsule of the given height along the scaled axis, its radius scaled by the widest cross scale.</summary>
        internal static PhysicsShape Capsule(Vector3 center, Vector3 scaledAxis, float crossScale, float height, float radius)
        {
            float length = scaledAxis.magnitude;
            Vector3 unit = length > 1e-12f ? scaledAxis / length : Vector3.up;
            float r = Mathf.Abs(radius) * crossScale;
            float half = Mathf.Max(0f, Mathf.Abs(height) * length * 0.5f - r);
            return PhysicsShape.Segment(center - unit * half, center + unit * half, r);
        }
    }
}
