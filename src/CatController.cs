/*
 * Runs a cat NPC as a state machine. Its states cover watching and attacking a garland, chasing
 * toy distractions, playing scripted stage actions, and timed pursuits of the player that end in a
 * hide-and-search phase. Each running frame, Update ticks perception, starts or times out a
 * pursuit and checks for capture. It then gives the frame to the first of these that applies: a
 * freeze on first sight, a busy garland attack, a busy stage action, pursuit, or the State switch.
 * Most transitions go through Enter, which resets stateTime and stops the agent. A distraction
 * that arrives while an action refuses interruption is kept in pendingDistraction and replayed
 * once that action ends.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using SeldeTor.Presentation;

namespace SeldeTor
{
    /// <summary>
    /// Inspector-editable step pairing a state with a duration of at least 0.1 and an optional
    /// destination, which the constructor leaves null.
    /// </summary>
    [Serializable]
    public struct CatRoutineStep
    {
        public CatState state;
        [Min(0.1f)] public float duration;
        public Transform destination;
        public CatRoutineStep(CatState state, float duration, Transform destination = null)
        { this.state = state; this.duration = duration; this.destination = destination; }
    }

    [RequireComponent(typeof(CatMovement), typeof(CatPerception))]
    public sealed class CatController : MonoBehaviour
    {
        [SerializeField] private GameSession session;
        [SerializeField] private PlayerController player;
        [SerializeField] private GarlandController garland;
        [SerializeField] private Transform attackPoint;
        /// <summary>
        /// Distances are in world units. captureDistance also sets the radius of the ring of
        /// approach points tested in HasCaptureApproach.
        /// </summary>
        [SerializeField] private float captureDistance = 0.18f;
        [SerializeField] private float toyPlayDistance = 0.24f;
        [SerializeField] private float attackArrivalDistance = 0.13f;
        [SerializeField] private float observeTime = 2.6f;
        [SerializeField] private float prepareTime = 2.4f;
        /// <summary>
        /// Seconds for one full search turn at the remembered spot, and seconds of unbroken
        /// confirmed cover the player needs before a finished search counts as an escape.
        /// </summary>
        [SerializeField, Min(0.1f)] private float rememberedSearchDuration = 3f;
        [SerializeField, Min(0.1f)] private float hiddenEscapeDuration = 2f;
        [SerializeField] private Transform visual;
        [SerializeField] private CatDistraction[] distractions;
        [SerializeField] private CatStageActions stageActions;
        [SerializeField] private CatGarlandAttack garlandAttack;
        private CatMovement movement;
        private CatPerception perception;
        private Vector3 spawn;
        private Quaternion spawnRotation;
        private float stateTime;
        private float normalStoppingDistance;
        private bool pursuing;
        private bool searchAtMemory;
        private bool memoryPathFound;
        private bool coverAllowsEscape;
        private float hiddenElapsed;
        private float searchElapsed;
        private float searchYaw;
        private float blockedElapsed;
        private float nextMemoryPath;
        private float nextCoverCheck;
        /// <summary>
        /// Seconds left during which TickPursuit acts as if the player is sensed, set by
        /// BeginTutorialPursuit.
        /// </summary>
        private float tutorialRevealGrace;
        /// <summary>
        /// Set after a timed-out pursuit. It blocks new pursuits until encounterCooldown reaches
        /// zero and the player has stayed physically hidden for lostBodyLineTime of at least 0.35
        /// s.
        /// </summary>
        private bool awaitingFreshEncounter;
        private float encounterCooldown;
        private float lostBodyLineTime;
        private Vector3 pursuitTarget;
        private Vector3 memoryGoal;
        private Vector3 pathedMemory;
        private NavMeshPath memoryPath;
        /// <summary>
        /// Fixed 32-slot buffer for capsule overlaps. A full buffer is read as the body not
        /// fitting.
        /// </summary>
        private readonly Collider[] coverHits = new Collider[32];
        private NavMeshPath capturePath;
        private CatDistraction distraction;
        private CatDistraction pendingDistraction;
        private CatAnimationBridge animationBridge;

        public event Action Changed;
        public event Action PlayerEscaped;
        public event Action PursuitTimedOut;
        public CatState State { get; private set; }
        public CatPerception Perception => perception;
        public CatMovement Movement => movement;
        public float StateTime => stateTime;
        /// <summary>
        /// Returns the inspector prepareTime while the garland has more than 1 health, and 0.9 s at
        /// 1 health or with no garland assigned.
        /// </summary>
        public float PreparationDuration => garland && garland.Health > 1 ? prepareTime : 0.9f;
        public CatDistraction CurrentDistraction => distraction;
        public CatGarlandAttack GarlandAttack => garlandAttack;
        public ICatStageAction CurrentScriptedAction => stageActions ? stageActions.ActiveAction : null;
        public bool IsPursuing => pursuing;
        public int PursuitCount { get; private set; }
        public float TimeRemaining { get; private set; }
        public bool GarlandOnly { get; private set; }
        public bool IgnoresDistractions => GarlandOnly;
        private bool CanStartPursuit => PlayerHuntAllowed && !GarlandOnly && !awaitingFreshEncounter;
        /// <summary>
        /// Falls back to GetComponent so the property works before Awake has cached perception.
        /// </summary>
        public bool PlayerHuntAllowed => (perception ? perception : GetComponent<CatPerception>()).PlayerDetectionEnabled;

        /// <summary>
        /// Turning hunting off clears the tutorial grace. If a pursuit is running, it ends with no
        /// escape or timeout event and no fresh-encounter cooldown. The fifth or later pursuit
        /// still sets GarlandOnly. Setting the current value again changes nothing.
        /// </summary>
        public void SetPlayerHuntAllowed(bool value)
        {
            if (!value) tutorialRevealGrace = 0f;
            CatPerception senses = perception ? perception : GetComponent<CatPerception>();
            if (senses.PlayerDetectionEnabled == value) return;
            senses.SetPlayerDetectionEnabled(value);
            if (!value && pursuing)
            {
                pursuing = false;
                TimeRemaining = 0f;
                distraction = pendingDistraction = null;
                if (PursuitCount >= 5) GarlandOnly = true;
                if (movement) ReturnToGarland();
            }
        }

        /// <summary>
        /// Starts a pursuit aimed at the player's actual position rather than the perceived one.
        /// The 1.5 s grace then keeps the cat chasing even if its senses lose the player.
        /// </summary>
        public void BeginTutorialPursuit()
        {
            if (!session || !session.IsRunning || !CanStartPursuit || pursuing) return;
            BeginPursuit();
            pursuitTarget = player.transform.position;
            tutorialRevealGrace = 1.5f;
        }
        public bool IsSearching => pursuing && State == CatState.Suspicious;
        public bool IsPursuingPlayer => IsPursuing;
        public bool IsSearchingPlayer => IsSearching;
        public Vector3 PursuitTarget => pursuitTarget;
        public float HiddenElapsed => hiddenElapsed;
        public float SearchElapsed => searchElapsed;
        /// <summary>
        /// True only while cover was last judged to allow escape and has lasted at least
        /// hiddenEscapeDuration, 2 s by default.
        /// </summary>
        public bool SafeCoverConfirmed => coverAllowsEscape && hiddenElapsed >= hiddenEscapeDuration;

        /// <summary>
        /// Records the spawn pose and the agent's stopping distance so ResetCat and Enter can
        /// restore them. It adds a CatSolidBody when none is present.
        /// </summary>
        private void Awake()
        {
            movement = GetComponent<CatMovement>();
            perception = GetComponent<CatPerception>();
            animationBridge = GetComponent<CatAnimationBridge>();
            if (!garlandAttack) garlandAttack = GetComponent<CatGarlandAttack>();
            spawn = transform.position; spawnRotation = transform.rotation;
            normalStoppingDistance = GetComponent<NavMeshAgent>().stoppingDistance;
            memoryPath = new NavMeshPath();
            capturePath = new NavMeshPath();
            CatSolidBody solidBody = GetComponent<CatSolidBody>();
            if (!solidBody) solidBody = gameObject.AddComponent<CatSolidBody>();
            solidBody.Initialize(session, player);
        }

        private void OnEnable()
        {
            // Subscribes to every assigned toy; OnDisable removes the same handlers, and null
            // entries are skipped in both.
            if (distractions != null) foreach (CatDistraction toy in distractions) if (toy) toy.Activated += OnDistraction;
        }

        private void OnDisable()
        {
            if (distractions != null) foreach (CatDistraction toy in distractions) if (toy) toy.Activated -= OnDistraction;
        }

        private void Update()
        {
            // Pauses the agent whenever the session is not running, touching it only while it is
            // enabled.
            if (movement.Agent.enabled) movement.SetPaused(!session.IsRunning);
            if (!session.IsRunning) return;
            perception.Tick(State == CatState.Distracted);
            // Example: after a timeout the 1 s cooldown must run out and the player must then stay
            // physically hidden for 0.35 s in a row. Any frame in view resets the hidden timer
            // before perception is wiped.
            if (awaitingFreshEncounter)
            {
                encounterCooldown = Mathf.Max(0f, encounterCooldown - Time.deltaTime);
                lostBodyLineTime = perception.PhysicallyHidden ? lostBodyLineTime + Time.deltaTime : 0f;
                if (encounterCooldown <= 0f && lostBodyLineTime >= 0.35f)
                {
                    awaitingFreshEncounter = false;
                    lostBodyLineTime = 0f;
                    perception.ResetPerception();
                }
            }
            if (!pursuing && CanStartPursuit && perception.HasConfirmedDetection) BeginPursuit();
            if (pursuing)
            {
                // Example: the first pursuit gets 15 s. When TimeRemaining reaches zero it ends as
                // a timeout, which fires PursuitTimedOut.
                TimeRemaining = Mathf.Max(0f, TimeRemaining - Time.deltaTime);
                if (TimeRemaining <= 0f) EndPursuit(true);
            }
            if (pursuing && (perception.Visible || perception.Heard || perception.CloseDetected))
                pursuitTarget = perception.LastKnown;
            // Capture is held off while the garland attack or a stage action has the cat airborne.
            bool busyForCapture = (garlandAttack && garlandAttack.IsAirborne) ||
                (stageActions && stageActions.IsAirborne);
            // With hunting disabled, the cat halts within 0.32 units of the player horizontally
            // and 0.5 vertically instead of walking into them.
            bool stopNearPlayer = !PlayerHuntAllowed && !GarlandOnly &&
                new Vector2(transform.position.x - player.transform.position.x,
                    transform.position.z - player.transform.position.z).magnitude < 0.32f &&
                Mathf.Abs(transform.position.y - player.transform.position.y) < 0.5f;
            // Capture needs an active hunt, the player within captureDistance and a clear line to
            // them. It ends this frame's processing.
            if (PlayerHuntAllowed && pursuing && !GarlandOnly && !busyForCapture &&
                Vector3.Distance(transform.position, player.transform.position) < captureDistance &&
                perception.ClearLineToPlayer) { session.CatchPlayer(); return; }
            stateTime += Time.deltaTime;
            // Reached only before detection is confirmed, because confirmation would already have
            // started a pursuit above. The cat freezes and stares at the last known position every
            // frame until then.
            if (!pursuing && CanStartPursuit && perception.Visible && !busyForCapture)
            { movement.Stop(); movement.Face(perception.LastKnown); Changed?.Invoke(); return; }
            // A busy garland attack takes priority. In a pursuit, chasing resumes only once the
            // attack has finished. Otherwise the cat returns to observing and replays a deferred
            // toy that is still active.
            if (garlandAttack && garlandAttack.IsBusy)
            {
                garlandAttack.Tick();
                if (pursuing)
                {
                    if (!garlandAttack.IsBusy) TickPursuit();
                    Changed?.Invoke();
                    return;
                }
                if (!garlandAttack.IsBusy)
                {
                    CatDistraction deferred = pendingDistraction;
                    pendingDistraction = null;
                    ReturnToGarland();
                    if (deferred && deferred.IsActive) OnDistraction(deferred);
                }
                Changed?.Invoke();
                return;
            }
            // Stage actions pause outside pursuit. During pursuit only those that require a
            // physical landing keep ticking, so the cat lands before chasing.
            if (stageActions && stageActions.IsBusy && (!pursuing || stageActions.RequiresPhysicalLanding))
            {
                stageActions.Tick();
                if (!stageActions.IsBusy)
                {
                    if (pursuing) TickPursuit();
                    else if (pendingDistraction)
                    {
                        CatDistraction deferred = pendingDistraction;
                        pendingDistraction = null;
                        if (deferred.IsActive) OnDistraction(deferred);
                    }
                }
                Changed?.Invoke();
                return;
            }
            if (pursuing) { TickPursuit(); Changed?.Invoke(); return; }
            switch (State)
            {
                case CatState.Distracted:
                    if (!distraction || !distraction.IsActive) ReturnToGarland();
                    else if (stopNearPlayer) movement.Stop();
                    else
                    {
                        // The cat stops and faces the toy once within toyPlayDistance, 0.24 by
                        // default, of its target.
                        movement.GoTo(distraction.CatTarget, distraction.Kind == DistractionKind.Laser);
                        if (Vector3.Distance(transform.position, distraction.CatTarget) < toyPlayDistance)
                        { movement.Stop(); movement.Face(distraction.CatTarget); }
                    }
                    break;
                case CatState.ApproachGarland:
                    if (stopNearPlayer) movement.Stop();
                    else
                    {
                        // At 1 garland health the stopping distance shrinks to 0.012 and arrival
                        // needs 0.02 horizontally. Otherwise the cached stopping distance and
                        // attackArrivalDistance (0.13) apply.
                        Vector3 target = garlandAttack ? garlandAttack.ApproachPosition : attackPoint.position; bool atLastHealth = garland.Health == 1;
                        movement.Agent.stoppingDistance = atLastHealth ? 0.012f : normalStoppingDistance;
                        movement.GoTo(target);
                        if (Vector3.ProjectOnPlane(transform.position - target, Vector3.up).magnitude <
                            (atLastHealth ? 0.02f : attackArrivalDistance)) Enter(CatState.PrepareAttack);
                    }
                    break;
                case CatState.PrepareAttack:
                    movement.Stop(); movement.Face(garlandAttack ? garlandAttack.ContactTarget : garland.transform.position);
                    // If BeginAttack returns false, the cat stays in PrepareAttack and retries
                    // every later frame.
                    if (stateTime >= PreparationDuration && garlandAttack && garlandAttack.BeginAttack()) Enter(CatState.AttackGarland);
                    break;
                default:
                    // Handles every state not listed above, including ObserveGarland. After
                    // observeTime (2.6 s by default), and once no break animation is playing, the
                    // cat approaches the garland.
                    movement.Stop(); movement.Face(garlandAttack ? garlandAttack.ContactTarget : garland.transform.position);
                    if (stateTime >= observeTime && (!garland.BreakSequence || !garland.BreakSequence.IsAnimating)) Enter(CatState.ApproachGarland); break;
            }
            Changed?.Invoke();
        }


        /// <summary>
        /// Ignored while not running, while pursuing, in garland-only mode, or for a missing or
        /// inactive toy. A busy stage action is asked first, then a busy garland attack. If either
        /// refuses, only this latest toy is kept as pending.
        /// </summary>
        private void OnDistraction(CatDistraction toy)
        {
            if (!session.IsRunning || pursuing || IgnoresDistractions || !toy || !toy.IsActive) return;
            if (stageActions && stageActions.IsBusy && !stageActions.InterruptForDistraction(toy))
            {
                pendingDistraction = toy;
                return;
            }
            if (garlandAttack && garlandAttack.IsBusy && !garlandAttack.Interrupt())
            {
                pendingDistraction = toy;
                return;
            }
            distraction = toy;
            pendingDistraction = null;
            Enter(CatState.Distracted);
        }

        public void BeginScript()
        { if (pursuing || IgnoresDistractions) return; distraction = null; Enter(stageActions && stageActions.IsCarChase ? CatState.Distracted : CatState.Scripted); }
        public void EndScript() { if (!pursuing) ReturnToGarland(); }

        /// <summary>
        /// Ignored during pursuit, distraction, an attack or a busy stage action.
        /// </summary>
        public void FocusGarland()
        {
            if (pursuing || State == CatState.Distracted || State == CatState.AttackGarland ||
                (stageActions && stageActions.IsBusy)) return;
            ReturnToGarland();
        }

        /// <summary>
        /// Does nothing during pursuit, so callers cannot cut a chase short through it.
        /// </summary>
        private void ReturnToGarland()
        { if (pursuing) return; distraction = null; Enter(CatState.ObserveGarland); }

        /// <summary>
        /// Pursuit lengths shrink with each pursuit: 15 s for the first, 10 s for the second and 5
        /// s from the third on. Stage actions are cancelled and the garland attack is preempted.
        /// </summary>
        private void BeginPursuit()
        {
            if (pursuing || !CanStartPursuit) return;
            PursuitCount++;
            TimeRemaining = PursuitCount == 1 ? 15f : (PursuitCount == 2 ? 10f : 5f);
            pursuing = true;
            distraction = pendingDistraction = null;
            hiddenElapsed = searchElapsed = blockedElapsed = 0f;
            nextMemoryPath = nextCoverCheck = 0f;
            searchAtMemory = memoryPathFound = coverAllowsEscape = false;
            pursuitTarget = perception.LastKnown;
            if (stageActions) stageActions.CancelForPursuit();
            if (garlandAttack) garlandAttack.PreemptForPursuit();
            Enter(CatState.ChasePlayer);
        }

        /// <summary>
        /// From the fifth pursuit on, GarlandOnly stops further pursuits and distractions. A
        /// timeout before that only starts the fresh-encounter cooldown. The event fires after the
        /// cat is back to observing.
        /// </summary>
        private void EndPursuit(bool timedOut)
        {
            pursuing = false;
            TimeRemaining = 0f;
            tutorialRevealGrace = 0f;
            distraction = pendingDistraction = null;
            if (PursuitCount >= 5) GarlandOnly = true;
            else if (timedOut)
            {
                awaitingFreshEncounter = true;
                encounterCooldown = 1f;
                lostBodyLineTime = 0f;
            }
            ReturnToGarland();
            if (timedOut) PursuitTimedOut?.Invoke(); else PlayerEscaped?.Invoke();
        }

        /// <summary>
        /// Skipped while the agent is disabled or off the NavMesh. Sensing the player or tutorial
        /// grace resets all search and hide progress. Losing both switches the cat to Suspicious
        /// and restarts the search state.
        /// </summary>
        private void TickPursuit()
        {
            if (!movement.Agent.enabled || !movement.Agent.isOnNavMesh) return;
            bool sensesPlayer = perception.Visible || perception.Heard ||
                perception.CloseDetected;
            bool revealGrace = tutorialRevealGrace > 0f;
            tutorialRevealGrace = Mathf.Max(0f,
                tutorialRevealGrace - Time.deltaTime);
            if (sensesPlayer) pursuitTarget = perception.LastKnown;
            if (sensesPlayer || revealGrace)
            {
                hiddenElapsed = searchElapsed = blockedElapsed = 0f;
                searchAtMemory = coverAllowsEscape = false;
                if (State != CatState.ChasePlayer) Enter(CatState.ChasePlayer);
            }
            else if (State != CatState.Suspicious)
            {
                Enter(CatState.Suspicious);
                searchAtMemory = false; searchElapsed = 0f; nextMemoryPath = 0f;
            }
            bool arrived = MoveToMemory();
            // Every frame MoveToMemory reports false adds to blockedElapsed. Half a second of that
            // counts as blocked below.
            blockedElapsed = arrived ? 0f : blockedElapsed + Time.deltaTime;
            if (sensesPlayer || revealGrace)
            {
                // Within about 0.14 units of the goal (squared 0.02), the cat turns to face the
                // target.
                if (Vector3.ProjectOnPlane(transform.position - memoryGoal,
                    Vector3.up).sqrMagnitude < 0.02f) movement.Face(pursuitTarget);
                return;
            }
            bool outsideSenseRange = Vector3.Distance(transform.position,
                player.transform.position) > perception.CloseNoticeRadius;
            // Cover requires the player to be physically hidden, quiet, unheard, not
            // close-detected and beyond the close-notice radius.
            bool cover = perception.PhysicallyHidden && !player.IsNoisy && !perception.Heard &&
                !perception.CloseDetected && outsideSenseRange;
            if (Time.time >= nextCoverCheck)
            {
                // The costly checks run at most every 0.2 s. Escape is allowed when the cat's body
                // would not fit at the player's feet or no capture approach exists.
                nextCoverCheck = Time.time + 0.2f;
                coverAllowsEscape = cover && (!CatBodyFits(player.transform.position) ||
                    !HasCaptureApproach());
            }
            // Any frame where cover lapses sets hidden time back to zero.
            hiddenElapsed = cover && coverAllowsEscape ? hiddenElapsed + Time.deltaTime : 0f;
            // Arrival means within 0.12 units horizontally of a found goal; 0.5 s blocked counts
            // the same.
            bool arrivedOrBlocked = (memoryPathFound &&
                Vector3.ProjectOnPlane(transform.position - memoryGoal, Vector3.up).magnitude < 0.12f) ||
                blockedElapsed >= 0.5f;
            if (!arrivedOrBlocked) { searchElapsed = 0f; searchAtMemory = false; return; }
            movement.Stop();
            if (!searchAtMemory) { searchAtMemory = true; searchYaw = transform.eulerAngles.y; searchElapsed = 0f; }
            searchElapsed += Time.deltaTime;
            // Spins one full turn over the search duration. Example: with 3 s, after 1.5 s the cat
            // has turned 180 degrees from searchYaw.
            transform.rotation = Quaternion.Euler(0f, searchYaw +
                360f * Mathf.Clamp01(searchElapsed / rememberedSearchDuration), 0f);
            if (searchElapsed < rememberedSearchDuration) return;
            // After a full turn the pursuit ends as an escape if cover is confirmed. Otherwise
            // another turn starts from the current heading.
            if (SafeCoverConfirmed) { EndPursuit(false); return; }
            searchElapsed = 0f;
            searchYaw = transform.eulerAngles.y;
        }

        /// <summary>
        /// Repaths every 0.15 s, or as soon as the target moves more than 0.05 units (squared
        /// 0.0025). The target is snapped to the NavMesh within 1 unit. Partial paths are accepted,
        /// so the goal is the last reachable corner. Without a path the cat stops, faces the target
        /// and reports false.
        /// </summary>
        private bool MoveToMemory()
        {
            NavMeshAgent agent = movement.Agent;
            if (Time.time >= nextMemoryPath ||
                (pursuitTarget - pathedMemory).sqrMagnitude > 0.0025f)
            {
                nextMemoryPath = Time.time + 0.15f;
                pathedMemory = pursuitTarget;
                memoryPathFound = false;
                var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
                if (NavMesh.SamplePosition(pursuitTarget, out NavMeshHit hit, 1f, filter) &&
                    NavMesh.CalculatePath(agent.nextPosition, hit.position, filter, memoryPath) &&
                    memoryPath.status != NavMeshPathStatus.PathInvalid)
                {
                    Vector3[] corners = memoryPath.corners;
                    if (corners.Length > 0) { memoryGoal = corners[corners.Length - 1]; memoryPathFound = true; }
                }
            }
            if (memoryPathFound) return movement.GoTo(memoryGoal, true);
            movement.Stop(); movement.Face(pursuitTarget); return false;
        }

        /// <summary>
        /// Fits an agent-sized capsule at the feet, with its bottom sphere raised 0.004 off the
        /// ground. Any occlusion-layer collider not belonging to the cat or the player makes it
        /// fail.
        /// </summary>
        private bool CatBodyFits(Vector3 feet)
        {
            NavMeshAgent agent = movement.Agent;
            float radius = agent.radius;
            float height = Mathf.Max(agent.height, radius * 2f);
            int count = Physics.OverlapCapsuleNonAlloc(feet + Vector3.up * (radius + 0.004f),
                feet + Vector3.up * (height - radius), radius, coverHits,
                perception.OcclusionMask, QueryTriggerInteraction.Ignore);
            if (count >= coverHits.Length) return false;
            for (int i = 0; i < count; i++)
                if (coverHits[i] && !coverHits[i].transform.IsChildOf(transform) &&
                    !coverHits[i].transform.IsChildOf(player.transform)) return false;
            return true;
        }

        /// <summary>
        /// Tests the player's own spot plus 8 points 45 degrees apart at 0.85 of captureDistance,
        /// for example 0.153 at the default 0.18. Each point must snap to the NavMesh within 0.045,
        /// stay within captureDistance, fit the body, see the player from eye height and have a
        /// complete path. It returns true at the first point that passes.
        /// </summary>
        private bool HasCaptureApproach()
        {
            NavMeshAgent agent = movement.Agent;
            var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
            for (int i = 0; i < 9; i++)
            {
                float angle = (i - 1) * Mathf.PI * 0.25f;
                Vector3 offset = i == 0 ? Vector3.zero :
                    new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (captureDistance * 0.85f);
                if (!NavMesh.SamplePosition(player.transform.position + offset, out NavMeshHit hit,
                        0.045f, filter) ||
                    Vector3.Distance(hit.position, player.transform.position) > captureDistance ||
                    !CatBodyFits(hit.position) ||
                    !perception.HasClearBodyLineFrom(hit.position + perception.EyeOffset))
                    continue;
                if (NavMesh.CalculatePath(agent.nextPosition, hit.position, filter, capturePath) &&
                    capturePath.status == NavMeshPathStatus.PathComplete) return true;
            }
            return false;
        }

        private void Enter(CatState state)
        {
            State = state; stateTime = 0f;
            // ApproachGarland keeps the stopping distance it sets itself; every other state
            // restores the cached value.
            if (movement.Agent.enabled) { if (state != CatState.ApproachGarland) movement.Agent.stoppingDistance = normalStoppingDistance; movement.Stop(); }
            Changed?.Invoke();
        }

        /// <summary>
        /// Clears every pursuit counter and timer. A disabled agent is moved to spawn before being
        /// re-enabled, then warped. Perception is wiped and the cat goes back to observing the
        /// garland.
        /// </summary>
        public void ResetCat()
        {
            PursuitCount = 0;
            TimeRemaining = 0f;
            GarlandOnly = awaitingFreshEncounter = false;
            encounterCooldown = lostBodyLineTime = 0f;
            tutorialRevealGrace = 0f;
            pursuing = searchAtMemory = memoryPathFound = coverAllowsEscape = false;
            hiddenElapsed = searchElapsed = blockedElapsed = 0f;
            nextMemoryPath = nextCoverCheck = 0f;
            pursuitTarget = memoryGoal = pathedMemory = spawn;
            if (garlandAttack) garlandAttack.ResetAttack();
            if (!movement.Agent.enabled) { transform.position = spawn; movement.Agent.enabled = true; }
            distraction = pendingDistraction = null;
            movement.Warp(spawn);
            transform.rotation = spawnRotation; perception.ResetPerception(); ReturnToGarland();
            if (animationBridge) animationBridge.ResetPresentation();
        }
    }
}
