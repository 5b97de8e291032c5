// Stand-in for the Unity engine: Shader. A shader is a name and nothing more here; Shader.Find gives
// one shader object per name. Property ids and global values are kept for real.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> sPropertyIds = new Dictionary<string, int>();
        private static readonly List<string> sPropertyNames = new List<string>();
        private static readonly Dictionary<string, Shader> sShaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<int, Texture> sGlobalTextures = new Dictionary<int, Texture>();
        private static readonly HashSet<string> sGlobalKeywords = new HashSet<string>();

        // For Object.Instantiate, which then copies the fields.
        private Shader()
        {
        }

        private Shader(string shaderName)
        {
            name = shaderName;
        }

        /// <summary>Nothing is compiled here, so every shader counts as supported.</summary>
        public bool isSupported => true;

        public int renderQueue { get; set; } = 2000;

        /// <summary>The shader of that name (one object per name).</summary>
        public static Shader Find(string name)
        {
            if (name == null)
                return null;
            Shader s;
            if (!sShaders.TryGetValue(name, out s) || s == null)
            {
                s = new Shader(name);
                sShaders[name] = s;
            }
            return s;
        }

        /// <summary>A unique id per property name, stable for the run.</summary>
        public static int PropertyToID(string name)
        {
            int id;
            if (!sPropertyIds.TryGetValue(name, out id))
            {
                id = sPropertyNames.Count;
                sPropertyNames.Add(name);
                sPropertyIds[name] = id;
            }
            return id;
        }

        public static void SetGlobalTexture(string name, Texture value) { sGlobalTextures[PropertyToID(name)] = value; }

        public static void EnableKeyword(string keyword) { sGlobalKeywords.Add(keyword); }
        public static void DisableKeyword(string keyword) { sGlobalKeywords.Remove(keyword); }
    }
}
