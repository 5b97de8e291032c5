// Stand-in for the Unity engine: Mesh (vertex data held as set) and MeshFilter.
namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] mVertices = new Vector3[0];
        private Vector2[] mUv = new Vector2[0];
        private Color[] mColors = new Color[0];
        private int[] mTriangles = new int[0];

        public Mesh()
        {
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])mVertices.Clone(); }
            set { mVertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])mUv.Clone(); }
            set { mUv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }

        public Color[] colors
        {
            get { return (Color[])mColors.Clone(); }
            set { mColors = value != null ? (Color[])value.Clone() : new Color[0]; }
        }

        public int[] triangles
        {
            get { return (int[])mTriangles.Clone(); }
            // No indices are checked here, unlike Unity, which logs an error and keeps the old
            // triangles when an index points past the vertex count or the count is not a multiple
            // of 3.
            set { mTriangles = value != null ? (int[])value.Clone() : new int[0]; }
        }

        public int vertexCount => mVertices.Length;

        public void Clear()
        {
            mVertices = new Vector3[0];
            mUv = new Vector2[0];
            mColors = new Color[0];
            mTriangles = new int[0];
        }

        public void MarkDynamic()
        {
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh mMesh;

        public Mesh sharedMesh => mMesh;

        /// <summary>Gives the filter its own mesh (read back as sharedMesh).</summary>
        public Mesh mesh
        {
            set { mMesh = value; }
        }
    }
}
