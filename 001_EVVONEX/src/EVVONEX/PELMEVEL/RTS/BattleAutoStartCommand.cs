namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Starts the battle without waiting for the player (Type eAutoStart); the battle sim raises
    /// it itself.
    /// </summary>
    public sealed class BattleAutoStartCommand : BattleSimCommand
    {
        public BattleAutoStartCommand()
        {
        }
    }
}
