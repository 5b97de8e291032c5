using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// A bonus a unit gives every unit of its team with the target tags, read from a skill
    /// effect: Value is added to the modifier of the given Type (BattleSimTeamGlobals).
    /// </summary>
    public struct UnitTeamGlobalBonusData
    {
        public UnitTeamGlobalBonusType Type;
        public UnitTagsData TargetUnitTags;
        public FixedPointNumber Value;
    }
}
