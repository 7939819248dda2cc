/*
 * Turntable interaction that pauses and resumes two audio sources, spins the record and swings the
 * tonearm while playing. Awake picks the arm angle that puts the swung stylus nearest 0.085 from
 * the record's centre in the horizontal plane. Session changes reset it when a run starts from the
 * menu or when the remaining value rises, and stop all audio in the menu.
 */
using UnityEngine;

namespace SeldeTor.Presentation {
    public sealed class RoomTurntable : MonoBehaviour, IPlayerInteraction, ILevelReset {
        public GameSession session;
        public AudioSource music, vinyl;
        public Transform record, tonearm, interactionPoint, stylus;
        public float playingArmAngle = -20f;
        Quaternion armRest;
        float lastRemaining;
        SessionState previous;
        /// <summary>
        /// Starts as playing, matching ResetLevelObject.
        /// </summary>
        public bool Playing { get; private set; } = true;
        public int ToggleCount { get; private set; }
        public string DisplayName => "Виниловый проигрыватель";
        public string ActionLabel => Playing ? "Приостановить пластинку" : "Включить пластинку";
        public bool IsReady => session && session.IsRunning && session.Player.Mode == PlayerMovementMode.Walking;
        public bool CanReach(Vector3 eye) => interactionPoint && Vector3.Distance(eye,interactionPoint.position) < 0.26f;
        public bool TryActivate(Vector3 eye) {
            if (!IsReady || !CanReach(eye)) return false;
            Playing = !Playing; ToggleCount++;
            // UnPause resumes a paused source; a source that is not playing afterwards is started
            // with Play.
            if (Playing) { music.UnPause(); vinyl.UnPause(); if (!music.isPlaying) music.Play(); if (!vinyl.isPlaying) vinyl.Play(); }
            else { music.Pause(); vinyl.Pause(); }
            return true;
        }
        void Awake() {
            if (tonearm) {
                armRest = tonearm.rotation;
                if (stylus && record) {
                    float best = float.MaxValue;
                    // Tries four candidate angles; on a tie the earlier angle is kept.
                    foreach (float angle in new[] { -20f,20f,-30f,30f }) {
                        Vector3 swung = tonearm.position + Quaternion.AngleAxis(angle,Vector3.up) * (stylus.position - tonearm.position);
                        // Measures only horizontal distance from the record centre, because the
                        // offset is projected onto the up plane.
                        float diff = Mathf.Abs(Vector3.ProjectOnPlane(swung - record.position,Vector3.up).magnitude - 0.085f);
                        if (diff < best) { best = diff; playingArmAngle = angle; }
                    }
                }
            }
            lastRemaining = session.Remaining;
        }
        void OnEnable() => session.Changed += Changed;
        void OnDisable() { if (session) session.Changed -= Changed; }
        void Changed() {
            // previous being Menu marks the first change of a run started from the menu.
            if (session.IsRunning && (previous == SessionState.Menu || session.Remaining > lastRemaining + 0.5f)) ResetLevelObject();
            if (session.State == SessionState.Menu) { music.Stop(); vinyl.Stop(); }
            previous = session.State; lastRemaining = session.Remaining;
        }
        void Update() {
            if (!session.IsRunning) return;
            // While playing, the record spins at 200 degrees per second about world up.
            if (Playing && record) record.Rotate(Vector3.up,-200f*Time.deltaTime,Space.World);
            // Angle 0 gives the rest rotation; the swing is applied about world up, on top of the
            // rest rotation.
            if (tonearm) tonearm.rotation = Quaternion.AngleAxis(Playing ? playingArmAngle : 0f,Vector3.up) * armRest;
        }
        public void ResetLevelObject() {
            music.Stop(); vinyl.Stop(); Playing = true; ToggleCount = 0;
            // Audio restarts only if the session is running; otherwise it stays stopped.
            if (session.IsRunning) { music.Play(); vinyl.Play(); }
            if (tonearm) tonearm.rotation = armRest;
        }
    }
}
