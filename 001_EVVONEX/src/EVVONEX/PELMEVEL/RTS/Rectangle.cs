/*
 * Represents an axis-aligned box stored as a center, inherited from Shape, plus half-size extents,
 * and recomputes its bounds and corners from those two values on every read. GetRegionOfPoint and
 * GetRegionOfBox classify a point or another box against these bounds using strict comparisons.
 * ShapeDistance switches on the combined region flags to decide whether to measure to an edge or
 * to a corner.
 */
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class Rectangle : Shape
    {
        /// <summary>
        /// The extents are half sizes. Once the center is set, center (5,5) with extents (2,1)
        /// spans Min (3,4) to Max (7,6).
        /// </summary>
        internal Rectangle(FVector2 extents) : base(ShapeKind.Rectangle)
        {
            mExtents = extents;
        }

        /// <summary>
        /// Copy constructor used by Shape.Clone; the base constructor copies center, extents,
        /// offset and kind.
        /// </summary>
        internal Rectangle(Shape other) : base(other)
        {
        }

        public FVector2 Min
        {
            get { return Center - mExtents; }
        }

        public FVector2 Max
        {
            get { return Center + mExtents; }
        }

        public FixedPointNumber MinX
        {
            get { return Center.x - mExtents.x; }
        }

        public FixedPointNumber MinY
        {
            get { return Center.y - mExtents.y; }
        }

        public FixedPointNumber MaxX
        {
            get { return Center.x + mExtents.x; }
        }

        public FixedPointNumber MaxY
        {
            get { return Center.y + mExtents.y; }
        }

        public FVector2 LowerLeft
        {
            get { return Min; }
        }

        public FVector2 LowerRight
        {
            get { return new FVector2(MaxX, MinY); }
        }

        public FVector2 UpperLeft
        {
            get { return new FVector2(MinX, MaxY); }
        }

        public FVector2 UpperRight
        {
            get { return Max; }
        }

        public override string ToString()
        {
            return string.Format("Rect p={0} e={1} min={2} max={3}", Center, mExtents, Min, Max);
        }

        public ShapeRegion GetRegionOfPoint(FVector2 point)
        {
            // Comparisons are strict, so a point lying on an edge or corner adds no flag and
            // counts as inside. One vertical flag and one horizontal flag can be set together to
            // describe a corner region.
            var inside = ShapeRegion.Inside;
            inside |= (point.y > MaxY) ? ShapeRegion.Above : 0;
            inside |= (point.y < MinY) ? ShapeRegion.Below : 0;
            inside |= (point.x > MaxX) ? ShapeRegion.Right : 0;
            inside |= (point.x < MinX) ? ShapeRegion.Left : 0;
            return inside;
        }

        public ShapeRegion GetRegionOfBox(FVector2 boxMin, FVector2 boxMax)
        {
            var inside = ShapeRegion.Inside;
            // A flag is set only when the whole box lies beyond one side, for example when its
            // lowest y is above MaxY. Overlapping or merely touching boxes therefore stay Inside.
            inside |= (boxMin.y > MaxY) ? ShapeRegion.Above : 0;
            inside |= (boxMax.y < MinY) ? ShapeRegion.Below : 0;
            inside |= (boxMin.x > MaxX) ? ShapeRegion.Right : 0;
            inside |= (boxMax.x < MinX) ? ShapeRegion.Left : 0;
            return inside;
        }
    }
}
