// Stand-in for the Unity engine: Texture, Texture2D, Cubemap, RenderTexture (+ RenderTextureFormat,
// RenderTextureReadWrite, RenderBuffer). Textures hold their size and settings; no pixels are kept.
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract class Texture : Object
    {
        public virtual int width { get; set; }

        public virtual int height { get; set; }
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public sealed class Texture2D : Texture
    {
        // For Object.Instantiate, which then copies the fields.
        private Texture2D()
        {
        }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            format = TextureFormat.RGBA32;
        }

        public TextureFormat format { get; private set; }
    }

    public sealed class Cubemap : Texture
    {
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Shadowmap = 3,
        RGB565 = 4,
        ARGB4444 = 5,
        ARGB1555 = 6,
        Default = 7,
        ARGB2101010 = 8,
        DefaultHDR = 9,
        ARGBFloat = 11,
        RGFloat = 12,
        RGHalf = 13,
        RFloat = 14,
        RHalf = 15,
        R8 = 16,
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2,
    }

    /// <summary>A colour or depth buffer of a render texture.</summary>
    public struct RenderBuffer
    {
        internal RenderTexture Owner;
        internal bool IsDepth;
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> sTemporaryPool = new List<RenderTexture>();
        private bool mCreated;

        // For Object.Instantiate, which then copies the fields.
        private RenderTexture()
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
            this.readWrite = readWrite;
        }

        /// <summary>The render texture drawn into (null: the screen).</summary>
        public static RenderTexture active { get; set; }

        public int depth { get; set; }

        public RenderTextureFormat format { get; set; }

        public RenderTextureReadWrite readWrite { get; private set; }

        internal bool IsTemporary { get; private set; }

        public RenderBuffer colorBuffer => new RenderBuffer { Owner = this, IsDepth = false };

        public RenderBuffer depthBuffer => new RenderBuffer { Owner = this, IsDepth = true };

        /// <summary>
        /// Create allocates nothing and always returns true, and Release only clears the flag.
        /// Unity makes and frees the texture on the graphics device, and its Create can return
        /// false when that fails.
        /// </summary>
        public bool Create()
        {
            mCreated = true;
            return true;
        }

        public void Release()
        {
            mCreated = false;
        }

        public void DiscardContents()
        {
        }

        /// <summary>A render texture from the pool (reused when one of the same size and format is free).</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default)
        {
            // Released temporaries stay in the pool until a later request with the same width,
            // height, depth and format takes them. None is ever destroyed, unlike Unity, which
            // destroys temporaries left unused for a few frames.
            for (int i = 0; i < sTemporaryPool.Count; i++)
            {
                var rt = sTemporaryPool[i];
                if (rt != null && rt.width == width && rt.height == height && rt.depth == depthBuffer && rt.format == format)
                {
                    sTemporaryPool.RemoveAt(i);
                    return rt;
                }
            }
            var made = new RenderTexture(width, height, depthBuffer, format);
            made.IsTemporary = true;
            made.Create();
            return made;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && temp.IsTemporary && !sTemporaryPool.Contains(temp))
                sTemporaryPool.Add(temp);
        }
    }
}
