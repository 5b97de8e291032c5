namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The unit stats that stat modifiers change. cMaxCount (also SIZE) is the number of stats, the
    /// length of arrays indexed by stat.
    /// </summary>
    public enum UnitStatType
    {
        Hitpoints,
        AttackMod,
        DefenseMod,
        SpeedMod,
        DamageOverTime,
        PoisonOverTime,
        cMaxCount,
        SIZE = cMaxCount
    }
}
