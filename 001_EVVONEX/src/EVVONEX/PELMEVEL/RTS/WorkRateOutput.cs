/*
 * Holds a unit's work speed and output after a rate modifier. The constructor multiplies output
 * per second by its modifier, scales the rate by RateMod unless it is one, then multiplies output
 * by that rate.
 */
namespace EVVONEX.PELMEVEL.RTS
{
	using EVVONEX;
	using Core.Math;
	using Core.Time;
	
	using System;
	
	/// <summary>
	/// An actual instance of a unit's work rate data.
	/// </summary>
	public struct WorkRateOutput
	{
		public FixedPointNumber Rate;
		public FixedPointNumber RateMod;
		public FixedPointNumber Output;
		
		public WorkRateOutput(WorkRateValues input, FixedPointNumber rateMod)
		{
			Rate = input.WorkSpeed;
			RateMod = rateMod;
			Output = input.WorkOutputPerSec * input.WorkOutputModifier;
			
			ComputeFinalRateAndOutput();
		}
		
		/// <summary>
		/// Empty keeps RateMod at one, so IsRateModified is false.
		/// </summary>
		public static WorkRateOutput Empty { get { return new WorkRateOutput() { RateMod = FixedPointNumber.One }; } }
		
		public TimeSpan RateTimeSpan { get { return Rate.ToTimeSpan(); } }
		public bool IsRateModified { get { return RateMod != FixedPointNumber.One; } }
		
		void ComputeFinalRateAndOutput()
		{
			if (IsRateModified)
			{
				Rate *= RateMod;
			}
			Output *= Rate;
		}
	}
}
