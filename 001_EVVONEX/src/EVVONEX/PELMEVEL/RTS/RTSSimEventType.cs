namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// RTSSimEvent.Type values as the battle overlay switches on them (the type is an int, so
    /// these are int constants): each is the RTSEventType the sim raises the event with.
    /// </summary>
    public static class RTSSimEventType
    {
        public const int UnitSummonedInternal = (int)RTSEventType.eSummon;
        public const int UnitDied = (int)RTSEventType.eDied;
        public const int Attack = (int)RTSEventType.eAttack;
        public const int AbilityCast = (int)RTSEventType.eAbilityCast;
        public const int BattleStarGained = (int)RTSEventType.eGetStar;
        public const int InvokeUserActivatedAbilityResult = (int)RTSEventType.eInvokeUserActivatedAbilityResponse;
        public const int ManaRushActivated = (int)RTSEventType.eBattleManaRush;
        public const int CreditsConsumed = (int)RTSEventType.eManaChange;

        /// <summary>
        /// A change of the user-activated abilities' cooldowns. The sim raises no such event yet;
        /// the value is apart from every RTSEventType (and from -1, an unset Type).
        /// </summary>
        public const int InvokeUserActivatedAbilityCooldownUpdated = -2;
    }
}
