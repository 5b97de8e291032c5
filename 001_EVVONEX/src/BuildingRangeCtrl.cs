/*
 * Shows, hides and sizes a building's two range rings from a maximum and a minimum range.
 */
using EVVONEX.Anvil;
using UnityEngine;


public class BuildingRangeCtrl : MonoBehaviour
{
    public float maxAttackRange;
    public float minAttackRange;

    public Transform maxRangeCircle;
    public Transform minRangeCircle;


    Vector3 maxPosition;
    Vector3 minPosition;

    public void SetRange(float maxRange, float minRange)
    {
        SetRing(maxRangeCircle, maxRange);
        SetRing(minRangeCircle, minRange);
    }

    /// <summary>
    /// Each ring is scaled evenly to half the range, so a range of 10 gives scale 5. A range of
    /// zero or less hides the ring instead.
    /// </summary>
    void SetRing(Transform ring, float range)
    {
        if (range > 0.0f)
        {
            float visRange = range * 0.5f;
            ring.localScale = new Vector3(visRange, visRange, visRange);
            ring.gameObject.SetActive(true);
        }
        else
        {
            ring.gameObject.SetActive(false);
        }
    }
}
