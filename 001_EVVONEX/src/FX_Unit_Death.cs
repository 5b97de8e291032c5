/*
 * Turns a model into a dissolving death effect. Start picks the object three levels up and its
 * first Renderer, then a coroutine waits delay seconds and puts material into every slot of that
 * renderer. From then on Update rebuilds a MaterialPropertyBlock each frame from the color,
 * texture and float fields. Meanwhile Destroy removes this object lifespan seconds out.
 */
using System;
using System.Collections;
using UnityEngine;
using Random = UnityEngine.Random;

public class FX_Unit_Death : MonoBehaviour
{
    //Lifespan variable
    public float lifespan;
    //Delay until start of effect
    public float delay;


    //Some of the properties are overlayed
    public Material material;
    public Color color;
    public Texture rgb;
    public Texture bump;
    public Texture detail;
    public Texture noise;
    public float dissolve;
    public float edge;
    public Color edgeColor;
    public Color edgeEmission;
    public float tiling;

    private Transform fx;
    private Renderer fxRender;
    private MaterialPropertyBlock matBlock;
    private bool changeMats;


    //Property IDs
    private static int sColorId = -1;
    /// <summary>
    /// -1 marks an ID that has not been looked up yet. The fields are static and shared by every
    /// instance, so each getter below resolves its name once and returns the cached ID after that.
    /// </summary>
    private static int sMainTexId = -1;
    private static int sBumpMapId = -1;
    private static int sDetailAlbedoMapId = -1;
    private static int sNoiseTexId = -1;
    private static int sDissolveId = -1;
    private static int sEdgeId = -1;
    private static int sEdgeColorId = -1;
    private static int sEdgeEmissionId = -1;
    private static int sTilingId = -1;

    //Property ID getters
    static int cColorId { get { if (sColorId == -1) sColorId = Shader.PropertyToID("_Color"); return sColorId; } }
    static int cMainTexId { get { if (sMainTexId == -1) sMainTexId = Shader.PropertyToID("_MainTex"); return sMainTexId; } }
    static int cBumpMapId { get { if (sBumpMapId == -1) sBumpMapId = Shader.PropertyToID("_BumpMap"); return sBumpMapId; } }
    static int cDetailAlbedoMapId { get { if (sDetailAlbedoMapId == -1) sDetailAlbedoMapId = Shader.PropertyToID("_DetailAlbedoMap"); return sDetailAlbedoMapId; } }
    static int cNoiseTexId { get { if (sNoiseTexId == -1) sNoiseTexId = Shader.PropertyToID("_NoiseTex"); return sNoiseTexId; } }
    static int cDissolveId { get { if (sDissolveId == -1) sDissolveId = Shader.PropertyToID("_Dissolve"); return sDissolveId; } }
    static int cEdgeId { get { if (sEdgeId == -1) sEdgeId = Shader.PropertyToID("_Edge"); return sEdgeId; } }
    static int cEdgeColorId { get { if (sEdgeColorId == -1) sEdgeColorId = Shader.PropertyToID("_EdgeColor"); return sEdgeColorId; } }
    static int cEdgeEmissionId { get { if (sEdgeEmissionId == -1) sEdgeEmissionId = Shader.PropertyToID("_EdgeEmission"); return sEdgeEmissionId; } }
    static int cTilingId { get { if (sTilingId == -1) sTilingId = Shader.PropertyToID("_Tiling"); return sTilingId; } }


    // Use this for initialization
    void Start()
    {
        //One needs to get quite deep in the hierarchy to get the necessary objects
        fx = transform.parent.parent.parent;
        // This object must sit at least three levels deep. The Renderer found may be on fx itself
        // or on any descendant.
        fxRender = fx.GetComponentInChildren<Renderer>();
        matBlock = new MaterialPropertyBlock();
        // Update skips all material work until ChangeMats sets this, so nothing is overridden
        // during the delay.
        changeMats = false;

        StartCoroutine(Delay());

    }


    // Update is called once per frame
    void Update()
    {
        //Only need to change materials once, update constantly
        if (changeMats)
        {
            UpdateMat();
        }

        // Destruction is requested again every frame. The request from the first frame comes due
        // first, lifespan seconds after it. If lifespan is shorter than delay, the object is gone
        // before the materials change.
        Destroy(gameObject, lifespan);
    }

    private IEnumerator Delay()
    {
        //Wait for the set delay before starting effect
        yield return new WaitForSeconds(delay);

        ChangeMats();
    }

    private void ChangeMats()
    {
        //Create new material array and change materials of model
        var newMats = new Material[fxRender.materials.Length];
        // Every slot gets the same material, so a renderer with three submeshes ends up with three
        // references to it.
        for (int i = 0; i < fxRender.materials.Length; i++)
        {
            newMats[i] = material;
        }
        // The whole array is assigned back, because changing slots in the array the materials
        // getter returns would not reach the renderer.
        fxRender.materials = newMats;

        changeMats = true;
        // Called once right away so the overrides appear on the same frame the materials change,
        // not from the next Update.
        UpdateMat();

    }

    void UpdateMat()
    {
        //Clear out material properties, set main variables
        matBlock.Clear();
        // The block is cleared and refilled with exactly these ten values. SetPropertyBlock with
        // no index applies them over every material on the renderer without editing the material
        // asset.
        matBlock.SetColor(cColorId, color);
        matBlock.SetTexture(cMainTexId, rgb);
        matBlock.SetTexture(cBumpMapId, bump);
        matBlock.SetTexture(cDetailAlbedoMapId, detail);
        matBlock.SetTexture(cNoiseTexId, noise);
        matBlock.SetFloat(cDissolveId, dissolve);
        matBlock.SetFloat(cEdgeId, edge);
        matBlock.SetColor(cEdgeColorId, edgeColor);
        matBlock.SetColor(cEdgeEmissionId, edgeEmission);
        matBlock.SetFloat(cTilingId, tiling);
        
        fxRender.SetPropertyBlock(matBlock);

    }

}
