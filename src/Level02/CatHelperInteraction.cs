/*
 * Runs one player-triggered distraction that lures the cat. The player activates it from within
 * reach; it becomes Prepared, shows cues, plays sounds and asks the director to send the cat. The
 * cat side then calls CanAttract, BeginInterest, SpendInterest each frame and EndInterest, which
 * draws down a per-activation interest window and a total budget shared across uses. Update
 * animates the prop according to kind and keeps the looping attraction sound in step with the
 * session, and ResetLevelObject restores the captured home pose and budgets. When the action is
 * bound to the main puzzle, a spent action can be re-armed after a short cooldown instead of
 * staying used up.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace SeldeTor.Level02
{
    public sealed class CatHelperInteraction : MonoBehaviour, IPlayerInteraction, ILevelReset
    {
        /// <summary>Session owning the player and the cat.</summary>
        public GameSession session;
        /// <summary>Director notified when this action is prepared.</summary>
        public CatHelperDirector director;
        /// <summary>Action effect used by this node.</summary>
        public CatHelperInteractionKind kind;
        /// <summary>Player-facing action name.</summary>
        public string itemName;
        /// <summary>Reachable point; the object origin is used when it is missing.</summary>
        public Transform interactionPoint;
        /// <summary>Optional animated prop root; defaults to this transform.</summary>
        public Transform motionRoot;
        /// <summary>Visual subparts animated by the action.</summary>
        public Transform[] animatedVisuals = Array.Empty<Transform>();
        /// <summary>Optional complete activated pose used by open and lift actions.</summary>
        public Transform activatedPose;
        /// <summary>Volume the player must be inside to rustle the paper bag.</summary>
        public Collider insideVolume;
        /// <summary>Per-use audible signal.</summary>
        public AudioSource sound;
        /// <summary>Looping sound played while the action is prepared.</summary>
        public AudioSource attractionSound;
        /// <summary>Temporary visual cues shown while the action is prepared.</summary>
        public GameObject[] signalVisuals = Array.Empty<GameObject>();
        /// <summary>Shared navigation, channel and look geometry.</summary>
        public CatHelperActionSettings action = new CatHelperActionSettings();
        /// <summary>Maximum uses drawn from the interest budget.</summary>
        [Min(1)] public int maximumUses = 3;
        /// <summary>Interest granted per use.</summary>
        [Min(1f)] public float interestSeconds = 18f;
        /// <summary>Resting episode after each non-main completion.</summary>
        [Min(0f)] public float cooldownSeconds = 25f;
        /// <summary>Distance from the cat's eye within which it notices the action.</summary>
        public float senseRadius = 4f;
        /// <summary>Reach from the eye to the interaction point.</summary>
        public float interactionDistance = 0.24f;
        /// <summary>Decorative feather or tassel movement angle.</summary>
        public float swingDegrees = 28f;
        /// <summary>Delay before every failed main recovery activation becomes available.</summary>
        public float requiredRearmCooldown = 6f;
        /// <summary>True when this repeatable action is bound to the main timed puzzle.</summary>
        public bool requiredPuzzle;
        /// <summary>
        /// Moving part for Yarn, RobotVacuum and SpinningTop: TryActivate starts or stops it for
        /// the first two, Update starts it late in a spinning top's run, and ResetLevelObject
        /// resets it.
        /// </summary>
        public CatHelperMover mover;
        /// <summary>Mechanism linked to the main puzzle.</summary>
        public CatHelperMechanism mechanism;
        /// <summary>Local axis used for bird and fish motion.</summary>
        public Vector3 visualMotionAxis = Vector3.right;
        /// <summary>
        /// Set by TryActivate; EndInterest clears it unless an interrupted main action is kept
        /// armed.
        /// </summary>
        public bool Prepared { get; private set; }
        public bool Engaged => engaged;
        /// <summary>
        /// The cat may begin interest at most three times per activation, because TryActivate
        /// resets attempts to zero and BeginInterest increments it.
        /// </summary>
        public bool WantsAttention => Prepared && remaining > 0f && attempts < 3;
        public float RemainingInterest => remaining;
        public float RemainingBudget => totalRemaining;
        public float CooldownRemaining => cooldown;
        public int Uses => uses;
        public int RequiredRearms => rearms;
        public bool RequiredRecoveryAvailable => requiredRecoveryAvailable;
        /// <summary>
        /// Local-space poses captured once by Capture; the open pair equals the home pair when no
        /// activatedPose is set.
        /// </summary>
        Vector3 homePosition, openPosition;
        Quaternion homeRotation, openRotation;
        Vector3[] visualHomes;
        Quaternion[] visualRotations;
        bool captured, engaged;
        bool requiredRecoveryAvailable;
        bool attractionPaused;
        /// <summary>
        /// lidAmount is a 0–1 opening fraction used by the box, window and tap animations.
        /// </summary>
        float clock, lidAmount;
        float cooldown;
        /// <summary>
        /// remaining is the current activation's window; totalRemaining is the budget across all
        /// uses, starting at interestSeconds × maximumUses, for example 18 × 3 = 54 seconds.
        /// </summary>
        float remaining;
        float totalRemaining;
        float spinAngle;
        int uses, attempts, rearms;
        public Vector3 InteractionPosition => interactionPoint ? interactionPoint.position : transform.position;
        public Vector3 LookPosition => action.look ? action.look.position : motionRoot ? motionRoot.position : transform.position;
        /// <summary>True while bound to the main puzzle and its mechanism is not yet committed.</summary>
        public bool IsMain => requiredPuzzle && mechanism && !mechanism.Committed;
        public string DisplayName => string.IsNullOrEmpty(itemName) ? kind.ToString() : itemName;
        public string ActionLabel => kind switch
        {
            CatHelperInteractionKind.PaperBag => "Пошуршать изнутри",
            CatHelperInteractionKind.CardboardBox => "Открыть коробку",
            CatHelperInteractionKind.Feather => "Раскачать перья",
            CatHelperInteractionKind.Yarn => "Столкнуть клубок",
            CatHelperInteractionKind.WindowBirds => "Открыть штору",
            CatHelperInteractionKind.RobotVacuum => mover && mover.Active ? "Остановить пылесос" : "Включить пылесос",
            CatHelperInteractionKind.Television => "Включить рыбок",
            CatHelperInteractionKind.CurtainTassel => "Раскачать кисточку",
            CatHelperInteractionKind.KitchenWater => "Приоткрыть кран",
            _ => "Раскрутить волчок"
        };
        /// <summary>
        /// A running vacuum is always ready, so it can be stopped; otherwise the action must be
        /// idle and cooled down, and it must have uses and budget left or be a main action with
        /// recovery available. A finished yarn or a latched box blocks activation.
        /// </summary>
        public bool IsReady => session && session.IsRunning && session.Player.Mode == PlayerMovementMode.Walking
            && ((kind == CatHelperInteractionKind.RobotVacuum && mover && mover.Active)
            || (!engaged && !Prepared && cooldown <= 0f
            && ((uses < maximumUses && totalRemaining > 0f) || (IsMain && requiredRecoveryAvailable))
            && !(kind == CatHelperInteractionKind.Yarn && mover && mover.Finished)
            && !(kind == CatHelperInteractionKind.CardboardBox && mechanism && mechanism.Latched)));
        /// <summary>
        /// Capture runs first because the reset writes the captured home poses back.
        /// </summary>
        void Awake() { Capture(); ResetLevelObject(); }
        void Capture()
        {
            // The guard keeps the later Capture calls from TryActivate and ResetLevelObject from
            // overwriting home with an already moved pose.
            if (captured) return;
            if (!motionRoot) motionRoot = transform;
            homePosition = motionRoot.localPosition; homeRotation = motionRoot.localRotation;
            // The activated pose's world transform is converted into motionRoot's parent space so
            // it can be blended directly with localPosition and localRotation.
            openPosition = activatedPose ? (motionRoot.parent ? motionRoot.parent.InverseTransformPoint(activatedPose.position) : activatedPose.position) : homePosition;
            openRotation = activatedPose ? (motionRoot.parent ? Quaternion.Inverse(motionRoot.parent.rotation) * activatedPose.rotation : activatedPose.rotation) : homeRotation;
            // Missing entries keep a placeholder, so indices stay aligned with animatedVisuals.
            visualHomes = animatedVisuals.Select(value => value ? value.localPosition : Vector3.zero).ToArray();
            visualRotations = animatedVisuals.Select(value => value ? value.localRotation : Quaternion.identity).ToArray();
            captured = true;
        }
        public bool CanReach(Vector3 eye)
        {
            if (Vector3.Distance(eye, InteractionPosition) > interactionDistance) return false;
            // For the paper bag, the player's position, raised by 0.025, must lie inside
            // insideVolume's bounds; without a volume the bag can never be reached.
            if (kind == CatHelperInteractionKind.PaperBag && (!insideVolume || !insideVolume.bounds.Contains(session.Player.transform.position + Vector3.up * .025f))) return false;
            var direction = InteractionPosition - eye;
            // Casts from the eye to the interaction point on layer mask 768, ignoring triggers;
            // any hit that is not this object or motionRoot blocks reach.
            return !Physics.RaycastAll(eye, direction.normalized, direction.magnitude, 768, QueryTriggerInteraction.Ignore)
                .Any(hit => !OwnInteractionGeometry(hit.transform));
        }
        bool OwnInteractionGeometry(Transform target) => target && (target == transform || target.IsChildOf(transform)
            || (motionRoot && (target == motionRoot || target.IsChildOf(motionRoot))));
        public bool TryActivate(Vector3 eye)
        {
            if (!IsReady || !CanReach(eye)) return false;
            // A second use on a running vacuum stops it and succeeds without spending a use or
            // budget.
            if (kind == CatHelperInteractionKind.RobotVacuum && mover && mover.Active) { mover.StopMoving(); Prepared = false; return true; }
            // Yarn and vacuum fail here, before any state changes, if the mover cannot start.
            if ((kind == CatHelperInteractionKind.Yarn || kind == CatHelperInteractionKind.RobotVacuum) && (!mover || !mover.CanStartMoving || !mover.StartMoving())) return false;
            // Main recovery re-arm: once uses or budget are exhausted, the budget is raised to at
            // least one window, for example 0 becomes 18, and the re-arm is counted. Uses still
            // increments past maximumUses.
            if (IsMain && requiredRecoveryAvailable && (uses >= maximumUses || totalRemaining <= 0f)) { totalRemaining = Mathf.Max(totalRemaining, interestSeconds); rearms++; }
            Capture();
            Prepared = true;
            engaged = requiredRecoveryAvailable = false;
            attempts = 0;
            // The window is capped by what is left of the budget, for example 10 seconds left with
            // an 18-second window gives 10.
            remaining = Mathf.Min(interestSeconds, totalRemaining);
            clock = spinAngle = 0;
            uses++;
            foreach (var value in signalVisuals) if (value) value.SetActive(true);
            if (sound) sound.Play();
            if (session.Director) session.Director.Record("helper." + kind + ".prepared");
            if (director) director.Request(this);
            return true;
        }
        public bool CanAttract(CatController cat)
        {
            // Without an approach transform the cat has nowhere to go, so the action never
            // attracts.
            if (!WantsAttention || !cat || cat.IgnoresDistractions || !action.approach) return false;
            var eyePosition = cat.transform.position + cat.Perception.EyeOffset;
            var toTarget = LookPosition - eyePosition;
            if (toTarget.magnitude > senseRadius) return false;
            // Sound-based kinds are sensed regardless of the cat's facing; Television counts as
            // sound-based only while its attraction sound plays.
            bool acoustic = kind == CatHelperInteractionKind.PaperBag || kind == CatHelperInteractionKind.KitchenWater
                || kind == CatHelperInteractionKind.RobotVacuum
                || (kind == CatHelperInteractionKind.Television && attractionSound && attractionSound.isPlaying);
            if (acoustic)
            {
                var agent = cat.Movement.Agent;
                if (!agent.enabled || !agent.isOnNavMesh) return false;
                var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
                // The approach point must snap onto the NavMesh within 0.18 units, using the cat
                // agent's type and area mask.
                if (!NavMesh.SamplePosition(action.approach.position, out var approachHit, 0.18f, filter)) return false;
                var path = new NavMeshPath();
                if (!NavMesh.CalculatePath(cat.transform.position, approachHit.position, filter, path) || path.status != NavMeshPathStatus.PathComplete) return false;
                float routeDistance = 0;
                for (int i = 1; i < path.corners.Length; i++) routeDistance += Vector3.Distance(path.corners[i - 1], path.corners[i]);
                // The route length is the sum of the corner-to-corner distances and must not
                // exceed 1.25 × senseRadius, for example 5 for a radius of 4. Sound-based kinds
                // return here without a line-of-sight check.
                return routeDistance <= senseRadius * 1.25f;
            }
            else if (Vector3.Angle(cat.transform.forward, Vector3.ProjectOnPlane(toTarget, Vector3.up)) > 80f) return false;
            // Line of sight from the cat's eye ignores the cat's own colliders and this action's
            // geometry.
            return !Physics.RaycastAll(eyePosition, toTarget.normalized, toTarget.magnitude, 768, QueryTriggerInteraction.Ignore)
                .Any(hit => !hit.transform.IsChildOf(cat.transform) && !OwnInteractionGeometry(hit.transform));
        }
        public bool BeginInterest()
        {
            if (!WantsAttention || (session && session.Cat && session.Cat.IgnoresDistractions)) return false;
            engaged = true; attempts++; return true;
        }
        /// <summary>
        /// Spending is clamped to the window, so the shared budget never loses more than the window
        /// held; for example, remaining 0.01 with dt 0.02 spends 0.01.
        /// </summary>
        public void SpendInterest(float dt) { if (engaged) { var spent = Mathf.Min(remaining, dt); remaining = Mathf.Max(0, remaining - spent); totalRemaining = Mathf.Max(0, totalRemaining - spent); } }
        public void EndInterest(bool interrupted)
        {
            engaged = false;
            // An interrupted main action with interest and attempts left stays Prepared with a 1.5
            // s cooldown. Any other main ending enables recovery after at least 1 s, and non-main
            // actions rest for cooldownSeconds.
            bool retainRequired = interrupted && IsMain && remaining > 0f && attempts < 3;
            requiredRecoveryAvailable = IsMain && !retainRequired;
            Prepared = retainRequired;
            cooldown = retainRequired ? 1.5f : requiredRecoveryAvailable ? Mathf.Max(1f, requiredRearmCooldown) : cooldownSeconds;
            // Cues and sounds stay on while the action remains armed.
            if (!retainRequired) foreach (var value in signalVisuals) if (value) value.SetActive(false);
            if (!retainRequired && sound) sound.Stop();
            if (!retainRequired)
            {
                StopAttractionSound();
            }
        }
        void Update()
        {
            // Runs before the session check so the loop can pause while the session is stopped.
            RefreshAttractionSound();
            if (!session || !session.IsRunning) return;
            // The cooldown only counts down while the session runs.
            cooldown = Mathf.Max(0, cooldown - Time.deltaTime);
            // Idle swinging props ease back to rest and skip the per-kind animation.
            if (!Prepared && (kind == CatHelperInteractionKind.Feather || kind == CatHelperInteractionKind.CurtainTassel))
            { motionRoot.localRotation = Quaternion.Slerp(motionRoot.localRotation, homeRotation, Time.deltaTime * 5f); return; }
            if (!Prepared && kind == CatHelperInteractionKind.PaperBag)
            { motionRoot.localPosition = Vector3.Lerp(motionRoot.localPosition, homePosition, Time.deltaTime * 8f); return; }
            // Idle props stop animating once closed, except the box. The window keeps its open
            // target while uses > 0, and the tap closes toward zero.
            if (!Prepared && lidAmount <= 0f && kind != CatHelperInteractionKind.CardboardBox) return;
            clock += Time.deltaTime;
            switch (kind)
            {
                case CatHelperInteractionKind.PaperBag:
                    // A fast, tiny shake of 0.002 units, applied only while prepared, so the bag
                    // settles at home afterward.
                    motionRoot.localPosition = homePosition + Vector3.right * Mathf.Sin(clock * 33f) * .002f * (Prepared ? 1 : 0); break;
                case CatHelperInteractionKind.CardboardBox:
                case CatHelperInteractionKind.WindowBirds:
                    // The target depends on uses rather than Prepared, so the box and curtain stay
                    // open after the action ends until a reset; full travel takes about 0.67 s.
                    lidAmount = Mathf.MoveTowards(lidAmount, uses > 0 ? 1 : 0, Time.deltaTime * 1.5f);
                    motionRoot.localPosition = Vector3.Lerp(homePosition, openPosition, Mathf.SmoothStep(0, 1, lidAmount));
                    motionRoot.localRotation = Quaternion.Slerp(homeRotation, openRotation, Mathf.SmoothStep(0, 1, lidAmount));
                    if (kind == CatHelperInteractionKind.WindowBirds) MoveBirds();
                    break;
                case CatHelperInteractionKind.Feather:
                case CatHelperInteractionKind.CurtainTassel:
                    motionRoot.localRotation = homeRotation * Quaternion.Euler(0, 0, Prepared ? Mathf.Sin(clock * 3.1f) * swingDegrees : 0); break;
                case CatHelperInteractionKind.Television:
                    for (int i = 0; i < animatedVisuals.Length; i++)
                        if (animatedVisuals[i]) animatedVisuals[i].localPosition = visualHomes[i]
                            + MotionAxis * Mathf.Sin(clock * 0.9f + i) * 0.1f
                            + Vector3.up * Mathf.Sin(clock * 1.4f + i) * 0.035f;
                    break;
                case CatHelperInteractionKind.KitchenWater:
                    // The tap opens and closes at 2 per second; without an activated pose it turns
                    // by −20 degrees about z.
                    lidAmount = Mathf.MoveTowards(lidAmount, Prepared ? 1 : 0, Time.deltaTime * 2f);
                    motionRoot.localRotation = Quaternion.Slerp(homeRotation, activatedPose ? openRotation : homeRotation * Quaternion.Euler(0, 0, -20f), Mathf.SmoothStep(0, 1, lidAmount));
                    // Water visuals fall and wrap every 0.18 units, each staggered by 0.045 so
                    // they flow.
                    for (int i = 0; i < animatedVisuals.Length; i++)
                        if (animatedVisuals[i]) animatedVisuals[i].localPosition = visualHomes[i] + Vector3.down * Mathf.Repeat(clock * .65f + i * .045f, .18f);
                    break;
                case CatHelperInteractionKind.SpinningTop:
                {
                    // Progress through the interest time uses a divisor of at least 1 s. Spin
                    // speed falls quadratically from 900 deg/s, for example 225 deg/s at progress
                    // 0.5.
                    float normalized = Mathf.Clamp01(clock / Mathf.Max(1f, interestSeconds));
                    spinAngle += 900f * (1f - normalized) * (1f - normalized) * Time.deltaTime;
                    // After 72% progress the top tips over, adding up to 80 degrees about z while
                    // the wobble fades.
                    float fall = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.72f, 1f, normalized));
                    motionRoot.localRotation = homeRotation * Quaternion.Euler(
                        Mathf.Sin(clock * 8f) * normalized * 18f * (1f - fall),
                        spinAngle,
                        Mathf.Cos(clock * 8f) * normalized * 18f * (1f - fall) + 80f * fall);
                    // Past 70% progress the mover is started once, since later frames see it
                    // active or finished.
                    if (normalized > .7f && mover && !mover.Active && !mover.Finished) mover.StartMoving();
                    break;
                }
                // Yarn and vacuum motion belongs to the mover, so nothing is animated here.
                case CatHelperInteractionKind.Yarn:
                    break;
                case CatHelperInteractionKind.RobotVacuum:
                    break;
            }
        }
        void MoveBirds()
        {
            for (int i = 0; i < animatedVisuals.Length; i++) if (animatedVisuals[i])
                    animatedVisuals[i].localPosition = visualHomes[i] + MotionAxis * Mathf.Sin(clock * .65f + i) * .2f + Vector3.up * Mathf.Sin(clock * 2f + i) * .05f;
        }
        /// <summary>
        /// A near-zero axis falls back to right so normalizing stays defined.
        /// </summary>
        Vector3 MotionAxis => visualMotionAxis.sqrMagnitude > .001f ? visualMotionAxis.normalized : Vector3.right;
        void RefreshAttractionSound()
        {
            if (!attractionSound) return;
            // The loop stops once the action is no longer prepared or its window is used up.
            if (!session || !Prepared || remaining <= 0) { StopAttractionSound(); return; }
            if (!session.IsRunning)
            {
                // The flag records that this code paused the sound, so only that pause is undone
                // when the session resumes.
                if (attractionSound.isPlaying) { attractionSound.Pause(); attractionPaused = true; }
                return;
            }
            if (attractionPaused) { attractionSound.UnPause(); attractionPaused = false; }
            if (!attractionSound.isPlaying)
            {
                attractionSound.loop = true;
                attractionSound.Play();
            }
        }
        void StopAttractionSound()
        {
            if (attractionSound) attractionSound.Stop();
            attractionPaused = false;
        }
        void OnDisable() { StopAttractionSound(); }
        /// <summary>
        /// Restores the idle pose, counters and full budget, and resets the mover; Awake calls it
        /// after the first Capture.
        /// </summary>
        public void ResetLevelObject()
        {
            Capture(); Prepared = engaged = requiredRecoveryAvailable = false; remaining = cooldown = clock = lidAmount = spinAngle = 0;
            // At least one use's worth of budget is granted even if maximumUses is below 1.
            totalRemaining = interestSeconds * Mathf.Max(1, maximumUses);
            uses = attempts = rearms = 0;
            motionRoot.localPosition = homePosition; motionRoot.localRotation = homeRotation;
            for (int i = 0; i < animatedVisuals.Length; i++) if (animatedVisuals[i])
                {
                    animatedVisuals[i].localPosition = visualHomes[i];
                    animatedVisuals[i].localRotation = visualRotations[i];
                }
            foreach (var value in signalVisuals) if (value) value.SetActive(false);
            if (sound) sound.Stop();
            StopAttractionSound();
            if (mover) mover.ResetLevelObject();
        }
    }
}
