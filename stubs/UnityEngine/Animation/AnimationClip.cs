// Stand-in for UnityEngine.Motion and AnimationClip: a named clip whose length is the end of its curves; curves are not applied.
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
        [SerializeField] float frameRateValue = 60f;
        readonly Dictionary<(string path, Type type, string property), AnimationCurve> curves = new Dictionary<(string, Type, string), AnimationCurve>();

        public AnimationClip() { }

        public float frameRate { get => frameRateValue; set => frameRateValue = value; }

        /// <summary>The time of the last key over all curves.</summary>
        public float length => Mathf.Max(0f, curves.Values.Where(c => c.length > 0).Select(c => c.keys[c.length - 1].time).DefaultIfEmpty(0f).Max());

        /// <summary>Sets (or with a null curve removes) the curve of one property on the object at relativePath.</summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            var key = (relativePath ?? "", type, propertyName ?? "");
            if (curve == null) curves.Remove(key);
            else curves[key] = new AnimationCurve(curve.keys);
        }

        internal override Object CloneAsset()
        {
            var copy = (AnimationClip)base.CloneAsset();
            foreach (var pair in curves) copy.curves[pair.Key] = new AnimationCurve(pair.Value.keys);
            return copy;
        }
    }
}
