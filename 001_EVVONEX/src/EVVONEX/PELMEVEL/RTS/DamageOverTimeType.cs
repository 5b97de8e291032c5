namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The kinds of damage over time; cMaxCount stands for none.
    /// </summary>
    public enum DamageOverTimeType
    {
        Damage,
        Poison,
        cMaxCount
    }
}
