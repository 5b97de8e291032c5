/*
 * Once at Start, passes this object, magnitude and time to MFX_Prefab.MoveSine.
 */
using UnityEngine;

public class FX_Sine : MonoBehaviour
{
    public float magnitude;
    public float time;

    void Start()
    {
        MFX_Prefab.MoveSine(gameObject, magnitude, time);
    }
}
