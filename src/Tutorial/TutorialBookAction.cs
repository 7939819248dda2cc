/*
 * Runs a scripted paw strike on a book. It can start only when the cat is distracted by this
 * laser, is standing near the approach point, and the laser dot is within a radius of the goal.
 * Begin checks these conditions and enters Prepare. Each Tick keeps the cat still and facing the
 * paw target, switches to Stroke after the prepare time, and ends the stroke after the stroke
 * time. ResolvePawContact takes the real paw position and records a hit only inside a middle
 * window of the stroke. If the cat starts pursuing, or the dot leaves before a hit,
 * CancelForPursuit revokes the action.
 */
using System;
using UnityEngine;
using SeldeTor.Level02;

namespace SeldeTor.Tutorial
{
    /// <summary>
    /// Authored lesson action, explicitly not a proposal from the cat's ordinary reasoning.
    /// The still-held true spot must coincide with the book for a preparatory interval, the
    /// native paw-strike pose poses before spawn, and contact is delayed/authenticated by the
    /// skinned paw. Recovery or moving dot instead cancels the frame-local intent.
    /// </summary>
    public sealed class TutorialBookAction : MonoBehaviour, ICatStageAction, ILevelReset
    {
        public GameSession session;
        public LaserDistraction laser;
        public TutorialDirector director;
        public TutorialConfig config;
        public CatHelperMechanism mechanism;
        public Transform approach;
        public Transform contact;
        public Transform look;
        public Transform dotGoal;
        private CatController cat;
        /// <summary>
        /// Fixed 32-slot buffer for the non-allocating overlap query; a completely filled buffer is
        /// treated as inconclusive.
        /// </summary>
        private readonly Collider[] contacts = new Collider[32];

        /// <summary>
        /// Seconds spent in the current phase; it goes back to zero when Stroke begins.
        /// </summary>
        private float clock;
        private bool revoked;
        /// <summary>
        /// Once a hit is recorded, Tick no longer needs the dot near the book, so the stroke can
        /// play out.
        /// </summary>
        private bool hit;
        public bool Active { get; private set; }
        public TutorialBookPhase Phase { get; private set; }
        public bool IsAirborne => false;
        public bool RequiresPhysicalLanding => false;
        public bool RealContact { get; private set; }
        /// <summary>
        /// 100 is far above the 0.040 acceptance threshold, so it reads as "no measured contact".
        /// </summary>
        public float ContactError { get; private set; } = 100f;
        public event Action<string> Trace;
        public string AnimationKey => Phase == TutorialBookPhase.Stroke
            ? "Cat_PawAttack"
            : "Cat_Sniff";

        // One native paw swing is 1.4 s long.
        public float AnimationRate => Phase == TutorialBookPhase.Stroke
            ? 1.4f / Mathf.Max(0.5f, config.bookStrokeSeconds)
            : 1f;
        /// <summary>
        /// Falls back from look to contact to this object's own position.
        /// </summary>
        public Vector3 LookTarget => look ? look.position : (contact ? contact.position : transform.position);
        public Vector3 PawTarget => contact ? contact.position : LookTarget;

        // Soft layer entry/exit.
        public float PawWeight
        {
            get
            {
                if (!Active || revoked || Phase != TutorialBookPhase.Stroke)
                {
                    return 0f;
                }
                // Progress through the stroke, from 0 to 1, using the same 0.5 s floor as Tick's
                // end test.
                float u = clock / Mathf.Max(.5f, config.bookStrokeSeconds);
                // Ramps up over u 0.20–0.40, holds at 1, then fades over 0.68–0.90. For example,
                // u=0.30 gives InverseLerp 0.5 and SmoothStep 0.5, so the weight is 0.5.
                return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.20f, .40f, u)) *
                    (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.68f, .90f, u)));
            }
        }

        public bool Begin(CatController owner)
        {
            // If any condition fails, Begin returns false without changing any state.
            if (Active || !director || !director.BookCueAllowed || !session.IsRunning ||
                !owner || owner.IsPursuing || !mechanism || mechanism.Committed ||
                owner.CurrentDistraction != laser || owner.State != CatState.Distracted ||
                !DotNearBook() ||
                Vector3.Distance(owner.transform.position, approach.position) >
                config.bookArrivalDistance) { return false; }
            cat = owner;
            revoked = hit = false; Active = true;
            RealContact = false; ContactError = 100f; clock = 0f;
            Phase = TutorialBookPhase.Prepare;
            // Stopping and turning at once means the prepare interval starts with the cat standing
            // still.
            cat.Movement.Stop(); cat.Movement.Face(PawTarget);
            Trace?.Invoke("begin_at_actual_laser_arrival");
            return true;
        }
        public bool DotNearBook()
        {
            // While active, the dot must still be projecting with interest left; before that,
            // laser.IsActive is enough.
            return laser && (Active ? laser.IsProjecting && laser.InterestRemaining > 0f : laser.IsActive) &&
                dotGoal && config &&
                Vector3.Distance(laser.CatTarget, dotGoal.position) <= config.bookDotRadius;
        }

        public void Tick(float dt)
        {
            if (!Active || !session.IsRunning || dt <= 0f) { return; }
            // Before a hit, losing the dot cancels the action; after a hit, only revocation or
            // pursuit does.
            if (revoked || cat.IsPursuing || (!hit && !DotNearBook()))
            {
                CancelForPursuit();
                return;
            }
            clock += dt; cat.Movement.Stop(); cat.Movement.Face(PawTarget);
            // Resetting the clock makes stroke timing start at zero.
            if (Phase == TutorialBookPhase.Prepare && clock >= config.bookPrepareSeconds)
            {
                clock = 0f; Phase = TutorialBookPhase.Stroke;
                Trace?.Invoke("native_paw_stroke");
            }
            else if (Phase == TutorialBookPhase.Stroke &&
                clock >= Mathf.Max(.5f, config.bookStrokeSeconds))
            {
                // Ending here leaves revoked false, so a miss can be retried through Begin.
                Active = false; Phase = TutorialBookPhase.None;
                Trace?.Invoke(hit ? "stroke_complete" : "miss_retryable");
            }
        }
        public void ResolvePawContact(Vector3 actualPaw)
        {
            // Contact counts only during an unrevoked stroke with no earlier hit, full paw weight,
            // and the dot still near the book.
            if (!Active || revoked || hit || !session.IsRunning || cat.IsPursuing ||
                Phase != TutorialBookPhase.Stroke || PawWeight < .95f || !DotNearBook())
            { return; }
            float u = clock / Mathf.Max(.5f, config.bookStrokeSeconds);
            // This window lies inside the full-weight plateau (0.40–0.68). With a 1 s stroke, the
            // clock must be between 0.42 and 0.66 s.
            if (u < .42f || u > .66f) { return; }
            // ContactError is stored even when a later check rejects the contact.
            ContactError = Vector3.Distance(actualPaw, PawTarget);
            if (ContactError > .040f || !mechanism.contactCollider ||
                !mechanism.contactCollider.enabled) { return; }
            // Exact overlap with the actual collider, not proximity alone, is
            // the authored book-contact success witness.
            int n = Physics.OverlapSphereNonAlloc(actualPaw, 0.04f,
                contacts, 768, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped the wanted collider, so the contact is rejected.
            if (n == contacts.Length) { return; }
            bool accepted = false;
            for (int i = 0; i < n; i++) { accepted |= contacts[i] == mechanism.contactCollider; }
            // Both the collider overlap and the mechanism's own TryPawContact must accept.
            if (!accepted || !mechanism.TryPawContact(actualPaw)) { return; }
            hit = RealContact = true;
            Trace?.Invoke("actual_native_paw_contact:" + ContactError.ToString("F5"));
        }
        public void CancelForPursuit()
        {
            if (!Active) { return; }
            // revoked stays set until Begin or Reset clears it.
            revoked = true; Active = false; Phase = TutorialBookPhase.None;
            Trace?.Invoke("intent_revoked_no_future_contact");
        }

        /// <summary>
        /// Also clears the cat reference; ResetLevelObject hands level resets to this method.
        /// </summary>
        public void Reset() { Active = revoked = hit = RealContact = false;
            Phase = TutorialBookPhase.None; clock = 0f; ContactError = 100f; cat = null; }
        public void ResetLevelObject() => Reset();
    }
}
