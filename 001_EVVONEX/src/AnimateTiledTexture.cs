/*
 * Plays a grid sprite sheet. Start shrinks the main texture to one of columns × rows cells, and a
 * looping coroutine moves the offset to the next cell every 1/framesPerSecond seconds. Both
 * changes go to the shared material, so every renderer using it animates together.
 */
using UnityEngine;
using System.Collections;

internal class AnimateTiledTexture : MonoBehaviour
{
    int index = 0;
    public int columns = 2;
    public int rows = 2;
    public float framesPerSecond= 10.0f;

    // Use this for initialization
    void Start()
    {
        StartCoroutine(updateTiling());
        // set tiling size
        var size = new Vector2(1f / columns, 1f / rows);
        GetComponent<Renderer>().sharedMaterial.SetTextureScale("_MainTex", size);
    }
		
    private IEnumerator updateTiling()
    {
        while (true)
        {
            // Incremented before use, so the first cell shown is 1, not 0. With columns 2 and rows
            // 2, index 3 gives offset (0.5, 0.5).
            index++;
            if (index >= rows * columns)
                index = 0;

            // build offset
            var offset = new Vector2((float)index / columns - (index / columns), (float)(index / columns) / rows);

            GetComponent<Renderer>().sharedMaterial.SetTextureOffset("_MainTex", offset);
            yield return new WaitForSeconds(1 / framesPerSecond);
        }
    }
}
