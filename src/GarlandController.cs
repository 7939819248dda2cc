/*
 * Models the garland's health and drives its bulb lighting from it. Damage lands only after
 * TryPawContact or TryChewContact authorizes a single hit. Paw hits can lower health only down to
 * 1; only a long enough chew at the contact point removes the last point, after which the session
 * is told the garland is destroyed. Each frame, Update advances a material clock and Refresh
 * evaluates the bulbs, halos, wire glow and soft pool lights. It does this through the static
 * EvaluateBulbVisual, which combines one of three animation modes, a damage-flash dip and a
 * health-based blackout.
 */
using System;
using UnityEngine;

namespace SeldeTor
{
    public sealed class GarlandController : MonoBehaviour
    {
        /// <summary>
        /// ResetGarland also clamps this to at least 3.
        /// </summary>
        [SerializeField, Min(3)] int maxHealth = 3;
        [SerializeField] GameSession session;
        [SerializeField] Renderer[] bulbs;
        /// <summary>
        /// Bulbs whose colour and brightness the soft pool lights copy; pools beyond this array
        /// fall back to every fifth bulb.
        /// </summary>
        [SerializeField] int[] softPoolBulbIndices = { 0, 5, 10, 15, 20 };
        [SerializeField] int wireGlowBulbIndex = 12;
        [SerializeField] Light glow;
        [SerializeField] Light[] softPools;
        [SerializeField, Min(0)] float wireGlowIntensity;
        [SerializeField] Renderer[] bulbHalos;
        [SerializeField, Min(0)] float softPoolIntensity = 0.003f, bulbEmission = 1.8f;
        [SerializeField] ParticleSystem sparks;
        [SerializeField] GarlandBreakSequence breakSequence;
        MaterialPropertyBlock properties;
        float flash;
        float phaseTime;
        /// <summary>
        /// Set by the Try methods just before Damage and cleared by it, so a Damage call without a
        /// prior successful Try does nothing.
        /// </summary>
        bool authorizedContact;

        public event Action Changed;
        public int Health { get; private set; }
        public int MaxHealth => maxHealth;
        public int Mode { get; private set; }
        /// <summary>Monotonic material time.</summary>
        public float VisualTime => phaseTime;
        public GarlandBreakSequence BreakSequence => breakSequence;
        public Renderer[] Bulbs => bulbs;

        public static Color BulbTint(int index)
        {
            // The double modulo keeps negative indices in 0..3 (for example, -1 maps to 3), so
            // tints cycle through four colours.
            switch (((index % 4) + 4) % 4)
            {
                case 0: return new Color(1f, 0.16f, 0.10f);
                case 1: return new Color(0.12f, 0.92f, 0.28f);
                case 2: return new Color(0.16f, 0.36f, 1f);
                default: return new Color(1f, 0.80f, 0.12f);
            }
        }

        /// <summary>Visible paw touch point on the wire.</summary>
        public Vector3 ContactTarget {
            get {
                // Without a break sequence, the centre of the fourth bulb's bounds is used, or the
                // last bulb's if there are fewer than four.
                if (!breakSequence) return bulbs[Mathf.Min(3, bulbs.Length - 1)].bounds.center;
                return breakSequence.ContactTarget;
            }
        }

        void Awake() => properties = new MaterialPropertyBlock();
        public void CycleMode()
        {
            // Cycles 0, 1, 2 and back, refreshing immediately instead of waiting for Update.
            Mode = (Mode + 1) % 3;
            Refresh();
            Changed?.Invoke();
        }

        public void ResetGarland()
        {
            maxHealth = Mathf.Max(3, maxHealth); Health = maxHealth; Mode = 0;
            flash = 0f; phaseTime = 0f; authorizedContact = false;
            if (breakSequence) breakSequence.ResetGeometry();
            if (sparks) sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            Refresh();
            Changed?.Invoke();
        }

        /// <summary>Consume one authorized paw-contact window.</summary>
        public bool TryPawContact(Vector3 visiblePaw, float radius)
        {
            // A paw cannot take the last health point. The tolerance is the smaller of radius and
            // 0.04, so a radius of 0.1 still requires 0.04.
            if (!session.IsRunning || Health <= 1 || Vector3.Distance(visiblePaw, ContactTarget) > Mathf.Min(0.04f, radius)) return false;
            authorizedContact = true;
            Damage();
            return true;
        }

        /// <summary>Final destructive bite.</summary>
        public bool TryChewContact(Vector3 visibleMouth, float elapsed, float required)
        {
            // Applies only at the final point. Elapsed must reach at least 1.5 seconds even if
            // required is smaller, and the mouth must be within 0.045 of the contact target.
            if (!session.IsRunning || Health != 1 || elapsed < Mathf.Max(1.5f, required) || Vector3.Distance(visibleMouth, ContactTarget) > 0.045f) return false;
            authorizedContact = true;
            Damage();
            return true;
        }

        public void Damage()
        {
            if (!authorizedContact || !session.IsRunning || Health <= 0) return;
            authorizedContact = false;
            Health--;
            flash = 0.45f;
            if (sparks) { sparks.transform.position = ContactTarget; sparks.Play(); }
            // Stage 3 at 0 health, 2 at 1, 1 whenever below maximum, otherwise 0; with a maximum
            // of 3, dropping to 2 gives stage 1.
            if (breakSequence) breakSequence.SetDamageStage(Health <= 0 ? 3 : Health == 1 ? 2 : Health < maxHealth ? 1 : 0);
            Refresh();
            Changed?.Invoke();
            // Notifying the session last means its listeners already see Health at 0 and the final
            // visuals.
            if (Health == 0) session.GarlandDestroyed();
        }

        void Update()
        {
            // Animates while running, and also in the menu on unscaled time because timeScale is 0
            // there. Paused and ended states freeze the animation.
            if (!session.IsRunning && session.State != SessionState.Menu) return;
            float dt = session.IsRunning ? Time.deltaTime : Time.unscaledDeltaTime;
            phaseTime += dt; flash = Mathf.Max(0, flash - dt);
            Refresh();
        }

        /// <summary>Non-allocating deterministic evaluator.</summary>
        public void EvaluateBulbVisual(int index, float time, out Color tint, out float brightness)
        {
            EvaluateBulbVisual(index, time, Mode, Health, maxHealth, bulbs.Length, flash, out tint, out brightness);
        }

        public static void EvaluateBulbVisual(int index, float time, int mode, int health, int maximumHealth, int bulbCount, float damageFlashRemaining, out Color tint, out float brightness)
        {
            tint = BulbTint(index);
            time = Mathf.Max(0, time);
            // Normalizes the mode to 0..2, even for negative values.
            switch (((mode % 3) + 3) % 3)
            {
                // Mode 0: a cosine wave travels along the string with a 4.2-second period, shifted
                // by 1/12 of a cycle per bulb; brightness ranges from 0.40 to 1.0.
                case 0: brightness = 0.40f + 0.60f * (0.5f + 0.5f * Mathf.Cos(2 * Mathf.PI * (time / 4.2f - index / 12f))); break;
                case 1:
                {
                    // Mode 1: three Gaussian pulses a third of the string apart move 3 bulbs per
                    // second. Distance is wrapped into -count/2..count/2 so the pulses loop past
                    // the ends, and the summed envelope is clamped to 1.
                    float count = Mathf.Max(1, bulbCount), envelope = 0;
                    for (int repeat = 0; repeat < 3; repeat++)
                    {
                        float distance = Mathf.Repeat(index - time * 3f - repeat * count / 3f + count * .5f, count) - count * .5f;
                        envelope += Mathf.Exp(-.5f * distance * distance / 1.21f);
                    }
                    brightness = .18f + .82f * Mathf.Clamp01(envelope);
                    break;
                }
                default:
                {
                    // Mode 2: each bulb twinkles with its own period, between 2.4 and 4.1 seconds,
                    // and its own phase, smoothed and kept between 0.5 and 1.0.
                    float period = 2.4f + 1.7f * (.5f + .5f * Mathf.Sin(index * 1.618034f));
                    float shimmer = .5f + .5f * Mathf.Sin(2 * Mathf.PI * time / period + index * 2.399963f);
                    brightness = .5f + .5f * Mathf.SmoothStep(0, 1, shimmer);
                    break;
                }
            }
            if (damageFlashRemaining > 0)
            {
                // The dip follows a half sine. At 0.225 seconds remaining, progress is 0.5 and
                // brightness is scaled by 0.45; it returns to full at both ends.
                float progress = 1 - Mathf.Clamp01(damageFlashRemaining / .45f);
                brightness *= 1 - .55f * Mathf.Sin(Mathf.PI * progress);
            }
            // Bulbs whose index modulo the maximum health is at or above health go dark. With a
            // maximum of 3 and health 2, bulbs 2, 5, 8 and so on are off. Out-of-range indices and
            // zero health darken the bulb entirely.
            if (index < 0 || index >= bulbCount || maximumHealth < 1 || health <= 0 || index % maximumHealth >= health) brightness = 0;
        }

        void Refresh()
        {
            if (properties == null) properties = new MaterialPropertyBlock();
            for (int i = 0; i < bulbs.Length; i++)
            {
                if (!bulbs[i]) continue;
                Color tint; float amount;
                EvaluateBulbVisual(i, phaseTime, out tint, out amount);
                // Zero brightness marks a dead bulb, which gets a dark grey base and no emission.
                bool live = amount > 0f;
                // Reads the renderer's existing block first, so its other properties survive.
                bulbs[i].GetPropertyBlock(properties);
                properties.SetColor("_BaseColor", live ? tint : new Color(.12f, .13f, .14f));
                properties.SetColor("_EmissionColor", live ? tint * (bulbEmission * amount) : Color.black);
                bulbs[i].SetPropertyBlock(properties);
                // A cheap emissive halo sheath.
                if (bulbHalos != null && i < bulbHalos.Length && bulbHalos[i])
                {
                    // The halo reuses the same block with alpha 0.22 times brightness, so a dead
                    // bulb's halo is transparent.
                    properties.SetColor("_BaseColor", new Color(tint.r, tint.g, tint.b, 0.22f * amount));
                    bulbHalos[i].SetPropertyBlock(properties);
                }
            }
            if (glow)
            {
                // Clamped so that an out-of-range inspector index still maps to a bulb.
                int wireIndex = Mathf.Clamp(wireGlowBulbIndex, 0, bulbs.Length - 1);
                Color tint; float amount;
                EvaluateBulbVisual(wireIndex, phaseTime, out tint, out amount);
                glow.enabled = amount > 0f;
                glow.color = tint;
                glow.intensity = wireGlowIntensity * amount;
            }
            if (softPools != null)
            {
                for (int i = 0; i < softPools.Length; i++)
                {
                    Light pool = softPools[i]; if (!pool) continue;
                    int bulb = Mathf.Clamp(softPoolBulbIndices != null && i < softPoolBulbIndices.Length ? softPoolBulbIndices[i] : i * 5, 0, bulbs.Length - 1);
                    Color tint; float amount;
                    EvaluateBulbVisual(bulb, phaseTime, out tint, out amount);
                    pool.enabled = amount > 0f;
                    pool.color = tint;
                    pool.intensity = softPoolIntensity * amount;
                }
            }
        }
    }
}
