/*
 * Spins this object about its local Y axis at speed degrees per second.
 */
using UnityEngine;

public class FX_Tornado : MonoBehaviour
{
    public float speed;

    void Update()
    {
        transform.Rotate(Vector3.up * speed * Time.deltaTime);
    }
}
