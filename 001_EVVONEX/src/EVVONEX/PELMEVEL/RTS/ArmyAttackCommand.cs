using System.IO;

using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// An order to the attacking army (Type eMove or eAttack): move to Location, or attack
    /// TargetId (or Location) for Duration. It goes to one unit when UnitId is set, else to one
    /// squad when SquadIndex is set, else to the whole army.
    /// </summary>
    public sealed class ArmyAttackCommand : BattleUserCommand
    {
        const ushort cVersion = 1;

        public int UnitId = -1;
        public int SquadIndex = -1;
        public int TargetId = -1;
        public Vec2i16 Location = Vec2i16.NegativeOne;
        public FixedPointNumber Duration = FixedPointNumber.Zero;

        public ArmyAttackCommand()
        {
        }

        public bool AppliesToIndividualUnit { get { return UnitId >= 0; } }
        public bool AppliesToIndividualSquad { get { return !AppliesToIndividualUnit && SquadIndex >= 0; } }
        public bool AppliesToEntireArmy { get { return !AppliesToIndividualUnit && !AppliesToIndividualSquad; } }

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write7BitEncodedInt32(UnitId);
            writer.Write7BitEncodedInt32(SquadIndex);
            writer.Write7BitEncodedInt32(TargetId);
            writer.Write(Location);
            writer.Write(Duration);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                UnitId = reader.Read7BitEncodedInt32();
                SquadIndex = reader.Read7BitEncodedInt32();
                TargetId = reader.Read7BitEncodedInt32();
                Location = reader.Read<Vec2i16>();
                Duration = reader.Read<FixedPointNumber>();
            }
        }
    }
}
