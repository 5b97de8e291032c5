/*
 * Holds a fixed-point 2D axis-aligned box as a center plus half-size extents, and derives Min, Max
 * and Size on each read. The methods that change the box from bounds go through SetMinMax, which
 * turns min and max back into center and extents. Point and box tests use closed bounds.
 */
namespace EVVONEX.Core.Math
{
    public struct FAABB
    {
        public FVector2 Center;
        /// <summary>
        /// Extents is half the width and height, so a size of (4,2) is stored as extents (1,1)...
        /// (2,1).
        /// </summary>
        public FVector2 Extents;
        public FAABB(FVector2 center, FVector2 size)
        {
            Center = center;
            Extents = size * FixedPointNumber.OneHalf;
        }
        public FAABB(MinMaxAABB aabb)
        {
            Center = aabb.RealCenter;
            Extents = aabb.RealSize;
        }
        public FVector2 Min { get { return Center - Extents; } }
        public FVector2 Max { get { return Center + Extents; } }
        public FVector2 Size { get { return Extents * FixedPointNumber.Two; } }
        /// <summary>
        /// Example: min (0,0) and max (4,2) give extents (2,1), then center = min + extents =
        /// (2,1).
        /// </summary>
        public void SetMinMax(FVector2 min, FVector2 max)
        {
            Extents = (max - min) * FixedPointNumber.OneHalf;
            Center = (min + Extents);
        }
        /// <summary>
        /// The box grows only on axes where the point lies outside it, so a point already inside
        /// leaves it unchanged.
        /// </summary>
        public void Encapsulate(FVector2 point)
        {
            SetMinMax(FVector2.Min(Min, point), FVector2.Max(Max, point));
        }
        /// <summary>
        /// Taking in both corners covers the whole other box, because the boxes are axis-aligned.
        /// </summary>
        public void Encapsulate(FAABB aabb)
        {
            Encapsulate(aabb.Min);
            Encapsulate(aabb.Max);
        }
        /// <summary>
        /// The amount is the total growth across the box, so each side moves out by half of it; an
        /// amount of 2 adds 1 to each extent.
        /// </summary>
        public void Expand(FixedPointNumber amount)
        {
            amount *= FixedPointNumber.OneHalf;
            Extents += amount;
        }
        public void Expand(FVector2 amount)
        {
            amount *= FixedPointNumber.OneHalf;
            Extents += amount;
        }
        /// <summary>
        /// The checks are strict, so a point on an edge counts as inside.
        /// </summary>
        public bool IsInside(FVector2 point)
        {
            FVector2 mn = Min;
            FVector2 mx = Max;

            if (point.x < mn.x)
                return false;
            if (point.x > mx.x)
                return false;
            if (point.y < mn.y)
                return false;
            if (point.y > mx.y)
                return false;
            return true;
        }
        public bool IsInside(Vec2i16 point)
        {
            return IsInside(point.ToFVector2());
        }
        public void GetVertices(out FVector2 bl, out FVector2 br, out FVector2 tr, out FVector2 tl)
        {
            bl = Center - Extents;
            br = Center + new FVector2(Extents.x, Extents.y.Negate());
            tr = Center + Extents;
            tl = Center + new FVector2(Extents.x.Negate(), Extents.y);
        }
        /// <summary>
        /// Because the checks use &lt;= and &gt;=, boxes that only share an edge or a corner count
        /// as intersecting.
        /// </summary>
        public bool Intersects(FAABB aabb)
        {
            FVector2 aMin = Min;
            FVector2 aMax = Max;
            FVector2 bMin = aabb.Min;
            FVector2 bMax = aabb.Max;
           return aMin.x <= bMax.x && aMax.x >= bMin.x && aMin.y <= bMax.y && aMax.y >= bMin.y;
        }
        public static FAABB FromMinMax(MinMaxAABB aabb)
        {
            FAABB box = new FAABB();
            box.Center = aabb.RealCenter;
            box.Extents = aabb.RealSize;
            return box;
        }
    }
}
