/*
 * Prototype data for the distract-unit effect. It adds one flag to the base effect's serialized
 * fields and builds a DistractUnitEffect runtime object from itself.
 */
using System.IO;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    public sealed class ProtoAbilityDistractUnitEffect : ProtoAbilityEffect
    {
        public bool InhibitsDistractorWhileActive;
        public ProtoAbilityDistractUnitEffect() { }

        public override void Save(System.IO.BinaryWriter writer)
        {
            base.Save(writer);
            // Written after base.Save because Load calls base.Load first. The flag must sit at the
            // same stream position in both methods.
            writer.Write(InhibitsDistractorWhileActive);
        }

        public override void Load(System.IO.BinaryReader reader)
        {
            base.Load(reader);
            InhibitsDistractorWhileActive = reader.ReadBoolean();
        }

        public override RTSBaseEffect CreateRuntimeEffect(RTSAbility owner) { return new DistractUnitEffect(owner, this); }
    }
}
