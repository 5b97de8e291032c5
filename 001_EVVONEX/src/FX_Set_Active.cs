/*
 * After delay, activates or deactivates every GameObject in fx according to setActive. Null
 * entries are skipped.
 */
using System.Collections.Generic;
using UnityEngine;

public class FX_Set_Active : MonoBehaviour
{
    public enum SetActive
    {
        True,
        False
    }

    public List<GameObject> fx;
    public float delay;
    public SetActive setActive;
    private bool active;

    // Use this for initialization
    void Start()
    {
        // The enum becomes a bool once here. The delayed lambda reads that bool, so it uses the
        // choice made at Start.
        if (setActive == SetActive.True)
        {
            active = true;
        }
        else
        {
            active = false;
        }

        LeanTween.delayedCall(delay, (f) =>
        {
            for (var i = 0; i < fx.Count; i++)
            {
                if (fx[i] != null)
                {
                    fx[i].gameObject.SetActive(active);
                }
            }
        });
    }
}
