/*
 * Runs the cat's scripted behaviour in one of two exclusive modes: a pluggable ICatStageAction, or
 * a built-in chase of the toy car. TryStart and StartCarChase refuse to begin while the session is
 * not running, while the cat pursues or ignores distractions, or while either mode is already
 * active. Before starting, both can interrupt a busy garland attack, and on success both call
 * cat.BeginScript. Tick, which this class does not call itself, advances whichever mode is active
 * and calls cat.EndScript when it ends. Pursuit and distraction cancel the modes, and ResetActions
 * refills the car-interest budget that chasing spends.
 */
using UnityEngine;

namespace SeldeTor
{
    public sealed class CatStageActions : MonoBehaviour
    {
        /// <summary>
        /// Mask for layer 8 only; the line-of-sight checks treat colliders on that layer as
        /// blocking.
        /// </summary>
        const int BlockerLayers = 1 << 8;

        [SerializeField] GameSession session;
        [SerializeField] CatController cat;
        [SerializeField] ToyCarController car;
        [SerializeField] Transform paw;
        /// <summary>
        /// Seconds of chasing allowed per round. ResetActions copies this into carRemaining, and
        /// each chase frame spends it. carRemaining starts at 0, so no chase can start until
        /// ResetActions has run.
        /// </summary>
        [SerializeField] float carInterest = 45f;
        float carRemaining;
        /// <summary>
        /// clock counts seconds in the current mode; lostCar counts consecutive chase seconds in
        /// which the car is neither seen nor heard.
        /// </summary>
        float clock, lostCar;
        bool carChase;
        ICatStageAction activeAction;

        public ICatStageAction ActiveAction => activeAction;
        public bool IsAirborne => activeAction != null && activeAction.IsAirborne;
        public bool RequiresPhysicalLanding => activeAction != null && activeAction.RequiresPhysicalLanding;
        /// <summary>
        /// Busy in either mode; both start paths check this, which keeps the two modes mutually
        /// exclusive.
        /// </summary>
        public bool IsBusy => carChase || activeAction != null;
        public CatSetPiece CurrentCue => null;
        /// <summary>Always 0; each ICatStageAction tracks its own progress.</summary>
        public int Phase => 0;
        public float Elapsed => clock;
        public Transform PawTarget => paw;
        public bool IsCarChase => carChase;
        public float CarInterestRemaining => carRemaining;
        public string Label => carChase ? "Играет с машинкой" : "";
        public string Warning => "";

        public bool TryStart(CatSetPiece next) => false;

        /// <summary>
        /// Installs next before calling Begin, so ActiveAction is already set while Begin runs. If
        /// Begin returns false the slot is cleared and nothing else changes.
        /// </summary>
        public bool TryStart(ICatStageAction next)
        {
            if (next == null || !session.IsRunning || cat.IsPursuing || cat.IgnoresDistractions || IsBusy) return false;
            if (cat.GarlandAttack != null && cat.GarlandAttack.IsBusy && !cat.GarlandAttack.Interrupt()) return false;
            activeAction = next;
            if (!next.Begin(cat))
            {
                activeAction = null;
                return false;
            }
            // The clock restarts only after Begin succeeds, so a failed start leaves the previous
            // elapsed value.
            clock = 0;
            cat.BeginScript();
            return true;
        }

        void Awake()
        {
            // Hides every renderer under the paw at load, including those on inactive children.
            if (paw) foreach (Renderer r in paw.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        }

        /// <summary>
        /// Sight requires the car within 4.5 units, within 75 degrees of the cat's forward, and an
        /// unblocked line from 0.2 above the cat to 0.07 above the car, ignoring triggers. A car 3
        /// units dead ahead with nothing on layer 8 between them is seen; the same car directly
        /// behind (180 degrees) is not.
        /// </summary>
        public bool CanSeeCar()
        {
            if (!car || cat.IgnoresDistractions) return false;
            Vector3 difference = car.Position - cat.transform.position;
            return difference.magnitude < 4.5f && Vector3.Angle(cat.transform.forward, difference) < 75f &&
                !Physics.Linecast(cat.transform.position + Vector3.up * 0.2f, car.Position + Vector3.up * 0.07f, BlockerLayers, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Hearing ignores facing but works only while the car moves; the range matches sight, with
        /// slightly different ray heights.
        /// </summary>
        public bool CanHearCar()
        {
            return !cat.IgnoresDistractions && car && car.Moving && Vector3.Distance(cat.transform.position, car.Position) < 4.5f &&
                !Physics.Linecast(cat.transform.position + Vector3.up * 0.25f, car.Position + Vector3.up * 0.08f, BlockerLayers, QueryTriggerInteraction.Ignore);
        }

        public void StartCarChase()
        {
            // Also refuses once the interest budget is spent or while the cat is already
            // Distracted.
            if (!session.IsRunning || cat.IsPursuing || cat.IgnoresDistractions || !car || !car.Moving || IsBusy || carRemaining <= 0 || cat.State == CatState.Distracted) return;
            // A garland-bite window owns Miso until its own alert/return machinery finishes.
            if (cat.GarlandAttack != null && cat.GarlandAttack.IsBusy && !cat.GarlandAttack.Interrupt()) return;
            carChase = true;
            clock = lostCar = 0;
            cat.BeginScript();
            // Records the chase with the level director when one is assigned.
            if (session.Director) session.Director.Record("car_chase");
        }

        public void Tick()
        {
            // An active action takes precedence; the chase branch below is never reached while one
            // exists.
            if (activeAction != null)
            {
                if (!session.IsRunning) return;
                clock += Time.deltaTime;
                // A local copy ensures that, if activeAction is replaced or cleared during
                // action.Tick, the newer action is neither dropped nor has its script ended here.
                ICatStageAction action = activeAction;
                action.Tick(Time.deltaTime);
                if (action == activeAction && !action.Active)
                {
                    activeAction = null;
                    cat.EndScript();
                }
                return;
            }
            if (!carChase || !session.IsRunning) return;
            clock += Time.deltaTime; carRemaining = Mathf.Max(0, carRemaining - Time.deltaTime);
            // Resets whenever the moving car is seen or heard. A stopped or hidden car
            // accumulates, so 1.3 seconds of it exceeds the 1.2 limit below.
            lostCar = car.Moving && (CanSeeCar() || CanHearCar()) ? 0 : lostCar + Time.deltaTime;
            if (!car.Driving || carRemaining <= 0 || lostCar > 1.2f) { Finish(); return; }
            cat.Movement.GoTo(car.Position, true);
            // Within 0.23 units the cat stops, faces the car, and the car is paw-stopped. GoTo is
            // still reissued every frame before this check.
            if (Vector3.Distance(cat.transform.position, car.Position) < 0.23f) { cat.Movement.Stop(); cat.Movement.Face(car.Position); car.PawStop(); }
        }

        public void ResolveAnimatedPawContact(Vector3 visibleContact) { }

        /// <summary>
        /// Returns whether the stage is now free. An action that still needs a physical landing
        /// stays installed after CancelForPursuit, so IsBusy remains true and false is returned.
        /// </summary>
        public bool InterruptForDistraction(CatDistraction toy)
        {
            if (cat.IsPursuing) return false;
            if (activeAction != null)
            {
                activeAction.CancelForPursuit();
                if (!activeAction.RequiresPhysicalLanding) activeAction = null;
                return !IsBusy;
            }
            // A chase ends through Finish, which also calls cat.EndScript.
            if (carChase) { Finish(); return true; }
            return true;
        }

        /// <summary>
        /// Unlike Finish, this does not call cat.EndScript. It keeps any action that still requires
        /// a physical landing.
        /// </summary>
        public void CancelForPursuit()
        {
            carChase = false;
            clock = lostCar = 0;
            if (paw) paw.gameObject.SetActive(false);
            if (activeAction != null)
            {
                activeAction.CancelForPursuit();
                if (!activeAction.RequiresPhysicalLanding) activeAction = null;
            }
        }

        void Finish()
        {
            carChase = false;
            clock = lostCar = 0;
            if (paw) paw.gameObject.SetActive(false);
            cat.EndScript();
        }

        /// <summary>
        /// Drops any action regardless of landing, refills carRemaining from carInterest, and hides
        /// the paw both by renderer and by deactivation.
        /// </summary>
        public void ResetActions()
        {
            if (activeAction != null)
            {
                activeAction.Reset();
                activeAction = null;
            }
            carChase = false; clock = lostCar = 0; carRemaining = carInterest;
            if (paw)
            {
                foreach (Renderer r in paw.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                paw.gameObject.SetActive(false);
            }
        }
    }
}
