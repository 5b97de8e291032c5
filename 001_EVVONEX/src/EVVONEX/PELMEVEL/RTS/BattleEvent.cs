/*
 * Maps each battle UX event name to an RTSEventType: every member's value is that event type cast
 * to int, so the sim's event type and the UX name convert into each other with a plain cast and no
 * lookup table.
 */
namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The battle sim's UX events as the battle UX names them (RTSBattleSimUxEvent.UxEventType):
    /// each is the RTSEventType the sim raises the event with.
    /// </summary>
    public enum BattleEvent
    {
        /// <summary>
        /// Renumbering RTSEventType changes these values too, so any BattleEvent number kept
        /// outside this enum must be read against the same RTSEventType numbering.
        /// </summary>
        Summon = (int)RTSEventType.eSummon,
        Die = (int)RTSEventType.eDied,
        PlayEffectInWorld = (int)RTSEventType.ePlayEffectInWorld,
        Attack = (int)RTSEventType.eAttack,
        ChainLightning = (int)RTSEventType.eChainLightning,
        Taunt = (int)RTSEventType.eUnitTaunt,
        Charm = (int)RTSEventType.eCharm,
        HealOverTime = (int)RTSEventType.eHealOverTime,
        TauntUnitResponse = (int)RTSEventType.eUnitRespondingToTaunt,
        FlaredUnitResponse = (int)RTSEventType.eUnitRespondingToFlare,
        ResourcesStolen = (int)RTSEventType.eResourceStolen,
        RewardItemsReleased = (int)RTSEventType.eItemReleased,
        BattleStarted = (int)RTSEventType.eBattleStarted,
        BattleCompleted = (int)RTSEventType.eBattleComplete,
        BattleEndingDueToIdleUnits = (int)RTSEventType.eBattleEndingConflictIdleUnits,
        /// <summary>
        /// The member names here differ from the RTSEventType names; a new member must take its
        /// value from the event type the sim raises, not from its position in this list.
        /// </summary>
        DamageDone = (int)RTSEventType.eModiyHealth,
        HealthRegen = (int)RTSEventType.eHealthRegen,
        DeployLocationInvalid = (int)RTSEventType.eDeployLocationInvalid,
        SpawnFlare = (int)RTSEventType.eFlare,
        CastAbilityInvalid = (int)RTSEventType.eCastAbilityInvalid,
        ArmyChanged = (int)RTSEventType.eArmyChange,
        DamageOverTime = (int)RTSEventType.eDotStateChange,
        StunnedUnit = (int)RTSEventType.eStunnedUnit,
        UxChange = (int)RTSEventType.eUxChanged,
        TemporaryUnitStatChange = (int)RTSEventType.eTemporaryStatChange,
        ManaChange = (int)RTSEventType.eManaChange,
        AbilityParametersModded = (int)RTSEventType.eAbilityParamsModded,
        AIStateChange = (int)RTSEventType.eUnitAIStateChange,
        UnitMove = (int)RTSEventType.eUnitMove,
        UnitPropertyChanged = (int)RTSEventType.eUnitPropertyChanged,
        SelfDestruct = (int)RTSEventType.eUnitSelfDestructChanged
    }
}
