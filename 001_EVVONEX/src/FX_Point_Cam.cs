/*
 * Copies the active terrain camera's rotation onto this object every frame. Frames where any link
 * in that chain is null are skipped.
 */
using EVVONEX.Anvil;
using UnityEngine;

public class FX_Point_Cam : MonoBehaviour
{
    void Start()
    {
	
    }
	
    void Update()
    {
        if (Anvil.ActiveUX != null && Anvil.ActiveUX.TerrainVisual != null && Anvil.ActiveUX.TerrainVisual.ActiveCamera != null)
        {
            transform.rotation = Anvil.ActiveUX.TerrainVisual.ActiveCamera.transform.rotation;
        }
    }
}
