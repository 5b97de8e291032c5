/*
 * Once at Start, passes this object and the rotation range to MFX_Prefab.RandomRotationV.
 */
using UnityEngine;

public class FX_Set_Random_Rotation : MonoBehaviour
{
    public Vector3 minRotation;
    public Vector3 maxRotation;

    // Use this for initialization
    void Start()
    {
        MFX_Prefab.RandomRotationV(gameObject, minRotation, maxRotation);
    }
}
