// Stand-in for UnityEngine.AudioListener: the global pause and master volume that AudioSources obey.
namespace UnityEngine
{
    public sealed class AudioListener : AudioBehaviour
    {
        static AudioListener() => StandIn.Loop.Resetting += () => { pause = false; volume = 1f; };

        /// <summary>Pauses every AudioSource that does not ignore listener pause.</summary>
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }
}
