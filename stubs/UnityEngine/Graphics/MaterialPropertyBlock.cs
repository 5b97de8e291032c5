// Stand-in for the Unity engine: MaterialPropertyBlock, per-renderer property values.
namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        private readonly MaterialProperties mProps = new MaterialProperties();

        public void Clear() { mProps.Clear(); }

        /// <summary>
        /// Internal helper, not public Unity API; Renderer copies blocks with it.
        /// </summary>
        internal void CopyFrom(MaterialPropertyBlock other) { mProps.CopyFrom(other.mProps); }

        public void SetFloat(int nameID, float value) { mProps.SetFloat(nameID, value); }

        public void SetColor(string name, Color value) { mProps.SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { mProps.SetColor(nameID, value); }

        public void SetTexture(int nameID, Texture value) { mProps.SetTexture(nameID, value); }
    }
}
