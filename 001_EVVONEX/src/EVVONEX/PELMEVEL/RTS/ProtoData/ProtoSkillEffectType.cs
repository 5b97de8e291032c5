namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// The kind of a skill effect; ProtoSkillEffect.Create makes the matching class. Stored in the
    /// data file in front of each effect as a none-or-positive int (None is -1), so values are
    /// only ever added before cMaxCount.
    /// </summary>
    public enum ProtoSkillEffectType
    {
        None = -1,
        AddDamageType,
        ModifyDamageKeywordModifier,
        SetWorkOutputBonus,
        AddAbility,
        AddDamageTypeImmunity,
        ModifyDamageTypeResistance,
        EnableProperty,
        SetChargingBonus,
        SetTargetRetentionBonus,
        SetAlliedUnitPropertyBonus,
        ModifyAbility,
        CopyAbilityEffects,
        ModifyAbilityEffect,
        cMaxCount
    }
}
