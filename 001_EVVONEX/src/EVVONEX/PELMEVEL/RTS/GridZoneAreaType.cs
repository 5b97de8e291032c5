namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// How a grid zone area is given: no area, a set of cells, or a box. Stored as one byte.
    /// </summary>
    public enum GridZoneAreaType
    {
        None,
        Cells,
        Box
    }
}
