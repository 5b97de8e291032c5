// Stand-in for the Unity engine: Gizmos (editor scene-view drawing). Nothing is drawn; the colour
// and matrix set are kept.
namespace UnityEngine
{
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }
    }
}
