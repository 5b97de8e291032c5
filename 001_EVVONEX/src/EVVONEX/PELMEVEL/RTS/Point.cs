/*
 * A point-shaped Shape: the center constructor sets zero extents so the shape is just its center,
 * which x and y read directly; the copy constructor leaves all setup to the Shape base.
 */
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class Point : Shape
    {
        internal Point(FVector2 center)
            : base(ShapeKind.Point)
        {
            this.mExtents = FVector2.Zero;
            this.mCenter = center;
        }

        internal Point(Shape other)
            : base(other)
        {
        }

        #region Properties

        public FixedPointNumber x { get { return mCenter.x; } }
        public FixedPointNumber y { get { return mCenter.y; } }

        #endregion Properties

        #region Methods

        public override string ToString()
        {
            return string.Format("Point p={0}", Center);
        }

        #endregion Methods
    }
}
