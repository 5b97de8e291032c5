namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Whether an ability can be used now, and if not why.
    /// </summary>
    public enum AbilityCanInvokeResult
    {
        Success,
        Failure,
        OnCooldown,
        InvalidTarget,
        InvalidArea,
        InvalidAreaIsProtected,
        OutsideMap
    }
}
