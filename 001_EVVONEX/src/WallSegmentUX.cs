using UnityEngine;

/// <summary>
/// On a wall piece's visual: the connector pieces towards each neighbouring wall and the rubble
/// shown on each side once that neighbour is destroyed in battle. The prefab sets the objects;
/// a side without one is skipped.
/// </summary>
public class WallSegmentUX : MonoBehaviour
{
    public GameObject North;
    public GameObject East;
    public GameObject South;
    public GameObject West;

    public GameObject NorthDestroyed;
    public GameObject EastDestroyed;
    public GameObject SouthDestroyed;
    public GameObject WestDestroyed;

    /// <summary>
    /// Shows the connector towards each side that has a wall next to it and hides the others.
    /// </summary>
    public void SetVisibility(bool north, bool east, bool south, bool west)
    {
        SetActive(North, north);
        SetActive(East, east);
        SetActive(South, south);
        SetActive(West, west);
    }

    private static void SetActive(GameObject piece, bool active)
    {
        if (piece != null)
        {
            piece.SetActive(active);
        }
    }
}
