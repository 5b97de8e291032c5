/*
 * Three-component vector of FixedPointNumber values that mirrors the 2D vector's arithmetic and
 * adds CrossProduct plus component-wise multiplication. Static constants are built fresh on each
 * read, and operators and helpers return new vectors, leaving their operands unchanged. Instance
 * Magnitude, SqrMagnitude and DotProduct forward to the static overloads. Ordering operators
 * require every axis to pass, and equality compares all three components. Save and Load handle x,
 * y, then z, and must stay in that order to round-trip.
 */
using System.Diagnostics;
using System.IO;

namespace EVVONEX.Core.Math
{
    public struct FVector3 : IStreamSerializable
    {
        public FixedPointNumber x;
        public FixedPointNumber y;
        public FixedPointNumber z;

        public FVector3(FixedPointNumber initX, FixedPointNumber initY, FixedPointNumber initZ)
        {
            x = initX;
            y = initY;
            z = initZ;
        }

        /// <summary>
        /// Casts each long to FixedPointNumber, so small literals such as (1, 0, 0) can be written
        /// without explicit conversions.
        /// </summary>
        public FVector3(long initX, long initY, long initZ)
        {
            x = (FixedPointNumber) initX;
            y = (FixedPointNumber) initY;
            z = (FixedPointNumber) initZ;
        }

        /// <summary>
        /// Each getter creates a new vector per call, so editing a field of a returned copy leaves
        /// later reads unchanged.
        /// </summary>
        public static FVector3 NegativeOne { [DebuggerStepThrough] get { return new FVector3(FixedPointNumber.NegativeOne, FixedPointNumber.NegativeOne, FixedPointNumber.NegativeOne); } }
        public static FVector3 Zero { [DebuggerStepThrough] get { return new FVector3(FixedPointNumber.Zero, FixedPointNumber.Zero, FixedPointNumber.Zero); } }
        public static FVector3 One { [DebuggerStepThrough] get { return new FVector3(FixedPointNumber.One, FixedPointNumber.One, FixedPointNumber.One); } }
        public static FVector3 UnitX { [DebuggerStepThrough] get { return new FVector3(FixedPointNumber.One, FixedPointNumber.Zero, FixedPointNumber.Zero); } }
        public static FVector3 UnitY { [DebuggerStepThrough] get { return new FVector3(FixedPointNumber.Zero, FixedPointNumber.One, FixedPointNumber.Zero); } }
        public static FVector3 UnitZ { [DebuggerStepThrough] get { return new FVector3(FixedPointNumber.Zero, FixedPointNumber.Zero, FixedPointNumber.One); } }

        public override string ToString()
        {
            return string.Format("({0}, {1}, {2})", x, y, z);
        }

        [DebuggerStepThrough]
        public Vec3i16 ToVec3i16()
        {
            // Converts each component with ToInt. Neither conversion here rounds upward, because
            // no ceiling variant is offered.
            return new Vec3i16(x.ToInt(), y.ToInt(), z.ToInt());
        }

        [DebuggerStepThrough]
        public Vec3i32 ToVec2i32()
        {
            return new Vec3i32(x.ToInt(), y.ToInt(), z.ToInt());
        }

        #region boolean
        /// <summary>
        /// IsNegative needs only one negative component, while IsPositive needs all three to be
        /// positive. For (1, -1, 1), IsNegative is true and IsPositive is false.
        /// </summary>
        public bool IsNegative { [DebuggerStepThrough] get { return x.IsNegative || y.IsNegative || z.IsNegative; } }
        public bool IsZero { [DebuggerStepThrough] get { return x.IsZero && y.IsZero && z.IsZero; } }
        public bool IsPositive { [DebuggerStepThrough] get { return x.IsPositive && y.IsPositive && z.IsPositive; } }
        #endregion
        
        #region operators
        public static FVector3 operator +(FVector3 v1, FVector3 v2)
        {
            return new FVector3(v1.x + v2.x, v1.y + v2.y, v1.z + v2.z);
        }

        /// <summary>
        /// Adds the scalar to all three components, so (1, 2, 3) + 1 gives (2, 3, 4).
        /// </summary>
        public static FVector3 operator +(FVector3 v1, FixedPointNumber s)
        {
            return new FVector3(v1.x + s, v1.y + s, v1.z + s);
        }
        
        public static FVector3 operator -(FVector3 v1, FVector3 v2)
        {
            return new FVector3(v1.x - v2.x, v1.y - v2.y, v1.z - v2.z);
        }

        public static FVector3 operator -(FVector3 v1, FixedPointNumber s)
        {
            return new FVector3(v1.x - s, v1.y - s, v1.z - s);
        }

        public static FVector3 operator -(FVector3 v1)
        {
            return new FVector3(-v1.x, -v1.y, -v1.z);
        }

        public static FVector3 operator *(FVector3 v1, FixedPointNumber s)
        {
            return new FVector3(v1.x * s, v1.y * s, v1.z * s);
        }

        public static FVector3 operator *(FixedPointNumber s, FVector3 v1)
        {
            return new FVector3(v1.x * s, v1.y * s, v1.z * s);
        }

        // Component-wise multiplication operator
        public static FVector3 operator *(FVector3 v1, FVector3 v2)
        {
            return new FVector3(v1.x * v2.x, v1.y * v2.y, v1.z * v2.z);
        }

        /// <summary>
        /// Division exists only with the vector on the left.
        /// </summary>
        public static FVector3 operator /(FVector3 v1, FixedPointNumber s)
        {
            return new FVector3(v1.x / s, v1.y / s, v1.z / s);
        }
        #endregion

        #region Math functions
        public FVector3 Normalize()
        {
            // Skipping the magnitude for the zero vector keeps the division from running on zero
            // length. If the magnitude is still zero, Zero is returned. (0, 3, 4) normalizes to
            // (0, 0.6, 0.8).
            FixedPointNumber mag = (this == Zero ? FixedPointNumber.Zero : Magnitude());
            return (mag == FixedPointNumber.Zero ? Zero : new FVector3(x / mag, y / mag, z / mag));
        }

        public FixedPointNumber Magnitude()
        {
            return Magnitude(this);
        }

        public FixedPointNumber SqrMagnitude()
        {
            return SqrMagnitude(this);
        }

        public FixedPointNumber DotProduct(FVector3 v)
        {
            return DotProduct(this, v);
        }

        public static FixedPointNumber Magnitude(FVector3 v)
        {
            return FixedPointNumber.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        }

        public static FixedPointNumber SqrMagnitude(FVector3 v)
        {
            return v.x * v.x + v.y * v.y + v.z * v.z;
        }

        public static FixedPointNumber Distance(FVector3 v1, FVector3 v2)
        {
            return Magnitude(v2 - v1);
        }

        public static FixedPointNumber SqrDistance(FVector3 v1, FVector3 v2)
        {
            return SqrMagnitude(v2 - v1);
        }

        public static FixedPointNumber DotProduct(FVector3 v1, FVector3 v2)
        {
            return (v1.x * v2.x) + (v1.y * v2.y) + (v1.z * v2.z);
        }

        public static FVector3 CrossProduct(FVector3 v1, FVector3 v2)
        {
            // Follows the right-hand rule: UnitX × UnitY gives (0·0 − 0·1, 0·0 − 1·0, 1·1 − 0·0) =
            // (0, 0, 1). Swapping the operands negates the result.
            return new FVector3(v1.y * v2.z - v1.z * v2.y, v1.z * v2.x - v1.x * v2.z, v1.x * v2.y - v1.y * v2.x);
        }

        public static FVector3 Projection(FVector3 v1, FVector3 v2)
        {
            // The result is v2 scaled by dot(v1, v2). For v1 = (2, 5, 7) and v2 = UnitY, the
            // factor is 5 and the result is (0, 5, 0).
            FixedPointNumber factor = DotProduct(v1, v2);
            return new FVector3(v2.x * factor, v2.y * factor, v2.z * factor);
        }
        
        public static FVector3 Lerp(FVector3 v1, FVector3 v2, FixedPointNumber t)
        {
            // t is not clamped. With t = 0 the result is v1, and with t = 1 it is v2. From (0, 0,
            // 0) to (4, 8, 2) with t = 0.5 it gives (2, 4, 1).
            return new FVector3(v1.x * (FixedPointNumber.One - t) + v2.x * t, v1.y * (FixedPointNumber.One - t) + v2.y * t, v1.z * (FixedPointNumber.One - t) + v2.z * t);
        }

        /// <summary>
        /// Gives the same result as the vector-by-vector * operator, for example (1, 2, 3) with (4,
        /// 5, 6) gives (4, 10, 18).
        /// </summary>
        public static FVector3 ComponentWiseMultiplication(FVector3 v1, FVector3 v2)
        {
            return new FVector3(v1.x * v2.x, v1.y * v2.y, v1.z * v2.z);
        }
        #endregion

        #region comparison

        public static bool operator == (FVector3 v1, FVector3 v2)
        {
            return v1.x == v2.x && v1.y == v2.y && v1.z == v2.z;
        }

        public static bool operator != (FVector3 v1, FVector3 v2)
        {
            return v1.x != v2.x || v1.y != v2.y || v1.z != v2.z;
        }

        /// <summary>
        /// Every axis must pass, so (1, 5, 0) and (2, 2, 2) are neither &lt; nor &gt;= each other.
        /// </summary>
        public static bool operator < (FVector3 v1, FVector3 v2)
        {
            return v1.x < v2.x && v1.y < v2.y && v1.z < v2.z;
        }

        public static bool operator <= (FVector3 v1, FVector3 v2)
        {
            return v1.x <= v2.x && v1.y <= v2.y && v1.z <= v2.z;
        }

        public static bool operator > (FVector3 v1, FVector3 v2)
        {
            return v1.x > v2.x && v1.y > v2.y && v1.z > v2.z;
        }

        public static bool operator >= (FVector3 v1, FVector3 v2)
        {
            return v1.x >= v2.x && v1.y >= v2.y && v1.z >= v2.z;
        }

        /// <summary>
        /// This returns false for null or any non-FVector3 argument.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is FVector3)
            {
                FVector3 f = (FVector3)obj;
                return x == f.x && y == f.y && z == f.z;
            }

            return false;
        }
        
        public override int GetHashCode()
        {
            // Mixes the three component hashes with seed 17 and factor 29. Under C#'s default
            // unchecked arithmetic, overflow wraps instead of throwing.
            int hash = 17;
            hash = hash * 29 + x.GetHashCode();
            hash = hash * 29 + y.GetHashCode();
            hash = hash * 29 + z.GetHashCode();
            return hash;
        }

        #endregion

        #region serialization
        /// <summary>
        /// Writes x, y, then z, matching the order in which Load reads them.
        /// </summary>
        public void Save(BinaryWriter writer)
        {
            writer.Write(x);
            writer.Write(y);
            writer.Write(z);
        }

        public void Load(BinaryReader reader)
        {
            x = reader.Read<FixedPointNumber>();
            y = reader.Read<FixedPointNumber>();
            z = reader.Read<FixedPointNumber>();
        }
        #endregion
    }
}
