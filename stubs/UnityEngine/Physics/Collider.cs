// Stand-in for UnityEngine.Collider: a shape placed by its transform (rotation, lossy scale), its layers and overrides, bounds, ClosestPoint and Raycast.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_IsTrigger;
        [SerializeField] float m_ContactOffset = 0.01f;
        [SerializeField] LayerMask m_IncludeLayers;
        [SerializeField] LayerMask m_ExcludeLayers;
        [SerializeField] int m_LayerOverridePriority;

        // The world shape is kept until the transform chain or the collider's own settings change.
        PhysicsShape cachedShape;
        Bounds cachedBounds;
        int cachedVersion = -1, version;
        Transform[] poseChain = new Transform[0];
        Vector3[] posePositions = new Vector3[0], poseScales = new Vector3[0];
        Quaternion[] poseRotations = new Quaternion[0];

        public Collider() => PhysicsWorld.Register(this);

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public float contactOffset { get => m_ContactOffset; set => m_ContactOffset = Mathf.Max(0f, value); }
        public LayerMask includeLayers { get => m_IncludeLayers; set => m_IncludeLayers = value; }
        public LayerMask excludeLayers { get => m_ExcludeLayers; set => m_ExcludeLayers = value; }
        public int layerOverridePriority { get => m_LayerOverridePriority; set => m_LayerOverridePriority = value; }

        /// <summary>World-space box around the shape; empty for a disabled or inactive collider, as in the engine.</summary>
        public Bounds bounds => IsLive ? WorldBounds : new Bounds();

        public Vector3 ClosestPoint(Vector3 position) => WorldShape.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!IsLive || !PhysicsGeometry.Ray(ray.origin, ray.direction, maxDistance, WorldShape, out SweepHit hit)) return false;
            hitInfo = new RaycastHit(this, hit.Point, hit.Normal, hit.Distance);
            return true;
        }

        internal bool IsLive => m_Enabled && !destroyed && gameObject != null && gameObject.activeInHierarchy;

        /// <summary>The shape for a local-to-world matrix; each collider type builds its own.</summary>
        internal virtual PhysicsShape ShapeAt(Matrix4x4 localToWorld)
        {
            Vector3 c = localToWorld.MultiplyPoint3x4(Vector3.zero);
            return PhysicsShape.Segment(c, c, 0);
        }

        internal PhysicsShape ShapeAt(Vector3 position, Quaternion rotation) =>
            ShapeAt(Matrix4x4.TRS(position, rotation, transform.lossyScale));

        internal void ShapeChanged() => version++;

        internal PhysicsShape WorldShape { get { Refresh(); return cachedShape; } }
        internal Bounds WorldBounds { get { Refresh(); return cachedBounds; } }

        void Refresh()
        {
            // Any change of local position, rotation or scale anywhere up the parent chain, or a
            // ShapeChanged call, rebuilds the shape at once, so the next query sees a moved
            // transform; Unity, with autoSyncTransforms off as by default, sees it only after
            // Physics.SyncTransforms or the next simulation step.
            if (cachedVersion == version && PoseUnchanged()) return;
            cachedShape = ShapeAt(transform.localToWorldMatrix);
            cachedBounds = cachedShape.Bounds;
            CapturePose();
            cachedVersion = version;
        }

        bool PoseUnchanged()
        {
            int i = 0;
            for (Transform t = transform; !ReferenceEquals(t, null); t = t.parent, i++)
                if (i >= poseChain.Length || !ReferenceEquals(poseChain[i], t) || !posePositions[i].Equals(t.localPosition)
                    || !poseRotations[i].Equals(t.localRotation) || !poseScales[i].Equals(t.localScale)) return false;
            return i == poseChain.Length;
        }

        void CapturePose()
        {
            int n = 0;
            for (Transform t = transform; !ReferenceEquals(t, null); t = t.parent) n++;
            if (poseChain.Length != n)
            {
                poseChain = new Transform[n];
                posePositions = new Vector3[n]; poseScales = new Vector3[n]; poseRotations = new Quaternion[n];
            }
            int i = 0;
            for (Transform t = transform; !ReferenceEquals(t, null); t = t.parent, i++)
            {
                poseChain[i] = t; posePositions[i] = t.localPosition; poseRotations[i] = t.localRotation; poseScales[i] = t.localScale;
            }
        }
    }
}
