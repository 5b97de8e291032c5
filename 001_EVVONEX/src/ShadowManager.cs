/*
 * Draws registered shadow meshes through shared dynamic meshes, one SpriteBatch per render layer
 * and material pair, held by a lazily created singleton GameObject. RegisterShadow copies a
 * ShadowInstance's mesh into a slot of the matching batch and records it. Each LateUpdate re-reads
 * every instance's visibility and transform, rewrites its slot's vertices in world space and
 * renders each batch on its layer. UnregisterShadow releases the slot and removes batches and map
 * entries that become empty, keeping both maps on the same layer and material keys.
 */
using UnityEngine;
using System.Collections.Generic;

public class ShadowManager : MonoBehaviour
{
    private static ShadowManager _instance;

    /// <summary>
    /// First access creates the manager; UnregisterShadow checks _instance before using this
    /// getter, so it never creates one.
    /// </summary>
    public static ShadowManager Instance
    {
        get
        {
            if (_instance == null)
            {
                GameObject go = new GameObject("Shadow Manager");
                _instance = go.AddComponent<ShadowManager>();
            }
            return _instance;
        }
    }

    /// <summary>
    /// Holds, per layer and per material, the shadows placed in that batch. It must stay
    /// key-for-key in step with _batches, because LateUpdate indexes this map with keys read from
    /// _batches.
    /// </summary>
    private Dictionary< int, Dictionary< Material, List< ShadowManager.ShadowSpriteEntry > > > _shadows = new Dictionary<int, Dictionary<Material, List<ShadowManager.ShadowSpriteEntry>>>();
    private Dictionary< int, Dictionary< Material, SpriteBatch > > _batches = new Dictionary<int, Dictionary<Material, SpriteBatch>>();

    public static void RegisterShadow(ShadowInstance shadow)
    {
        // Clearing any earlier slot first means registering the same instance twice replaces its
        // entry instead of drawing it twice.
        UnregisterShadow(shadow); // I'd really like to do a bookkeep and assert here? There's not much purpose of calling register twice no?
		
		if (shadow == null || shadow.material == null || shadow.mesh == null) {
			return;
		}
		
        if (!Instance._batches.ContainsKey(shadow.layer))
        {
            Instance._batches[shadow.layer] = new Dictionary<Material, SpriteBatch>();
            Instance._shadows[shadow.layer] = new Dictionary<Material, List<ShadowSpriteEntry>>();
        }

        Dictionary<Material, SpriteBatch> layerbatches = Instance._batches[shadow.layer];
        Dictionary<Material, List<ShadowSpriteEntry>> layershadows = Instance._shadows[shadow.layer];

        if (!layerbatches.ContainsKey(shadow.material))
        {
            SpriteBatch b = new SpriteBatch(shadow.material);
            b.MarkDynamic();
            layerbatches[shadow.material] = b;
            layershadows[shadow.material] = new List<ShadowSpriteEntry>();
        }

        // Slot size comes straight from the mesh: a quad with 4 vertices and 6 indices asks for 4
        // vertices and 2 triangles.
        SpriteBatchEntry spriteEntry = layerbatches[shadow.material].AllocateSprite(shadow.mesh.vertexCount, shadow.mesh.triangles.Length / 3);
        spriteEntry.SetPositions(shadow.mesh.vertices);
        spriteEntry.SetUVs(shadow.mesh.uv);
        spriteEntry.SetTriangles(shadow.mesh.triangles);
        spriteEntry.Show();

        ShadowSpriteEntry ssentry = new ShadowSpriteEntry();
        ssentry.shadow = shadow;
        ssentry.sprite = spriteEntry;
        // Keeps the mesh's local-space vertices, which LateUpdate transforms each frame into the
        // slot's world positions.
        ssentry.positions = shadow.mesh.vertices;

        layershadows[shadow.material].Add(ssentry);
    }

    public static void UnregisterShadow(ShadowInstance shadow)
    {
        if (_instance != null)
        {
            foreach (KeyValuePair<int, Dictionary<Material, List<ShadowSpriteEntry>>> layershadowsPair in Instance._shadows)
            {
                int layer = layershadowsPair.Key;
                foreach (KeyValuePair<Material, List<ShadowSpriteEntry>> materialshadowsPair in layershadowsPair.Value)
                {
                    Material material = materialshadowsPair.Key;
                    List<ShadowSpriteEntry> shadows = materialshadowsPair.Value;

                    foreach (ShadowSpriteEntry ssentry in shadows)
                    {
                        if (ssentry.shadow == shadow)
                        {
                            // Shadows are found by a linear scan of every list; a shadow that was
                            // never registered falls through all loops, and nothing changes.
                            SpriteBatch b = Instance._batches[layer][material];
                            b.ReleaseSprite(ssentry.sprite);

                            shadows.Remove(ssentry);
                            if (shadows.Count == 0)
                            {
                                b.Destroy();
                                Instance._batches[layer].Remove(material);
                                Instance._shadows[layer].Remove(material);
                                
                                if (Instance._shadows[layer].Count == 0)
                                {
                                    Instance._shadows.Remove(layer);
                                    Instance._batches.Remove(layer);
                                }
                            }

                            // Leaving at once is required: the list and both maps were just
                            // modified, and continuing any enclosing foreach would throw.
                            return;
                        }
                    }
                }
            }
        }
    }

    #region Internal Types
    private sealed class ShadowSpriteEntry
    {
        public SpriteBatchEntry sprite;
        public ShadowInstance shadow;
        public Vector3[] positions;
    }
    #endregion

    private void LateUpdate()
    {
        Dictionary<int, Dictionary<Material, SpriteBatch>>.Enumerator eLayers = _batches.GetEnumerator();

        while (eLayers.MoveNext())
        {
            KeyValuePair<int, Dictionary<Material, SpriteBatch>> layerPair = eLayers.Current;
            int layer = layerPair.Key;
            Dictionary<Material, SpriteBatch> materials = layerPair.Value;

            Dictionary<Material, SpriteBatch>.Enumerator eMaterials = materials.GetEnumerator();

            while (eMaterials.MoveNext())
            {
                KeyValuePair<Material, SpriteBatch> materialPair = eMaterials.Current;
                Material material = materialPair.Key;
                SpriteBatch batch = materialPair.Value;

                List<ShadowSpriteEntry> shadows = _shadows[layer][material];
                for (int ii = 0, mm = shadows.Count; ii < mm; ii++)
                {
                    ShadowSpriteEntry ss = shadows[ii];
                    // Hidden shadows get their slot collapsed and skip the vertex transform.
                    ss.sprite.SetVisibility(ss.shadow.visible);
                    if (ss.shadow.visible)
                    {
                        // Example: local vertex (1,0,0) with position (0,0.1,0), no rotation and
                        // scale 2 becomes (2,0.1,0), already in world space for the identity draw
                        // matrix.
                        Matrix4x4 matrix = Matrix4x4.TRS(ss.shadow.position, ss.shadow.rotation, ss.shadow.scale);
                        for (int ss_ii = 0, ss_mm = ss.sprite.numVertices; ss_ii < ss_mm; ss_ii++)
                        {
                            ss.sprite.SetPosition(ss_ii, matrix.MultiplyPoint3x4(ss.positions[ss_ii]));
                        }
                    }
                }

                // Runs once per batch, after all of its slots have been rewritten.
                batch.Render(layer);
            }
        }
    }
}
