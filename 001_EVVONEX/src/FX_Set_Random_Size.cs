/*
 * Once at Start, passes this object and the size range to MFX_Prefab.RandomSize.
 */
using UnityEngine;

public class FX_Set_Random_Size : MonoBehaviour
{
    public float minSize;
    public float maxSize;

    // Use this for initialization
    void Start()
    {
        MFX_Prefab.RandomSize(gameObject, minSize, maxSize);
    }
}
