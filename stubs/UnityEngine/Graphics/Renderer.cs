// Stand-in for the Unity engine: Renderer and its kinds (MeshRenderer, SkinnedMeshRenderer,
// SpriteRenderer, LineRenderer, TrailRenderer). They hold the values set on them and draw nothing.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] mSharedMaterials = new Material[0];
        private bool mInstanced;
        private MaterialPropertyBlock mPropertyBlock;

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        /// <summary>World bounds: the renderer's position with the scale of its transform (no mesh is drawn).</summary>
        public Bounds bounds
        {
            get
            {
                var t = transform;
                return t != null ? new Bounds(t.position, t.lossyScale) : new Bounds(Vector3.zero, Vector3.zero);
            }
        }

        /// <summary>The shared materials, as set (assets, not copies).</summary>
        public Material[] sharedMaterials
        {
            get { return (Material[])mSharedMaterials.Clone(); }
            set { mSharedMaterials = value != null ? (Material[])value.Clone() : new Material[0]; mInstanced = false; }
        }

        public Material sharedMaterial
        {
            get { return mSharedMaterials.Length > 0 ? mSharedMaterials[0] : null; }
            set
            {
                if (mSharedMaterials.Length == 0)
                    mSharedMaterials = new Material[1];
                mSharedMaterials[0] = value;
                mInstanced = false;
            }
        }

        /// <summary>
        /// This renderer's own materials: on first read the shared materials are copied, so changes
        /// stay on this renderer (as in Unity).
        /// </summary>
        public Material[] materials
        {
            get
            {
                InstantiateMaterials();
                return (Material[])mSharedMaterials.Clone();
            }
            set
            {
                mSharedMaterials = value != null ? (Material[])value.Clone() : new Material[0];
                mInstanced = true;
            }
        }

        public Material material
        {
            get
            {
                InstantiateMaterials();
                return mSharedMaterials.Length > 0 ? mSharedMaterials[0] : null;
            }
            set
            {
                if (mSharedMaterials.Length == 0)
                    mSharedMaterials = new Material[1];
                mSharedMaterials[0] = value;
                mInstanced = true;
            }
        }

        private void InstantiateMaterials()
        {
            if (mInstanced)
                return;
            for (int i = 0; i < mSharedMaterials.Length; i++)
            {
                var m = mSharedMaterials[i];
                if (m != null)
                {
                    var copy = new Material(m);
                    copy.name = m.name + " (Instance)";
                    mSharedMaterials[i] = copy;
                }
            }
            mInstanced = true;
        }

        /// <summary>Keeps a copy of the block's values (a null block clears them).</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                mPropertyBlock = null;
                return;
            }
            if (mPropertyBlock == null)
                mPropertyBlock = new MaterialPropertyBlock();
            mPropertyBlock.CopyFrom(properties);
        }

        /// <summary>Replaces the block's values with this renderer's (none set: the block is cleared).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (mPropertyBlock != null)
                dest.CopyFrom(mPropertyBlock);
        }

    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private readonly List<Vector3> mPositions = new List<Vector3>();

        public int positionCount
        {
            get { return mPositions.Count; }
            set
            {
                while (mPositions.Count < value)
                    mPositions.Add(Vector3.zero);
                if (mPositions.Count > value)
                    mPositions.RemoveRange(value, mPositions.Count - value);
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            mPositions[index] = position;
        }
    }

    public class TrailRenderer : Renderer
    {
    }
}
