/*
 * Packs many small meshes into one shared Mesh so each batch draws with a single call. SpriteBatch
 * owns the vertex, UV and index arrays, and every SpriteBatchEntry is a slice of them given by
 * offsets. Each entry references those same arrays, so it writes straight into the batch. Hiding a
 * slice points its indices at vertex 0, a placeholder parked far away, which gives degenerate
 * triangles instead of shrinking the arrays. Released slices go to a free list and are reused when
 * a later request fits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


public class SpriteBatchEntry
{
    public bool visible { get; protected set; }
    // exposing these public is lazy, but saves a huge amount of memory
    public int          batchPositionsOffset;
    public int          batchTrianglesOffset;
    public int          numVertices;
    public int          numIndices; // (numTriangles * 3)
    /// <summary>
    /// Capacity is fixed when the slice is first created; reuse only needs the new vertex and index
    /// counts to be at or below these.
    /// </summary>
    public int          maxVertices;
    public int          maxIndices; // (maxTriangles * 3)
    // everything else
    public Vector3[]    batchPositions;
    public Vector2[]    batchUVs;
    public int[]        batchTriangles;
    /// <summary>
    /// The slice's own local indices, kept so Show can rebuild the shared indices after Hide has
    /// zeroed them.
    /// </summary>
    public int[]        triangles;

    public void SetPositions(Vector3[] positions)
    {
        Array.Copy(positions, 0, batchPositions, batchPositionsOffset, numVertices);
    }
    public void SetPosition(int index, Vector3 pos)
    {
        batchPositions[batchPositionsOffset + index] = pos;
    }
    public void SetUVs(Vector2[] uvs)
    {
        Array.Copy(uvs, 0, batchUVs, batchPositionsOffset, numVertices);
    }
    public void SetUV(int index, Vector2 uv)
    {
        batchUVs[batchPositionsOffset + index] = uv;
    }
    public void SetTriangles(int[] triangles)
    {
        Array.Copy(triangles, 0, this.triangles, 0, numIndices);
    }
    public void SetTriangleIndex(int index, int val)
    {
        // Writes the rebased value into the shared array only, so a later Hide followed by Show
        // restores the values in the local triangles copy instead.
        batchTriangles[batchTrianglesOffset + index] = batchPositionsOffset + val;
    }
    public void Hide()
    {
        if (visible)
        {
            visible = false;
            for (int ii = 0; ii < numIndices; ii++)
            {
                // Zero points every corner at the placeholder vertex, so each triangle of the
                // slice has no area.
                batchTriangles[batchTrianglesOffset + ii] = 0;
            }
        }
    }
    public void Show()
    {
        if (!visible)
        {
            visible = true;
            for (int ii = 0; ii < numIndices; ii++)
            {
                batchTriangles[batchTrianglesOffset + ii] = batchPositionsOffset + triangles[ii];
            }
        }
    }
    public void SetVisibility(bool visible)
    {
        if (visible)    { Show(); }
        else            { Hide(); }
    }
}

public class SpriteBatch
{
    private Mesh                _mesh;
    private Material            _material;
    private Vector3[]           _positions;
    private Vector2[]           _uvs;
    private int[]               _triangles;
    private int                 _numVertices;
    private int                 _maxVertices;
    private int                 _numTriangles;
    private int                 _maxTriangles;
    private List<SpriteBatchEntry>  _sprites       = new List<SpriteBatchEntry>();
    private List<SpriteBatchEntry>  _freeSprites   = new List<SpriteBatchEntry>();

    public SpriteBatch(Material material) : this(material, 0, 0) { }
    public SpriteBatch(Material material, int maxVertices, int maxTriangles)
    {
        // The extra vertex reserves index 0 for the placeholder; with the default sizes this gives
        // a 1-vertex array and an empty index array.
        Resize(maxVertices + 1, maxTriangles);
        _mesh = new Mesh();
        _mesh.name = "SpriteBatch: " + material.name;
        _material = UnityEngine.Object.Instantiate<Material>(material); // copy to avoid cross batch issues

        _numVertices = 1; // for that lazy little invisible default triangle 
        _positions[0] = Vector3.one * 999999;  // for that lazy little invisible default vert
    }

    /// <summary>  
    /// Calling this will destroy everything - remember to remove any invalid AddSprite and references to this as they will have invalid data.  
    /// </summary>  
    public void Destroy()
    {
        UnityEngine.Object.DestroyImmediate(_mesh);
        UnityEngine.Object.Destroy(_material);

        _mesh       = null;
        _material   = null;
        _positions  = null;
        _uvs        = null;
        _triangles  = null;

        _sprites.Clear();
    }

    public void MarkDynamic()
    {
        _mesh.MarkDynamic();
    }

    #region Resize

    public void Resize(int maxVertices, int maxTriangles)
    {
        if (_maxVertices < maxVertices)
        {
            // Array.Resize allocates new arrays, so every live entry must be repointed or it would
            // keep writing into the discarded ones. Free entries hold null and get fresh
            // references when reused.
            Array.Resize(ref _positions, maxVertices);
            Array.Resize(ref _uvs, maxVertices);
            _maxVertices = maxVertices;
            for (int ii = 0; ii < _sprites.Count; ii++)
            {
                _sprites[ii].batchPositions = _positions;
                _sprites[ii].batchUVs       = _uvs;
            }
        }
        if (_maxTriangles < maxTriangles)
        {
            Array.Resize(ref _triangles, maxTriangles * 3);
            _maxTriangles = maxTriangles;
            for (int ii = 0; ii < _sprites.Count; ii++)
            {
                _sprites[ii].batchTriangles = _triangles;
            }
        }
    }   
    #endregion

    #region Sprite Handling

    public SpriteBatchEntry AllocateSprite(int numVertices, int numTriangles)
    {
        // The first fit wins: a free slice of 8 vertices and 12 indices can take a 4-vertex,
        // 2-triangle mesh. The unused tail of its indices keeps the zeros from its last Hide.
        for (int ii = 0; ii < _freeSprites.Count; ii++)
        {
            SpriteBatchEntry entry = _freeSprites[ii];
            if (entry.maxVertices >= numVertices  &&  entry.maxIndices >= (numTriangles * 3))
            {
                _freeSprites.RemoveAt(ii);
                _sprites.Add(entry);
                entry.numIndices    = numTriangles * 3;
                entry.numVertices   = numVertices;
                entry.batchPositions= _positions;
                entry.batchTriangles= _triangles;
                entry.batchUVs      = _uvs;

                return entry;
            }
        }

        // Example on a fresh batch: counts start at 1 vertex and 0 triangles. A 4-vertex,
        // 2-triangle request grows the arrays to 5 positions and 6 indices and gets vertex offset
        // 1 and index offset 0.
        Resize(_numVertices + numVertices, _numTriangles + numTriangles);
        SpriteBatchEntry entry1 = new SpriteBatchEntry();
        entry1.batchPositionsOffset = _numVertices;
        entry1.batchTrianglesOffset = _numTriangles * 3;
        entry1.batchPositions       = _positions;
        entry1.batchUVs             = _uvs;
        entry1.batchTriangles       = _triangles;
        entry1.numVertices          = numVertices;
        entry1.numIndices           = numTriangles * 3;
        entry1.maxVertices          = numVertices;
        entry1.maxIndices           = numTriangles * 3;
        entry1.triangles            = new int[ numTriangles * 3 ];

        _numVertices += numVertices;
        _numTriangles += numTriangles;
        _sprites.Add(entry1);
        return entry1;
    }

    public void ReleaseSprite(SpriteBatchEntry sprite)
    {
        // A live slice of this batch references its current arrays; released slices and slices of
        // other batches do not, so releasing twice does nothing.
        if (sprite.batchPositions == _positions)
        {
            sprite.Hide();
            sprite.batchPositions           = null;
            sprite.batchTriangles           = null;
            sprite.batchUVs                 = null;
            _sprites.Remove(sprite);
            _freeSprites.Add(sprite);
        }
    }

    #endregion
    public void Render(int layer = 0)
    {
        // The whole arrays are reassigned because entries change them in place, and
        // Graphics.DrawMesh draws for the current frame only, so this must run every frame. The
        // identity matrix works because the positions are already final.
        _mesh.Clear();
        _mesh.vertices  = _positions;
        _mesh.uv        = _uvs;
        _mesh.triangles = _triangles;

        Graphics.DrawMesh(_mesh, Matrix4x4.identity, _material, layer);
    }
}
