/*
 * Plays the room's sound effects and tallies each play by role in Played. Mouse and food
 * activations arrive through each distraction's Activated event, ball impacts come through
 * BallImpact, and Update starts or stops the eating loop only when the cat's eating state flips. A
 * return to Menu or a restart, seen through session.Changed, silences every source and clears the
 * tallies.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeldeTor.Presentation
{
    public sealed class RoomAudioDirector : MonoBehaviour
    {
        public GameSession session;
        public AudioClip ball, mouse, foodPour, eating;
        public AudioSource effects, mouseSource, eatingSource;
        public readonly Dictionary<string, int> Played = new Dictionary<string, int>();
        /// <summary>
        /// Remaining as of the previous Changed call; a rise against it signals a restart.
        /// </summary>
        float lastRemaining;
        bool wasEating;

        void OnEnable()
        {
            foreach (var c in session.Distractions) c.Activated += Activated;
            session.Changed += Changed;
        }

        void OnDisable()
        {
            if (session) 
            { 
                foreach (var c in session.Distractions) if (c) c.Activated -= Activated; 
                session.Changed -= Changed; 
            }
        }

        void Count(string role)
        {
            // A missing key leaves c at 0, so the first play stores 1.
            Played.TryGetValue(role, out int c); Played[role] = c + 1;
        }

        /// <summary>
        /// Only Mouse and Food kinds make a sound here; any other kind is ignored.
        /// </summary>
        void Activated(CatDistraction toy)
        {
            if (toy.Kind == DistractionKind.Mouse) 
            { 
                mouseSource.transform.position = toy.CatTarget; 
                mouseSource.Play(); 
                Count("mouse"); 
                return; 
            }
            if (toy.Kind == DistractionKind.Food) 
            { 
                effects.transform.position = toy.InteractionPosition; 
                effects.PlayOneShot(foodPour); 
                Count("food-pour"); 
            }
        }

        void Changed()
        {
            // Remaining only counts down during a run, so a jump of more than half a second means
            // a restart. Menu or a restart silences every source and clears the play counts.
            if (session.State == SessionState.Menu || (session.IsRunning && session.Remaining > lastRemaining + 0.5f))
            {
                effects.Stop(); 
                mouseSource.Stop(); 
                eatingSource.Stop(); 
                wasEating = false; 
                Played.Clear();
            }
            lastRemaining = session.Remaining;
        }

        public void BallImpact(Vector3 point)
        {
            effects.transform.position = point; 
            effects.PlayOneShot(ball); 
            Count("ball-impact");
        }

        void Update()
        {
            if (!session.IsRunning) return;
            var cat = session.Cat; 
            var toy = cat.CurrentDistraction;
            // Eating means the cat is distracted by food and within 0.26 units of its target. At
            // 0.3 units away it is still approaching, so no sound plays.
            bool eating = cat.State == CatState.Distracted && toy && toy.Kind == DistractionKind.Food && Vector3.Distance(cat.transform.position, toy.CatTarget) < 0.26f;
            if (eating && !wasEating) { eatingSource.Play(); Count("cat-eating"); }
            if (!eating && wasEating) eatingSource.Stop();
            wasEating = eating;
            // Takes the first Mouse distraction. While it is active the source follows it;
            // otherwise a still-playing mouse sound is stopped.
            var mouse = System.Array.Find(session.Distractions, x => x.Kind == DistractionKind.Mouse);
            if (mouse && mouse.IsActive) mouseSource.transform.position = mouse.CatTarget; else if (mouseSource.isPlaying) mouseSource.Stop();
        }
    }
}
