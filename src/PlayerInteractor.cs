/*
 * Tracks what the player is looking at and drives the objects they can use: drawers, spills, a toy
 * car and a zipline. Each frame PlayerInteractor casts a ray from the camera and keeps the first
 * active IPlayerInteraction on the hit collider or its parents that can be reached. An interact
 * press either activates that focus or toggles the held laser. WorldInteraction is the shared
 * base: TryActivate checks IsReady and CanReach before calling the subclass's Activate. The car
 * and the zipline move the player through session.Player's transport calls, and each
 * ResetLevelObject puts its object back in its starting state.
 */
using System;
using UnityEngine;

namespace SeldeTor
{
    /// <summary>
    /// Единая проверка того, что смотрит игрок. Любая вещь сама уточняет,
    /// достижима ли она глазами, через собственный IsReady и CanReach.
    /// </summary>
    [DefaultExecutionOrder(20)]
    public sealed class PlayerInteractor : MonoBehaviour
    {
        /// <summary>
        /// Raised after each LateUpdate that gets past both early returns, and by ClearSelection.
        /// </summary>
        public event Action Changed;

        [SerializeField] private GameSession session;
        [SerializeField] private GameInput input;
        [SerializeField] private Camera view;
        [SerializeField, Min(0.01f)] private float maxDistance = 0.24f;
        /// <summary>
        /// Layers 8, 9 and 10 are hit; reach is then checked separately by each candidate.
        /// </summary>
        [SerializeField] private LayerMask rayMask = 1 << 8 | 1 << 9 | 1 << 10;

        public IPlayerInteraction Focus { get; private set; }
        /// <summary>
        /// Null whenever the focus is missing or is not a CatDistraction.
        /// </summary>
        public CatDistraction Focused => Focus as CatDistraction;
        public bool CanInteract => Focus != null && Focus.IsReady;

        /// <summary>
        /// Empty when nothing is focused; otherwise the display name plus either the key hint with
        /// the action label or the fixed unavailable text.
        /// </summary>
        public string Prompt => Focus == null
            ? ""
            : Focus.DisplayName + " — " + (CanInteract ? "[ E ] " + Focus.ActionLabel : "недоступно");

        private void LateUpdate()
        {
            if (!session.IsRunning)
                return;
            // Cleared before the mode check, so Focus stays null while riding, and Changed is not
            // raised on that path.
            Focus = null;
            if (session.Player.Mode != PlayerMovementMode.Walking)
                return;

            // Triggers count as hits, so trigger volumes can be focused; only the nearest hit is
            // examined.
            if (Physics.Raycast(view.transform.position, view.transform.forward, out RaycastHit hit,
                maxDistance, rayMask, QueryTriggerInteraction.Collide))
            {
                // Walks the hit object and its ancestors; the first active interaction that passes
                // CanReach wins, and unreachable ones are skipped rather than ending the search.
                foreach (var behaviour in hit.collider.GetComponentsInParent<MonoBehaviour>())
                {
                    if (!behaviour.isActiveAndEnabled || behaviour is not IPlayerInteraction candidate)
                        continue;
                    if (candidate.CanReach(view.transform.position))
                    {
                        Focus = candidate;
                        break;
                    }
                }
            }

            // TryActivate checks readiness and reach again. If something is focused but not ready,
            // the press does nothing; the laser toggles only when nothing at all is focused and
            // the laser has been acquired.
            if (input.InteractPressed && !session.Player.InteractionConsumedThisFrame && CanInteract)
                Focus.TryActivate(view.transform.position);
            else if (input.InteractPressed && !session.Player.InteractionConsumedThisFrame
                && Focus == null && session.Director && session.Director.Laser
                && session.Director.Laser.Acquired)
                session.Director.Laser.ToggleHeld();

            Changed?.Invoke();
        }

        public void ClearSelection() { Focus = null; Changed?.Invoke(); }
    }

    /// <summary>Выдвигающийся ящик.</summary>
    public sealed class SlidingDrawer : WorldInteraction
    {
        [SerializeField] private Transform drawer;
        [SerializeField] private Vector3 openOffset = new(0, 0, -0.32f);
        [SerializeField] private float openingTime = 0.7f;

        private Vector3 closed;
        private float progress;
        private bool opening;
        public bool Open => progress >= 1;

        private void Awake() => closed = drawer.localPosition;

        /// <summary>
        /// Not ready while sliding or once fully open, so a drawer opens once until
        /// ResetLevelObject.
        /// </summary>
        public override bool IsReady => base.IsReady && !opening && !Open;

        protected override void Activate() => opening = true;

        private void Update()
        {
            if (!session.IsRunning || !opening)
                return;
            // With openingTime 0.7 at 60 fps, progress grows by about 0.024 per frame and reaches
            // the clamp of 1 after about 42 frames.
            progress = Mathf.Min(1, progress + Time.deltaTime / openingTime);
            // SmoothStep eases both ends; at progress 0.5 the drawer sits at half the offset, z
            // −0.16 with the default.
            drawer.localPosition = closed + openOffset * Mathf.SmoothStep(0, 1, progress);
            if (Open)
                opening = false;
        }

        /// <summary>
        /// Snaps straight back to the position captured in Awake.
        /// </summary>
        public override void ResetLevelObject()
        {
            progress = 0;
            opening = false;
            drawer.localPosition = closed;
        }
    }

    public sealed class SpillDistraction : CatDistraction
    {
        [SerializeField] private DistractionKind kind = DistractionKind.Catnip;
        [SerializeField] private Transform dropPoint;
        [SerializeField] private Transform spillExit;
        [SerializeField] private Transform[] chunks;

        /// <summary>
        /// Parallel to chunks: the world start and the resting point for each index, both fixed in
        /// Awake.
        /// </summary>
        private Vector3[] starts;
        private Vector3[] ends;
        public override DistractionKind Kind => kind;
        public override Vector3 CatTarget => dropPoint.position;

        /// <summary>
        /// Returns whatever the inherited ActivateReady returns.
        /// </summary>
        public bool ReleaseFromContainer() => ActivateReady();

        protected override void Awake()
        {
            base.Awake();
            starts = new Vector3[chunks.Length];
            ends = new Vector3[chunks.Length];
            for (int i = 0; i < chunks.Length; i++)
            {
                starts[i] = chunks[i].position;
                // Chunks are spread on a 0.08 ring around dropPoint at 2.4 radian steps: chunk 0
                // lands at offset (0, 0, 0.08), chunk 1 at about (0.054, 0, −0.059).
                float angle = i * 2.4f;
                ends[i] = dropPoint.position + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * .08f;
            }
        }

        protected override void BeginMotion()
        {
            foreach (var chunk in chunks)
                chunk.gameObject.SetActive(true);
            if (session.Director)
                session.Director.Record(kind == DistractionKind.Catnip ? "catnip" : "food");
        }

        protected override void AnimateMotion(float dt)
        {
            // One pass lasts 1.4 seconds of Elapsed. Up to 0.35 each chunk moves to the spill
            // exit; up to 0.55 it slides level to above its landing spot; then it falls with a
            // quadratic ease-in. At t 0.775 it is a quarter of the way down.
            float t = Mathf.Clamp01(Elapsed / 1.4f);
            for (int i = 0; i < chunks.Length; i++)
            {
                // Read every frame, so a moving exit is followed.
                Vector3 exit = spillExit.position;
                Vector3 landing = new(ends[i].x, exit.y, ends[i].z);
                chunks[i].position = t < .35f
                    ? Vector3.Lerp(starts[i], exit, t / .35f)
                    : t < .55f
                        ? Vector3.Lerp(exit, landing, (t - .35f) / .2f)
                        : Vector3.Lerp(landing, ends[i], Mathf.Pow((t - .55f) / .45f, 2));
            }
        }

        protected override void EndMotion()
        {
            if (chunks != null)
                foreach (var chunk in chunks)
                    chunk.gameObject.SetActive(false);
        }
    }

    /// <summary>Полноценный жёлтый кузов. Игрок сидит в нём; соприкосновение первой
    /// лапы — окно, в котором именно кот может остановить машину.</summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class ToyCarController : WorldInteraction
    {
        /// <summary>
        /// Only layers 8 and 9 count as solid for driving and exiting; layer 10 is left out.
        /// </summary>
        private const int SolidMask = 1 << 8 | 1 << 9;

        [SerializeField] private GameInput input;
        [SerializeField] private float maxSpeed = 1.05f;
        [SerializeField] private float acceleration = 2.0f;
        [SerializeField] private float steering = 105.0f;
        [SerializeField] private Transform seat;
        [SerializeField] private Transform[] wheels;
        [SerializeField] private BoxCollider safeExit;

        private Rigidbody body;
        private Vector3 spawn;
        private Quaternion spawnRotation;
        private float speed;
        private float stunRemaining;
        /// <summary>
        /// IsReady needs a later frame, so the same press that exits in Update cannot re-enter the
        /// car in the interactor's LateUpdate.
        /// </summary>
        private int exitedFrame = -1;
        public bool Driving { get; private set; }
        /// <summary>
        /// Small speeds below 0.12 count as stopped.
        /// </summary>
        public bool Moving => Driving && Mathf.Abs(speed) > 0.12f;
        public bool Stunned => stunRemaining > 0;
        public float Speed => speed;
        public Vector3 Position => transform.position;
        public bool SafeToExit => true;

        public override bool IsReady => base.IsReady && !Driving && Time.frameCount > exitedFrame;

        private void Awake()
        {
            body = GetComponent<Rigidbody>();
            spawn = transform.position;
            spawnRotation = transform.rotation;
        }

        protected override void Activate()
        {
            // If the player refuses transport, the car stays idle.
            if (!session.Player.BeginTransport(PlayerMovementMode.Car))
                return;
            Driving = true;
            speed = 0;
            session.Player.TransportTo(seat.position);
            if (session.Director)
                session.Director.Record("car");
        }

        private void Update()
        {
            if (!session.IsRunning || !Driving)
                return;
            // The stun counts down only while driving and running.
            stunRemaining = Mathf.Max(0, stunRemaining - Time.deltaTime);
            // A failed exit leaves the player driving, and the frame carries on.
            if (input.InteractPressed)
                TryExit();
            if (!Driving)
                return;
            session.Player.TransportTo(seat.position);
            // Spin follows signed speed, 900 degrees per unit, so reversing turns the wheels
            // backwards.
            foreach (var wheel in wheels)
                wheel.Rotate(Vector3.right, speed * Time.deltaTime * 900f, Space.Self);
        }

        private void FixedUpdate()
        {
            if (!session.IsRunning || !Driving)
                return;
            // From rest with acceleration 2 and a 0.02 step, speed rises 0.04 per tick and reaches
            // 1.05 in about 27 ticks; a stun pulls the target to zero.
            float target = Stunned ? 0 : input.Move.y * maxSpeed;
            speed = Mathf.MoveTowards(speed, target, acceleration * Time.fixedDeltaTime);
            // Yaw is scaled by speed clamped to ±1, so a stopped car cannot turn and reversing
            // steers the other way: full input at speed 0.5 gives 1.05 degrees per tick.
            Quaternion nextRotation = body.rotation *
                Quaternion.Euler(0, input.Move.x * steering * Time.fixedDeltaTime * Mathf.Clamp(speed, -1, 1), 0);
            Vector3 step = nextRotation * Vector3.forward * speed * Time.fixedDeltaTime;
            // The box is swept along the step with a 0.006 skin; on a hit the step is cut to stop
            // that skin short of the wall, and speed drops to zero.
            if (Physics.BoxCast(body.position + Vector3.up * .065f, new Vector3(.088f, .05f, .145f),
                step.normalized, out RaycastHit wall, nextRotation, step.magnitude + .006f,
                SolidMask, QueryTriggerInteraction.Ignore))
            {
                step = step.normalized * Mathf.Max(0, wall.distance - .006f);
                speed = 0;
            }
            Vector3 nextPosition = body.position + step;
            // The ground probe snaps the car 0.003 above the road; with no road under the next
            // position the move is cancelled and the car stops, so it cannot drive off edges.
            if (Physics.Raycast(nextPosition + Vector3.up * .035f, Vector3.down,
                out RaycastHit road, .1f, SolidMask, QueryTriggerInteraction.Ignore))
                nextPosition.y = road.point.y + .003f;
            else
            {
                speed = 0;
                nextPosition = body.position;
            }
            body.MoveRotation(nextRotation);
            body.MovePosition(nextPosition);
        }

        public void PawStop()
        {
            // Repeated paws during a stun are ignored, so the 2 second timer and the announcement
            // do not restart.
            if (stunRemaining <= 0)
            {
                stunRemaining = 2;
                speed = 0;
                if (session.Director)
                    session.Director.Announce("КОТ ОСТАНОВИЛ МАШИНКУ ЛАПОЙ — МОЖНО ВЫСКОЧИТЬ!", 2);
            }
        }

        public bool TryExit()
        {
            if (!Driving)
                return false;
            speed = 0;
            // Выход ищет свободный ровный пол вокруг кузова: сначала по бокам, затем по кругу.
            foreach (float distance in new[] { .22f, .29f, .38f, .48f })
                for (int step = 0; step < 12; step++)
                {
                    // Step 0 is the right side and step 1 the left; steps 2–11 run 0, 36 … 324
                    // degrees from forward. That gives 12 spots on each of 4 rings, 48 in all,
                    // nearest ring first.
                    float angle = (step == 0 ? 90 : step == 1 ? -90 : (step - 2) * 36) * Mathf.Deg2Rad;
                    Vector3 candidate = transform.position
                        + (transform.right * Mathf.Sin(angle)
                        + transform.forward * Mathf.Cos(angle)) * distance;
                    // Rejects spots with no floor within 0.5 below, with a floor steeper than
                    // about 37 degrees (normal y under 0.8), or with the car's own parts as floor.
                    if (!Physics.Raycast(candidate + Vector3.up * .22f, Vector3.down,
                        out RaycastHit floor, .5f, SolidMask, QueryTriggerInteraction.Ignore)
                        || floor.normal.y < .8f || floor.transform.IsChildOf(transform))
                        continue;
                    candidate.y = floor.point.y + .003f;
                    // The exit floor must be within 0.18 of the car's height.
                    if (Mathf.Abs(candidate.y - transform.position.y) > .18f)
                        continue;
                    // Standing is tried before crouching at each spot.
                    foreach (bool crouched in new[] { false, true })
                    {
                        if (!session.Player.FreeCapsule(candidate, crouched ? .055f : .1f))
                            continue;
                        // Из кресла должна быть видна середина тела игрока в точке выхода.
                        Vector3 seePoint = seat.position;
                        // Aims at the middle of the 0.1 or 0.055 body height.
                        Vector3 bodyTarget = candidate + Vector3.up * (crouched ? .0275f : .05f);
                        Vector3 toBody = bodyTarget - seePoint;
                        bool bodyVisible = true;
                        // Any hit that is not part of the car or the player hides the spot.
                        foreach (var hit in Physics.RaycastAll(seePoint, toBody.normalized,
                            toBody.magnitude, SolidMask, QueryTriggerInteraction.Ignore))
                            if (!hit.transform.IsChildOf(transform)
                                && !hit.transform.IsChildOf(session.Player.transform))
                            { bodyVisible = false; break; }
                        if (!bodyVisible)
                            continue;
                        float playerHeight = crouched ? .055f : .1f;
                        // Slightly smaller than the body radius, but never below 0.001.
                        float playerRadius = Mathf.Max(.001f, session.Player.Body.radius - .001f);
                        // Капсула игрока в кресле не должна задевать ничего, кроме машинки и самого игрока.
                        Vector3 capsuleBottom = seePoint + Vector3.up
                            * (session.Player.Body.radius + .002f);
                        Vector3 capsuleTop = seePoint + Vector3.up
                            * (playerHeight - session.Player.Body.radius);
                        // Runs from the seat to the ground point of the spot.
                        Vector3 arrivalSweep = candidate - seePoint;
                        bool overlapClear = true;
                        foreach (var overlap in Physics.OverlapCapsule(capsuleBottom, capsuleTop, playerRadius,
                            SolidMask, QueryTriggerInteraction.Ignore))
                            if (!overlap.transform.IsChildOf(transform)
                                && !overlap.transform.IsChildOf(session.Player.transform))
                            { overlapClear = false; break; }
                        if (!overlapClear)
                            continue;
                        // Путь капсулы от кресла до точки выхода тоже должен быть свободен.
                        bool sweepClear = true;
                        foreach (var hit in Physics.CapsuleCastAll(capsuleBottom, capsuleTop,
                            playerRadius, arrivalSweep.normalized, arrivalSweep.magnitude,
                            SolidMask, QueryTriggerInteraction.Ignore))
                            if (!hit.transform.IsChildOf(transform)
                                && !hit.transform.IsChildOf(session.Player.transform))
                            { sweepClear = false; break; }
                        if (!sweepClear)
                            continue;
                        // Only after every check passes: ends driving, stamps the frame and hands
                        // the player their spot and posture.
                        Driving = false;
                        exitedFrame = Time.frameCount;
                        session.Player.ExitVehicleTo(candidate, crouched);
                        if (session.Director)
                            session.Director.Record("car_exit");
                        return true;
                    }
                }
            // With no valid spot, the player stays in the car.
            return false;
        }

        public override void ResetLevelObject()
        {
            Driving = false;
            speed = stunRemaining = 0;
            // Both the body and the transform are set, so the pose applies at once rather than at
            // the next physics step.
            body.position = spawn;
            body.rotation = spawnRotation;
            transform.SetPositionAndRotation(spawn, spawnRotation);
        }
    }

    /// <summary>
    /// Base for usable world objects; subclasses supply Activate and their own reset, and may
    /// tighten IsReady.
    /// </summary>
    public abstract class WorldInteraction : MonoBehaviour, IPlayerInteraction, ILevelReset
    {
        [SerializeField] protected GameSession session;
        [SerializeField] private string displayName;
        [SerializeField] private string actionLabel;
        [SerializeField] protected Transform interactionPoint;
        [SerializeField] private float interactionDistance = 0.28f;

        public string DisplayName => displayName;
        public Vector3 InteractionPosition => interactionPoint.position;
        public string ActionLabel => actionLabel;

        /// <summary>
        /// Ready only while the session runs and the player is walking.
        /// </summary>
        public virtual bool IsReady => session.IsRunning && session.Player.Mode == PlayerMovementMode.Walking;

        protected abstract void Activate();
        public abstract void ResetLevelObject();

        /// <summary>
        /// Needs the eye strictly within interactionDistance of the point, and no layer 8 collider
        /// on the line between; triggers do not block.
        /// </summary>
        public bool CanReach(Vector3 eye) =>
            Vector3.Distance(eye, interactionPoint.position) < interactionDistance
            && !Physics.Linecast(eye, interactionPoint.position, 1 << 8, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// True means Activate ran, not that it took effect; the car and the zipline can still
        /// return early inside it.
        /// </summary>
        public bool TryActivate(Vector3 eye)
        {
            if (!IsReady || !CanReach(eye))
                return false;
            Activate();
            return true;
        }
    }

    public sealed class ZiplineController : WorldInteraction
    {
        [SerializeField] private Transform[] path;
        [SerializeField] private Transform trolley;
        [SerializeField] private float speed = .8f;
        [SerializeField] private float acceleration = 0.35f;

        /// <summary>
        /// Index of the path node the player is heading to.
        /// </summary>
        private int segment;
        private float currentSpeed;
        public bool Riding { get; private set; }
        public Transform[] Path => path;

        public override bool IsReady => base.IsReady && !Riding;

        protected override void Activate()
        {
            if (!session.Player.BeginTransport(PlayerMovementMode.Zipline))
                return;
            segment = 0;
            // Each ride starts from the base speed, which then grows.
            currentSpeed = speed;
            Riding = true;
        }

        private void Update()
        {
            if (!session.IsRunning || !Riding)
                return;
            // With the defaults, speed goes from 0.8 to 1.5 after two seconds of riding.
            currentSpeed += acceleration * Time.deltaTime;
            var player = session.Player;
            // MoveTowards never overshoots the node, so arrival within the 0.018 tolerance is
            // reached unless movement is blocked.
            Vector3 destination = Vector3.MoveTowards(player.transform.position,
                path[segment].position, currentSpeed * Time.deltaTime);
            // A blocked move ends the ride where the player stands.
            if (!player.TransportTo(destination))
            {
                Riding = false;
                player.EndTransport();
                return;
            }
            // The trolley hangs 0.14 above the player.
            trolley.position = player.transform.position + Vector3.up * .14f;
            if (Vector3.Distance(player.transform.position, path[segment].position) < .018f)
            {
                segment++;
                // Passing the last node ends the transport and records the ride.
                if (segment >= path.Length)
                {
                    Riding = false;
                    player.EndTransport();
                    if (session.Director)
                        session.Director.Record("zipline");
                }
            }
        }

        public override void ResetLevelObject()
        {
            Riding = false;
            segment = 0;
            currentSpeed = 0;
            // Parks the trolley above the first node when both exist.
            if (trolley && path.Length > 0)
                trolley.position = path[0].position + Vector3.up * .14f;
        }
    }
}
