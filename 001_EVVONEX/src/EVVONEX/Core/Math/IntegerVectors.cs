/*
 * Defines four integer vector value types: two- and three-component versions, each with 16-bit or
 * 32-bit components. Each type offers component-wise arithmetic, squared and truncated lengths,
 * all-axes ordering tests, a lexicographic CompareTo, hashing, text output, fixed-width binary
 * Save/Load and conversion to the FVector types. The 16-bit types do their arithmetic in int and
 * narrow the result back to short, so out-of-range results wrap in an unchecked context rather
 * than widening. Only Vec2i16 adds scalar addition, per-component multiply and divide, Abs,
 * normals, a tolerance test, Min/Max and a shared comparer.
 */
using UnityEngine;
using System.Collections;
using System.Text;
using System;

namespace EVVONEX.Core.Math {

  /// <summary>
  /// A value type with public short fields, so assignment and argument passing copy it; this
  /// matters for the mutating helpers Add, Sub, Scale and Load.
  /// </summary>
  [Serializable]
  public struct Vec2i16 : IComparable<Vec2i16>, IEquatable<Vec2i16>, IStreamSerializable {

    public short x;
    public short y;

    public Vec2i16(short x_,short y_) {
      x = x_;
      y = y_;
    }

    /// <summary>
    /// Narrows each int with an explicit cast, so in an unchecked context values outside
    /// -32768..32767 wrap: 40000 becomes -25536. Every operator below builds its result through
    /// this overload.
    /// </summary>
    public Vec2i16( int x_, int y_ ) {
      x = (short)x_;
      y = (short)y_;
    }

    /// <summary>
    /// Each of these properties builds a fresh value on every read, so no caller can alter a shared
    /// instance.
    /// </summary>
    public static Vec2i16 NegativeOne { get { return new Vec2i16(-1,-1); } }
    public static Vec2i16 Zero { get { return new Vec2i16(0,0); } }
    public static Vec2i16 One { get { return new Vec2i16(1,1); } }
    public static Vec2i16 UnitX { get { return new Vec2i16(1,0); } }
    public static Vec2i16 UnitY { get { return new Vec2i16(0,1); } }

    // Operators
    public static Vec2i16 operator +( Vec2i16 v1, Vec2i16 v2 ) {
      // C# promotes the short components to int before adding, so the sum is exact until the int
      // constructor narrows it back.
      return new Vec2i16( v1.x + v2.x, v1.y + v2.y );
    }
    /// <summary>
    /// Adds the same scalar to both components, e.g. (2, 5) + 3 gives (5, 8).
    /// </summary>
    public static Vec2i16 operator +(Vec2i16 v1, short s) {
      return new Vec2i16(v1.x + s, v1.y + s);
    }

    public static Vec2i16 operator -( Vec2i16 v1, Vec2i16 v2 ) {
      return new Vec2i16( v1.x - v2.x, v1.y - v2.y );
    }
    public static Vec2i16 operator -(Vec2i16 v1, short s) {
      return new Vec2i16(v1.x - s, v1.y - s);
    }

    /// <summary>
    /// Negating -32768 gives 32768 in int, which narrows back to -32768.
    /// </summary>
    public static Vec2i16 operator -( Vec2i16 v1 ) {
      return new Vec2i16( -v1.x, -v1.y );
    }

    /// <summary>
    /// Multiplies component by component; this is not a dot or cross product. For example, (2, 3) *
    /// (4, 5) gives (8, 15).
    /// </summary>
    public static Vec2i16 operator *( Vec2i16 v1, Vec2i16 v2 ) {
      return new Vec2i16( v1.x * v2.x, v1.y * v2.y );
    }

    public static Vec2i16 operator *( Vec2i16 v1, short s ) {
      return new Vec2i16( v1.x * s, v1.y * s );
    }

    public static Vec2i16 operator *( short s, Vec2i16 v1 ) {
      return new Vec2i16( v1.x * s, v1.y * s );
    }

    /// <summary>
    /// Integer division truncates toward zero, so (-7, 7) / (2, 2) gives (-3, 3). A zero component
    /// in the divisor throws DivideByZeroException.
    /// </summary>
    public static Vec2i16 operator /( Vec2i16 v1, Vec2i16 v2 ) {
      return new Vec2i16( v1.x / v2.x, v1.y / v2.y );
    }

    public static Vec2i16 operator /( Vec2i16 v1, short s ) {
      return new Vec2i16( v1.x / s, v1.y / s );
    }

    public static Vec2i16 operator /( short s, Vec2i16 v1 ) {
      return new Vec2i16( v1.x / s, v1.y / s );
    }

    /// <summary>
    /// Changes this value in place and returns a copy of the updated value. When called on a
    /// temporary, such as a value read from a property, the change is lost after the call.
    /// </summary>
    public Vec2i16 Add(Vec2i16 v) {
      x += v.x; y += v.y;
      return this;
    }

    public Vec2i16 Sub(Vec2i16 v) {
      x -= v.x; y -= v.y;
      return this;
    }

    /// <summary>
    /// Compound assignment casts each product back to short, so overflow wraps the same way as in
    /// the operators.
    /// </summary>
    public Vec2i16 Scale(short scale) {
      x *= scale; y *= scale;
      return this;
    }

    /// <summary>
    /// Math.Abs on a short throws OverflowException for -32768, since 32768 does not fit.
    /// </summary>
    public Vec2i16 Abs() {
      return new Vec2i16(System.Math.Abs(x), System.Math.Abs(y));
    }

    // Magnitude functions
    public int Magnitude() {
      // Squares are summed in int and the square root is truncated, so (3, 4) gives 5 while (1, 1)
      // gives 1 rather than 1.41.
      int sqrMagnitude = SqrMagnitude();
      return (sqrMagnitude == 0) ? 0 : (int)System.Math.Sqrt(sqrMagnitude);
    }
    /// <summary>
    /// Comparing squared lengths gives the same order as comparing lengths, without the square root
    /// or its rounding.
    /// </summary>
    public int SqrMagnitude() {
      return (x*x) + (y*y);
    }
    /// <summary>
    /// The difference is itself a Vec2i16, so it is narrowed to short before its length is taken.
    /// </summary>
    public static int Distance( Vec2i16 v1, Vec2i16 v2 ) {
      return ( v2 - v1 ).Magnitude();
    }
    public static int SqrDistance( Vec2i16 v1, Vec2i16 v2 ) {
      return ( v2 - v1 ).SqrMagnitude();
    }

    // Comparison functions
    public static bool operator ==( Vec2i16 v1, Vec2i16 v2 ) {
      return ( v1.x == v2.x && v1.y == v2.y );
    }

    public static bool operator !=( Vec2i16 v1, Vec2i16 v2 ) {
      return ( v1.x != v2.x || v1.y != v2.y );
    }

    /// <summary>
    /// These tests hold only when every component passes, so they are not a total order. For (1, 5)
    /// against (2, 3), both &lt; and &gt;= are false.
    /// </summary>
    public static bool operator <( Vec2i16 v1, Vec2i16 v2 ) {
      return ( v1.x < v2.x && v1.y < v2.y );
    }

    public static bool operator <=( Vec2i16 v1, Vec2i16 v2 ) {
      return ( v1.x <= v2.x && v1.y <= v2.y );
    }

    public static bool operator >( Vec2i16 v1, Vec2i16 v2 ) {
      return ( v1.x > v2.x && v1.y > v2.y );
    }

    public static bool operator >=( Vec2i16 v1, Vec2i16 v2 ) {
      return ( v1.x >= v2.x && v1.y >= v2.y );
    }

    /// <summary>
    /// Delegates to ==, so the IEquatable, object and comparer forms of equality all agree.
    /// </summary>
    public bool Equals( Vec2i16 v ) {
      return ( this == v );
    }

    /// <summary>
    /// When obj is not a Vec2i16, including when it is null, this returns false.
    /// </summary>
    public override bool Equals(object obj) {
      if ( obj is Vec2i16 ) {
        Vec2i16 other = (Vec2i16)obj;
        return ( this == other );
      }
      return false;
    }

    /// <summary>
    /// Folds each component's hash in order, from a seed of 17 with multiplier 29. Values that are
    /// equal under == always produce equal hashes.
    /// </summary>
    public override int GetHashCode() {
      int hash = 17;
      hash = hash * 29 + x.GetHashCode();
      hash = hash * 29 + y.GetHashCode();
      return hash;
    }

    /// <summary>
    /// IsNegative is true when any component is below zero. IsPositive counts zero as positive and
    /// is always the opposite of IsNegative, so Zero is positive.
    /// </summary>
    public bool IsNegative { get { return ( x < 0 || y < 0 ); } }
    public bool IsZero { get { return ( x == 0 && y == 0 ); } }
    public bool IsPositive { get { return ( x >= 0 && y >= 0 ); } }

    /// <summary>
    /// Rotates by a quarter turn: LeftNormal of (1, 0) is (0, 1) and RightNormal is (0, -1). These
    /// are counterclockwise and clockwise when y points up.
    /// </summary>
    public Vec2i16 LeftNormal { get { return new Vec2i16( -y, x ); } }
    public Vec2i16 RightNormal { get { return new Vec2i16( y, -x ); } }

    // IComparable functions
    public int CompareTo( Vec2i16 v ) {
      // Orders by x, then by y. Subtracting two shorts in int cannot overflow, so the difference
      // carries the sign: (2, 9) against (5, 0) returns -3.
      if ( x != v.x ) return x-v.x;
      if ( y != v.y ) return y-v.y;
      return 0;
    }

    #region ToString
    public override string ToString() {
      // Produces text such as "(3, -4)".
      StringBuilder str = new StringBuilder( "(" );
      str.Append( x );
      str.Append( ", " );
      str.Append( y );
      str.Append( ")" );
      return str.ToString();
    }
    #endregion

    #region IStreamSerializable
    /// <summary>
    /// Writes x then y as two-byte Int16 values, four bytes in all. Load reads them in the same
    /// order and must stay in step with this method.
    /// </summary>
    public void Save( System.IO.BinaryWriter writer ) {
      writer.Write(x);
      writer.Write(y);
    }

    /// <summary>
    /// Overwrites both fields from the stream. As with Add, calling it on a copy leaves the
    /// original unchanged.
    /// </summary>
    public void Load( System.IO.BinaryReader reader ) {
      x = reader.ReadInt16();
      y = reader.ReadInt16();
    }
    #endregion IStreamSerializable

    /// <summary>
    /// Widens x to long before passing both components to the FVector2 constructor.
    /// </summary>
    public FVector2 ToFVector2() {
      return new FVector2( (long)x, y );
    }

    /// <summary>
    /// Fuzzy comparison of two Vec2i16.
    /// </summary>
    /// <param name="tolerance">This type does not input default values.</param>
    public bool WithinTolerance( Vec2i16 other, Vec2i16 tolerance ) {
      // Example: this (5, 2), other (3, 4), tolerance (2, 3). The difference (2, -2) becomes (2,
      // 2) after Abs, which is <= (2, 3) on both axes, so the result is true.
      Vec2i16 diff = this - other;
      diff = diff.Abs();
      return diff <= tolerance;
    }

    #region Comparer
    /// <summary>
    /// Returns the single shared ComparerImpl, so callers reuse one instance instead of allocating
    /// a new one.
    /// </summary>
    public static ComparerImpl Comparer {
      get { return ComparerImpl.sInstance; }
    }

    /// <summary>
    /// Provides ordering (through CompareTo) and equality with hashing (through == and GetHashCode)
    /// in one object. Sorted and hashed collections then treat Vec2i16 keys consistently.
    /// </summary>
    public sealed class ComparerImpl : System.Collections.Generic.IComparer<Vec2i16>, System.Collections.Generic.IEqualityComparer<Vec2i16> {
      public static readonly ComparerImpl sInstance = new ComparerImpl();

      public ComparerImpl() {
      }

      public int Compare(Vec2i16 x, Vec2i16 y) {
        return x.CompareTo(y);
      }

      public bool Equals(Vec2i16 x, Vec2i16 y) {
        return ( x.Equals(y) );
      }

      public int GetHashCode(Vec2i16 obj) {
        return obj.GetHashCode();
      }
    }
    #endregion

    /// <summary>
    /// Works on each axis separately, so the result may match neither input: Min((1, 5), (3, 2)) is
    /// (1, 2) and Max is (3, 5).
    /// </summary>
    public static Vec2i16 Min( Vec2i16 lhs, Vec2i16 rhs ) {
      Vec2i16 ret = new Vec2i16( System.Math.Min(lhs.x, rhs.x), System.Math.Min(lhs.y, rhs.y) );
      return ret;
    }

    public static Vec2i16 Max( Vec2i16 lhs, Vec2i16 rhs ) {
      Vec2i16 ret = new Vec2i16( System.Math.Max( lhs.x, rhs.x ), System.Math.Max( lhs.y, rhs.y ) );
      return ret;
    }
  }

  /// <summary>
  /// A three-component short vector with the same narrowing, all-axes ordering and lexicographic
  /// CompareTo as Vec2i16. It has no scalar addition, no component-wise multiply or divide, and no
  /// Abs, normals or comparer.
  /// </summary>
  [Serializable]
  public struct Vec3i16 : IComparable<Vec3i16>, IEquatable<Vec3i16>, IStreamSerializable {

    public short x;
    public short y;
    public short z;

    public Vec3i16( short x_, short y_, short z_ ) {
      x = x_;
      y = y_;
      z = z_;
    }

    /// <summary>
    /// Out-of-range ints wrap here just as in Vec2i16, and every operator below routes its result
    /// through this constructor.
    /// </summary>
    public Vec3i16( int x_, int y_, int z_ ) {
      x = (short)x_;
      y = (short)y_;
      z = (short)z_;
    }

    // Operators
    public static Vec3i16 operator +( Vec3i16 v1, Vec3i16 v2 ) {
      return new Vec3i16( v1.x + v2.x, v1.y + v2.y, v1.z + v2.z );
    }

    public static Vec3i16 operator -( Vec3i16 v1, Vec3i16 v2 ) {
      return new Vec3i16( v1.x - v2.x, v1.y - v2.y, v1.z - v2.z );
    }

    public static Vec3i16 operator -( Vec3i16 v1 ) {
      return new Vec3i16( -v1.x, -v1.y, -v1.z );
    }

    public static Vec3i16 operator *( Vec3i16 v1, short s ) {
      return new Vec3i16( v1.x * s, v1.y * s, v1.z * s );
    }

    public static Vec3i16 operator *( short s, Vec3i16 v1 ) {
      return new Vec3i16( v1.x * s, v1.y * s, v1.z * s );
    }

    /// <summary>
    /// Each component is truncated toward zero, and an s of zero throws DivideByZeroException.
    /// </summary>
    public static Vec3i16 operator /( Vec3i16 v1, short s ) {
      return new Vec3i16( v1.x / s, v1.y / s, v1.z / s );
    }

    public static Vec3i16 operator /( short s, Vec3i16 v1 ) {
      return new Vec3i16( v1.x / s, v1.y / s, v1.z / s );
    }

    /// <summary>
    /// Mutates this value in place and returns the updated copy, so a call on a temporary has no
    /// lasting effect.
    /// </summary>
    public Vec3i16 Add( Vec3i16 v ) {
      x += v.x; y += v.y; z += v.z;
      return this;
    }

    public Vec3i16 Sub( Vec3i16 v ) {
      x -= v.x; y -= v.y; z -= v.z;
      return this;
    }

    public Vec3i16 Scale( short scale ) {
      x *= scale; y *= scale; z *= scale;
      return this;
    }

    // Magnitude functions
    public int Magnitude() {
      // The square root is truncated: (1, 2, 2) gives 3, and (1, 1, 1) gives 1 rather than 1.73.
      int sqrMagnitude = SqrMagnitude();
      return ( sqrMagnitude == 0 ) ? 0 : (int)System.Math.Sqrt( sqrMagnitude );
    }
    public int SqrMagnitude() {
      // All three squares are summed in int, since short multiplication promotes to int.
      return ( x*x ) + ( y*y ) + ( z*z );
    }
    public static int Distance( Vec3i16 v1, Vec3i16 v2 ) {
      return ( v2 - v1 ).Magnitude();
    }
    public static int SqrDistance( Vec3i16 v1, Vec3i16 v2 ) {
      return ( v2 - v1 ).SqrMagnitude();
    }

    // Comparison functions
    public static bool operator ==( Vec3i16 v1, Vec3i16 v2 ) {
      return ( v1.x == v2.x && v1.y == v2.y && v1.z == v2.z );
    }

    public static bool operator !=( Vec3i16 v1, Vec3i16 v2 ) {
      return ( v1.x != v2.x || v1.y != v2.y || v1.z != v2.z );
    }

    /// <summary>
    /// As in Vec2i16, every component must pass the test, so neither a &lt; b nor a &gt;= b need
    /// hold.
    /// </summary>
    public static bool operator <( Vec3i16 v1, Vec3i16 v2 ) {
      return ( v1.x < v2.x && v1.y < v2.y && v1.z < v2.z );
    }

    public static bool operator <=( Vec3i16 v1, Vec3i16 v2 ) {
      return ( v1.x <= v2.x && v1.y <= v2.y && v1.z <= v2.z );
    }

    public static bool operator >( Vec3i16 v1, Vec3i16 v2 ) {
      return ( v1.x > v2.x && v1.y > v2.y && v1.z > v2.z );
    }

    public static bool operator >=( Vec3i16 v1, Vec3i16 v2 ) {
      return ( v1.x >= v2.x && v1.y >= v2.y && v1.z >= v2.z );
    }

    public bool Equals( Vec3i16 v ) {
      return ( this == v );
    }

    /// <summary>
    /// When obj is not a Vec3i16, including when it is null, this returns false.
    /// </summary>
    public override bool Equals( object obj ) {
      if ( obj is Vec3i16 ) {
        Vec3i16 other = (Vec3i16)obj;
        return ( this == other );
      }
      return false;
    }

    /// <summary>
    /// Uses the same seed and multiplier as Vec2i16, with z folded in last.
    /// </summary>
    public override int GetHashCode() {
      int hash = 17;
      hash = hash * 29 + x.GetHashCode();
      hash = hash * 29 + y.GetHashCode();
      hash = hash * 29 + z.GetHashCode();
      return hash;
    }

    public bool IsNegative { get { return ( x < 0 || y < 0 || z < 0 ); } }
    public bool IsZero { get { return ( x == 0 && y == 0 && z == 0 ); } }
    public bool IsPositive { get { return ( x >= 0 && y >= 0 && z >= 0 ); } }

    // IComparable functions
    public int CompareTo( Vec3i16 v ) {
      // Lexicographic order: x decides first, then y, then z.
      if ( x != v.x ) return x - v.x;
      if ( y != v.y ) return y - v.y;
      if ( z != v.z ) return z - v.z;
      return 0;
    }

    #region ToString
    public override string ToString() {
      StringBuilder str = new StringBuilder( "(" );
      str.Append( x );
      str.Append( ", " );
      str.Append( y );
      str.Append( ", " );
      str.Append( z );
      str.Append( ")" );
      return str.ToString();
    }
    #endregion

    #region IStreamSerializable
    /// <summary>
    /// Writes six bytes in all: x, y and z as Int16, in the same order Load reads them.
    /// </summary>
    public void Save( System.IO.BinaryWriter writer ) {
      writer.Write( x );
      writer.Write( y );
      writer.Write( z );
    }

    public void Load( System.IO.BinaryReader reader ) {
      x = reader.ReadInt16();
      y = reader.ReadInt16();
      z = reader.ReadInt16();
    }
    #endregion IStreamSerializable

    /// <summary>
    /// Widens x to long before passing all three components to the FVector3 constructor.
    /// </summary>
    public FVector3 ToFVector3() {
      return new FVector3( (long)x, y, z );
    }
  }


  /// <summary>
  /// A two-component int vector. Arithmetic is done at full int width with no narrowing, and Save
  /// writes four bytes per component, so its stream layout differs from Vec2i16's.
  /// </summary>
  [Serializable]
  public struct Vec2i32 : IComparable<Vec2i32>, IEquatable<Vec2i32>, IStreamSerializable {

    public int x;
    public int y;

    public Vec2i32( int x_, int y_ ) {
      x = x_;
      y = y_;
    }

    // Operators
    public static Vec2i32 operator +( Vec2i32 v1, Vec2i32 v2 ) {
      return new Vec2i32( v1.x + v2.x, v1.y + v2.y );
    }

    public static Vec2i32 operator -( Vec2i32 v1, Vec2i32 v2 ) {
      return new Vec2i32( v1.x - v2.x, v1.y - v2.y );
    }

    public static Vec2i32 operator -( Vec2i32 v1 ) {
      return new Vec2i32( -v1.x, -v1.y );
    }

    public static Vec2i32 operator *( Vec2i32 v1, int s ) {
      return new Vec2i32( v1.x * s, v1.y * s );
    }

    public static Vec2i32 operator *( int s, Vec2i32 v1 ) {
      return new Vec2i32( v1.x * s, v1.y * s );
    }

    /// <summary>
    /// Truncates toward zero: (-7, 9) / 2 gives (-3, 4).
    /// </summary>
    public static Vec2i32 operator /( Vec2i32 v1, int s ) {
      return new Vec2i32( v1.x / s, v1.y / s );
    }

    public static Vec2i32 operator /( int s, Vec2i32 v1 ) {
      return new Vec2i32( v1.x / s, v1.y / s );
    }

    public Vec2i32 Add(Vec2i32 v) {
      x += v.x; y += v.y;
      return this;
    }

    public Vec2i32 Sub(Vec2i32 v) {
      x -= v.x; y -= v.y;
      return this;
    }

    /// <summary>
    /// Mutates in place and returns the updated copy, like Add and Sub.
    /// </summary>
    public Vec2i32 Scale(int scale) {
      x *= scale; y *= scale;
      return this;
    }

    // Magnitude functions
    public int Magnitude() {
      // Returns the truncated square root of SqrMagnitude, e.g. (6, 8) gives 10.
      int sqrMagnitude = SqrMagnitude();
      return (sqrMagnitude == 0) ? 0 : (int)System.Math.Sqrt(sqrMagnitude);
    }
    public int SqrMagnitude() {
      return ( x * x ) + ( y * y );
    }
    public static int Distance( Vec2i32 v1, Vec2i32 v2 ) {
      return ( v2 - v1 ).Magnitude();
    }
    public static int SqrDistance( Vec2i32 v1, Vec2i32 v2 ) {
      return ( v2 - v1 ).SqrMagnitude();
    }

    // Comparison functions
    public static bool operator ==( Vec2i32 v1, Vec2i32 v2 ) {
      return ( v1.x == v2.x && v1.y == v2.y );
    }

    public static bool operator !=( Vec2i32 v1, Vec2i32 v2 ) {
      return ( v1.x != v2.x || v1.y != v2.y );
    }

    /// <summary>
    /// True only when both components pass, so this is not a total order.
    /// </summary>
    public static bool operator <( Vec2i32 v1, Vec2i32 v2 ) {
      return ( v1.x < v2.x && v1.y < v2.y );
    }

    public static bool operator <=( Vec2i32 v1, Vec2i32 v2 ) {
      return ( v1.x <= v2.x && v1.y <= v2.y );
    }

    public static bool operator >( Vec2i32 v1, Vec2i32 v2 ) {
      return ( v1.x > v2.x && v1.y > v2.y );
    }

    public static bool operator >=( Vec2i32 v1, Vec2i32 v2 ) {
      return ( v1.x >= v2.x && v1.y >= v2.y );
    }

    public bool Equals( Vec2i32 v ) {
      return ( this == v );
    }

    /// <summary>
    /// Returns false for null or any other type; a boxed Vec2i32 compares by its components.
    /// </summary>
    public override bool Equals(object obj) {
      if ( obj is Vec2i32 ) {
        Vec2i32 other = (Vec2i32)obj;
        return ( this == other );
      }
      return false;
    }

    public override int GetHashCode() {
      int hash = 17;
      hash = hash * 29 + x.GetHashCode();
      hash = hash * 29 + y.GetHashCode();
      return hash;
    }

    public bool IsNegative { get { return ( x < 0 || y < 0 ); } }
    public bool IsZero { get { return ( x == 0 && y == 0 ); } }
    public bool IsPositive { get { return ( x >= 0 && y >= 0 ); } }

    // IComparable functions
    public int CompareTo( Vec2i32 v ) {
      // Uses int.CompareTo rather than subtraction, because x - v.x can overflow int and flip the
      // sign, for example int.MinValue minus 1.
      if ( x != v.x ) return x.CompareTo( v.x );
      if ( y != v.y ) return y.CompareTo( v.y );
      return 0;
    }

    #region ToString
    public override string ToString() {
      StringBuilder str = new StringBuilder( "(" );
      str.Append( x );
      str.Append( ", " );
      str.Append( y );
      str.Append( ")" );
      return str.ToString();
    }
    #endregion

    #region IStreamSerializable
    /// <summary>
    /// Writes eight bytes: x then y as Int32, in the order Load reads them with ReadInt32.
    /// </summary>
    public void Save( System.IO.BinaryWriter writer ) {
      writer.Write( x );
      writer.Write( y );
    }

    public void Load( System.IO.BinaryReader reader ) {
      x = reader.ReadInt32();
      y = reader.ReadInt32();
    }
    #endregion IStreamSerializable

    /// <summary>
    /// Widens x to long before passing both components to the FVector2 constructor.
    /// </summary>
    public FVector2 ToFVector2() {
      return new FVector2( (long)x, y );
    }
  }

  /// <summary>
  /// The three-component int counterpart of Vec2i32, with the same operators, lexicographic
  /// ordering and full-width Int32 stream layout.
  /// </summary>
  [Serializable]
  public struct Vec3i32 : IComparable<Vec3i32>, IEquatable<Vec3i32>, IStreamSerializable {

    public int x;
    public int y;
    public int z;

    public Vec3i32( int x_, int y_, int z_ ) {
      x = x_;
      y = y_;
      z = z_;
    }

    // Operators
    public static Vec3i32 operator +( Vec3i32 v1, Vec3i32 v2 ) {
      return new Vec3i32( v1.x + v2.x, v1.y + v2.y, v1.z + v2.z );
    }

    public static Vec3i32 operator -( Vec3i32 v1, Vec3i32 v2 ) {
      return new Vec3i32( v1.x - v2.x, v1.y - v2.y, v1.z - v2.z );
    }

    public static Vec3i32 operator -( Vec3i32 v1 ) {
      return new Vec3i32( -v1.x, -v1.y, -v1.z );
    }

    public static Vec3i32 operator *( Vec3i32 v1, int s ) {
      return new Vec3i32( v1.x * s, v1.y * s, v1.z * s );
    }

    public static Vec3i32 operator *( int s, Vec3i32 v1 ) {
      return new Vec3i32( v1.x * s, v1.y * s, v1.z * s );
    }

    /// <summary>
    /// Each component is truncated toward zero, and an s of zero throws DivideByZeroException.
    /// </summary>
    public static Vec3i32 operator /( Vec3i32 v1, int s ) {
      return new Vec3i32( v1.x / s, v1.y / s, v1.z / s );
    }

    public static Vec3i32 operator /( int s, Vec3i32 v1 ) {
      return new Vec3i32( v1.x / s, v1.y / s, v1.z / s );
    }

    public Vec3i32 Add( Vec3i32 v ) {
      x += v.x; y += v.y; z += v.z;
      return this;
    }

    public Vec3i32 Sub( Vec3i32 v ) {
      x -= v.x; y -= v.y; z -= v.z;
      return this;
    }

    /// <summary>
    /// Mutates in place and returns the updated copy.
    /// </summary>
    public Vec3i32 Scale( int scale ) {
      x *= scale; y *= scale; z *= scale;
      return this;
    }

    // Magnitude functions
    public int Magnitude() {
      // Returns the truncated square root, e.g. (2, 3, 6) gives 7.
      int sqrMagnitude = SqrMagnitude();
      return ( sqrMagnitude == 0 ) ? 0 : (int)System.Math.Sqrt( sqrMagnitude );
    }
    public int SqrMagnitude() {
      return ( x * x ) + ( y * y ) + ( z * z );
    }
    public static int Distance( Vec3i32 v1, Vec3i32 v2 ) {
      return ( v2 - v1 ).Magnitude();
    }
    public static int SqrDistance( Vec3i32 v1, Vec3i32 v2 ) {
      return ( v2 - v1 ).SqrMagnitude();
    }

    // Comparison functions
    public static bool operator ==( Vec3i32 v1, Vec3i32 v2 ) {
      return ( v1.x == v2.x && v1.y == v2.y && v1.z == v2.z );
    }

    public static bool operator !=( Vec3i32 v1, Vec3i32 v2 ) {
      return ( v1.x != v2.x || v1.y != v2.y || v1.z != v2.z );
    }

    /// <summary>
    /// Every component must pass the test, so this is not a total order.
    /// </summary>
    public static bool operator <( Vec3i32 v1, Vec3i32 v2 ) {
      return ( v1.x < v2.x && v1.y < v2.y && v1.z < v2.z );
    }

    public static bool operator <=( Vec3i32 v1, Vec3i32 v2 ) {
      return ( v1.x <= v2.x && v1.y <= v2.y && v1.z <= v2.z );
    }

    public static bool operator >( Vec3i32 v1, Vec3i32 v2 ) {
      return ( v1.x > v2.x && v1.y > v2.y && v1.z > v2.z );
    }

    public static bool operator >=( Vec3i32 v1, Vec3i32 v2 ) {
      return ( v1.x >= v2.x && v1.y >= v2.y && v1.z >= v2.z );
    }

    public bool Equals( Vec3i32 v ) {
      return ( this == v );
    }

    public override bool Equals( object obj ) {
      if ( obj is Vec3i32 ) {
        Vec3i32 other = (Vec3i32)obj;
        return ( this == other );
      }
      return false;
    }

    /// <summary>
    /// Uses the same 17 and 29 hash mixing as the other vector types, with z folded in last.
    /// </summary>
    public override int GetHashCode() {
      int hash = 17;
      hash = hash * 29 + x.GetHashCode();
      hash = hash * 29 + y.GetHashCode();
      hash = hash * 29 + z.GetHashCode();
      return hash;
    }

    public bool IsNegative { get { return ( x < 0 || y < 0 || z < 0 ); } }
    public bool IsZero { get { return ( x == 0 && y == 0 && z == 0 ); } }
    public bool IsPositive { get { return ( x >= 0 && y >= 0 && z >= 0 ); } }

    // IComparable functions
    public int CompareTo( Vec3i32 v ) {
      // Lexicographic order via int.CompareTo, which cannot overflow.
      if ( x != v.x ) return x.CompareTo( v.x );
      if ( y != v.y ) return y.CompareTo( v.y );
      if ( z != v.z ) return z.CompareTo( v.z );
      return 0;
    }

    #region ToString
    public override string ToString() {
      StringBuilder str = new StringBuilder( "(" );
      str.Append( x );
      str.Append( ", " );
      str.Append( y );
      str.Append( ", " );
      str.Append( z );
      str.Append( ")" );
      return str.ToString();
    }
    #endregion

    #region IStreamSerializable
    /// <summary>
    /// Writes twelve bytes: x, y and z as Int32, matching Load.
    /// </summary>
    public void Save( System.IO.BinaryWriter writer ) {
      writer.Write( x );
      writer.Write( y );
      writer.Write( z );
    }

    public void Load( System.IO.BinaryReader reader ) {
      x = reader.ReadInt32();
      y = reader.ReadInt32();
      z = reader.ReadInt32();
    }
    #endregion IStreamSerializable

    /// <summary>
    /// Widens x to long before passing all three components to the FVector3 constructor.
    /// </summary>
    public FVector3 ToFVector3() {
      return new FVector3( (long)x, y, z );
    }
  }
}
