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
            // A negative stored queue falls back to the shader's queue, as Unity does for -1.
            // Unlike Unity, this stub also falls back to 2000 when the shader is null.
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

        public void SetFloat(string name, float value) { mProps.SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { mProps.SetFloat(nameID, value); }
        public float GetFloat(int nameID) { return mProps.GetFloat(nameID); }

        public void SetInt(string name, int value) { mProps.SetInt(Shader.PropertyToID(name), value); }

        public void SetColor(string name, Color value) { mProps.SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { mProps.SetColor(nameID, value); }
        public Color GetColor(int nameID) { return mProps.GetColor(nameID); }

        public void SetVector(string name, Vector4 value) { mProps.SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { mProps.SetVector(nameID, value); }
        public Vector4 GetVector(int nameID) { return mProps.GetVector(nameID); }

        public void SetMatrix(string name, Matrix4x4 value) { mProps.SetMatrix(Shader.PropertyToID(name), value); }
        public Matrix4x4 GetMatrix(string name) { return mProps.GetMatrix(Shader.PropertyToID(name)); }

        public void SetTexture(string name, Texture value) { mProps.SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { mProps.SetTexture(nameID, value); }
        public Texture GetTexture(int nameID) { return mProps.GetTexture(nameID); }

        public void SetTextureOffset(string name, Vector2 value) { mProps.SetTextureOffset(Shader.PropertyToID(name), value); }

        public void SetTextureScale(string name, Vector2 value) { mProps.SetTextureScale(Shader.PropertyToID(name), value); }
        public Vector2 GetTextureScale(string name) { return mProps.GetTextureScale(Shader.PropertyToID(name)); }

        /// <summary>Activates a pass for drawing; nothing draws here, so it only reports whether the pass index is sane.</summary>
        public bool SetPass(int pass)
        {
            return pass >= 0;
        }

    }
}
