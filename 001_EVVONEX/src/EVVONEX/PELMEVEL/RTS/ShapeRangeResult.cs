namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The result of a range test between shapes: Clipping means they overlap the range's edge.
    /// Unknown is the result before a test.
    /// </summary>
    public enum ShapeRangeResult
    {
        Unknown,
        InRange,
        Clipping,
        OutOfRange
    }
}
