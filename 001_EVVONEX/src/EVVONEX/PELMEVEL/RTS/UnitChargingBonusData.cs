using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// A bonus for charging at a target from at least ActivationDistance away: the unit's speed
    /// and work output are changed by the two modifiers while it charges. An ActivationDistance
    /// of zero means no bonus.
    /// </summary>
    public struct UnitChargingBonusData
    {
        public FixedPointNumber ActivationDistance;
        public FixedPointNumber SpeedModifier;
        public FixedPointNumber WorkOutputModifier;
    }
}
