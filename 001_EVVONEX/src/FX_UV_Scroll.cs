/*
 * Plays a texture sheet as a flipbook by stepping the main texture's offset through a tilesX by
 * tilesY grid at fps cells per second. Start first gives the renderer its own copy of the
 * material, so the offsets do not change other renderers that share the original.
 */
using System;
using System.Collections;
using UnityEngine;
using Random = UnityEngine.Random;

public class FX_UV_Scroll : MonoBehaviour {
    public bool setTextureScale;

    public int tilesX = 1;

    public int tilesY = 1;

    public float fps = 10f;

    public bool loop = true;
		
	private string textureID = "_MainTex";
	
    private Material materialCopy;

    private Renderer render;

    private void Start(){
        Renderer rend = GetComponent<Renderer>();
        if (rend == null) return;
        
        render = rend;
        if (render.sharedMaterial == null) return;
        
        materialCopy = new Material(render.sharedMaterial);
        render.sharedMaterial = materialCopy;
		
        if (setTextureScale)
        {
            // The scale shows one cell at a time, so a 4 by 2 sheet gets (0.25, 0.5).
            Vector2 scale = new Vector2(1f / tilesX, 1f / tilesY);
            render.sharedMaterial.SetTextureScale(textureID, scale);
        }
        StartCoroutine(UpdateTiling());
    }
    
    void OnEnable()
    {
        if (render == null) return;
        // Unity stops coroutines when the object is deactivated, so enabling it again restarts the
        // animation. On the first enable render is still null, and Start starts the coroutine
        // instead.
        StartCoroutine(UpdateTiling());
    }

    private IEnumerator UpdateTiling(){
        float x = 0f;
        float y = 0f;
        Vector2 offset = Vector2.zero;
        while (render != null)
        {
            // Rows run from the highest V offset down and columns run left to right. For a 2 by 2
            // sheet the offsets are (0,0.5), (0.5,0.5), (0,0), (0.5,0).
            for (int i = tilesY - 1; i >= 0; i--)
            {
                y = (float)i / tilesY;
                for (int j = 0; j <= tilesX - 1; j++)
                {
                    x = (float)j / tilesX;
                    offset.Set(x, y);
                    render.sharedMaterial.SetTextureOffset(textureID, offset);
                    // Each cell is held for 1/fps seconds, so fps 10 holds it 0.1 s.
                    yield return new WaitForSeconds(1f / fps);
                }
            }

            if (!loop)
            {
                yield break;
            }
        }
    }
}
