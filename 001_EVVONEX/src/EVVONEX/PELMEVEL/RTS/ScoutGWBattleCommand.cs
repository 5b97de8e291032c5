/*
 * Scouts a guild-war node by generating a battle for it. RequirementsMet checks only for a builder
 * simulation, a guild war object, and that the node ID resolves to a node. Execute refreshes the
 * simulation's god powers from its associated temple building, then calls GenerateGWBattle for the
 * node. The generated battle is what StartScoutedGWBattleCommand later requires. Only the node ID
 * is serialized.
 */
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class ScoutGWBattleCommand : UserCommand
    {
        private const ushort cVersion = 1;
        private ProtoId mNodeID;

        public ScoutGWBattleCommand()
        {
        }

        public ScoutGWBattleCommand(ProtoId nodeID)
        {
            mNodeID = nodeID;
        }

        public override bool RequiresGuildWar
        {
            get { return true; }
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            bool ret = true;

            var builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");
                ret = false;
            }
            else if (builderSim.TransientGuildWarObject == null)
            {
                errors.ConditionallyAdd("No GuildWarObject.");
                ret = false;
            }
            else
            {
                if (builderSim.TransientGuildWarObject.GetGuildWarNode(mNodeID) == null)
                {
                    errors.ConditionallyAdd("Guild War Node Not found.");
                    ret = false;
                }
            }

            return ret;
        }

        protected override void Execute(RTSSimulation sim)
        {
            var builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("sim == null");
                return;
            }

            if (builderSim.TransientGuildWarObject == null)
            {
                BFDebug.Assert("No GuildWarObject");
                return;
            }

            // If no building matches the associated temple instance ID, templeProto stays null and
            // null is passed on.
            RTSBuilderObject temple = builderSim.InstanceTable.GetBuildingByInstanceID(builderSim.AssociatedTemple);
            ProtoBuilding templeProto = null;
            if (temple != null)
            {
                templeProto = temple.ProtoBuilding;
            }
            builderSim.UpdateGodPowersFromTemple(templeProto);
            // The god power update above runs first. Swapping the two calls changes the simulation
            // state GenerateGWBattle starts from.
            builderSim.GenerateGWBattle(mNodeID, true);
        }

        public override void Save(Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write(mNodeID);
        }

        public override void Load(Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                // The node ID is read only for version 1 or later, mirroring Save.
                mNodeID = reader.Read(new ProtoId());
            }
        }

    }
}
