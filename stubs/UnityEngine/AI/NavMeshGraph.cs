// Stand-in for the NavMesh surface itself: walkable top rectangles, the links between them and path search.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    /// <summary>An axis-aligned rectangle on the ground plane (x, z).</summary>
    struct Flat
    {
        public float x0, z0, x1, z1;

        public Flat(float x0, float z0, float x1, float z1) { this.x0 = x0; this.z0 = z0; this.x1 = x1; this.z1 = z1; }

        public bool Empty => x0 > x1 || z0 > z1;
        public Flat Expand(float d) => new Flat(x0 - d, z0 - d, x1 + d, z1 + d);
        public Flat Intersect(Flat o) => new Flat(Mathf.Max(x0, o.x0), Mathf.Max(z0, o.z0), Mathf.Min(x1, o.x1), Mathf.Min(z1, o.z1));
        public Vector3 Clamp(Vector3 p, float y) => new Vector3(Mathf.Clamp(p.x, x0, x1), y, Mathf.Clamp(p.z, z0, z1));

        public IEnumerable<Flat> Minus(Flat hole)
        {
            const float min = 1e-4f;
            if (hole.x0 >= x1 || hole.x1 <= x0 || hole.z0 >= z1 || hole.z1 <= z0) { yield return this; yield break; }
            float mx0 = Mathf.Max(x0, hole.x0), mx1 = Mathf.Min(x1, hole.x1);
            if (hole.x0 - x0 > min) yield return new Flat(x0, z0, hole.x0, z1);
            if (x1 - hole.x1 > min) yield return new Flat(hole.x1, z0, x1, z1);
            if (hole.z0 - z0 > min) yield return new Flat(mx0, z0, mx1, hole.z0);
            if (z1 - hole.z1 > min) yield return new Flat(mx0, hole.z1, mx1, z1);
        }
    }

    /// <summary>One walkable rectangle at height y, built for one agent type.</summary>
    sealed class NavMeshPatch
    {
        public readonly Flat rect;
        public readonly float y, radius, height, climb;
        public readonly int area, agentTypeID;
        public readonly List<(NavMeshPatch to, Flat portal)> links = new List<(NavMeshPatch, Flat)>();

        public NavMeshPatch(Flat rect, float y, int area, NavMeshBuildSettings settings)
        {
            this.rect = rect; this.y = y; this.area = area;
            agentTypeID = settings.agentTypeID;
            radius = settings.agentRadius; height = settings.agentHeight; climb = settings.agentClimb;
        }

        public Vector3 Closest(Vector3 p) => rect.Clamp(p, y);
        public bool Passes(NavMeshQueryFilter filter) => agentTypeID == filter.agentTypeID && (filter.areaMask & (1 << area)) != 0;
    }

    static class NavMeshGraph
    {
        // Tops closer than this count as touching.
        const float Touch = .01f;

        /// <summary>
        /// Tops are joined only where their rectangles touch within Touch and their heights differ
        /// by no more than the smaller climb. There are no off-mesh links, which in Unity can join
        /// separate parts of the NavMesh. Gaps and drops between tops are therefore never crossed
        /// here.
        /// </summary>
        public static void Link(List<NavMeshPatch> patches)
        {
            foreach (NavMeshPatch p in patches) p.links.Clear();
            for (int i = 0; i < patches.Count; i++)
                for (int j = i + 1; j < patches.Count; j++)
                {
                    NavMeshPatch a = patches[i], b = patches[j];
                    if (a.agentTypeID != b.agentTypeID || Mathf.Abs(a.y - b.y) > Mathf.Min(a.climb, b.climb)) continue;
                    Flat portal = a.rect.Expand(Touch).Intersect(b.rect.Expand(Touch));
                    if (portal.Empty) continue;
                    a.links.Add((b, portal));
                    b.links.Add((a, portal));
                }
        }

        /// <summary>The nearest point within maxDistance, or (for agents) within each top's agent extents.</summary>
        public static bool Nearest(List<NavMeshPatch> patches, Vector3 point, float maxDistance, bool agentExtents,
            NavMeshQueryFilter filter, out NavMeshPatch found, out Vector3 position)
        {
            found = null; position = point;
            float best = float.PositiveInfinity;
            foreach (NavMeshPatch p in patches)
            {
                if (!p.Passes(filter)) continue;
                Vector3 q = p.Closest(point);
                float d = Vector3.Distance(q, point);
                bool inside = agentExtents
                    ? Mathf.Abs(q.x - point.x) <= Mathf.Max(p.radius, .05f) && Mathf.Abs(q.z - point.z) <= Mathf.Max(p.radius, .05f)
                      && Mathf.Abs(q.y - point.y) <= Mathf.Max(p.height, .05f)
                    : d <= maxDistance;
                if (inside && d < best) { best = d; found = p; position = q; }
            }
            return found != null;
        }

        /// <summary>
        /// Searches the linked tops from the start to the goal through the corners and centres of the shared
        /// edges, then pulls the crossing points straight. When the goal is not connected the path ends at the
        /// reachable point nearest to it.
        /// </summary>
        public static NavMeshPathStatus FindPath(List<NavMeshPatch> patches, Vector3 from, Vector3 to, NavMeshQueryFilter filter,
            List<Vector3> corners)
        {
            corners.Clear();
            if (!Nearest(patches, from, 0f, true, filter, out NavMeshPatch start, out Vector3 a) ||
                !Nearest(patches, to, 0f, true, filter, out NavMeshPatch goal, out Vector3 b))
                return NavMeshPathStatus.PathInvalid;

            var status = NavMeshPathStatus.PathComplete;
            var reachable = new HashSet<NavMeshPatch> { start };
            var queue = new Queue<NavMeshPatch>(reachable);
            while (queue.Count > 0)
                foreach ((NavMeshPatch next, Flat _) in queue.Dequeue().links)
                    if (next.Passes(filter) && reachable.Add(next)) queue.Enqueue(next);
            if (!reachable.Contains(goal))
            {
                status = NavMeshPathStatus.PathPartial;
                float best = float.PositiveInfinity;
                foreach (NavMeshPatch p in reachable)
                {
                    float d = Vector3.Distance(p.Closest(b), b);
                    if (d < best) { best = d; goal = p; }
                }
                b = goal.Closest(b);
            }

            // A* over points: the start, then a corner or the centre of each crossed edge, standing on the top beyond it.
            var cost = new Dictionary<Step, float>();
            var back = new Dictionary<Step, Step>();
            var open = new PriorityQueue<Step, float>();
            var first = new Step(start, null, a, default);
            cost[first] = 0f;
            open.Enqueue(first, Vector3.Distance(a, b));
            Step end = null;
            while (open.Count > 0)
            {
                Step current = open.Dequeue();
                if (current.patch == null) { end = current; break; }
                float c = cost[current];
                if (current.patch == goal) Visit(current, new Step(null, null, b, default), c + Vector3.Distance(current.point, b));
                foreach ((NavMeshPatch next, Flat portal) in current.patch.links)
                {
                    if (!next.Passes(filter) || next == current.from) continue;
                    for (int k = 0; k < 5; k++)
                    {
                        Vector3 point = k == 4
                            ? new Vector3((portal.x0 + portal.x1) * .5f, next.y, (portal.z0 + portal.z1) * .5f)
                            : new Vector3(k % 3 == 0 ? portal.x0 : portal.x1, next.y, k < 2 ? portal.z0 : portal.z1);
                        Visit(current, new Step(next, current.patch, point, portal), c + Vector3.Distance(current.point, point));
                    }
                }
            }

            void Visit(Step current, Step next, float c)
            {
                if (cost.TryGetValue(next, out float old) && old <= c) return;
                cost[next] = c;
                back[next] = current;
                open.Enqueue(next, c + Vector3.Distance(next.point, b));
            }

            var chain = new List<Step>();
            for (Step s = back[end]; s != first; s = back[s]) chain.Insert(0, s);
            var points = new List<Vector3> { a };
            foreach (Step s in chain) points.Add(s.point);
            points.Add(b);
            for (int pass = 0; pass < 200; pass++)
            {
                float moved = 0f;
                for (int i = 1; i < points.Count - 1; i++)
                {
                    Vector3 p = Crossing(chain[i - 1].portal, points[i - 1], points[i + 1], chain[i - 1].patch.y);
                    moved = Mathf.Max(moved, (p - points[i]).sqrMagnitude);
                    points[i] = p;
                }
                if (moved < 1e-12f) break;
            }

            corners.Add(a);
            for (int i = 1; i < points.Count - 1; i++)
            {
                Vector3 last = corners[corners.Count - 1], p = points[i], next = points[i + 1];
                bool level = Mathf.Abs(p.y - last.y) < 1e-4f && Mathf.Abs(p.y - next.y) < 1e-4f;
                if (!(level && Straight(last, p, next)) && (p - last).sqrMagnitude > 1e-10f) corners.Add(p);
            }
            corners.Add(b);
            return status;
        }

        /// <summary>A search node: standing at a point on a top, having come from another top (null at the ends).</summary>
        sealed class Step : IEquatable<Step>
        {
            public readonly NavMeshPatch patch, from;
            public readonly Vector3 point;
            public readonly Flat portal;

            public Step(NavMeshPatch patch, NavMeshPatch from, Vector3 point, Flat portal)
            {
                this.patch = patch; this.from = from; this.point = point; this.portal = portal;
            }

            public bool Equals(Step o) => o != null && o.patch == patch && o.from == from && o.point.Equals(point);
            public override bool Equals(object o) => Equals(o as Step);
            public override int GetHashCode() => HashCode.Combine(patch, from, point);
        }

        static bool Straight(Vector3 a, Vector3 p, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 1e-12f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return (a + ab * t - p).sqrMagnitude < 1e-8f;
        }

        // The point of the portal that makes a -> point -> b shortest on the ground plane.
        static Vector3 Crossing(Flat r, Vector3 a, Vector3 b, float y)
        {
            float t0 = 0f, t1 = 1f, dx = b.x - a.x, dz = b.z - a.z;
            if (Clip(-dx, a.x - r.x0, ref t0, ref t1) && Clip(dx, r.x1 - a.x, ref t0, ref t1) &&
                Clip(-dz, a.z - r.z0, ref t0, ref t1) && Clip(dz, r.z1 - a.z, ref t0, ref t1))
            {
                float t = (t0 + t1) * .5f;
                return r.Clamp(new Vector3(a.x + dx * t, 0f, a.z + dz * t), y);
            }
            Vector3 best = r.Clamp(a, y);
            float bestLength = Length(best, a, b);
            for (int e = 0; e < 4; e++)
            {
                Vector3 p = e < 2 ? OnEdge(a, b, e == 0 ? r.x0 : r.x1, r.z0, r.z1, false, y)
                                  : OnEdge(a, b, e == 2 ? r.z0 : r.z1, r.x0, r.x1, true, y);
                float length = Length(p, a, b);
                if (length < bestLength) { bestLength = length; best = p; }
            }
            return best;
        }

        // The shortest a -> point -> b with the point on an axis-aligned edge (across = c, along in [lo, hi]): reflect b when both lie on one side.
        static Vector3 OnEdge(Vector3 a, Vector3 b, float c, float lo, float hi, bool alongX, float y)
        {
            float au = alongX ? a.z : a.x, av = alongX ? a.x : a.z, bu = alongX ? b.z : b.x, bv = alongX ? b.x : b.z;
            if ((au - c) * (bu - c) > 0f) bu = 2f * c - bu;
            float v = Mathf.Abs(bu - au) < 1e-9f ? av : av + (c - au) / (bu - au) * (bv - av);
            v = Mathf.Clamp(v, lo, hi);
            return alongX ? new Vector3(v, y, c) : new Vector3(c, y, v);
        }

        static float Length(Vector3 p, Vector3 a, Vector3 b) => Flat2(p - a) + Flat2(b - p);
        static float Flat2(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);

        static bool Clip(float p, float q, ref float t0, ref float t1)
        {
            if (Mathf.Abs(p) < 1e-12f) return q >= 0f;
            float t = q / p;
            if (p < 0f) { if (t > t1) return false; if (t > t0) t0 = t; }
            else { if (t < t0) return false; if (t < t1) t1 = t; }
            return true;
        }
    }
}
