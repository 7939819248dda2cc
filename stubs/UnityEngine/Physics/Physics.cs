// Stand-in for UnityEngine.Physics, RaycastHit and QueryTriggerInteraction: ray, line, sphere, capsule and box casts and overlaps, penetration and ignored pairs.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        Collider m_Collider;
        Vector3 m_Point, m_Normal;
        float m_Distance;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider; m_Point = point; m_Normal = normal; m_Distance = distance;
        }

        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;

        /// <summary>The hit body's transform when the collider belongs to a Rigidbody, else the collider's.</summary>
        public Transform transform
        {
            get
            {
                if (m_Collider == null) return null;
                Rigidbody body = PhysicsWorld.AttachedBody(m_Collider);
                return body != null ? body.transform : m_Collider.transform;
            }
        }
    }

    public static class Physics
    {
        const float Infinity = float.PositiveInfinity;
        static readonly List<Collider> candidates = new List<Collider>();
        static readonly List<RaycastHit> hits = new List<RaycastHit>();
        static readonly List<Collider> overlaps = new List<Collider>();

        public static Vector3 gravity { get => PhysicsWorld.Gravity; set => PhysicsWorld.Gravity = value; }

        /// <summary>Queries read the transforms as they are, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            PhysicsWorld.SetIgnored(collider1, collider2, ignore);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Infinity, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Cast(Point(origin), true, direction, maxDistance, layerMask, queryTriggerInteraction, false), out _);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Infinity, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Cast(Point(origin), true, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Infinity, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(Point(origin), true, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Infinity, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(Point(origin), true, direction, maxDistance, layerMask, queryTriggerInteraction, false), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 line = end - start;
            return Nearest(Cast(Point(start), true, line, line.magnitude, layerMask, queryTriggerInteraction, false), out _);
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Infinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(PhysicsShape.Segment(origin, origin, radius), false, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Infinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Cast(PhysicsShape.Segment(point1, point2, radius), false, direction, maxDistance, layerMask, queryTriggerInteraction, false), out _);

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Infinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(PhysicsShape.Segment(point1, point2, radius), false, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = Infinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(PhysicsShape.Segment(point1, point2, radius), false, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation,
            float maxDistance = Infinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Cast(PhysicsShape.Box(center, orientation, halfExtents), false, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation,
            float maxDistance = Infinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(PhysicsShape.Box(center, orientation, halfExtents), false, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(PhysicsShape.Segment(point0, point1, radius), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(PhysicsShape.Segment(point0, point1, radius), layerMask, queryTriggerInteraction), results);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(PhysicsShape.Segment(position, position, radius), layerMask, queryTriggerInteraction), results);

        /// <summary>The shortest move of colliderA, placed at positionA/rotationA, out of colliderB placed at positionB/rotationB.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            if (!PhysicsGeometry.Penetration(colliderA.ShapeAt(positionA, rotationA), colliderB.ShapeAt(positionB, rotationB),
                    out Vector3 way, out float depth)) return false;
            direction = way;
            distance = depth;
            return true;
        }

        static PhysicsShape Point(Vector3 p) => PhysicsShape.Segment(p, p, 0f);

        /// <summary>
        /// Every collider the moving shape meets, nearest first. A ray never hits what it starts inside; a
        /// swept shape that starts inside reports it (distance 0, point zero, normal against the sweep)
        /// only when asked, as the engine's All and NonAlloc casts do.
        /// </summary>
        static List<RaycastHit> Cast(PhysicsShape shape, bool ray, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction triggers, bool reportStartOverlaps)
        {
            hits.Clear();
            float length = direction.magnitude;
            if (length < 1e-12f || !(maxDistance >= 0f)) return hits;
            Vector3 unit = direction / length;
            Bounds area = shape.Bounds;
            area.Encapsulate(shape.Moved(unit * Math.Min(maxDistance, 1e5f)).Bounds);
            // UseGlobal and Collide pass the same flag, with no global setting read; in Unity,
            // UseGlobal follows Physics.queriesHitTriggers.
            PhysicsWorld.Gather(area, layerMask, triggers != QueryTriggerInteraction.Ignore, candidates);
            foreach (Collider c in candidates)
            {
                PhysicsShape target = c.WorldShape;
                SweepHit hit;
                if (ray)
                {
                    if (PhysicsGeometry.Ray(shape.A, unit, maxDistance, target, out hit)) hits.Add(new RaycastHit(c, hit.Point, hit.Normal, hit.Distance));
                    continue;
                }
                SweepResult result = PhysicsGeometry.Sweep(shape, unit, maxDistance, target, out hit);
                if (result == SweepResult.Hit) hits.Add(new RaycastHit(c, hit.Point, hit.Normal, hit.Distance));
                else if (result == SweepResult.Overlap && reportStartOverlaps) hits.Add(new RaycastHit(c, Vector3.zero, -unit, 0f));
            }
            // Hits are sorted nearest first, so RaycastAll, CapsuleCastAll, BoxCastAll and the
            // NonAlloc casts return them in order and a short results buffer keeps the nearest;
            // Unity gives no order for these.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static List<Collider> Overlap(PhysicsShape shape, int layerMask, QueryTriggerInteraction triggers)
        {
            overlaps.Clear();
            PhysicsWorld.Gather(shape.Bounds, layerMask, triggers != QueryTriggerInteraction.Ignore, candidates);
            foreach (Collider c in candidates)
                if (PhysicsGeometry.Overlaps(shape, c.WorldShape)) overlaps.Add(c);
            return overlaps;
        }

        static bool Nearest(List<RaycastHit> found, out RaycastHit hit)
        {
            hit = found.Count > 0 ? found[0] : default;
            return found.Count > 0;
        }

        static int Fill<T>(List<T> found, T[] results)
        {
            int count = Math.Min(found.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = found[i];
            return count;
        }
    }
}
