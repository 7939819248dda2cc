// Stand-in for UnityEngine.CharacterController: an upright capsule whose Move slides along what it touches, steps up low ledges and reports CollisionFlags.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Height = 2f;
        [SerializeField] float m_Radius = 0.5f;
        [SerializeField] float m_SlopeLimit = 45f;
        [SerializeField] float m_StepOffset = 0.3f;
        [SerializeField] float m_SkinWidth = 0.08f;

        public Vector3 center { get => m_Center; set { m_Center = value; ShapeChanged(); } }
        public float height { get => m_Height; set { m_Height = value; ShapeChanged(); } }
        public float radius { get => m_Radius; set { m_Radius = value; ShapeChanged(); } }
        public float slopeLimit { get => m_SlopeLimit; set => m_SlopeLimit = Mathf.Clamp(value, 0f, 180f); }
        public float stepOffset { get => m_StepOffset; set => m_StepOffset = Mathf.Max(0f, value); }
        public float skinWidth { get => m_SkinWidth; set => m_SkinWidth = Mathf.Max(0f, value); }
        /// <summary>The speed of the last Move: its actual displacement over the frame time.</summary>
        public Vector3 velocity { get; private set; }
        /// <summary>Whether the last Move touched something below.</summary>
        public bool isGrounded { get; private set; }

        // The capsule stays upright whatever the rotation; height follows the Y scale, radius the wider of X and Z.
        internal override PhysicsShape ShapeAt(Matrix4x4 m) => CapsuleCollider.Capsule(m.MultiplyPoint3x4(m_Center),
            Vector3.up * m.MultiplyVector(Vector3.up).magnitude,
            Mathf.Max(m.MultiplyVector(Vector3.right).magnitude, m.MultiplyVector(Vector3.forward).magnitude), m_Height, m_Radius);

        // The state of one Move: the capsule at its start, and what it may touch.
        readonly List<PhysicsShape> obstacles = new List<PhysicsShape>();
        readonly List<bool> obstacleStatic = new List<bool>();
        readonly List<Collider> gathered = new List<Collider>();
        PhysicsShape body;
        float skin, tolerance, walkable;

        public CollisionFlags Move(Vector3 motion)
        {
            if (!IsLive || float.IsNaN(motion.x + motion.y + motion.z)) return CollisionFlags.None;
            Transform t = transform;
            Vector3 start = t.position;
            body = WorldShape;
            skin = Mathf.Max(0f, m_SkinWidth);
            tolerance = Mathf.Max(2e-6f, 1e-4f * body.Size);
            walkable = Mathf.Cos(Mathf.Clamp(m_SlopeLimit, 0f, 90f) * Mathf.Deg2Rad) - 1e-4f;
            float step = Mathf.Max(0f, m_StepOffset);
            Gather(motion, step);

            CollisionFlags flags = CollisionFlags.None;
            Vector3 moved = Slide(Vector3.zero, motion, ref flags);
            var horizontal = new Vector3(motion.x, 0f, motion.z);
            float length = horizontal.magnitude;
            // A move blocked sideways while not rising tries to step: up, across, then down onto the ledge.
            if (step > 0f && motion.y <= 0f && length > tolerance)
            {
                Vector3 heading = horizontal / length;
                float progress = Vector3.Dot(moved, heading);
                float margin = Mathf.Max(tolerance, 0.01f * length);
                if (progress < length - margin && TryStep(motion, heading, progress + margin, step, out Vector3 stepped, out CollisionFlags stepFlags))
                {
                    moved = stepped;
                    flags = stepFlags;
                }
            }
            moved = Depenetrate(moved);
            t.position = start + moved;
            float dt = Time.deltaTime;
            velocity = dt > 0f ? moved / dt : Vector3.zero;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            obstacles.Clear();
            gathered.Clear();
            return flags;
        }

        void Gather(Vector3 motion, float step)
        {
            Bounds area = body.Grown(skin + step + 2f * tolerance).Bounds;
            area.Encapsulate(body.Grown(skin + 2f * tolerance).Moved(motion).Bounds);
            PhysicsWorld.Gather(area, -1, false, gathered);
            obstacles.Clear();
            obstacleStatic.Clear();
            Transform self = transform;
            foreach (Collider c in gathered)
            {
                if (ReferenceEquals(c, this) || c.transform.IsChildOf(self) || !PhysicsWorld.CanTouch(this, c)) continue;
                obstacles.Add(c.WorldShape);
                obstacleStatic.Add(PhysicsWorld.AttachedBody(c) == null);
            }
        }

        /// <summary>The nearest obstacle met by the skin-grown capsule moved by offset, along a unit direction.</summary>
        bool Nearest(Vector3 offset, Vector3 direction, float distance, out SweepHit nearest)
        {
            PhysicsShape mover = body.Grown(skin).Moved(offset);
            nearest = default;
            nearest.Distance = float.PositiveInfinity;
            foreach (PhysicsShape obstacle in obstacles)
            {
                SweepResult result = PhysicsGeometry.Sweep(mover, direction, distance, obstacle, out SweepHit hit);
                if (result == SweepResult.Miss) continue;
                // Already inside: only a move further in is stopped.
                if (result == SweepResult.Overlap)
                {
                    if (Vector3.Dot(direction, hit.Normal) >= -1e-5f) continue;
                    hit.Distance = 0f;
                }
                if (hit.Distance < nearest.Distance) nearest = hit;
            }
            return nearest.Distance <= distance;
        }

        /// <summary>Collide and slide: move until something is met, then go on along its surface, a few times over.</summary>
        Vector3 Slide(Vector3 offset, Vector3 motion, ref CollisionFlags flags)
        {
            Vector3 remaining = motion, previous = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                float length = remaining.magnitude;
                if (length <= 1e-7f) break;
                Vector3 direction = remaining / length;
                if (!Nearest(offset, direction, length, out SweepHit hit))
                {
                    offset += remaining;
                    break;
                }
                offset += direction * hit.Distance;
                Vector3 n = hit.Normal;
                flags |= n.y > 1e-3f ? CollisionFlags.Below : n.y < -1e-3f ? CollisionFlags.Above : CollisionFlags.Sides;
                remaining = direction * (length - hit.Distance);
                Vector3 slide = remaining - n * Vector3.Dot(remaining, n);
                // A surface steeper than the slope limit is a wall: it may not lift the capsule.
                if (n.y < walkable && slide.y > Mathf.Max(0f, remaining.y) + 1e-9f)
                {
                    var wall = new Vector3(n.x, 0f, n.z);
                    if (wall.sqrMagnitude > 1e-12f)
                    {
                        wall.Normalize();
                        slide = remaining - wall * Mathf.Min(0f, Vector3.Dot(remaining, wall));
                    }
                    slide.y = Mathf.Min(slide.y, Mathf.Max(0f, remaining.y));
                }
                // In a crease between two surfaces the move follows their common edge.
                if (i > 0 && Vector3.Dot(slide, previous) < 0f)
                {
                    Vector3 crease = Vector3.Cross(previous, n);
                    slide = crease.sqrMagnitude > 1e-12f ? crease.normalized * Vector3.Dot(slide, crease.normalized) : Vector3.zero;
                }
                previous = n;
                remaining = slide;
            }
            return offset;
        }

        bool TryStep(Vector3 motion, Vector3 heading, float mustReach, float step, out Vector3 landed, out CollisionFlags flags)
        {
            flags = CollisionFlags.None;
            landed = Vector3.zero;
            float rise = step + tolerance;
            if (Nearest(Vector3.zero, Vector3.up, rise, out SweepHit ceiling)) rise = ceiling.Distance;
            Vector3 across = Slide(Vector3.up * rise, new Vector3(motion.x, 0f, motion.z), ref flags);
            float drop = rise + Mathf.Max(0f, -motion.y);
            if (!Nearest(across, Vector3.down, drop, out SweepHit ground)) return false;
            landed = across + Vector3.down * ground.Distance;
            // The ledge is walkable, or the capsule rests on its edge, no higher than the step above the feet, with a walkable top beyond.
            float feet = Mathf.Min(body.A.y, body.B.y) - body.Radius;
            bool standable = ground.Normal.y >= walkable
                || ground.Point.y <= feet + step + tolerance && WalkableTop(ground.Point + heading * (0.1f * body.Radius), 0.1f * body.Radius);
            if (!standable || landed.y > step + tolerance || Vector3.Dot(landed, heading) < mustReach) return false;
            flags |= CollisionFlags.Below;
            return true;
        }

        bool WalkableTop(Vector3 point, float reach)
        {
            foreach (PhysicsShape obstacle in obstacles)
                if (PhysicsGeometry.Ray(point + Vector3.up * reach, Vector3.down, 2f * reach, obstacle, out SweepHit hit) && hit.Normal.y >= walkable) return true;
            return false;
        }

        /// <summary>Pushes the capsule out of static colliders it overlaps, as the engine's overlap recovery does.</summary>
        Vector3 Depenetrate(Vector3 offset)
        {
            for (int pass = 0; pass < 4; pass++)
            {
                bool pushed = false;
                for (int i = 0; i < obstacles.Count; i++)
                {
                    if (!obstacleStatic[i]) continue;
                    if (PhysicsGeometry.Penetration(body.Moved(offset), obstacles[i], out Vector3 direction, out float depth) && depth > tolerance)
                    {
                        offset += direction * depth;
                        pushed = true;
                    }
                }
                if (!pushed) break;
            }
            return offset;
        }
    }
}
