namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// What ends an effect: a time, the life of a unit, nothing (Indefinite). Invalid is an unset
    /// lifetime.
    /// </summary>
    public enum EffectLifeTimeSource
    {
        Invalid = -1,
        Time,
        Unit,
        Indefinite
    }
}
