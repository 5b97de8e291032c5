using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// A bonus for staying on one target: once the unit has hit the same target
    /// ActivationHitCount times, its speed is changed by WorkSpeedModifier until it switches
    /// target. An ActivationHitCount of zero means no bonus.
    /// </summary>
    public struct UnitTargetRetentionBonusData
    {
        public int ActivationHitCount;
        public FixedPointNumber WorkSpeedModifier;
    }
}
