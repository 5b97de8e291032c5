/*
 * Deactivates its own GameObject time seconds after Start, through Invoke by method name.
 */
using UnityEngine;

public class FX_Deactivate : MonoBehaviour
{
    [Tooltip("Time in seconds")]
    public float time = 0f;

	void Start ()
    {
        Invoke("Deactivate", time);
	}
	
    void Deactivate()
    {
        gameObject.SetActive(false);
    }
}
