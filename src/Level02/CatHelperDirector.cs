/*
 * Runs one cat-to-prop interaction at a time for stage 02 as a phase machine. Update ranks queued
 * interactions into a candidate and asks the session director for permission. Begin then takes the
 * cat, and Tick advances Approach, Look, Prepare, an optional Jump and Land, Play, and the
 * Stand/Recover exit, until Finish returns to idle and re-queues the prop if it still wants
 * attention. Jumps and recovery climbs follow arcs that PlanArc samples and collision-checks and
 * MoveArc replays, while bodyLease marks a body off navigation and keeps Finish from ending the
 * action. ResolvePawContact receives the rendered paw position and turns strikes inside a timing
 * window into mechanism contacts, and the animation properties expose pose, playback rate and IK
 * targets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace SeldeTor.Level02
{
    /// <summary>Idle authority for Stage 02 interactions.</summary>
    public sealed class CatHelperDirector : MonoBehaviour, ICatStageAction, ILevelReset
    {
        /// <summary>
        /// Receives each diagnostic line as kind:message, with "none" when no interaction is
        /// current; every SetPhase also sends the phase name.
        /// </summary>
        public event Action<string> Trace;
        public GameSession session;
        public CatHelperInteraction[] interactions = Array.Empty<CatHelperInteraction>();
        /// <summary>
        /// lookSeconds is the time spent in Look before Prepare; pawCycleSeconds is one Play swat
        /// cycle, floored at .5 where used; retryDelay is the idle gap after Finish before Update
        /// selects again.
        /// </summary>
        public float lookSeconds = .8f, pawCycleSeconds = 1.4f, retryDelay = 2f;
        /// <summary>
        /// Interactions asking for attention; Request adds without duplicates and Update prunes and
        /// ranks it.
        /// </summary>
        private readonly List<CatHelperInteraction> queue = new List<CatHelperInteraction>();
        /// <summary>
        /// candidate is picked by Update and approved by the director but not yet started; current
        /// is the running interaction, set only by Begin and cleared by Finish or the level reset.
        /// </summary>
        private CatHelperInteraction candidate, current;
        public bool Active { get; private set; }
        public CatHelperPhase Phase { get; private set; }
        public CatHelperInteraction Current => current;
        public int PendingCount => queue.Count;
        /// <summary>
        /// Set when the recovery timeout fires; the next Tick clears it and restarts the recovery
        /// timer, so a resumed session gets a fresh window.
        /// </summary>
        public bool RecoveryFaulted { get; private set; }
        private CatController cat;
        /// <summary>
        /// clock counts seconds in the current phase and is zeroed by SetPhase and each recovery
        /// replan; recoveryAge counts time in Stand and Recover for the fault timeout; nextRequest
        /// is the Time.time before which Update selects nothing; originalStop holds the agent
        /// stopping distance to restore.
        /// </summary>
        private float clock, actionAge, flightDuration, nextRequest, originalStop, recoveryAge;
        /// <summary>
        /// Control points of the last planned arc; arcTo is also the point where navigation must
        /// re-attach after a jump or recovery arc.
        /// </summary>
        private Vector3 arcFrom, arcMid, arcTo, airborneContactTarget;
        /// <summary>
        /// Points 0..40 of the arc that PlanArc verified segment by segment; arcCursor is the
        /// fractional index MoveArc has already reached.
        /// </summary>
        private Vector3[] checkedArc;
        private float arcCursor;
        /// <summary>
        /// cancelled marks an interrupted action still winding down; bodyLease is set while the
        /// body is driven by scripted moves and cleared only after navigation resumes;
        /// recoveringArc means Recover is replaying a climb arc; stopAfterStroke ends Play after
        /// the current swat; restoreStop guards the single stopping-distance restore;
        /// airborneContacted pins the tassel paw target after a mid-jump hit.
        /// </summary>
        private bool cancelled, bodyLease, recoveringArc, stopAfterStroke, restoreStop, recoveryLogged, airborneContacted;
        /// <summary>
        /// Paw cycle index that already produced a contact; -1 means none yet, and SetPhase resets
        /// it.
        /// </summary>
        private int previousContactCycle = -1;

        /// <summary>
        /// True only while a jump or recovery arc is being replayed with the navigation agent
        /// switched off.
        /// </summary>
        public bool IsAirborne => Active && cat && !cat.Movement.Agent.enabled
            && (Phase == CatHelperPhase.Jump || (Phase == CatHelperPhase.Recover && recoveringArc));

        /// <summary>
        /// True when the cat's height differs from the authored exit by more than .08, for example
        /// while standing on a raised prop, so it must leave by arc rather than walk.
        /// </summary>
        public bool NeedsElevatedExit => Active && current && cat && current.action.exit &&
            Mathf.Abs(cat.transform.position.y - current.action.exit.position.y) > 0.08f;
        public bool RequiresPhysicalLanding => Active && (bodyLease || IsAirborne || NeedsElevatedExit);

        /// <summary>Checked animation contract.</summary>
        public string AnimationKey
        {
            // Checks run in priority order: airborne wins over every phase, so a recovery arc also
            // plays Cat_Jump, and the sit, run and paw checks apply only after no earlier phase
            // matched, which leaves Play.
            get
            {
                if (!Active || !current) return "Cat_Observe";
                if (IsAirborne) return "Cat_Jump";
                if (Phase == CatHelperPhase.Land) return "Cat_Land";
                if (Phase == CatHelperPhase.Stand) return "Cat_Stand";
                // Props without a jump keep the observe pose while preparing.
                if (Phase == CatHelperPhase.Prepare) return current.action.jump ? "Cat_PrepareJump" : "Cat_Observe";
                if (Phase == CatHelperPhase.Approach || Phase == CatHelperPhase.Recover)
                    return current.kind == CatHelperInteractionKind.RobotVacuum ? "Cat_Run" : "Locomotion";
                if (Phase == CatHelperPhase.Look) return "Cat_Sniff";
                // Sitting props play Cat_Sit for the first .65 s of Play and then hold the idle.
                if (current.kind == CatHelperInteractionKind.CardboardBox || current.kind == CatHelperInteractionKind.WindowBirds)
                    return clock >= .65f ? "Cat_SittingIdle" : "Cat_Sit";
                // During vacuum play the run pose shows only while the paw is retracted and the
                // agent moves faster than .035.
                if (current.kind == CatHelperInteractionKind.RobotVacuum && PawWeight <= .02f && cat.Movement.Agent.enabled
                    && cat.Movement.Agent.velocity.magnitude > .035f) return "Cat_Run";
                return PawWeight > .02f ? "Cat_PawAttack" : "Cat_Play";
            }
        }

        /// <summary>Ratio-preserving state retiming: jump is fitted to the recorded flight duration.</summary>
        public float AnimationRate
        {
            get
            {
                // Jump playback stretches .85 of clip over the flight, e.g. flightDuration .9
                // gives rate .944; every rate is clamped to .2..3.
                if (IsAirborne) return Mathf.Clamp(.85f / Mathf.Max(.2f, flightDuration), .2f, 3f);
                // Prepare fits .9 of clip into prepareSeconds, so the default 2.4 s gives .375.
                if (AnimationKey == "Cat_PrepareJump")
                    return Mathf.Clamp(.9f / Mathf.Max(.2f, current.action.prepareSeconds), .2f, 3f);
                // Run speed scales with agent speed and reaches rate 1 when the speed equals the
                // divisor.
                if (AnimationKey == "Cat_Run") return Mathf.Clamp(cat.Movement.Agent.velocity.magnitude / .5769231f, .2f, 3f);
                return 1f;
            }
        }

        /// <summary>
        /// Falls back to a point one unit ahead of the cat, then to this object, when no
        /// interaction or cat is set.
        /// </summary>
        public Vector3 LookTarget => current ? current.LookPosition : cat ? cat.transform.position + cat.transform.forward : transform.position;
        /// <summary>
        /// The authored facing transform, when present, turns the body independently of where the
        /// head looks.
        /// </summary>
        public Vector3 BodyFacingTarget => current && current.action.facing ? current.action.facing.position : LookTarget;
        /// <summary>
        /// After a mid-jump tassel hit the paw stays on the recorded contact point; otherwise it
        /// reaches for the authored paw while the mechanism is uncommitted and, for the vacuum,
        /// only within .35 of it, and otherwise follows the look target.
        /// </summary>
        public Vector3 PawTarget => current && current.kind == CatHelperInteractionKind.CurtainTassel &&
            Phase == CatHelperPhase.Jump && airborneContacted ? airborneContactTarget :
            current && current.action.paw && !(current.mechanism && current.mechanism.Committed)
            && !(current.kind == CatHelperInteractionKind.RobotVacuum && Vector3.Distance(cat.transform.position, current.action.paw.position) >= .35f)
            ? current.action.paw.position : LookTarget;
        /// <summary>
        /// Arc at t=.5 equals the mid control point itself.
        /// </summary>
        public Vector3 ArcApex => Arc(arcFrom, arcMid, arcTo, .5f);

        /// <summary>Strength of live paw animation. This is deliberately unavailable to missed decorative props.</summary>
        public float PawWeight
        {
            // Returns 0 when idle, cancelled, while the cat ignores distractions, or for the
            // sitting props, so those can never reach the .95 that ResolvePawContact demands.
            get
            {
                if (!Active || cancelled || !current || (cat && cat.IgnoresDistractions) || !UsesPaw(current.kind)) return 0f;
                // The tassel swat rises over 26–42% of the flight, holds 1 until 66% and falls
                // away by 84%, so its full-weight plateau lines up with the .42–.66 contact
                // window.
                if (current.kind == CatHelperInteractionKind.CurtainTassel && Phase == CatHelperPhase.Jump)
                {
                    // Recorded arc progress, not playback time: any bounded time scale keeps the swat timing invariant.
                    float arcProgress = Mathf.Clamp01(clock / Mathf.Max(.1f, flightDuration));
                    // The extended paw must be visually present while the actual contact coordinate crosses the thread.
                    float growth = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.26f, .42f, arcProgress));
                    float recovery = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.66f, .84f, arcProgress));
                    return growth * recovery;
                }
                // Apart from the tassel jump, swats happen only in Play.
                if (Phase != CatHelperPhase.Play) return 0f;
                // A vacuum more than .35 from the paw target gets no swat.
                if (current.kind == CatHelperInteractionKind.RobotVacuum && Vector3.Distance(cat.transform.position, PawTarget) > .35f) return 0f;
                // t is the position within the current swat, e.g. pawCycleSeconds 1.4 and clock
                // 2.1 give t .5 in the second cycle.
                float t = Mathf.Repeat(clock / Mathf.Max(.5f, pawCycleSeconds), 1f);
                // Weight grows over .20–.40, stays 1 until .68 and releases by .88, leaving the
                // paw retracted from .88 through .20 of the next cycle.
                float grow = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.20f, .40f, t));
                float release = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.68f, .88f, t));
                return grow * release;
            }
        }

        /// <summary>
        /// Selection runs only while the session runs, nothing is active, the retry delay has
        /// passed and the cat is neither pursuing nor ignoring distractions.
        /// </summary>
        private void Update()
        {
            if (!session || !session.IsRunning || Active || Time.time < nextRequest || session.Cat.IsPursuing || session.Cat.IgnoresDistractions) return;
            // Destroyed entries and those no longer wanting attention are dropped before ranking.
            queue.RemoveAll(item => !item || !item.WantsAttention);
            // Among ready, attractable items, main interactions sort first because true sorts
            // before false in descending order, then the one whose approach point is nearest the
            // cat; an empty set gives null.
            candidate = queue.Where(item => item.CooldownRemaining <= 0f && item.CanAttract(session.Cat)).OrderByDescending(item => item.IsMain)
                .ThenBy(item => Vector3.Distance(item.action.approach.position, session.Cat.transform.position)).FirstOrDefault();
            // The pick survives only if a session director exists and accepts this stage action;
            // otherwise Begin refuses for lack of a candidate.
            if (candidate && !(session.Director && session.Director.Request(this))) candidate = null;
        }

        /// <summary>
        /// A null array is stored as an empty one.
        /// </summary>
        public void Configure(GameSession source, CatHelperInteraction[] items) { session = source; interactions = items ?? Array.Empty<CatHelperInteraction>(); }
        public void Request(CatHelperInteraction item)
        {
            // Ignores null items, items already queued, and any request while the session cat
            // ignores distractions.
            if (item && (!session || !session.Cat || !session.Cat.IgnoresDistractions) && !queue.Contains(item)) queue.Add(item);
        }

        /// <summary>
        /// Succeeds only with a director-approved candidate, a running session and an owner that is
        /// neither pursuing nor ignoring distractions, and only if the candidate's BeginInterest
        /// accepts; on success the candidate leaves the queue and all per-action flags and timers
        /// restart.
        /// </summary>
        public bool Begin(CatController owner)
        {
            if (Active || !candidate || !session || !session.IsRunning || !owner || owner.IsPursuing || owner.IgnoresDistractions || !candidate.BeginInterest()) return false;
            cat = owner; current = candidate; candidate = null; queue.Remove(current); Active = true;
            cancelled = bodyLease = recoveringArc = stopAfterStroke = recoveryLogged = airborneContacted = false;
            clock = actionAge = recoveryAge = 0f; previousContactCycle = -1;
            // The stopping distance is shrunk to .015 so the agent can get inside the .055 arrival
            // radius; Finish restores the saved value once.
            originalStop = cat.Movement.Agent.stoppingDistance; restoreStop = true; cat.Movement.Agent.stoppingDistance = .015f;
            SetPhase(CatHelperPhase.Approach);
            return true;
        }

        /// <summary>
        /// Call once per frame with the frame delta; a paused session or a missing current
        /// interaction freezes the action.
        /// </summary>
        public void Tick(float dt)
        {
            if (!Active || !session.IsRunning || !current) return;
            // Losing interest in distractions cancels the action; CancelForPursuit may end it
            // outright, hence the re-check.
            if (!cancelled && cat.IgnoresDistractions) { CancelForPursuit(); if (!Active || !current) return; }
            // A fault pauses the session; once ticks resume, the flag clears and the recovery
            // timer starts over.
            if (RecoveryFaulted)
            {
                RecoveryFaulted = false;
                recoveryAge = 0f;
            }
            clock += dt; actionAge += dt;
            if (Phase == CatHelperPhase.Recover || Phase == CatHelperPhase.Stand)
            {
                recoveryAge += dt;
                // The timeout applies only while the body is still leased or above the exit, and
                // is at least 1 s, e.g. the default 4 s.
                if ((bodyLease || NeedsElevatedExit) && recoveryAge > Mathf.Max(1f, current.action.recoveryTimeout))
                {
                    RecoveryFailure();
                    return;
                }
            }
            // Interest drains only while the action is not cancelled.
            if (!cancelled) current.SpendInterest(dt);
            // Running out of interest ends the action normally, except mid-flight or when already
            // leaving.
            if (!cancelled && current.RemainingInterest <= 0f && Phase != CatHelperPhase.Jump
                && Phase != CatHelperPhase.Recover && Phase != CatHelperPhase.Stand) BeginRecovery(false);

            switch (Phase)
            {
                case CatHelperPhase.Approach:
                    // A moving vacuum is chased at its moving root instead of the fixed approach
                    // point.
                    Vector3 destination = current.kind == CatHelperInteractionKind.RobotVacuum && current.mover && current.mover.Active
                        ? current.mover.movingRoot.position : current.action.approach.position;
                    bool reachable = cat.Movement.GoTo(destination, current.kind == CatHelperInteractionKind.RobotVacuum);
                    // Arrival is within .055 horizontally, or within .35 in full 3D for the
                    // vacuum.
                    if (Vector3.ProjectOnPlane(cat.transform.position - destination, Vector3.up).magnitude < .055f
                        || (current.kind == CatHelperInteractionKind.RobotVacuum && Vector3.Distance(cat.transform.position, destination) < .35f))
                    {
                        cat.Movement.Stop();
                        // The vacuum goes straight to Play, skipping Look and Prepare.
                        SetPhase(current.kind == CatHelperInteractionKind.RobotVacuum ? CatHelperPhase.Play : CatHelperPhase.Look);
                    }
                    else if (clock > Mathf.Max(2f, current.action.approachTimeout))
                    {
                        // The approach limit is at least 2 s; the message records whether the last
                        // GoTo reported the target reachable, and Finish re-queues the prop if it
                        // still wants attention.
                        Emit(reachable ? "approach_timeout" : "unreachable_retryable");
                        Finish(true);
                    }
                    break;
                case CatHelperPhase.Look:
                    cat.Movement.Stop(); cat.Movement.Face(BodyFacingTarget);
                    if (clock >= lookSeconds) SetPhase(CatHelperPhase.Prepare);
                    break;
                case CatHelperPhase.Prepare:
                    cat.Movement.Stop(); cat.Movement.Face(BodyFacingTarget);
                    if (clock >= Mathf.Max(.2f, current.action.prepareSeconds))
                    {
                        if (current.action.jump)
                        {
                            // A jump needs both the authored apex and landing and a fully clear
                            // sampled path; otherwise the action ends as interrupted without
                            // leaving the ground.
                            if (!current.action.landing || !current.action.arcApex ||
                                !PlanArc(cat.transform.position, current.action.arcApex.position, current.action.landing.position, current.action.leapSeconds))
                            {
                                Emit("authored_arc_blocked_retryable");
                                Finish(true);
                                return;
                            }
                            // The lease is taken before the first scripted move so any later
                            // Finish diverts into recovery.
                            bodyLease = true;
                            SetPhase(CatHelperPhase.Jump);
                        }
                        else SetPhase(CatHelperPhase.Play);
                    }
                    break;
                case CatHelperPhase.Jump:
                    // A segment blocked mid-flight stops the replay where it is and hands the body
                    // to recovery as an interruption.
                    if (!MoveArc()) { Emit("arc_dynamic_block"); BeginRecovery(true); break; }
                    if (clock >= flightDuration)
                    {
                        if (cancelled) BeginRecovery(true);
                        else
                        {
                            // The box is the exception: its body stays leased on landing so Play
                            // can keep seating it on the weight support.
                            if (current.kind != CatHelperInteractionKind.CardboardBox)
                            {
                                // Navigation must re-attach within .04 of the landing point before
                                // the lease is released.
                                if (!cat.Movement.TryResumeScriptedNavigation(arcTo, .04f))
                                {
                                    Emit("landing_nav_unavailable");
                                    BeginRecovery(true);
                                    break;
                                }
                                bodyLease = false;
                            }
                            SetPhase(CatHelperPhase.Land);
                        }
                    }
                    break;
                case CatHelperPhase.Land:
                    // Landing holds for .25 s before play or the tassel verdict.
                    if (clock >= .25f)
                    {
                        if (cancelled) BeginRecovery(true);
                        else if (current.kind == CatHelperInteractionKind.CurtainTassel)
                        {
                            bool contacted = current.mechanism && current.mechanism.Committed;
                            // Physical air contact is the required outcome; a complete authored landing cannot accept a missed contact.
                            if (!contacted) Emit("tassel_air_contact_missed_retryable");
                            // A committed contact leaves normally through recovery; a miss
                            // recovers as interrupted so the tassel is retried.
                            BeginRecovery(!contacted);
                        }
                        else SetPhase(CatHelperPhase.Play);
                    }
                    break;
                case CatHelperPhase.Play:
                    if (cancelled) BeginRecovery(true);
                    else TickPlay(dt);
                    break;
                case CatHelperPhase.Stand:
                    // Stand plays the stand-up for .65 s before Recover.
                    if (clock >= .65f) SetPhase(CatHelperPhase.Recover);
                    break;
                case CatHelperPhase.Recover:
                    TickRecovery();
                    break;
            }
        }

        private void TickPlay(float dt)
        {
            if (current.kind == CatHelperInteractionKind.CardboardBox && current.mechanism)
            {
                // The torso rests on the weight; hind feet remain on the box floor. The support check is the overload invariant.
                CatHelperMechanism mechanism = current.mechanism;
                // Each frame the torso is placed on the weight support; a blocked move abandons
                // play as an interruption.
                if (mechanism.weightSupport)
                {
                    if (!cat.Movement.TryScriptedBodyMove(mechanism.weightSupport.position))
                    {
                        Emit("box_support_blocked");
                        BeginRecovery(true);
                        return;
                    }
                    bodyLease = true;
                }
                mechanism.TickWeight(cat, dt);
            }
            else if (current.kind == CatHelperInteractionKind.RobotVacuum && current.mover && current.mover.Active)
            {
                // Until the vacuum mechanism commits, the cat trails the look target and stops
                // within .16 of it.
                if (!current.mechanism || !current.mechanism.Committed)
                {
                    if (Vector3.Distance(cat.transform.position, LookTarget) > .16f) cat.Movement.GoTo(LookTarget, true);
                    else cat.Movement.Stop();
                }
            }
            // Only the final physical body axis is overwritten here; the original robot motion remains intact.
            cat.Movement.Face(BodyFacingTarget);
            // A vacuum that has stopped moving ends play after 1.2 s of Play.
            if (current.kind == CatHelperInteractionKind.RobotVacuum && current.mover && !current.mover.Active && clock > 1.2f)
            { BeginRecovery(false); return; }
            float progress = Mathf.Repeat(clock / Mathf.Max(.5f, pawCycleSeconds), 1f);
            // After a committing stroke, play ends once the cycle passes .90, just after the paw
            // has fully retracted at .88.
            if (stopAfterStroke && progress > .90f) BeginRecovery(false);
        }

        /// <summary>Rendered paw marker contact. Called by the paw marker after live NavMesh motion and CharacterRig IK.</summary>
        public void ResolvePawContact(Vector3 actualPaw)
        {
            // Needs a live, uncancelled action and a paw weight of at least .95, which only the
            // plateau of the swat curve reaches.
            if (!Active || cancelled || cat.IsPursuing || cat.IgnoresDistractions || !current || PawWeight < .95f) return;
            bool airborneTarget = current.kind == CatHelperInteractionKind.CurtainTassel && Phase == CatHelperPhase.Jump;
            if (Phase != CatHelperPhase.Play && !airborneTarget) return;
            // In Play the cycle count and in-cycle progress come from clock, e.g. clock 2.1 with a
            // 1.4 s cycle is cycle 1 at progress .5; the tassel jump treats the whole flight as
            // cycle 0.
            float arcProgress = airborneTarget ? Mathf.Clamp01(clock / Mathf.Max(.1f, flightDuration)) : clock / Mathf.Max(.5f, pawCycleSeconds);
            float progress = airborneTarget ? arcProgress : Mathf.Repeat(arcProgress, 1f);
            int cycle = airborneTarget ? 0 : Mathf.FloorToInt(arcProgress);
            Vector3 target = PawTarget;
            float distance = Vector3.Distance(actualPaw, target);
            // A contact counts only between .42 and .66 of the cycle, once per cycle, and within
            // the smaller of .04 and pawRadius, so the default radius gives .04.
            if (progress < .42f || progress > .66f || previousContactCycle == cycle
                || distance > Mathf.Min(.04f, current.action.pawRadius)) return;
            bool committed = false;
            // An uncommitted mechanism must itself accept the paw position; a near miss is only
            // logged and does not use up the cycle.
            if (current.mechanism && !current.mechanism.Committed)
            {
                committed = current.mechanism.TryPawContact(actualPaw);
                if (!committed) { Emit("paw_marker_near_without_mechanism_contact:" + distance.ToString("F5")); return; }
            }
            previousContactCycle = cycle;
            Emit("actual_paw_contact:" + distance.ToString("F5"));
            // Only a newly committing hit schedules the end of play and, in mid-jump, pins the
            // tassel target.
            if (committed)
            {
                stopAfterStroke = true;
                if (airborneTarget)
                {
                    airborneContacted = true;
                    airborneContactTarget = target;
                }
            }
            // Television contacts end play from the second cycle on, even without a commit.
            if (current.kind == CatHelperInteractionKind.Television && cycle >= 1) stopAfterStroke = true;
        }

        public void CancelForPursuit()
        {
            // Ends interest as interrupted and re-queues the prop, then chooses how to release the
            // body.
            if (!Active) return;
            cancelled = true; stopAfterStroke = false;
            if (current) { current.EndInterest(true); if (current.WantsAttention) Request(current); }
            // During a tracked jump, the player-controlled body must stay on that authored path until landing.
            if (Phase == CatHelperPhase.Jump && cat.Movement.Agent.enabled)
            {
                // This branch is a Jump whose agent is already enabled, so the body is not
                // airborne and the lease can be dropped.
                bodyLease = false;
                if (NeedsElevatedExit) BeginRecovery(true);
                else Finish(true);
                return;
            }
            // Checked jump and climb recovery are deliberate physical motions; chase intent is revalidated after landing.
            if (Phase != CatHelperPhase.Jump && (bodyLease || NeedsElevatedExit)) { BeginRecovery(true); return; }
            // An airborne jump reaches none of these branches; it keeps flying and the Jump phase
            // sends it to recovery at flight end because cancelled is set.
            if (!bodyLease && !IsAirborne && !NeedsElevatedExit) Finish(true);
        }

        private bool PlanArc(Vector3 from, Vector3 mid, Vector3 to, float minimumDuration)
        {
            // Samples 40 segments and rejects the whole plan if any consecutive pair is blocked,
            // leaving the previous arc state untouched.
            const int steps = 40;
            Vector3[] planned = new Vector3[steps + 1];
            planned[0] = from;
            Vector3 previous = from;
            for (int i = 1; i <= steps; i++)
            {
                Vector3 point = Arc(from, mid, to, i / (float)steps);
                if (!cat.Movement.IsScriptedBodySegmentClear(previous, point)) return false;
                planned[i] = point;
                previous = point;
            }
            arcFrom = from; arcMid = mid; arcTo = to;
            // Apex height above the mean of the end heights, floored at .02.
            float apex = Mathf.Max(.02f, mid.y - (from.y + to.y) * .5f);
            // Include the ballistic floor so a valid landing can never finish frame-early and look teleported.
            flightDuration = Mathf.Max(.4f, minimumDuration, Mathf.Sqrt(8f * apex / Mathf.Max(.1f, Mathf.Abs(Physics.gravity.y))));
            checkedArc = planned; arcCursor = 0f;
            return true;
        }

        /// <summary>
        /// Moves the body along checkedArc to the point matching clock/flightDuration, stopping at
        /// every sample boundary on the way so no move skips a checked segment.
        /// </summary>
        private bool MoveArc()
        {
            if (checkedArc == null || checkedArc.Length < 2) return false;
            // Maps time to a fractional index, e.g. half the flight on 41 points gives 20.
            float target = Mathf.Clamp01(clock / flightDuration) * (checkedArc.Length - 1);
            while (arcCursor + 1e-5f < target)
            {
                // From cursor 3.4 to target 5.2 the moves go to point 4, point 5, then 20% between
                // points 5 and 6; at index 40 the segment clamps to 39 with fraction 1.
                int nextSegment = Mathf.Min(checkedArc.Length - 1, Mathf.FloorToInt(arcCursor + 1e-5f) + 1);
                float next = Mathf.Min(target, nextSegment);
                int segment = Mathf.Min(checkedArc.Length - 2, Mathf.FloorToInt(next));
                Vector3 point = Vector3.Lerp(checkedArc[segment], checkedArc[segment + 1], next - segment);
                // A refused move returns false and leaves arcCursor at the last accepted position.
                if (!cat.Movement.TryScriptedBodyMove(point)) return false;
                arcCursor = next;
            }
            return true;
        }

        private static Vector3 Arc(Vector3 from, Vector3 mid, Vector3 to, float t)
        {
            // Quadratic curve through from at t=0 and to at t=1 that reaches mid at t=.5, where
            // the bump 4t(1−t) is 1; at t=.25 it adds .75 of the mid's offset from the chord.
            return Vector3.Lerp(from, to, t) + (mid - (from + to) * .5f) * (4f * t * (1f - t));
        }

        private void BeginRecovery(bool interrupted)
        {
            // No-op when idle or already recovering; interrupted can only add to cancelled, never
            // clear it.
            if (!Active || Phase == CatHelperPhase.Recover) return;
            cancelled |= interrupted; stopAfterStroke = false; recoveringArc = false; recoveryAge = 0f;
            // Sitting props leave Play through Stand; every other case goes straight to Recover.
            SetPhase((current.kind == CatHelperInteractionKind.CardboardBox || current.kind == CatHelperInteractionKind.WindowBirds) && Phase == CatHelperPhase.Play
                ? CatHelperPhase.Stand : CatHelperPhase.Recover);
        }

        private void TickRecovery()
        {
            // While a committed counterweight is unlatched, the body rides the weight support and
            // recovery waits; a blocked move is logged and the lease is kept.
            if (current.mechanism && current.mechanism.kind == CatHelperMechanismKind.Counterweight && current.mechanism.Committed && !current.mechanism.Latched)
            {
                // Track the settling box without slamming the body; the box remains a controllable lightweight prop.
                if (current.mechanism.weightSupport && !cat.Movement.TryScriptedBodyMove(current.mechanism.weightSupport.position))
                    Emit("box_settle_contact_blocked");
                bodyLease = true;
                return;
            }
            // Without an authored exit the cat leaves toward its approach point.
            Vector3 authoritativeExit = current.action.exit ? current.action.exit.position : current.action.approach.position;
            if (recoveringArc)
            {
                if (!MoveArc())
                {
                    // A blocked recovery arc is dropped and replanned next tick from wherever the
                    // body stopped.
                    recoveringArc = false; Emit("recovery_dynamic_block"); clock = 0f;
                }
                else if (clock >= flightDuration)
                {
                    // Only a successful re-attach at the landing releases the lease and finishes;
                    // otherwise planning starts over.
                    if (cat.Movement.TryResumeScriptedNavigation(arcTo, .04f)) { bodyLease = false; Finish(cancelled); }
                    else { recoveringArc = false; clock = 0f; Emit("recovery_nav_not_attached"); }
                }
                return;
            }
            // Climb planning tries each candidate in order with rising apex clearance and takes
            // the first clear arc; if none clears it retries next tick until Tick's recovery
            // timeout faults.
            if (bodyLease || Mathf.Abs(cat.transform.position.y - authoritativeExit.y) > .08f)
            {
                Vector3 from = cat.transform.position;
                foreach (Vector3 to in RecoveryCandidates(authoritativeExit))
                {
                    float[] clearanceAttempts = { .12f, .45f, .85f, 1.25f };
                    foreach (float clearance in clearanceAttempts)
                    {
                        Vector3 apex = (from + to) * .5f;
                        // E.g. from y .6 to y 0 with clearance .12 puts the apex at .72.
                        apex.y = Mathf.Max(from.y, to.y) + clearance;
                        // A fence that is hidden inside the plain arc gets a small, still-checked gap between the box and fence.
                        if (current.kind == CatHelperInteractionKind.CardboardBox)
                        {
                            // For the box the apex shifts a quarter of the horizontal distance
                            // back toward the start.
                            Vector3 towardStart = (from - to) * .25f; towardStart.y = 0f;
                            apex += towardStart;
                        }
                        // Each recovery arc lasts at least .75 s.
                        if (!PlanArc(from, apex, to, .75f)) continue;
                        recoveringArc = true; bodyLease = true; clock = 0f;
                        return;
                    }
                }
                return;
            }
            // On level ground the cat walks to the exit, and the action ends within .08 of it,
            // after 1 s if unreachable, or at recoveryTimeout.
            bool reachable = cat.Movement.GoTo(authoritativeExit, false);
            Vector3 exitOffset = Vector3.ProjectOnPlane(cat.transform.position - authoritativeExit, Vector3.up);
            // Restore only at the explicitly measured exit, with a bounded retry time and the authored timeout fallback.
            if (exitOffset.magnitude < .08f || (!reachable && clock > 1f) || clock > current.action.recoveryTimeout)
                Finish(cancelled);
        }

        private IEnumerable<Vector3> RecoveryCandidates(Vector3 preferred)
        {
            // Lazily yields landing points, fallback exits first, each snapped to the NavMesh
            // within .1 for the cat's agent type and areas and kept only if the hit height stays
            // within .08 of the point asked for.
            NavMeshQueryFilter filter = new NavMeshQueryFilter { agentTypeID = cat.Movement.Agent.agentTypeID, areaMask = cat.Movement.Agent.areaMask };
            foreach (Transform fallbackExit in current.action.fallbackExits ?? Array.Empty<Transform>())
                if (fallbackExit && NavMesh.SamplePosition(fallbackExit.position, out NavMeshHit hit, .1f, filter) &&
                    Mathf.Abs(hit.position.y - fallbackExit.position.y) < .08f) yield return hit.position;

            // Never sample a box, fence, or another prop position as a recovery target.
            for (int rank = 0; rank < 25; rank++)
            {
                // Center first, then an explicit ring outward. The movement predicate still receives every candidate.
                float angle = (rank - 1) * Mathf.PI * .25f;
                // Rank 0 is the exit itself; ranks 1–8, 9–16 and 17–24 lie on rings of radius .25,
                // .5 and .85 in 45° steps, e.g. rank 3 is .25 along +z and rank 9 restarts at
                // angle 0.
                float radius = rank == 0 ? 0f : (rank <= 8 ? .25f : rank <= 16 ? .50f : .85f);
                Vector3 sample = rank == 0 ? preferred : preferred + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                if (NavMesh.SamplePosition(sample, out NavMeshHit hit, .1f, filter) &&
                    Mathf.Abs(hit.position.y - preferred.y) < .08f) yield return hit.position;
            }
        }

        private void Finish(bool interrupted)
        {
            // Does nothing when idle; while the lease is held it becomes a recovery instead, so an
            // action only ends with the body back on navigation.
            if (!Active) return;
            if (bodyLease) { BeginRecovery(interrupted); return; }
            cat.Movement.Stop(); if (restoreStop) cat.Movement.Agent.stoppingDistance = originalStop;
            // A prop that still wants attention goes back in the queue.
            if (current) { current.EndInterest(interrupted); if (current.WantsAttention) Request(current); }
            Emit(interrupted ? "interrupted_retry" : "finished");
            // current is cleared after Emit so the final trace still names the kind; the retry
            // delay gates the next selection in Update.
            current = null; Active = false; Phase = CatHelperPhase.None; nextRequest = Time.time + retryDelay; restoreStop = false;
        }

        /// <summary>
        /// Every phase change restarts clock, so phase timers and the swat cycle count from entry,
        /// and a new contact is allowed.
        /// </summary>
        private void SetPhase(CatHelperPhase phase) { Phase = phase; clock = 0f; previousContactCycle = -1; Emit(phase.ToString()); }
        private void RecoveryFailure()
        {
            // Logs and emits once per action but pauses the session on every timeout that fires
            // while it runs.
            RecoveryFaulted = true;
            if (!recoveryLogged)
            {
                recoveryLogged = true;
                Debug.LogError("Level02 checked recovery failed: " + current.kind + ", phase=" + Phase +
                    ", feet=" + cat.transform.position.ToString("R") + ", seconds=" + recoveryAge, this);
                Emit("physical_recovery_failed");
            }
            // Halt interactive play rather than returning control with the cat's collider still disabled.
            if (session.IsRunning) session.TogglePause();
        }
        /// <summary>
        /// Prefixes each message with the current kind, or "none".
        /// </summary>
        private void Emit(string message) { Trace?.Invoke((current ? current.kind.ToString() : "none") + ":" + message); }
        /// <summary>
        /// The box and the window birds are sat at rather than swatted.
        /// </summary>
        private static bool UsesPaw(CatHelperInteractionKind kind) => kind != CatHelperInteractionKind.CardboardBox && kind != CatHelperInteractionKind.WindowBirds;
        /// <summary>
        /// Delegates to the level reset.
        /// </summary>
        public void Reset() { ResetLevelObject(); }
        public void ResetLevelObject()
        {
            // Returns to idle with an empty queue and nextRequest 0, so the next running Update
            // may select at once; session, cat and interactions stay as they are.
            RecoveryFaulted = airborneContacted = recoveryLogged = restoreStop = stopAfterStroke = recoveringArc = bodyLease = cancelled = false;
            Active = false; Phase = CatHelperPhase.None; current = candidate = null; queue.Clear();
            clock = actionAge = nextRequest = recoveryAge = 0f; previousContactCycle = -1; checkedArc = null; arcCursor = 0f;
        }
    }
}
