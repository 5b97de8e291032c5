namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The events the battle sim raises for the UX (RTSSimEvent.Type, set by the
    /// RTSBattleSimExtensions.UxEvent* helpers). BattleEvent and RTSSimEventType name the same
    /// values on the listening side.
    /// </summary>
    public enum RTSEventType
    {
        eSummon,
        eDied,
        ePlayEffectInWorld,
        eAttack,
        eChainLightning,
        eUnitTaunt,
        eCharm,
        eHealOverTime,
        eUnitRespondingToTaunt,
        eUnitRespondingToFlare,
        eResourceStolen,
        eItemReleased,
        eBattleStarted,
        eBattleComplete,
        eBattleEndingConflictIdleUnits,
        eModiyHealth,
        eHealthRegen,
        eDeployLocationInvalid,
        eInvokeUserActivatedAbilityResponse,
        eFlare,
        eGetStar,
        eCastAbilityInvalid,
        eAbilityCast,
        eArmyChange,
        eDotStateChange,
        eStunnedUnit,
        eUxChanged,
        eUnitChangedTeams,
        eTemporaryStatChange,
        eManaChange,
        eBattleManaRush,
        eAbilityParamsModded,
        ePassiveAbilityTriggered,
        eUnitPerformingDistraction,
        eUnitDistractionChanged,
        eUnitAIStateChange,
        eUnitMove,
        eUnitPropertyChanged,
        eUnitSelfDestructChanged
    }
}
