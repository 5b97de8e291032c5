namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// What a grid zone is used for.
    /// </summary>
    public enum GridZoneAppType
    {
        Disabled,
        Buildable,
        Landing,
        AreaOfEffect
    }
}
