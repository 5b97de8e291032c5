using System;
using System.Collections.Generic;
using System.IO;

using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The snapshot of a base that a battle is fought against: who owns it, its map, its
    /// buildings and walls, and the gold and wood each building exposes to a raid. It is made
    /// from a builder sim (CreateFromSim), sent to other players as base64 (the "data" of the
    /// pvp state) and read back with Base64DecodeAndDeserialize.
    /// The trophy and rating fields are not part of the snapshot: the receiver sets them from
    /// the server's reply before the battle is generated.
    /// </summary>
    public sealed class OpponentBuilderData : IRegisteredSerializable
    {
        const ushort cVersion = 1;

        /// <summary>
        /// Trophies at stake in one battle between equal ratings are half of this.
        /// </summary>
        public const int cTrophyStake = 40;

        public UserInfo User;
        public ProtoMap Map;
        public List<RTSBuilderObject> Buildings = new List<RTSBuilderObject>();
        public RuntimeCardReference WallCard = RuntimeCardReference.Null;
        public RuntimeCardReference InteriorWallCard = RuntimeCardReference.Null;
        public RTSBuilderSim.WallLine[] mNorthWallLines = new RTSBuilderSim.WallLine[0];
        public RTSBuilderSim.WallLine[] mEastWallLines = new RTSBuilderSim.WallLine[0];
        public List<int> ExpansionsClearedIds = new List<int>();
        public int GodLevel = 1;

        /// <summary>
        /// The temple unit of the owner's patron, set when a battle is generated.
        /// </summary>
        public ProtoId AssociatedTemple = ProtoId.Null;

        /// <summary>
        /// Gold and wood a raid can take, by builder instance id.
        /// </summary>
        public Dictionary<int, RaidableResources> ExposedResourcesByBuilding = new Dictionary<int, RaidableResources>();

        public int AttackerTrophies;
        public int DefenderTrophies;
        public FixedPointNumber AttackerRating = FixedPointNumber.One;
        public FixedPointNumber DefenderRating = FixedPointNumber.One;

        public OpponentBuilderData()
        {
        }

        /// <summary>
        /// A copy that a battle can change (exposed resources, added buildings, temple) without
        /// touching the original. Buildings are shared, the lists and containers are new.
        /// </summary>
        public OpponentBuilderData(OpponentBuilderData other)
        {
            User = other.User;
            Map = other.Map;
            Buildings = new List<RTSBuilderObject>(other.Buildings);
            WallCard = other.WallCard;
            InteriorWallCard = other.InteriorWallCard;
            mNorthWallLines = (RTSBuilderSim.WallLine[])other.mNorthWallLines.Clone();
            mEastWallLines = (RTSBuilderSim.WallLine[])other.mEastWallLines.Clone();
            ExpansionsClearedIds = new List<int>(other.ExpansionsClearedIds);
            GodLevel = other.GodLevel;
            AssociatedTemple = other.AssociatedTemple;
            foreach (KeyValuePair<int, RaidableResources> kvp in other.ExposedResourcesByBuilding)
            {
                RaidableResources copy = new RaidableResources();
                copy.Gold = kvp.Value.Gold;
                copy.Wood = kvp.Value.Wood;
                ExposedResourcesByBuilding.Add(kvp.Key, copy);
            }
            AttackerTrophies = other.AttackerTrophies;
            DefenderTrophies = other.DefenderTrophies;
            AttackerRating = other.AttackerRating;
            DefenderRating = other.DefenderRating;
        }

        /// <summary>
        /// Takes the snapshot of a builder. A sim without a player (a base made from a map) is
        /// owned by the map: BFID -1, the map's name, rank and god, and it exposes nothing; the
        /// battle fills in the map's rewards. A player's base exposes the share of its stored gold
        /// and wood that is at risk, spread over the buildings by their raid weights, and what its
        /// collectors hold, growing until they are full.
        /// </summary>
        public static OpponentBuilderData CreateFromSim(RTSBuilderSim sim)
        {
            OpponentBuilderData data = new OpponentBuilderData();
            data.Map = sim.Map;
            data.Buildings = new List<RTSBuilderObject>(sim.Buildings);
            data.ExpansionsClearedIds = new List<int>(sim.ClearedExpansionIds);
            data.mNorthWallLines = sim.mInteriorNorthWallLines.ToArray();
            data.mEastWallLines = sim.mInteriorEastWallLines.ToArray();
            data.GodLevel = sim.GetCurrentGodLevel();

            if (sim.AssociatedWall != -1 && sim.CardManager != null)
            {
                RTSCardInstanceData wallCard = sim.CardManager.GetInstance(sim.AssociatedWall);
                if (wallCard != null)
                {
                    data.WallCard = wallCard.CardReference;
                    ProtoBuilding wallBuilding = wallCard.GetAssociatedProtoBuilding();
                    ProtoBuilding interiorBuilding = wallBuilding != null ? wallBuilding.InteriorWallProto.Proto as ProtoBuilding : null;
                    if (interiorBuilding != null)
                    {
                        data.InteriorWallCard = new RuntimeCardReference(interiorBuilding, 1, 1);
                    }
                }
            }

            if (sim.Player != null)
            {
                data.User = UserInfo.CreateFrom(sim.Player.BFID, sim.Player.Name, sim.GetPlayerLevel(),
                    sim.GetResourceAmount(RTSResource.trophies).ToInt(), sim.GetCurrentGodName(), false, false);
                data.ExposeResources(sim);
            }
            else
            {
                ProtoMap map = sim.Map;
                data.User = UserInfo.CreateFrom(-1, map != null ? map.FriendlyName : string.Empty,
                    map != null ? map.PlayerRank : 1, 0, map != null ? map.GodName : string.Empty, false, false);
            }

            return data;
        }

        private void ExposeResources(RTSBuilderSim sim)
        {
            FixedPointNumber goldWeight = FixedPointNumber.Zero;
            FixedPointNumber woodWeight = FixedPointNumber.Zero;
            foreach (RTSBuilderObject building in Buildings)
            {
                goldWeight += building.ProtoBuilding.RaidWeightGold;
                woodWeight += building.ProtoBuilding.RaidWeightWood;
            }

            FixedPointNumber goldAtRisk = sim.GetResourceAmount(RTSResource.gold) * RTSData.ProtoGlobals.WorldManager.PvpStorageGoldAtRisk;
            FixedPointNumber woodAtRisk = sim.GetResourceAmount(RTSResource.wood) * RTSData.ProtoGlobals.WorldManager.PvpStorageWoodAtRisk;

            foreach (RTSBuilderObject building in Buildings)
            {
                FixedPointNumber gold = FixedPointNumber.Zero;
                FixedPointNumber wood = FixedPointNumber.Zero;
                if (goldWeight > FixedPointNumber.Zero)
                    gold = goldAtRisk * building.ProtoBuilding.RaidWeightGold / goldWeight;
                if (woodWeight > FixedPointNumber.Zero)
                    wood = woodAtRisk * building.ProtoBuilding.RaidWeightWood / woodWeight;

                RaidableResources container = null;
                if (building.IsResourceCollector && building.TaskCommand != null)
                {
                    RTSResource produced = building.ProtoBuilding.ProductionResource;
                    if (produced == RTSResource.gold || produced == RTSResource.wood)
                    {
                        FixedPointNumber atRisk = produced == RTSResource.gold
                            ? RTSData.ProtoGlobals.WorldManager.PvpCollectorGoldAtRisk
                            : RTSData.ProtoGlobals.WorldManager.PvpCollectorWoodAtRisk;
                        FixedPointNumber held = building.CurrentProduction;
                        FixedPointNumber capacity = building.ProductionCapacity;
                        // The rate is per hour; the growth time is the seconds until the collector
                        // is full. RaidableResources.UpdateTo divides by a growth time, so a stock
                        // that does not grow gets one second (nothing is left to grow in it).
                        FixedPointNumber secondsToFull = FixedPointNumber.One;
                        if (building.ProductionRate > FixedPointNumber.Zero && capacity > held)
                            secondsToFull = (capacity - held) / building.ProductionRate * FixedPointNumber.Create(3600);

                        container = GetExposedResourceContainer(building.InstanceID);
                        container.SetSnapshotTime(sim.Now);
                        if (produced == RTSResource.gold)
                        {
                            container.SetCollectorGold(held * atRisk + gold, capacity * atRisk + gold, secondsToFull);
                            container.SetCollectorWood(wood, wood, FixedPointNumber.One);
                        }
                        else
                        {
                            container.SetCollectorWood(held * atRisk + wood, capacity * atRisk + wood, secondsToFull);
                            container.SetCollectorGold(gold, gold, FixedPointNumber.One);
                        }
                        continue;
                    }
                }

                if (gold > FixedPointNumber.Zero || wood > FixedPointNumber.Zero)
                {
                    container = GetExposedResourceContainer(building.InstanceID);
                    container.SetSnapshotTime(sim.Now);
                    container.SetCollectorGold(gold, gold, FixedPointNumber.One);
                    container.SetCollectorWood(wood, wood, FixedPointNumber.One);
                }
            }
        }

        /// <summary>
        /// The container of a building's exposed resources, made empty on first use.
        /// </summary>
        public RaidableResources GetExposedResourceContainer(int builderInstanceId)
        {
            RaidableResources container;
            if (!ExposedResourcesByBuilding.TryGetValue(builderInstanceId, out container))
            {
                container = new RaidableResources();
                ExposedResourcesByBuilding.Add(builderInstanceId, container);
            }
            return container;
        }

        /// <summary>
        /// The sum of what every building exposes.
        /// </summary>
        public RaidableResources GetTotalExposedResources()
        {
            RaidableResources total = new RaidableResources();
            foreach (KeyValuePair<int, RaidableResources> kvp in ExposedResourcesByBuilding)
            {
                total.Gold += kvp.Value.Gold;
                total.Wood += kvp.Value.Wood;
            }
            return total;
        }

        /// <summary>
        /// Only buildings that stand in the battle can be destroyed to free their resources. What
        /// a building hidden in battle (or no longer in the base) exposes is moved to the standing
        /// buildings that expose the same resource, in proportion to what they hold, so the
        /// total stays the same. With no such building it stays where it is.
        /// </summary>
        public void RedistributeResources()
        {
            Dictionary<int, RTSBuilderObject> standing = new Dictionary<int, RTSBuilderObject>();
            foreach (RTSBuilderObject building in Buildings)
            {
                if (building != null && !building.IsHiddenInBattle && !standing.ContainsKey(building.InstanceID))
                    standing.Add(building.InstanceID, building);
            }

            FixedPointNumber lostGold = FixedPointNumber.Zero;
            FixedPointNumber lostWood = FixedPointNumber.Zero;
            FixedPointNumber keptGold = FixedPointNumber.Zero;
            FixedPointNumber keptWood = FixedPointNumber.Zero;
            List<int> orphans = new List<int>();
            foreach (KeyValuePair<int, RaidableResources> kvp in ExposedResourcesByBuilding)
            {
                if (standing.ContainsKey(kvp.Key))
                {
                    keptGold += kvp.Value.Gold;
                    keptWood += kvp.Value.Wood;
                }
                else
                {
                    lostGold += kvp.Value.Gold;
                    lostWood += kvp.Value.Wood;
                    orphans.Add(kvp.Key);
                }
            }

            if (orphans.Count == 0)
                return;

            bool goldMoves = lostGold > FixedPointNumber.Zero && keptGold > FixedPointNumber.Zero;
            bool woodMoves = lostWood > FixedPointNumber.Zero && keptWood > FixedPointNumber.Zero;
            foreach (KeyValuePair<int, RaidableResources> kvp in ExposedResourcesByBuilding)
            {
                if (!standing.ContainsKey(kvp.Key))
                    continue;
                if (goldMoves)
                    kvp.Value.Gold += lostGold * kvp.Value.Gold / keptGold;
                if (woodMoves)
                    kvp.Value.Wood += lostWood * kvp.Value.Wood / keptWood;
            }
            foreach (int id in orphans)
            {
                if (goldMoves)
                    ExposedResourcesByBuilding[id].Gold = FixedPointNumber.Zero;
                if (woodMoves)
                    ExposedResourcesByBuilding[id].Wood = FixedPointNumber.Zero;
            }
        }

        /// <summary>
        /// Trophies the attacker wins (or, negative, loses) for destroying the given part of the
        /// base (0 to 1). The ratings weigh the odds: the expected result is
        /// AttackerRating / (AttackerRating + DefenderRating), and the delta is cTrophyStake times
        /// the result above that expectation, rounded. Equal ratings give +20 for the whole base
        /// and -20 for nothing. Nobody loses more trophies than they have.
        /// </summary>
        public int GetAttackerTrophyDelta(FixedPointNumber destructionPercent)
        {
            FixedPointNumber result = FixedPointNumber.Clamp(destructionPercent, FixedPointNumber.Zero, FixedPointNumber.One);
            FixedPointNumber ratingSum = AttackerRating + DefenderRating;
            FixedPointNumber expected = ratingSum > FixedPointNumber.Zero ? AttackerRating / ratingSum : FixedPointNumber.OneHalf;
            int delta = FixedPointNumber.FloorToInt((result - expected) * FixedPointNumber.Create(cTrophyStake) + FixedPointNumber.OneHalf);
            if (delta > 0)
                delta = Math.Min(delta, Math.Max(DefenderTrophies, 0));
            else
                delta = Math.Max(delta, -Math.Max(AttackerTrophies, 0));
            return delta;
        }

        /// <summary>
        /// Trophies are zero-sum: the defender loses what the attacker wins.
        /// </summary>
        public int GetDefenderTrophyDelta(FixedPointNumber destructionPercent)
        {
            return -GetAttackerTrophyDelta(destructionPercent);
        }

        public string SerializeAndBase64Encode()
        {
            return SimSerializationTypeRegistry.Instance.SerializeAndBase64Encode((reg, writer) => reg.Write(writer, this));
        }

        /// <summary>
        /// Reads a snapshot sent by another player. The collectors have kept producing since the
        /// snapshot was taken, so the exposed resources are grown to the receiving sim's time.
        /// </summary>
        public static OpponentBuilderData Base64DecodeAndDeserialize(string base64, RTSBuilderSim sim)
        {
            OpponentBuilderData data = SimSerializationTypeRegistry.Instance.Base64DecodeAndDeserialize(base64,
                (reg, reader) => reg.Read<OpponentBuilderData>(reader));
            if (data != null && sim != null)
            {
                foreach (KeyValuePair<int, RaidableResources> kvp in data.ExposedResourcesByBuilding)
                {
                    kvp.Value.UpdateTo(sim.Now);
                }
            }
            return data;
        }

        #region Serialization
        public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            writer.Write(cVersion);
            registry.Write(writer, User);
            writer.Write(Map != null ? Map.Id : ProtoId.Null);
            registry.WriteList(writer, Buildings);
            writer.Write(WallCard);
            writer.Write(InteriorWallCard);
            writer.WriteList(mNorthWallLines);
            writer.WriteList(mEastWallLines);
            writer.WritePositiveInt32List(ExpansionsClearedIds);
            writer.Write7BitEncodedInt32(GodLevel);
            writer.Write(AssociatedTemple);
            registry.WriteDictionary(writer, ExposedResourcesByBuilding);
        }

        public void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                User = registry.Read<UserInfo>(reader);
                Map = reader.Read<ProtoId>().Proto as ProtoMap;
                Buildings = registry.ReadList<RTSBuilderObject>(reader);
                WallCard = reader.Read(default(RuntimeCardReference));
                InteriorWallCard = reader.Read(default(RuntimeCardReference));
                mNorthWallLines = reader.ReadArray<RTSBuilderSim.WallLine>();
                mEastWallLines = reader.ReadArray<RTSBuilderSim.WallLine>();
                ExpansionsClearedIds = reader.ReadPositiveInt32List(new List<int>());
                GodLevel = reader.Read7BitEncodedInt32();
                AssociatedTemple = reader.Read<ProtoId>();
                ExposedResourcesByBuilding = registry.ReadDictionary<int, RaidableResources>(reader);
            }
        }
        #endregion
    }
}
