namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The answer to a request to use a user-activated ability.
    /// </summary>
    public enum InvokeUserActivatedAbilityResult
    {
        Success,
        FailedStillOnCooldown,
        FailedNoMoreUses
    }
}
