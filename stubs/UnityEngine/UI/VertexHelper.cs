// Stand-in for the Unity engine: UnityEngine.UI.VertexHelper, the vertex and index lists a graphic
// fills when its mesh is built.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class VertexHelper : IDisposable
    {
        private readonly List<Vector3> mPositions = new List<Vector3>();
        private readonly List<int> mIndices = new List<int>();

        public void Clear()
        {
            mPositions.Clear();
            mIndices.Clear();
        }

        public void Dispose()
        {
            Clear();
        }
    }
}
