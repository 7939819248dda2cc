// Stand-in for UnityEngine.AudioSource: plays its clip (and one-shots) silently for the clip's length on unscaled time.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioSource : AudioBehaviour
    {
        static readonly List<AudioSource> enabledSources = new List<AudioSource>();

        static AudioSource()
        {
            StandIn.Loop.EarlyUpdate += AdvanceAll;
            StandIn.Loop.Resetting += enabledSources.Clear;
        }

        [SerializeField] AudioClip clipValue;
        [SerializeField] float volumeValue = 1f, pitchValue = 1f, spatialBlendValue;
        [SerializeField] float minDistanceValue = 1f, maxDistanceValue = 500f, dopplerLevelValue = 1f;
        [SerializeField] AudioRolloffMode rolloffModeValue = AudioRolloffMode.Logarithmic;
        [SerializeField] bool loopValue, ignoreListenerPauseValue, playOnAwakeValue = true;

        bool playing, paused;
        float position;
        readonly List<float> oneShots = new List<float>();

        public AudioClip clip
        {
            get => clipValue;
            set { if (clipValue == value) return; clipValue = value; playing = false; position = 0; }
        }
        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
        public float pitch { get => pitchValue; set => pitchValue = Mathf.Clamp(value, -3f, 3f); }
        public bool loop { get => loopValue; set => loopValue = value; }
        public bool playOnAwake { get => playOnAwakeValue; set => playOnAwakeValue = value; }
        public bool ignoreListenerPause { get => ignoreListenerPauseValue; set => ignoreListenerPauseValue = value; }
        public float spatialBlend { get => spatialBlendValue; set => spatialBlendValue = Mathf.Clamp01(value); }
        public AudioRolloffMode rolloffMode { get => rolloffModeValue; set => rolloffModeValue = value; }
        public float minDistance { get => minDistanceValue; set => minDistanceValue = Mathf.Max(0f, value); }
        public float maxDistance { get => maxDistanceValue; set => maxDistanceValue = Mathf.Max(0f, value); }
        public float dopplerLevel { get => dopplerLevelValue; set => dopplerLevelValue = Mathf.Clamp(value, 0f, 5f); }

        /// <summary>True while the clip or a one-shot plays; a paused source is not playing, a listener pause only holds it.</summary>
        public bool isPlaying => !paused && (playing || oneShots.Count > 0);

        /// <summary>Playback position in seconds within the clip.</summary>
        public float time
        {
            get => position;
            set => position = clipValue ? Mathf.Clamp(value, 0f, clipValue.length) : 0f;
        }

        public int timeSamples
        {
            get => clipValue ? Mathf.Min(clipValue.samples, (int)(position * clipValue.frequency)) : 0;
            set => position = clipValue ? Mathf.Clamp(value, 0, clipValue.samples) / (float)clipValue.frequency : 0f;
        }

        public void Play()
        {
            if (!Playable()) return;
            if (!clipValue) return;
            if (playing) position = 0;
            playing = true;
            paused = false;
        }

        public void PlayOneShot(AudioClip clip)
        {
            if (!clip) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            if (!Playable()) return;
            oneShots.Add(clip.length);
        }

        public void Stop()
        {
            playing = paused = false;
            position = 0;
            oneShots.Clear();
        }

        public void Pause() { if (playing || oneShots.Count > 0) paused = true; }
        public void UnPause() => paused = false;

        bool Playable()
        {
            if (isActiveAndEnabled) return true;
            Debug.LogWarning("Can not play a disabled audio source");
            return false;
        }

        internal override void EngineEnable()
        {
            enabledSources.Add(this);
            if (playOnAwakeValue && clipValue) Play();
        }

        internal override void EngineDisable()
        {
            enabledSources.Remove(this);
            Stop();
        }

        static void AdvanceAll()
        {
            float step = Time.unscaledDeltaTime;
            foreach (AudioSource source in enabledSources.ToArray()) source.Advance(step);
        }

        void Advance(float step)
        {
            if (paused || AudioListener.pause && !ignoreListenerPauseValue) return;
            // A negative pitch still moves the position forward here, while Unity plays the clip
            // backward.
            float played = step * Mathf.Abs(pitchValue);
            for (int i = oneShots.Count - 1; i >= 0; i--)
                if ((oneShots[i] -= played) <= 0f) oneShots.RemoveAt(i);
            if (!playing) return;
            float length = clipValue ? clipValue.length : 0f;
            position += played;
            if (position < length) return;
            if (loopValue && length > 0f) position %= length;
            else { playing = false; position = 0; }
        }
    }
}
