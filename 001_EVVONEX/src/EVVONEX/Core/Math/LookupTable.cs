namespace EVVONEX.Core.Math
{
	/// <summary>
	/// Tables read by FixedPointNumber.Sin/Cos/Tan and Asin/Acos. Entries are raw FixedPointNumber
	/// values (the real value times 4096, FixedPointNumber.OneRawValue), rounded to the nearest
	/// raw unit.
	///
	/// Sine covers one quarter turn: Sine[i] = sin(i / Length * pi/2). Sin turns the angle within
	/// its quadrant into the fraction of a quarter turn, a FixedPointNumber with 12 fractional bits,
	/// and multiplies it by Length; with 4096 entries that index is exactly the fraction's raw value,
	/// so every representable fraction has its own entry. Sine[0] is 0 and Sine[4095] rounds to 4096,
	/// so sin(0), sin(pi/2), sin(pi) and sin(3pi/2) come out as 0, 1, 0 and -1 exactly.
	///
	/// ArcSine covers [0, 1]: ArcSine[j] = asin(j / (Length - 1)) in radians. Asin multiplies x by
	/// Length - 1 = 4096, which turns x into its raw value, so ArcSine[4096] is asin(1) = pi/2
	/// (6434, the raw HalfPi) and negative x reads the mirrored entry.
	///
	/// The tables are computed once, when the class is first used, with System.Math in double
	/// precision and rounded away from zero at halves, so every platform gets the same integers.
	/// </summary>
	public static class LookupTable
	{
		public const int cSineLength = 4096;
		public const int cArcSineLength = 4097;

		public static readonly long[] Sine = BuildSine();
		public static readonly long[] ArcSine = BuildArcSine();

		private static long[] BuildSine()
		{
			var table = new long[cSineLength];
			for (int i = 0; i < cSineLength; ++i)
			{
				double angle = (System.Math.PI / 2.0) * i / cSineLength;
				table[i] = ToRaw(System.Math.Sin(angle));
			}
			return table;
		}

		private static long[] BuildArcSine()
		{
			var table = new long[cArcSineLength];
			for (int j = 0; j < cArcSineLength; ++j)
			{
				double x = (double)j / (cArcSineLength - 1);
				table[j] = ToRaw(System.Math.Asin(x));
			}
			return table;
		}

		private static long ToRaw(double value)
		{
			return (long)System.Math.Round(value * FixedPointNumber.OneRawValue, System.MidpointRounding.AwayFromZero);
		}
	}
}
