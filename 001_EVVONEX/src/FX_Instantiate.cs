/*
 * Spawns fxPrefab at the bone's world position with no rotation and, if child is set, parents it
 * to the bone.
 */
using UnityEngine;

public class FX_Instantiate
{
    public static void Setup(GameObject fxPrefab, GameObject attachBone, bool child)
    {
        var position = attachBone.transform.position;
        var instantiate = UnityEngine.Object.Instantiate(fxPrefab, position, Quaternion.identity);
        if (child)
        {
            instantiate.transform.parent = attachBone.transform;
        }
    }
}
