// Stand-in for the Unity engine: Material. Holds its shader, keywords, render queue and property
// values; nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Material : Object
    {
        private static readonly int sColorId = Shader.PropertyToID("_Color");
        private static readonly int sMainTexId = Shader.PropertyToID("_MainTex");

        internal MaterialProperties mProps = new MaterialProperties();
        private List<string> mKeywords = new List<string>();
        private int mRenderQueue = -1;

        // For Object.Instantiate, which then copies the fields.
        private Material()
        {
        }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        /// <summary>A copy of the source material's shader, keywords, queue and values.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            mRenderQueue = source.mRenderQueue;
            mKeywords.AddRange(source.mKeywords);
            mProps.CopyFrom(source.mProps);
        }

        public Shader shader { get; set; }

        public int renderQueue
        {
            get { return mRenderQueue >= 0 ? mRenderQueue : (shader != null ? shader.renderQueue : 2000); }
            set { mRenderQueue = value; }
        }

        public Color color
        {
            get { return GetColor(sColorId); }
            set { SetColor(sColorId, value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture(sMainTexId); }
            set { SetTexture(sMainTexId, value); }
        }

        public string[] shaderKeywords
        {
            get { return mKeywords.ToArray(); }
            set
            {
                mKeywords.Clear();
                if (value != null)
                    mKeywords.AddRange(value.Distinct());
            }
        }

        public void EnableKeyword(string keyword)
        {
            if (!mKeywords.Contains(keyword))
                mKeywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            mKeywords.Remove(keyword);
        }

        /// <summary>A property exists when the material holds a value for it (no shader source is read here).</summary>
        public bool HasProperty(string name) { return mProps.Has(Shader.PropertyToID(name)); }
        public bool HasProperty(int nameID) { return mProps.Has(nameID); }

        public void SetFloat(string name, float value) { mProps.SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { mProps.SetFloat(nameID, value); }
        public float GetFloat(string name) { return mProps.GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { return mProps.GetFloat(nameID); }

        public void SetInt(string name, int value) { mProps.SetInt(Shader.PropertyToID(name), value); }
        public void SetInt(int nameID, int value) { mProps.SetInt(nameID, value); }
        public int GetInt(string name) { return mProps.GetInt(Shader.PropertyToID(name)); }
        public int GetInt(int nameID) { return mProps.GetInt(nameID); }

        public void SetColor(string name, Color value) { mProps.SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { mProps.SetColor(nameID, value); }
        public Color GetColor(string name) { return mProps.GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { return mProps.GetColor(nameID); }

        public void SetVector(string name, Vector4 value) { mProps.SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { mProps.SetVector(nameID, value); }
        public Vector4 GetVector(string name) { return mProps.GetVector(Shader.PropertyToID(name)); }
        public Vector4 GetVector(int nameID) { return mProps.GetVector(nameID); }

        public void SetMatrix(string name, Matrix4x4 value) { mProps.SetMatrix(Shader.PropertyToID(name), value); }
        public void SetMatrix(int nameID, Matrix4x4 value) { mProps.SetMatrix(nameID, value); }
        public Matrix4x4 GetMatrix(string name) { return mProps.GetMatrix(Shader.PropertyToID(name)); }
        public Matrix4x4 GetMatrix(int nameID) { return mProps.GetMatrix(nameID); }

        public void SetTexture(string name, Texture value) { mProps.SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { mProps.SetTexture(nameID, value); }
        public Texture GetTexture(string name) { return mProps.GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { return mProps.GetTexture(nameID); }

        public void SetTextureOffset(string name, Vector2 value) { mProps.SetTextureOffset(Shader.PropertyToID(name), value); }
        public void SetTextureOffset(int nameID, Vector2 value) { mProps.SetTextureOffset(nameID, value); }
        public Vector2 GetTextureOffset(string name) { return mProps.GetTextureOffset(Shader.PropertyToID(name)); }
        public Vector2 GetTextureOffset(int nameID) { return mProps.GetTextureOffset(nameID); }

        public void SetTextureScale(string name, Vector2 value) { mProps.SetTextureScale(Shader.PropertyToID(name), value); }
        public void SetTextureScale(int nameID, Vector2 value) { mProps.SetTextureScale(nameID, value); }
        public Vector2 GetTextureScale(string name) { return mProps.GetTextureScale(Shader.PropertyToID(name)); }
        public Vector2 GetTextureScale(int nameID) { return mProps.GetTextureScale(nameID); }

        /// <summary>Activates a pass for drawing; nothing draws here, so it only reports whether the pass index is sane.</summary>
        public bool SetPass(int pass)
        {
            return pass >= 0;
        }

    }
}
