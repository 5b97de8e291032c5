namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The battle command types as the battle sim handles them (RTSSimCommand.Type). Each equals
    /// the RTSNetCommandType the command is created with.
    /// </summary>
    public enum RTSCommandType
    {
        MoveTo = (int)RTSNetCommandType.eMove,
        Attack = (int)RTSNetCommandType.eAttack,
        CastAbility = (int)RTSNetCommandType.eCastAbility,
        SignalBattleStart = (int)RTSNetCommandType.eAutoStart,
        InvokeUserActivatedAbility = (int)RTSNetCommandType.eInvokeUserActivatedAbility,
        Exit = (int)RTSNetCommandType.eBattleExitCmd
    }
}
