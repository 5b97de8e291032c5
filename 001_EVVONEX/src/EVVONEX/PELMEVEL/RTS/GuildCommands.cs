/*
 * Defines the guild commands a builder simulation runs: founding a guild, refreshing
 * guild-dependent deck counts, donating gold, and starting and finishing a guild war battle on a
 * node. Each command first runs RequirementsMet to check the simulation type and guild membership,
 * then GetCosts to price it, and Execute to apply it. Execute repeats the type check and asserts
 * if it fails. Save and Load write the base command, then a version number, then the command's own
 * fields in one fixed order, so the two must change together. The begin-battle command locks a
 * node and spends energy; the end-battle command hands the battle outcome to the guild war object.
 */
using EVVONEX.Core;
using EVVONEX.Core.Math;
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Founds a guild; it is valid only while the player's GuildID is -1, the value these commands
    /// treat as having no guild.
    /// </summary>
    public sealed class CreateGuildCommand : ServerFirstCommand
    {
        /// <summary>
        /// Built on the first GetCosts call and reused for the life of this instance.
        /// </summary>
        private Cost[] mCosts;
        /// <summary>
        /// Stored and serialized; nothing else in this class reads it.
        /// </summary>
        private string _guildName;
        /// <summary>
        /// Added to errors by RequirementsMet when the player's GuildID is anything other than -1.
        /// </summary>
        public const string cCurrentlyInGuild = "Currently in Guild";
        public const string cGuildNotSet = "Guild not set in Sim";

        /// <summary>
        /// Leaves _guildName null; Load fills it only when the saved version is 2 or later.
        /// </summary>
        public CreateGuildCommand() { }
        public CreateGuildCommand(string guildName)
        {
            _guildName = guildName;
        }

        /// <summary>
        /// The checks form an else-if chain, so at most one reason is added. errors defaults to
        /// null and is handed to ConditionallyAdd as is, so callers may pass no list when they need
        /// only the bool.
        /// </summary>
        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            bool passed = true;
            var builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");
                passed = false;
            }
            else if (builderSim.Player.GuildID != -1)
            {
                passed = false;
                errors.ConditionallyAdd(cCurrentlyInGuild);
            }

            return passed;
        }

        /// <summary>
        /// The price comes from the "create_guild_cost" property bag: the resource from its cost_id
        /// entry and the amount from "cost", which is 999 when the entry is missing. For example,
        /// cost 500 gives one BuilderResourceCost of 500 of that resource in fixed point. The sim
        /// argument is unused, and data reloaded later is not seen by an instance that has already
        /// cached its costs.
        /// </summary>
        public override Cost[] GetCosts(RTSSimulation sim)
        {
            if (mCosts == null)
            {
                ProtoPropertyBag bag = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("create_guild_cost");
                ProtoResource res = (ProtoResource)bag.GetProtoId("cost_id").Proto;
                int amount = bag.GetInt("cost", 999);
                mCosts = new Cost[] {
                    new BuilderResourceCost(res.ResourceType, amount.ToFixedPointNumber())
                };
            }
            return mCosts;
        }

        /// <summary>
        /// Execute does not set GuildID itself; it only reports a "join_guild" quest event with the
        /// value "1" to the quest manager.
        /// </summary>
        protected override void Execute(RTSSimulation sim)
        {
            var builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");
                return;
            }

            if (builderSim != null)
            {
                builderSim.QuestManager.OnEventFired(new EventDescription("join_guild", String.Empty, String.Empty, "1"));
            }
        }

        /// <summary>
        /// Version 2 added the guild name; loading version 1 data leaves _guildName null.
        /// </summary>
        private const ushort cVersion = 2;

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            // A null name is written as an empty string, so Load always finds a string to read.
            writer.Write(_guildName ?? string.Empty);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);

            var version = reader.ReadVersion(cVersion);
            if (version >= 2)
            {
                _guildName = reader.ReadString();
            }
        }
    }

    /// <summary>
    /// Recomputes the army's deck card counts. It has no guild membership requirement.
    /// </summary>
    public sealed class UpdateGuildRelatedStateCommand : UserCommand
    {
        private Cost[] mCosts;
        public UpdateGuildRelatedStateCommand() { }

        /// <summary>
        /// The only check is the simulation type; any builder simulation passes.
        /// </summary>
        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            bool passed = true;
            var builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");
                passed = false;
            }

            return passed;
        }

        public override Cost[] GetCosts(RTSSimulation sim)
        {
            return mCosts;
        }

        protected override void Execute(RTSSimulation sim)
        {
            var builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");
                return;
            }
            
            builderSim.Army.UpdateDeckCardCounts(builderSim, true);
        }

        /// <summary>
        /// Version 1 carries no fields of its own; Load reads the version and discards it.
        /// </summary>
        private const ushort cVersion = 1;

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            reader.ReadVersion(cVersion);
        }
    }

    /// <summary>
    /// Donates gold to the player's guild. The gold is taken through GetCosts, not in Execute.
    /// </summary>
    public sealed class DonateGoldToGuildCommand : UserCommand
    {
        /// <summary>
        /// A whole number of gold units; RequirementsMet rejects values below 1.
        /// </summary>
        public int Amount;
        private Cost[] mCosts;

        public DonateGoldToGuildCommand() { }

        public DonateGoldToGuildCommand(int amount)
        {
            Amount = amount;
        }

        /// <summary>
        /// Checks run in order and stop at the first failure. For example, Amount 0 with no guild
        /// reports only "Not in a guild".
        /// </summary>
        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            bool passed = true;
            var builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");
                passed = false;
            }
            else if (builderSim.Player.GuildID == -1)
            {
                passed = false;
                errors.ConditionallyAdd("Not in a guild");
            }
            else if (Amount < 1)
            {
                passed = false;
                errors.ConditionallyAdd("Must donate a positive value");
            }

            return passed;
        }

        /// <summary>
        /// The cost is fixed from Amount on the first call; for example, Amount 250 gives a gold
        /// cost of 250. Changing Amount after that call does not change the cached cost.
        /// </summary>
        public override Cost[] GetCosts(RTSSimulation sim)
        {
            if (mCosts == null)
            {
                mCosts = new Cost[] {
                    new BuilderResourceCost(RTSResource.gold, FixedPointNumber.Create(Amount), false)
                };
            }
            return mCosts;
        }

        protected override void Execute(RTSSimulation sim)
        {
            var builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");
                return;
            }

        }

        private const ushort cVersion = 1;

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            // A 7-bit encoding takes fewer bytes for small amounts, and Load must read it with the
            // matching Read7BitEncodedInt32.
            writer.Write7BitEncodedInt32(Amount);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);

            var version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                Amount = reader.Read7BitEncodedInt32();
            }
        }
    }

    /// <summary>
    /// Starts a guild war battle on NodeId by locking that node to the player and charging the
    /// team's energy for this player.
    /// </summary>
    public sealed class GuildWarBeginBattleCommand : UserCommand
    {
        public ProtoId NodeId;
        public override bool RequiresGuildWar { get { return true; } }

        public GuildWarBeginBattleCommand() { }
        public GuildWarBeginBattleCommand(ProtoId nodeId)
        {
            NodeId = nodeId;
        }

        /// <summary>
        /// The checks run in order: simulation type, then guild membership, then a non-null node
        /// id. Only the first failure is reported.
        /// </summary>
        public override bool RequirementsMet(RTSSimulation sim, System.Collections.Generic.List<string> errors = null)
        {
            bool passed = true;
            var builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");
                passed = false;
            }
            else if (builderSim.Player.GuildID == -1)
            {
                passed = false;
                errors.ConditionallyAdd("Not in a guild");
            }
            else if (NodeId.IsNull)
            {
                passed = false;
                errors.ConditionallyAdd("Bad NodeId");
            }
            return passed;
        }

        /// <summary>
        /// Execute returns quietly when no guild war is loaded. It asserts and stops if the guild
        /// is not on a team, the player has no energy, or the node is already locked. The energy
        /// and lock checks both come before any change, so a stop leaves the state untouched.
        /// </summary>
        protected override void Execute(RTSSimulation sim)
        {
            var builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");
                return;
            }
            if (builderSim.TransientGuildWarObject == null)
            {
                return;
            }

            // A negative index means the player's guild is not one of the war's teams.
            int teamIdx = builderSim.TransientGuildWarObject.GetTeamIndex(builderSim.Player.GuildID);
            if (teamIdx < 0)
            {
                BFDebug.Assert("teamIdx < 0");
                return;
            }

            GuildWarTeam team = builderSim.TransientGuildWarObject.Teams[teamIdx];
            // Energy is tracked per player and depends on time, so it is read at builderSim.Now.
            var energyAvailable = team.GetEnergyForPlayer(builderSim.Player.BFID, builderSim.Now);
            if (energyAvailable <= 0)
            {
                BFDebug.Assert("energyAvailable <= 0");
                return;
            }

            GuildWarNode node = builderSim.TransientGuildWarObject.GetGuildWarNode(NodeId);
            // The lock is tested at the current sim time, so a lock taken earlier may no longer
            // count.
            if (node.IsLocked(builderSim.Now))
            {
                BFDebug.Assert("node is already locked");
                return;
            }
            node.Lock(builderSim.Player.BFID, builderSim.Now);
            // The node is locked before energy is deducted. The charge is the EnergyCost of the
            // node's ProtoGuildWarNode proto.
            team.DeductEnergy(builderSim.Player.BFID, builderSim.Now, (node.ProtoID.Proto as ProtoGuildWar.ProtoGuildWarNode).EnergyCost);
        }

        private const ushort cVersion = 1;
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write(NodeId);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            var version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                NodeId = reader.Read<ProtoId>();
            }
        }
    }

    /// <summary>
    /// Carries a finished guild war battle's outcome, including loot, summary, gold shares and an
    /// optional replay, to the guild war object.
    /// </summary>
    public sealed class GuildWarEndBattleCommand : UserCommand
    {
        public List<int> ClaimedLootIds;
        public BattleSummary BattleSummaryInfo;
        public bool Scouting;
        /// <summary>
        /// When Save finds this list null, it fills it with two zero entries before writing.
        /// </summary>
        public List<FixedPointNumber> ClaimedGoldPercentages;
        public SimulationReplay Replay;
        public ProtoId NodeId;
        public bool HasReplay
        {
            get
            {
                return Replay != null;
            }
        }
        public override bool RequiresGuildWar { get { return true; } }

        public GuildWarEndBattleCommand() { }
        
        public override bool RequirementsMet(RTSSimulation sim, System.Collections.Generic.List<string> errors = null)
        {
            bool passed = true;
            var builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("GuildWarEndBattleCommand. Incorrect simulation type.");
                passed = false;
            }
            return passed;
        }

        /// <summary>
        /// If Replay is a SimulationReplay that is not a BattleSimReplay, the as-cast hands
        /// EndBattle a null replay.
        /// </summary>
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

            builderSim.TransientGuildWarObject.EndBattle(NodeId, builderSim, ClaimedLootIds, ClaimedGoldPercentages, BattleSummaryInfo, Scouting, Replay as BattleSimReplay);
        }
        
        private const ushort cVersion = 1;
        /// <summary>
        /// Null loot ids, summary and gold percentages are replaced with defaults on the command
        /// itself before writing, so Load always gets them back non-null. Replay is written as it
        /// is, even when null.
        /// </summary>
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            if (ClaimedLootIds == null)
                ClaimedLootIds = new List<int>();
            if (BattleSummaryInfo == null)
                BattleSummaryInfo = new BattleSummary();
            if (ClaimedGoldPercentages == null)
                ClaimedGoldPercentages = new List<FixedPointNumber>() { FixedPointNumber.Zero, FixedPointNumber.Zero };
            base.Save(registry, writer);
            writer.Write(cVersion);
            // Write order here must match the read order in Load field for field.
            registry.WriteList(writer, ClaimedLootIds);
            registry.Write(writer, BattleSummaryInfo);
            writer.Write(Scouting);
            writer.WriteList(ClaimedGoldPercentages);
            registry.Write(writer, Replay);
            writer.Write(NodeId);
        }
        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            var version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                ClaimedLootIds = registry.ReadList<int>(reader);
                BattleSummaryInfo = registry.Read<BattleSummary>(reader);
                Scouting = reader.ReadBoolean();
                ClaimedGoldPercentages = reader.ReadList<FixedPointNumber>();
                Replay = registry.Read<SimulationReplay>(reader);
                NodeId = reader.Read<ProtoId>();
            }
        }

        /// <summary>
        /// Builds the command from a completed battle simulation. ClaimedGoldPercentages is left
        /// null, so Save later writes its two zero defaults.
        /// </summary>
        public static GuildWarEndBattleCommand ForBattleComplete(BattleCompletedEvent e, RTSBattleSim sim, BattleSimReplay replay)
        {
            return new GuildWarEndBattleCommand
            {
                ClaimedLootIds = sim.ClaimedLootIds,
                BattleSummaryInfo = sim.Summary,
                Scouting = e.Scouting,
                Replay = replay,
                NodeId = sim.GeneratedBattle.ProtoGWNodeId
            };
        }

    }


}
