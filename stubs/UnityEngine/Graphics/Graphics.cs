// Stand-in for the Unity engine: Graphics (blits and mesh draws) and QualitySettings. Nothing is
// drawn; the active render target is kept.
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            RenderTexture.active = dest;
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            RenderTexture.active = dest;
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            RenderTexture.active = dest;
        }

        /// <summary>
        /// Draws nothing in this stub, while Unity queues the mesh to render with the material on
        /// that layer; DrawMeshNow below is empty too.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer)
        {
        }

        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix)
        {
        }

        public static void SetRenderTarget(RenderBuffer colorBuffer, RenderBuffer depthBuffer)
        {
            RenderTexture.active = colorBuffer.Owner;
        }
    }

    public static class QualitySettings
    {
        private static int sLevel;

        public static string[] names { get; } = { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" };

        public static void SetQualityLevel(int index)
        {
            if (index >= 0 && index < names.Length)
                sLevel = index;
        }
    }
}
