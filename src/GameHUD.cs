/*
 * Keeps the on-screen HUD in step with the session. Refresh recomputes every widget from the
 * current session, garland and interactor state. It runs once in Start and again whenever any of
 * their Changed events fires. Most text widgets are forced hidden; only the timer, health pips,
 * reticle and action prompt can appear. The health text becomes the host of a GarlandHealthPips
 * component, whose rect also serves as HealthTarget.
 */
using UnityEngine;
using UnityEngine.UI;
using SeldeTor.Presentation;

namespace SeldeTor
{
    /// <summary>Minimal floating READY pips, aim reticle and presence-gated interaction label.</summary>
    public sealed class GameHUD : MonoBehaviour
    {
        [SerializeField] GameSession session;
        [SerializeField] PlayerInteractor interactor;
        [SerializeField] Text timer, health, catState, detection, warning, prompt, toyStatus;
        [SerializeField] Image suspicionFill, reticle;
        [SerializeField] GameObject overlay;
        [SerializeField] Text overlayTitle, overlayBody;
        [SerializeField] Text primaryLabel; // retained for Unity YAML compatibility
        [SerializeField] Button primaryButton, restartButton;
        GarlandHealthPips pips;
        public GarlandHealthPips HealthPips => pips;
        /// <summary>
        /// Prefers the pips' target, then the health text's rect, otherwise null.
        /// </summary>
        public RectTransform HealthTarget => pips && pips.Target ? pips.Target : health ? health.rectTransform : null;
        public RectTransform TimerTarget => timer ? timer.rectTransform : null;
        public bool TutorialTimerPreview { get; private set; }
        /// <summary>
        /// Refreshes only on a real change, so repeated calls with the same value do nothing.
        /// </summary>
        public void SetTutorialTimerPreview(bool value) { if (TutorialTimerPreview == value) return; TutorialTimerPreview = value; Refresh(); }

        void Awake()
        {
            // Without a health text or a session no pips are created, and HealthPips stays null.
            if (!health || !session) return;
            pips = health.GetComponent<GarlandHealthPips>();
            // Reuses a pips component already on the health object or adds one, sized to the
            // garland's maximum health. The text is disabled so that only the pips render.
            if (!pips) pips = health.gameObject.AddComponent<GarlandHealthPips>();
            pips.Configure(session.Garland.MaxHealth);
            health.enabled = false;
        }

        void OnEnable()
        {
            if (!session) return;
            session.Changed += Refresh;
            // The garland is optional here, so its subscription is guarded; OnDisable mirrors
            // these checks when unsubscribing.
            if (session.Garland) session.Garland.Changed += Refresh;
            if (interactor) interactor.Changed += Refresh;
        }
        void Start()
        {
            Refresh();
        }
        void OnDisable()
        {
            if (session) { session.Changed -= Refresh; if (session.Garland) session.Garland.Changed -= Refresh; }
            if (interactor) interactor.Changed -= Refresh;
        }
        /// <summary>
        /// Changes the GameObject only when its active state differs, and ignores null components.
        /// </summary>
        static void Visible(Component component, bool visible)
        {
            if (component && component.gameObject.activeSelf != visible) component.gameObject.SetActive(visible);
        }
        public void Refresh()
        {
            if (!session) return;
            // running also excludes a reading pause, while play checks only the Running state.
            // During a reading pause the timer and health therefore stay visible while the reticle
            // and prompt hide.
            bool running = session.IsRunning, play = session.State == SessionState.Running;
            Visible(timer, play && (session.TimerWinsLevel || TutorialTimerPreview));
            Visible(health, play);
            // Stage action messages are disabled.
            Visible(reticle, running); Visible(prompt, running); Visible(catState, false); Visible(detection, false); Visible(warning, false); Visible(toyStatus, false);
            if (suspicionFill) suspicionFill.transform.parent.gameObject.SetActive(false);
            if (overlay) overlay.SetActive(false);
            // Widget contents are updated only in Running state; otherwise the hidden widgets keep
            // their last values.
            if (!play) return;
            // Rounded up, so the display reads 00:00 only when Remaining is exactly 0. For
            // example, 61.2 seconds becomes 62 and shows 01:02.
            int seconds = Mathf.CeilToInt(session.Remaining);
            if (timer) timer.text = $"{seconds / 60:00}:{seconds % 60:00}";
            if (health)
            {
                int current = Mathf.Clamp(session.Garland.Health, 0, session.Garland.MaxHealth);
                // With 2 of 3 health this builds two filled circles and one dimmed empty circle.
                // The text stays disabled; the pips carry the visuals.
                health.text = new string('●', current) + "<color=#536373>" + new string('○', session.Garland.MaxHealth - current) + "</color>";
                health.enabled = false;
                if (pips) pips.Refresh(current, session.Garland.MaxHealth);
            }
            if (reticle)
            {
                reticle.color = interactor && interactor.CanInteract ? new Color(1, 0.84f, 0.52f) : Color.white;
            }
            if (prompt)
            {
                prompt.text = ObjectAction();
            }
        }

        /// <summary>
        /// Prompt priority: the car and climbing labels come first, and any other non-walking mode
        /// gives nothing. Next comes a ready focused interaction, then the laser pointer's label,
        /// chosen by whether it is held, once the pointer is acquired.
        /// </summary>
        string ObjectAction()
        {
            if (session.Player.Mode == PlayerMovementMode.Car) return "Выйти из машинки";
            if (session.Player.Mode == PlayerMovementMode.Climbing) return "Отпустить край";
            if (session.Player.Mode != PlayerMovementMode.Walking) return string.Empty;
            IPlayerInteraction target = interactor ? interactor.Focus : null;
            if (target != null && target.IsReady) return Clean(target.DisplayName) + " — " + Clean(target.ActionLabel);
            LevelDirector director = session.Director;
            if (director && director.Laser && director.Laser.Acquired)
                return !director.Laser.Held ? "Достать указку" : "Убрать указку";
            return string.Empty;
        }

        /// <summary>
        /// Strips the literal "[ E ]" and "[E]" key hints and trims; null or empty input becomes
        /// empty.
        /// </summary>
        static string Clean(string value)
            => string.IsNullOrEmpty(value) ? string.Empty : value.Replace("[ E ]", "").Replace("[E]", "").Trim();
    }
}
