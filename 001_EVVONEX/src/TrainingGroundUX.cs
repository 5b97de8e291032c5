using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// On a training-ground prop (one of RoadPatchManagerUX.TrainingTargets): the spots idle troops
/// train at. A troop takes a free action point while it trains and hands it back after a cooldown;
/// ranged troops shoot at the target points. The prefab fills both lists.
/// </summary>
public class TrainingGroundUX : MonoBehaviour
{
    /// <summary>
    /// True for a ground for ranged troops, false for melee troops.
    /// </summary>
    public bool Ranged;

    /// <summary>
    /// Action points no troop stands on right now.
    /// </summary>
    public List<GameObject> UnoccupiedMeleeActionPoints = new List<GameObject>();

    /// <summary>
    /// Points projectiles are aimed at; with none, troops aim at the ground's own position.
    /// </summary>
    public List<GameObject> TargetPoints = new List<GameObject>();
}
