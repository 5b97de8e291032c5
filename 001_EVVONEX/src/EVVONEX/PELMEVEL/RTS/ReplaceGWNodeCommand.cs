/*
 * Lets a player become the defender of a guild-war node by storing a copy of their own base data
 * on it. RequirementsMet checks for a builder simulation and a guild war object, an existing node
 * that CanDefend allows for this player and guild, and that no node already lists this player as
 * its defender. Execute re-checks CanDefend and builds OpponentBuilderData from the simulation.
 * When that succeeds, it stores the data on the node with the player's guild as DefenderGID. The
 * node ID and a key string are serialized.
 */
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class ReplaceGWNodeCommand : UserCommand
    {
        private const ushort cVersion = 1;
        private ProtoId mNodeID;
        /// <summary>
        /// Key for the result dictionary built in Execute; when null or empty,
        /// replace_gw_node_result is used instead.
        /// </summary>
        private string mKey;

        public ReplaceGWNodeCommand()
        {
        }

        public ReplaceGWNodeCommand(ProtoId nodeID, string key)
        {
            mNodeID = nodeID;
            mKey = key;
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
                GuildWarNode node = builderSim.TransientGuildWarObject.GetGuildWarNode(mNodeID);
                if (node == null)
                {
                    errors.ConditionallyAdd("Guild War Node Not found.");
                    ret = false;
                }
                else if (!node.CanDefend(builderSim.Player.BFID, builderSim.Player.GuildID))
                {
                    errors.ConditionallyAdd("Node cannot be defended.");
                    ret = false;
                }
                else
                {
                    // Scans every node of the war. A match on any node's stored defender BFID
                    // rejects the command and stops the loop, so a player already defending one
                    // node is refused another.
                    foreach (KeyValuePair<ProtoId, GuildWarNode> kvp in builderSim.TransientGuildWarObject.Nodes)
                    {
                        if (kvp.Value.BuilderData.User.BFID == builderSim.Player.BFID)
                        {
                            errors.ConditionallyAdd("Player is already defending a node.");
                            ret = false;
                            break;
                        }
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
                BFDebug.Assert("No GuildWarObject");
                return;
            }

            bool successful = false;
            GuildWarNode node = builderSim.TransientGuildWarObject.GetGuildWarNode(mNodeID);
            // A node that fails CanDefend is left unchanged and successful stays false.
            if (!node.CanDefend(builderSim.Player.BFID, builderSim.Player.GuildID))
            {
                successful = false;
            }
            else
            {
                OpponentBuilderData builderData = OpponentBuilderData.CreateFromSim(builderSim);

                // A null result leaves the node untouched and successful false.
                if (builderData != null)
                {
                    node.BuilderData = builderData;
                    node.DefenderGID = builderSim.Player.GuildID;
                    successful = true;
                }
            }

            // The result has the shape { key, value: { success } }, keyed by mKey or the default
            // name.
            var resultDict = new Dictionary<string, object>
            {
                {
                    "key",
                    string.IsNullOrEmpty(mKey) ? "replace_gw_node_result" : mKey
                },
                {
                    "value",
                    new Dictionary<string, object>
                    {
                        {
                            "success",
                            successful
                        }
                    }
                }
            };
        }

        public override void Save(Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write(mNodeID);
            // A null key is written as an empty string, so after Load it reads back empty and
            // Execute falls back to the default key.
            writer.Write(mKey ?? string.Empty);
        }

        public override void Load(Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                mNodeID = reader.Read(new ProtoId());
                mKey = reader.ReadString();
            }
        }
    }
}
