// Stand-in for UnityEngine.RuntimeAnimatorController: a controller whose states are its clips, the first being the default state.
using System.Linq;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        [SerializeField] internal AnimationClip[] clips = new AnimationClip[0];

        internal RuntimeAnimatorController() { }

        internal AnimationClip FindState(string name) => clips.FirstOrDefault(c => c && c.name == name);
        internal AnimationClip DefaultState => clips.FirstOrDefault(c => c);
    }
}
