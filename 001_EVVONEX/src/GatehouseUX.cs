/*
 * Controls a gatehouse made of four corner pieces, a launch point per corner, and four gates
 * joining adjacent corners. SetVisibility shows each corner and its launch point from one flag. A
 * gate is shown only when both corners it joins are shown: north needs NE and NW, east NE and SE,
 * south SE and SW, west NW and SW. A shown gate with at least two children is then swung open or
 * closed according to gatesOpen. GetClosestLaunchPoint picks the launch point nearest a target.
 */
using UnityEngine;
using EVVONEX;
using EVVONEX.Core.Math;
using EVVONEX.Core;
using EVVONEX.PELMEVEL.RTS;

public class GatehouseUX : MonoBehaviour
{
    public GameObject NorthEast;
    public GameObject NorthWest;
    public GameObject SouthEast;
    public GameObject SouthWest;

    public GameObject NorthEastLaunch;
    public GameObject NorthWestLaunch;
    public GameObject SouthEastLaunch;
    public GameObject SouthWestLaunch;

    public GameObject NorthGate;
    public GameObject SouthGate;
    public GameObject EastGate;
    public GameObject WestGate;

    /// <summary>
    /// Read only inside SetVisibility. Changing it has no visible effect until the next call.
    /// </summary>
    public bool gatesOpen = true;

    /// <summary>
    /// Local Euler angles for the first and second gate child. 285 equals -75, so the two turn by
    /// the same amount in opposite directions.
    /// </summary>
    Vector3 openGateA = new Vector3(0.0f, 75.0f, 0.0f);
    Vector3 openGateB = new Vector3(0.0f, 285.0f, 0.0f);

    public void Start()
    {

    }

    /// <summary>
    /// Squared distances keep the same ordering as real distances without a square root. Strict
    /// &lt; means ties keep the earlier point, in NE, NW, SE, SW order. Inactive launch points can
    /// still be chosen. If every distance overflows to infinity, null is returned.
    /// </summary>
    public GameObject GetClosestLaunchPoint(Vector3 targetPos)
    {
        float bestDist = float.MaxValue;
        GameObject bestLaunchPoint = null;

        float currentDist = (NorthEastLaunch.gameObject.transform.position - targetPos).sqrMagnitude;
        if (currentDist < bestDist)
        {
            bestDist = currentDist;
            bestLaunchPoint = NorthEastLaunch;
        }
        currentDist = (NorthWestLaunch.gameObject.transform.position - targetPos).sqrMagnitude;
        if (currentDist < bestDist)
        {
            bestDist = currentDist;
            bestLaunchPoint = NorthWestLaunch;
        }
        currentDist = (SouthEastLaunch.gameObject.transform.position - targetPos).sqrMagnitude;
        if (currentDist < bestDist)
        {
            bestDist = currentDist;
            bestLaunchPoint = SouthEastLaunch;
        }
        currentDist = (SouthWestLaunch.gameObject.transform.position - targetPos).sqrMagnitude;
        if (currentDist < bestDist)
        {
            bestDist = currentDist;
            bestLaunchPoint = SouthWestLaunch;
        }
        return bestLaunchPoint;
    }

    /// <summary>
    /// Each object is null-checked, so unassigned pieces are skipped, not treated as errors.
    /// </summary>
    public void SetVisibility(bool ne, bool nw, bool se, bool sw)
    {
        if (NorthEast != null)
        {
            NorthEast.SetActive(ne);
        }
        if (NorthWest != null)
        {
            NorthWest.SetActive(nw);
        }
        if (SouthEast != null)
        {
            SouthEast.SetActive(se);
        }
        if (SouthWest != null)
        {
            SouthWest.SetActive(sw);
        }

        if (NorthEastLaunch != null)
        {
            NorthEastLaunch.SetActive(ne);
        }
        if (NorthWestLaunch != null)
        {
            NorthWestLaunch.SetActive(nw);
        }
        if (SouthEastLaunch != null)
        {
            SouthEastLaunch.SetActive(se);
        }
        if (SouthWestLaunch != null)
        {
            SouthWestLaunch.SetActive(sw);
        }

        if (NorthGate != null)
        {
            // Example: ne true and nw false hides the north gate, while the east gate still shows
            // if se is true.
            if (ne && nw)
            {
                NorthGate.SetActive(true);
                // A gate with fewer than two children is shown but not rotated.
                if (NorthGate.transform.childCount > 1)
                {
                    if (gatesOpen == true)
                    {
                        OpenGates(NorthGate.transform);
                    }
                    else
                    {
                        CloseGates(NorthGate.transform);
                    }
                }
            }
            else
            {
                NorthGate.SetActive(false);
            }
        }
        if (EastGate != null)
        {
            if (ne && se)
            {
                EastGate.SetActive(true);
                if (EastGate.transform.childCount > 1)
                {
                    if (gatesOpen == true)
                    {
                        OpenGates(EastGate.transform);
                    }
                    else
                    {
                        CloseGates(EastGate.transform);
                    }
                }
            }
            else
            {
                EastGate.SetActive(false);
            }
        }
        if (SouthGate != null)
        {
            if (se && sw)
            {
                SouthGate.SetActive(true);
                if (SouthGate.transform.childCount > 1)
                {
                    if (gatesOpen == true)
                    {
                        OpenGates(SouthGate.transform);
                    }
                    else
                    {
                        CloseGates(SouthGate.transform);
                    }
                }
            }
            else
            {
                SouthGate.SetActive(false);
            }
        }
        if (WestGate != null)
        {
            if (nw && sw)
            {
                WestGate.SetActive(true);
                if (WestGate.transform.childCount > 1)
                {
                    if (gatesOpen == true)
                    {
                        OpenGates(WestGate.transform);
                    }
                    else
                    {
                        CloseGates(WestGate.transform);
                    }
                }
            }
            else
            {
                WestGate.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Only the first two children are rotated. Any further children keep their current angles.
    /// </summary>
    private void OpenGates(Transform parent)
    {
        if (parent.childCount > 1) //we're assuming both gates are parented directly underneath their gatehouse objects
        {
            parent.GetChild(0).localEulerAngles = openGateA;
            parent.GetChild(1).localEulerAngles = openGateB;
        }
    }

    /// <summary>
    /// Zeroes every child, including any beyond the second. With more than two children, this does
    /// not exactly reverse OpenGates.
    /// </summary>
    private void CloseGates(Transform parent)
    {
        for (int i = 0; i < parent.childCount; ++i)
        {
            parent.GetChild(i).localEulerAngles = Vector3.zero;
        }
    }
}
