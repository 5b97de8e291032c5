// Stand-in for the Unity engine: MaterialPropertyBlock, per-renderer property values.
namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        private readonly MaterialProperties mProps = new MaterialProperties();

        public bool isEmpty => mProps.IsEmpty;

        public void Clear() { mProps.Clear(); }

        internal void CopyFrom(MaterialPropertyBlock other) { mProps.CopyFrom(other.mProps); }

        public void SetFloat(string name, float value) { mProps.SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { mProps.SetFloat(nameID, value); }
        public float GetFloat(string name) { return mProps.GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { return mProps.GetFloat(nameID); }

        public void SetInt(string name, int value) { mProps.SetInt(Shader.PropertyToID(name), value); }
        public void SetInt(int nameID, int value) { mProps.SetInt(nameID, value); }

        public void SetColor(string name, Color value) { mProps.SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { mProps.SetColor(nameID, value); }
        public Color GetColor(int nameID) { return mProps.GetColor(nameID); }

        public void SetVector(string name, Vector4 value) { mProps.SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { mProps.SetVector(nameID, value); }
        public Vector4 GetVector(int nameID) { return mProps.GetVector(nameID); }

        public void SetMatrix(int nameID, Matrix4x4 value) { mProps.SetMatrix(nameID, value); }

        public void SetTexture(string name, Texture value) { mProps.SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { mProps.SetTexture(nameID, value); }
        public Texture GetTexture(int nameID) { return mProps.GetTexture(nameID); }
    }
}
