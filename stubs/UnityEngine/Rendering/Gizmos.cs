// Stand-in for UnityEngine.Gizmos: editor-only drawing, which a player build skips, so the calls draw nothing.
namespace UnityEngine
{
    public sealed class Gizmos
    {
        Gizmos() { }
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
