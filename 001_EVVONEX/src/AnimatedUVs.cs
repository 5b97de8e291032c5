/*
 * Scrolls a texture on one of the renderer's materials by uvAnimationRate per second. The offset
 * keeps growing while the renderer is disabled but is applied only when it is enabled.
 */
using UnityEngine;

public class AnimatedUVs : MonoBehaviour
{

public int materialIndex = 0;
public Vector2 uvAnimationRate = new Vector2( 1.0f, 0.0f );
public string textureName = "_MainTex";
 
Vector2 uvOffset = Vector2.zero;
 
void LateUpdate() 
{
    uvOffset += ( uvAnimationRate * Time.deltaTime );
    if(GetComponent<Renderer>().enabled)
    {
            GetComponent<Renderer>().materials[ materialIndex ].SetTextureOffset( textureName, uvOffset );
    }
}
}
