/*
 * Runs scripted level events while the session is running. The director keeps a set of recorded
 * event ids, queues the sofa set piece when the ball distraction activates, ticks every zone
 * trigger each frame, starts a car chase when the moving car is seen or heard, and shows timed
 * announcements in place of the actor's warning. Each trigger fires once when the player is inside
 * its box and its time, garland-health, prerequisite, visibility and chase conditions hold, then
 * records its id so later triggers can depend on it. ResetLevel clears the history and pending cue
 * and resets the actor, listed objects and triggers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeldeTor
{
    public sealed class LevelDirector : MonoBehaviour
    {
        [SerializeField] GameSession session;
        [SerializeField] CatStageActions actor;
        [SerializeField] CatSetPiece sofa;
        [SerializeField] BallDistraction ball;
        [SerializeField] LaserDistraction laser;
        [SerializeField] ToyCarController car;
        [SerializeField] LevelEventTrigger[] triggers;
        [SerializeField] MonoBehaviour[] resetObjects;

        /// <summary>
        /// Ids used as trigger prerequisites; the set ignores duplicates.
        /// </summary>
        readonly HashSet<string> history = new HashSet<string>();
        /// <summary>
        /// Queued by the ball event and retried every Update until the actor accepts it.
        /// </summary>
        CatSetPiece pending;
        float messageUntil;
        string message;

        public GameSession Session => session;
        public string CurrentArea { get; set; } = "Игрушечный замок";
        public LaserDistraction Laser => laser;
        public ToyCarController Car => car;
        public CatStageActions Actor => actor;
        /// <summary>
        /// A timed announcement overrides the actor's warning until its time runs out.
        /// </summary>
        public string Warning => Time.time < messageUntil ? message : actor.Warning;
        public void Record(string id) { if (!string.IsNullOrEmpty(id)) history.Add(id); }
        public bool Has(string id) => history.Contains(id);

        /// <summary>
        /// The subscription is paired with OnDisable so a disabled director no longer queues the
        /// sofa.
        /// </summary>
        void OnEnable() { if (ball) ball.Activated += OnBall; }
        void OnDisable() { if (ball) ball.Activated -= OnBall; }
        void OnBall(CatDistraction unused) { pending = sofa; Record("ball"); }
        /// <summary>
        /// Returns false without asking the actor when the cue is missing; the other overload does
        /// the same when there is no actor.
        /// </summary>
        public bool Request(CatSetPiece cue) => cue && actor.TryStart(cue);
        public bool Request(ICatStageAction action) => actor && actor.TryStart(action);
        public void Announce(string text, float seconds) { message = text; messageUntil = Time.time + seconds; }

        public bool FinalThreat()
        {
            // Refuses while the actor is busy or the cat is distracted, which leaves the calling
            // trigger unfired so it tries again on a later tick.
            if (actor.IsBusy || session.Cat.State == CatState.Distracted) return false;
            session.Cat.FocusGarland();
            Announce("КОТ СНОВА ИНТЕРЕСУЕТСЯ ГИРЛЯНДОЙ!", 5);
            return true;
        }
        void Update()
        {
            if (!session.IsRunning) return;
            if (pending && Request(pending)) pending = null;
            foreach (LevelEventTrigger trigger in triggers) trigger.Tick(this);
            // A car chase starts only while the car moves, the actor is idle, has car interest
            // left and can see or hear the car.
            if (car && actor && car.Moving && !actor.IsBusy && actor.CarInterestRemaining > 0
                && (actor.CanSeeCar() || actor.CanHearCar())) actor.StartCarChase();
        }

        public void ResetLevel()
        {
            pending = null;
            history.Clear();
            messageUntil = 0;
            CurrentArea = "Игрушечный замок";
            if (actor) actor.ResetActions();
            // Entries that don't implement ILevelReset are skipped.
            foreach (MonoBehaviour item in resetObjects) if (item is ILevelReset resettable) resettable.ResetLevelObject();
            foreach (LevelEventTrigger trigger in triggers) trigger.ResetTrigger();
        }
    }

    public sealed class LevelEventTrigger : MonoBehaviour
    {
        [SerializeField] BoxCollider zone;
        [SerializeField] CatSetPiece action;
        [SerializeField] string eventId, prerequisite, areaName;
        [SerializeField] float minElapsed, maxRemaining = 1000;
        [SerializeField] int maxGarlandHealth = 10;
        [SerializeField] bool requiresVisibility, requiresChase, finalThreat;
        public bool Fired { get; private set; }

        /// <summary>
        /// Checks run cheapest-first. The area name updates whenever the player is inside, even for
        /// a trigger that has already fired.
        /// </summary>
        public void Tick(LevelDirector director)
        {
            GameSession session = director.Session;
            Bounds bounds = zone.bounds;
            // Tested 0.04 above the feet so a player standing on the box's floor still counts.
            if (!bounds.Contains(session.Player.transform.position + Vector3.up * 0.04f)) return;
            if (!string.IsNullOrEmpty(areaName)) director.CurrentArea = areaName;
            // A trigger with no set piece and no final threat is only a marker: it records its id
            // on every frame the player is inside and skips the other conditions.
            if (!action && !finalThreat) { Fired = true; director.Record(eventId); return; }
            // Elapsed time is Duration minus Remaining: with 300 and 240, 60 s have passed, so a
            // minElapsed of 90 blocks. Triggers also wait while more than maxRemaining is left or
            // the garland is above maxGarlandHealth.
            if (Fired || session.Duration - session.Remaining < minElapsed
                || session.Remaining > maxRemaining || session.Garland.Health > maxGarlandHealth) return;
            if (!string.IsNullOrEmpty(prerequisite) && !director.Has(prerequisite)) return;
            if (requiresVisibility && !session.Cat.Perception.Visible) return;
            if (requiresChase && session.Cat.State != CatState.ChasePlayer) return;
            // Fired is set only when the request succeeds, so a refused request is retried while
            // the player stays in the zone.
            if (finalThreat ? director.FinalThreat() : director.Request(action)) { Fired = true; director.Record(eventId); }
        }
        public void ResetTrigger() => Fired = false;
    }
}
