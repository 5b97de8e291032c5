namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// What a skill effect changes: the card, the unit, one of its abilities, or one effect of an
    /// ability.
    /// </summary>
    public enum ProtoSkillEffectTarget
    {
        Card,
        Unit,
        Ability,
        AbilityEffect,
    }
}
