/*
 * Runs a player-triggered distraction that goes through an active phase, then a cooldown, then
 * back to ready, with an optional cap on uses. TryActivate checks reach first, and ActivateReady
 * then starts the timer and calls the subclass BeginMotion hook. Update, gated by the session
 * running, calls AnimateMotion each frame while active, calls EndMotion when the timer runs out,
 * and restores the moving visual when cooldown ends. The remaining, cooldownRemaining and uses
 * fields drive IsActive, IsReady and IsDepleted, which in turn pick the status ring colour.
 * Activated fires on each start, and Changed fires on starts, resets and every running frame.
 */
using System;
using UnityEngine;

namespace SeldeTor
{
    public abstract class CatDistraction : MonoBehaviour, IPlayerInteraction
    {
        [SerializeField] protected GameSession session;
        [SerializeField] private string displayName;
        [SerializeField] private string actionLabel;
        [SerializeField, Min(.01f)] private float interactionRadius = .24f;
        [SerializeField] private Renderer statusRing;
        [SerializeField] protected Transform movingVisual;
        [SerializeField] protected Transform[] route;
        [SerializeField] private Transform interactionPoint;
        [SerializeField, Min(.1f)] private float distractionDuration = 16f;
        [SerializeField, Min(.1f)] private float cooldown = 28f;
        /// <summary>
        /// Zero or a negative value means unlimited uses, because IsDepleted needs maxUses &gt; 0.
        /// </summary>
        [SerializeField] private int maxUses;
        [SerializeField] private LayerMask obstacles = 1 << 8;
        private int uses;
        private MaterialPropertyBlock properties;
        private Vector3 visualHome;
        private Quaternion visualRotation;
        private float remaining;
        private float cooldownRemaining;
        public event Action<CatDistraction> Activated;
        public event Action Changed;
        public string DisplayName => displayName;
        public string ActionLabel => actionLabel;
        public float InteractionRadius => interactionRadius;
        public virtual bool IsActive => remaining > 0f;
        /// <summary>
        /// A distraction is not ready while it is active, while cooling down, or once depleted.
        /// </summary>
        public virtual bool IsReady => remaining <= 0f && cooldownRemaining <= 0f && !IsDepleted;
        public bool IsDepleted => maxUses > 0 && uses >= maxUses;
        public float CooldownRemaining => cooldownRemaining;
        public float ActiveRemaining => remaining;
        public virtual UnityEngine.Vector3 CatTarget => movingVisual.position;
        /// <summary>
        /// Counts seconds since activation; for example, with a duration of 16 and 10 remaining it
        /// is 6. After expiry it stays at the full duration.
        /// </summary>
        protected float Elapsed => distractionDuration - remaining;
        public virtual DistractionKind Kind => DistractionKind.Mouse;
        /// <summary>
        /// With no interaction point set, the point falls back to 0.03 units above this transform.
        /// </summary>
        public UnityEngine.Vector3 InteractionPosition =>
            interactionPoint ? interactionPoint.position : transform.position + UnityEngine.Vector3.up * 0.03f;

        protected virtual void Awake()
        {
            visualHome = movingVisual.localPosition;
            visualRotation = movingVisual.localRotation;
            properties = new MaterialPropertyBlock();
        }

        public bool CanReach(UnityEngine.Vector3 position)
        {
            // Reach needs both the radius and a line to the player that no obstacle-layer collider
            // crosses; trigger colliders are ignored.
            return UnityEngine.Vector3.Distance(position, InteractionPosition) <= interactionRadius
                && !UnityEngine.Physics.Linecast(position, InteractionPosition, obstacles, QueryTriggerInteraction.Ignore);
        }

        public virtual bool TryActivate(UnityEngine.Vector3 playerPosition)
        {
            return CanReach(playerPosition) && ActivateReady();
        }

        protected bool ActivateReady()
        {
            // Subclasses can call this directly to skip the reach check. remaining is set before
            // BeginMotion, so Elapsed reads 0 there, and the ring then turns active.
            if (!session.IsRunning || !IsReady) return false;
            remaining = distractionDuration;
            uses++;
            BeginMotion();
            RefreshRing();
            NotifyActivated();
            return true;
        }

        protected void NotifyActivated()
        {
            Activated?.Invoke(this);
            Changed?.Invoke();
        }

        protected void NotifyChanged() { Changed?.Invoke(); }
        protected virtual void BeginMotion() { }
        protected virtual void EndMotion() { }
        protected abstract void AnimateMotion(float dt);

        protected virtual void Update()
        {
            if (!session.IsRunning) return;
            if (IsActive)
            {
                AnimateMotion(UnityEngine.Time.deltaTime);
                // AnimateMotion runs before the decrement, so the first frame sees Elapsed 0.
                remaining = UnityEngine.Mathf.Max(0f, remaining - UnityEngine.Time.deltaTime);
                if (!IsActive)
                {
                    EndMotion();
                    // Because of the else-if, cooldown starts counting down on the next frame, and
                    // the visual stays wherever the motion left it until cooldown finishes.
                    cooldownRemaining = cooldown;
                }
            }
            else if (cooldownRemaining > 0f)
            {
                cooldownRemaining = UnityEngine.Mathf.Max(0f, cooldownRemaining - UnityEngine.Time.deltaTime);
                if (cooldownRemaining <= 0f) RestoreVisual();
            }
            RefreshRing();
            // Changed is raised every running frame, even when nothing changed.
            Changed?.Invoke();
        }

        protected void FollowRoute(float speed)
        {
            if (route == null || route.Length == 0) return;
            float segment = Elapsed * speed;
            // speed is route points per second. For example, speed 0.5 at Elapsed 3 gives segment
            // 1.5, so the visual sits halfway between route[1] and route[2]; after the last point
            // it wraps back to route[0].
            int first = UnityEngine.Mathf.FloorToInt(segment) % route.Length;
            UnityEngine.Vector3 point = UnityEngine.Vector3.Lerp(route[first].position, route[(first + 1) % route.Length].position, segment % 1f);
            UnityEngine.Vector3 direction = point - movingVisual.position; direction.y = 0f;
            // The y component is zeroed so the visual only turns about the vertical axis, and the
            // threshold avoids LookRotation on a zero vector when it is not moving.
            if (direction.sqrMagnitude > .00000001f) movingVisual.rotation = UnityEngine.Quaternion.LookRotation(direction);
            movingVisual.position = point;
        }

        private void RestoreVisual()
        {
            // RestoreVisual calls EndMotion too, so EndMotion runs once at expiry and again when
            // cooldown ends.
            movingVisual.localPosition = visualHome;
            movingVisual.localRotation = visualRotation;
            EndMotion();
        }

        public virtual void ResetDistraction()
        {
            // Unlike Update, this works even when the session is not running, and it clears the
            // use count.
            remaining = cooldownRemaining = 0f;
            uses = 0;
            RestoreVisual();
            RefreshRing();
            Changed?.Invoke();
        }

        private void RefreshRing()
        {
            // Orange means active, teal means ready, and grey covers both cooldown and depletion.
            // Emission is boosted 1.8x only while active.
            UnityEngine.Color color = IsActive ? new UnityEngine.Color(1f, .65f, .13f)
                : IsReady ? new UnityEngine.Color(.20f, .90f, .70f) : new UnityEngine.Color(.24f, .29f, .34f);
            properties.SetColor("_BaseColor", color);
            properties.SetColor("_EmissionColor", color * (IsActive ? 1.8f : .3f));
            statusRing.SetPropertyBlock(properties);
        }

        private void OnDrawGizmosSelected()
        {
            UnityEngine.Gizmos.color = UnityEngine.Color.cyan;
            UnityEngine.Gizmos.DrawWireSphere(transform.position, interactionRadius);
            // The route is drawn as a closed loop, matching the wrap-around in FollowRoute.
            if (route == null || route.Length < 2) return;
            for (int i = 0; i < route.Length; i++)
                if (route[i] && route[(i + 1) % route.Length])
                    UnityEngine.Gizmos.DrawLine(route[i].position, route[(i + 1) % route.Length].position);
        }
    }
}
