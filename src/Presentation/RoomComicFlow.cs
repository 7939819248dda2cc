/*
 * Coordinates the intro and ending comics, the level plan, the HUD, input, cameras and the cursor
 * around the session state. EnterLevel returns the session to Menu, plays the intro if enabled,
 * then shows the plan, and StartGame runs only once the plan finishes or when there is none.
 * Blocking recomputes whether a comic or the plan is on screen. ApplyContext then derives all HUD,
 * input, camera and cursor settings from that flag and the session state, so it is called after
 * every change.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SeldeTor.Presentation
{
    /// <summary>
    /// Order 100 places this component's event functions after those of components at the default
    /// order 0.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class RoomComicFlow : MonoBehaviour
    {
        public GameSession session;
        public ComicSequenceController sequence;
        public Canvas hud;
        public GraphicRaycaster hudRaycaster;
        public GameInput gameplayInput;
        public ProductionCredits credits;
        public CozyMenuController menu;
        public LevelPlanUI plan;
        public bool playIntro = true, playEnding = true;
        bool suppressed, blocked;
        /// <summary>
        /// State seen at the previous Changed, so the ending starts only on the transition into
        /// Won.
        /// </summary>
        SessionState previous;
        /// <summary>
        /// True while the intro of an entered level plays, so a Menu-state Changed does not cancel
        /// that intro.
        /// </summary>
        bool enteringLevel;

        public bool IsBlocking => blocked;

        void OnEnable()
        {
            if (session) session.Changed += Changed;
            if (sequence) sequence.BlockingChanged += Blocking;
            if (plan) plan.BlockingChanged += Blocking;
            if (menu)
            {
                menu.EnterLevelRequested += EnterLevel;
                menu.ReturnToMainRequested += ReturnToMenu;
                menu.ViewChanged += ApplyContext;
                menu.Settings.SensitivityChanged += session.Player.View.SetSensitivity;
                menu.Settings.InvertYChanged += session.Player.View.SetInvertY;
            }
        }

        void OnDisable()
        {
            if (session) session.Changed -= Changed;
            if (menu)
            {
                menu.EnterLevelRequested -= EnterLevel;
                menu.ReturnToMainRequested -= ReturnToMenu;
                menu.ViewChanged -= ApplyContext;
                menu.Settings.SensitivityChanged -= session.Player.View.SetSensitivity;
                menu.Settings.InvertYChanged -= session.Player.View.SetInvertY;
            }
            if (plan) { plan.BlockingChanged -= Blocking; plan.Cancel(); }
            if (sequence) { sequence.BlockingChanged -= Blocking; sequence.CancelImmediate(); }
            Blocking(false);
        }

        void Start()
        {
            if (menu) menu.Settings.ApplyCurrent();
            ApplyContext();
        }

        public void EnterLevel()
        {
            // Requests made while blocked or during a comic are ignored.
            if (blocked || (sequence && sequence.IsShowing)) return;
            if (!playIntro) { session.ReturnToMenu(); ShowPlanOrStart(); return; }
            // The session goes back to Menu first, so the timer does not run behind the intro.
            session.ReturnToMenu();
            enteringLevel = true;
            // With no sequence, or if it refuses to begin, the plan or game starts at once instead
            // of from the intro's callback.
            if (!sequence || !sequence.BeginIntro(ShowPlanOrStart)) ShowPlanOrStart();
        }

        void ShowPlanOrStart()
        {
            enteringLevel = false;
            // A successful Show defers StartGame to the plan's callback; otherwise the game starts
            // immediately.
            if (plan && plan.Show(() => { session.StartGame(); ApplyContext(); })) { ApplyContext(); return; }
            session.StartGame(); ApplyContext();
        }

        public void ReturnToMenu()
        {
            enteringLevel = false;
            if (plan) plan.Cancel();
            if (sequence) sequence.CancelImmediate();
            session.ReturnToMenu(); ApplyContext();
        }

        void Changed()
        {
            // A running session cancels any comic. At Menu the comic is cancelled only when it is
            // not the intro of a level being entered.
            if (session.IsRunning && sequence && sequence.IsShowing) { enteringLevel = false; sequence.CancelImmediate(); }
            if (session.State == SessionState.Menu && sequence && sequence.IsShowing && !enteringLevel) sequence.CancelImmediate();
            if (playEnding && !suppressed && session.State == SessionState.Won && previous != SessionState.Won && sequence)
                sequence.BeginEnding(null);
            previous = session.State; ApplyContext();
        }

        void Blocking(bool value)
        {
            // The argument is ignored: both sources are rechecked, so one closing cannot clear a
            // block still held by the other.
            blocked = (sequence && sequence.IsShowing) || (plan && plan.IsShowing);
            if (menu) menu.SetComicBlocking(blocked);
            ApplyContext();
        }

        public void ApplyContext()
        {
            if (!session) return;
            bool play = session.IsRunning && !blocked;
            if (hud) hud.enabled = session.State == SessionState.Running && !blocked;
            if (hudRaycaster) hudRaycaster.enabled = play;
            // Input stays enabled while paused as well as while running, but never under an
            // overlay.
            if (gameplayInput) gameplayInput.enabled = !blocked && (session.IsRunning || session.State == SessionState.Paused);
            if (credits) credits.enabled = false;
            bool showMenu = menu && session.State == SessionState.Menu;
            // The preview camera is on only at Menu, and the player's camera is on whenever the
            // menu is not shown.
            if (menu && menu.PreviewCamera) menu.PreviewCamera.enabled = showMenu;
            if (session.Player && session.Player.View)
                session.Player.View.GetComponent<Camera>().enabled = !showMenu;
            Cursor.lockState = play ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !play;
        }

        public void SuppressForAutomatedReview()
        {
            // Turns the ending comic off for the rest of this component's life, cancels any comic
            // now and recomputes blocking; sequence must be assigned.
            suppressed = true;
            sequence.CancelImmediate();
            Blocking(false);
        }
    }
}
