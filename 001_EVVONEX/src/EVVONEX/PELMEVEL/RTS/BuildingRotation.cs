namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// A building is either placed as designed or rotated by a quarter turn.
    /// </summary>
    public enum BuildingRotation
    {
        None,
        Rotated
    }
}
