using System.IO;

using EVVONEX.Core.Math;
using EVVONEX.Core;

namespace EVVONEX.PELMEVEL.RTS
{
    public struct RandomChanceRollData
    {
        public RandomChanceRollResult Result;
        public FixedPointNumber Value;

        public RandomChanceRollData(RandomChanceData chance, RandomChanceRollResult result)
        {
            this.Result = result;
            this.Value = chance.Value;
        }

        public RandomChanceRollData(FixedPointNumber roll, RandomChanceRollResult result)
        {
            this.Result = result;
            this.Value = roll;
        }
    }

    /// <summary>
    /// Value is a fraction where 1 is certain; raw data in percent, 0 to 100, is turned into a
    /// fraction with ConvertToFraction.
    /// </summary>
    public struct RandomChanceData : IStreamSerializable
    {
        public FixedPointNumber Value;

        public static RandomChanceData One { get { return new RandomChanceData() { Value = FixedPointNumber.One }; } }

        /// <value>True if this chance will always happen, false otherwise.</value>
        public bool IsCertain { get { return Value == FixedPointNumber.One; } }

        /// <value>True if this chance will never happen, false otherwise.</value>
        public bool IsZero { get { return Value.IsZero; } }

        /// <summary>
        /// Checks raw percent data, so 100 is valid here but would mean 100 times certain after
        /// conversion.
        /// </summary>
        public bool IsInvalidRawData { get { return Value.IsNegative || Value > FixedPointNumber.OneHundred; } }

        /// <summary>
        /// For example, 25 becomes 0.25.
        /// </summary>
        public void ConvertToFraction() { this.Value = this.Value / FixedPointNumber.OneHundred; }

        /// <summary>
        /// Roll the chance against a random number generator.
        /// </summary>
        /// <param name="rand">the random number generator to use</param>
        /// <returns>whether the roll passed or failed</returns>
        public RandomChanceRollData Roll(Random rand)
        {
            // Zero and certain chances do not draw from rand, so they never advance the shared
            // random sequence.
            if (IsZero)
            {
                return new RandomChanceRollData(this, RandomChanceRollResult.Zero);
            }
            else if (IsCertain)
            {
                return new RandomChanceRollData(this, RandomChanceRollResult.Certain);
            }

            FixedPointNumber roll = rand.NextFPN;
            // A roll equal to Value counts as a hit.
            if (roll > this.Value)
            {
                return new RandomChanceRollData(roll, RandomChanceRollResult.RollMiss);
            }

            return new RandomChanceRollData(roll, RandomChanceRollResult.RollHit);
        }

        public override string ToString()
        {
            return string.Format("%{0}", Value * FixedPointNumber.OneHundred);
        }

        public void Save(BinaryWriter writer)
        {
            // The leading flag is false for a certain chance and then no value follows; Load turns
            // a missing value back into One.
            writer.Write(IsCertain == false); // so I can just check if it's false and then don't bother writing anything
            if (IsCertain == false)
            {
                writer.Write<FixedPointNumber>(Value);
            }
        }

        public void Load(BinaryReader reader)
        {
            if (reader.ReadBoolean())
            {
                this.Value = reader.Read(this.Value);
            }
            else
            {
                Value = FixedPointNumber.One;
            }
        }
    }
}
