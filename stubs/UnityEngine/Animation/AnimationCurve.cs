// Stand-in for UnityEngine.AnimationCurve and Keyframe: keys in time order (a clip's length comes from them), evaluated linearly.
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

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set => m_Keys = (value ?? new Keyframe[0]).OrderBy(k => k.time).ToArray();
        }
        public int length => m_Keys.Length;

        /// <summary>The value at time, straight between keys and held beyond the first and the last (tangents are not kept).</summary>
        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0) return 0f;
            int next = Array.FindIndex(m_Keys, k => k.time > time);
            if (next < 0) return m_Keys[m_Keys.Length - 1].value;
            if (next == 0) return m_Keys[0].value;
            Keyframe a = m_Keys[next - 1], b = m_Keys[next];
            return Mathf.Lerp(a.value, b.value, (time - a.time) / (b.time - a.time));
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            timeStart == timeEnd
                ? new AnimationCurve(new Keyframe(timeStart, valueStart))
                : new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }
}
