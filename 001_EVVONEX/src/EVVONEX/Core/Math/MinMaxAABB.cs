/*
 * Holds an integer axis-aligned box as inclusive Vec2i16 corners. It offers integer and
 * fixed-point size, center and half-size, growth by points, boxes or a margin, and an inclusive
 * point test.
 */
using System;

namespace EVVONEX.Core.Math {
  public struct MinMaxAABB {
    public Vec2i16 Min;
    public Vec2i16 Max;

    public MinMaxAABB( Vec2i16 min, Vec2i16 max ) {
      Min = min;
      Max = max;
    }

    #region Components
    public Vec2i16 Size { get { return Max - Min; } }
    public FVector2 RealSize { get { return ( Max - Min ).ToFVector2(); } }

    /// <summary>
    /// The right shift floors toward negative infinity, so Min (-3, 0) and Max (0, 1) give a center
    /// of (-2, 0). RealCenter instead scales the unshifted sum by OneHalf.
    /// </summary>
    public Vec2i16 Center { get {
      Vec2i16 center = Max + Min;
      center.x >>= 1;
      center.y >>= 1;
      return center;
      } }

    public FVector2 RealCenter { get {
      FVector2 center = (Max + Min).ToFVector2();
      center *= FixedPointNumber.OneHalf;
      return center;
      } }

    /// <summary>
    /// Half of Size with the remainder dropped, so a size of (5, 4) gives (2, 2).
    /// </summary>
    public Vec2i16 Extent {
      get {
        Vec2i16 extent = Size;
        extent.x >>= 1;
        extent.y >>= 1;
        return extent;
      }
    }

    public FVector2 RealExtent {
      get {
        FVector2 extent = RealSize;
        extent *= FixedPointNumber.OneHalf;
        return extent;
      }
    }
    #endregion

    #region Encapsulation
    /// <summary>
    /// Grows the box on each axis to include the point; it never shrinks the box.
    /// </summary>
    public void Encapsulate(Vec2i16 point) {
      Min = Vec2i16.Min(Min, point);
      Max = Vec2i16.Max(Max, point);
    }

    public void Encapsulate(MinMaxAABB aabb) {
      Min = Vec2i16.Min(Min, aabb.Min);
      Max = Vec2i16.Max(Max, aabb.Max);
    }
    #endregion

    #region Expanders
    public void Expand( int amount ) {
      Expand( new Vec2i16( amount, amount ) );
    }

    public void Expand( Vec2i16 amount ) {
      Min -= amount;
      Max += amount;
    }
    #endregion

    #region Intersection
    /// <summary>
    /// Both bounds are inclusive, so points lying on Min or Max count as inside.
    /// </summary>
    public bool IsInside(Vec2i16 point) {
      if (point.x < Min.x) return false;
      if (point.x > Max.x) return false;
      if (point.y < Min.y) return false;
      if (point.y > Max.y) return false;
      return true;
    }
    #endregion

    /// <summary>
    /// Returns the corners counterclockwise when y points up, starting at Min.
    /// </summary>
    public void GetVertices( out Vec2i16 bl, out Vec2i16 br, out Vec2i16 tr, out Vec2i16 tl ) {
      bl = Min;
      br = new Vec2i16( Max.x, Min.y );
      tr = Max;
      tl = new Vec2i16( Min.x, Max.y );
    }

    public static MinMaxAABB FromAABB( FAABB aabb ) {
      return new MinMaxAABB {
        Min = aabb.Min.ToVec2i16(),
        Max = aabb.Max.ToVec2i16Ceiling()
      };
    }

    /// <summary>
    /// Encapsulating both corners of rhs gives the same box as Encapsulate(rhs).
    /// </summary>
    public static MinMaxAABB Add( MinMaxAABB lhs, MinMaxAABB rhs ) {
      MinMaxAABB ret = lhs;
      ret.Encapsulate( rhs.Max );
      ret.Encapsulate( rhs.Min );
      return ret;
    }
  }
}
