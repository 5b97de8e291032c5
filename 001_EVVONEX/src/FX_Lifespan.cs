/*
 * Destroys its GameObject lifespan plus 0.1 seconds after Start.
 */
using UnityEngine;

public class FX_Lifespan : MonoBehaviour
{
    public float lifespan = 0;

	void Start ()
    {
        Destroy(gameObject, lifespan + 0.1f);
	}
}
