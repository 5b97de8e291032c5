namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// The areas a unit can move through, bit indices of a BitVector32 set of areas (ProtoMap's
    /// pathing checks).
    /// </summary>
    public enum UnitPathableAreas
    {
        Land,
        Water,
        Air
    }
}
