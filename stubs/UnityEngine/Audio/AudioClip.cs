// Stand-in for UnityEngine.AudioClip: a silent clip that knows its name, samples, frequency and length.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        [SerializeField] int sampleCount, sampleRate;

        AudioClip() { }

        public int samples => sampleCount;
        public int frequency => sampleRate;
        public float length => sampleRate > 0 ? sampleCount / (float)sampleRate : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (name == null) throw new NullReferenceException("name");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            // The channels and stream arguments are dropped, unlike Unity, whose clip reports its
            // channel count.
            return new AudioClip { name = name, sampleCount = lengthSamples, sampleRate = frequency };
        }
    }
}
