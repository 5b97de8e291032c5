// Stand-in for the Unity engine: UnityEngine.Rendering.CommandBuffer. Records the commands given to
// it (by description); nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class CommandBuffer
    {
        private readonly List<string> mCommands = new List<string>();

        public void Clear()
        {
            mCommands.Clear();
        }

        public void SetRenderTarget(RenderTargetIdentifier rt)
        {
            mCommands.Add("SetRenderTarget " + rt);
        }

        public void Blit(Texture source, RenderTargetIdentifier dest)
        {
            mCommands.Add("Blit " + (source != null ? source.name : "null") + " -> " + dest);
        }
    }
}
