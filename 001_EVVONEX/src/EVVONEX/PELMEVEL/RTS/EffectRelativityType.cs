namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// How a modifier's value applies to a stat: Absolute adds it, Percent adds that part of the
    /// current value, BasePercent that part of the base value; the Assign forms set the stat
    /// instead of adding.
    /// </summary>
    public enum EffectRelativityType
    {
        Absolute,
        Percent,
        BasePercent,
        Assign,
        BasePercentAssign
    }
}
