/*
 * Deactivates its own GameObject as soon as it wakes.
 */
using UnityEngine;

public class FX_Hide_On_Play : MonoBehaviour
{
    void Awake()
    {
        gameObject.SetActive(false);
    }
}
