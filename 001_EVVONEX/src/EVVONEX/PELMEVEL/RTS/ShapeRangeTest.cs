/*
 * Answers range questions between two shapes by measuring from the first shape's center to the
 * second shape's edge through ShapeDistance. The IsWithinRange and IsOutOfRange family compares
 * squared distances against squared ranges, and the shorter overloads pass a minimum range of
 * zero. GetRangeResult compares the exact distance instead and returns its classification together
 * with that distance.
 */
namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Pairs a ShapeRangeResult with the center-to-edge distance that produced it.
    /// </summary>
    public struct ShapeRangeResultData
    {
        public ShapeRangeResult Result;
        public Core.Math.FixedPointNumber DistanceCenterToEdge;

        public ShapeRangeResultData(ShapeRangeResult result, Core.Math.FixedPointNumber distCenterToEdge)
        {
            Result = result;
            DistanceCenterToEdge = distCenterToEdge;
        }
    }
}

namespace EVVONEX.PELMEVEL.RTS
{
    using EVVONEX.Core.Math;

    public static class ShapeRangeTest
    {
        /// <summary>
        /// Both ranges are compared as squares against SqrDistanceCenterToEdge; a negative range
        /// squares to a positive value. For circles that value is the squared gap (d−r)².
        /// </summary>
        public static bool IsWithinRange(Shape a, Shape b, FixedPointNumber maxRange, FixedPointNumber minRange, out FixedPointNumber actualSqrDist)
        {
            FixedPointNumber distSqr = ShapeDistance.SqrDistanceCenterToEdge(a, b);

            FixedPointNumber maxRangeSqr = maxRange * maxRange;
            FixedPointNumber minRangeSqr = minRange * minRange;

            actualSqrDist = distSqr;
            // Both bounds are inclusive. Example: maxRange 5 and minRange 2 accept a squared
            // distance of 9 but reject 1 and 36. The out value is set whether or not the test
            // passes.
            return distSqr <= maxRangeSqr && distSqr >= minRangeSqr;
        }

        public static bool IsWithinRange(Shape a, Shape b, FixedPointNumber maxRange, FixedPointNumber minRange)
        {
            FixedPointNumber actualSqrDist;
            return IsWithinRange(a, b, maxRange, minRange, out actualSqrDist);
        }

        public static bool IsWithinRange(Shape a, Shape b, FixedPointNumber maxRange)
        {
            return IsWithinRange(a, b, maxRange, FixedPointNumber.Zero);
        }

        public static bool IsOutOfRange(Shape a, Shape b, FixedPointNumber maxRange, FixedPointNumber minRange)
        {
            return !IsWithinRange(a, b, maxRange, minRange);
        }

        public static bool IsOutOfRange(Shape a, Shape b, FixedPointNumber maxRange)
        {
            return !IsWithinRange(a, b, maxRange, FixedPointNumber.Zero);
        }

        public static ShapeRangeResultData InvalidShapeRangeResultData
        {
            // Builds a new value on each read, pairing Unknown with a distance of -1.
            get { return new ShapeRangeResultData(ShapeRangeResult.Unknown, FixedPointNumber.NegativeOne); }
        }

        public static ShapeRangeResultData GetRangeResult(Shape a, Shape b, FixedPointNumber maxRange, FixedPointNumber minRange)
        {
            FixedPointNumber distFromEdge = ShapeDistance.DistanceCenterToEdge(a, b);

            var result = ShapeRangeResult.Unknown;
            // Order matters: OutOfRange is checked before the minimum. Example with maxRange 10
            // and minRange 3: distance 12 is OutOfRange, 5 is InRange, and 1 stays Unknown because
            // no branch covers a distance below minRange.
            if (distFromEdge > maxRange)
            {
                result = ShapeRangeResult.OutOfRange;
            }
            else if (distFromEdge < FixedPointNumber.Zero)
            {
                result = ShapeRangeResult.Clipping;
            }
            else if (distFromEdge >= minRange)
            {
                result = ShapeRangeResult.InRange;
            }

            return new ShapeRangeResultData(result, distFromEdge);
        }
    }
}
