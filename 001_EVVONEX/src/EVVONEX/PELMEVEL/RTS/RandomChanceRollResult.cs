namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The outcome of a chance roll: a chance of zero never hits and a certain one always does,
    /// without rolling; otherwise the roll hits or misses.
    /// </summary>
    public enum RandomChanceRollResult
    {
        Zero,
        Certain,
        RollHit,
        RollMiss
    }
}
