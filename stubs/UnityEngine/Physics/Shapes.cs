// The stand-in's own collision geometry (not a Unity API): world-space spheres, capsules and boxes with their distances, sweeps and penetrations.
using System;

namespace UnityEngine.StandIn
{
    /// <summary>A convex shape in world space: a segment A..B swollen by Radius (sphere, capsule), or an oriented box.</summary>
    internal struct PhysicsShape
    {
        public bool IsBox;
        public Vector3 A, B;
        public float Radius;
        public Vector3 X, Y, Z;
        public Vector3 Extents;

        public static PhysicsShape Segment(Vector3 a, Vector3 b, float radius) => new PhysicsShape { A = a, B = b, Radius = Math.Max(0f, radius) };

        public static PhysicsShape Box(Vector3 center, Quaternion rotation, Vector3 extents) =>
            Box(center, rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward, extents);

        public static PhysicsShape Box(Vector3 center, Vector3 x, Vector3 y, Vector3 z, Vector3 extents)
        {
            // Gram-Schmidt keeps the axes orthonormal when a parent's scale skews them.
            x = Unit(x, Vector3.right);
            y = Unit(y - x * Vector3.Dot(y, x), Vector3.Cross(Vector3.forward, x));
            z = Vector3.Cross(x, y);
            return new PhysicsShape { IsBox = true, A = center, B = center, X = x, Y = y, Z = z, Extents = Abs(extents) };
        }

        public Vector3 Center => IsBox ? A : (A + B) * 0.5f;
        public Vector3 Axis(int i) => i == 0 ? X : i == 1 ? Y : Z;
        public float Extent(int i) => i == 0 ? Extents.x : i == 1 ? Extents.y : Extents.z;

        /// <summary>The smallest dimension of the shape, the yardstick for tolerances.</summary>
        public float Size => IsBox ? 2f * Math.Min(Extents.x, Math.Min(Extents.y, Extents.z)) : 2f * Radius;

        public PhysicsShape Moved(Vector3 offset) { PhysicsShape s = this; s.A += offset; s.B += offset; return s; }
        public PhysicsShape Grown(float amount) { PhysicsShape s = this; s.Radius += amount; return s; }

        public Bounds Bounds
        {
            get
            {
                var b = new Bounds();
                if (IsBox)
                {
                    var e = new Vector3(
                        Math.Abs(X.x) * Extents.x + Math.Abs(Y.x) * Extents.y + Math.Abs(Z.x) * Extents.z,
                        Math.Abs(X.y) * Extents.x + Math.Abs(Y.y) * Extents.y + Math.Abs(Z.y) * Extents.z,
                        Math.Abs(X.z) * Extents.x + Math.Abs(Y.z) * Extents.y + Math.Abs(Z.z) * Extents.z);
                    b.center = A; b.extents = e;
                    return b;
                }
                var r = Vector3.one * Radius;
                b.SetMinMax(Vector3.Min(A, B) - r, Vector3.Max(A, B) + r);
                return b;
            }
        }

        /// <summary>Projection half-width of the shape on a unit axis.</summary>
        public float ProjectedRadius(Vector3 axis) => IsBox
            ? Math.Abs(Vector3.Dot(X, axis)) * Extents.x + Math.Abs(Vector3.Dot(Y, axis)) * Extents.y + Math.Abs(Vector3.Dot(Z, axis)) * Extents.z
            : Math.Abs(Vector3.Dot(B - A, axis)) * 0.5f + Radius;

        /// <summary>The point of the solid shape nearest to p (p itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 p)
        {
            if (IsBox) return PhysicsGeometry.ClosestOnBox(this, p);
            Vector3 q = PhysicsGeometry.ClosestOnSegment(p, A, B);
            Vector3 d = p - q;
            float m = d.magnitude;
            return m <= Radius ? p : q + d * (Radius / m);
        }

        static Vector3 Unit(Vector3 v, Vector3 fallback)
        {
            float m = v.magnitude;
            return m > 1e-12f ? v / m : fallback;
        }
        static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    internal enum SweepResult { Miss, Hit, Overlap }

    internal struct SweepHit
    {
        public float Distance;
        public Vector3 Normal;
        public Vector3 Point;
    }

    /// <summary>Closest points, overlap, penetration and time of impact between shapes.</summary>
    internal static class PhysicsGeometry
    {
        /// <summary>The stopping tolerance for a query: a small fraction of the smaller shape, so tiny bodies stay exact.</summary>
        public static float Tolerance(PhysicsShape a, PhysicsShape b)
        {
            float size = a.Size > 0 ? (b.Size > 0 ? Math.Min(a.Size, b.Size) : a.Size) : b.Size;
            return Math.Max(2e-6f, 1e-4f * size);
        }

        public static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-20f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * t;
        }

        public static Vector3 ClosestOnBox(PhysicsShape box, Vector3 p)
        {
            Vector3 d = p - box.A;
            return box.A
                + box.X * Mathf.Clamp(Vector3.Dot(d, box.X), -box.Extents.x, box.Extents.x)
                + box.Y * Mathf.Clamp(Vector3.Dot(d, box.Y), -box.Extents.y, box.Extents.y)
                + box.Z * Mathf.Clamp(Vector3.Dot(d, box.Z), -box.Extents.z, box.Extents.z);
        }

        /// <summary>Closest points between segments p0..p1 and q0..q1.</summary>
        public static void SegmentSegment(Vector3 p0, Vector3 p1, Vector3 q0, Vector3 q1, out Vector3 a, out Vector3 b)
        {
            Vector3 d1 = p1 - p0, d2 = q1 - q0, r = p0 - q0;
            float aa = Vector3.Dot(d1, d1), ee = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (aa < 1e-20f && ee < 1e-20f) { a = p0; b = q0; return; }
            if (aa < 1e-20f) { s = 0; t = Mathf.Clamp01(f / ee); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (ee < 1e-20f) { t = 0; s = Mathf.Clamp01(-c / aa); }
                else
                {
                    float bb = Vector3.Dot(d1, d2), denom = aa * ee - bb * bb;
                    s = denom > 1e-12f * aa * ee ? Mathf.Clamp01((bb * f - c * ee) / denom) : 0f;
                    t = (bb * s + f) / ee;
                    if (t < 0) { t = 0; s = Mathf.Clamp01(-c / aa); }
                    else if (t > 1) { t = 1; s = Mathf.Clamp01((bb - c) / aa); }
                }
            }
            a = p0 + d1 * s;
            b = q0 + d2 * t;
        }

        /// <summary>Closest points between a segment and a box; the distance is convex along the segment, so a golden-section search finds it.</summary>
        public static void SegmentBox(Vector3 p0, Vector3 p1, PhysicsShape box, out Vector3 onSegment, out Vector3 onBox)
        {
            Vector3 d = p1 - p0;
            if (d.sqrMagnitude < 1e-20f) { onSegment = p0; onBox = ClosestOnBox(box, p0); return; }
            const float g = 0.618034f;
            float lo = 0, hi = 1;
            float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
            float f1 = BoxDistance2(box, p0 + d * x1), f2 = BoxDistance2(box, p0 + d * x2);
            for (int i = 0; i < 44; i++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = BoxDistance2(box, p0 + d * x1); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = BoxDistance2(box, p0 + d * x2); }
            }
            float s = (lo + hi) * 0.5f;
            // The ends are checked too: the minimum of a clamped search may sit exactly there.
            float best = BoxDistance2(box, p0 + d * s);
            float f0 = BoxDistance2(box, p0), fEnd = BoxDistance2(box, p1);
            if (f0 < best) { s = 0; best = f0; }
            if (fEnd < best) s = 1;
            onSegment = p0 + d * s;
            onBox = ClosestOnBox(box, onSegment);
        }

        static float BoxDistance2(PhysicsShape box, Vector3 p) => (p - ClosestOnBox(box, p)).sqrMagnitude;

        /// <summary>Distance between the cores (segments or boxes, radii left out) with the closest points; not for two boxes.</summary>
        public static float CoreDistance(PhysicsShape a, PhysicsShape b, out Vector3 pa, out Vector3 pb)
        {
            if (!a.IsBox && !b.IsBox) SegmentSegment(a.A, a.B, b.A, b.B, out pa, out pb);
            else if (!a.IsBox) SegmentBox(a.A, a.B, b, out pa, out pb);
            else if (!b.IsBox) SegmentBox(b.A, b.B, a, out pb, out pa);
            else throw new InvalidOperationException("box pairs use the separating-axis tests");
            return (pa - pb).magnitude;
        }

        // Candidate separating axes; one static buffer since the engine runs on one thread.
        static readonly Vector3[] axes = new Vector3[20];

        static int CandidateAxes(PhysicsShape a, PhysicsShape b)
        {
            int n = 0;
            if (a.IsBox) { axes[n++] = a.X; axes[n++] = a.Y; axes[n++] = a.Z; }
            if (b.IsBox) { axes[n++] = b.X; axes[n++] = b.Y; axes[n++] = b.Z; }
            for (int i = 0; i < 3; i++)
            {
                Vector3 ea = a.IsBox ? a.Axis(i) : a.B - a.A;
                for (int j = 0; j < 3; j++)
                {
                    Vector3 eb = b.IsBox ? b.Axis(j) : b.B - b.A;
                    Vector3 c = Vector3.Cross(ea, eb);
                    float m = c.magnitude;
                    if (m > 1e-6f * (ea.magnitude * eb.magnitude) && m > 1e-12f) axes[n++] = c / m;
                    if (!b.IsBox) break;
                }
                if (!a.IsBox) break;
            }
            if (!a.IsBox || !b.IsBox) { axes[n++] = Vector3.right; axes[n++] = Vector3.up; axes[n++] = Vector3.forward; }
            return n;
        }

        /// <summary>Smallest overlap over the candidate axes; positive means every axis overlaps by at least that much.</summary>
        static float SatOverlap(PhysicsShape a, PhysicsShape b, out Vector3 normal)
        {
            int n = CandidateAxes(a, b);
            Vector3 delta = a.Center - b.Center;
            float best = float.PositiveInfinity;
            normal = Vector3.up;
            for (int i = 0; i < n; i++)
            {
                Vector3 axis = axes[i];
                float c = Vector3.Dot(delta, axis);
                float overlap = a.ProjectedRadius(axis) + b.ProjectedRadius(axis) - Math.Abs(c);
                if (overlap < best) { best = overlap; normal = c < 0 ? -axis : axis; }
            }
            return best;
        }

        public static bool Overlaps(PhysicsShape a, PhysicsShape b)
        {
            if (a.IsBox && b.IsBox) return SatOverlap(a, b, out _) > 0;
            return CoreDistance(a, b, out _, out _) < a.Radius + b.Radius;
        }

        /// <summary>Signed gap between the shapes (negative: penetration depth) and the direction that moves a away from b.</summary>
        public static float Separation(PhysicsShape a, PhysicsShape b, out Vector3 normal, out Vector3 pa, out Vector3 pb)
        {
            if (a.IsBox && b.IsBox)
            {
                float overlap = SatOverlap(a, b, out normal);
                pb = ClosestOnBox(b, a.A);
                pa = ClosestOnBox(a, pb);
                return -overlap;
            }
            float cd = CoreDistance(a, b, out pa, out pb);
            float rsum = a.Radius + b.Radius;
            if (cd > 1e-6f)
            {
                normal = (pa - pb) / cd;
                return cd - rsum;
            }
            // The cores cross: the separating axes give the way out.
            return -SatOverlap(a, b, out normal);
        }

        public static bool Penetration(PhysicsShape a, PhysicsShape b, out Vector3 direction, out float depth)
        {
            depth = -Separation(a, b, out direction, out _, out _);
            if (depth > 0) return true;
            depth = 0;
            return false;
        }

        /// <summary>
        /// Sweeps shape a along the unit direction up to maxDistance against b. Rounded pairs advance
        /// conservatively: the gap is convex along the sweep, so its tangent never overshoots the contact.
        /// Box pairs use the separating-axis intervals. Touching at the start counts as a hit when moving in.
        /// </summary>
        public static SweepResult Sweep(PhysicsShape a, Vector3 direction, float maxDistance, PhysicsShape b, out SweepHit hit)
        {
            hit = default;
            float tol = Tolerance(a, b);
            if (a.IsBox && b.IsBox) return SweepBoxes(a, direction, maxDistance, b, tol, out hit);
            float t = 0;
            for (int i = 0; i < 64; i++)
            {
                PhysicsShape moved = a.Moved(direction * t);
                float gap = Separation(moved, b, out Vector3 n, out Vector3 pa, out Vector3 pb);
                float rate = -Vector3.Dot(direction, n);
                if (gap <= tol)
                {
                    hit.Normal = n;
                    hit.Distance = t;
                    if (t == 0 && gap < -tol) { hit.Point = pb; return SweepResult.Overlap; }
                    if (t == 0 && rate <= 1e-5f) return SweepResult.Miss;
                    hit.Point = b.IsBox ? pb : pb + n * b.Radius;
                    return SweepResult.Hit;
                }
                if (rate <= 1e-7f) return SweepResult.Miss;
                t += gap / rate;
                if (t > maxDistance) return SweepResult.Miss;
            }
            // A grazing approach that has not settled within the budget counts as a hit only when nearly touching.
            float rest = Separation(a.Moved(direction * t), b, out hit.Normal, out _, out Vector3 last);
            if (rest > 10f * tol || t > maxDistance) return SweepResult.Miss;
            hit.Distance = t;
            hit.Point = b.IsBox ? last : last + hit.Normal * b.Radius;
            return SweepResult.Hit;
        }

        static SweepResult SweepBoxes(PhysicsShape a, Vector3 direction, float maxDistance, PhysicsShape b, float tol, out SweepHit hit)
        {
            hit = default;
            float start = SatOverlap(a, b, out Vector3 startNormal);
            if (start > tol)
            {
                hit.Normal = startNormal;
                hit.Point = ClosestOnBox(b, a.A);
                return SweepResult.Overlap;
            }
            if (start >= -tol)
            {
                // Touching: convexity means only a move into the touching face can meet the box.
                if (Vector3.Dot(direction, startNormal) >= -1e-5f) return SweepResult.Miss;
                hit.Normal = startNormal;
                hit.Point = BoxContact(a, b);
                return SweepResult.Hit;
            }
            int n = CandidateAxes(a, b);
            Vector3 delta = a.A - b.A;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            Vector3 normal = startNormal;
            for (int i = 0; i < n; i++)
            {
                Vector3 axis = axes[i];
                float reach = a.ProjectedRadius(axis) + b.ProjectedRadius(axis);
                float c = Vector3.Dot(delta, axis), v = Vector3.Dot(direction, axis);
                if (Math.Abs(v) < 1e-9f)
                {
                    if (Math.Abs(c) >= reach) return SweepResult.Miss;
                    continue;
                }
                float t0 = (-reach - c) / v, t1 = (reach - c) / v;
                if (t0 > t1) { float s = t0; t0 = t1; t1 = s; }
                if (t0 > enter) { enter = t0; normal = v > 0 ? -axis : axis; }
                if (t1 < exit) exit = t1;
                if (enter > exit) return SweepResult.Miss;
            }
            if (exit < 0 || enter > maxDistance || enter > exit) return SweepResult.Miss;
            hit.Distance = Math.Max(0, enter);
            hit.Normal = normal;
            hit.Point = BoxContact(a.Moved(direction * hit.Distance), b);
            return SweepResult.Hit;
        }

        /// <summary>Alternating projections between two touching boxes settle on a point of contact.</summary>
        static Vector3 BoxContact(PhysicsShape a, PhysicsShape b)
        {
            Vector3 p = ClosestOnBox(b, a.A);
            for (int i = 0; i < 8; i++) p = ClosestOnBox(b, ClosestOnBox(a, p));
            return p;
        }

        /// <summary>A ray against a shape; a ray starting inside does not hit.</summary>
        public static bool Ray(Vector3 origin, Vector3 direction, float maxDistance, PhysicsShape s, out SweepHit hit)
        {
            hit = default;
            if (!s.IsBox)
                return Sweep(PhysicsShape.Segment(origin, origin, 0), direction, maxDistance, s, out hit) == SweepResult.Hit;
            Vector3 d = origin - s.A;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int face = 0; float faceSign = 1;
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = s.Axis(i);
                float o = Vector3.Dot(d, axis), v = Vector3.Dot(direction, axis), e = s.Extent(i);
                if (Math.Abs(o) > e) inside = false;
                if (Math.Abs(v) < 1e-12f)
                {
                    if (Math.Abs(o) > e) return false;
                    continue;
                }
                float t0 = (-e - o) / v, t1 = (e - o) / v;
                float sign = -1;
                if (t0 > t1) { float tmp = t0; t0 = t1; t1 = tmp; sign = 1; }
                if (t0 > enter) { enter = t0; face = i; faceSign = sign; }
                if (t1 < exit) exit = t1;
            }
            if (inside || enter > exit || enter < 0 || enter > maxDistance) return false;
            hit.Distance = enter;
            hit.Normal = s.Axis(face) * faceSign;
            hit.Point = origin + direction * enter;
            return true;
        }
    }
}
