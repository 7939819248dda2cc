/*
 * A laser pointer that the player picks up and then aims from the eye while fire is held. It
 * spends interest for every second the dot is shown and counts as an active cat distraction only
 * when the dot lands on navmesh floor the cat can path to, and the cat either sees it or stands
 * right beside it. Update rebuilds the emitting state from scratch every frame and compares it
 * with the previous frame to send activation only on a rising edge. ResetDistraction restores the
 * pickup, optionally already equipped. A separate mouse distraction just follows its route at a
 * fixed speed.
 */
using UnityEngine;
using UnityEngine.AI;

namespace SeldeTor
{
    public sealed class LaserDistraction : CatDistraction
    {
        [SerializeField] GameInput input;
        [SerializeField] PlayerController player;
        [SerializeField] CatController cat;
        [SerializeField] GameObject handModel;
        [SerializeField] Renderer worldPointer;
        [SerializeField] Collider pickupCollider;
        [SerializeField] Light dotLight;
        [SerializeField] LineRenderer beam;
        /// <summary>
        /// Measured in seconds of projection, because Update subtracts Time.deltaTime while the dot
        /// is shown.
        /// </summary>
        [SerializeField] float totalInterest = 22;
        [SerializeField] float maxRange = 7;
        [SerializeField, Min(0)] float nearAwarenessRadius = 0.9f;
        [SerializeField] bool startEquipped;
        /// <summary>
        /// When set, interest refills at totalInterest / 2.5 per second while fire is up, whether
        /// or not the laser is held: 22 / 2.5 = 8.8 per second, so empty to full takes 2.5 s.
        /// </summary>
        [SerializeField] bool rechargeWhenReleased;

        public bool Acquired => acquired;
        public bool Held => held;
        public bool IsProjecting { get; private set; }
        public float InterestRemaining => interest;
        public override DistractionKind Kind => DistractionKind.Laser;
        public override bool IsActive => emitting && interest > 0;

        /// <summary>
        /// Ready only until picked up; after that TryActivate always refuses.
        /// </summary>
        public override bool IsReady => !acquired;

        /// <summary>
        /// Pickup fails if the session is stopped, the laser is already acquired, or CanReach
        /// rejects the eye position. On success the world pointer and its collider are switched
        /// off, and the "laser" id is recorded so level triggers can use it as a prerequisite.
        /// </summary>
        public override bool TryActivate(Vector3 eye)
        {
            if (!session.IsRunning || acquired || !CanReach(eye)) return false;
            acquired = held = true;
            worldPointer.enabled = false;
            pickupCollider.enabled = false;
            NotifyChanged();
            if (session.Director) session.Director.Record("laser");
            return true;
        }

        /// <summary>
        /// Ignored before pickup, so an unowned laser can't be put in hand.
        /// </summary>
        public void ToggleHeld()
        {
            if (!acquired) return;
            held = !held;
            NotifyChanged();
        }

        float interest;
        bool acquired, held, emitting;
        NavMeshPath reachablePath;

        protected override void Awake()
        {
            base.Awake();
            interest = totalInterest;
            // One path object reused for every per-frame path query.
            reachablePath = new NavMeshPath();
        }
        /// <summary>
        /// No motion of its own; the dot is placed directly in Update.
        /// </summary>
        protected override void BeginMotion() { }
        protected override void AnimateMotion(float dt) { }

        protected override void Update()
        {
            // emitting is rebuilt each frame, and wasEmitting is kept for the edge test at the
            // end.
            bool wasEmitting = emitting;
            emitting = false;
            IsProjecting = false;
            if (dotLight) dotLight.enabled = false;
            // Hidden in every mode other than Walking and whenever the session isn't running.
            bool visibleInHand = held && player.Mode == PlayerMovementMode.Walking && session.IsRunning;
            if (rechargeWhenReleased && session.IsRunning && !input.FireHeld)
                interest = Mathf.MoveTowards(interest, totalInterest, totalInterest / 2.5f * Time.deltaTime);
            handModel.SetActive(visibleInHand);
            bool rayHit = false;
            // The ray follows the camera's forward from the eye, reaches at most maxRange and
            // ignores triggers.
            if (visibleInHand && input.FireHeld && Physics.Raycast(player.EyePosition, player.View.transform.forward,
                out RaycastHit hit, maxRange, 768, QueryTriggerInteraction.Ignore))
            {
                movingVisual.gameObject.SetActive(true);
                // Nudged a few millimetres along the normal so the dot sits just off the surface.
                movingVisual.position = hit.point + hit.normal * 0.003f;
                beam.enabled = true;
                beam.SetPosition(0, handModel.transform.position);
                beam.SetPosition(1, movingVisual.position);
                rayHit = true;
                // Reports the dot as shown with interest left, even when the cat can't react to
                // it.
                IsProjecting = interest > 0;
                if (interest > 0)
                {
                    interest = Mathf.Max(0, interest - Time.deltaTime);
                    var filter = new NavMeshQueryFilter { agentTypeID = cat.Movement.Agent.agentTypeID, areaMask = NavMesh.AllAreas };
                    // Dots on walls or raised surfaces fail here: navmesh must lie within 0.1 of
                    // the hit and within 0.06 of its height.
                    bool floorPoint = NavMesh.SamplePosition(hit.point, out NavMeshHit floor, 0.1f, filter)
                                      && Mathf.Abs(floor.position.y - hit.point.y) < 0.06f;
                    bool reachable = floorPoint && NavMesh.CalculatePath(cat.transform.position,
                        floor.position, filter, reachablePath) && reachablePath.status == NavMeshPathStatus.PathComplete;
                    // Seen from a point 0.28 above the cat; the dot must be closer than 4.5 and
                    // within 75 degrees of the cat's facing on the horizontal plane, a 150-degree
                    // cone.
                    Vector3 toDot = hit.point - (cat.transform.position + Vector3.up * 0.28f);
                    bool detectable = toDot.magnitude < 4.5f
                        && Vector3.Angle(cat.transform.forward, Vector3.ProjectOnPlane(toDot, Vector3.up)) < 75;
                    // The end is lifted 0.008 off the surface so the surface holding the dot
                    // doesn't block its own line.
                    bool blocked = Physics.Linecast(
                        cat.transform.position + Vector3.up * 0.28f, hit.point + hit.normal * 0.008f,
                        768, QueryTriggerInteraction.Ignore);
                    Vector3 catToDot = hit.point - cat.transform.position;
                    // Close-range case without line of sight: the surface must face mostly up, lie
                    // within 0.1 of the cat's height and sit inside nearAwarenessRadius
                    // horizontally. Squared values are compared, e.g. 0.9 gives 0.81.
                    bool catNearDot = hit.normal.y >= 0.6f && Mathf.Abs(catToDot.y) <= 0.1f
                                      && Vector3.ProjectOnPlane(catToDot, Vector3.up).sqrMagnitude
                                      <= nearAwarenessRadius * nearAwarenessRadius;
                    emitting = reachable && (catNearDot || (detectable && !blocked)) && interest > 0;
                }
            }
            // Also covers the laser not being held or fire being released.
            if (!rayHit)
            {
                movingVisual.gameObject.SetActive(false);
                beam.enabled = false;
            }
            // Activation fires only on the frame emitting turns on; every other frame sends a
            // change notice.
            if (emitting && !wasEmitting) NotifyActivated();
            else NotifyChanged();
        }

        public override void ResetDistraction()
        {
            base.ResetDistraction();
            interest = totalInterest;
            // With startEquipped the laser begins acquired and in hand, and the world pickup stays
            // hidden.
            acquired = held = startEquipped;
            emitting = IsProjecting = false;
            worldPointer.enabled = !startEquipped;
            pickupCollider.enabled = !startEquipped;
            handModel.SetActive(false);
            movingVisual.gameObject.SetActive(false);
            beam.enabled = false;
        }
    }

    public sealed class MouseDistraction : CatDistraction
    {
        [SerializeField] float routeSpeed = 0.65f;
        protected override void AnimateMotion(float dt) => FollowRoute(routeSpeed);
    }
}
