/*
 * Holds the state shared by points, circles and rectangles: a kind tag, a center, half-size
 * extents and an extent offset. FromGridPositionAndFootprint halves the footprint into extents,
 * builds the concrete shape for the kind, stores the halved offset and then calls UpdatePosition
 * to turn a lower-left grid corner into a center. Clone and UpdatePosition switch on Kind instead
 * of using virtual members, so every kind has to appear in both switches.
 */
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS
{
    public abstract class Shape
    {
        protected FVector2 mCenter;
        protected FVector2 mExtents;

        /// <summary>
        /// Holds half of the footprint offset. UpdatePosition subtracts it, shifting the center
        /// back from the plain corner-plus-extents position.
        /// </summary>
        private FVector2 mExtentsOffset;

        protected Shape(ShapeKind kind)
        {
            Kind = kind;
        }

        protected Shape(Shape other)
        {
            mCenter = other.mCenter;
            mExtents = other.mExtents;
            mExtentsOffset = other.mExtentsOffset;
            Kind = other.Kind;
        }

        // Public properties
        public ShapeKind Kind { get; private set; }

        public FVector2 Center
        {
            get { return mCenter; }
        }

        /// <summary>
        /// Returns the extents vector itself, not a single scalar.
        /// </summary>
        public FVector2 BoundingRadius
        {
            get { return mExtents; }
        }

        /// <summary>
        /// Picks the copy constructor that matches Kind; any kind not listed returns null.
        /// </summary>
        public Shape Clone()
        {
            switch (Kind)
            {
                case ShapeKind.Point:
                    return new Point(this);
                case ShapeKind.Circle:
                    return new Circle(this);
                case ShapeKind.Rectangle:
                    return new Rectangle(this);
            }

            return null;
        }

        /// <summary>
        /// For a rectangle with extents (2,1) and offset (1,0), corner (10,10) gives center
        /// (11,11). A point takes the corner unchanged as its center.
        /// </summary>
        public void UpdatePosition(FVector2 lowerLeftCorner)
        {
            switch (Kind)
            {
                case ShapeKind.Point:
                    mCenter = lowerLeftCorner;
                    break;
                case ShapeKind.Circle:
                case ShapeKind.Rectangle:
                    mCenter = lowerLeftCorner + (mExtents - mExtentsOffset);
                    break;
            }
        }

        public static Shape FromGridPositionAndFootprint(ShapeKind kind, FVector2 lowerLeftCorner, FVector2 footprint)
        {
            return FromGridPositionAndFootprint(kind, lowerLeftCorner, footprint, FVector2.Zero);
        }

        public static Shape FromGridPositionAndFootprint(ShapeKind kind, FVector2 lowerLeftCorner, FVector2 footprint, FVector2 footprintOffset)
        {
            // "footprint" should describe the bounding rectangle on the grid, in map grid units,
            // which we then convert to 1/2 sizes, as the shapes are always centered.

            var extents = FootprintToExtents(footprint);

            Shape shape = null;

            switch (kind)
            {
                case ShapeKind.Point:
                    // A point is always treated as a singleton,
                    // so the footprint is not used.
                    return new Point(lowerLeftCorner);

                case ShapeKind.Circle:
                    // A circle takes its single value from extents.x. A non-square footprint is
                    // reported through the assert, and its y value is ignored.
                    if (extents.x != extents.y)
                    {
                        BFDebug.Assert("Footprint ({0}) not treated as a radius, using X scalar as radius", footprint);
                    }
                    shape = new Circle(extents.x);
                    break;

                case ShapeKind.Rectangle:
                    shape = new Rectangle(extents);
                    break;
                default:
                    {
                        // Unreachable because of the exhaustive checking above
                        BFDebug.Assert("unreachable: {0}", kind);
                        return null;
                    }
            }

            // The offset must be stored before UpdatePosition runs, because UpdatePosition reads
            // it to place the center. Points return earlier and never receive an offset.
            shape.mExtentsOffset = FootprintToExtents(footprintOffset);
            shape.UpdatePosition(lowerLeftCorner);
            return shape;
        }

        private static FVector2 FootprintToExtents(FVector2 footprint)
        {
            // Halving turns a footprint of (4,2) into extents of (2,1).
            var extents = footprint * FixedPointNumber.OneHalf;
            return extents;
        }
    }
}
