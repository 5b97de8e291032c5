namespace EVVONEX.Core.Math
{
	/// <summary>
	/// Extension forms on FixedPointNumber values, as the dialogs and costs call them
	/// (cost.ToInt() on a FixedPointNumber?). The loose object conversions (IsNumericValue,
	/// ToFixedPointNumberStopUsingThisShit) are extensions in EVVONEX.Core.HelperExtensions.
	/// </summary>
	public static class FixedPointNumberExtensions
	{
		/// <summary>
		/// The whole part (floored, as FixedPointNumber.ToInt); no value counts as zero.
		/// </summary>
		public static int ToInt(this FixedPointNumber? value)
		{
			return value.GetValueOrDefault().ToInt();
		}
	}
}
