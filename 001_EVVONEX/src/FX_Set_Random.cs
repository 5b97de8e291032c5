/*
 * Once at Start, hands this object and each min/max pair to the MFX_Prefab random helpers for
 * size, position and rotation, in that order.
 */
using UnityEngine;

public class FX_Set_Random : MonoBehaviour
{
    public Vector3 minPosition;
    public Vector3 maxPosition;
    public Vector3 minRotation;
    public Vector3 maxRotation;
    public Vector3 minSize;
    public Vector3 maxSize; 

    // Use this for initialization
    void Start()
    {
        MFX_Prefab.RandomSizeV(gameObject, minSize, maxSize);
        MFX_Prefab.RandomPositionV(gameObject, minPosition, maxPosition);
        MFX_Prefab.RandomRotationV(gameObject, minRotation, maxRotation);
    }
}
