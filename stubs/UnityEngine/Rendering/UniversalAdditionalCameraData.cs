// Stand-in for URP's UniversalAdditionalCameraData: the camera's pipeline settings, held as set.
namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        [SerializeField] bool m_RenderPostProcessing;
        [SerializeField] bool m_RenderShadows = true;
        [SerializeField] AntialiasingMode m_Antialiasing = AntialiasingMode.None;

        public bool renderPostProcessing { get => m_RenderPostProcessing; set => m_RenderPostProcessing = value; }
        public bool renderShadows { get => m_RenderShadows; set => m_RenderShadows = value; }
        public AntialiasingMode antialiasing { get => m_Antialiasing; set => m_Antialiasing = value; }
    }
}
