namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The groups cheat statistics are logged under.
    /// </summary>
    public enum CheatCategory
    {
        Builder,
        Battle,
        Economy,
        Guild,
        Other
    }
}
