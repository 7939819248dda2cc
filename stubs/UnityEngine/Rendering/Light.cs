// Stand-in for UnityEngine.Light: colour and intensity held as set; it lights nothing.
namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] float m_Intensity = 1;

        public Color color { get => m_Color; set => m_Color = value; }
        public float intensity { get => m_Intensity; set => m_Intensity = value; }
    }
}
