namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// How found targets are ordered: by priority then closest, by distance, furthest first, or by
    /// damage.
    /// </summary>
    public enum TargetingPrioritySortOrder
    {
        PriorityThenClosest,
        Distance,
        Furthest,
        Damage
    }
}
