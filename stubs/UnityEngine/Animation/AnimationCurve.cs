// Stand-in for UnityEngine.AnimationCurve and Keyframe: keys in time order (a clip's length comes from them); nothing evaluates them.
using System;
using System.Linq;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        [SerializeField] float m_Time, m_Value;

        public Keyframe(float time, float value) { m_Time = time; m_Value = value; }

        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] Keyframe[] m_Keys = new Keyframe[0];

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set => m_Keys = (value ?? new Keyframe[0]).OrderBy(k => k.time).ToArray();
        }
        public int length => m_Keys.Length;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            timeStart == timeEnd
                ? new AnimationCurve(new Keyframe(timeStart, valueStart))
                : new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }
}
