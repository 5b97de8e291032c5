namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// How a grid zone filters units by their tags: not at all, only the listed units, or all but
    /// the listed units.
    /// </summary>
    public enum GridZoneUnitFilterMask
    {
        Off,
        Inclusive,
        Exclusive
    }
}
