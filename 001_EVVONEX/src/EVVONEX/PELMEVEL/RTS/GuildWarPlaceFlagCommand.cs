/*
 * Lets the leader of a guild-war team spend team gold to place that team's rally flag on a node.
 * RequirementsMet resolves the player's team from the transient guild war object and rejects
 * anyone who is not the leader. It then checks the gold chest against the war proto's
 * RallyFlagCost and checks whether the node already carries this team's flag. Execute repeats the
 * gold check, sets the flag at the team's index on the node, takes the cost from the chest and
 * raises the flag-purchased event. NodeId is the only field serialized after the version.
 */
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class GuildWarPlaceFlagCommand : UserCommand
    {
        private const ushort cVersion = 1;
        public ProtoId NodeId;

        public GuildWarPlaceFlagCommand()
        {
        }

        public GuildWarPlaceFlagCommand(ProtoId nodeId)
        {
            NodeId = nodeId;
        }


        public override bool RequiresGuildWar
        {
            get { return true; }
        }

        /// <summary>
        /// The gold and existing-flag checks report through BFDebug.Assert, not the errors list.
        /// Only the simulation type, guild war object and leader failures put text into errors.
        /// </summary>
        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            bool ret = true;

            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("GuildWarPlaceFlagCommand. Incorrect simulation type.");
                ret = false;
            }
            else if (builderSim.TransientGuildWarObject == null)
            {
                errors.ConditionallyAdd("GuildWarPlaceFlagCommand.  No GuildWar Object.");
                ret = false;
            }
            else
            {
                GuildWarTeam team = builderSim.TransientGuildWarObject.GetTeam(builderSim.Player.GuildID);
                if (team.LeaderBFID != builderSim.Player.BFID)
                {
                    errors.ConditionallyAdd("GuildWarPlaceFlagCommand.  Only the leader can place flags.");
                    ret = false;
                }
                else
                {
                    // FlagPlaced holds one entry per team, addressed by this index, so each team's
                    // flag on a node is tracked on its own.
                    int teamIndex = builderSim.TransientGuildWarObject.GetTeamIndex(builderSim.Player.GuildID);
                    ProtoGuildWar guildWarProto = builderSim.TransientGuildWarObject.GuildWarProtoId.Proto as ProtoGuildWar;
                    // Only a chest smaller than the cost fails. For example, a chest of 150
                    // against a cost of 200 is refused, while a chest of exactly 200 passes.
                    if (team.GoldChest < guildWarProto.RallyFlagCost.ToInt())
                    {
                        BFDebug.Assert("Not enough gold to purchase a flag");
                        ret = false;
                    }

                    GuildWarNode node = builderSim.TransientGuildWarObject.GetGuildWarNode(NodeId);
                    if (node.FlagPlaced[teamIndex])
                    {
                        BFDebug.Assert("Flag already placed on this node");
                        ret = false;
                    }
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
                BFDebug.Assert("builderSim.TransientGuildWarObject == null");
                return;
            }
            // The team is taken from Teams by this index, the same index used for FlagPlaced
            // below.
            int teamIndex = builderSim.TransientGuildWarObject.GetTeamIndex(builderSim.Player.GuildID);
            GuildWarTeam team = builderSim.TransientGuildWarObject.Teams[teamIndex];
            var guildWarProto = (ProtoGuildWar) builderSim.TransientGuildWarObject.GuildWarProtoId.Proto;
            // If the chest cannot cover the cost, Execute returns before any state is changed.
            if (team.GoldChest < guildWarProto.RallyFlagCost.ToInt())
            {
                BFDebug.Assert("Not enough gold to purchase a flag");
                return;
            }
            GuildWarNode node = builderSim.TransientGuildWarObject.GetGuildWarNode(NodeId);
            // The flag is set before the gold is taken. With a chest of 500 and a cost of 200, the
            // chest ends at 300.
            node.FlagPlaced[teamIndex] = true;
            team.GoldChest -= guildWarProto.RallyFlagCost.ToInt();
            RTSBuilderEvents.SimEventGuildWarFlagPurchased(builderSim, NodeId);
        }

        public override void Save(Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write(NodeId);
        }

        public override void Load(Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                // A fresh ProtoId is read only for version 1 or later, in the same order Save
                // writes it.
                NodeId = reader.Read(new ProtoId());
            }
        }

        /// <summary>
        /// The same factory as on the reward-claim command. It copies loot IDs, summary, scouting,
        /// replay and the generated battle's node into a new end-battle command, and does not use
        /// this command's NodeId.
        /// </summary>
        public static GuildWarEndBattleCommand ForBattleComplete(BattleCompletedEvent e, RTSBattleSim sim,
            BattleSimReplay replay)
        {
            GuildWarEndBattleCommand cmd = new GuildWarEndBattleCommand
            {
                ClaimedLootIds = sim.ClaimedLootIds,
                BattleSummaryInfo = sim.Summary,
                Scouting = e.Scouting,
                Replay = replay,
                NodeId = sim.GeneratedBattle.ProtoGWNodeId
            };
            return cmd;
        }
    }
}
