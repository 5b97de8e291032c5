/*
 * Places a new building for a card prototype at a grid location in the builder simulation, as a
 * user command that can be saved and loaded. RequirementsMet checks the simulation type and the
 * per-level build limit of the card's level-1 building proto. Execute then reuses the first card
 * instance of that proto when it is not tied to a building, or otherwise adds a new star-1
 * instance, and passes that instance to PlaceBuildingCard. Costs are cached in mCosts, and every
 * property setter clears that cache. Save and Load write and read a versioned record of card id,
 * location and gem flag.
 */
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Serialization;
using EVVONEX.Stats;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class BuyBuildingCommand : UserCommand
    {
        public const string cNotValidPlacement = "Not Valid Placement";
        public const string cIncorrectSimulation = "Incorrect simulation type";
        public const string cBuildingLimitNotSet = "Building limit not set";
        public const string cPlayerLevelNotHighEnough = "Build and upgrade more buildings to increase your player rank";
        public static string cBuildingLimitReached = "Unlock more by upgrading your town";


        #region Privates
        private ProtoCard mBuildingCard;
        private bool mUseGems;
        private Cost[] mCosts;
        /// <summary>
        /// Starts at Vec2i16.NegativeOne, so a command made with the parameterless constructor, as
        /// Load expects, has no real location until one is set.
        /// </summary>
        private Vec2i16 mLocation = Vec2i16.NegativeOne;
        #endregion

        #region Constructors
        public BuyBuildingCommand()
        { }

        public BuyBuildingCommand(ProtoCard buildingCard, Vec2i16 location)
        {
            BuildingCard = buildingCard;
            Location = location;
            UseGems = false;
        }

        public BuyBuildingCommand(ProtoCard buildingCard, FVector2 location)
            : this(buildingCard, location.ToVec2i16())
        { }

        #endregion

        #region Properties
        /// <summary>
        /// Format version that Save writes. Load reads card id and location from version 1 on, and
        /// the gem flag only from version 2, so older records keep UseGems at false.
        /// </summary>
        const ushort cVersion = 2;
        public ProtoCard BuildingCard
        {
            get { return mBuildingCard; }
            set
            {
                mBuildingCard = value;
                // Changing the card, the location or the gem flag drops the cached costs, so the
                // next GetCosts call rebuilds them for the new values.
                mCosts = null;
            }
        }

        public Vec2i16 Location
        {
            get { return mLocation; }
            set
            {
                mLocation = value;
                mCosts = null;
            }
        }

        public bool UseGems
        {
            get { return mUseGems; }
            set
            {
                mUseGems = value;
                mCosts = null;
            }
        }
        #endregion

        #region Methods
        public override Cost[] GetCosts(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            // With the IgnoreBuildingRequirements debug flag set, no costs are reported, and the
            // cache is neither read nor filled.
            if (builderSim != null && builderSim.GetDebugPlayerFlag(RTSBuilderSim.DebugFlags.IgnoreBuildingRequirements))
            {
                return null;
            }

            // Costs are built once and reused from mCosts until a setter clears them. With no card
            // set, the cache stays null and null is returned.
            if (mCosts == null && BuildingCard != null)
            {
                // Cost data comes from the level-1 building proto. If that proto is not a
                // ProtoBuilding, nothing is cached and null is returned, so the lookup repeats on
                // the next call.
                var proto = BuildingCard.GetProtoForLvl(1) as ProtoBuilding;
                if (proto == null)
                {
                    return null;
                }

                var costs = new List<Cost>();

                mCosts = costs.ToArray();
            }

            return mCosts;
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            // A command with no card fails without adding any error message.
            if (BuildingCard == null)
            {
                return false;
            }

            bool canBePurchased = true;
            var builderSim = sim as RTSBuilderSim;
            var proto = BuildingCard.GetProtoForLvl(1) as ProtoBuilding;

            // A simulation that is not a builder simulation adds cIncorrectSimulation and stops
            // before any proto data is read.
            if (builderSim == null)
            {
                errors.ConditionallyAdd(cIncorrectSimulation, true);
                return false;
            }

            // The limit counts buildings that share the proto's limit id at the player's current
            // level. If BuildingLimitForLevel(level) is 3 and three such buildings exist, then 3
            // <= 3 blocks the purchase; with two built, it passes. A proto with no
            // ProtoBuildLimits is never blocked here.
            ProtoBuildLimits limits = proto.BuildLimitId.Proto as ProtoBuildLimits;
            int level = builderSim.GetPlayerLevel();
            int buildingsWithCurrentLimitId = limits != null ? builderSim.GetBuildingsOfLimitId(limits.Id).Count : 0;
            if (limits != null && limits.BuildingLimitForLevel(level) <= buildingsWithCurrentLimitId)
            {
                errors.ConditionallyAdd(cBuildingLimitReached, true);
                canBePurchased = false;
            }

            return canBePurchased;
        }

        protected override void Execute(RTSSimulation sim)
        {
            var builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");
                return;
            }

            // Bumps the stats event id before any state changes in this command.
            StatsTracking.BumpEventID();
            if ((UseGems) && (this.GetCosts(sim) != null) && (GetCosts(sim).Length > 0))
            {
                Cost[] cost = GetCosts(sim);
                BuilderResourceCost resourceCost = cost[0] as BuilderResourceCost;
                if (resourceCost != null)
                {
                }
            }

            // Only the first inventory instance of the card's proto is examined for reuse.
            RTSCardInstanceData prototypeCard = builderSim.CardManager.GetFirstInstanceofProtoID(this.BuildingCard.Id);
            bool useBuildCost = true;
            // When the debug flag is set, PlaceBuildingCard is told not to use the build cost,
            // matching GetCosts returning null in that case.
            if (builderSim.GetDebugPlayerFlag(RTSBuilderSim.DebugFlags.IgnoreBuildingRequirements)) 
                useBuildCost = false;


            // A new instance is created when none exists or when the first one is already linked
            // to a building (mAssociatedInstanceId not -1). An unlinked first instance is placed
            // as it is.
            if (prototypeCard == null || prototypeCard.mAssociatedInstanceId != -1)
            {
                RTSCardInstanceData newCard = new RTSCardInstanceData(this.BuildingCard.Id);
                // The new card starts at star 1 and is added to CardManager before placement,
                // because PlaceBuildingCard is given newCard.mInventoryIdx, which is read after
                // the add.
                newCard.SetStar(1, builderSim);
                builderSim.CardManager.AddCardInstance(newCard);

                builderSim.PlaceBuildingCard(newCard.mInventoryIdx, true, this.Location.ToFVector2(), useBuildCost);
                prototypeCard = newCard;
            }
            else
            {
                builderSim.PlaceBuildingCard(prototypeCard.mInventoryIdx, true, this.Location.ToFVector2(), useBuildCost);
            }
        }

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);

            // BuildingCard is dereferenced here, so a command must have a card before it is saved.
            // Location is stored as an FVector2, and Load reads the fields back in this same
            // order.
            writer.Write(this.BuildingCard.Id);
            writer.Write(this.Location.ToFVector2());
            writer.Write(this.UseGems);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            var version = reader.ReadVersion(cVersion);

            if (version >= 1)
            {
                // The saved id is resolved back to a loaded ProtoCard, and the location converts
                // from FVector2 back to Vec2i16. Both go through the setters, which also clear
                // cached costs.
                var cardId = reader.Read<ProtoId>();
                this.BuildingCard = cardId.Proto as ProtoCard;
                this.Location = reader.Read<FVector2>().ToVec2i16();
            }

            if (version >= 2)
            {
                this.UseGems = reader.ReadBoolean();
            }
        }
        #endregion
    }
}
