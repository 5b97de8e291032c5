/*
 * Measures distances between points, circles and rectangles in fixed-point math, in both exact and
 * squared forms. Each public entry point switches on both kinds and casts to a private overload.
 * Mixed pairs are reordered so the point comes first, then the circle, then the rectangle, which
 * makes every pair give the same answer in either argument order. For rectangle pairs, Rectangle
 * reports where the other shape lies, and the code measures either an axis gap to the nearest edge
 * or the distance to the nearest corner. The squared family mirrors the exact family case by case
 * and squares the gap at the end.
 */
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS
{
    public static class ShapeDistance
    {
        //
        // Distance from edge to edge, for all shape combinations
        //
        public static FixedPointNumber DistanceEdgeToEdge(Shape a, Shape b)
        {
            // The outer switch picks the first shape's kind and the inner one the second's. Mixed
            // pairs pass the lower-ranked shape first, so for example Circle with Point calls the
            // Point, Circle overload.
            switch (a.Kind)
            {
                case ShapeKind.Point:
                {
                    var point = (Point)a;
                    switch (b.Kind)
                    {
                        case ShapeKind.Point:     return DistanceEdgeToEdge(point, (Point)b);
                        case ShapeKind.Circle:    return DistanceEdgeToEdge(point, (Circle)b);
                        case ShapeKind.Rectangle: return DistanceEdgeToEdge(point, (Rectangle)b);
                    }
                }
                break;

                case ShapeKind.Circle:
                {
                    var circle = (Circle)a;
                    switch (b.Kind)
                    {
                        case ShapeKind.Point:     return DistanceEdgeToEdge((Point)b, circle);
                        case ShapeKind.Circle:    return DistanceEdgeToEdge(circle, (Circle)b);
                        case ShapeKind.Rectangle: return DistanceEdgeToEdge(circle, (Rectangle)b);
                    }
                }
                break;

                case ShapeKind.Rectangle:
                {
                    var rect = (Rectangle)a;
                    switch (b.Kind)
                    {
                        case ShapeKind.Point:     return DistanceEdgeToEdge((Point)b, rect);
                        case ShapeKind.Circle:    return DistanceEdgeToEdge((Circle)b, rect);
                        case ShapeKind.Rectangle: return DistanceEdgeToEdge(rect, (Rectangle)b);
                    }
                }
                break;
            }

            // Any kind not listed reaches the assert and returns zero, the same value that
            // touching shapes produce.
            BFDebug.Assert("Unsupported shape: a={0}, b={1}", a.Kind, b.Kind);
            return FixedPointNumber.Zero;
        }

        /// <summary>
        /// Only a's center is used, so a circle or rectangle passed as a is reduced to a point
        /// while b keeps its full extent.
        /// </summary>
        public static FixedPointNumber DistanceCenterToEdge(Shape a, Shape b)
        {
            switch (b.Kind)
            {
                case ShapeKind.Point:     return DistanceCenterToEdge(a, (Point)b);
                case ShapeKind.Circle:    return DistanceCenterToEdge(a, (Circle)b);
                case ShapeKind.Rectangle: return DistanceCenterToEdge(a, (Rectangle)b);
            }

            BFDebug.Assert("Unsupported shape: a={0}, b={1}", a.Kind, b.Kind);
            return FixedPointNumber.Zero;
        }

        /// <summary>
        /// Example: centers (1,1) and (4,5) give dX 3 and dY 4, so the distance is 5.
        /// </summary>
        public static FixedPointNumber DistanceCenterToCenter(Shape a, Shape b)
        {
            FixedPointNumber dX = b.Center.x - a.Center.x;
            FixedPointNumber dY = b.Center.y - a.Center.y;
            return FixedPointNumber.Sqrt(dX*dX + dY*dY);
        }

        //
        // Everything that we need to test when using shapes for spell effects and ranges:
        // - Circles: Range spheres and spell effects as circles
        // - Boxes:   Spell effect ranges and spell effects of "Box" type
        // - Points:  Actors as points + same situations as circles.
        //
        private static FixedPointNumber DistanceEdgeToEdge(Circle a, Circle b)
        {
            // Example: centers 10 apart with r values 3 and 4 give a gap of 3. Overlapping circles
            // produce a negative gap, which the clamp turns into zero.
            FixedPointNumber radii = b.r + a.r;
            FixedPointNumber dist = FVector2.Distance(a.Center, b.Center) - radii;
            return FixedPointNumber.NonNegativeClamp(dist);
        }

        private static FixedPointNumber DistanceEdgeToEdge(Point a, Point b)
        {
            // Despite the name, DistanceCenterToEdge() just calculates the distance
            // between the two shapes (regardless of edges or parameter order),
            // which is what we need here:
            return DistanceCenterToEdge(a, b);
        }

        private static FixedPointNumber DistanceCenterToEdge(Shape a, Point b)
        {
            // Point is basically a 0-sized Circle,
            // So distance from center to edge is just the distance between the two points (centers)
            return FVector2.Distance(a.Center, b.Center);
        }

        private static FixedPointNumber DistanceEdgeToEdge(Rectangle a, Rectangle b)
        {
            // The region describes where a lies relative to b. Example: b spans (0,0)-(2,2) and a
            // spans (-4,3)-(-1,5). a is above and to the left, so the result is the distance from
            // a's lower-right corner (-1,3) to b's upper-left corner (0,2), which is the square
            // root of 2.
            switch (b.GetRegionOfBox(a.Min, a.Max))
            {
                case ShapeRegion.AboveLeft:
                    return FVector2.Distance(a.LowerRight, b.UpperLeft);
                case ShapeRegion.Above:
                    return a.MinY - b.MaxY;
                case ShapeRegion.AboveRight:
                    return FVector2.Distance(a.LowerLeft, b.UpperRight);
                case ShapeRegion.Left:
                    // Side cases subtract the facing edges along one axis. For example, a.MaxX -1
                    // and b.MinX 0 give 1.
                    return b.MinX - a.MaxX;
                case ShapeRegion.Right:
                    return a.MinX - b.MaxX;
                case ShapeRegion.BelowLeft:
                    return FVector2.Distance(a.UpperRight, b.LowerLeft);
                case ShapeRegion.Below:
                    return b.MinY - a.MaxY;
                case ShapeRegion.BelowRight:
                    return FVector2.Distance(a.UpperLeft, b.LowerRight);
                // Boxes that overlap or share an edge fall here and return zero.
                case ShapeRegion.Inside:
                default:
                    return FixedPointNumber.Zero;
            }
        }

        private static FixedPointNumber DistanceEdgeToEdge(Circle a, Rectangle b)
        {
            FVector2 center = a.Center;
            FixedPointNumber radius = a.r;
            // dist starts at zero, so a center inside the box falls through to a zero result.
            FixedPointNumber dist = FixedPointNumber.Zero;

            // Classifies the circle's center against b, measures to the nearest edge or corner,
            // then subtracts r. Example: b spans (0,0)-(2,2) with center (5,1) and r 1; the center
            // is Right, so the gap is 5 - 2 - 1 = 2.
            switch (b.GetRegionOfPoint(center))
            {
                case ShapeRegion.AboveLeft:
                    dist = FVector2.Distance(center, b.UpperLeft) - radius;
                    break;
                case ShapeRegion.Above:
                    dist = center.y - b.MaxY - radius;
                    break;
                case ShapeRegion.AboveRight:
                    dist = FVector2.Distance(center, b.UpperRight) - radius;
                    break;
                case ShapeRegion.Left:
                    dist = b.MinX - center.x - radius;
                    break;
                case ShapeRegion.Right:
                    dist = center.x - b.MaxX - radius;
                    break;
                case ShapeRegion.BelowLeft:
                    dist = FVector2.Distance(center, b.LowerLeft) - radius;
                    break;
                case ShapeRegion.Below:
                    dist = b.MinY - center.y - radius;
                    break;
                case ShapeRegion.BelowRight:
                    dist = FVector2.Distance(center, b.LowerRight) - radius;
                    break;
                case ShapeRegion.Inside:
                default:
                    break;
            }
            // A negative gap means the circle reaches into the box; the clamp makes that case
            // zero, the same as a center inside.
            dist = FixedPointNumber.NonNegativeClamp(dist);
            return dist;
        }

        private static FixedPointNumber DistanceEdgeToEdge(Point a, Circle b)
        {
            // A point has no extent, so its center-to-edge distance is already its edge-to-edge
            // distance.
            return DistanceCenterToEdge(a, b);
        }

        /// <summary>
        /// Example: a center 5 away from a circle with r 3 gives 2. Any center within r gives zero.
        /// </summary>
        private static FixedPointNumber DistanceCenterToEdge(Shape a, Circle b)
        {
            var radius = b.r;
            FixedPointNumber dist = FVector2.Distance(a.Center, b.Center) - radius;
            return FixedPointNumber.NonNegativeClamp(dist);
        }

        private static FixedPointNumber DistanceEdgeToEdge(Point a, Rectangle b)
        {
            return DistanceCenterToEdge(a, b);
        }

        /// <summary>
        /// Only a's center is tested. For example, (3,4) against (0,0)-(2,2) lies above and to the
        /// right, so the result is the distance to (2,2), the square root of 5.
        /// </summary>
        private static FixedPointNumber DistanceCenterToEdge(Shape a, Rectangle b)
        {
            FVector2 pt = a.Center;

            // If the point is inside the box (or in its boundaries),
            // the distance will be zero....

            switch (b.GetRegionOfPoint(pt))
            {
                case ShapeRegion.AboveLeft:
                    return FVector2.Distance(pt, b.UpperLeft);
                case ShapeRegion.Above:
                    return pt.y - b.MaxY;
                case ShapeRegion.AboveRight:
                    return FVector2.Distance(pt, b.UpperRight);
                case ShapeRegion.Left:
                    return b.MinX - pt.x;
                case ShapeRegion.Right:
                    return pt.x - b.MaxX;
                case ShapeRegion.BelowLeft:
                    return FVector2.Distance(pt, b.LowerLeft);
                case ShapeRegion.Below:
                    return b.MinY - pt.y;
                case ShapeRegion.BelowRight:
                    return FVector2.Distance(pt, b.LowerRight);
                // Point is inside bounds:
                case ShapeRegion.Inside:
                default:
                    return FixedPointNumber.Zero;
            }
        }

        // Squared versions of our distance checks.
        // Instead of getting exact distances, we can use the square of the result
        // and check it against a squared range. This avoids an expensive sqrt square root
        // calculation which is also slower to evaluate, but we won't be able to know
        // the exact distance value between the objects.

        public static FixedPointNumber SqrDistanceEdgeToEdge(Shape a, Shape b)
        {
            // Uses the same dispatch as DistanceEdgeToEdge, and each overload it reaches returns
            // the square of that method's result for the same pair.
            switch (a.Kind)
            {
                case ShapeKind.Point:
                    {
                        var point = (Point)a;
                        switch (b.Kind)
                        {
                            case ShapeKind.Point: return SqrDistanceEdgeToEdge(point, (Point)b);
                            case ShapeKind.Circle: return SqrDistanceEdgeToEdge(point, (Circle)b);
                            case ShapeKind.Rectangle: return SqrDistanceEdgeToEdge(point, (Rectangle)b);
                        }
                    }
                    break;

                case ShapeKind.Circle:
                    {
                        var circle = (Circle)a;
                        switch (b.Kind)
                        {
                            case ShapeKind.Point: return SqrDistanceEdgeToEdge((Point)b, circle);
                            case ShapeKind.Circle: return SqrDistanceEdgeToEdge(circle, (Circle)b);
                            case ShapeKind.Rectangle: return SqrDistanceEdgeToEdge(circle, (Rectangle)b);
                        }
                    }
                    break;

                case ShapeKind.Rectangle:
                    {
                        var rect = (Rectangle)a;
                        switch (b.Kind)
                        {
                            case ShapeKind.Point: return SqrDistanceEdgeToEdge((Point)b, rect);
                            case ShapeKind.Circle: return SqrDistanceEdgeToEdge((Circle)b, rect);
                            case ShapeKind.Rectangle: return SqrDistanceEdgeToEdge(rect, (Rectangle)b);
                        }
                    }
                    break;
            }

            // Any kind not listed reaches the assert and returns zero.
            BFDebug.Assert("Unsupported shape: a={0}, b={1}", a.Kind, b.Kind);
            return FixedPointNumber.Zero;
        }

        public static FixedPointNumber SqrDistanceCenterToEdge(Shape a, Shape b)
        {
            switch (b.Kind)
            {
                case ShapeKind.Point: return SqrDistanceCenterToEdge(a, (Point)b);
                case ShapeKind.Circle: return SqrDistanceCenterToEdge(a, (Circle)b);
                case ShapeKind.Rectangle: return SqrDistanceCenterToEdge(a, (Rectangle)b);
            }

            BFDebug.Assert("Unsupported shape: a={0}, b={1}", a.Kind, b.Kind);
            return FixedPointNumber.Zero;
        }

        /// <summary>
        /// Uses the same dispatch as the Shape overload but measures from a bare position instead
        /// of a shape's center.
        /// </summary>
        public static FixedPointNumber SqrDistanceCenterToEdge(FVector2 center, Shape b)
        {
            switch (b.Kind)
            {
                case ShapeKind.Point: return SqrDistanceCenterToEdge(center, (Point)b);
                case ShapeKind.Circle: return SqrDistanceCenterToEdge(center, (Circle)b);
                case ShapeKind.Rectangle: return SqrDistanceCenterToEdge(center, (Rectangle)b);
            }

            BFDebug.Assert("Unsupported shape: b={0}", b.Kind);
            return FixedPointNumber.Zero;
        }

        public static FixedPointNumber SqrDistanceCenterToCenter(Shape a, Shape b)
        {
            // Example: centers (1,1) and (4,5) give 9 + 16 = 25.
            return FVector2.SqrDistance(a.Center, b.Center);
        }

        public static FixedPointNumber SqrDistanceCenterToCenter(FVector2 center, Shape b)
        {
            return FVector2.SqrDistance(center, b.Center);
        }

        private static FixedPointNumber SqrDistanceEdgeToEdge(Circle a, Circle b)
        {
            FixedPointNumber radii = b.r + a.r;
            FixedPointNumber value = FVector2.Distance(a.Center, b.Center) - radii;
            // Only a positive gap is squared. Without this check, an overlap's negative gap would
            // square into a positive distance.
            return value > FixedPointNumber.Zero ? value * value : FixedPointNumber.Zero;
        }

        private static FixedPointNumber SqrDistanceEdgeToEdge(Point a, Point b)
        {
            // Two points have no extent, so this is simply the squared distance between their
            // centers.
            return SqrDistanceCenterToEdge(a, b);
        }

        private static FixedPointNumber SqrDistanceCenterToEdge(Shape a, Point b)
        {
            return FVector2.SqrDistance(a.Center, b.Center);
        }

        private static FixedPointNumber SqrDistanceCenterToEdge(FVector2 center, Point b)
        {
            return FVector2.SqrDistance(center, b.Center);
        }

        private static FixedPointNumber SqrDistanceEdgeToEdge(Rectangle a, Rectangle b)
        {
            // Side cases square the axis gap, so a gap of 3 gives 9. Corner cases take the squared
            // distance between the two facing corners, so no square root is needed.
            switch (b.GetRegionOfBox(a.Min, a.Max))
            {
                case ShapeRegion.AboveLeft:
                    return FVector2.SqrDistance(a.LowerRight, b.UpperLeft);
                case ShapeRegion.Above:
                    return (a.MinY - b.MaxY) * (a.MinY - b.MaxY);
                case ShapeRegion.AboveRight:
                    return FVector2.SqrDistance(a.LowerLeft, b.UpperRight);
                case ShapeRegion.Left:
                    return (b.MinX - a.MaxX) * (b.MinX - a.MaxX);
                case ShapeRegion.Right:
                    return (a.MinX - b.MaxX) * (a.MinX - b.MaxX);
                case ShapeRegion.BelowLeft:
                    return FVector2.SqrDistance(a.UpperRight, b.LowerLeft);
                case ShapeRegion.Below:
                    return (b.MinY - a.MaxY) * (b.MinY - a.MaxY);
                case ShapeRegion.BelowRight:
                    return FVector2.SqrDistance(a.UpperLeft, b.LowerRight);
                case ShapeRegion.Inside:
                default:
                    return FixedPointNumber.Zero;
            }
        }

        private static FixedPointNumber SqrDistanceEdgeToEdge(Circle a, Rectangle b)
        {
            FVector2 center = a.Center;
            FixedPointNumber radius = a.r;
            FixedPointNumber dist = FixedPointNumber.Zero;

            // The gap is computed exactly as in DistanceEdgeToEdge, including the square root in
            // corner regions, because r has to be subtracted from a true distance before squaring.
            switch (b.GetRegionOfPoint(center))
            {
                case ShapeRegion.AboveLeft:
                    dist = FVector2.Distance(center, b.UpperLeft) - radius;
                    break;
                case ShapeRegion.Above:
                    dist = center.y - b.MaxY - radius;
                    break;
                case ShapeRegion.AboveRight:
                    dist = FVector2.Distance(center, b.UpperRight) - radius;
                    break;
                case ShapeRegion.Left:
                    dist = b.MinX - center.x - radius;
                    break;
                case ShapeRegion.Right:
                    dist = center.x - b.MaxX - radius;
                    break;
                case ShapeRegion.BelowLeft:
                    dist = FVector2.Distance(center, b.LowerLeft) - radius;
                    break;
                case ShapeRegion.Below:
                    dist = b.MinY - center.y - radius;
                    break;
                case ShapeRegion.BelowRight:
                    dist = FVector2.Distance(center, b.LowerRight) - radius;
                    break;
                case ShapeRegion.Inside:
                default:
                    break;
            }
            // An overlap or a center inside yields zero here, rather than a squared overshoot.
            dist = dist > FixedPointNumber.Zero ? dist * dist : FixedPointNumber.Zero;
            return dist;
        }

        private static FixedPointNumber SqrDistanceEdgeToEdge(Point a, Circle b)
        {
            return SqrDistanceCenterToEdge(a, b);
        }

        private static FixedPointNumber SqrDistanceCenterToEdge(Shape a, Circle b)
        {
            // Outside the circle this is the squared gap (d−r)². Example: d=5, r=3 gives 4.
            var radiusSqr = b.r * b.r;
            FixedPointNumber dist = FVector2.SqrDistance(a.Center, b.Center);
            // Inside the radius the result is zero.
            if (dist < radiusSqr)
            {
                return FixedPointNumber.Zero;
            }

            // The square root is required because (d−r)² cannot be formed from d² and r² alone.
            FixedPointNumber gap = FixedPointNumber.Sqrt(dist) - b.r;
            return gap * gap;
        }

        private static FixedPointNumber SqrDistanceCenterToEdge(FVector2 center, Circle b)
        {
            // Performs the same test as the Shape overload, measured from a bare position.
            var radiusSqr = b.r * b.r;
            FixedPointNumber dist = FVector2.SqrDistance(center, b.Center);
            if (dist < radiusSqr)
            {
                return FixedPointNumber.Zero;
            }

            FixedPointNumber gap = FixedPointNumber.Sqrt(dist) - b.r;
            return gap * gap;
        }

        private static FixedPointNumber SqrDistanceEdgeToEdge(Point a, Rectangle b)
        {
            return SqrDistanceCenterToEdge(a, b);
        }

        /// <summary>
        /// Delegates to the vector overload, so only a's center is used.
        /// </summary>
        private static FixedPointNumber SqrDistanceCenterToEdge(Shape a, Rectangle b)
        {
            FVector2 pt = a.Center;
            return SqrDistanceCenterToEdge(pt, b);
        }

        private static FixedPointNumber SqrDistanceCenterToEdge(FVector2 center, Rectangle b)
        {
            var pt = center;
            // Each axis gap is squared, so a point 3 to the right of MaxX gives 9. Corner regions
            // use the squared distance to the nearest corner. A point on the boundary counts as
            // inside and gives zero.
            switch (b.GetRegionOfPoint(pt))
            {
                case ShapeRegion.AboveLeft:
                    return FVector2.SqrDistance(pt, b.UpperLeft);
                case ShapeRegion.Above:
                    return (pt.y - b.MaxY) * (pt.y - b.MaxY);
                case ShapeRegion.AboveRight:
                    return FVector2.SqrDistance(pt, b.UpperRight);
                case ShapeRegion.Left:
                    return (b.MinX - pt.x) * (b.MinX - pt.x);
                case ShapeRegion.Right:
                    return (pt.x - b.MaxX) * (pt.x - b.MaxX);
                case ShapeRegion.BelowLeft:
                    return FVector2.SqrDistance(pt, b.LowerLeft);
                case ShapeRegion.Below:
                    return (b.MinY - pt.y) * (b.MinY - pt.y);
                case ShapeRegion.BelowRight:
                    return FVector2.SqrDistance(pt, b.LowerRight);
                case ShapeRegion.Inside:
                default:
                    return FixedPointNumber.Zero;
            }
        }
    }
}
