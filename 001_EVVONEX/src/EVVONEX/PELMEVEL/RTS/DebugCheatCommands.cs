/*
 * Holds debug cheat commands that change builder state directly: resources, player XP, god XP, an
 * instant battle win, quest actions and guild war stamina. Most of them check in RequirementsMet
 * that the simulation is an RTSBuilderSim, and the guild war one also needs a guild war the player
 * is active in. Each Execute checks the sim type again and asserts, without acting, when the check
 * fails. The commands that change state log a CheatStat for the builder before or while changing
 * it. Each Save writes the base data, a version number, then its fields, and Load reads them back
 * in that order behind version checks.
 */
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Mode decides whether Amount is added to the current resource amount or becomes the new
    /// amount; IgnoreCaps lets the result go past the resource's cap.
    /// </summary>
    public sealed class DebugModifyResourcesCommand : UserCommand
    {
        public RTSResource Resource;
        public FixedPointNumber Amount;
        public ModifyOperation Mode;
        public bool IgnoreCaps;

        private const ushort cVersion = 1;

        public DebugModifyResourcesCommand()
        {
        }

        /// <summary>
        /// The short form adds Amount and keeps the cap.
        /// </summary>
        public DebugModifyResourcesCommand(RTSResource resource, FixedPointNumber amount)
            : this(resource, amount, ModifyOperation.Add, false)
        {
        }

        public DebugModifyResourcesCommand(RTSResource resource, FixedPointNumber amount, ModifyOperation mode, bool ignoreCaps)
        {
            Resource = resource;
            Amount = amount;
            Mode = mode;
            IgnoreCaps = ignoreCaps;
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            var passed = true;
            var builderSim = sim as RTSBuilderSim;
            // The enum is checked as an int, so values that were cast in and match no member are
            // also caught.
            int resType = (int)Resource;

            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");
                passed = false;
            }
            else if (resType < 0 || resType >= 12)
            {
                // Only values 0 to 11 pass; any other value, negative ones included, is refused
                // before Execute runs.
                errors.ConditionallyAdd("Invalid ResourceType.");
                passed = false;
            }

            return passed;
        }

        protected override void Execute(RTSSimulation sim)
        {
            var builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("Incorrect simulation type.");
                return;
            }

            // Starts as Amount, so any Mode other than Add acts like Set.
            FixedPointNumber desiredAmount = Amount;

            switch (Mode)
            {
                case ModifyOperation.Add:
                    {
                        FixedPointNumber currentAmount = builderSim.GetResourceAmount(Resource);
                        // For example, current 100 and Amount -30 give 70, while Amount -150 gives
                        // -50, which the clamp below raises to 0.
                        desiredAmount = currentAmount + Amount; // Use the amount as a delta
                    }
                    break;
                case ModifyOperation.Set:
                    desiredAmount = Amount;  // Use the amount directly
                    break;
            }

            // Clamp result
            if (desiredAmount < FixedPointNumber.Zero)
            {
                desiredAmount = FixedPointNumber.Zero;
            }

            if (!IgnoreCaps)
            {
                // The cap is applied after the zero clamp: with a cap of 500, a desired 700
                // becomes 500.
                FixedPointNumber cap = builderSim.GetResourceCap(Resource);
                desiredAmount = FixedPointNumber.Min(cap, desiredAmount);
            }

            // Logs the final amount after clamping, not the requested Amount.
            CheatStat.ForBuilder("ModifyResources", Resource.ToString(), (double)desiredAmount).Log(builderSim);

            // The change is measured against the current amount so that AddResource lands exactly
            // on desiredAmount: current 100 and desired 500 give +400, and Set 50 from 100 gives
            // -50.
            var delta = (desiredAmount - builderSim.GetResourceAmount(Resource));

            builderSim.AddResource(Resource, delta, false);

            RTSBuilderEvents.SimEventResourcesCollected(builderSim, -1, ProtoId.Null, Amount.ToInt(), 0, -1);
            // tally gem purchases
            if (Resource == RTSResource.gems)
            {
                // Only the gems resource feeds the purchase tally, using Amount converted to int.
                builderSim.SimStats.StoreGemPurchase(Amount.ToInt());
            }
        }

        /// <summary>
        /// Resource and Mode are written as plain 4-byte ints, not 7-bit, so Load must use
        /// ReadInt32 for them.
        /// </summary>
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write((int)Resource);
            writer.Write(Amount);
            writer.Write((int)Mode);
            writer.Write(IgnoreCaps);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            var version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                Resource = (RTSResource)reader.ReadInt32();
                Amount = reader.Read<FixedPointNumber>();
                Mode = (ModifyOperation)reader.ReadInt32();
                IgnoreCaps = reader.ReadBoolean();
            }
        }
    }

    // amount is guarenteed to be positive
    public sealed class DebugModifyPlayerXpCommand : UserCommand
    {
        public int Amount;
        public ModifyOperation Mode;

        private const ushort cVersion = 1;

        public DebugModifyPlayerXpCommand()
        {
        }

        public DebugModifyPlayerXpCommand(int amount)
            : this(amount, ModifyOperation.Add)
        { }

        /// <summary>
        /// A negative amount is stored as 0: for example -5 becomes 0, so Amount is never below
        /// zero.
        /// </summary>
        public DebugModifyPlayerXpCommand(int amount, ModifyOperation mode)
        {
            Amount = amount < 0 ? 0 : amount;
            Mode = mode;
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            var passed = true;
            var builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");
                passed = false;
            }

            return passed;
        }

        protected override void Execute(RTSSimulation sim)
        {
            var builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("Incorrect simulation type.");
                return;
            }

            // Logs before the change, with the Mode name as the detail.
            CheatStat.ForBuilder("ModifyPlayerXp", Mode.ToString(), Amount).Log(builderSim);

            // Add goes through AddPlayerXp and Set through DebugSetPlayerXP; any other mode
            // changes nothing after the log.
            switch (Mode)
            {
                case ModifyOperation.Add:
                    builderSim.AddPlayerXp(Amount);
                    break;
                case ModifyOperation.Set:
                    builderSim.DebugSetPlayerXP(Amount);
                    break;
            }
        }

        /// <summary>
        /// Amount and Mode use fixed 4-byte ints, which Load reads back with ReadInt32.
        /// </summary>
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write(Amount);
            writer.Write((int)Mode);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            var version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                Amount = reader.ReadInt32();
                Mode = (ModifyOperation)reader.ReadInt32();
            }
        }
    }

    // amount is guarenteed to be positive
    public sealed class DebugModifyGodXpCommand : UserCommand
    {
        public int Amount;
        public ModifyOperation Mode;

        private const ushort cVersion = 1;

        public DebugModifyGodXpCommand()
        {
        }

        public DebugModifyGodXpCommand(int amount)
            : this(amount, ModifyOperation.Add)
        { }

        /// <summary>
        /// As with player XP, a negative amount is stored as 0.
        /// </summary>
        public DebugModifyGodXpCommand(int amount, ModifyOperation mode)
        {
            Amount = amount < 0 ? 0 : amount;
            Mode = mode;
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            var passed = true;
            var builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");
                passed = false;
            }

            return passed;
        }

        protected override void Execute(RTSSimulation sim)
        {
            var builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("Incorrect simulation type.");
                return;
            }

            CheatStat.ForBuilder("ModifyGodXp", Mode.ToString(), Amount).Log(builderSim);

            switch (Mode)
            {
                case ModifyOperation.Add:
                    builderSim.AddGodXP(Amount);
                    break;
            }
        }

        /// <summary>
        /// Same layout as the player XP command: version, Amount, then Mode as 4-byte ints.
        /// </summary>
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write(Amount);
            writer.Write((int)Mode);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            var version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                Amount = reader.ReadInt32();
                Mode = (ModifyOperation)reader.ReadInt32();
            }
        }
    }

    /// <summary>
    /// Wins a PvE battle on Map at once, charging the map's attack cost.
    /// </summary>
    public sealed class DebugInstantWinLocalBattle : UserCommand
    {
        /// <summary>
        /// Set only through Map, so Cost and mCosts always match the current map.
        /// </summary>
        private ProtoMap mMap;

        /// <summary>
        /// Used only for the cheat log and for saving.
        /// </summary>
        public int mWorldMapBattleId = -1;

        public DebugInstantWinLocalBattle()
        {
        }

        public DebugInstantWinLocalBattle(int worldMapBattleId, ProtoMap map)
        {
            // The assert does not stop the constructor; a null map is still stored, and
            // RequirementsMet then refuses the command.
            BFDebug.Assert(map != null, "map == null");
            mWorldMapBattleId = worldMapBattleId;
            Map = map;
        }

        public ProtoMap Map
        {
            get => mMap;
            // Builds the cost from the map's ResourceToAttack and CostToAttack and wraps it in the
            // array GetCosts returns; a null map clears both, so GetCosts then returns null.
            set
            {
                mMap = value;
                if (mMap != null)
                {
                    Cost = new BuilderResourceCost(mMap.ResourceToAttack, mMap.CostToAttack);
                    mCosts = new Cost[] { Cost };
                }
                else
                {
                    Cost = null;
                    mCosts = null;
                }
            }
        }

        public BuilderResourceCost Cost { get; private set; }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            var passed = true;
            var builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");
                passed = false;
            }

            if (Map == null)
            {
                errors.ConditionallyAdd("No map specified.");
                passed = false;
            }

            return passed;
        }

        private Cost[] mCosts;
        /// <summary>
        /// Returns the same array instance on every call, built when Map was last set.
        /// </summary>
        public override Cost[] GetCosts(RTSSimulation sim)
        {
            return mCosts;
        }

        protected override void Execute(RTSSimulation sim)
        {
            var builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                BFDebug.Assert("Incorrect simulation type.");
                return;
            }

            if (Map == null)
            {
                BFDebug.Assert("Map == null");
                return;
            }

            CheatStat.ForBuilder("InstantWinLocalBattle", Map.Name, mWorldMapBattleId).Log(builderSim);

            // Must run first, because CalculateInstaWinData and the event below read
            // builderSim.GeneratedBattle.
            builderSim.GeneratePveBattle(Map);

            BattleSummary summary;
            List<int> attackerLoot;
            EndBattleCommand.CalculateInstaWinData(builderSim.GeneratedBattle, out summary, out attackerLoot, map: Map);
            summary.StartTime = builderSim.Now;
            // Read before EndBattle, so the event carries the battle generated above whatever
            // EndBattle does to builderSim.GeneratedBattle.
            GeneratedBattle generated = builderSim.GeneratedBattle;

            builderSim.EndBattle(attackerLoot, summary);

            var bce = new BattleCompletedEvent()
            {
                BattleSummary = summary,
                GeneratedBattle = generated,
                Victorious = true,
                MapId = Map.Id
            };
            RTSBuilderEvents.DebugForcedWin(builderSim, bce);
        }

        /// <summary>
        /// Version 2 added mWorldMapBattleId; version 1 data loads only the map and leaves the id
        /// at -1.
        /// </summary>
        private const ushort cVersion = 2;

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.WriteProtoRef(Map);

            // version >= 2
            writer.Write7BitEncodedInt32(mWorldMapBattleId);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            var version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                // Assigned through the Map property, so loading also rebuilds Cost and mCosts.
                Map = reader.ReadProtoRef<ProtoMap>();
            }

            if (version >= 2)
            {
                mWorldMapBattleId = reader.Read7BitEncodedInt32();
            }
        }
    }

    public sealed class DebugQuestCommand : UserCommand
    {
        public enum DebugActions
        {
            CompleteCurrentFTUEQuest,
            CompleteCurrentProgressQuest,
            CompleteFTUE,
            ResetQuests,
            ResetGameFeedQuests,
            Sandbox,
        }

        /// <summary>
        /// Saved and loaded as a 7-bit encoded int.
        /// </summary>
        private DebugActions mAction;

        private const ushort cVersion = 1;

        public DebugQuestCommand() { }

        public DebugQuestCommand(DebugActions action)
        {
            mAction = action;
        }

        /// <summary>
        /// Accepts any simulation; a non-builder sim is caught only by the assert in Execute.
        /// </summary>
        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            return true;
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

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write7BitEncodedInt32((int)mAction);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);

            var version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                mAction = (DebugActions)reader.Read7BitEncodedInt32();
            }
        }
    }

    public sealed class DebugGuildWarRefillStamina : UserCommand
    {
        /// <summary>
        /// Marks this command as one that needs a guild war.
        /// </summary>
        public override bool RequiresGuildWar { get { return true; } }

        public DebugGuildWarRefillStamina() { }

        public override bool RequirementsMet(RTSSimulation sim, System.Collections.Generic.List<string> errors = null)
        {
            var passed = true;
            var builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("DebugGuildWarRefillStamina. Incorrect simulation type.");
                passed = false;
            }
            else if (builderSim.TransientGuildWarObject == null)
            {
                errors.ConditionallyAdd("DebugGuildWarRefillStamina.  No GuildWar Object.");
                passed = false;
            }
            else
            {
                // The player counts as active only when their BFID has an entry in their guild
                // team's EnergyFullTimestamps.
                GuildWarTeam myTeam = builderSim.TransientGuildWarObject.GetTeam(builderSim.Player.GuildID);
                if (!myTeam.EnergyFullTimestamps.ContainsKey(builderSim.Player.BFID))
                {
                    errors.ConditionallyAdd("DebugGuildWarRefillStamina.  Player not active in this guild war.");
                    passed = false;
                }
            }
            return passed;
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

        }

        /// <summary>
        /// Writes only the version, with no fields, and Load reads that version and discards it.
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

}
