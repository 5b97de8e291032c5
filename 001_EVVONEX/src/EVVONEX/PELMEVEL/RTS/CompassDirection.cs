namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The four directions, bit indices of the BitVector32 sets of directions (cMaxCount is their
    /// number). None is no direction.
    /// </summary>
    public enum CompassDirection
    {
        None = -1,
        North,
        East,
        South,
        West,
        cMaxCount
    }
}
