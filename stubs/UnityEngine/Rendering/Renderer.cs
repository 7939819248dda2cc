// Stand-in for UnityEngine.Renderer, MeshRenderer, SkinnedMeshRenderer and MaterialPropertyBlock: state only, nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Per-renderer property overrides; only colours are used.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) => colors[name] = value;
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            colors.Clear();
            if (other != null) foreach (var c in other.colors) colors[c.Key] = c.Value;
        }
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_ForceRenderingOff;
        [SerializeField] bool m_ReceiveShadows = true;
        [SerializeField] ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] Material m_Material;
        /// <summary>
        /// This fixed unit box around the local origin stands in for mesh bounds; Unity's
        /// MeshRenderer and SkinnedMeshRenderer take their bounds from the mesh they draw, which no
        /// field here refers to.
        /// </summary>
        [SerializeField] Bounds m_LocalBounds = new Bounds(Vector3.zero, Vector3.one);
        readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool forceRenderingOff { get => m_ForceRenderingOff; set => m_ForceRenderingOff = value; }
        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public Material sharedMaterial { get => m_Material; set { m_Material = value; } }

        /// <summary>World-space axis-aligned box around what the renderer draws.</summary>
        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds()
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 lo = m_LocalBounds.min, hi = m_LocalBounds.max;
            Vector3 first = m.MultiplyPoint3x4(lo);
            var result = new Bounds(first, Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z);
                result.Encapsulate(new Bounds(m.MultiplyPoint3x4(corner), Vector3.zero));
            }
            return result;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(this.properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => this.properties.CopyFrom(properties);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Transform[] m_Bones = new Transform[0];
        [SerializeField] bool m_UpdateWhenOffscreen;
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public bool updateWhenOffscreen { get => m_UpdateWhenOffscreen; set => m_UpdateWhenOffscreen = value; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
