/*
 * Starts a guild-war attack on the battle produced by scouting. RequirementsMet runs a chain of
 * checks: the generated battle must be a guild-war battle, the player must be allowed to battle,
 * the target node must be attackable by the player's team, and the player must have at least the
 * node's energy cost. If the node is free, Execute locks it for the player, deducts the energy
 * cost from the player's team entry and builds a success response. If the node is already locked,
 * Execute builds a failure response naming the current locker. Only the response key is
 * serialized.
 */
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class StartScoutedGWBattleCommand : UserCommand
    {
        private const ushort cVersion = 3;
        /// <summary>
        /// Key for the response dictionary; null or empty falls back to start_gw_battle_result.
        /// </summary>
        public string mKey;

        public StartScoutedGWBattleCommand()
        {
        }

        public StartScoutedGWBattleCommand(string key)
        {
            mKey = key;
        }

        public override bool RequiresGuildWar
        {
            get { return true; }
        }

        /// <summary>
        /// The checks form an else-if chain, so only the first failing one adds a message.
        /// </summary>
        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            bool ret = true;

            var builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");
                ret = false;
            }
            else if (builderSim.GeneratedBattle == null)
            {
                errors.ConditionallyAdd("Scouting should have created a GeneratedBattle.");
                ret = false;
            }
            else if (!builderSim.GeneratedBattle.IsGW)
            {
                errors.ConditionallyAdd("GeneratedBattle is not a GW battle");
                ret = false;
            }
            else if (builderSim.TransientGuildWarObject == null)
            {
                errors.ConditionallyAdd("No GuildWarObject");
                ret = false;
            }
            else if (!builderSim.TransientGuildWarObject.CanBattle(builderSim.Player.BFID, builderSim.Player.GuildID))
            {
                errors.ConditionallyAdd("Player must be active at the beginning of a guild war in order to participate.");
                ret = false;
            }
            else
            {
                GuildWarObject guildWar = builderSim.TransientGuildWarObject;
                // Here energy is read from the guild war object, while Execute reads it from the
                // team; both are keyed by the player's BFID.
                int energyAvailable = guildWar.GetEnergyForPlayer(builderSim.Player.BFID, builderSim.Player.GuildID,
                    builderSim.Now);
                GuildWarNode node = guildWar.GetGuildWarNode(builderSim.GeneratedBattle.ProtoGWNodeId);

                // The team index selects this team's entry in the node's Attackable array.
                int teamIdx = guildWar.GetTeamIndex(builderSim.Player.GuildID);

                if (node == null)
                {
                    errors.ConditionallyAdd("No GuildWarNode");
                    ret = false;
                }
                else if (node.ProtoID.Proto as ProtoGuildWar.ProtoGuildWarNode == null)
                {
                    errors.ConditionallyAdd("No GuildWarNode Proto");
                    ret = false;
                }
                else if (!node.Attackable[teamIdx])
                {
                    errors.ConditionallyAdd("Town cannot be attacked");
                    ret = false;
                }
                else if (energyAvailable < (node.ProtoID.Proto as ProtoGuildWar.ProtoGuildWarNode).EnergyCost)
                {
                    errors.ConditionallyAdd("Not enough energy for attack");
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
                return;
            }

            int teamIdx = builderSim.TransientGuildWarObject.GetTeamIndex(builderSim.Player.GuildID);
            // A negative index is rejected before it is used to index Teams.
            if (teamIdx < 0)
            {
                BFDebug.Assert("teamIdx < 0");
                return; // just in case
            }
            GuildWarTeam team = builderSim.TransientGuildWarObject.Teams[teamIdx];

            int energyAvailable = team.GetEnergyForPlayer(builderSim.Player.BFID, builderSim.Now);
            // Execute requires only some energy, not the node's full cost. The full cost is
            // deducted below, which moves the player's full time later through DeductEnergy.
            if (energyAvailable <= 0)
            {
                BFDebug.Assert("energyAvailable <= 0");
                return;
            }

            GuildWarNode node = builderSim.TransientGuildWarObject.GetGuildWarNode(builderSim.GeneratedBattle.ProtoGWNodeId);
            // Locks are checked against the simulation's current time. A locked node gets a
            // failure response carrying LockedByBFID, and no state is changed.
            if (node.IsLocked(builderSim.Now))
            {
                //Client cannot attack this node now
                CreateResponseForClient(builderSim, false, node.LockedByBFID);
                return;
            }
            else
            {
                // The lock is taken before the energy deduction, and both use the same Now.
                node.Lock(builderSim.Player.BFID, builderSim.Now);
                team.DeductEnergy(builderSim.Player.BFID, builderSim.Now, (node.ProtoID.Proto as ProtoGuildWar.ProtoGuildWarNode).EnergyCost);
                CreateResponseForClient(builderSim, true);
            }
        }

        /// <summary>
        /// lockedBy defaults to -1 when there is no locker to report. The response has the shape {
        /// key, value: { lock_success, locked_by } }.
        /// </summary>
        private void CreateResponseForClient(RTSBuilderSim builderSim, bool successful, long lockedBy = -1)
        {
            var response = new Dictionary<string, object>
            {
                {
                    "key",
                    string.IsNullOrEmpty(mKey) ? "start_gw_battle_result" : mKey
                },
                {
                    "value",
                    new Dictionary<string, object>
                    {
                        { "lock_success", successful },
                        { "locked_by", lockedBy }
                    }
                }
            };
        }

        public override void Save(Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            // A null key is saved as an empty string, which Execute treats the same as no key.
            writer.Write(mKey ?? string.Empty);
        }

        public override void Load(Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);
            // This used to be a wildly broken command that sent world data with it. Don't even try to load it
            if (version >= 1 && version < 2)
            {
                // Version-1 data carried a ProtoId and a 64-bit value after the version. They are
                // read only to move the stream past them and are then dropped.
                var id = reader.Read(new ProtoId());
                long oppBFID = reader.ReadInt64();
            }
            // Version 2 holds nothing after the version number; the key is present from version 3
            // on.
            if (version >= 3)
            {
                mKey = reader.ReadString();
            }
        }
    }
}
