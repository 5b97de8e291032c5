/*
 * Two-component vector of FixedPointNumber values for 2D arithmetic, with every per-component step
 * handed to FixedPointNumber's own operators and its Sqrt, Min, Max, ToInt and CeilToInt. Static
 * properties build a fresh constant on each read, and the arithmetic operators and math helpers
 * return new vectors instead of changing their operands. The instance Magnitude, SqrMagnitude and
 * DotProduct forward to their static overloads. Ordering operators test each axis on its own, so
 * they give only a partial order. Save and Load handle x then y, and the two must keep that order
 * for a stream to round-trip.
 */
using System.Diagnostics;
using System.IO;

namespace EVVONEX.Core.Math
{
    public struct FVector2 : IStreamSerializable
    {
        public FixedPointNumber x;
        public FixedPointNumber y;

        public FVector2(FixedPointNumber initX, FixedPointNumber initY)
        {
            x = initX;
            y = initY;
        }

        // Init with long int to make easier to use vec2(1, 0), for serialize int should cast to FixedPointNumber type manually
        public FVector2(long initX, long initY)
        {
            x = (FixedPointNumber) initX;
            y = (FixedPointNumber) initY;
        }

        /// <summary>
        /// Each getter builds a new value on every call, so changing a field of a returned copy
        /// never alters later reads of the same property.
        /// </summary>
        public static FVector2 NegativeOne { [DebuggerStepThrough] get { return new FVector2(FixedPointNumber.NegativeOne, FixedPointNumber.NegativeOne); } }
        public static FVector2 Zero { [DebuggerStepThrough] get { return new FVector2(FixedPointNumber.Zero, FixedPointNumber.Zero); } }
        public static FVector2 OneHalf { [DebuggerStepThrough] get { return new FVector2(FixedPointNumber.OneHalf, FixedPointNumber.OneHalf); } }
        public static FVector2 UnitX { [DebuggerStepThrough] get { return new FVector2(FixedPointNumber.One, FixedPointNumber.Zero); } }
        public static FVector2 UnitY { [DebuggerStepThrough] get { return new FVector2(FixedPointNumber.Zero, FixedPointNumber.One); } }
        /// <summary>
        /// Up gives the same value as UnitY, and Right the same as UnitX.
        /// </summary>
        public static FVector2 Up { get { return new FVector2(FixedPointNumber.Zero, FixedPointNumber.One); } }
        public static FVector2 Down { get { return new FVector2(FixedPointNumber.Zero, FixedPointNumber.NegativeOne); }}
        public static FVector2 Left { get { return new FVector2(FixedPointNumber.NegativeOne, FixedPointNumber.Zero); }}
        public static FVector2 Right { get { return new FVector2(FixedPointNumber.One, FixedPointNumber.Zero); } }

        public override string ToString()
        {
            return string.Format("({0}, {1})", x, y);
        }

        /// <summary>
        /// Tests an inclusive square around the origin, not a circle. With threshold 1, (1, -1)
        /// passes and (1.5, 0) fails. A negative threshold can never pass, because no value is both
        /// &lt;= t and &gt;= -t when t &lt; 0.
        /// </summary>
        public bool CloseToZero(FixedPointNumber threshold)
        {
            return (x <= threshold && x >= -threshold
                    && y <= threshold && y >= -threshold);
        }

        [DebuggerStepThrough]
        public Vec2i16 ToVec2i16()
        {
            // Uses ToInt on each component, while ToVec2i16Ceiling uses CeilToInt, so the two can
            // differ whenever a component is not a whole number.
            return new Vec2i16(x.ToInt(), y.ToInt());
        }

        [DebuggerStepThrough]
        public Vec2i16 ToVec2i16Ceiling()
        {
            return new Vec2i16(FixedPointNumber.CeilToInt(x), FixedPointNumber.CeilToInt(y));
        }

        [DebuggerStepThrough]
        public Vec2i32 ToVec2i32()
        {
            return new Vec2i32(x.ToInt(), y.ToInt());
        }

        #region boolean
        /// <summary>
        /// IsNegative needs only one negative component, but IsPositive needs both to be positive.
        /// For (-1, 1), IsNegative is true and IsPositive is false.
        /// </summary>
        public bool IsNegative { [DebuggerStepThrough] get { return x.IsNegative || y.IsNegative; } }
        public bool IsZero { [DebuggerStepThrough] get { return x.IsZero && y.IsZero; } }
        public bool IsPositive { [DebuggerStepThrough] get { return x.IsPositive && y.IsPositive; } }
        #endregion

        #region normal
        /// <summary>
        /// LeftNormal turns the vector a quarter turn counterclockwise, so (1, 0) becomes (0, 1).
        /// RightNormal turns it clockwise, so (1, 0) becomes (0, -1). Both keep the length.
        /// </summary>
        public FVector2 LeftNormal { [DebuggerStepThrough] get { return new FVector2(-y, x); } }
        public FVector2 RightNormal { [DebuggerStepThrough] get { return new FVector2(y, -x); } }
        #endregion

        #region operators
        public static FVector2 operator +(FVector2 v1, FVector2 v2)
        {
            return new FVector2(v1.x + v2.x, v1.y + v2.y);
        }

        /// <summary>
        /// Adds the same scalar to both components, so (1, 2) + 3 gives (4, 5).
        /// </summary>
        public static FVector2 operator +(FVector2 v1, FixedPointNumber s)
        {
            return new FVector2(v1.x + s, v1.y + s);
        }

        public static FVector2 operator -(FVector2 v1, FVector2 v2)
        {
            return new FVector2(v1.x - v2.x, v1.y - v2.y);
        }

        public static FVector2 operator -(FVector2 v1, FixedPointNumber s)
        {
            return new FVector2(v1.x - s, v1.y - s);
        }

        public static FVector2 operator -(FVector2 v1)
        {
            return new FVector2(-v1.x, -v1.y);
        }

        public static FVector2 operator *(FVector2 v1, FixedPointNumber s)
        {
            return new FVector2(v1.x * s, v1.y * s);
        }

        public static FVector2 operator *(FixedPointNumber s, FVector2 v1)
        {
            return new FVector2(v1.x * s, v1.y * s);
        }

        public static FVector2 operator /(FVector2 v1, FixedPointNumber s)
        {
            return new FVector2(v1.x / s, v1.y / s);
        }

        public static FVector2 operator /(FixedPointNumber s, FVector2 v1)
        {
            return new FVector2(v1.x / s, v1.y / s);
        }
        #endregion

        #region Math functions
        /// <summary>
        /// The zero check keeps the division from running on a zero length. If the computed
        /// magnitude is itself zero, Zero is returned as well. Otherwise each component is divided
        /// by the length, so (3, 4) becomes (0.6, 0.8).
        /// </summary>
        public FVector2 Normalize()
        {
            FixedPointNumber mag = (this == Zero ? FixedPointNumber.Zero : Magnitude());
            return (mag == FixedPointNumber.Zero ? Zero : this / mag);
        }

        public FixedPointNumber Magnitude()
        {
            return Magnitude(this);
        }

        public FixedPointNumber SqrMagnitude()
        {
            return SqrMagnitude(this);
        }
        
        public FixedPointNumber DotProduct(FVector2 v)
        {
            return DotProduct(this, v);
        }
        
        public static FixedPointNumber Magnitude(FVector2 v)
        {
            // Squares, sums and takes FixedPointNumber.Sqrt, so (3, 4) gives 5. SqrMagnitude skips
            // the root when only comparing lengths.
            return FixedPointNumber.Sqrt(v.x * v.x + v.y * v.y);
        }

        public static FixedPointNumber SqrMagnitude(FVector2 v)
        {
            return v.x * v.x + v.y * v.y;
        }

        public static FixedPointNumber Distance(FVector2 v1, FVector2 v2)
        {
            return Magnitude(v2 - v1);
        }

        public static FixedPointNumber SqrDistance(FVector2 v1, FVector2 v2)
        {
            return SqrMagnitude(v2 - v1);
        }

        public static FixedPointNumber DotProduct(FVector2 v1, FVector2 v2)
        {
            return (v1.x * v2.x) + (v1.y * v2.y);
        }

        public static FVector2 Min(FVector2 lhs, FVector2 rhs)
        {
            FVector2 value = new FVector2(FixedPointNumber.Min(lhs.x, rhs.x), FixedPointNumber.Min(lhs.y, rhs.y));
            return value;
        }

        public static FVector2 Max(FVector2 lhs, FVector2 rhs)
        {
            FVector2 value = new FVector2(FixedPointNumber.Max(lhs.x, rhs.x), FixedPointNumber.Max(lhs.y, rhs.y));
            return value;
        }
        
        public static FVector2 Projection(FVector2 v1, FVector2 v2)
        {
            // The result is v2 scaled by dot(v1, v2). For v1 = (3, 4) and v2 = UnitX, the factor
            // is 3 and the result is (3, 0).
            FixedPointNumber factor = DotProduct(v1, v2);
            return new FVector2(v2.x * factor, v2.y * factor);
        }
        
        public static FVector2 Lerp(FVector2 v1, FVector2 v2, FixedPointNumber t)
        {
            // t is not clamped. With t = 0 the result is v1 and with t = 1 it is v2. From (0, 0)
            // to (10, 0) with t = 0.5 it gives (5, 0).
            return new FVector2(v1.x * (FixedPointNumber.One - t) + v2.x * t, v1.y * (FixedPointNumber.One - t) + v2.y * t);
        }

        /// <summary>
        /// Steps each axis by up to speed on its own, then clamps that axis at the target so it
        /// never overshoots. From (0, 0) toward (3, 1) with speed 2, the result is (2, 1). The
        /// whole step can therefore be longer than speed.
        /// </summary>
        public static FVector2 MoveTowards(FVector2 v1, FVector2 v2, FixedPointNumber speed)
        {
            FVector2 newVector = v1;
            if ( newVector.x < v2.x )
            {
                newVector.x += speed;
                if (newVector.x > v2.x)
                {
                    newVector.x = v2.x;
                }
            }
            else if ( newVector.x > v2.x )
            {
                newVector.x -= speed;
                if (newVector.x < v2.x)
                {
                    newVector.x = v2.x;
                }
            }

            if (newVector.y < v2.y)
            {
                newVector.y += speed;
                if (newVector.y > v2.y)
                {
                    newVector.y = v2.y;
                }
            }
            else if (newVector.y > v2.y)
            {
                newVector.y -= speed;
                if (newVector.y < v2.y)
                {
                    newVector.y = v2.y;
                }
            }

            return newVector;
        }
         #endregion

        #region comparison

        public static bool operator ==(FVector2 v1, FVector2 v2)
        {
            return v1.x == v2.x && v1.y == v2.y;
        }

        public static bool operator !=(FVector2 v1, FVector2 v2)
        {
            return v1.x != v2.x || v1.y != v2.y;
        }

        /// <summary>
        /// These operators need every axis to pass, so (1, 3) and (2, 2) are neither &lt; nor &gt;=
        /// each other.
        /// </summary>
        public static bool operator < (FVector2 v1, FVector2 v2)
        {
            return v1.x < v2.x && v1.y < v2.y;
        }

        public static bool operator <= (FVector2 v1, FVector2 v2)
        {
            return v1.x <= v2.x && v1.y <= v2.y;
        }

        public static bool operator > (FVector2 v1, FVector2 v2)
        {
            return v1.x > v2.x && v1.y > v2.y;
        }

        public static bool operator >= (FVector2 v1, FVector2 v2)
        {
            return v1.x >= v2.x && v1.y >= v2.y;
        }

        /// <summary>
        /// This returns false for null or any non-FVector2 argument.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is FVector2)
            {
                FVector2 f = (FVector2)obj;
                return x == f.x && y == f.y;
            }
            
            return false;
        }
        
        public override int GetHashCode()
        {
            // Mixes the component hashes with seed 17 and factor 29. In C#'s default unchecked
            // context the multiplication wraps on overflow.
            int hash = 17;
            hash = hash * 29 + x.GetHashCode();
            hash = hash * 29 + y.GetHashCode();
            return hash;
        }
        #endregion

        #region serialization
        /// <summary>
        /// The writer receives x then y, the same order that Load reads them back.
        /// </summary>
        public void Save(BinaryWriter writer)
        {
            writer.Write(x);
            writer.Write(y);
        }

        public void Load(BinaryReader reader)
        {
            x = reader.Read<FixedPointNumber>();
            y = reader.Read<FixedPointNumber>();
        }
        #endregion
    }
}
