namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// How a debug command changes an amount: adds to it or sets it.
    /// </summary>
    public enum ModifyOperation
    {
        Add,
        Set
    }
}
