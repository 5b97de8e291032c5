// Stand-in for the Unity engine: GL (the immediate-mode matrix state). Nothing is drawn; the
// projection and model-view matrices, their stack and the last clear are kept.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GL
    {
        private static readonly Stack<Matrix4x4[]> s_Stack = new Stack<Matrix4x4[]>();

        /// <summary>The current projection matrix.</summary>
        public static Matrix4x4 projection { get; private set; } = Matrix4x4.identity;

        /// <summary>The current model-view matrix.</summary>
        public static Matrix4x4 modelview { get; private set; } = Matrix4x4.identity;

        /// <summary>The colour of the last colour clear.</summary>
        public static Color lastClearColor { get; private set; }

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor)
            {
                lastClearColor = backgroundColor;
            }
        }

        public static void PushMatrix()
        {
            s_Stack.Push(new[] { projection, modelview });
        }

        public static void PopMatrix()
        {
            if (s_Stack.Count == 0)
            {
                Debug.LogError("GL.PopMatrix: matrix stack empty");
                return;
            }

            Matrix4x4[] saved = s_Stack.Pop();
            projection = saved[0];
            modelview = saved[1];
        }

        public static void LoadProjectionMatrix(Matrix4x4 mat)
        {
            projection = mat;
        }

        public static void LoadIdentity()
        {
            modelview = Matrix4x4.identity;
        }

        public static void MultMatrix(Matrix4x4 m)
        {
            modelview = modelview * m;
        }
    }
}
