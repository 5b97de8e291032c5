namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Leaves the battle (Type eBattleExitCmd): the battle ends as a retreat. QuitingReplay is
    /// set by the battle sim when the command leaves a replay; it is not saved.
    /// </summary>
    public sealed class ExitBattleCommand : BattleUserCommand
    {
        public bool QuitingReplay;

        public ExitBattleCommand()
        {
        }
    }
}
