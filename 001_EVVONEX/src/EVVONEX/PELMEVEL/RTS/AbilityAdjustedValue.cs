using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// An ability's amount after the card's adjustments: BaseValue is what the effects use,
    /// Multiplier a factor still to apply (zero when none is).
    /// </summary>
    public struct AbilityAdjustedValue
    {
        public FixedPointNumber BaseValue;
        public FixedPointNumber Multiplier;
    }
}
