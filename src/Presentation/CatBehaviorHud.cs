/*
 * Shows one icon for the cat's current behaviour in a canvas group that never takes input and is
 * visible only while the session runs. Each LateUpdate, Resolve maps the cat's state to an icon by
 * priority. When the icon changes, the old sprite moves to the previous image and the new one
 * fades in over fadeDuration on unscaled time, while Noticed switches at once. The session's
 * Changed event also sets the alpha between frames.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SeldeTor.Presentation
{
    public sealed class CatBehaviorHud : MonoBehaviour
    {
        public GameSession session;
        public CanvasGroup group;
        public Image current, previous;
        public Sprite interested, preparing, noticed, attacking, distracted;
        public float fadeDuration = .12f;
        float fadeClock;
        bool initialized;

        public CatBehaviorIcon Displayed { get; private set; }

        public bool Showing => group && group.alpha > 0f;

        void OnEnable() { if (session) session.Changed += SessionChanged; }
        void OnDisable() { if (session) session.Changed -= SessionChanged; }
        void SessionChanged() { if (group) group.alpha = session && session.IsRunning ? 1f : 0f; }

        /// <summary>
        /// Noticed wins over everything; a tutorial book action counts as Distracted even when it
        /// is not active.
        /// </summary>
        public CatBehaviorIcon Resolve()
        {
            var cat = session.Cat;
            if (cat.IsPursuing || cat.State == CatState.ChasePlayer || cat.State == CatState.Suspicious)
                return CatBehaviorIcon.Noticed;
            var stageAction = cat.CurrentScriptedAction;
            if (stageAction is SeldeTor.Tutorial.TutorialBookAction)
                return CatBehaviorIcon.Distracted;
            if (stageAction != null && stageAction.Active)
            {
                if (stageAction.AnimationKey == "Cat_PrepareJump") return CatBehaviorIcon.Preparing;
                // An active scripted action counts as an attack when airborne or when its paw
                // weight exceeds .01.
                return stageAction.IsAirborne || stageAction.PawWeight > .01f
                    ? CatBehaviorIcon.Attacking
                    : CatBehaviorIcon.Distracted;
            }
            if (cat.GarlandAttack && cat.GarlandAttack.IsBusy || cat.State == CatState.AttackGarland)
                return CatBehaviorIcon.Attacking;
            if (cat.State == CatState.PrepareAttack) return CatBehaviorIcon.Preparing;
            if (cat.State == CatState.Distracted) return CatBehaviorIcon.Distracted;
            return CatBehaviorIcon.Interested;
        }

        Sprite SpriteFor(CatBehaviorIcon icon) => icon switch
        {
            CatBehaviorIcon.Attacking => attacking,
            CatBehaviorIcon.Noticed => noticed,
            CatBehaviorIcon.Distracted => distracted,
            CatBehaviorIcon.Preparing => preparing,
            _ => interested
        };

        void LateUpdate()
        {
            if (!session || !group) return;
            bool running = session.IsRunning;
            group.alpha = running ? 1f : 0f;
            group.blocksRaycasts = false;
            group.interactable = false;
            if (!running) return;

            var resolved = Resolve();
            if (!initialized || resolved != Displayed)
            {
                // On the first update there is no earlier sprite to fade out.
                previous.sprite = initialized ? current.sprite : null;
                previous.enabled = initialized && resolved != CatBehaviorIcon.Noticed;
                Displayed = resolved;
                current.sprite = SpriteFor(resolved);
                // For Noticed, the clock starts full, so the blend is 1 at once and no crossfade
                // plays.
                fadeClock = resolved == CatBehaviorIcon.Noticed ? fadeDuration : 0f;
                initialized = true;
            }
            // Unscaled time keeps the fade running when the time scale is 0.
            fadeClock = Mathf.Min(fadeDuration, fadeClock + Time.unscaledDeltaTime);
            // A zero duration shows the new icon at full opacity at once.
            float blend = fadeDuration > 0f ? Mathf.SmoothStep(0f, 1f, fadeClock / fadeDuration) : 1f;
            current.color = new Color(1f, 1f, 1f, blend);
            previous.color = new Color(1f, 1f, 1f, 1f - blend);
            if (blend >= 1f) previous.enabled = false;
        }
    }
}
