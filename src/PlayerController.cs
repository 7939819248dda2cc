/*
 * First-person movement built on a CharacterController. While the session runs in Walking mode,
 * each Update eases crouch height and eye height, accelerates horizontal velocity, handles
 * buffered and coyote jumps, cuts jump height on release, integrates gravity and moves the body.
 * Mantling mode replaces this with a timed two-leg move, and transport modes let other code drive
 * the body through BeginTransport, TransportTo and EndTransport. Every mode change resets the
 * shared jump state (timestamps, grounded flag, jump cut) through ClearJumpState. Exits consume
 * the frame's interaction, which InteractionConsumedThisFrame reports to other code. The execution
 * order attribute runs this before default-order scripts.
 */
using UnityEngine;

namespace SeldeTor
{
    [DefaultExecutionOrder(-30)]
    [RequireComponent(typeof(CharacterController))]
    public sealed class PlayerController : MonoBehaviour
    {
        [SerializeField] GameSession session;
        [SerializeField] GameInput input;
        [SerializeField] CameraController firstPersonCamera;
        [SerializeField] Transform visual;
        [SerializeField, Min(0.01f)] float walkSpeed = 0.5f;
        [SerializeField, Min(0.01f)] float sprintSpeed = 0.8f;
        [SerializeField, Min(0.01f)] float sneakSpeed = 0.24f;
        [SerializeField, Min(0.01f)] float acceleration = 3.8f;
        [SerializeField] float standingHeight = 0.1f;
        [SerializeField] float crouchingHeight = 0.055f;
        [SerializeField] float standingEyeHeight = 0.086f;
        [SerializeField] float crouchingEyeHeight = 0.043f;
        [SerializeField] float crouchTransitionSpeed = 0.45f;
        /// <summary>
        /// Used for the mantle rays and sweeps, and merged into BodyClearanceMask for ground and
        /// overlap checks.
        /// </summary>
        [SerializeField] LayerMask ceilingMask = 768;
        [SerializeField] float jumpHeight = 0.22f;
        [SerializeField, Min(0.01f)] float riseGravity = 5.4f;
        [SerializeField, Min(0.01f)] float fallGravity = 8.4f;
        [SerializeField, Min(0.01f)] float terminalFallSpeed = 4;
        /// <summary>
        /// A jump is still allowed up to this long after leaving the ground.
        /// </summary>
        [SerializeField, Range(0, 0.25f)] float coyoteTime = 0.1f;
        /// <summary>
        /// A press this long before landing still jumps on touchdown.
        /// </summary>
        [SerializeField, Range(0, 0.25f)] float jumpBufferTime = 0.12f;
        /// <summary>
        /// Applied once to rising velocity when jump is released early.
        /// </summary>
        [SerializeField, Range(0.1f, 1)] float jumpReleaseMultiplier = 0.5f;
        /// <summary>
        /// Scales acceleration in the air: 3.8 × 0.8 = 3.04 per second.
        /// </summary>
        [SerializeField, Range(0, 1)] float airControl = 0.8f;
        [SerializeField, Range(0.001f, 0.01f)] float groundProbeDistance = 0.005f;
        [SerializeField] float mantleHeight = 0.18f, mantleReach = 0.11f, mantleDuration = 0.4f;
        [SerializeField, Range(0.005f, 0.03f)] float autoStepHeight = 0.025f;
        /// <summary>
        /// Negative infinity makes both time windows closed until a real time is stored.
        /// </summary>
        float lastGroundedTime = float.NegativeInfinity, jumpQueuedTime = float.NegativeInfinity;
        /// <summary>
        /// Reused buffers for the non-allocating physics queries.
        /// </summary>
        readonly RaycastHit[] groundHits = new RaycastHit[16];
        readonly Collider[] clearanceHits = new Collider[32];
        Vector3 mantleStart, mantleEnd;
        float mantleProgress;
        /// <summary>
        /// -1 never equals a frame count, so no frame starts consumed.
        /// </summary>
        int interactionConsumedFrame = -1;

        public PlayerMovementMode Mode { get; private set; }
        public bool Grounded => controller && controller.enabled && Mode == PlayerMovementMode.Walking && grounded;

        /// <summary>
        /// ceilingMask plus one more layer bit, shared by the ground probe and FreeCapsule.
        /// </summary>
        int BodyClearanceMask => ceilingMask.value | 2048;

        /// <summary>
        /// True only during the frame in which ConsumeInteraction ran.
        /// </summary>
        public bool InteractionConsumedThisFrame => interactionConsumedFrame == Time.frameCount;
        public void ConsumeInteraction() => interactionConsumedFrame = Time.frameCount;

        public float Speed => new Vector2(velocity.x, velocity.z).magnitude;
        public bool IsSneaking => crouching;
        /// <summary>
        /// Noise needs sprint input, no crouch and speed above walkSpeed + 0.02, e.g. above 0.52
        /// with defaults.
        /// </summary>
        public bool IsNoisy => input.Sprint && !crouching && Speed > walkSpeed + 0.02f;
        public Vector3 EyePosition => firstPersonCamera.transform.position;
        public float EyeHeight => eyeHeight;
        public Vector3 Spawn => spawn;
        public CharacterController Body => controller;
        public CameraController View => firstPersonCamera;
        public bool CanStand => FreeCapsule(transform.position, standingHeight);

        CharacterController controller;
        Vector3 spawn, velocity;
        Quaternion spawnRotation;
        float verticalVelocity, eyeHeight, eyeVelocity;
        bool crouching, grounded, jumpCutApplied;

        void Awake()
        {
            controller = GetComponent<CharacterController>();
            spawn = transform.position;
            spawnRotation = transform.rotation;
            eyeHeight = standingEyeHeight;
            // The player's own model is hidden in first person.
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>()) renderer.enabled = false;
        }

        void Update()
        {
            if (!session.IsRunning) return;
            if (Mode == PlayerMovementMode.Mantling) { TickMantle(); return; }
            if (Mode != PlayerMovementMode.Walking) return;
            float dt = Time.deltaTime;
            if (dt <= 0) { return; }

            // The crouch holds while Sneak is pressed, or while already crouching with no room to
            // stand.
            bool crouchRequested = input.Sneak || crouching && !CanStand;
            float targetBodyHeight = crouchRequested ? crouchingHeight : standingHeight;
            // Height eases at crouchTransitionSpeed per second: 0.1 to 0.055 is 0.045, about 0.1 s
            // at 0.45.
            float bodyHeight = Mathf.MoveTowards(controller.height, targetBodyHeight,
                crouchTransitionSpeed * Time.deltaTime);
            controller.height = bodyHeight;
            // Centring at half height keeps the capsule's bottom at the transform.
            controller.center = Vector3.up * bodyHeight * 0.5f;
            // Step offset is held to the straight part of the capsule and never drops below zero.
            controller.stepOffset = Mathf.Clamp(autoStepHeight, 0, Mathf.Max(
                0, bodyHeight - controller.radius * 2 - controller.skinWidth * 2));
            // Crouching stays true until height is within 0.002 of standing, so jumping stays
            // locked while rising.
            crouching = crouchRequested || bodyHeight < standingHeight - 0.002f;
            float targetEyeHeight = crouchRequested ? crouchingEyeHeight : standingEyeHeight;
            // The eye is kept 0.011 under the body's top.
            eyeHeight = Mathf.Min(bodyHeight - 0.011f, Mathf.SmoothDamp(eyeHeight, targetEyeHeight,
                ref eyeVelocity, 0.075f));

            Vector2 keys = Vector2.ClampMagnitude(input.Move, 1);
            Vector3 desired = transform.forward * keys.y + transform.right * keys.x;
            // Crouch beats sprint, and sprint beats walk.
            float targetSpeed = crouching ? sneakSpeed : input.Sprint ? sprintSpeed : walkSpeed;
            // `verticalVelocity` is positive upward; ground is probed only when not
            // rising, so the takeoff frame cannot re-ground.
            grounded = verticalVelocity <= 0 && ProbeGround();
            if (grounded) lastGroundedTime = Time.time;
            // Speed changes by at most acceleration × dt per frame: at 60 fps about 0.063, so 0 to
            // walk speed 0.5 takes about 8 frames.
            velocity = Vector3.MoveTowards(velocity, desired * targetSpeed,
                acceleration * (grounded ? 1 : airControl) * dt);
            bool jumpRequested = input.JumpPressed && !crouching;
            // Crouching drops any queued jump.
            if (crouching) jumpQueuedTime = float.NegativeInfinity;
            else if (jumpRequested) jumpQueuedTime = Time.time;
            bool jumpBuffered = Time.time - jumpQueuedTime <= jumpBufferTime;
            bool coyoteAvailable = grounded || Time.time - lastGroundedTime <= coyoteTime;
            if (jumpBuffered && coyoteAvailable)
            {
                // Only a fresh press tries a mantle first; its minimum rise sits just above jump
                // height, so a ledge the jump can clear is still jumped, while a buffered press
                // from an earlier frame always jumps.
                if (jumpRequested && TryMantle(jumpHeight + 0.01f)) return;
                // v = sqrt(2gh): with 5.4 and 0.22 this gives sqrt(2.376) ≈ 1.54.
                verticalVelocity = Mathf.Sqrt(2f * riseGravity * jumpHeight);
                grounded = false;
                // Clearing both timestamps stops one press or ground contact from giving a second
                // jump.
                lastGroundedTime = jumpQueuedTime = float.NegativeInfinity;
                jumpCutApplied = false;
            }
            else if (jumpRequested && !coyoteAvailable && TryMantle(0.025f)) return;
            // Halving rising velocity cuts the remaining rise to a quarter, since height grows
            // with v².
            if (!input.JumpHeld && !jumpCutApplied && verticalVelocity > 0)
            {
                verticalVelocity *= jumpReleaseMultiplier;
                jumpCutApplied = true;
            }
            float verticalMotion;
            if (grounded)
            {
                // A small negative velocity keeps the CharacterController pressed onto the ground.
                verticalVelocity = -0.15f;
                verticalMotion = verticalVelocity * dt;
            }
            else
            {
                verticalMotion = IntegrateVertical(dt);
            }
            CollisionFlags collision = controller.Move(velocity * dt + Vector3.up * verticalMotion);
            // Only a real capsule hit zeroes the rising part of an analytic gravity step.
            if ((collision & CollisionFlags.Above) != 0 && verticalVelocity > 0)
            {
                verticalVelocity = 0;
                jumpCutApplied = true;
            }
            // Landing also registers from the Move result, so grounding doesn't wait for next
            // frame's probe.
            if (verticalVelocity <= 0 && (collision & CollisionFlags.Below) != 0)
            {
                grounded = true;
                lastGroundedTime = Time.time;
                verticalVelocity = -0.15f;
            }
        }

        /// <summary>
        /// Piecewise closed-form step: rise under riseGravity up to the apex, then fall under
        /// fallGravity until terminal speed, then constant terminal speed. Example: v = 0.1, dt =
        /// 0.02, rise time min(0.02, 0.1/5.4 ≈ 0.0185); displacement ≈ 0.00185 − 0.000924 ≈
        /// 0.000926, and the last 0.0015 s falls.
        /// </summary>
        float IntegrateVertical(float dt)
        {
            float displacement = 0;
            float remaining = dt;
            if (verticalVelocity > 0)
            {
                float gravityAccel = Mathf.Max(0.01f, riseGravity);
                float riseTime = Mathf.Min(remaining, verticalVelocity / gravityAccel);
                // v(t)=verticalVelocity - gravityAccel*t saturates exactly at the jump apex before fall gravity.
                displacement += verticalVelocity * riseTime - 0.5f * gravityAccel * riseTime * riseTime;
                verticalVelocity = Mathf.Max(0, verticalVelocity - gravityAccel * riseTime);
                remaining -= riseTime;
            }
            if (remaining > 0)
            {
                float gravityAccel = Mathf.Max(0.01f, fallGravity);
                float terminal = Mathf.Max(0.01f, terminalFallSpeed);
                // Time until v reaches −terminal, clamped to the step: from rest 4/8.4 ≈ 0.48 s;
                // zero once already at terminal.
                float accelTime = Mathf.Clamp((verticalVelocity + terminal) / gravityAccel, 0, remaining);
                // Solve |v| = terminal exactly instead of accepting overshoot on the boundary frame.
                displacement += verticalVelocity * accelTime - 0.5f * gravityAccel * accelTime * accelTime
                    - terminal * (remaining - accelTime);
                verticalVelocity = Mathf.Max(-terminal, verticalVelocity - gravityAccel * accelTime);
            }
            return displacement;
        }

        /// <summary>
        /// Sweeps the bottom sphere, shrunk by the skin width and started 0.003 higher, a short way
        /// down. It counts only hits that are not the player's own colliders and whose normal fits
        /// slopeLimit, e.g. normal.y ≥ 0.707 at 45 degrees.
        /// </summary>
        bool ProbeGround()
        {
            if (!controller.enabled) return false;
            float contactGap = Mathf.Max(0.0005f, controller.skinWidth);
            float probeRadius = Mathf.Max(0.001f, controller.radius - contactGap);
            int hitCount = Physics.SphereCastNonAlloc(
                transform.position + controller.center - Vector3.up * (controller.height * 0.5f - controller.radius)
                + Vector3.up * 0.003f, probeRadius, Vector3.down, groundHits,
                0.003f + contactGap + groundProbeDistance, BodyClearanceMask,
                QueryTriggerInteraction.Ignore);
            float walkableNormal = Mathf.Cos(controller.slopeLimit * Mathf.Deg2Rad);
            for (int i = 0; i < hitCount; i++)
                if (groundHits[i].collider != controller
                    && !groundHits[i].collider.transform.IsChildOf(transform)
                    && groundHits[i].normal.y >= walkableNormal) return true;
            return false;
        }
        void ClearJumpState()
        {
            lastGroundedTime = jumpQueuedTime = float.NegativeInfinity;
            grounded = false;
            jumpCutApplied = true;
        }

        /// <summary>
        /// Tests a capsule from just above the feet up to height, with the radius shrunk by 0.001.
        /// A full buffer counts as blocked because hits may be cut off, and the player's own
        /// colliders are ignored.
        /// </summary>
        public bool FreeCapsule(Vector3 feet, float height = 0.1f)
        {
            float probeRadius = Mathf.Max(0.001f, controller.radius - 0.001f);
            int count = Physics.OverlapCapsuleNonAlloc(feet + Vector3.up * (controller.radius + 0.002f),
                feet + Vector3.up * (height - controller.radius), probeRadius, clearanceHits,
                BodyClearanceMask, QueryTriggerInteraction.Ignore);
            if (count == clearanceHits.Length) return false;
            for (int i = 0; i < count; i++)
                if (clearanceHits[i] && clearanceHits[i] != controller
                    && !clearanceHits[i].transform.IsChildOf(transform)) return false;
            return true;
        }

        public bool TryMantle() => TryMantle(0.025f);

        // Validates the ledge before starting the raised -> forward mantle, so a blocked request
        // never leaves the player embedded in geometry.
        bool TryMantle(float minimumRise)
        {
            // Refused outside Walking and while crouched.
            if (Mode != PlayerMovementMode.Walking || IsSneaking) return false;
            Vector3 forward = transform.forward;
            // Require an obstacle ahead and a walkable, near-flat top within reach.
            if (!Physics.Raycast(transform.position + Vector3.up * 0.035f, forward, mantleReach, ceilingMask,
                    QueryTriggerInteraction.Ignore)) return false;
            // Casts down from mantleReach ahead, starting mantleHeight + 0.02 above the feet, so
            // tops between 0.02 and that height are found; normal.y ≥ 0.8 accepts slopes up to
            // about 37 degrees.
            if (!Physics.Raycast(transform.position + forward * mantleReach + Vector3.up * (mantleHeight + 0.02f),
                    Vector3.down, out RaycastHit hit, mantleHeight, ceilingMask,
                    QueryTriggerInteraction.Ignore) || hit.normal.y < 0.8f) return false;
            Vector3 top = hit.point + Vector3.up * 0.003f; // tiny lift guards the capsule against re-colliding
            // The rise must lie between minimumRise and mantleHeight, and a body must fit on the
            // top.
            if (top.y - transform.position.y < minimumRise
                || top.y - transform.position.y > mantleHeight + 0.003f || !FreeCapsule(top)) return false;
            Vector3 raised = new Vector3(transform.position.x, top.y, transform.position.z);
            // Sweep the short ascent so a low ceiling above the player blocks the mantle.
            if (Physics.CapsuleCast(transform.position + Vector3.up * 0.014f,
                    transform.position + Vector3.up * 0.086f, 0.012f,
                    Vector3.up, top.y - transform.position.y, ceilingMask,
                    QueryTriggerInteraction.Ignore)
                || !FreeCapsule(raised)) return false;
            // Once these are set, Update hands control to TickMantle.
            mantleStart = transform.position; mantleEnd = top; mantleProgress = 0; Mode = PlayerMovementMode.Mantling;
            velocity = Vector3.zero; verticalVelocity = 0; ClearJumpState();
            return true;
        }

        /// <summary>
        /// The first half of mantleDuration lifts straight up, and the second moves across to the
        /// top: 0.2 s each at 0.4. Vector3.Lerp clamps, so overshooting progress ends exactly at
        /// mantleEnd.
        /// </summary>
        void TickMantle()
        {
            mantleProgress += Time.deltaTime / mantleDuration;
            Vector3 raised = new Vector3(mantleStart.x, mantleEnd.y, mantleStart.z);
            Vector3 target = mantleProgress < 0.5f ? Vector3.Lerp(mantleStart, raised, mantleProgress * 2f)
                : Vector3.Lerp(raised, mantleEnd, (mantleProgress - 0.5f) * 2f);
            controller.Move(target - transform.position);
            // Returns to walking with the small downward velocity used on the ground.
            if (mantleProgress >= 1f) { Mode = PlayerMovementMode.Walking; verticalVelocity = -0.15f; ClearJumpState(); }
        }

        // External transports (car, climbing) own the body while active; locomotion yields.
        public bool BeginTransport(PlayerMovementMode mode)
        {
            // Starts only from Walking and never into Walking.
            if (Mode != PlayerMovementMode.Walking || mode == PlayerMovementMode.Walking) return false;
            Mode = mode; velocity = Vector3.zero; verticalVelocity = 0; ClearJumpState();
            // The car needs the standing shape and a disabled controller, so TransportTo can set
            // the position directly.
            if (mode == PlayerMovementMode.Car)
            {
                controller.height = standingHeight;
                controller.center = Vector3.up * standingHeight * 0.5f;
                eyeHeight = standingEyeHeight;
                crouching = false;
                controller.enabled = false;
            }
            return true;
        }
        /// <summary>
        /// Outside the car the body moves through the controller and collides; success means ending
        /// within 0.035 of the point.
        /// </summary>
        public bool TransportTo(Vector3 point)
        {
            if (Mode == PlayerMovementMode.Car) { transform.position = point; return true; }
            controller.Move(point - transform.position);
            return Vector3.Distance(transform.position, point) < 0.035f;
        }
        public void EndTransport()
        {
            controller.enabled = true; Mode = PlayerMovementMode.Walking; velocity = Vector3.zero; verticalVelocity = -0.15f;
            ClearJumpState();
        }
        // Releasing a wall grip consumes the interaction, so the same key cannot trigger another
        // interaction in the same frame.
        public void ReleaseGrip(bool jump, Vector3 outward)
        {
            if (Mode != PlayerMovementMode.Climbing) return;
            if (input.InteractPressed) ConsumeInteraction();
            EndTransport();
            if (!jump) return;
            // A wall jump gets full jump velocity plus an outward push at half walk speed, 0.25
            // with defaults.
            verticalVelocity = Mathf.Sqrt(2f * riseGravity * jumpHeight);
            velocity = (Vector3.ProjectOnPlane(outward, Vector3.up).normalized) * (walkSpeed * 0.5f);
            grounded = false;
            jumpCutApplied = false;
        }

        public void ResetPlayer()
        {
            EndTransport();
            Warp(spawn);
            transform.rotation = spawnRotation;
            controller.height = standingHeight;
            controller.center = Vector3.up * standingHeight * 0.5f;
            eyeHeight = standingEyeHeight;
            eyeVelocity = 0;
            crouching = false;
            // The camera's yaw matches the spawn heading, and its height matches the standing eye.
            firstPersonCamera.ResetLook(spawnRotation.eulerAngles.y);
            firstPersonCamera.transform.localPosition = Vector3.up * eyeHeight;
        }

        /// <summary>
        /// Turning the controller off around the move lets the new position apply directly, and
        /// SyncTransforms lets physics queries see it at once.
        /// </summary>
        public void Warp(Vector3 position)
        {
            controller.enabled = false;
            transform.position = position;
            controller.enabled = true;
            velocity = Vector3.zero;
            verticalVelocity = 0;
            ClearJumpState();
            Physics.SyncTransforms();
        }

        // Vehicle exits consume this frame's interaction and place the body at the exit point,
        // crouched when the clearance is low.
        public void ExitVehicleTo(Vector3 position, bool lowClearance)
        {
            ConsumeInteraction();
            EndTransport();
            controller.enabled = false;
            // Shape and eye heights are set while the controller is off, before it is placed at
            // the exit point.
            controller.height = lowClearance ? crouchingHeight : standingHeight;
            controller.center = Vector3.up * controller.height * 0.5f;
            crouching = lowClearance;
            eyeHeight = lowClearance ? crouchingEyeHeight : standingEyeHeight;
            eyeVelocity = 0;
            transform.position = position;
            controller.enabled = true;
            velocity = Vector3.zero;
            verticalVelocity = 0;
            ClearJumpState();
            Physics.SyncTransforms();
        }
    }
}
