/*
 * Implements a signed fixed-point number stored in one long with 12 fractional bits, so a raw
 * value of 4096 means 1.0. It provides arithmetic, comparison, conversion, parsing, square root,
 * lookup-table trigonometry and a compact binary format. Every operation works on the raw long
 * directly: sums and differences add raws, while products and quotients shift by FractionalBits to
 * keep the scale, and mixed operators shift any long operand into raw form first. Trigonometric
 * functions wrap angles with WrapToTwoPi and then index the LookupTable arrays. Save and Load must
 * be paired, since Load decides from a flag bit in the first value whether a second value follows.
 */
using System;
using System.Diagnostics;
using System.IO;
using EVVONEX.Core;
using UnityEngine;

namespace EVVONEX.Core.Math
{
	/// <summary>
	/// Value type holding only m_rawValue; the default value is zero, and equality, hashing and
	/// ordering all compare raw values.
	/// </summary>
	public struct FixedPointNumber :
		IComparable,
		IComparable<FixedPointNumber>,
		IConvertible,
		IEquatable<FixedPointNumber>,
		IStreamSerializable
	{
		/// <summary>
		/// With 12 bits, OneRawValue is 4096, FractionalMask is 4095 and OneAndFractionalMask is
		/// 8191; the smallest step, SmallestFractional, is 1/4096.
		/// </summary>
		public const int FractionalBits = 12;
		public const long OneRawValue = 1 << FractionalBits;
		public const long FractionalMask = OneRawValue - 1;
		public const long OneAndFractionalMask = OneRawValue * 2 - 1;

		public const double SmallestFractional = 1.0 / (1 << FractionalBits);

		public const string ExSerializeRangeError = "Attempting to serialize number out of serialization range for dynamic compression.";

		/// <summary>
		/// Used as the raw limits of MinValue and MaxValue.
		/// </summary>
		private const long MaxPreshiftLong = 2251799813685247L;
		private const long MaxDivPreshiftLong = 549755813887L;
		/// <summary>
		/// Comparison operators with a long operand use MinValueToLong and MaxValueToLong to decide
		/// out-of-range longs without shifting them into raw form.
		/// </summary>
		private const long MinValueToLong = -549755813887L;
		private const long MaxValueToLong = 549755813887L;
		/// <summary>
		/// Flag bits for Save and Load: bit 62 of the long marks the two-part form, and bit 30 of
		/// the first int tells Load which form was written.
		/// </summary>
		private const long Serialize64BitFlagLong = 4611686018427387904L;
		private const int Serialize64BitFlagInt32 = 1073741824;

		#region Special values
		public static FixedPointNumber NegativeOne { get { return CreateRaw(-1 * OneRawValue); } }
		public static FixedPointNumber Zero { get { return CreateRaw(0); } }
		/// <summary>
		/// Divisions here truncate the raw: OneTenth is raw 409, slightly under 0.1.
		/// </summary>
		public static FixedPointNumber OneTenth { get { return CreateRaw(OneRawValue / 10); } }
		public static FixedPointNumber OneQuarter { get { return CreateRaw(OneRawValue / 4); } }
		public static FixedPointNumber OneHalf { get { return CreateRaw(OneRawValue / 2); } }
		public static FixedPointNumber One { get { return CreateRaw(OneRawValue); } }
		public static FixedPointNumber Two { get { return CreateRaw(OneRawValue * 2); } }
		public static FixedPointNumber Three { get { return CreateRaw(OneRawValue * 3); } }
		public static FixedPointNumber Four { get { return CreateRaw(OneRawValue * 4); } }
		public static FixedPointNumber Five { get { return CreateRaw(OneRawValue * 5); } }
		public static FixedPointNumber Ten { get { return CreateRaw(OneRawValue * 10); } }
		public static FixedPointNumber Fifteen { get { return CreateRaw(OneRawValue * 15); } }
		public static FixedPointNumber Sixty { get { return CreateRaw(OneRawValue * 60); } }
		public static FixedPointNumber OneHundred { get { return CreateRaw(OneRawValue * 100); } }
		public static FixedPointNumber OneThousand { get { return CreateRaw(OneRawValue * 1000); } }
		public static FixedPointNumber TenThousand { get { return CreateRaw(OneRawValue * 10000); } }
		/// <summary>
		/// Raw values in the same 12-bit scale; each getter builds a new value on every call.
		/// </summary>
		public static FixedPointNumber QuarterPi { get { return CreateRaw(3217); } }
		public static FixedPointNumber HalfPi { get { return CreateRaw(6434); } }
		public static FixedPointNumber Pi { get { return CreateRaw(12868); } }
		public static FixedPointNumber ThreeHalvesPi { get { return CreateRaw(19302); } }
		public static FixedPointNumber TwoPi { get { return CreateRaw(25736); } }
		public static FixedPointNumber OneHalfOverTau { get { return CreateRaw(325); } }
		public static FixedPointNumber OneOverTau { get { return CreateRaw(651); } }
		public static FixedPointNumber PiOver180 { get { return CreateRaw(71); } }

		public static FixedPointNumber MinValue { get { return CreateRaw(-MaxPreshiftLong); } }
		public static FixedPointNumber MaxValue { get { return CreateRaw(MaxPreshiftLong); } }
		#endregion

		#region Creation/Parse
		//Note: Raw is the fixed-point representation.
		public long Raw { [DebuggerStepThrough] get { return m_rawValue; } }
		private long m_rawValue;

		/// <summary>
		/// True when the low 12 bits are zero, e.g. raw 8192 (2.0); works for negatives too since
		/// only the mask bits are checked.
		/// </summary>
		public bool IsWholeNumber { [DebuggerStepThrough] get { return (m_rawValue & FractionalMask) == 0; } }
		public bool IsFractional { [DebuggerStepThrough] get { return !((m_rawValue & FractionalMask) == 0); } }

		/// <summary>
		/// Clears the fractional bits with an arithmetic shift, which rounds toward negative
		/// infinity: raw -6144 (-1.5) becomes -8192 (-2.0), not -1.0.
		/// </summary>
		public FixedPointNumber AsWholeValue { [DebuggerStepThrough] get { return CreateRaw(m_rawValue >> FractionalBits << FractionalBits); } }
		/// <summary>
		/// For negatives this is the distance above AsWholeValue: -1.5 gives raw 2048 (+0.5).
		/// </summary>
		public FixedPointNumber AsFractionalValue { [DebuggerStepThrough] get { return CreateRaw(m_rawValue & FractionalMask); } }

		/// <summary>
		/// Both sign tests read only the top bit, so zero counts as positive; IsGreaterThanZero
		/// excludes zero.
		/// </summary>
		public bool IsNegative { [DebuggerStepThrough] get { return ((ulong)m_rawValue) >> 63 == 1; } }
		public bool IsZero { [DebuggerStepThrough] get { return m_rawValue == 0; } }
		public bool IsNotZero { [DebuggerStepThrough] get { return m_rawValue != 0; } }
		public bool IsPositive { [DebuggerStepThrough] get { return ((ulong)m_rawValue) >> 63 == 0; } }
		public bool IsGreaterThanZero { [DebuggerStepThrough] get { return IsNotZero && IsPositive; } }

		/// <summary>
		/// Stores rawValue unchanged, with no scaling; the other factories and all operators build
		/// their results through this.
		/// </summary>
		[DebuggerStepThrough]
		public static FixedPointNumber CreateRaw(long rawValue)
		{
			FixedPointNumber f;
			f.m_rawValue = rawValue;
			return f;
		}

		/// <summary>
		/// Shifts the integer left by 12, so 3 becomes raw 12288; bits shifted past the top of the
		/// long are lost.
		/// </summary>
		[DebuggerStepThrough]
		public static FixedPointNumber Create(long number)
		{
			FixedPointNumber f;
			f.m_rawValue = (number << FractionalBits);
			return f;
		}
		/// <summary>
		/// Scales by 4096 and rounds to the nearest raw using Math.Round's default midpoint-to-even
		/// rule: 1.5 becomes 6144.
		/// </summary>
		[DebuggerStepThrough]
		public static FixedPointNumber Create(double number)
		{
			number *= OneRawValue;
			FixedPointNumber f;
			f.m_rawValue = (long)System.Math.Round(number);
			return f;
		}
		/// <summary>
		/// Same as the double overload, but the scaling multiply is done in float precision before
		/// rounding.
		/// </summary>
		[DebuggerStepThrough]
		public static FixedPointNumber Create(float number)
		{
			number *= OneRawValue;
			FixedPointNumber f;
			f.m_rawValue = (long)System.Math.Round(number);
			return f;
		}
		/// <summary>
		/// Reads the string as a raw long, not as a decimal number: "4096" yields 1.0, and
		/// unparsable text yields Zero.
		/// </summary>
		public static FixedPointNumber ParseRaw(string val)
		{
			long value;
			return long.TryParse(val, out value) ? CreateRaw(value) : FixedPointNumber.Zero;
		}
		/// <summary>
		/// Parses an optional leading minus, an integer part and up to six fraction digits without
		/// going through floating point; null or empty input gives Zero and false.
		/// </summary>
		public static bool TryParse(string val, out FixedPointNumber result)
		{
			if (string.IsNullOrEmpty(val))
			{
				result = FixedPointNumber.Zero;
				return false;
			}

			// The minus is skipped via valOffset and applied at the end to intPart plus fracPart,
			// so both parts are parsed as magnitudes.
			int sign = val[0] == '-' ? -1 : 1;
			int valOffset = val[0] == '-' ? 1 : 0;

			int dot = val.IndexOf(".", System.StringComparison.Ordinal);

			long intPart = 0;
			uint fracPart = 0;

			string intStr;
			if (dot != -1)
			{
				intStr = val.Substring(valOffset, dot - valOffset);

				// Digits past the sixth are dropped without rounding.
				int fracLength = val.Length - dot - 1;
				fracLength = fracLength > 6 ? 6 : fracLength;
				string fracStr = val.Substring(dot + 1, fracLength);

				if (fracStr != string.Empty)
				{
					// Scales the decimal digits into 1/4096 units with truncation: for "-2.5",
					// fracStr "5" gives (5 << 12) / 10 = 2048.
					if (uint.TryParse(fracStr, out fracPart))
						fracPart = (fracPart << FractionalBits) / (uint)System.Math.Pow(10, fracLength);
					else
					{
						result = FixedPointNumber.Zero;
						return false;
					}
				}
			}
			else
			{
				intStr = valOffset > 0 ? val.Substring(valOffset) : val;
			}
			// An empty integer part, as in ".5" or "-", leaves intPart at zero and still returns
			// true.
			if (intStr != string.Empty)
			{
				if (long.TryParse(intStr, out intPart))
					intPart <<= FractionalBits;
				else
				{
					result = FixedPointNumber.Zero;
					return false;
				}
			}

			// Continuing "-2.5": intPart is 2 << 12 = 8192, so the raw is -(8192 + 2048) = -10240.
			result = CreateRaw(sign * (intPart + fracPart));
			return true;
		}
		#endregion

		#region Conversion and string output
		/// <summary>
		/// The arithmetic shift floors rather than truncates, so -1.5 gives -2; the int cast then
		/// keeps only the low 32 bits.
		/// </summary>
		[DebuggerStepThrough]
		public int ToInt()
		{
			return (int)(m_rawValue >> FractionalBits);
		}
		[DebuggerStepThrough]
		public uint ToUInt()
		{
			return (uint)(m_rawValue >> FractionalBits);
		}
		[DebuggerStepThrough]
		public long ToLong()
		{
			return (m_rawValue >> FractionalBits);
		}
		/// <summary>
		/// Exact division of the raw by 4096: raw 6144 gives 1.5.
		/// </summary>
		[DebuggerStepThrough]
		public double ToDouble()
		{
			return (double)m_rawValue / OneRawValue;
		}
		[DebuggerStepThrough]
		public float ToFloat()
		{
			return (float)ToDouble();
		}
		[DebuggerStepThrough]
		public override string ToString()
		{
			return ToDouble().ToString();
		}
		[DebuggerStepThrough]
		public string ToString(string str)
		{
			return ToDouble().ToString(str);
		}
		#endregion
		#region Conversions
		/// <summary>
		/// Uses the floored integer part for both components.
		/// </summary>
		[DebuggerStepThrough]
		public Vec2i16 ToVec2i16()
		{
			int val = this.ToInt();
			return new Vec2i16(val, val);
		}
		#endregion

		#region IConvertible members
		/// <summary>
		/// The integer conversions all take the floored integer part and then cast, keeping only
		/// the low bits of the target type.
		/// </summary>
		byte IConvertible.ToByte(IFormatProvider provider) { return (byte)(m_rawValue >> FractionalBits); }
		char IConvertible.ToChar(IFormatProvider provider) { return (char)(m_rawValue >> FractionalBits); }
		DateTime IConvertible.ToDateTime(IFormatProvider provider) { return Convert.ToDateTime(ToDouble()); }
		decimal IConvertible.ToDecimal(IFormatProvider provider) { return Convert.ToDecimal(ToDouble()); }
		double IConvertible.ToDouble(IFormatProvider provider) { return ToDouble(); }
		short IConvertible.ToInt16(IFormatProvider provider) { return (short)(m_rawValue >> FractionalBits); }
		int IConvertible.ToInt32(IFormatProvider provider) { return (int)(m_rawValue >> FractionalBits); }
		long IConvertible.ToInt64(IFormatProvider provider) { return (m_rawValue >> FractionalBits); }
		sbyte IConvertible.ToSByte(IFormatProvider provider) { return (sbyte)(m_rawValue >> FractionalBits); }
		float IConvertible.ToSingle(IFormatProvider provider) { return ToFloat(); }
		string IConvertible.ToString(IFormatProvider provider) { return ToString(); }
		object IConvertible.ToType(Type conversionType, IFormatProvider provider) { return Convert.ChangeType(ToDouble(), conversionType); }
		ushort IConvertible.ToUInt16(IFormatProvider provider) { return (ushort)(m_rawValue >> FractionalBits); }
		uint IConvertible.ToUInt32(IFormatProvider provider) { return (uint)(m_rawValue >> FractionalBits); }
		ulong IConvertible.ToUInt64(IFormatProvider provider) { return (ulong)(m_rawValue >> FractionalBits); }
		/// <summary>
		/// Any nonzero raw, however small, converts to true.
		/// </summary>
		bool IConvertible.ToBoolean(IFormatProvider provider) { return !(m_rawValue == 0); }
		public TypeCode GetTypeCode() { return TypeCode.Object; }
		#endregion

		#region Comparison operators
		[DebuggerStepThrough]
		public static bool operator ==(FixedPointNumber n1, FixedPointNumber n2)
		{
			return n1.m_rawValue == n2.m_rawValue;
		}
		/// <summary>
		/// A long outside MinValueToLong..MaxValueToLong is never equal, so shifting it cannot wrap
		/// into a false match.
		/// </summary>
		[DebuggerStepThrough]
		public static bool operator ==(FixedPointNumber n1, long n2)
		{
			return n2 >= MinValueToLong && n2 <= MaxValueToLong && n1.m_rawValue == (n2 << FractionalBits);
		}
		[DebuggerStepThrough]
		public static bool operator ==(long n1, FixedPointNumber n2)
		{
			return n1 >= MinValueToLong && n1 <= MaxValueToLong && (n1 << FractionalBits) == n2.m_rawValue;
		}

		[DebuggerStepThrough]
		public static bool operator !=(FixedPointNumber n1, FixedPointNumber n2)
		{
			return n1.m_rawValue != n2.m_rawValue;
		}
		[DebuggerStepThrough]
		public static bool operator !=(FixedPointNumber n1, long n2)
		{
			return !(n2 >= MinValueToLong && n2 <= MaxValueToLong && n1.m_rawValue == (n2 << FractionalBits));
		}
		[DebuggerStepThrough]
		public static bool operator !=(long n1, FixedPointNumber n2)
		{
			return  !(n1 >= MinValueToLong && n1 <= MaxValueToLong && (n1 << FractionalBits) == n2.m_rawValue);
		}

		[DebuggerStepThrough]
		public static bool operator >(FixedPointNumber n1, FixedPointNumber n2)
		{
			return n1.m_rawValue > n2.m_rawValue;
		}
		/// <summary>
		/// Each mixed ordering operator first settles longs outside MinValueToLong..MaxValueToLong
		/// by range alone, and only shifts in-range longs to compare raws.
		/// </summary>
		[DebuggerStepThrough]
		public static bool operator >(FixedPointNumber n1, long n2)
		{
			return n2 < MinValueToLong || (n2 < MaxValueToLong && n1.m_rawValue > (n2 << FractionalBits));
		}
		[DebuggerStepThrough]
		public static bool operator >(long n1, FixedPointNumber n2)
		{
			return n1 > MaxValueToLong || (n1 > MinValueToLong && (n1 << FractionalBits) > n2.m_rawValue);
		}

		[DebuggerStepThrough]
		public static bool operator >=(FixedPointNumber n1, FixedPointNumber n2)
		{
			return n1.m_rawValue >= n2.m_rawValue;
		}
		[DebuggerStepThrough]
		public static bool operator >=(FixedPointNumber n1, long n2)
		{
			return !(n2 > MinValueToLong && (n2 > MaxValueToLong || (n1.m_rawValue < (n2 << FractionalBits))));
		}
		[DebuggerStepThrough]
		public static bool operator >=(long n1, FixedPointNumber n2)
		{
			return n1 >= MaxValueToLong || (n1 >= MinValueToLong && !((n1 << FractionalBits) < n2.m_rawValue));
		}

		[DebuggerStepThrough]
		public static bool operator <(FixedPointNumber n1, FixedPointNumber n2)
		{
			return n1.m_rawValue < n2.m_rawValue;
		}
		[DebuggerStepThrough]
		public static bool operator <(FixedPointNumber n1, long n2)
		{
			return n2 > MaxValueToLong || (n2 > MinValueToLong && n1.m_rawValue < (n2 << FractionalBits));
		}
		[DebuggerStepThrough]
		public static bool operator <(long n1, FixedPointNumber n2)
		{
			return  n1 < MinValueToLong || (n1 < MaxValueToLong && (n1 << FractionalBits) < n2.m_rawValue);
		}

		[DebuggerStepThrough]
		public static bool operator <=(FixedPointNumber n1, FixedPointNumber n2)
		{
			return n1.m_rawValue <= n2.m_rawValue;
		}
		[DebuggerStepThrough]
		public static bool operator <=(FixedPointNumber n1, long n2)
		{
			return n2 >= MaxValueToLong || (n2 >= MinValueToLong && !(n1.m_rawValue > (n2 << FractionalBits)));
		}
		[DebuggerStepThrough]
		public static bool operator <=(long n1, FixedPointNumber n2)
		{
			return n1 <= MinValueToLong || (n1 <= MaxValueToLong && !((n1 << FractionalBits) > n2.m_rawValue));
		}

		/// <summary>
		/// Boxed values of other numeric types are not equal here, unlike CompareTo(object), which
		/// converts them.
		/// </summary>
		public override bool Equals(object obj)
		{
			return obj is FixedPointNumber && Equals((FixedPointNumber) obj);
		}

		public bool Equals(FixedPointNumber other)
		{
			return other.m_rawValue == m_rawValue;
		}

		/// <summary>
		/// Hashes the raw long, consistent with Equals.
		/// </summary>
		public override int GetHashCode()
		{
			return m_rawValue.GetHashCode();
		}
		#endregion

		#region Bit shifting operators
		/// <summary>
		/// Shifts the raw, so n &lt;&lt; 1 doubles and n &gt;&gt; 1 halves with flooring; Sqrt uses
		/// the right shift to average.
		/// </summary>
		public static FixedPointNumber operator <<(FixedPointNumber n, int amount)
		{
			return CreateRaw(n.m_rawValue << amount);
		}
		public static FixedPointNumber operator >>(FixedPointNumber n, int amount)
		{
			return CreateRaw(n.m_rawValue >> amount);
		}
		#endregion

		#region Arithmetic operators
		public static FixedPointNumber operator -(FixedPointNumber n)
		{
			return n.Negate();
		}

		public static FixedPointNumber operator +(FixedPointNumber n1, FixedPointNumber n2)
		{
			return CreateRaw(n1.m_rawValue + n2.m_rawValue);
		}
		public static FixedPointNumber operator +(FixedPointNumber n1, long n2)
		{
			return CreateRaw(n1.m_rawValue + (n2 << FractionalBits));
		}
		public static FixedPointNumber operator +(long n1, FixedPointNumber n2)
		{
			return CreateRaw((n1 << FractionalBits) + n2.m_rawValue);
		}

		public static FixedPointNumber operator -(FixedPointNumber n1, FixedPointNumber n2)
		{
			return CreateRaw(n1.m_rawValue - n2.m_rawValue);
		}
		public static FixedPointNumber operator -(FixedPointNumber n1, long n2)
		{
			return CreateRaw(n1.m_rawValue - (n2 << FractionalBits));
		}
		public static FixedPointNumber operator -(long n1, FixedPointNumber n2)
		{
			return CreateRaw((n1 << FractionalBits) - n2.m_rawValue);
		}

		/// <summary>
		/// The raw product carries 24 fractional bits and is shifted back to 12: 1.5 * 2 is 6144 *
		/// 8192 = 50331648, and &gt;&gt; 12 gives 12288, i.e. 3.0. The product is formed in 64 bits
		/// before the shift.
		/// </summary>
		public static FixedPointNumber operator *(FixedPointNumber n1, FixedPointNumber n2)
		{
			return CreateRaw((n1.m_rawValue * n2.m_rawValue) >> FractionalBits);
		}
		/// <summary>
		/// The long is first scaled to raw, so the same shift-back applies.
		/// </summary>
		public static FixedPointNumber operator *(FixedPointNumber n1, long n2)
		{
			return CreateRaw((n1.m_rawValue * (n2 << FractionalBits)) >> FractionalBits);
		}
		public static FixedPointNumber operator *(long n1, FixedPointNumber n2)
		{
			return CreateRaw(((n1 << FractionalBits) * n2.m_rawValue) >> FractionalBits);
		}
		/// <summary>
		/// Pre-shifting the dividend keeps 12 fractional bits in the quotient: 1 / 4 is (4096
		/// &lt;&lt; 12) / 16384 = 1024, i.e. 0.25. Long division truncates toward zero.
		/// </summary>
		public static FixedPointNumber operator /(FixedPointNumber n1, FixedPointNumber n2)
		{
			if (n2.m_rawValue == 0)
				throw new DivideByZeroException("Trying to divide number by zero: " + n1);
			return CreateRaw((n1.m_rawValue << FractionalBits) / n2.m_rawValue);
		}
		public static FixedPointNumber operator /(FixedPointNumber n1, long n2)
		{
			// Checked after shifting, so the throw is reached only when the shifted raw is zero.
			long n2rawValue = n2 << FractionalBits;
			if (n2rawValue == 0)
				throw new DivideByZeroException("Trying to divide number by zero: " + n1);
			return CreateRaw((n1.m_rawValue << FractionalBits) / n2rawValue);
		}
		public static FixedPointNumber operator /(long n1, FixedPointNumber n2)
		{
			if (n2.m_rawValue == 0)
				throw new DivideByZeroException("Trying to divide number by zero: " + n1);
			// Shifted twice: once into raw form, and once more to keep 12 fractional bits in the
			// quotient.
			return CreateRaw(((n1 << FractionalBits) << FractionalBits) / n2.m_rawValue);
		}
		/// <summary>
		/// The remainder of raws keeps the sign of n1, as C# % does; a zero divisor throws
		/// DivideByZeroException from the long operation.
		/// </summary>
		public static FixedPointNumber operator %(FixedPointNumber n1, FixedPointNumber n2)
		{
			return CreateRaw(n1.m_rawValue % n2.m_rawValue);
		}
		public static FixedPointNumber operator %(FixedPointNumber n1, long n2)
		{
			return CreateRaw(n1.m_rawValue % (n2 << FractionalBits));
		}
		public static FixedPointNumber operator %(long n1, FixedPointNumber n2)
		{
			return CreateRaw((n1 << FractionalBits) % n2.m_rawValue);
		}

		/// <summary>
		/// One raw unit; Sqrt stops iterating when a step changes the estimate by less than this.
		/// </summary>
		private static FixedPointNumber SqrtBreakThreshold { get { return CreateRaw(1); } }

		/// <summary>
		/// Ceiling division on raws for positive operands, done by adding the divisor minus one
		/// before dividing. One by three gives (4096*4096 + 12287) / 12288 = 1366, where plain
		/// division gives 1365. With no zero check, a zero divisor throws from the long division.
		/// </summary>
		public FixedPointNumber DivideCeil(FixedPointNumber number)
		{
			return CreateRaw((this.m_rawValue * OneRawValue + number.m_rawValue - 1) / number.m_rawValue);
		}

		public FixedPointNumber Negate()
		{
			return CreateRaw(-m_rawValue);
		}
		public static FixedPointNumber Abs(FixedPointNumber number)
		{
			return number.m_rawValue < 0 ? number.Negate() : number;
		}
		/// <summary>
		/// Linear blend in which t is not clamped, so values outside 0..1 extrapolate: Lerp(2, 4,
		/// 0.5) = 1 + 2 = 3.
		/// </summary>
		public static FixedPointNumber Lerp(FixedPointNumber n1, FixedPointNumber n2, FixedPointNumber t)
		{
			return (n1 * (One - t)) + (n2 * t);
		}
		public static FixedPointNumber Clamp(FixedPointNumber val, FixedPointNumber min, FixedPointNumber max)
		{
			return val < min ? min : val > max ? max : val;
		}
		/// <summary>
		/// On a tie, both Min and Max return a.
		/// </summary>
		public static FixedPointNumber Min(FixedPointNumber a, FixedPointNumber b)
		{
			return a > b ? b : a;
		}
		public static FixedPointNumber Max(FixedPointNumber a, FixedPointNumber b)
		{
			return a < b ? b : a;
		}
		public static FixedPointNumber NonNegativeClamp(FixedPointNumber val)
		{
			return FixedPointNumber.Max(FixedPointNumber.Zero, val);
		}
		/// <summary>
		/// Floor(-1.5): AsWholeValue is -2 and fraction is 0.5, so -2 is returned.
		/// </summary>
		public static FixedPointNumber Floor(FixedPointNumber val)
		{
			FixedPointNumber wholeVal = val.AsWholeValue;

			FixedPointNumber fraction = val - wholeVal;
			return fraction < FixedPointNumber.Zero ? wholeVal - FixedPointNumber.One : wholeVal;
		}
		/// <summary>
		/// Ceil(1.5): whole 1 and fraction 0.5 &gt; 0, so 2; Ceil(-1.5): whole -2 and fraction 0.5,
		/// so -1.
		/// </summary>
		public static FixedPointNumber Ceil(FixedPointNumber val)
		{
			FixedPointNumber wholeVal = val.AsWholeValue;

			FixedPointNumber fraction = val - wholeVal;
			return fraction > FixedPointNumber.Zero ? wholeVal + FixedPointNumber.One : wholeVal;
		}
		[DebuggerStepThrough]
		public static int CeilToInt(FixedPointNumber val)
		{
			return FixedPointNumber.Ceil(val).ToInt();
		}
		[DebuggerStepThrough]
		public static int FloorToInt(FixedPointNumber val)
		{
			return FixedPointNumber.Floor(val).ToInt();
		}

		[DebuggerStepThrough]
		public FixedPointNumber Sqrt()
		{
			return FixedPointNumber.Sqrt(this);
		}

		/// <summary>
		/// Uses Newton's method starting from (number + 1) / 2, for at most 30 iterations, where
		/// each step averages the estimate with number divided by it. Zero returns early so the
		/// loop never divides by a zero estimate.
		/// </summary>
		[DebuggerStepThrough]
		public static FixedPointNumber Sqrt(FixedPointNumber number)
		{
			if (number.m_rawValue < 0)
				throw new ArithmeticException("Sqrt called on negative number");
			if (number.m_rawValue == 0)
				return (FixedPointNumber)0;
			FixedPointNumber nNext = (number + FixedPointNumber.One) >> 1;
			FixedPointNumber nPrev = nNext;
			FixedPointNumber sqrtBreakThreshold = SqrtBreakThreshold;

			const int iterations = 30;
			for (int loop = 0; loop < iterations; ++loop)
			{
				nNext = (nNext + number / nNext) >> 1;
				// Stops once an iteration lowers the estimate by less than one raw unit.
				if ((nPrev - nNext) < sqrtBreakThreshold)
					break;
				nPrev = nNext;
			}

			// Checked after the loop, so an estimate that wrapped negative throws instead of being
			// returned as a root.
			if (nNext.m_rawValue < 0)
				throw new ArithmeticException("Overflow");
			return nNext;
		}
		/// <summary>
		/// C# % keeps the dividend's sign, so negative angles are shifted up by TwoPi into
		/// 0..TwoPi: raw -4096 becomes TwoPi.Raw - 4096.
		/// </summary>
		public static FixedPointNumber WrapToTwoPi(FixedPointNumber radians)
		{
			radians.m_rawValue = radians.m_rawValue % TwoPi.Raw;
			return radians.m_rawValue < 0 ? FixedPointNumber.CreateRaw(TwoPi.Raw + radians.m_rawValue) : radians;
		}
		/// <summary>
		/// Uses repeated multiplication, exp - 1 products each truncated to 12 fractional bits. A
		/// negative exponent inverts the result, so PowInt(2, -2) is 1 / 4 = 0.25, and exp 0
		/// returns One for any v.
		/// </summary>
		public static FixedPointNumber PowInt(FixedPointNumber v, int exp)
		{
			if (exp == 0)
				return FixedPointNumber.One;

			// exp converts implicitly to FixedPointNumber for this comparison.
			bool reverse = exp < FixedPointNumber.Zero;

			if (reverse)
				exp = System.Math.Abs(exp);

			FixedPointNumber total = v;

			for (long i = 1; i < exp; ++i)
				total *= v;

			if (reverse)
				total = FixedPointNumber.One / total;

			return total;
		}
		#endregion

		#region Explicit cast operators
		/// <summary>
		/// The narrowing casts to int and long floor like ToInt.
		/// </summary>
		[DebuggerStepThrough] public static explicit operator int(FixedPointNumber n) { return n.ToInt(); }
		[DebuggerStepThrough] public static explicit operator long(FixedPointNumber n) { return n.ToLong(); }
		[DebuggerStepThrough] public static explicit operator float(FixedPointNumber n) { return n.ToFloat(); }
		[DebuggerStepThrough] public static explicit operator double(FixedPointNumber n) { return n.ToDouble(); }

		/// <summary>
		/// Implicit from int and long, scaling by 4096; a ulong above long.MaxValue turns negative
		/// in the long cast before scaling.
		/// </summary>
		[DebuggerStepThrough] public static implicit operator FixedPointNumber(int n) { return Create(n); }
		[DebuggerStepThrough] public static implicit operator FixedPointNumber(long n) { return Create(n); }
		[DebuggerStepThrough] public static explicit operator FixedPointNumber(ulong n) { return Create((long)n); }
		[DebuggerStepThrough] public static explicit operator FixedPointNumber(float n) { return Create(n); }
		[DebuggerStepThrough] public static explicit operator FixedPointNumber(double n) { return Create(n); }
		#endregion

		#region IComparable<FixedPointNumber> members
		/// <summary>
		/// A null object compares as Zero, and other numeric types are converted by an extension
		/// method before the raws are compared. Anything else throws ArgumentException.
		/// </summary>
		public int CompareTo(object obj)
		{
			FixedPointNumber other;
			if (obj is FixedPointNumber)
				other = (FixedPointNumber)obj;
			else if (obj == null)
				other = Zero;
			else if (obj.IsNumericValue())
				other = obj.ToFixedPointNumberStopUsingThisShit();
			else
				throw new ArgumentException(string.Format("{0} is not a FixedPointNumber or convertable", obj));

			return m_rawValue.CompareTo(other.m_rawValue);
		}
		public int CompareTo(FixedPointNumber number)
		{
			return m_rawValue.CompareTo(number.m_rawValue);
		}
		#endregion

		#region Static math functions

		////////////////////////////////////////////////////////////
		//SINE FUNCTION and anything that uses it
		public static FixedPointNumber Sin(FixedPointNumber radians)
		{
			//Optimized method (utilizes quarter wave symmetry)
			radians = WrapToTwoPi(radians);
			// n is the position within the current quarter wave, and index scales it to the table
			// as n / HalfPi * Sine.Length, floored.
			FixedPointNumber n = radians % FixedPointNumber.HalfPi;
			int index = ((n / FixedPointNumber.HalfPi) * LookupTable.Sine.Length).ToInt();

			// The four branches mirror the index in the second and fourth quarters and negate the
			// value in the third and fourth, so the table holds only one quarter wave.
			if (radians < HalfPi)
				return CreateRaw(LookupTable.Sine[index]); //0 - pi/2
			else if (radians < Pi)
				return CreateRaw(LookupTable.Sine[(LookupTable.Sine.Length - 1) - index]); //pi/2 - pi
			else if (radians < ThreeHalvesPi)
				return CreateRaw(-LookupTable.Sine[index]); //pi - 3pi/2
			else
				return CreateRaw(-LookupTable.Sine[(LookupTable.Sine.Length - 1) - index]); //3pi/2 - 2pi
		}
		/// <summary>
		/// Cos shifts the angle by a quarter turn; Tan divides by that same sine, so it throws
		/// DivideByZeroException where that value is zero.
		/// </summary>
		public static FixedPointNumber Cos(FixedPointNumber radians)
		{
			return Sin(radians + FixedPointNumber.HalfPi);
		}
		public static FixedPointNumber Tan(FixedPointNumber radians)
		{
			return Sin(radians) / Sin(radians + FixedPointNumber.HalfPi);
		}

		////////////////////////////////////////////////////////////
		//ARCSINE FUNCTION and anything that uses it (radians returned)
		public static FixedPointNumber Asin(FixedPointNumber x)
		{
			// Only inputs from -1 to 1 are accepted.
			if (x < NegativeOne || x > One)
				throw new ArgumentOutOfRangeException("x");

			// Takes the floor of x times the last table index; negative x uses odd symmetry,
			// reading the table at -index and negating the result.
			int index = ((x * (LookupTable.ArcSine.Length - 1)).ToInt());
			return index < 0 ? CreateRaw(-LookupTable.ArcSine[-index]) : CreateRaw(LookupTable.ArcSine[index]);
		}
		/// <summary>
		/// Acos is HalfPi minus Asin.
		/// </summary>
		public static FixedPointNumber Acos(FixedPointNumber x)
		{
			return -Asin(x) + FixedPointNumber.HalfPi;
		}
		#endregion

		#region Serialization
		/// <summary>
		/// Reads the layout written by Save: one 7-bit encoded int, plus a uint when bit 30 of that
		/// int is set.
		/// </summary>
		public void Load(BinaryReader stream)
		{
			int inVal = stream.Read7BitEncodedInt32();
			// Since running care of negative in compression making it greater than bit32 version we check if it has the flag.
			if ((inVal & Serialize64BitFlagInt32) > 0)
			{
				uint fractionValue = stream.Read7BitEncodedUInt32();
				// A negative upper part already has bit 30 set by sign extension, so it is used as
				// is: upper -1 and lower 2^31 rebuild raw -2^31.
				if (inVal < 0)
					m_rawValue = ((long)inVal << (sizeof(int) * 8)) + fractionValue;
				else
				{
					// A positive upper part has the flag removed before being combined with the
					// lower 32 bits: upper 2^30 and lower 2^31 rebuild raw 2^31.
					m_rawValue = inVal ^ Serialize64BitFlagInt32;
					m_rawValue = (m_rawValue << (sizeof(int) * 8)) + fractionValue;
				}
					
			}
			else
			{
				// Small negatives were written with bit 30 toggled, and setting it again restores
				// them: raw -1 is written as an int with bit 30 clear and comes back as -1 here.
				m_rawValue = inVal;
				if (m_rawValue < 0)
					m_rawValue = m_rawValue | Serialize64BitFlagInt32; ;
			}
		}
		/// <summary>
		/// Raws with magnitude below 2^30 take one 7-bit encoded int, and larger ones below 2^62
		/// are written as an upper int followed by a lower uint. Anything larger throws.
		/// </summary>
		public void Save(BinaryWriter stream)
		{
			if (m_rawValue >= Serialize64BitFlagInt32 || -m_rawValue >= Serialize64BitFlagInt32)
			{
				if (m_rawValue >= Serialize64BitFlagLong || -m_rawValue >= Serialize64BitFlagLong)
				{
					// If you are reading this you are trying to write really large numbers for some reason we don't serialize.
					throw new System.Exception(ExSerializeRangeError);
				}
				// Setting bit 62 sets bit 30 of the upper int, which Load uses to detect the
				// two-part form; for negative raws that bit is already set.
				long bigSave = m_rawValue | Serialize64BitFlagLong;
				var upperVal = (int)(bigSave >> (sizeof(int) * 8));
				var lowerVal = (uint)bigSave;

				stream.Write7BitEncodedInt32(upperVal);
				stream.Write7BitEncodedUInt32(lowerVal);
			}
			else
			{
				// Negatives toggle bit 30 so the single int has bit 30 clear, which tells Load
				// that no second part follows.
				if (m_rawValue >= 0)
					stream.Write7BitEncodedInt32((int)m_rawValue);
				else
					stream.Write7BitEncodedInt32((int)(m_rawValue ^ Serialize64BitFlagInt32));
			}
		}
		#endregion
	}
}
