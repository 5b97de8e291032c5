/*
 * Stores a building's hit points as Vector4 lists for four sides and returns the list for a
 * requested HotSpotLocation.
 */
using UnityEngine;
using System.Collections.Generic;
using EVVONEX.UX.RTS;

public class FX_HitPoints : MonoBehaviour
{
    public List<Vector4> hitPointsNorth;
    public List<Vector4> hitPointsSouth;
    public List<Vector4> hitPointsEast;
    public List<Vector4> hitPointsWest;
    public float heightBuilding;

    public HotSpotLocation listTarget;
    public int listIndex;
    public int pointNum;

    public List<Vector4> GetPoints(HotSpotLocation location)
    {
        switch (location)
        {
            case HotSpotLocation.North:
                return hitPointsNorth;
            case HotSpotLocation.South:
                return hitPointsSouth;
            case HotSpotLocation.East:
                return hitPointsEast;
            case HotSpotLocation.West:
                return hitPointsWest;
        }

        // Any location other than the four sides gives null. Matched lists are returned by
        // reference, so callers that change them edit the stored data.
        return null;
    }
}
