using System;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Where a point or box lies relative to a rectangle (Rectangle.GetRegionOfPoint): Inside, or
    /// a combination of one vertical and one horizontal side. The combined names are the bits
    /// of both sides.
    /// </summary>
    [Flags]
    public enum ShapeRegion
    {
        Inside = 0,
        Above = 1,
        Below = 2,
        Left = 4,
        Right = 8,
        AboveLeft = Above | Left,
        AboveRight = Above | Right,
        BelowLeft = Below | Left,
        BelowRight = Below | Right
    }
}
