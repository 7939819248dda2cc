// Stand-in for UnityEngine.Avatar and AvatarBuilder: a generic avatar is valid when its root motion transform exists.
using System.Linq;

namespace UnityEngine
{
    public class Avatar : Object
    {
        [SerializeField] bool valid;

        Avatar() { }

        public bool isValid => valid;

        internal static Avatar Make(string name, bool valid) => new Avatar { name = name, valid = valid };
    }

    public static class AvatarBuilder
    {
        /// <summary>A generic avatar for go's hierarchy; an empty rootMotionTransformName means no root motion node.</summary>
        public static Avatar BuildGenericAvatar(GameObject go, string rootMotionTransformName)
        {
            if (!go) throw new System.ArgumentNullException(nameof(go));
            bool found = string.IsNullOrEmpty(rootMotionTransformName) ||
                go.GetComponentsInChildren<Transform>(true).Any(t => t.gameObject.name == rootMotionTransformName);
            if (!found) Debug.LogError("Transform '" + rootMotionTransformName + "' not found in HumanDescription.");
            return Avatar.Make(go.name, found);
        }
    }
}
