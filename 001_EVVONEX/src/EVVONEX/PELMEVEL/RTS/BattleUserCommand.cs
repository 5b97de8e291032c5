namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Base of the battle commands a player gives (orders, cards, abilities, leaving the battle).
    /// Like every BattleSimCommand the battle sim carries them out by their Type.
    /// </summary>
    public abstract class BattleUserCommand : BattleSimCommand
    {
        protected BattleUserCommand()
        {
        }
    }
}
