namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Which hot spots of a target an attacker aims at (ProtoUnitUx.TargetHotSpot). Low and High
    /// pick among the points tagged low (w == 0) or high (w == 1); Any picks among all points.
    /// Stored in the proto data as an int.
    /// </summary>
    public enum HotSpotHeight
    {
        Any,
        Low,
        High,
    }
}
