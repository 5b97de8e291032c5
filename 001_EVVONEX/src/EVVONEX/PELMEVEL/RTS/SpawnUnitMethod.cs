namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// How a unit comes into a battle. Default lets the ability decide, Force places it even where
    /// it cannot stand.
    /// </summary>
    public enum SpawnUnitMethod
    {
        Default,
        Spawn,
        Summon,
        Force
    }
}
