namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The battle teams by their side: the player's army attacks, so the friendly team is the
    /// attacker.
    /// </summary>
    public static class RTSTeamId
    {
        public const Team Friendly = Team.Attacker;
    }
}
