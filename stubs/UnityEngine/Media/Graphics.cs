// Stand-in for Unity's Gizmos (see README): editor drawing calls that draw nothing.

namespace UnityEngine
{
    /// <summary>Gizmo drawing only happens in the editor; here calls keep the colour/matrix and draw nothing.</summary>
    public static class Gizmos
    {
        public static Color color = Color.white;

        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
