/*
 * Decides whether two shapes overlap, with contact at a boundary counting as overlap. Intersects
 * switches on both kinds and reorders mixed pairs to point, circle, rectangle, as ShapeDistance
 * does, then runs one pairwise test. The circle tests compare squared differences against squared
 * r values, so no square root is taken.
 */
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS
{
    public static class ShapeIntersection
    {
        public static bool Intersects(Shape a, Shape b)
        {
            switch (a.Kind)
            {
                case ShapeKind.Point:
                {
                    var point = (Point)a;
                    switch (b.Kind)
                    {
                        case ShapeKind.Point:     return Intersects(point, (Point)b);
                        case ShapeKind.Circle:    return Intersects(point, (Circle)b);
                        case ShapeKind.Rectangle: return Intersects(point, (Rectangle)b);
                    }
                }
                break;

                case ShapeKind.Circle:
                {
                    var circle = (Circle)a;
                    switch (b.Kind)
                    {
                        case ShapeKind.Point:     return Intersects((Point)b, circle);
                        case ShapeKind.Circle:    return Intersects(circle, (Circle)b);
                        case ShapeKind.Rectangle: return Intersects(circle, (Rectangle)b);
                    }
                }
                break;

                case ShapeKind.Rectangle:
                {
                    var rect = (Rectangle)a;
                    switch (b.Kind)
                    {
                        case ShapeKind.Point:     return Intersects((Point)b, rect);
                        case ShapeKind.Circle:    return Intersects((Circle)b, rect);
                        case ShapeKind.Rectangle: return Intersects(rect, (Rectangle)b);
                    }
                }
                break;
            }

            // Any kind not listed reaches the assert and reports no intersection.
            BFDebug.Assert("Unsupported shape: a={0}, b={1}", a.Kind, b.Kind);
            return false;
        }

        private static bool Intersects(Circle a, Circle b)
        {
            FixedPointNumber dX = b.x - a.x;
            FixedPointNumber dY = b.y - a.y;
            var radii = b.r + a.r;
            // Example: x and y differences of 3 and 4 give 25, and r values of 2 and 3 also give
            // 25. Touching circles therefore count as intersecting.
            return (dX*dX + dY*dY) <= (radii*radii); // c^2 = a^2 + b^2
        }

        private static bool Intersects(Point a, Point b)
        {
            // Points intersect only when both coordinates are exactly equal.
            return a.x == b.x && a.y == b.y;
        }

        private static bool Intersects(Rectangle a, Rectangle b)
        {
            // Each flag marks a strict separation on one side. Boxes that share only an edge are
            // not separated, so they count as intersecting.
            var aBelow = a.MinY > b.MaxY;
            var aAbove = a.MaxY < b.MinY;
            var aRightOf = a.MinX > b.MaxX;
            var aLeftOf = a.MaxX < b.MinX;
            return (!aBelow && !aAbove && !aRightOf && !aLeftOf);
        }

        private static bool Intersects(Circle a, Rectangle b)
        {
            // dX and dY hold the distance from the circle's x and y to the nearest part of the box
            // on each axis, and stay zero within the box's span on that axis. Example: box
            // (0,0)-(2,2) with x 4, y 1 and r 2 gives dX 2 and dY 0; since 4 <= 4, the shapes
            // intersect.
            FixedPointNumber dX = FixedPointNumber.Zero;
            FixedPointNumber dY = FixedPointNumber.Zero;

            if (a.x < b.MinX)       dX = b.MinX - a.x;
            else if (a.x > b.MaxX)  dX = a.x - b.MaxX;

            if (a.y < b.MinY)       dY = b.MinY - a.y;
            else if (a.y > b.MaxY)  dY = a.y - b.MaxY;

            var rSquared = a.r * a.r;
            return dX*dX + dY*dY <= rSquared;
        }

        private static bool Intersects(Point a, Circle b)
        {
            FixedPointNumber dX = b.x - a.x;
            FixedPointNumber dY = b.y - a.y;
            var rSquared = b.r * b.r;
            // Uses an inclusive comparison, so a point exactly r away from the circle still counts
            // as intersecting.
            return (dX*dX + dY*dY) <= rSquared;
        }

        private static bool Intersects(Point a, Rectangle b)
        {
            // All four bounds are inclusive, so a point on the box's edge counts as intersecting.
            return (a.x >= b.MinX && a.x <= b.MaxX && a.y >= b.MinY && a.y <= b.MaxY);
        }
    }
}
