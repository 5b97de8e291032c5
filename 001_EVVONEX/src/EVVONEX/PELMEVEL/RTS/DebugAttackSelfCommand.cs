/*
 * Debug command that starts a battle against the player's own base in the builder simulation.
 * Execute refreshes the god powers from the building whose ID is stored in AssociatedTemple. It
 * then logs the cheat with that building's name and generates the self battle, passing
 * SandboxMode. Save and Load handle only the version after the base data.
 */
using EVVONEX.Core;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class DebugAttackSelfCommand : UserCommand
    {
        const ushort cVersion = 3;
        public bool SandboxMode;

        public DebugAttackSelfCommand() : base() { }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            bool retval = true;

            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");
                retval = false;
            }

            return retval;
        }

        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("sim == null");
                return;
            }

            //get the building from our UI "God Power"
            //this should have already been set by the UI, however this could be a spoofed command
            RTSBuilderObject templeInstance = builderSim.InstanceTable.GetBuildingByInstanceID(builderSim.AssociatedTemple);
            ProtoData.ProtoBuilding templeBuilding = null;
            // If AssociatedTemple names no building in the instance table, templeBuilding stays
            // null, and null is what UpdateGodPowersFromTemple receives.
            if (templeInstance != null)
            {
                templeBuilding = templeInstance.ProtoBuilding;
            }

            // This call comes before GenerateSelfBattle, so the battle is generated after the
            // temple's god powers have been applied.
            builderSim.UpdateGodPowersFromTemple(templeBuilding);

            // An empty string is logged as the name when no temple building was found.
            CheatStat.ForBuilder("AttackSelf", templeBuilding != null ? templeBuilding.Name : string.Empty, 0).Log(builderSim);
            //actually generate the battle data
            builderSim.GenerateSelfBattle(SandboxMode);
        }

        public override void Save(Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);
        }

        public override void Load(Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);

            ushort version = reader.ReadVersion(cVersion);

            if (version >= 1)
            {

            }
        }
    }
}
