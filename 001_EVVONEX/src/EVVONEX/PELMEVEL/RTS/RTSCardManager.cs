/*
 * Keeps a player's card collection as a dictionary from inventory index to card instance, and
 * answers queries over that inventory and over the loaded card data. Cards enter through
 * AddCardInstance, which hands out the next index, and leave through SellCard or
 * DeleteCardInstance, which may credit the sell resource to the simulation. UpdateCardPipCache and
 * UpdateBuildingsReadyToBuild rebuild cached lists of cards ready for upgrade or placement, and of
 * building cards that can still be built. The IsAny… and count queries only read those caches, so
 * their answers hold only as of the last rebuild. Save and Load persist the caps, the index
 * counter, the inventory and the consumable limit, and PostDeserialize must then rebind the
 * simulation.
 */
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Stats;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Owns the card inventory of one builder simulation and the derived readiness caches; most
    /// methods read player level, buildings or resources through mSimulation, so it must be set
    /// before they are called.
    /// </summary>
    public sealed class RTSCardManager : IRegisteredSerializable
    {
        /// <summary>
        /// Stays null after the parameterless constructor until PostDeserialize assigns it;
        /// AddCardInstance, SellCard, the cache updates and CanPlaceCard all dereference it.
        /// </summary>
        public RTSBuilderSim mSimulation;
        /// <summary>
        /// Each key equals the mInventoryIdx that AddCardInstance stored on the instance, so
        /// lookups by index and the instance's own field agree.
        /// </summary>
        private Dictionary<int, RTSCardInstanceData> mCardInventory = new Dictionary<int, RTSCardInstanceData>();

        /// <summary>
        /// Only Load sets the base cap in this class; InventoryCap adds the increases collected by
        /// IncreaseInventoryCap on top of it.
        /// </summary>
        private int mBaseInventoryCap;
        private int mAddedInventoryCap;
        /// <summary>
        /// Counter for the next inventory key; it only goes up, so indices freed by selling or
        /// deleting are not handed out again, and Load restores it as saved.
        /// </summary>
        private int mNextIdx;
        /// <summary>
        /// Starts at 1 and is otherwise only changed by Load.
        /// </summary>
        private int mMaxConsumablesCanTakeIntoBattle = 1;

        /// <summary>
        /// Inventory indices of owned cards judged upgradable by the last UpdateCardPipCache;
        /// IsCardReadyForUpgrade searches this list linearly.
        /// </summary>
        private List<int> mCardsReadyForUpgradeCache = new List<int>();
        /// <summary>
        /// Per card defining tag, how many owned cards were counted as upgradable; a tag is present
        /// only when its count is at least one.
        /// </summary>
        private Dictionary<ProtoCard.Tags, int> mCategoriesReadyForUpgradeCache = new Dictionary<ProtoCard.Tags, int>(ProtoCard.TagsComparer);
        /// <summary>
        /// Per unit defining tag, how many owned unit cards can upgrade plus how many unowned,
        /// visible unit cards have their unlocking building at the required level.
        /// </summary>
        private Dictionary<int, int> mUnitCategoriesReadyForUpgradeCache = new Dictionary<int, int>();
        /// <summary>
        /// Inventory indices of unplaced building cards whose foundation cap type still has room
        /// under the player's rank cap.
        /// </summary>
        private List<int> mCardsReadyForPlacementCache = new List<int>();
        /// <summary>
        /// Per cap type, the number of cards ready for placement, clipped to the free slots left
        /// under the rank cap.
        /// </summary>
        private Dictionary<ProtoBuilding.CapType, int> mCategoriesReadyForPlacementCache = new Dictionary<ProtoBuilding.CapType, int>(ProtoBuilding.CapTypeComparer);
        /// <summary>
        /// Level-one building cards that still have room under their build limit, rebuilt by
        /// UpdateBuildingsReadyToBuild and read by the building-availability queries.
        /// </summary>
        private List<ProtoCard> mBuildingsAvailableToPlace = new List<ProtoCard>();

        /// <summary>
        /// Leaves mSimulation null; PostDeserialize is what assigns it on this path.
        /// </summary>
        public RTSCardManager() { }

        public RTSCardManager(RTSBuilderSim sim)
        {
            mSimulation = sim;
        }

        /// <summary>
        /// Returns the live dictionary rather than a copy, so callers that add or remove entries
        /// directly skip the index assignment and the StatsTracking invalidation done by the
        /// methods here.
        /// </summary>
        public Dictionary<int, RTSCardInstanceData> CardInventory
        {
            get { return mCardInventory; }
        }

        public int BaseInventoryCap
        {
            get { return mBaseInventoryCap; }
        }

        public int AddedInventoryCap
        {
            get { return mAddedInventoryCap; }
        }

        public int NextIdx
        {
            get { return mNextIdx; }
        }

        public int MaxConsumablesAllowedInBattle
        {
            get { return mMaxConsumablesCanTakeIntoBattle; }
        }

        /// <summary>
        /// Effective capacity: the saved base cap plus every positive increase applied since.
        /// </summary>
        public int InventoryCap
        {
            get { return mBaseInventoryCap + mAddedInventoryCap; }
        }

        /// <summary>
        /// Builds a new instance from a card proto, clamps and applies its star level and sublevel,
        /// stores it, records collection stats and may pick a temple god. The proto behind protoId
        /// must be a ProtoCard or the cast throws.
        /// </summary>
        public void AddCardInstance(ProtoId protoId, int starLevel = -1, int sublevel = -1, int count = 1, bool unfusable = false)
        {
            ProtoCard protoCard = (ProtoCard)(protoId.Proto);
            RTSCardInstanceData cardInstance = new RTSCardInstanceData(protoId);
            // Clamps into [MinStars, MaxStars]; with MinStars 1 and MaxStars 5, the default -1
            // becomes 1 and a request for 9 becomes 5.
            if (starLevel < (protoCard.MinStars))
                starLevel = protoCard.MinStars;
            if (starLevel > (protoCard.MaxStars))
                starLevel = protoCard.MaxStars;
            // A star level of zero or below after clamping leaves the instance at whatever star
            // level its constructor gave it.
            if (starLevel > 0)
            {
                cardInstance.SetStar(starLevel, mSimulation);
            }
            cardInstance.Unfusable = unfusable;
            // Sublevel is applied only for positive values, so the default -1 keeps the
            // constructor's sublevel.
            if (sublevel > 0)
                cardInstance.SetSublevel(sublevel);

            // The index overload assigns mInventoryIdx and stores the instance; everything after
            // this runs with the card already in the inventory.
            AddCardInstance(cardInstance);

            // Only collectible cards count toward the cards-collected stat.
            if (cardInstance.Proto.TagBits[(int)ProtoCard.Tags.collectible])
            {
                mSimulation.SimStats.StoreCardsCollected(1);
            }

            // When no god is active yet, the first god in loaded data whose signature battle card
            // is this card becomes the temple god; the break stops at that first match.
            if (mSimulation.GetCurrentGod() == null)
            {
                IList<ProtoBase> templeGodList = RTSData.LoadedData.GetProtoInstances<ProtoGod>();

                for (int i = 0; i < templeGodList.Count; i++)
                {
                    if (((ProtoGod)templeGodList[i]).SignatureGodBattleCardId.IsNotNull
                        && ((ProtoGod)templeGodList[i]).SignatureGodBattleCardId.Equals(protoCard.Id))
                    {
                        mSimulation.SwitchTemple((ProtoGod)templeGodList[i]);
                        break;
                    }
                }
            }
            // Raised for every added card, after any temple switch, so listeners see the final
            // inventory and god.
            RTSBuilderEvents.SimEventCodexChanged(mSimulation);
            StatsTracking.InvalidateDistinctCards();
        }

        /// <summary>
        /// Stores an already built instance under the next free index and advances the counter; any
        /// index the instance carried before is overwritten.
        /// </summary>
        public void AddCardInstance(RTSCardInstanceData cid)
        {
            // An instance with no index yet is dropped without being stored when the key mNextIdx
            // is already taken, so it is not placed over an existing entry.
            if (cid.mInventoryIdx == -1 && mCardInventory.ContainsKey(mNextIdx))
                return;

            cid.mInventoryIdx = mNextIdx;
            mNextIdx++;
            mCardInventory[cid.mInventoryIdx] = cid;
            StatsTracking.InvalidateDistinctCards();
        }

        /// <summary>
        /// Sells the card at idx by crediting its SellValue to the configured sell resource and
        /// then removing it; an unknown index does nothing.
        /// </summary>
        public void SellCard(int idx)
        {
            if (mCardInventory.ContainsKey(idx))
            {
                RTSCardInstanceData cid = mCardInventory[idx];

                mSimulation.AddResource(RTSData.ProtoGlobals.CardSellResource.ResourceType, cid.SellValue.ToFixedPointNumber(), false);
                StatsTracking.InvalidateDistinctCards();
                mCardInventory.Remove(idx);
            }
        }

        /// <summary>
        /// False for an unknown index or for a card still tied to an instance in the world
        /// (mAssociatedInstanceId other than -1); true only for a known, unattached card.
        /// </summary>
        public bool CanDeleteCardInstance(int idx)
        {
            if (!mCardInventory.ContainsKey(idx))
                return false;

            if (mCardInventory[idx].mAssociatedInstanceId != -1)
                return false;

            return true;
        }

        /// <summary>
        /// Linear scan that counts exact proto matches only; promoted versions that merely share a
        /// base card are not counted.
        /// </summary>
        public int GetCountOfCardsOfProtoId(ProtoId Id)
        {
            int count = 0;
            foreach (KeyValuePair<int, RTSCardInstanceData> kvp in CardInventory)
            {
                var cid = kvp.Value;

                if (cid.Proto.Id == Id)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Chooses what DeleteCardInstance pays out: only Sell credits a resource, while Destroy
        /// and Disenchant both remove the card with nothing credited, since the switch has no
        /// Disenchant case.
        /// </summary>
        public enum DeleteMode
        {
            Destroy,
            Sell,
            Disenchant,
        }

        /// <summary>
        /// Removes the instance under its own mInventoryIdx and pays out according to deleteMode; a
        /// null instance is ignored.
        /// </summary>
        public void DeleteCardInstance(RTSCardInstanceData instance, DeleteMode deleteMode = DeleteMode.Sell)
        {
            if (instance == null)
                return;

            mCardInventory.Remove(instance.mInventoryIdx);
            switch (deleteMode)
            {
                case DeleteMode.Destroy:
                    break;
                case DeleteMode.Sell:
                    mSimulation.AddResource(RTSData.ProtoGlobals.CardSellResource.ResourceType, FixedPointNumber.Create(instance.SellValue), false);
                    break;
            }
            StatsTracking.InvalidateDistinctCards();
        }

        /// <summary>
        /// Index-based form; an index not in the inventory is ignored before any payout.
        /// </summary>
        public void DeleteCardInstance(int idx, DeleteMode deleteMode = DeleteMode.Sell)
        {
            if (!mCardInventory.ContainsKey(idx))
                return;

            DeleteCardInstance(mCardInventory[idx], deleteMode);
        }

        /// <summary>
        /// Returns null when idx is not in the inventory.
        /// </summary>
        public RTSCardInstanceData GetInstance(int idx)
        {
            RTSCardInstanceData data = null;
            mCardInventory.TryGetValue(idx, out data);
            return data;
        }

        /// <summary>
        /// Returns the first exact proto match in dictionary enumeration order, which is not a
        /// documented order, or null if none is owned.
        /// </summary>
        public RTSCardInstanceData GetFirstInstanceofProtoID(ProtoId id)
        {
            foreach (KeyValuePair<int, RTSCardInstanceData> kvp in CardInventory)
            {
                var cid = kvp.Value;

                if (cid.Proto.Id == id)
                {
                    return cid;
                }
            }

            return null;
        }

        /// <summary>
        /// Like GetFirstInstanceofProtoID but also matches cards whose BaseCardId is id, so
        /// promoted versions of the card are found too.
        /// </summary>
        public RTSCardInstanceData GetFirstInstanceofProtoIDOrPromotedVersions(ProtoId id)
        {
            foreach (KeyValuePair<int, RTSCardInstanceData> kvp in CardInventory)
            {
                var cid = kvp.Value;

                if (cid.Proto.Id == id || cid.Proto.BaseCardId == id)
                {
                    return cid;
                }
            }

            return null;
        }

        /// <summary>
        /// Appends matches, by exact id or by base card id, to results without clearing it, so
        /// callers can pass a reused list; a new list is made when results is null.
        /// </summary>
        public List<RTSCardInstanceData> GetAllInstancesOfProtoID(ProtoId id, List<RTSCardInstanceData> results = null)
        {
            if (results == null)
                results = new List<RTSCardInstanceData>();

            foreach (KeyValuePair<int, RTSCardInstanceData> kvp in CardInventory)
            {
                var cid = kvp.Value;

                if (cid.Proto.Id == id || cid.Proto.BaseCardId.Equals(id))
                {
                    results.Add(cid);
                }
            }
            return results;
        }

        /// <summary>
        /// Owned cards carrying the tag that are either non-collectible or whose defining tag is
        /// spell; collectible non-spell cards are left out even when they carry the tag.
        /// </summary>
        public List<RTSCardInstanceData> GetUnlockedCardsWithTag(ProtoCard.Tags tag, List<RTSCardInstanceData> results = null)
        {
            if (results == null) results = new List<RTSCardInstanceData>();
            foreach (KeyValuePair<int, RTSCardInstanceData> kvp in CardInventory)
            {
                var cid = kvp.Value;

                if (cid.Proto.TagBits[(int)tag])
                {
                    if (!cid.Proto.TagBits[(int)ProtoCard.Tags.collectible]
                        || cid.Proto.GetProtoCardDefiningTag() == ProtoCard.Tags.spell)
                    {
                        results.Add(cid);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Exact proto id matches only, appended to results.
        /// </summary>
        public List<RTSCardInstanceData> GetUnlockedCardsWithProtoId(ProtoId id, List<RTSCardInstanceData> results = null)
        {
            if (results == null) results = new List<RTSCardInstanceData>();

            foreach (KeyValuePair<int, RTSCardInstanceData> kvp in CardInventory)
            {
                var cid = kvp.Value;

                if (cid.Proto.Id.Equals(id))
                {
                    results.Add(cid);
                }
            }

            return results;
        }

        /// <summary>
        /// Every owned card with the collectible tag, including duplicate copies of the same proto.
        /// </summary>
        public List<RTSCardInstanceData> GetAllUnlockedPlayableCards(List<RTSCardInstanceData> results = null)
        {
            if (results == null) results = new List<RTSCardInstanceData>();
            foreach (KeyValuePair<int, RTSCardInstanceData> kvp in CardInventory)
            {
                var cid = kvp.Value;
                if (cid.Proto.TagBits[(int)ProtoCard.Tags.collectible])
                {
                    results.Add(cid);
                }
            }
            return results;
        }

        /// <summary>
        /// Keeps one instance per proto id among owned collectible cards, skipping pinned god cards
        /// and flare cards. A copy replaces the kept one when it has a higher promotion level, or
        /// equal promotion and more stars, or equal promotion and stars and a higher sublevel. For
        /// two copies with 3 stars and sublevels 2 and 4, the sublevel-4 copy is kept whichever
        /// comes first.
        /// </summary>
        public List<RTSCardInstanceData> GetAllBestUnlockedPlayableCards(List<RTSCardInstanceData> results = null)
        {
            if (results == null) results = new List<RTSCardInstanceData>();

            Dictionary<ProtoId, RTSCardInstanceData> uniqueCards = new Dictionary<ProtoId, RTSCardInstanceData>();

            foreach (KeyValuePair<int, RTSCardInstanceData> kvp in CardInventory)
            {
                var cid = kvp.Value;

                if (cid.Proto.IsPinnedGodCard || cid.Proto.IsFlareCard) continue;

                if (cid.Proto.TagBits[(int)ProtoCard.Tags.collectible])
                {
                    if (uniqueCards.ContainsKey(cid.Proto.Id))
                    {
                        var prevBestCid = uniqueCards[cid.Proto.Id];

                        if (cid.Proto.PromotionLevel > prevBestCid.Proto.PromotionLevel ||
                            (prevBestCid.Proto.PromotionLevel == cid.Proto.PromotionLevel && cid.Stars > prevBestCid.Stars) ||
                            (prevBestCid.Proto.PromotionLevel == cid.Proto.PromotionLevel && cid.Stars == prevBestCid.Stars && cid.GetSublevel() > prevBestCid.GetSublevel()))
                        {
                            uniqueCards[cid.Proto.Id] = cid;
                        }
                    }
                    else
                    {
                        uniqueCards.Add(cid.Proto.Id, cid);
                    }
                }
            }

            // Output order follows the dictionary's enumeration, not any ranking.
            foreach (var kvp in uniqueCards)
            {
                results.Add(kvp.Value);
            }
            return results;
        }

        /// <summary>
        /// Owned cards that are both collectible and disposable.
        /// </summary>
        public List<RTSCardInstanceData> GetAllUnlockedDisposableCards(List<RTSCardInstanceData> results = null)
        {
            if (results == null) results = new List<RTSCardInstanceData>();

            foreach (KeyValuePair<int, RTSCardInstanceData> kvp in CardInventory)
            {
                var cid = kvp.Value;

                if (cid.Proto.TagBits[(int)ProtoCard.Tags.collectible]
                    && cid.Proto.IsDisposable)
                {
                    results.Add(cid);
                }
            }
            return results;
        }

        /// <summary>
        /// Owned spell cards whose defining tag equals tag; non-spell cards never match, whatever
        /// their tags.
        /// </summary>
        public List<RTSCardInstanceData> GetUnlockedPlayableCardsWithTag(ProtoCard.Tags tag, List<RTSCardInstanceData> results = null)
        {
            if (results == null) results = new List<RTSCardInstanceData>();
            foreach (KeyValuePair<int, RTSCardInstanceData> kvp in CardInventory)
            {
                var cid = kvp.Value;

                if (tag == cid.Proto.GetProtoCardDefiningTag() && cid.Proto.IsSpellCard)
                {
                    results.Add(cid);
                }
            }

            return results;
        }

        /// <summary>
        /// Owned flare cards, with no collectible check.
        /// </summary>
        public List<RTSCardInstanceData> GetFlareCards(List<RTSCardInstanceData> results = null)
        {
            if (results == null) results = new List<RTSCardInstanceData>();

            foreach (KeyValuePair<int, RTSCardInstanceData> kvp in CardInventory)
            {
                var cid = kvp.Value;

                if (cid.Proto.IsFlareCard)
                {
                    results.Add(cid);
                }
            }

            return results;
        }

        /// <summary>
        /// Owned unit cards whose associated ability summons a unit carrying unitTag, which indexes
        /// that unit's tag bits; cards whose ability summons nothing are skipped.
        /// </summary>
        public List<RTSCardInstanceData> GetUnlockedPlayableUnitCardsWithTag(int unitTag, List<RTSCardInstanceData> results = null)
        {
            if (results == null) results = new List<RTSCardInstanceData>();

            foreach (KeyValuePair<int, RTSCardInstanceData> kvp in CardInventory)
            {
                var cid = kvp.Value;

                if (cid.Proto.IsUnitCard)
                {
                    ProtoAbility ability = cid.GetAssociatedProtoAbility();
                    ProtoUnit summonedUnit = ability.SummonedUnit;
                    if (summonedUnit == null)
                        continue;
                    if (summonedUnit.Tags[unitTag])
                    {
                        results.Add(cid);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Reads loaded card data rather than the inventory. A card passes when its defining tag
        /// equals tag and it is either non-collectible, or collectible while tag is spell.
        /// </summary>
        public List<ProtoCard> GetAllCardsWithTag(ProtoCard.Tags tag, List<ProtoCard> results = null)
        {
            if (results == null) results = new List<ProtoCard>();
            List<ProtoCard> allCardsWithTag = RTSData.LoadedData.CardTagToProto[(int)tag];
            foreach (ProtoCard card in allCardsWithTag)
            {
                if (!card.TagBits[(int)ProtoCard.Tags.collectible]
                    || (card.TagBits[(int)ProtoCard.Tags.collectible] && tag == ProtoCard.Tags.spell))
                {
                    if (tag == card.GetProtoCardDefiningTag())
                        results.Add(card);
                }
            }
            return results;
        }

        /// <summary>
        /// All collectible protos from loaded data; the list is already keyed by the collectible
        /// tag, and the check repeats that condition.
        /// </summary>
        public List<ProtoCard> GetAllPlayableCards(List<ProtoCard> results = null)
        {
            if (results == null) results = new List<ProtoCard>();

            List<ProtoCard> allCardsWithTag = RTSData.LoadedData.CardTagToProto[(int)ProtoCard.Tags.collectible];
            foreach (ProtoCard card in allCardsWithTag)
            {
                if (card.TagBits[(int)ProtoCard.Tags.collectible])
                {
                    results.Add(card);
                }
            }
            return results;
        }

        /// <summary>
        /// Collectible protos from loaded data whose defining tag is exactly tag, not merely one of
        /// their tags.
        /// </summary>
        public List<ProtoCard> GetAllPlayableCardsWithTag(ProtoCard.Tags tag, List<ProtoCard> results = null)
        {
            if (results == null) results = new List<ProtoCard>();
            List<ProtoCard> allCardsWithTag = RTSData.LoadedData.CardTagToProto[(int)tag];
            foreach (ProtoCard card in allCardsWithTag)
            {
                if (card.TagBits[(int)ProtoCard.Tags.collectible]
                    && tag == card.GetProtoCardDefiningTag())
                {
                    results.Add(card);
                }
            }

            return results;
        }

        /// <summary>
        /// Unit protos from loaded data whose level-1 ability summons a unit with unitTag; cards
        /// without a level-1 ability, or whose ability summons nothing, are skipped.
        /// </summary>
        public List<ProtoCard> GetAllPlayableUnitCardsWithTag(int unitTag, List<ProtoCard> results = null)
        {
            if (results == null) results = new List<ProtoCard>();
            List<ProtoCard> allCardsWithTag = RTSData.LoadedData.CardTagToProto[(int)ProtoCard.Tags.unit];
            foreach (ProtoCard card in allCardsWithTag)
            {
                if (card.IsUnitCard)
                {
                    ProtoAbility pa = card.TryGetAbilityForLevel(1);
                    if (pa == null)
                        continue;
                    ProtoUnit pu = pa.SummonedUnit;
                    if (pu != null)
                    {
                        if (pu.Tags[unitTag])
                        {
                            results.Add(card);
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Adds to the extra capacity; zero and negative increases are ignored, so the cap never
        /// shrinks through this method.
        /// </summary>
        public void IncreaseInventoryCap(int increase)
        {
            if (increase <= 0)
                return;

            mAddedInventoryCap += increase;
        }

        /// <summary>
        /// Rebuilds all upgrade and placement caches in three passes. First, owned cards that can
        /// upgrade. Second, unowned, visible unit cards whose unlocking building is high enough.
        /// Third, unplaced building cards per cap type with free room. Queries such as
        /// IsCardReadyForUpgrade see stale data until this runs again after inventory, building or
        /// rank changes.
        /// </summary>
        public void UpdateCardPipCache()
        {
            // Fresh collections replace the old ones, so nothing from an earlier run carries over.
            mCardsReadyForUpgradeCache = new List<int>();
            mCategoriesReadyForUpgradeCache = new Dictionary<ProtoCard.Tags, int>();
            mUnitCategoriesReadyForUpgradeCache = new Dictionary<int, int>();

            mCardsReadyForPlacementCache = new List<int>();
            mCategoriesReadyForPlacementCache = new Dictionary<ProtoBuilding.CapType, int>();

            foreach (KeyValuePair<int, RTSCardInstanceData> kvp in CardInventory)
            {
                var cid = kvp.Value;

                bool valid = true;
                // validUpgrade starts true and is cleared for unit cards with no upgrade target.
                // validProtoUnit and validBuilding build on it to gate the per-instance upgrade
                // block below.
                bool validUpgrade = true;
                // A unit card whose unit has no upgrade target cannot be upgraded and is excluded.
                if (cid.Proto.IsUnitCard)
                {
                    ProtoUnit card = cid.GetAssociatedProtoUnit();
                    if (card.UpgradeToId.IsNull)
                        validUpgrade = false;
                }
                bool validProtoUnit = validUpgrade && valid;

                // When the card is tied to a building that has an upgrade target, the target's
                // required rank is checked. Headquarters compare against the rank level derived
                // from player XP; other buildings compare against GetPlayerLevel.
                bool hqRankPass = true;
                RTSBuilderObject bldg = mSimulation.InstanceTable.GetBuildingByInstanceID(cid.mAssociatedInstanceId);
                if (bldg != null && bldg.ProtoBuilding.UpgradeToId.IsNotNull)
                {
                    if (bldg.ProtoUnit.Tags[ProtoUnitTag.Headquarters])
                    {
                        if (((ProtoBuilding)bldg.ProtoBuilding.UpgradeToId.Proto).RequiredRank > RTSData.LoadedData.GetPlayerRankForXp(mSimulation.PlayerXp).Level)
                        {
                            hqRankPass = false;
                        }
                    }
                    else if (((ProtoBuilding)bldg.ProtoBuilding.UpgradeToId.Proto).RequiredRank > mSimulation.GetPlayerLevel())
                    {
                        hqRankPass = false;
                    }
                }
                bool validBuilding = validProtoUnit && hqRankPass;

                if (validBuilding)
                {
                    // Defining tag used for the per-category counts; cMaxCount is treated as
                    // having no category and is not counted.
                    ProtoCard.Tags buildingTag = cid.Proto.GetProtoCardDefiningTag();
                    if (cid.Proto.IsUnitCard)
                    {
                        ProtoUnit upgradeProto = cid.GetAssociatedProtoUnit();
                        if (upgradeProto.UpgradeToId.IsNull) break;

                        // From here on, upgradeProto is the unit the card would upgrade into, and
                        // its defining tag chooses which building gates the upgrade.
                        upgradeProto = (ProtoUnit)upgradeProto.UpgradeToId.Proto;
                        int protoUnitTag = upgradeProto.GetProtoUnitDefiningTag();

                        List<RTSBuilderObject> buildings;
                        bool upgradeBuildingAvailable = false;
                        // Hero upgrades need the simulation's associated temple to have at least
                        // the target's required level in stars.
                        if (protoUnitTag == ProtoUnitTag.Hero)
                        {
                            RTSBuilderObject templeBuilding = mSimulation.InstanceTable.GetBuildingByInstanceID(mSimulation.AssociatedTemple);
                            if (templeBuilding != null && templeBuilding.ProtoBuilding.Stars >= upgradeProto.RequiredLevel)
                            {
                                upgradeBuildingAvailable = true;
                            }
                        }
                        else if (protoUnitTag == ProtoUnitTag.Myth)
                        {
                            // Sorted ascending by stars, so buildings[0] is the one with the
                            // fewest stars, and that is the one compared with the required level.
                            buildings = mSimulation.GetBuildingsWithFamily("headquarters");
                            if (buildings.Count > 0)
                            {
                                if (buildings.Count > 1) buildings.Sort(delegate (RTSBuilderObject a, RTSBuilderObject b)
                                { return a.ProtoBuilding.Stars.CompareTo(b.ProtoBuilding.Stars); });

                                if (buildings[0].ProtoBuilding.Stars >= upgradeProto.RequiredLevel)
                                {
                                    upgradeBuildingAvailable = true;
                                }
                            }
                        }
                        else if (protoUnitTag == ProtoUnitTag.Mortal)
                        {
                            // The loop leaves blacksmith holding the last building in the list,
                            // and only that one is compared with the required level.
                            buildings = mSimulation.GetBuildingsWithFamily("blacksmith");
                            if (buildings.Count > 0)
                            {
                                RTSBuilderObject blacksmith = null;
                                for (int i = 0; i < buildings.Count; i++)
                                    blacksmith = buildings[i];
                                if (blacksmith != null && blacksmith.ProtoBuilding.Stars >= upgradeProto.RequiredLevel)
                                {
                                    upgradeBuildingAvailable = true;
                                }
                            }
                        }

                        // Only a card whose gating building qualifies is recorded; the
                        // per-unit-tag and per-card-tag counts each rise by one.
                        if (upgradeBuildingAvailable)
                        {
                            mUnitCategoriesReadyForUpgradeCache.Increment<int>(protoUnitTag, 1);
                            mCardsReadyForUpgradeCache.Add(cid.mInventoryIdx);
                            if (buildingTag != ProtoCard.Tags.cMaxCount)
                                mCategoriesReadyForUpgradeCache.Increment<ProtoCard.Tags>(buildingTag, 1);
                        }
                    }
                    else
                    {
                        // Non-unit cards that passed the checks are recorded directly, with spell
                        // cards counted under the spell tag instead of their defining tag.
                        if (cid.Proto.IsSpellCard)
                            buildingTag = ProtoCard.Tags.spell;
                        mCardsReadyForUpgradeCache.Add(cid.mInventoryIdx);
                        if (buildingTag != ProtoCard.Tags.cMaxCount)
                            mCategoriesReadyForUpgradeCache.Increment<ProtoCard.Tags>(buildingTag, 1);
                    }
                }
            }

            // Second pass, over unit cards in loaded data. Those already owned, and those whose UX
            // is hidden, are skipped. The rest only add to the per-unit-tag counts and never to
            // the card list.
            List<ProtoCard> cards = GetAllCardsWithTag(ProtoCard.Tags.unit);
            for (int i = 0; i < cards.Count; i++)
            {
                if (GetFirstInstanceofProtoID(cards[i].Id) != null
                    || ((ProtoCardUX)cards[i].UxId.Proto).mHidden)
                {
                    continue;
                }

                bool valid = true;
                bool validUpgrade = true;
                bool validProtoUnit = validUpgrade && valid;

                if (validProtoUnit)
                {
                    bool upgradeBuildingAvailable = false;

                    // Uses the level-1 unit's required level, compared against the building that
                    // gates that unit tag.
                    ProtoUnit protoUnit = cards[i].GetProtoForLvl(1) as ProtoUnit;
                    int protoUnitTag = protoUnit.GetProtoUnitDefiningTag();

                    List<RTSBuilderObject> buildings;
                    if (protoUnitTag == ProtoUnitTag.Hero)
                    {
                        RTSBuilderObject templeBuilding = mSimulation.InstanceTable.GetBuildingByInstanceID(mSimulation.AssociatedTemple);
                        if (templeBuilding != null && templeBuilding.ProtoBuilding.Stars >= protoUnit.RequiredLevel)
                        {
                            upgradeBuildingAvailable = true;
                        }
                    }
                    else if (protoUnitTag == ProtoUnitTag.Myth)
                    {
                        // Myth units here are gated by the myth barracks family, sorted ascending
                        // so the lowest-star barracks decides.
                        buildings = mSimulation.GetBuildingsWithFamily("myth_barracks");
                        if (buildings.Count > 0)
                        {
                            if (buildings.Count > 1) buildings.Sort(delegate (RTSBuilderObject a, RTSBuilderObject b)
                            { return a.ProtoBuilding.Stars.CompareTo(b.ProtoBuilding.Stars); });

                            if (buildings[0].ProtoBuilding.Stars >= protoUnit.RequiredLevel)
                            {
                                upgradeBuildingAvailable = true;
                            }
                        }
                    }
                    else if (protoUnitTag == ProtoUnitTag.Mortal)
                    {
                        buildings = mSimulation.GetBuildingsWithFamily("blacksmith");
                        if (buildings.Count > 0)
                        {
                            RTSBuilderObject blacksmith = null;
                            for (int j = 0; j < buildings.Count; j++)
                                blacksmith = buildings[j];
                            if (blacksmith != null && blacksmith.ProtoBuilding.Stars >= protoUnit.RequiredLevel)
                            {
                                upgradeBuildingAvailable = true;
                            }
                        }
                    }

                    if (upgradeBuildingAvailable)
                    {
                        mUnitCategoriesReadyForUpgradeCache.Increment<int>(protoUnitTag, 1);
                    }
                }
            }

            // Third pass: for each cap type with free room, count unplaced building cards whose
            // foundation maps to that cap type. With a rank cap of 5 and 3 buildings already
            // built, capLimit is 2; four matching cards add four indices to the placement list but
            // record a category count of min(4, 2) = 2.
            ProtoPlayerRank playerRank = RTSData.LoadedData.GetPlayerRankForXp(mSimulation.PlayerXp);
            for (int i = 0; i < ProtoBuilding.CapTags.Length; ++i)
            {
                ProtoBuilding.CapType capType = (ProtoBuilding.CapType)i;
                int before = mSimulation.GetBuildingsOfCapType(capType).Count;
                int rankCap = playerRank.GetBuildingCap((ProtoBuilding.CapType)(i));

                if (before < rankCap)
                {
                    int capLimit = rankCap - before;
                    int valid = 0;

                    foreach (KeyValuePair<int, RTSCardInstanceData> kvp in CardInventory)
                    {
                        var cid = kvp.Value;

                        // Cards already tied to a placed building are not candidates for
                        // placement.
                        if (cid.mAssociatedInstanceId != -1)
                            continue;

                        if (!cid.Proto.IsBuildingCard)
                            continue;

                        ProtoBuilding soulbinding = cid.GetAssociatedProtoBuilding();
                        if (soulbinding == null)
                            continue;

                        // The foundation name of the card's building decides which cap type it
                        // competes for.
                        ProtoBuilding.CapType soulBuildingType = ProtoBuilding.GetCapTypeFromString(soulbinding.FoundationName);

                        if (soulBuildingType == capType)
                        {
                            valid++;
                            mCardsReadyForPlacementCache.Add(cid.mInventoryIdx);
                        }
                    }

                    if (valid > 0)
                    {
                        // Each cap type is visited once per run, so Add never meets an existing
                        // key.
                        mCategoriesReadyForPlacementCache.Add(capType, System.Math.Min(valid, capLimit));
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds mBuildingsAvailableToPlace from all building protos in loaded data, keeping
        /// level-one buildings that still have room under their build limit at the current player
        /// level.
        /// </summary>
        public void UpdateBuildingsReadyToBuild()
        {
            List<ProtoCard> results = GetAllCardsWithTag(ProtoCard.Tags.building);
            List<ProtoCard> availableCards = new List<ProtoCard>();
            for (int i = 0; i < results.Count; i++)
            {
                ProtoCard soulbinderCard = results[i];
                ProtoBuilding soulbinderBuilding = soulbinderCard.GetProtoForLvl(1) as ProtoBuilding;

                // Only protos whose level-1 building has exactly one star are considered.
                if (soulbinderBuilding != null && soulbinderBuilding.Stars == 1)
                {
                    // Check for building limits.
                    int playerLevel = mSimulation.GetPlayerLevel();

                    // count stays 0 when there is no build limit, so such buildings are never
                    // listed. With a limit of 3 for the player's level and 1 already built, count
                    // is 2 and the card is kept.
                    int count = 0;
                    ProtoId lid = soulbinderBuilding.BuildLimitId;
                    if (lid.IsNotNull)
                    {
                        count = ((ProtoBuildLimits)lid.Proto).BuildingLimitForLevel(playerLevel);
                        int before = mSimulation.GetBuildingsOfLimitId(lid).Count;
                        count -= before;
                    }

                    if (count > 0)
                    {
                        availableCards.Add(results[i]);
                    }
                }
            }

            // The new list replaces the old one only after it is fully built.
            mBuildingsAvailableToPlace = availableCards;
        }

        /// <summary>
        /// Answers from the last UpdateCardPipCache by inventory index; a card added since then
        /// reads as not ready.
        /// </summary>
        public bool IsCardReadyForUpgrade(RTSCardInstanceData cid)
        {
            return mCardsReadyForUpgradeCache.Contains(cid.mInventoryIdx);
        }

        public bool IsCardReadyForUpgrade(int cardInventoryIndex)
        {
            return mCardsReadyForUpgradeCache.Contains(cardInventoryIndex);
        }

        public bool IsAnyCardReadyForUpgrade { get { return mCardsReadyForUpgradeCache.Count > 0; } }

        /// <summary>
        /// True when at least one card of the tag was counted, since the cache holds only positive
        /// counts.
        /// </summary>
        public bool IsAnyCardOfTypeReadyForUpgrade(ProtoCard.Tags cardType)
        {
            return mCategoriesReadyForUpgradeCache.ContainsKey(cardType);
        }

        /// <summary>
        /// Count from the last cache rebuild, or 0 when the tag has no entry.
        /// </summary>
        public int NumberOfCardsReadyForUpgrade(ProtoCard.Tags cardType)
        {
            if (IsAnyCardOfTypeReadyForUpgrade(cardType))
            {
                return mCategoriesReadyForUpgradeCache[cardType];
            }

            return 0;
        }

        /// <summary>
        /// Includes the unowned unit counts added by the second cache pass, not only owned cards.
        /// </summary>
        public bool IsAnyUnitOfTypeReadyForUpgrade(int protoUnitTag)
        {
            return mUnitCategoriesReadyForUpgradeCache.ContainsKey(protoUnitTag);
        }

        /// <summary>
        /// Compares against each available card's level-1 building foundation name; true on the
        /// first match.
        /// </summary>
        public bool IsAnyBuildingOfTypeReadyForBuilding(string foundationName)
        {
            foreach (var proto in mBuildingsAvailableToPlace)
            {
                if (((ProtoBuilding)proto.GetProtoForLvl(1)).FoundationName == foundationName)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when any cap type had both free room and at least one matching unplaced card at the
        /// last rebuild.
        /// </summary>
        public bool IsAnyCardReadyForPlacement { get { return mCategoriesReadyForPlacementCache.Count > 0; } }

        public bool IsAnyCardOfTypeReadyForPlacement(ProtoBuilding.CapType capType)
        {
            return mCategoriesReadyForPlacementCache.ContainsKey(capType);
        }

        public bool IsAnyBuildingAvailableToBuild { get { return mBuildingsAvailableToPlace.Count > 0; } }

        public int GetCountOfBuildingsAvailableToBuild()
        {
            return mBuildingsAvailableToPlace.Count;
        }

        /// <summary>
        /// Checked live rather than from the caches. Placement is refused when the card's category
        /// limit is reached, when its own use limit is reached for the player's level, or when the
        /// card is exclusive to a god other than the current one.
        /// </summary>
        public bool CanPlaceCard(RTSCardInstanceData cardData)
        {
            int playerLevel = mSimulation.GetPlayerLevel();
            ProtoCard proto = cardData.Proto;

            // The category limit counts every building in that category, while the use limit below
            // counts only buildings of this exact proto.
            if (proto.Category.Proto is ProtoBuildLimits category)
            {
                // Check for building limits.
                int maxForLevel = category.BuildingLimitForLevel(playerLevel);
                int current = mSimulation.GetNumBuildingsOfCategory(proto.Category);
                if (current >= maxForLevel) return false;
            }

            // Check for category limits.
            if (proto.UseLimit.Proto is ProtoBuildLimits limit)
            {
                int maxForLevel = limit.BuildingLimitForLevel(playerLevel);
                int current = mSimulation.GetNumBuildingsOfProto(proto);
                if (current >= maxForLevel) return false;
            }

            // For a god-exclusive card the current god must equal GodExclusiveTo; when no god is
            // active the check fails unless Equals treats null as a match.
            if (proto.IsGodExclusive && !proto.GodExclusiveTo.Equals(mSimulation.GetCurrentGod()))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts from owned building cards via GetUnlockedCardsWithTag, then removes those outside
        /// limit's category. Unless ignoreBuildingReqs is set, it also removes those over their
        /// category or use limits. Temple-family cards and cards without a foundation are always
        /// removed. Sorting is optional.
        /// </summary>
        public List<RTSCardInstanceData> GetSortedPlaceableBuildings(bool ignoreBuildingReqs, ProtoBuildLimits limit = null, bool Sort = false)
        {
            List<RTSCardInstanceData> buildingCard = GetUnlockedCardsWithTag(ProtoCard.Tags.building);
            // Walks backward so RemoveAt does not shift entries that are still to be visited.
            for (int i = buildingCard.Count - 1; i >= 0; i--)
            {
                ProtoCard proto = buildingCard[i].Proto;

                // With a limit given, only cards whose category is that limit's id remain.
                if (limit != null && proto.Category != limit.Id)
                {
                    buildingCard.RemoveAt(i);
                    continue;
                }

                if (ignoreBuildingReqs == false)
                {
                    int playerLevel = mSimulation.GetPlayerLevel();
                    // Check for building limits.
                    if (proto.Category.Proto is ProtoBuildLimits category)
                    {
                        int maxForLevel = category.BuildingLimitForLevel(playerLevel);
                        int current = mSimulation.GetNumBuildingsOfCategory(proto.Category);

                        if (current >= maxForLevel)
                        {
                            buildingCard.RemoveAt(i);
                            continue;
                        }
                    }

                    // Check for category limits.
                    if (proto.UseLimit.Proto is ProtoBuildLimits buildLimit)
                    {
                        int maxForLevel = buildLimit.BuildingLimitForLevel(playerLevel);
                        int current = mSimulation.GetNumBuildingsOfProto(proto);
                        if (current >= maxForLevel)
                        {
                            buildingCard.RemoveAt(i);
                            continue;
                        }
                    }
                }

                // Runs even when ignoreBuildingReqs is true, so temples and foundation-less
                // buildings are never returned.
                ProtoBuilding PB = buildingCard[i].GetAssociatedProtoBuilding();
                if (PB.Family.Contains("temple") || string.IsNullOrEmpty(buildingCard[i].GetAssociatedProtoBuilding().FoundationName))
                {
                    buildingCard.RemoveAt(i);
                }
            }

            if (Sort)
            {
                // Unplaced cards (mAssociatedInstanceId -1) sort before placed ones. Then cards
                // order by proto id, and within one proto by stars and then sublevel, all
                // ascending; two unplaced copies of one proto with 2 and 3 stars come out as the
                // 2-star first.
                buildingCard.Sort(delegate (RTSCardInstanceData x, RTSCardInstanceData y)
                {
                    if (x.mAssociatedInstanceId == -1 && y.mAssociatedInstanceId != -1) return (-1).CompareTo(1);
                    if (y.mAssociatedInstanceId == -1 && x.mAssociatedInstanceId != -1) return 1.CompareTo(-1);
                    if (x.Proto.Id.Equals(y.Proto.Id))
                    {
                        if (x.Stars == y.Stars)
                        {
                            return x.GetSublevel().CompareTo(y.GetSublevel());
                        }
                        else
                        {
                            return x.Stars.CompareTo(y.Stars);
                        }
                    }
                    else
                    {
                        return x.Proto.Id.CompareTo(y.Proto.Id);
                    }
                });
            }
            return buildingCard;
        }

        #region Serialization

        /// <summary>
        /// Must run after Load: rebinds the simulation and passes it to every stored instance. A
        /// simulation that is not a builder simulation leaves mSimulation null and raises a debug
        /// assert.
        /// </summary>
        public void PostDeserialize(RTSSimulation sim)
        {
            mSimulation = sim as RTSBuilderSim;

            foreach (var kvp in CardInventory) kvp.Value.PostDeserialize(sim);

            if (mSimulation == null)
                BFDebug.Assert("mSimulation == null");
        }

        /// <summary>
        /// Version written first by Save and checked by Load; fields added later must go after the
        /// existing ones and be read only for versions that include them.
        /// </summary>
        private const ushort cVersion = 1;

        /// <summary>
        /// Field order here is the format: version, base cap, added cap, next index, inventory
        /// dictionary, then the consumable limit as a 7-bit encoded int. Load reads them back in
        /// the same order.
        /// </summary>
        public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            writer.Write(cVersion);
            writer.Write(mBaseInventoryCap);
            writer.Write(mAddedInventoryCap);
            writer.Write(mNextIdx);
            registry.WriteDictionary<int, RTSCardInstanceData>(writer, mCardInventory);

            writer.Write7BitEncodedInt32(mMaxConsumablesCanTakeIntoBattle);
        }

        /// <summary>
        /// Reads fields in the order Save wrote them; for a stream whose version is below 1,
        /// nothing is read and the current values remain.
        /// </summary>
        public void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            ushort v = reader.ReadVersion(cVersion);
            if (v >= 1)
            {
                mBaseInventoryCap = reader.ReadInt32();
                mAddedInventoryCap = reader.ReadInt32();
                mNextIdx = reader.ReadInt32();
                mCardInventory = registry.ReadDictionary<int, RTSCardInstanceData>(reader);

                // Entries whose card id is null are dropped after reading. They are collected
                // first because removing from a dictionary while enumerating it throws.
                List<int> invalidKeys = new List<int>();
                foreach (var kvp in mCardInventory)
                {
                    if (kvp.Value.CardId.IsNull)
                    {
                        invalidKeys.Add(kvp.Key);
                    }
                }

                foreach (var key in invalidKeys)
                {
                    mCardInventory.Remove(key);
                }
                // Read last, after the inventory, matching the 7-bit encoding Save used.
                mMaxConsumablesCanTakeIntoBattle = reader.Read7BitEncodedInt32();
            }
        }
        #endregion
    }
}
