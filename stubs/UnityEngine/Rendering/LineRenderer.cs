// Stand-in for UnityEngine.LineRenderer: a list of points in world or local space; its bounds come from them.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class LineRenderer : Renderer
    {
        [SerializeField] List<Vector3> m_Positions = new List<Vector3> { Vector3.zero, new Vector3(0, 0, 1) };
        [SerializeField] bool m_UseWorldSpace = true;
        [SerializeField] bool m_Loop;
        [SerializeField] float m_WidthMultiplier = 1, m_StartWidth = 1, m_EndWidth = 1;
        [SerializeField] int m_NumCornerVertices, m_NumCapVertices;

        public bool useWorldSpace { get => m_UseWorldSpace; set => m_UseWorldSpace = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public float widthMultiplier { get => m_WidthMultiplier; set => m_WidthMultiplier = value; }
        public int numCornerVertices { get => m_NumCornerVertices; set => m_NumCornerVertices = Mathf.Max(0, value); }
        public int numCapVertices { get => m_NumCapVertices; set => m_NumCapVertices = Mathf.Max(0, value); }

        /// <summary>Growing keeps the existing points and adds points at the origin; shrinking drops the last ones.</summary>
        public int positionCount
        {
            get => m_Positions.Count;
            set
            {
                int count = Mathf.Max(0, value);
                if (count < m_Positions.Count) m_Positions.RemoveRange(count, m_Positions.Count - count);
                while (m_Positions.Count < count) m_Positions.Add(Vector3.zero);
            }
        }

        public Vector3 GetPosition(int index)
        {
            if (index >= 0 && index < m_Positions.Count) return m_Positions[index];
            Debug.LogError("LineRenderer.GetPosition index " + index + " out of bounds (" + m_Positions.Count + " positions)");
            return Vector3.zero;
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < m_Positions.Count) m_Positions[index] = position;
            else Debug.LogError("LineRenderer.SetPosition index " + index + " out of bounds (" + m_Positions.Count + " positions)");
        }

        /// <summary>Copies as many points as both hold; returns how many were copied.</summary>
        public int GetPositions(Vector3[] positions)
        {
            int n = Mathf.Min(positions.Length, m_Positions.Count);
            m_Positions.CopyTo(0, positions, 0, n);
            return n;
        }

        /// <summary>Sets the first points from the array; positionCount stays as it is.</summary>
        public void SetPositions(Vector3[] positions)
        {
            int n = Mathf.Min(positions.Length, m_Positions.Count);
            for (int i = 0; i < n; i++) m_Positions[i] = positions[i];
        }

        internal override Bounds WorldBounds()
        {
            var result = new Bounds(transform.position, Vector3.zero);
            for (int i = 0; i < m_Positions.Count; i++)
            {
                Vector3 p = m_UseWorldSpace ? m_Positions[i] : transform.TransformPoint(m_Positions[i]);
                if (i == 0) result = new Bounds(p, Vector3.zero); else result.Encapsulate(new Bounds(p, Vector3.zero));
            }
            // The box grows on every axis by the larger end width times the multiplier, and loop,
            // corners and caps are ignored; Unity bounds the line mesh it actually builds.
            // Example: points (0,0,0) and (2,0,0), widths 1, multiplier 0.5 give size (2.5, 0.5,
            // 0.5).
            if (m_Positions.Count > 0) result.size += Vector3.one * (Mathf.Max(m_StartWidth, m_EndWidth) * m_WidthMultiplier);
            return result;
        }
    }
}
