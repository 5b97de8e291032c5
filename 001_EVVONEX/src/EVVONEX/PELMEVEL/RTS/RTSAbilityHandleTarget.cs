namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// What an RTSAbilityHandle points at: an ability of a unit, a spell card of the army, or a god
    /// power. Invalid is a handle that points at nothing.
    /// </summary>
    public enum RTSAbilityHandleTarget
    {
        Invalid = -1,
        Unit,
        Spell,
        God
    }
}
