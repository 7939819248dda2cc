// Stand-in for UnityEngine.Motion and AnimationClip: a named clip whose length is the end of its curves; only Transform position and rotation curves are applied.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Motion : Object
    {
        protected Motion() { }
    }

    public sealed class AnimationClip : Motion
    {
        readonly Dictionary<(string path, Type type, string property), AnimationCurve> curves = new Dictionary<(string, Type, string), AnimationCurve>();

        public AnimationClip() { }

        /// <summary>The time of the last key over all curves.</summary>
        public float length => Mathf.Max(0f, curves.Values.Where(c => c.length > 0).Select(c => c.keys[c.length - 1].time).DefaultIfEmpty(0f).Max());

        /// <summary>Sets (or with a null curve removes) the curve of one property on the object at relativePath.</summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            var key = (relativePath ?? "", type, propertyName ?? "");
            if (curve == null) curves.Remove(key);
            else curves[key] = new AnimationCurve(curve.keys);
        }

        /// <summary>Poses the transforms under go that the clip's localPosition and localRotation curves name, at time.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var bone in curves.Where(c => c.Key.type == typeof(Transform)).GroupBy(c => c.Key.path))
            {
                Transform target = bone.Key.Length == 0 ? go.transform : go.transform.Find(bone.Key);
                if (!target) continue;
                Vector3 position = target.localPosition;
                Quaternion rotation = target.localRotation;
                foreach (var curve in bone)
                {
                    float value = curve.Value.Evaluate(time);
                    switch (curve.Key.property)
                    {
                        case "localPosition.x": position.x = value; break;
                        case "localPosition.y": position.y = value; break;
                        case "localPosition.z": position.z = value; break;
                        case "localRotation.x": rotation.x = value; break;
                        case "localRotation.y": rotation.y = value; break;
                        case "localRotation.z": rotation.z = value; break;
                        case "localRotation.w": rotation.w = value; break;
                    }
                }
                target.localPosition = position;
                float length = Mathf.Sqrt(rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w);
                if (length > 0f) target.localRotation = new Quaternion(rotation.x / length, rotation.y / length, rotation.z / length, rotation.w / length);
            }
        }

        internal override Object CloneAsset()
        {
            var copy = (AnimationClip)base.CloneAsset();
            foreach (var pair in curves) copy.curves[pair.Key] = new AnimationCurve(pair.Value.keys);
            return copy;
        }
    }
}
