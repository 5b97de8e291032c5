namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The behaviour that drives a battle unit. None is a unit without AI of its own.
    /// </summary>
    public enum UnitAIType
    {
        None,
        Minion,
        Healer,
        Sapper,
        Defender,
        Tower,
        Spawner
    }
}
