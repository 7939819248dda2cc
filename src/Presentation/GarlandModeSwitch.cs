using UnityEngine;

namespace SeldeTor.Presentation {
    public sealed class GarlandModeSwitch : MonoBehaviour, IPlayerInteraction {
        public GameSession session;
        public GarlandController garland;
        public Transform interactionPoint;
        public AudioSource audioSource;
        public AudioClip click;
        public int SwitchCount { get; private set; }
        public string DisplayName => "Режим гирлянды";
        public string ActionLabel => "Сменить свет";
        /// <summary>
        /// Ready only while the session runs, the player is in Walking mode and the garland still has
        /// health above zero.
        /// </summary>
        public bool IsReady => session.IsRunning && session.Player.Mode == PlayerMovementMode.Walking && garland.Health > 0;
        /// <summary>
        /// Reach is strictly less than 0.25 units from the interaction point to the eye.
        /// </summary>
        public bool CanReach(Vector3 eye) => Vector3.Distance(eye, interactionPoint.position) < 0.25f;

        /// <summary>
        /// Returns false with no effect when not ready or out of reach; only a successful cycle
        /// plays the click and counts.
        /// </summary>
        public bool TryActivate(Vector3 eye) {
            if (!IsReady || !CanReach(eye)) return false;
            garland.CycleMode();
            audioSource.PlayOneShot(click);
            SwitchCount++;
            return true;
        }
    }
}
