namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// How a grid zone affects the pathable areas: not at all, allows them, or restricts them.
    /// </summary>
    public enum GridZonePathableAreaFilterMask
    {
        Off,
        Allow,
        Restrict
    }
}
