namespace EVVONEX.UX.RTS
{
    /// <summary>
    /// The side of a building whose hot spots are used, worked out from where the attacker stands
    /// (RTSBaseObjectUX.DetermineHotSpotLocation); FX_HitPoints keeps one point list per side.
    /// </summary>
    public enum HotSpotLocation
    {
        North,
        South,
        East,
        West,
    }
}
