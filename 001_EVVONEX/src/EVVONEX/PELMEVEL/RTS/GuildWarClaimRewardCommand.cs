/*
 * Lets a player whose guild won the current guild war claim its reward one time. RequirementsMet
 * checks three things against the builder simulation's transient guild war object: the player's
 * guild must be the winner, the player must be among the team's qualified members, and the player
 * must not already be in the team's claimed list. Execute then rolls the war proto's reward table,
 * records the player's BFID as having claimed, and raises the rewards-claimed event with the loot.
 * That recorded BFID is what makes a second claim fail the check. Save and Load carry a version
 * number and GWID after the base command state.
 */
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class GuildWarClaimRewardCommand : UserCommand
    {
        /// <summary>
        /// Save writes this number and Load reads GWID only when the stored version is at least 1,
        /// so a new version needs a matching branch in Load.
        /// </summary>
        private const ushort cVersion = 1;
        public long GWID;

        public GuildWarClaimRewardCommand()
        {
        }

        public GuildWarClaimRewardCommand(long gwid)
        {
            GWID = gwid;
        }

        public override bool RequiresGuildWar
        {
            get { return true; }
        }

        /// <summary>
        /// A failed check adds a message through ConditionallyAdd and clears ret, but the checks
        /// that follow still run. One call can therefore report both a losing team and an earlier
        /// claim.
        /// </summary>
        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            bool ret = true;

            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("GuildWarClaimRewardCommand. Incorrect simulation type.");
                ret = false;
            }
            else if (builderSim.TransientGuildWarObject == null)
            {
                errors.ConditionallyAdd("GuildWarClaimRewardCommand.  No GuildWar Object.");
                ret = false;
            }
            else
            {
                // The winner is compared by guild ID, so the player's GuildID must equal the value
                // GetWinningTeam returns.
                if (builderSim.TransientGuildWarObject.GetWinningTeam() != builderSim.Player.GuildID)
                {
                    errors.ConditionallyAdd("GuildWarClaimRewardCommand.  Player not part of the winning team.");
                    ret = false;
                }
                GuildWarTeam team = builderSim.TransientGuildWarObject.GetTeam(builderSim.Player.GuildID);
                if (!team.QualifiedMemberBFIDs.Contains(builderSim.Player.BFID))
                {
                    errors.ConditionallyAdd("GuildWarClaimRewardCommand.  Player not active in this guild war.");
                    ret = false;
                }
                else if (team.ClaimedRewardsBFIDs.Contains(builderSim.Player.BFID))
                {
                    errors.ConditionallyAdd("GuildWarClaimRewardCommand.  Reward already claimed.");
                    ret = false;
                }
            }
            return ret;
        }

        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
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
            ProtoGuildWar guildWarProto = builderSim.TransientGuildWarObject.GuildWarProtoId.Proto as ProtoGuildWar;
            ProtoRandomTable rewardTableProto = guildWarProto.Reward.Proto as ProtoRandomTable;

            List<RandomItemResult> preservedResults = null;
            // preservedResults starts null and is passed by ref. The list this call returns is
            // what the event below receives as loot.
            List<RandomItemResult> loot = builderSim.RollAndGrant(rewardTableProto, ref preservedResults);
            GuildWarTeam team = builderSim.TransientGuildWarObject.GetTeam(builderSim.Player.GuildID);
            // The BFID is added after the roll, and its presence is what makes RequirementsMet
            // reject any later claim by the same player.
            team.ClaimedRewardsBFIDs.Add(builderSim.Player.BFID);

            RTSBuilderEvents.SimEventGuildWarRewardsClaimed(builderSim, loot);
        }

        public override void Save(Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write7BitEncodedInt64(GWID);
        }

        public override void Load(Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                GWID = reader.Read7BitEncodedInt64();
            }
        }

        /// <summary>
        /// Builds an end-of-battle command from a finished battle. Claimed loot IDs and the summary
        /// come from the sim, scouting comes from the event, the replay is passed through, and the
        /// node comes from the sim's generated battle. No field of this command is read.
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
