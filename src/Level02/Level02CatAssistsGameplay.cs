/*
 * Moves authored level pieces in response to the cat. CatHelperMover slides a transform or
 * rigidbody toward successive path points each frame. It box-casts ahead, reverses after being
 * blocked, can roll and lay a thread, and carries a standing player. On its final stop it offers
 * its position to a settled mechanism. CatHelperMechanism commits after a close enough paw touch,
 * a cat that stays still in a weight volume, or a reel arrival. It then eases its root from home
 * through the trajectory to the destination, carrying the player, and on arrival latches and
 * enables its dormant colliders and behaviours. Both capture their home pose once, and
 * ResetLevelObject restores it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeldeTor.Level02
{
    /// <summary>Physically actuates authored rails behind mechanisms the cat discovers by playing.</summary>
    public sealed class CatHelperMover : MonoBehaviour, ILevelReset
    {
        /// <summary>
        /// Every path entry must be non-null before movement can start; a mover without movingRoot
        /// uses its own transform.
        /// </summary>
        public GameSession session; public Transform movingRoot; public Rigidbody body; public Collider physicalBody; public Transform[] path = Array.Empty<Transform>();
        /// <summary>
        /// Speed is floored at .01 and rollingRadius at .005 when used, so zero values still move
        /// and never divide by zero.
        /// </summary>
        public bool loop, carryPlayer, roll; public float rollingRadius = .025f; public float speed = .35f; public LineRenderer unrolledThread; public CatHelperMechanism settledMechanism;
        public event Action<string> Trace;
        /// <summary>
        /// BlockedSeconds counts continuous time in which the box cast ahead is obstructed.
        /// </summary>
        public bool Active { get; private set; } public bool Finished { get; private set; } public float ActualSpeed { get; private set; } public float BlockedSeconds { get; private set; }
        /// <summary>
        /// A finished non-looping mover cannot restart until ResetLevelObject clears Finished;
        /// looping movers never set Finished.
        /// </summary>
        public bool CanStartMoving => session && session.IsRunning && path.Length > 0 && path.All(point => point) && (!Finished || loop);
        /// <summary>
        /// segment indexes the path point currently targeted and direction is +1 or -1; thread
        /// holds the world points drawn by the line renderer.
        /// </summary>
        Vector3 home; Vector3 previous; Quaternion homeRotation; int segment, direction = 1; readonly List<Vector3> thread = new List<Vector3>(); bool captured;
        void Awake() { Capture(); ResetLevelObject(); }
        /// <summary>
        /// Guarded by captured, so home is the pose at the first call and later calls never
        /// overwrite it.
        /// </summary>
        void Capture() { if (captured) return; if (!movingRoot) movingRoot = transform; home = movingRoot.position; previous = home; homeRotation = movingRoot.rotation; captured = true; }
        /// <summary>
        /// Keeps segment and direction, so a stopped mover resumes toward the same point.
        /// </summary>
        public bool StartMoving() { Capture(); if (!CanStartMoving) return false; Active = true; BlockedSeconds = 0f; Trace?.Invoke(name + ":moving"); return true; }
        public void StopMoving() { Active = false; ActualSpeed = 0f; }
        void Update()
        {
            if (!session || !session.IsRunning || !Active || path.Length == 0) return;
            var origin = body ? body.position : movingRoot.position; var target = path[segment].position;
            // MoveTowards never overshoots the target; at speed .35 and a 0.02 s frame the step is
            // .007.
            var next = Vector3.MoveTowards(origin, target, Mathf.Max(.01f, speed) * Time.deltaTime);
            // Checked before the move, while the player is still on the old surface position.
            var carried = carryPlayer && StandingOnRoot(session.Player);
            // After more than 1.5 s blocked, direction flips and the neighbour point becomes the
            // target; for example segment 2 going +1 becomes segment 1 going -1, while at an end
            // the clamp keeps the index in range.
            if (!ClearMove(origin, next)) { ActualSpeed = 0f; BlockedSeconds += Time.deltaTime; if (BlockedSeconds > 1.5f) { direction = -direction; segment = Mathf.Clamp(segment + direction, 0, path.Length - 1); BlockedSeconds = 0; Trace?.Invoke(name + ":blocked_reverse"); } return; }
            BlockedSeconds = 0f;
            // Physical motion, not merely a moved visual transform.
            if (body) body.position = next; else movingRoot.position = next;
            // Rolling also runs whenever a thread renderer is assigned, even with roll off.
            if (roll || unrolledThread)
            {
                var delta = Vector3.ProjectOnPlane(next - origin, Vector3.up);
                if (delta.sqrMagnitude > 1e-8f)
                {
                    // Rolled angle in radians is horizontal distance over radius, turned about the
                    // axis perpendicular to up and the motion; moving .01 with radius .025 gives
                    // .4 rad, about 22.9 degrees.
                    var wheel = Quaternion.AngleAxis(delta.magnitude / Mathf.Max(.005f, rollingRadius) * Mathf.Rad2Deg, Vector3.Cross(Vector3.up, delta.normalized)) * (body ? body.rotation : movingRoot.rotation);
                    if (body) body.rotation = wheel; else movingRoot.rotation = wheel;
                }
            }
            // Syncs so the passenger transport and later casts see the new pose this frame.
            Physics.SyncTransforms();
            // The player gets the same world delta; a failed transport is only traced and the
            // mover keeps its step.
            if (carried && !session.Player.TransportTo(session.Player.transform.position + next - origin)) Trace?.Invoke(name + ":passenger_collision");
            ActualSpeed = Time.deltaTime > 0 ? Vector3.Distance(previous, next) / Time.deltaTime : 0;
            previous = next;
            if (unrolledThread)
            {
                // A point is appended only when it is more than .045 from the last one, so the
                // line stays sparse; the first frame always adds one.
                if (thread.Count == 0 || Vector3.Distance(thread[thread.Count - 1], next) > .045f)
                {
                    thread.Add(next);
                    unrolledThread.positionCount = thread.Count;
                    unrolledThread.SetPositions(thread.ToArray());
                }
            }
            // Within .004 of the target counts as arrival.
            if (Vector3.Distance(next, target) > .004f) return;
            var upcoming = segment + direction;
            if (upcoming >= 0 && upcoming < path.Length) { segment = upcoming; return; }
            // Looping ping-pongs: with three points, arriving at index 2 going +1 flips to -1 and
            // targets index 1.
            if (loop) { direction = -direction; segment = Mathf.Clamp(segment + direction, 0, path.Length - 1); return; }
            // A non-looping mover stops at the last point it reaches and hands its final position
            // to the settled mechanism.
            Active = false; Finished = true; ActualSpeed = 0f; if (settledMechanism) settledMechanism.TryReelSettled(next); Trace?.Invoke(name + ":settled");
        }
        /// <summary>
        /// Returns true for negligible motion; otherwise sweeps the collider box along the step
        /// against layer mask 768.
        /// </summary>
        bool ClearMove(Vector3 from, Vector3 to)
        {
            var motion = to - from; if (motion.sqrMagnitude < 1e-8f) return true;
            // Measured from the actual collider when one is assigned.
            var bounds = physicalBody ? physicalBody.bounds : new Bounds(from + Vector3.up * .025f, new Vector3(.1f, .04f, .1f));
            // Extents shrink to 95 percent, never below .003, so surfaces merely touching the box
            // do not block it; the cast reaches .002 past the step.
            var halfExtents = Vector3.Max(Vector3.one * .003f, bounds.extents * .95f);
            // Hits on the mover's own hierarchy or the player are ignored.
            return !Physics.BoxCastAll(bounds.center, halfExtents, motion.normalized, Quaternion.identity, motion.magnitude + .002f,
                768, QueryTriggerInteraction.Ignore)
                .Any(hit => !hit.transform.IsChildOf(movingRoot) && !hit.transform.IsChildOf(session.Player.transform));
        }
        /// <summary>
        /// Casts down 6 cm from 1.5 cm above the player's position, and only for a grounded,
        /// walking player.
        /// </summary>
        bool StandingOnRoot(PlayerController player)
        {
            // Passenger motion is only for a player standing on the moving root.
            return player && player.Mode == PlayerMovementMode.Walking && player.Grounded && Physics.Raycast(player.transform.position + Vector3.up * .015f, Vector3.down, out var hit,
                .06f, 768, QueryTriggerInteraction.Ignore) && (hit.transform == movingRoot || hit.transform.IsChildOf(movingRoot));
        }
        /// <summary>
        /// Makes the body kinematic and restores home pose, first segment, forward direction and an
        /// empty thread.
        /// </summary>
        public void ResetLevelObject() { Capture(); Active = Finished = false; ActualSpeed = BlockedSeconds = 0; segment = 0; direction = 1; if (body) { body.isKinematic = true; body.position = home; body.rotation = homeRotation; } else movingRoot.SetPositionAndRotation(home, homeRotation); previous = home; thread.Clear(); if (unrolledThread) { unrolledThread.useWorldSpace = true; unrolledThread.positionCount = 0; } }
    }

    public enum CatHelperMechanismKind { BookBridge, Counterweight, CurtainRope, VacuumShortcut, YarnBridge }
    public enum CatHelperInteractionKind { PaperBag, CardboardBox, Feather, Yarn, WindowBirds, RobotVacuum, Television, CurtainTassel, KitchenWater, SpinningTop }
    public enum CatHelperPhase { None, Approach, Look, Prepare, Jump, Land, Play, Stand, Recover }

    /// <summary>
    /// Moves a mechanism root from its captured home through trajectory points to its destination
    /// once committed. It commits from a paw touch, a settled cat weight or a reel arrival
    /// depending on kind; once latched it enables the available colliders and behaviours.
    /// </summary>
    public sealed class CatHelperMechanism : MonoBehaviour, ILevelReset
    {
        public GameSession session; public CatHelperMechanismKind kind; public string eventId;
        public Transform movingRoot, destination, contactPoint, weightSupport, uprightSupport, stowedCoil, cableOrigin;
        public Transform[] trajectory = Array.Empty<Transform>(); public Transform[] cablePath = Array.Empty<Transform>();
        public Collider contactCollider, weightVolume; public Transform latchVisual; public LineRenderer releasedCable;
        public Collider[] availableColliders = Array.Empty<Collider>(); public Behaviour[] availableBehaviours = Array.Empty<Behaviour>();
        /// <summary>
        /// Update also floors duration at .2, and the paw test caps maxContactDistance at .04.
        /// </summary>
        [Min(.2f)] public float duration = 1.3f; [Min(.1f)] public float settledWeightSeconds = .6f; public float maxContactDistance = .04f;
        public event Action<CatHelperMechanism> Completed; public event Action<string> Trace;
        public bool Committed { get; private set; } public bool Latched { get; private set; } public float Progress => progress;
        /// <summary>
        /// points and rotations hold home, each non-null trajectory point and destination, frozen
        /// at capture, so their count is at least two.
        /// </summary>
        Vector3 homePosition, homeLatchPosition; Quaternion homeRotation, homeLatchRotation, uprightRotation; Vector3 coilScale; Vector3[] cablePoints, points; Quaternion[] rotations;
        float progress, weightClock; bool captured;
        void Awake() { Capture(); ResetLevelObject(); }
        void Capture()
        {
            if (captured) return;
            // A missing root or destination throws from Awake, before any reset runs.
            if (!movingRoot || !destination) throw new InvalidOperationException("Authored mechanism root and stable destination required: " + name);
            homePosition = movingRoot.position; homeRotation = movingRoot.rotation;
            if (latchVisual) { homeLatchPosition = latchVisual.localPosition; homeLatchRotation = latchVisual.localRotation; }
            if (uprightSupport) uprightRotation = uprightSupport.rotation;
            if (stowedCoil) coilScale = stowedCoil.localScale;
            cablePoints = cablePath.Where(point => point).Select(point => point.position).ToArray();
            points = new[] { homePosition }.Concat(trajectory.Where(point => point).Select(point => point.position)).Concat(new[] { destination.position }).ToArray();
            rotations = new[] { homeRotation }.Concat(trajectory.Where(point => point).Select(point => point.rotation)).Concat(new[] { destination.rotation }).ToArray();
            captured = true;
        }
        /// <summary>Only the actual contact collider accepts a paw.</summary>
        public bool TryPawContact(Vector3 visiblePaw)
        {
            // Counterweights never accept a paw, nor does a mechanism already committed, without a
            // contact point, or with a disabled contact collider.
            if (!session || !session.IsRunning || Committed || kind == CatHelperMechanismKind.Counterweight || !contactPoint || (contactCollider && !contactCollider.enabled)) return false;
            var distance = Vector3.Distance(visiblePaw, contactPoint.position);
            // The paw must lie within min(.04, maxContactDistance) of both the contact point and
            // the collider's bounding box; with maxContactDistance .06 the limit is .04.
            var onCollider = !contactCollider || Vector3.Distance(visiblePaw, contactCollider.bounds.ClosestPoint(visiblePaw)) <= Mathf.Min(.04f, maxContactDistance);
            if (distance > Mathf.Min(.04f, maxContactDistance) || !onCollider) return false;
            Commit("actual_paw " + distance.ToString("F5")); return true;
        }
        public bool TickWeight(CatController cat, float dt)
        {
            // The early exit returns Committed, so true also means it had already committed.
            if (!session || !session.IsRunning || Committed || kind != CatHelperMechanismKind.Counterweight || !weightVolume || !cat) return Committed;
            // Actual Agent occupancy and low velocity are needed.
            var catPosition = cat.transform.position; var settled = weightVolume.bounds.Contains(catPosition + Vector3.up * .12f);
            // A disabled agent counts as still.
            var agentStill = !cat.IsPursuing && settled && (!cat.Movement.Agent.enabled || cat.Movement.Agent.velocity.magnitude < .035f);
            // Any frame that fails resets the clock, so the stillness must be continuous; .6 s at
            // 0.1 s ticks needs six in a row.
            weightClock = agentStill ? weightClock + dt : 0;
            if (weightClock >= settledWeightSeconds) Commit("actual_cat_weight");
            return Committed;
        }
        public bool TryReelSettled(Vector3 actualReel)
        {
            // Only a yarn bridge commits, and only with the reel within .05 of the contact point.
            if (kind != CatHelperMechanismKind.YarnBridge || !session || !session.IsRunning || Committed || !contactPoint || Vector3.Distance(actualReel, contactPoint.position) > .05f) return false;
            Commit("actual_reel_arrival"); return true;
        }
        /// <summary>
        /// Restarts progress from zero; calling Capture first ensures the route exists.
        /// </summary>
        void Commit(string reason) { Capture(); Committed = true; progress = 0; weightClock = 0; Trace?.Invoke(eventId + ":commit:" + reason); if (session.Director) session.Director.Record(eventId + ".committed"); }
        void Update()
        {
            if (!session || !session.IsRunning || !Committed || Latched) return;
            // Progress rises by dt/duration; a 1.3 s duration advances about .77 per second.
            var nextProgress = Mathf.Min(1, progress + Time.deltaTime / Mathf.Max(.2f, duration));
            var eased = Mathf.SmoothStep(0, 1, nextProgress);
            // Eased progress spans points.Length-1 segments; with four points, eased .5 gives
            // position 1.5, segment 1, local .5, and eased 1 gives segment 2, local 1, exactly the
            // destination.
            var position = eased * (points.Length - 1); var segment = Mathf.Min(points.Length - 2, Mathf.FloorToInt(position)); var local = Mathf.Clamp01(position - segment);
            /* Counterweight motion is platform motion, not a teleport of a mechanism around the player. The standing player
             * keeps the same object-local position through collision-checked passenger transport. */
            var oldWorld = movingRoot.localToWorldMatrix; var player = session.Player; var oldPlayer = player.transform.position;
            var standingOnWeight = kind == CatHelperMechanismKind.Counterweight && OnMovingSurface(player);
            movingRoot.SetPositionAndRotation(Vector3.Lerp(points[segment], points[segment + 1], local), Quaternion.Slerp(rotations[segment], rotations[segment + 1], local));
            // The upright support keeps its captured world rotation while its parent turns.
            if (uprightSupport) uprightSupport.rotation = uprightRotation;
            Physics.SyncTransforms();
            if (releasedCable && cablePoints.Length > 1)
            {
                releasedCable.enabled = true; releasedCable.useWorldSpace = true; releasedCable.positionCount = cablePoints.Length;
                var cableStart = cableOrigin ? cableOrigin.position : cablePoints[0];
                // Each cable point slides from the cable start toward its captured position as the
                // motion eases in.
                for (var i = 0; i < cablePoints.Length; i++) releasedCable.SetPosition(i, Vector3.Lerp(cableStart, cablePoints[i], eased));
                // The coil scale shrinks with the cable's extension, never below .001 of its size.
                if (stowedCoil) stowedCoil.localScale = coilScale * Mathf.Max(.001f, 1 - eased);
            }
            // The player's old local position is re-expressed in the moved frame; a blocked
            // transport is only traced.
            if (standingOnWeight && !player.TransportTo(movingRoot.TransformPoint(oldWorld.inverse.MultiplyPoint3x4(oldPlayer)))) Trace?.Invoke(eventId + ":passenger_collision");
            // The latch turns up to 65 degrees about local z as the motion eases in.
            progress = nextProgress; if (latchVisual) latchVisual.localRotation = homeLatchRotation * Quaternion.Euler(0, 0, 65 * eased);
            if (progress < 1) return;
            // Latched stops further Update work, so enabling, recording and Completed happen once
            // per reset.
            Latched = true;
            foreach (var collider in availableColliders) if (collider) collider.enabled = true;
            foreach (var behaviour in availableBehaviours) if (behaviour) behaviour.enabled = true;
            if (session.Director) session.Director.Record(eventId); Trace?.Invoke(eventId + ":latched"); Completed?.Invoke(this);
        }
        /// <summary>
        /// The ray reaches .055, slightly shorter than the mover's .06.
        /// </summary>
        bool OnMovingSurface(PlayerController player) => player && player.Mode == PlayerMovementMode.Walking && player.Grounded
            && Physics.Raycast(player.transform.position + Vector3.up * .015f, Vector3.down, out var hit, .055f, 768, QueryTriggerInteraction.Ignore)
            && (hit.transform == movingRoot || hit.transform.IsChildOf(movingRoot));
        public void ResetLevelObject()
        {
            Capture(); Committed = Latched = false; progress = weightClock = 0; movingRoot.SetPositionAndRotation(homePosition, homeRotation);
            if (uprightSupport) uprightSupport.rotation = uprightRotation; if (stowedCoil) stowedCoil.localScale = coilScale; if (releasedCable) { releasedCable.enabled = false; releasedCable.positionCount = 0; }
            if (latchVisual) { latchVisual.localPosition = homeLatchPosition; latchVisual.localRotation = homeLatchRotation; }
            // Available colliders and behaviours stay disabled until the mechanism latches again.
            foreach (var collider in availableColliders) if (collider) collider.enabled = false;
            foreach (var behaviour in availableBehaviours) if (behaviour) behaviour.enabled = false;
        }
    }
}
