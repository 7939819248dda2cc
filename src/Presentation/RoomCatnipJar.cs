/*
 * Makes the catnip jar a two-step interactable. The first successful activation frees the lid as a
 * physics body and throws it, and the second releases the contents and pushes the jar body off.
 * Awake records both rigidbodies' poses. ResetLevelObject puts the bodies back as kinematic and
 * clears the flags and counts. It runs from session.Changed on Menu or when Remaining rises by
 * more than 0.5 s.
 */
using UnityEngine;

namespace SeldeTor.Presentation
{
    public sealed class RoomCatnipJar : MonoBehaviour, IPlayerInteraction, ILevelReset
    {
        public GameSession session;
        public SpillDistraction contents;
        public Transform interactionPoint;
        public Rigidbody body, lid;
        public AudioSource audioSource;
        public AudioClip openingSound;
        Vector3 bodyHome, lidHome;
        Quaternion bodyRotation, lidRotation;
        float openedAt;
        float lastRemaining;
        public bool Opened { get; private set; }
        public bool Pushed { get; private set; }
        public int OpenCount { get; private set; }
        public int PushCount { get; private set; }
        public string DisplayName => "Банка кошачьей мяты";
        public string ActionLabel => Opened ? "Столкнуть банку" : "Открыть банку";
        /// <summary>
        /// Ready only while running and walking and before the push. Once the jar is open, it also
        /// waits 0.65 s after opening, so one quick double press cannot open and push.
        /// </summary>
        public bool IsReady => session && session.IsRunning && session.Player.Mode == SeldeTor.PlayerMovementMode.Walking && !Pushed && (!Opened || Time.time - openedAt > 0.65f);

        public bool CanReach(Vector3 eye) => interactionPoint && Vector3.Distance(eye, interactionPoint.position) < 0.27f;

        void Awake()
        {
            // Home poses are captured before any physics moves the bodies; Home restores them on
            // reset.
            bodyHome = body.position; bodyRotation = body.rotation; lidHome = lid.position; lidRotation = lid.rotation;
            lastRemaining = session.Remaining;
        }

        void OnEnable() => session.Changed += Changed;
        void OnDisable() { if (session) session.Changed -= Changed; }
        void Changed()
        {
            // Same restart rule as the other room objects: Menu, or Remaining rising by more than
            // 0.5 s.
            if (session.State == SessionState.Menu || (session.IsRunning && session.Remaining > lastRemaining + 0.5f)) ResetLevelObject();
            lastRemaining = session.Remaining;
        }

        public bool TryActivate(Vector3 eye)
        {
            if (!IsReady || !CanReach(eye)) return false;
            if (!Opened)
            {
                Opened = true; openedAt = Time.time; OpenCount++;
                lid.isKinematic = false;
                lid.linearVelocity = new Vector3(0.10f, 0.30f, 0.15f);
                lid.angularVelocity = new Vector3(4f, 1f, 2f);
                audioSource.PlayOneShot(openingSound);
                return true;
            }
            // If the contents refuse release, the jar stays unpushed and the call reports failure.
            if (!contents.ReleaseFromContainer()) return false;
            Pushed = true; PushCount++;
            body.isKinematic = false;
            body.linearVelocity = new Vector3(0f, 0.025f, -0.32f);
            body.angularVelocity = new Vector3(-3f, 0.3f, 0f);
            return true;
        }

        static void Home(Rigidbody rb, Vector3 position, Quaternion rotation)
        {
            // Velocities are zeroed only while the body is still simulated, before it turns
            // kinematic again.
            if (!rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            rb.isKinematic = true;
            rb.position = position; rb.rotation = rotation;
        }

        public void ResetLevelObject()
        {
            Opened = Pushed = false; OpenCount = PushCount = 0;
            Home(body, bodyHome, bodyRotation); Home(lid, lidHome, lidRotation);
            if (audioSource) audioSource.Stop();
        }
    }
}
