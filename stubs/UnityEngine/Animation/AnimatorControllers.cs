// The stand-in's own hook (not a Unity API): makes a RuntimeAnimatorController, which a player build cannot construct.
using System.Linq;

namespace UnityEngine.StandIn
{
    public static class AnimatorControllers
    {
        /// <summary>
        /// A scene builder's replacement for an editor-made AnimatorController: one state per clip, named by the
        /// clip's name, on layer 0; the first clip is the default state.
        /// </summary>
        public static RuntimeAnimatorController Create(string name, params AnimationClip[] clips)
        {
            var controller = new RuntimeAnimatorController { name = name ?? "" };
            controller.clips = (clips ?? new AnimationClip[0]).Where(c => c).ToArray();
            return controller;
        }
    }
}
