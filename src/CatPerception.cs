/*
 * Works out what the cat knows about the player each time Tick is called. First it tests occlusion
 * with raycasts from the cat's eye to three points on the player, skipping colliders under the cat
 * or the player. A low-roof check also hides a player standing under horizontal cover when the eye
 * is above that cover. From the clear result it sets Visible (within range and view cone), Heard
 * (noisy and within hearing radius) and CloseDetected, then updates LastKnown and raises or decays
 * Suspicion. When detection is disabled, all flags stay false and only PhysicallyHidden is still
 * computed. ClearRay and HasLowRoofCover share one hit buffer.
 */
namespace SeldeTor
{
    /// <summary>
    /// Senses the player: close sound, a forward vision cone and physical occlusion.
    /// </summary>
    public sealed class CatPerception : UnityEngine.MonoBehaviour
    {
        [UnityEngine.SerializeField] private PlayerController player;
        [UnityEngine.SerializeField] private UnityEngine.LayerMask obstacles = (1 << 8) | (1 << 9);
        [UnityEngine.SerializeField] private UnityEngine.Vector3 eyeOffset = new UnityEngine.Vector3(0f, 0.28f, 0f);

        [UnityEngine.SerializeField, UnityEngine.Min(.1f)] private float sightRadius = 2.4f;
        /// <summary>
        /// This is the full cone angle; each side of forward gets half of it.
        /// </summary>
        [UnityEngine.SerializeField, UnityEngine.Range(1f, 360f)] private float fieldOfView = 105f;
        /// <summary>
        /// Seconds of uninterrupted sight needed to raise Suspicion from 0 to 1.
        /// </summary>
        [UnityEngine.SerializeField, UnityEngine.Min(.01f)] private float detectionTime = .15f;
        /// <summary>
        /// Suspicion lost per second when the player is not sensed; at 0.4 it drops from 1 to 0 in
        /// 2.5 seconds.
        /// </summary>
        [UnityEngine.SerializeField, UnityEngine.Min(.1f)] private float suspicionDecay = .40f;
        [UnityEngine.SerializeField, UnityEngine.Min(.1f)] private float hearingRadius = 1.2f;
        [UnityEngine.SerializeField, UnityEngine.Min(.1f)] private float closeNoticeRadius = .4f;

        /// <summary>
        /// When a query fills all 32 slots, both users treat the result as not clear or not cover.
        /// </summary>
        private readonly UnityEngine.RaycastHit[] sightHits = new UnityEngine.RaycastHit[32];
        private UnityEngine.AI.NavMeshAgent catBody;
        public float Suspicion { get; private set; }
        public bool Visible { get; private set; }
        public bool Heard { get; private set; }
        public bool CloseDetected { get; private set; }
        public bool PhysicallyHidden { get; private set; }
        /// <summary>Suspicion, close-range or noise has confirmed the hunt. Brief sight alone has not.</summary>
        public bool HasConfirmedDetection => CloseDetected || Heard || Visible && Suspicion >= 1f;
        public float CloseNoticeRadius => closeNoticeRadius;
        public UnityEngine.Vector3 EyeOffset => eyeOffset;
        /// <summary>
        /// Layers 8 and 9 always occlude, even if the serialized mask leaves them out.
        /// </summary>
        public int OcclusionMask => obstacles.value | (1 << 8) | (1 << 9);
        /// <summary>
        /// Holds the player's transform position from the last sensed frame; a reset points it at
        /// the cat itself.
        /// </summary>
        public UnityEngine.Vector3 LastKnown { get; private set; }
        public bool PlayerDetectionEnabled { get; private set; } = true;

        private void Awake() { catBody = GetComponent<UnityEngine.AI.NavMeshAgent>(); }

        public void SetPlayerDetectionEnabled(bool value)
        {
            PlayerDetectionEnabled = value;
            // Toggling detection in either direction clears all perception state.
            ResetPerception();
        }

        /// <summary>
        /// Direct player-eye to cat-eye, feet and headroom probes. The wider of the probes is used
        /// because a protruding corner is not necessarily the silhouette's centre line.
        /// </summary>
        public bool ClearLineToPlayer => HasClearBodyLineFrom(transform.position + eyeOffset);

        public bool HasClearBodyLineFrom(UnityEngine.Vector3 eye)
        {
            var body = player.Body;
            // Height is in world units including scale. Without a body it falls back to 0.1 and
            // uses the player transform as the feet.
            float height = body ? body.height * UnityEngine.Mathf.Abs(body.transform.lossyScale.y) : .1f;
            var feet = body ? body.transform.TransformPoint(body.center)
                - UnityEngine.Vector3.up * (height * .5f) : player.transform.position;
            // Only a roof that can fit the player's local headroom hides the player from above it.
            if (HasLowRoofCover(feet, height, out float roofY) && eye.y > roofY + .003f) return false;
            // The three probes are the player's eye, mid-body, and a point near the feet at
            // min(0.018, height/4); for height 0.1 that is 0.018. Any one clear probe counts as a
            // clear line.
            return ClearRay(eye, player.EyePosition)
                || ClearRay(eye, feet + UnityEngine.Vector3.up * height * .5f) || ClearRay(eye, feet + UnityEngine.Vector3.up * UnityEngine.Mathf.Min(.018f, height * .25f));
        }

        /// <summary>
        /// Detects only horizontal cover above the player's actual capsule. Walls and bookcases
        /// are rejected by the roof-normal and height checks.
        /// </summary>
        private bool HasLowRoofCover(UnityEngine.Vector3 feet, float height, out float roofY)
        {
            roofY = float.NegativeInfinity;
            // Ray length is the cat's scaled agent height (or 0.47) minus the player height and a
            // 0.003 gap; for example, 0.47 - 0.1 - 0.003 = 0.367. If the cat is not taller than
            // the player, there is no roof check.
            float headroom = (catBody ? catBody.height
                * UnityEngine.Mathf.Abs(transform.lossyScale.y) : .47f) - height - .003f;
            if (headroom <= 0f || !player.Body || !player.FreeCapsule(feet, height)) return false;
            var scale = player.Body.transform.lossyScale;
            float horizontalRadius = player.Body.radius * UnityEngine.Mathf.Max(
                UnityEngine.Mathf.Abs(scale.x), UnityEngine.Mathf.Abs(scale.z));
            for (int p = 0; p < 5; p++)
            {
                // Five upward rays are cast: one from the centre and one at the capsule's
                // horizontal radius along each world axis.
                var footprint = p == 1 ? UnityEngine.Vector3.right : p == 2 ? UnityEngine.Vector3.left
                    : p == 3 ? UnityEngine.Vector3.forward : p == 4 ? UnityEngine.Vector3.back
                    : UnityEngine.Vector3.zero;
                // Each ray starts just above the top of the player's capsule.
                var origin = feet + footprint * horizontalRadius + UnityEngine.Vector3.up * (height + .003f);
                int count = UnityEngine.Physics.RaycastNonAlloc(
                    origin, UnityEngine.Vector3.up, sightHits, headroom, OcclusionMask, UnityEngine.QueryTriggerInteraction.Ignore);
                if (count >= sightHits.Length) return false;
                float nearest = float.PositiveInfinity;
                var normal = UnityEngine.Vector3.zero;
                for (int i = 0; i < count; i++)
                {
                    var hit = sightHits[i];
                    var collider = hit.collider;
                    if (!collider || collider.transform.IsChildOf(transform)
                        || collider.transform.IsChildOf(player.transform) || hit.distance >= nearest) continue;
                    nearest = hit.distance; normal = hit.normal;
                }
                // Every ray must hit a surface facing mostly downward (normal.y at most -0.5); one
                // miss or one steep face means no cover. roofY ends up as the highest of the five
                // hits.
                if (float.IsPositiveInfinity(nearest) || normal.y > -.5f) return false;
                roofY = UnityEngine.Mathf.Max(roofY, origin.y + nearest);
            }
            return true;
        }

        private bool ClearRay(UnityEngine.Vector3 origin, UnityEngine.Vector3 target)
        {
            var difference = target - origin;
            float length = difference.magnitude;
            // Points that coincide count as clear.
            if (length < .0001f) return true;
            int count = UnityEngine.Physics.RaycastNonAlloc(origin, difference / length,
                sightHits, length, OcclusionMask, UnityEngine.QueryTriggerInteraction.Ignore);
            if (count >= sightHits.Length) return false;
            for (int i = 0; i < count; i++)
            {
                var collider = sightHits[i].collider;
                if (!collider || collider.transform.IsChildOf(transform)
                    || collider.transform.IsChildOf(player.transform)) continue;
                // The first hit not belonging to the cat or player blocks the line, so hit order
                // does not matter.
                return false;
            }
            return true;
        }

        public bool CanSeePlayer()
        {
            // Runs the same test as Visible but evaluates it live, without changing any state or
            // using Suspicion.
            if (!PlayerDetectionEnabled) return false;
            var delta = player.EyePosition - (transform.position + eyeOffset);
            return delta.magnitude <= sightRadius
                && UnityEngine.Vector3.Angle(transform.forward, UnityEngine.Vector3.ProjectOnPlane(delta, UnityEngine.Vector3.up)) <= fieldOfView * .5f
                && ClearLineToPlayer;
        }

        public void Tick(bool distracted)
        {
            // PhysicallyHidden is updated even while detection is disabled.
            bool clear = HasClearBodyLineFrom(transform.position + eyeOffset);
            PhysicallyHidden = !clear;
            if (!PlayerDetectionEnabled)
            {
                Heard = CloseDetected = Visible = false;
                Suspicion = 0f;
                return;
            }
            var delta = player.EyePosition - (transform.position + eyeOffset);
            Visible = clear && delta.magnitude <= sightRadius
                && UnityEngine.Vector3.Angle(transform.forward, UnityEngine.Vector3.ProjectOnPlane(delta, UnityEngine.Vector3.up)) <= fieldOfView * .5f;
            // Hearing and close range measure between the two transforms rather than the eyes,
            // compared as squared distances.
            float playerDistanceSquared = (transform.position - player.transform.position).sqrMagnitude;
            Heard = clear && player.IsNoisy
                && playerDistanceSquared <= hearingRadius * hearingRadius;
            CloseDetected = clear
                    && playerDistanceSquared <= closeNoticeRadius * closeNoticeRadius;
            if (Visible || Heard || CloseDetected) LastKnown = player.transform.position;
            // Hearing or close contact sets Suspicion straight to 1. With detectionTime 0.15 at 60
            // fps, sight alone adds about 0.11 per frame and reaches 1 in about 9 frames.
            if (Heard || CloseDetected) Suspicion = 1f;
            else Suspicion = UnityEngine.Mathf.Clamp01(Suspicion + (Visible ? 1f / UnityEngine.Mathf.Max(.01f, detectionTime) : -suspicionDecay) * UnityEngine.Time.deltaTime);
        }

        /// <summary>After a checkpoint respawn, make the newly arranged cat earn its next notice.</summary>
        public void ResetPerception()
        {
            Suspicion = 0f;
            Heard = CloseDetected = Visible = PhysicallyHidden = false;
            LastKnown = transform.position;
        }

        private void OnDrawGizmosSelected()
        {
            UnityEngine.Gizmos.color = UnityEngine.Color.yellow;
            // The gizmo shows the sight sphere and the two edges of the view cone.
            UnityEngine.Gizmos.DrawWireSphere(transform.position, sightRadius);
            foreach (float side in new[] { -1f, 1f })
                UnityEngine.Gizmos.DrawRay(transform.position + eyeOffset,
                    UnityEngine.Quaternion.AngleAxis(side * fieldOfView * .5f, UnityEngine.Vector3.up) * transform.forward * sightRadius);
        }
    }

}
