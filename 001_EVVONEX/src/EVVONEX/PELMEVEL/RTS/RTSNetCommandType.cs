namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The battle command types as they are created and sent (RTSSimCommand.Type); RTSCommandType
    /// names the same values on the handling side.
    /// </summary>
    public enum RTSNetCommandType
    {
        eMove,
        eAttack,
        eCastAbility,
        eAutoStart,
        eInvokeUserActivatedAbility,
        eBattleExitCmd
    }
}
