// Stand-in for the Unity engine: UnityEngine.Rendering.RenderTargetIdentifier, naming a render target
// (a built-in target or a texture).
namespace UnityEngine.Rendering
{
    /// <summary>
    /// Only built-in target types and textures make an identifier here, whereas Unity also builds
    /// them from shader property IDs and names.
    /// </summary>
    public struct RenderTargetIdentifier
    {
        private readonly BuiltinRenderTextureType mType;
        private readonly Texture mTexture;

        public RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            mType = type;
            mTexture = null;
        }

        public RenderTargetIdentifier(Texture texture)
        {
            mType = BuiltinRenderTextureType.None;
            mTexture = texture;
        }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            return new RenderTargetIdentifier(type);
        }

        public static implicit operator RenderTargetIdentifier(Texture texture)
        {
            return new RenderTargetIdentifier(texture);
        }

        public override string ToString()
        {
            return mTexture != null ? "Texture " + mTexture.name : mType.ToString();
        }
    }
}
