// Stand-in for the Unity engine: the property values held by Material and MaterialPropertyBlock.
// Kept as a list of plain entries so that cloning a material (Object.Instantiate) copies them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Shader property values by property id (see Shader.PropertyToID) and kind.</summary>
    [Serializable]
    internal sealed class MaterialProperties
    {
        internal enum Kind
        {
            Float,
            Int,
            Vector,
            Color,
            Matrix,
            Texture,
            TextureOffset,
            TextureScale,
        }

        internal struct Entry
        {
            public int Id;
            public Kind Kind;
            public Vector4 Vector;
            public Matrix4x4 Matrix;
            public Texture Texture;
        }

        public List<Entry> Entries = new List<Entry>();

        private int IndexOf(int id, Kind kind)
        {
            for (int i = 0; i < Entries.Count; i++)
            {
                if (Entries[i].Id == id && Entries[i].Kind == kind)
                    return i;
            }
            return -1;
        }

        private void Put(Entry e)
        {
            int i = IndexOf(e.Id, e.Kind);
            if (i >= 0)
                Entries[i] = e;
            else
                Entries.Add(e);
        }

        public bool TryGet(int id, Kind kind, out Entry e)
        {
            int i = IndexOf(id, kind);
            e = i >= 0 ? Entries[i] : default(Entry);
            return i >= 0;
        }

        public void Remove(int id, Kind kind)
        {
            int i = IndexOf(id, kind);
            if (i >= 0)
                Entries.RemoveAt(i);
        }

        /// <summary>
        /// Matches the id under any kind, so even a lone texture offset or scale makes
        /// Material.HasProperty true for that name; Unity answers HasProperty from the properties
        /// the shader declares, whether or not a value was set.
        /// </summary>
        public bool Has(int id)
        {
            foreach (var e in Entries)
            {
                if (e.Id == id)
                    return true;
            }
            return false;
        }

        public void Clear()
        {
            Entries.Clear();
        }

        public void CopyFrom(MaterialProperties other)
        {
            foreach (var e in other.Entries)
                Put(e);
        }

        /// <summary>
        /// Setting a float drops an int held under the same id and the reverse, and vectors and
        /// colours do the same to each other, so the paired getters below find at most one of the
        /// two. Matrices, textures, offsets and scales only replace an entry of their own kind.
        /// </summary>
        public void SetFloat(int id, float v) { Remove(id, Kind.Int); Put(new Entry { Id = id, Kind = Kind.Float, Vector = new Vector4(v, 0f, 0f, 0f) }); }
        public void SetInt(int id, int v) { Remove(id, Kind.Float); Put(new Entry { Id = id, Kind = Kind.Int, Vector = new Vector4(v, 0f, 0f, 0f) }); }
        public void SetVector(int id, Vector4 v) { Remove(id, Kind.Color); Put(new Entry { Id = id, Kind = Kind.Vector, Vector = v }); }
        public void SetColor(int id, Color c) { Remove(id, Kind.Vector); Put(new Entry { Id = id, Kind = Kind.Color, Vector = c }); }
        public void SetMatrix(int id, Matrix4x4 m) { Put(new Entry { Id = id, Kind = Kind.Matrix, Matrix = m }); }
        public void SetTexture(int id, Texture t) { Put(new Entry { Id = id, Kind = Kind.Texture, Texture = t }); }
        public void SetTextureOffset(int id, Vector2 v) { Put(new Entry { Id = id, Kind = Kind.TextureOffset, Vector = new Vector4(v.x, v.y, 0f, 0f) }); }
        public void SetTextureScale(int id, Vector2 v) { Put(new Entry { Id = id, Kind = Kind.TextureScale, Vector = new Vector4(v.x, v.y, 0f, 0f) }); }

        // A value set as one kind is read back as a related kind, as a shader property would be.
        public float GetFloat(int id)
        {
            Entry e;
            return TryGet(id, Kind.Float, out e) || TryGet(id, Kind.Int, out e) ? e.Vector.x : 0f;
        }

        public Vector4 GetVector(int id)
        {
            Entry e;
            return TryGet(id, Kind.Vector, out e) || TryGet(id, Kind.Color, out e) ? e.Vector : Vector4.zero;
        }

        public Color GetColor(int id)
        {
            Entry e;
            return TryGet(id, Kind.Color, out e) || TryGet(id, Kind.Vector, out e) ? (Color)e.Vector : new Color(0f, 0f, 0f, 0f);
        }

        public Matrix4x4 GetMatrix(int id)
        {
            Entry e;
            return TryGet(id, Kind.Matrix, out e) ? e.Matrix : Matrix4x4.identity;
        }

        public Texture GetTexture(int id)
        {
            Entry e;
            return TryGet(id, Kind.Texture, out e) ? e.Texture : null;
        }

        public Vector2 GetTextureScale(int id)
        {
            Entry e;
            return TryGet(id, Kind.TextureScale, out e) ? new Vector2(e.Vector.x, e.Vector.y) : Vector2.one;
        }
    }
}
