/*
 * Plays the turntable's clip on a separate looping, non-spatial source while the menu is showing,
 * and hands the playback position back when the menu closes. Sync runs on menu and session events
 * and every LateUpdate. On showing, it starts from the turntable's position, or from the saved one
 * when that is zero. On hiding, it saves the position, copies it to the turntable when the session
 * runs and the turntable plays the same clip, then stops.
 */
using UnityEngine;

namespace SeldeTor.Presentation {
    [DefaultExecutionOrder(3500)]
    [DisallowMultipleComponent]
    public sealed class PawMenuMusic : MonoBehaviour {
        [SerializeField] GameSession session;
        [SerializeField] CozyMenuController menu;
        [SerializeField] CozySettings settings;
        [SerializeField] RoomTurntable turntable;
        [SerializeField] AudioSource music;
        bool menuContext;
        int savedSample;
        public int PlayCount { get; private set; }
        public AudioSource Source => music;
        public bool PlayingInMenu => menuContext && music && music.isPlaying;

        public void Configure(GameSession s, CozyMenuController m, CozySettings p, RoomTurntable recordPlayer, AudioSource source) {
            session = s; menu = m; settings = p; turntable = recordPlayer; music = source;
        }

        private void Awake() {
            if (!music || !turntable || !turntable.music) return;
            music.clip = turntable.music.clip; music.loop = true; music.playOnAwake = false;
            // Ignoring listener pause keeps menu music audible while AudioListener is paused.
            music.spatialBlend = 0; music.ignoreListenerPause = true;
            if (settings) settings.RegisterMusicSource(music);
        }
        private void OnEnable() {
            if (menu) menu.ViewChanged += Sync;
            if (session) session.Changed += Sync;
        }
        private void Start() { Sync(); }
        private void LateUpdate() { Sync(); }
        private void OnDisable() {
            if (menu) menu.ViewChanged -= Sync;
            if (session) session.Changed -= Sync;
            if (music) music.Stop();
            menuContext = false;
        }

        private void Sync() {
            if (!music || !music.clip || !menu || !session || !turntable) return;
            if (menu.IsShowing) {
                // Already playing in menu context, so LateUpdate does not restart it.
                if (menuContext && music.isPlaying) return;
                int start = turntable.music ? turntable.music.timeSamples : 0;
                // Clamped to valid samples; a 44100-sample clip accepts 0 to 44099.
                music.timeSamples = Mathf.Clamp(start > 0 ? start : savedSample, 0, Mathf.Max(0, music.clip.samples - 1));
                music.Play(); PlayCount++; menuContext = true; return;
            }
            if (!menuContext) return;
            savedSample = music.timeSamples;
            if (session.IsRunning && turntable.Playing && turntable.music && turntable.music.clip == music.clip)
                turntable.music.timeSamples = Mathf.Clamp(savedSample, 0, Mathf.Max(0, music.clip.samples - 1));
            music.Stop(); menuContext = false;
        }
    }
}
