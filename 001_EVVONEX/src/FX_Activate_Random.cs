/*
 * Activates one fx entry chosen at random in Awake, with the upper bound exclusive; a null entry
 * stays inactive.
 */
using UnityEngine;
using System.Collections.Generic;

public class FX_Activate_Random : MonoBehaviour
{
    public List<GameObject> fx;
    int rnd;

    void Awake()
    {
        rnd = Random.Range(0, fx.Count);
    }

    void Start()
    {
        if (fx[rnd] != null)
            fx[rnd].SetActive(true);
    }
}
