// Stand-in for UnityEngine.AudioBehaviour: the common base of AudioSource and AudioListener.
namespace UnityEngine
{
    public class AudioBehaviour : Behaviour
    {
    }
}
