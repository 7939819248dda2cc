/*
 * Makes a hinged door that the player can open and close. TryActivate toggles Open and plays the
 * door sound, and Update eases the hinge toward -96° when open or 0° when closed at 62° per
 * second. When the session reaches Won, the door opens once by itself with a sound that ignores
 * listener pause. Menu or a restart closes it instantly.
 */
using UnityEngine;

namespace SeldeTor.Presentation
{
    public sealed class RoomDoor : MonoBehaviour, IPlayerInteraction, ILevelReset
    {
        public GameSession session;
        public Transform hinge, interactionPoint;
        public AudioSource audioSource;
        public AudioClip doorSound;
        /// <summary>
        /// Hinge rotation at Awake; the swing is applied as a turn about world up on top of it.
        /// </summary>
        Quaternion closed;
        float angle;
        float lastRemaining;
        public bool Open { get; private set; }
        public bool ArrivalPlayed { get; private set; }
        public int SoundCount { get; private set; }

        public string DisplayName => "Дверь в прихожую";
        public string ActionLabel => Open ? "Закрыть дверь" : "Открыть дверь";
        public bool IsReady => isActiveAndEnabled && session.IsRunning && session.Player.Mode == SeldeTor.PlayerMovementMode.Walking;
        public bool CanReach(Vector3 eye) => Vector3.Distance(eye, interactionPoint.position) < 0.25f;

        void Awake()
        {
            closed = hinge.rotation;
            lastRemaining = session.Remaining;
        }

        void OnEnable() => session.Changed += Changed;
        void OnDisable() { if (session) session.Changed -= Changed; }

        void Changed()
        {
            // Same restart rule as the jar: Menu, or Remaining rising by more than 0.5 s.
            if (session.State == SessionState.Menu || (session.IsRunning && session.Remaining > lastRemaining + 0.5f)) ResetLevelObject();
            if (session.State == SessionState.Won && !ArrivalPlayed)
            {
                ArrivalPlayed = true;
                Open = true;
                // The arrival sound keeps playing under a paused AudioListener; TryActivate and
                // reset turn this back off.
                audioSource.ignoreListenerPause = true;
                Sound();
            }
            lastRemaining = session.Remaining;
        }

        void Sound()
        {
            // Stopping first keeps two door clips from overlapping; SoundCount counts each play.
            audioSource.Stop();
            audioSource.PlayOneShot(doorSound);
            SoundCount++;
        }

        public bool TryActivate(Vector3 eye)
        {
            if (!IsReady || !CanReach(eye)) return false;
            Open = !Open;
            audioSource.ignoreListenerPause = false;
            Sound();
            return true;
        }

        void Update()
        {
            if (!session.IsRunning && session.State != SessionState.Won) return;
            // In Won the swing uses unscaled time, so it still moves at a time scale of zero. At
            // 60 fps one frame moves about 1.03°, so a full 96° swing takes about 1.55 s.
            float dt = session.State == SessionState.Won ? Time.unscaledDeltaTime : Time.deltaTime;
            angle = Mathf.MoveTowards(angle, Open ? -96f : 0f, dt * 62f);
            hinge.rotation = Quaternion.AngleAxis(angle, Vector3.up) * closed;
        }

        public void ResetLevelObject()
        {
            Open = ArrivalPlayed = false;
            angle = 0f;
            SoundCount = 0;
            hinge.rotation = closed;
            audioSource.Stop();
            audioSource.ignoreListenerPause = false;
        }
    }
}
