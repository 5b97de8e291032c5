namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Base of the commands the battle sim queues and carries out itself: the command only holds
    /// the data, and RTSBattleSim.ProcessCommand acts on it by its Type (RTSCommandType).
    /// </summary>
    public abstract class BattleSimCommand : RTSSimCommand
    {
        protected BattleSimCommand()
        {
        }
    }
}
