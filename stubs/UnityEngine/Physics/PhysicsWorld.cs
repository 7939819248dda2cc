// The stand-in's own physics scene (not a Unity API): the live colliders and bodies, the collision filters and the fixed-step simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    internal static class PhysicsWorld
    {
        static readonly Vector3 DefaultGravity = new Vector3(0f, -9.81f, 0f);
        /// <summary>
        /// Every collider slows with the same fixed friction of 0.6, and only while resting on
        /// something. Unity instead combines the friction of each collider's physics material.
        /// </summary>
        const float Friction = 0.6f;

        static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        static HashSet<(int, int)> touching = new HashSet<(int, int)>(), touchingNow = new HashSet<(int, int)>();
        static readonly List<(Collider self, Collider other, Vector3 relative)> entered = new List<(Collider, Collider, Vector3)>();
        static readonly List<Collider> nearby = new List<Collider>();

        internal static Vector3 Gravity = DefaultGravity;

        static PhysicsWorld()
        {
            Loop.PhysicsStep += Step;
            Loop.Resetting += Reset;
        }

        internal static void Register(Collider c) => colliders.Add(c);
        internal static void Register(Rigidbody b) => bodies.Add(b);

        static void Reset()
        {
            colliders.Clear();
            bodies.Clear();
            ignored.Clear();
            touching.Clear();
            Gravity = DefaultGravity;
        }

        /// <summary>Live colliders on the mask whose bounds meet the area, in creation order; destroyed ones leave the list.</summary>
        internal static void Gather(Bounds area, int layerMask, bool triggers, List<Collider> into)
        {
            into.Clear();
            int kept = 0;
            for (int i = 0; i < colliders.Count; i++)
            {
                Collider c = colliders[i];
                if (c.destroyed) continue;
                colliders[kept++] = c;
                GameObject go = c.gameObject;
                if (ReferenceEquals(go, null) || !c.enabled || (!triggers && c.isTrigger) || (layerMask & (1 << go.layer)) == 0) continue;
                if (go.activeInHierarchy && c.WorldBounds.Intersects(area)) into.Add(c);
            }
            colliders.RemoveRange(kept, colliders.Count - kept);
        }

        static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        internal static void SetIgnored(Collider a, Collider b, bool ignore)
        {
            if (ignore) ignored.Add(Pair(a, b)); else ignored.Remove(Pair(a, b));
        }

        /// <summary>Whether two solid colliders make contact: not ignored, and their layer overrides allow it.</summary>
        internal static bool CanTouch(Collider a, Collider b)
        {
            if (ReferenceEquals(a, b) || a.isTrigger || b.isTrigger || ignored.Contains(Pair(a, b))) return false;
            int fromA = Override(a, b.gameObject.layer), fromB = Override(b, a.gameObject.layer);
            if (fromA == 0 || fromB == 0 || fromA == fromB) return fromA + fromB >= 0;
            // Conflicting overrides: the higher priority decides, a tie excludes.
            if (a.layerOverridePriority == b.layerOverridePriority) return false;
            return (a.layerOverridePriority > b.layerOverridePriority ? fromA : fromB) > 0;
        }

        // +1 includes, -1 excludes, 0 leaves it to the layer matrix (where every layer meets every other).
        static int Override(Collider c, int otherLayer)
        {
            int bit = 1 << otherLayer;
            if ((c.includeLayers.value & bit) != 0) return 1;
            if ((c.excludeLayers.value & bit) != 0) return -1;
            return 0;
        }

        internal static Rigidbody AttachedBody(Collider c)
        {
            for (Transform t = c.transform; t != null; t = t.parent)
            {
                var body = (Rigidbody)t.gameObject.GetComponent(typeof(Rigidbody));
                if (body != null) return body;
            }
            return null;
        }

        static void Step()
        {
            float dt = Time.fixedDeltaTime;
            entered.Clear();
            touchingNow.Clear();
            bodies.RemoveAll(b => b.destroyed);
            foreach (Rigidbody body in bodies.ToArray())
            {
                if (body.destroyed || !body.gameObject.activeInHierarchy) continue;
                body.ApplyMoves();
                // A dynamic body here only moves itself out of what it overlaps. The other
                // collider is never pushed or slowed, and mass plays no part. In Unity, two
                // dynamic bodies push each other.
                if (!body.isKinematic && dt > 0f) Simulate(body, dt);
            }
            var previous = touching;
            touching = touchingNow;
            touchingNow = previous;
            // Only OnCollisionEnter is raised. There is no OnCollisionStay or OnCollisionExit, and
            // since CanTouch rejects triggers, no OnTrigger message either. Unity sends all of
            // these.
            foreach (var (self, other, relative) in entered)
            {
                Notify(self, other, relative);
                Notify(other, self, -relative);
            }
        }

        /// <summary>Gravity, then the move in small slices, each followed by pushing the body out of what it entered.</summary>
        static void Simulate(Rigidbody body, float dt)
        {
            Transform t = body.transform;
            var own = new List<Collider>();
            foreach (Collider c in body.GetComponentsInChildren<Collider>())
                if (c.IsLive && !c.isTrigger && AttachedBody(c) == body) own.Add(c);
            Vector3 v = body.linearVelocity, w = body.angularVelocity;
            if (body.useGravity) v += Gravity * dt;
            Vector3 delta = v * dt;
            if (own.Count == 0)
            {
                t.position += delta;
                Spin(t, w, dt);
                body.SetVelocities(v, w);
                return;
            }
            float size = float.PositiveInfinity;
            bool rolls = true;
            Bounds area = own[0].WorldShape.Bounds;
            foreach (Collider c in own)
            {
                PhysicsShape s = c.WorldShape;
                size = Math.Min(size, s.Size > 0 ? s.Size : float.PositiveInfinity);
                area.Encapsulate(s.Bounds);
                rolls &= c is SphereCollider;
            }
            if (float.IsInfinity(size)) size = 0.01f;
            float reach = delta.magnitude + w.magnitude * dt * size + size;
            area.extents += Vector3.one * reach;
            Gather(area, -1, false, nearby);
            nearby.RemoveAll(c => own.Contains(c));

            int slices = Mathf.Clamp(Mathf.CeilToInt(delta.magnitude / (0.25f * size)), 1, 32);
            float touchGap = Math.Max(1e-5f, 0.02f * size);
            bool supported = false;
            for (int s = 0; s < slices; s++)
            {
                t.position += delta / slices;
                Spin(t, w, dt / slices);
                for (int pass = 0; pass < 4; pass++)
                {
                    bool pushed = false;
                    foreach (Collider c in own)
                        foreach (Collider other in nearby)
                        {
                            if (!CanTouch(c, other)) continue;
                            float gap = PhysicsGeometry.Separation(c.WorldShape, other.WorldShape, out Vector3 n, out _, out _);
                            if (gap > touchGap) continue;
                            var key = Pair(c, other);
                            if (touchingNow.Add(key) && !touching.Contains(key)) entered.Add((c, other, v - VelocityOf(other)));
                            if (gap >= 0f) continue;
                            t.position += n * -gap;
                            float into = Vector3.Dot(v, n);
                            if (into < 0f) v -= n * into;
                            supported |= n.y > 0.5f;
                            pushed = true;
                        }
                    if (!pushed) break;
                }
            }
            // Resting on something: sliding shapes lose speed to friction, balls roll on.
            if (supported && !rolls)
            {
                var planar = new Vector3(v.x, 0f, v.z);
                float speed = planar.magnitude, loss = Friction * Gravity.magnitude * dt;
                v -= speed > loss ? planar * (loss / speed) : planar;
                w *= Mathf.Max(0f, 1f - 10f * dt);
            }
            body.SetVelocities(v, w);
        }

        static void Spin(Transform t, Vector3 w, float dt)
        {
            float rate = w.magnitude;
            if (rate > 1e-6f) t.rotation = Quaternion.AngleAxis(rate * dt * Mathf.Rad2Deg, w / rate) * t.rotation;
        }

        static Vector3 VelocityOf(Collider c)
        {
            Rigidbody body = AttachedBody(c);
            return body != null && !body.isKinematic ? body.linearVelocity : Vector3.zero;
        }

        /// <summary>OnCollisionEnter reaches the scripts on the collider's object and on its body's object.</summary>
        static void Notify(Collider self, Collider other, Vector3 relative)
        {
            if (!self || !other) return;
            var collision = new Collision(relative);
            Deliver(self.gameObject, collision);
            Rigidbody body = AttachedBody(self);
            if (body != null && body.gameObject != self.gameObject) Deliver(body.gameObject, collision);
        }

        static void Deliver(GameObject go, Collision collision)
        {
            foreach (Behaviour b in go.GetComponents<Behaviour>())
                if (b && b.awoken) b.Send("OnCollisionEnter", collision);
        }
    }
}
