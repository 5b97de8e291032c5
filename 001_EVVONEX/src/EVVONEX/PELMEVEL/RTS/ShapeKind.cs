namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The kinds of Shape.
    /// </summary>
    public enum ShapeKind
    {
        Point,
        Circle,
        Rectangle
    }
}
