namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// How an estimated damage compares with the usual damage, for display.
    /// </summary>
    public enum DamageValueGrading
    {
        Normal,
        Good,
        Bad
    }
}
