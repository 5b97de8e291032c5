namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// How often something may be done.
    /// </summary>
    public enum LimitType
    {
        Unlimited,
        Once,
        Daily
    }
}
