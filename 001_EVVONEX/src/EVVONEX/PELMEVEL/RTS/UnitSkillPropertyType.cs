namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Properties a skill effect gives a unit (CachedUnitValues.Apply).
    /// </summary>
    public enum UnitSkillPropertyType
    {
        ClearsDamageOverTime,
        ClearsPoisonOverTime,
        IsBrieflyInvisibleToTowers,
        CanShatterTargets,
        CannotTakeDamageOverTime,
        SetUnitStatModLimits,
        StunEffectImmunity
    }
}
