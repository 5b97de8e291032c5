namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The battle team of the player, who attacks.
    /// </summary>
    public static class TeamID
    {
        public const Team Player = Team.Attacker;
    }
}
