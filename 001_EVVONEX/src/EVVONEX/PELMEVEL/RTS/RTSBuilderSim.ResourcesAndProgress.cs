/*
 * Turns start-session server data into sim state, and keeps the builder's resource, XP and
 * building bookkeeping. Session payloads set the social counters, trophies, honor from claimed
 * gifts, accumulated thanks and thanking users. Rolled items flow from RollAndGrant into
 * GrantItem, which dispatches by item type to card creation, AddResource, AddPlayerXp, AddGodXP,
 * building placement or a nested chest roll. Resources and ResourceCap are parallel arrays indexed
 * by the integer value of RTSResource. UpdateResourceCaps rebuilds the caps from
 * InitializeResourceCaps plus building storage and rank caps, so it has to run after a rank or
 * building change for AddResource to trim against current limits.
 */
namespace EVVONEX.PELMEVEL.RTS
{
    using EVVONEX.Core;
    using EVVONEX.Core.Math;
    using EVVONEX.Core.Time;
    using EVVONEX.PELMEVEL.RTS.ProtoData;
    using EVVONEX.Stats;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Represents a snapshot, of the entire builder simulation, in time.
    /// 
    /// No other part of the game should be able to meddle with this sim directly, it acts as a 
    /// closed system, and should guard against modifications that violate the proto data. 
    /// </summary>
    public sealed partial class RTSBuilderSim : RTSSimulation
    {
        /// <summary>
        /// Reads the social part of a start-session response. Followers, friends, likes and
        /// comments are overwritten on each call rather than added to earlier sessions. A missing
        /// "num_followers" gives 0.
        /// </summary>
        internal void StartSessionPopulateSocial( Dictionary<string, object> data )
        {
            SessionNumFollowers = data.GetOrDefaultAs( "num_followers", 0L );

            // count friends
            int friends = 0;
            {
                List<object> followed = data.GetOrDefault( "followed", null ) as List<object>;
                // A missing or non-list "followed" value becomes an empty list, so the friend
                // count stays 0.
                foreach ( var obj in followed ?? new List<object>() )
                {
                    // Only dictionary entries whose "mutual" flag is true count as friends. For
                    // example, entries of {mutual:true}, {mutual:false} and a plain string give
                    // one friend.
                    Dictionary<string, object> fdata = obj as Dictionary<string,object>;
                    if ( fdata == null )
                    {
                        continue;
                    }

                    object o;
                    if ( fdata.TryGetValue( "mutual", out o ) && (bool) o)
                    {
                        friends++;
                    }
                }
            }
            SessionNumFriends = friends;

            // get accumulated likes and comments;
            SessionNumLikes = 0;
            // Both counters are reset before the digest is read, so a missing or non-dictionary
            // digest leaves them at zero instead of keeping earlier values.
            SessionNumComments = 0;
            {
                object obj = data.GetOrDefault( "digest", null );
                if ( obj != null )
                {
                    Dictionary<string, object> digest = obj as Dictionary<string,object>;
                    if ( digest != null )
                    {
                        int numLikes = 0;
                        int numComments = 0;
                        digest.TryGetValueAs( "like", out numLikes ); 
                        digest.TryGetValueAs( "comment", out numComments );

                        SessionNumLikes += numLikes;
                        SessionNumComments += numComments;
                    }
                }

            }
        }

        /// <summary>
        /// Tournament data at session start only updates trophies. Whether any were found is not
        /// passed on.
        /// </summary>
        internal void StartSessionPopulateTournamentData( Dictionary<string, object> data )
        {
            ExtractPvpServerInfo( data ); 
        }

        /// <summary>
        /// "claim_gift" carries the number of gifts other players claimed. Each claim grants
        /// PointsForGiftClaim honor: with 3 claims at 10 points, AddResource is asked for 30 honor.
        /// The stat is stored once per call, whatever the count.
        /// </summary>
        internal void StartSessionPopulateAccumulatedGiftClaims( Dictionary<string, object> data )
        {
            if ( data.ContainsKey( "claim_gift" ) )
            {
                object amountData = null;
                data.TryGetValue( "claim_gift", out amountData );
                if ( amountData != null )
                {
                    // The boxed value is unboxed as long first, because unboxing straight to int
                    // is not allowed for a boxed long. The result is then narrowed to int.
                    int numGiftsClaimed = (int)(long) amountData;

                    // AddResource applies the honor cap, so the stored gain can be smaller than
                    // the computed points.
                    AddResource( RTSResource.honor, FixedPointNumber.Create( numGiftsClaimed * RTSData.ProtoGlobals.Social.PointsForGiftClaim ) );
                    this.SimStats.StoreGiftClaimedByOthers();
                }
            }
        }

        /// <summary>
        /// Adds onto AccumulatedThanks rather than replacing it, so each call with the same data
        /// adds PointsForThank per usage again.
        /// </summary>
        internal void StartSessionPopulateAccumulatedFriendUse(Dictionary<string, object> data)
        {
            if (data.ContainsKey("shared_usage"))
            {
                object amountData = null;
                data.TryGetValue("shared_usage", out amountData);
                if (amountData != null)
                {
                    int numGiftsClaimed = (int)(long)amountData;

                    AccumulatedThanks += numGiftsClaimed * RTSData.ProtoGlobals.Social.PointsForThank;
                }
            }
        }

        /// <summary>
        /// Reads the value under "shared_usage" as a list of user-name strings. Each name is added
        /// to AccumulatedThankingUsers at most once.
        /// </summary>
        internal void StartSessionPopulateAccumulatedFriendNames(Dictionary<string, object> data)
        {
            if (data.ContainsKey("shared_usage"))
            {
                object amountData = null;
                data.TryGetValue("shared_usage", out amountData);
                if (amountData != null)
                {
                    List<object> amountDataList = amountData as List<object>;
                    for (int i = 0; i < amountDataList.Count; i++)
                    {
                        // The Contains check keeps names unique across repeated calls. It is a
                        // linear search per name.
                        if (!AccumulatedThankingUsers.Contains((string)amountDataList[i]))
                        {
                            AccumulatedThankingUsers.Add((string)amountDataList[i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears up a battle that was generated but never finished before the session started. It
        /// publishes its PvP attack record, resets the friend card if needed, and finally removes
        /// the battle.
        /// </summary>
        internal void StartSessionHandleLatentGeneratedBattle()
        {
            if ( GeneratedBattle == null )
            {
                return;
            }

            if ( GeneratedBattle.IsPvp )
            {
                // Any failure while publishing is swallowed, so the friend-card reset and
                // RemoveGenerateBattle still run.
                try
                {
                    PublishPvpAttackRecordForIncompleteGeneratedBattle();
                }
                catch ( Exception )
                {
                    // don't let it prevent startup
                }
            }

            // The friend card reference is cleared when no friend card ID is set (-1). It is also
            // cleared when the card is referenced and its shared-usage entry exists but is not
            // Ready.
            if ( Army.FriendCardBFID == -1 || (Army.FriendCardRef.IsNotNull && SharedCardUsageList.ContainsKey( Army.FriendCardBFID ) && !SharedCardUsageList[ Army.FriendCardBFID ].Ready ) )
            {
                Army.FriendCardRef = RuntimeCardReference.Null;
            }

            RemoveGenerateBattle();
        }

        /// <summary>
        /// Returns true only when "pvp" holds a dictionary with a "trophies" entry. The trophies
        /// are written through DirectlySetResource, so no cap, stat or quest event applies.
        /// </summary>
        public bool ExtractPvpServerInfo( Dictionary<string, object> data )
        {
            // Note that we're doing heavier handling than usual. This Extract.. function takes the data structure (from most start-session responses),
            // sees if there's any PvpServerInfo, and if so, assigns it to our sim.

            // set trophies
            object obj = null;
            data.TryGetValue( "pvp", out obj );
            if ( obj != null )
            {
                var pvpData = obj as Dictionary<string, object>;
                // obj is reused as the out target, so after this call it holds the trophies value
                // or null.
                pvpData.TryGetValue( "trophies", out obj );
                if ( obj != null )
                {
                    long trophies = (long) obj;

                    DirectlySetResource( RTSResource.trophies, FixedPointNumber.Create( trophies ) );
                    return true;
                }
            }

            return false;
        }

        //--------------------------------------------------------------------------------
        // XP Logic and Resource Handling
        //--------------------------------------------------------------------------------

        /// <summary>
        /// Returns the current value of a specific resource type
        /// </summary>
        /// 
        public FixedPointNumber GetResourceAmount( RTSResource type)
        {
            // cMaxResources serves as the "none" value and is rejected by name. Any other value
            // indexes Resources directly.
            int id = (int)type;
            if ( type == RTSResource.cMaxResources)
                throw new InvalidDataException("trying to get resource amount for NONE!");
            return Resources[id];
        }

        public FixedPointNumber GetResourceCap(RTSResource type)
        {
            int id = (int)type;
            if (type == RTSResource.cMaxResources)
                throw new InvalidDataException("trying to get resource cap for NONE!");
            return ResourceCap[id];
        }

        /// <summary>
        /// Purchases are limited to the current rank's PurchasableConnectionSlots. For example,
        /// with 5 purchasable and 4 owned, adding 3 leaves 5. Only the upper bound is enforced.
        /// </summary>
        public void AddConnectionSlots( int slotsToAdd )
        {
            mPurchasedConnectionSlots += slotsToAdd;
            var purchasableConnectionSlots = PlayerRank.PurchasableConnectionSlots;
            if( mPurchasedConnectionSlots > purchasableConnectionSlots )
            {
                mPurchasedConnectionSlots = purchasableConnectionSlots;
            }
        }

        /// <summary>
        /// Builds a fresh RTSCardInstanceData for each card-type result and skips every other type.
        /// A null list gives an empty list. AddPlayerXp uses it only for card-gain stats.
        /// </summary>
        public List<RTSCardInstanceData> GetCardResult(List<RandomItemResult> items)
        {
            List<RTSCardInstanceData> consts = new List<RTSCardInstanceData>();
            if (items == null)
            {
                return consts;
            }

            foreach (RandomItemResult itm in items)
            {
                if (itm.Type == ProtoRandomItem.ItemType.card)
                {
                    RTSCardInstanceData newConst = new RTSCardInstanceData(itm.ProtoId);
                    consts.Add(newConst);
                }
            }
            return consts;
        }

        /// <summary>
        /// Grants one rolled item according to its type. ignoreCap only affects resource items, and
        /// pos is only used to place buildings. After the switch, every result except chest and
        /// table types is appended to rolledOutItems when that list is non-null.
        /// </summary>
        public void GrantItem(RandomItemResult item, ref List<RandomItemResult> rolledOutItems, FVector2 pos = default(FVector2), bool ignoreCap = false )
        {
            switch (item.Type)
            {
                case ProtoRandomItem.ItemType.card:
                    {
                        ProtoCard card = item.ProtoId.Proto as ProtoCard;

                        // A non-card proto asserts and grants nothing. Because the append comes
                        // after the switch, the item is still recorded in rolledOutItems.
                        if (card == null)
                        {
                            BFDebug.Assert("bad proto value granted ({0})", item.ProtoId);
                            break;
                        }
                        if (card.IsFakeCard)
                        {
                            break;
                        }

                        Dictionary<string, object> analytics = new Dictionary<string, object>();
                        PopulateBasicStatDetails(analytics);
                        analytics["item"] = card.Id.Name;
                        analytics["qty"] = item.ItemQty;

                        // The star is raised to the card's minimum. The entry appended to
                        // rolledOutItems therefore carries the promoted star, not the rolled one.
                        if (card.MinStars > item.Star)
                        {
                            item.Star = card.MinStars;
                        }

                        // One instance is created per unit of quantity, each with a count of 1.
                        // For example, a quantity of 3 adds three separate instances.
                        for (int i = 0; i < item.ItemQty; i++)
                        {
                            CardManager.AddCardInstance(card.Id, item.Star, 1, 1, item.Unfusable);
                        }

                        // Rarity is matched by its name string. Only these four names, and only
                        // cards that are neither disposable nor XP cards, update
                        // LastRareCardRecieved.
                        if (card.Rarity.Name.Equals("Rare") || card.Rarity.Name.Equals("Heroic") || card.Rarity.Name.Equals("Mythic") || card.Rarity.Name.Equals("Legendary"))
                        {
                            if (!card.IsDisposable && !card.IsXpCard)
                            {
                                LastRareCardRecieved = card.Id;
                            }
                        }
                        break;
                    }
                case ProtoRandomItem.ItemType.resource:
                    {
                        RTSResource resType = item.ProtoAsResource.ResourceType;
                        AddResource( resType, FixedPointNumber.Create( item.ItemQty ), ignoreCap );
                        break;
                    }
                case ProtoRandomItem.ItemType.playerXp:
                    {

                        AddPlayerXp(item.ItemQty);
                        break;
                    }
                // A non-null Value names the god to credit. Without it the current god gets the
                // XP, and nothing happens when there is no current god.
                case ProtoRandomItem.ItemType.godXp:
                    {
                        if (item.Value != null)
                        {
                            AddGodXP(item.Value, item.ItemQty);
                        }
                        else
                        {
                            AddGodXP(item.ItemQty);
                        }
                        break;
                    }
                case ProtoRandomItem.ItemType.building:
                    {
                        FillBuilding(new RuntimeCardReference(item.ProtoId, 1, 1), pos);
                        break;
                    }
                // A chest rolls its table once, non-exclusively, and grants each result through
                // RollAndGrant into the same rolledOutItems. The recorded results are the chest's
                // contents, not the chest. A chest with no table grants nothing.
                case ProtoRandomItem.ItemType.chest:
                    {
                        var protoChest = (ProtoChest)item.ProtoId.Proto;
                        var table = (ProtoRandomTable)protoChest.ChestTableId.Proto;
                        if (table != null)
                        {
                            var chestRolledOutItems = RollAndGrant(table, ref rolledOutItems, 1, false);
                            RTSBuilderEvents.SimEventChestClaimed( this, chestRolledOutItems, protoChest.Id, chestRolledOutItems );
                        }
                        break;
                    }
            }

            // Chests and tables are left out here because their contents are recorded as they are
            // granted.
            if (rolledOutItems != null && item.Type != ProtoRandomItem.ItemType.chest && item.Type != ProtoRandomItem.ItemType.table)
            {
                rolledOutItems.Add(item);
            }
        }

        /// <summary>
        /// Overwrites a resource with no cap check, stats, quest event or clamp. Unlike the other
        /// accessors, it bounds-checks against cMaxBuilderResources.
        /// </summary>
        public void DirectlySetResource(RTSResource type, FixedPointNumber amount)
        {
            var id = (int) type;
            if (id < 0 || id >= cMaxBuilderResources)
            {
                throw new InvalidDataException("trying to set resource NONE!");
            }

            Resources[id] = amount;
        }

        /// <summary>
        /// Returns a new array, so replacing entries in it does not change the sim's Resources.
        /// </summary>
        public FixedPointNumber[] GetCopyOfResources()
        {
            return (FixedPointNumber[]) Resources.Clone();
        }

        /// <summary>
        /// Adds to a resource and trims positive gains to its cap. Gems, ignoreCap, non-positive
        /// amounts and EditorMode bypass the trim. The amount passed on to stats and quests is the
        /// amount actually stored. With cap 1000 and 900 held, adding 300 stores 1000 and reports
        /// 100. With 1000 already held, adding 50 reports 0.
        /// </summary>
        public void AddResource( RTSResource type, FixedPointNumber amount, bool ignoreCap = false )
        {
            var id = (int) type;
            if (type == RTSResource.cMaxResources)
                throw new InvalidDataException("trying to add resource NONE!");

            // Because the check uses >=, a gain that lands exactly on the cap goes through the
            // trimming branch, which gives the same total.
            bool claimingOutsideOfResourceCap = (type != RTSResource.gems)
                                                    && (Resources[id] + amount >= ResourceCap[id])
                                                    && !ignoreCap
                                                    && (amount > FixedPointNumber.Zero);

            Dictionary<string, object> analytics = new Dictionary<string, object>();
            PopulateBasicStatDetails(analytics);

            if (!EditorMode && claimingOutsideOfResourceCap)
            {
                if ( Resources[id] < ResourceCap[id] )
                {
                    amount = ResourceCap[id] - Resources[id];
                    Resources[id] = ResourceCap[id];
                }
                else
                {
                    amount = FixedPointNumber.Zero;
                }
            }
            else
            {
                // Negative amounts reach this branch and are subtracted in full. The clamp below
                // then floors the result at zero.
                Resources[id] += amount;
            }

            this.SimStats.StoreAddResource( type, amount );
            QuestManager.OnEventFired( new EventDescription( "resource", "collect", type.ToString(), amount.ToString() ) );

            // Floors the stored value at zero without changing the reported amount. Holding 20 and
            // adding -50 stores 0 but reports -50.
            Resources[id] = FixedPointNumber.Clamp( Resources[id], FixedPointNumber.Zero, FixedPointNumber.MaxValue );

            analytics["amount_added"] = amount;
            analytics["new_amount"] = this.GetResourceAmount( type );

            LogResourceStats(type, amount);
        }

        /// <summary>
        /// Expends resources.
        /// </summary>
        /// <param name="cost">The amount of gems to expend</param>
        /// <returns>
        /// This function should only be called once the player has confirmed that
        /// they have enough gems.  As such this function does not provide any sort of
        /// error handling and assumes the player has sufficient gems.
        /// </returns>
        public bool ApplyCost( FixedPointNumber cost, int costType )
        {
            // costType is a raw index into Resources. Callers pass the integer value of an
            // RTSResource.
            Dictionary<string, object> analytics = new Dictionary<string, object>();
            PopulateBasicStatDetails(analytics);

            // In dev mode nothing is deducted and no spend quest event fires, but the consume stat
            // and the resource log below still run.
            if ( !DevModeOn)
            {
                // The balance is floored at zero. With 30 held and a cost of 50, 0 remains.
                Resources[ costType ] = FixedPointNumber.Max(FixedPointNumber.Zero, Resources[ costType ] - cost);
                analytics[ "cost" ] = cost.ToInt();
                analytics[ "cost_type" ] = costType;
                analytics[ "new_value" ] = Resources[ costType ].ToInt();
                // After any spend, food regeneration starts if food is below its cap and no
                // RegenFood command is pending. The existence check keeps a single pending regen
                // command.
                if (GetResourceAmount(RTSResource.food) < ResourceCap[cFoodTypeIndex] && !WorldManagerUpdateCommand.DoesCommandExist(WorldManagerUpdateCommand.CommandType.RegenFood, this))
                {
                    DateTime arrivalTime = Now + TimeSpan.FromSeconds(RTSData.ProtoGlobals.FoodRecoveryPeriod);
                    QueueCommand(new WorldManagerUpdateCommand(WorldManagerUpdateCommand.CommandType.RegenFood, arrivalTime), false);
                }

                QuestManager.OnEventFired( new EventDescription( "resource", "spend", ((RTSResource)costType).ToString(), cost.ToString() ) );
            }

            this.SimStats.StoreConsumeResource( (RTSResource) costType, cost );
            LogResourceStats( (RTSResource) costType, cost );
            return true;
        }

        /// <summary>
        /// Forwards only negative amounts, and only for gems, gold, wood and honor. Honor goes to
        /// the Aether spend log.
        /// </summary>
        private void LogResourceStats(RTSResource type, FixedPointNumber amount)
        {
            if (amount < FixedPointNumber.Zero)
            {
                switch (type)
                {
                    case RTSResource.gems:
                        StatsTracking.LogBFEGemSpend(amount.ToInt());
                        break;
                    case RTSResource.gold:
                        StatsTracking.LogBFEGoldSpend(amount.ToInt());
                        break;
                    case RTSResource.wood:
                        StatsTracking.LogBFEWoodSpend(amount.ToInt());
                        break;
                    case RTSResource.honor:
                        StatsTracking.LogBFEAetherSpend(amount.ToInt());
                        break;
                }
            }
        }

		/// <summary>
		/// Rolls the table and then grants each result in roll order, all at the same position. The
		/// returned list is the raw roll. rolledOutItems additionally receives the contents of any
		/// nested chests.
		/// </summary>
		public List<RandomItemResult> RollAndGrant(ProtoRandomTable table, ref List<RandomItemResult> rolledOutItems, int numRolls = 1, bool exclusive = false, FVector2 pos = default(FVector2))
		{
			var items = table.Roll(this, numRolls, exclusive);
		    foreach (RandomItemResult itm in items)
		    {
			    GrantItem(itm, ref rolledOutItems, pos);
		    }
		    return items;
		}

        /// <summary>
        /// Rolls without granting, so a caller can inspect results before granting them, as
        /// AddPlayerXp does for new-card detection.
        /// </summary>
        public List<RandomItemResult> Roll(ProtoRandomTable table, int numRolls = 1, bool exclusive = false, FVector2 pos = default(FVector2))
        {
            var result = table.Roll(this, numRolls, exclusive);
            return result;
        }

        //--------------------------------------------------------------------------------
        // General Utilities
        //--------------------------------------------------------------------------------

        /// <summary>
        /// Adds player exp to the current level
        /// </summary>
        /// <param name="amount"></param>
        public void AddPlayerXp(int amount)
        {
            // Negative XP is ignored.
            if (amount < 0)
            {
                return;
            }
            ProtoPlayerRank oldRank = PlayerRank;
            Dictionary<string, object> analytics = new Dictionary<string, object>();
            PopulateBasicStatDetails(analytics);

            // A total that stays at or below zero, such as adding 0 to 0 XP, changes nothing.
            if (PlayerXp + amount <= 0)
            {
                return;
            }
            PlayerXp += amount;

            // PlayerRank is compared before and after the addition, and a difference means a
            // rank-up. All the rank-up work below runs once per call, even if the XP crosses
            // several ranks.
            ProtoPlayerRank curRank = PlayerRank;
            if (oldRank != curRank)
            {

                ProtoRandomTable rankUpRewardsTable = (ProtoRandomTable) curRank.RewardTableId.Proto;
                List<RandomItemResult> rankUpResults = new List<RandomItemResult>();
                List<RandomItemResult> toInsert = new List<RandomItemResult>();

                //HQ Check
                var oldHqLevel = PlayerRank.Level;
                // If the headquarters has no upgrade target, the method returns here. That skips
                // cap recomputation, the reward roll, the snapshot and the levelup quest event.
                var hq = GetHeadquarters();
                var nextProtoHq = (ProtoBuilding)hq.ProtoBuilding.UpgradeToId.Proto;
                if (null == nextProtoHq)
                {
                    //This means, you are trying to upgrade past max HQ :)
                    return;
                }
                // oldHqLevel is read after PlayerXp changed, so it is the new rank's level. When
                // the next headquarters level is unlocked at that rank, the HQ card is upgraded,
                // and queued commands are processed before the rank-up event fires.
                if (nextProtoHq.RequiredRank <= oldHqLevel)
                {
                    //This is pretty much the same as UpgradeBuilding.
                    var card = CardManager.CardInventory[hq.AssociatedCardIdx];
                    card.Upgrade(this);
                    var freeResource = new List<RandomItemResult>();
                    var toInserts = new List<RandomItemResult>();
                    ProcessCommands();
                    RTSBuilderEvents.SimEventRankUp( this, oldRank, curRank, rankUpResults, toInsert, freeResource, toInserts );
                }
                else
                {
                    RTSBuilderEvents.SimEventRankUp( this, oldRank, curRank, rankUpResults, toInsert, null, null );
                }
                // Caps are rebuilt after any headquarters upgrade, so the new rank's caps and the
                // upgraded storage both count.
                UpdateResourceCaps();

                //grant the reward.
                if ( rankUpRewardsTable != null)
                {
                    // toInsert and rankUpResults were already handed to SimEventRankUp. Entries
                    // added below show up in those same lists after the event has fired.
                    List<RandomItemResult> cache = Roll(rankUpRewardsTable, 1);
                    //Figure out whether the result is a new card.
                    //Do this before calling GrantItem, so the check is correct.
                    List<RandomItemResult> aggregateItems = null;
                    {
                        aggregateItems = new List<RandomItemResult>();
                        for (int i = 0; i < cache.Count; i++)
                        {
                            if (CardManager.GetFirstInstanceofProtoID(cache[i].ProtoId) == null)
                            {
                                toInsert.Add(cache[i]);
                            }
                            GrantItem(cache[i], ref aggregateItems);
                        }
                    }

                    //Stats logging.
                    var consts = GetCardResult(aggregateItems);
                    if (consts.Count != 0)
                    {
                        // The timestamp is whole seconds since the Unix epoch, taken from the wall
                        // clock rather than the sim's Now.
                        var currentTime = TimeUtils.ToMillisecondsSinceUnixEpoch(DateTime.Now) / 1000;
                        foreach (var constInstant in consts)
                        {
                            StatsTracking.LogBFECardGain(constInstant, currentTime, StatsTracking.transactionType.RankUp, null);
                        }
                    }

                    rankUpResults.AddRange(cache);
                }

                SimStats.StatsLogPlayerSnapshot();
                analytics["new_rank"] = curRank.Level;
                QuestManager.OnEventFired( new EventDescription( "levelup", string.Empty, string.Empty, curRank.Level.ToString() ) );
            }
        }

        /// <summary>
        /// Looks up the god proto by name and credits it directly, whether or not it is the current
        /// god.
        /// </summary>
        public void AddGodXP(string name, int amount)
        {
            ProtoGod god = RTSData.LoadedData.GetProtoObject<ProtoGod>(name);
            GodManager.AddXP(god.Id, amount, this);
        }

        public void AddGodXP(int amount)
        {
            if (GetCurrentGod() != null)
            {
                GodManager.AddXP(GetCurrentGod().Id, amount, this);
            }
        }

        /// <summary>
        /// The current-god queries return 0 when no god is current.
        /// </summary>
        public int GetCurrentGodXP()
        {
            ProtoGod god = GetCurrentGod();
            if (god == null)
                return 0;
            return GodManager.GetGodXP(god.Id);
        }

        public int GetCurrentGodXPCumulative()
        {
            ProtoGod god = GetCurrentGod();
            if (god == null)
                return 0;
            return GodManager.GetGodXPCumulative(god.Id);
        }

        public int GetNextGodLevelXP()
        {
            ProtoGod god = GetCurrentGod();
            if (god == null)
                return 0;
            return GodManager.GetNextLevelXP(god.Id);
        }

        /// <summary>
        /// Returns the number of buildings owned whose card belongs to a given category
        /// </summary>
        /// <param name="category">The ProtoId of the category to look for</param>
        public int GetNumBuildingsOfCategory( ProtoId category )
        {
            // Buildings whose card index has no instance, or whose instance has no proto, are not
            // counted.
            int numberOfBuildings = 0;

            foreach ( RTSBuilderObject building in Buildings )
            {
                RTSCardInstanceData buildingsCard = CardManager.GetInstance( building.AssociatedCardIdx );

                if ( buildingsCard != null
                    && buildingsCard.Proto != null && buildingsCard.Proto.Category == category)
                {
                    ++numberOfBuildings;
                }
            }

            return numberOfBuildings;
        }

        public int GetNumBuildingsOfProto(ProtoCard protoCard)
        {
            int numberOfBuildings = 0;

            foreach (RTSBuilderObject building in Buildings)
            {
                RTSCardInstanceData buildingsCard = CardManager.GetInstance(building.AssociatedCardIdx);

                // Compares proto references, so only buildings whose card instance holds this
                // exact proto object count.
                if (buildingsCard != null
                    && buildingsCard.Proto == protoCard)
                {
                    ++numberOfBuildings;
                }
            }

            return numberOfBuildings;
        }

        public int NumUsedInteriorWalls
        {
            get
            {
                // Counts wall segments placed on all four interior sides together.
                return InteriorWallsNorth.Count + InteriorWallsEast.Count + InteriorWallsSouth.Count + InteriorWallsWest.Count;
            }
        }

        /// <summary>
        /// Calls to this method are compiled out unless BF_DEBUG is defined, and its body is empty.
        /// </summary>
        [System.Diagnostics.Conditional("BF_DEBUG")]
        private void LogDataForAutoPopulate()
        {
        }

        /// <summary>
        /// Resets every cap before UpdateResourceCaps adds building storage. Gold, food, wood and
        /// gems start at zero, the defense chest resource gets its configured limit, and everything
        /// else is unlimited. A zero gem cap has no effect because AddResource never trims gems.
        /// </summary>
        private void InitializeResourceCaps()
        {
            for (int i = 0; i < cMaxBuilderResources; ++i)
            {
                // This check comes first, so if the defense chest resource were one of these four
                // it would still start at zero.
                if ( i == cGoldTypeIndex || i == cFoodTypeIndex || i == cWoodTypeIndex || i == cGemTypeIndex )
                {
                    this.ResourceCap[ i ] = FixedPointNumber.Zero;
                }
                else if (i == (int)RTSData.ProtoGlobals.DefenseChestResource.ResourceType)
                {
                    this.ResourceCap[i] = FixedPointNumber.Create(RTSData.ProtoGlobals.DefenseChestResourceLimit);
                }
                else
                {
                    this.ResourceCap[ i ] = FixedPointNumber.MaxValue;
                }
            }
        }

        public void SetFTUEStage(int newStage)
        {
            mFTUEStage = newStage;
        }

        // Returns all the buildings with the given building family.
        public List<RTSBuilderObject> GetBuildingsWithFamily( string family, List<RTSBuilderObject> results = null )
        {
            // Without a caller list, one shared working list is cleared and reused. The next call
            // without a list overwrites what was returned, so callers who keep the result must
            // copy it. A caller-supplied list is appended to and not cleared.
            if (results == null)
            {
                if (mGetBuildingsWithFamilyWorkingMemory == null)
                {
                    mGetBuildingsWithFamilyWorkingMemory = new List<RTSBuilderObject>();
                }
                else
                {
                    mGetBuildingsWithFamilyWorkingMemory.Clear();
                }
                results = mGetBuildingsWithFamilyWorkingMemory;
            }

            for( int i = 0; i < Buildings.Count; ++i )
            {
                RTSBuilderObject building = Buildings[ i ];
                if( building.ProtoBuilding.Family.Equals( family ) )
                {
                    results.Add( building );
                }
            }

            return results;
        }

        public int GetBuildingCountWithTag( int protoUnitTag )
        {
            int count = 0;
            foreach( RTSBuilderObject building in Buildings )
            {
                // Each building's unit proto is expected to cast to ProtoUnit. The tag is an index
                // into its Tags.
                ProtoUnit unit = (ProtoUnit)building.ProtoBuilding.UnitProtoId.Proto;
                if( unit.Tags[ protoUnitTag ] )
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Matches the level-1 building of each building's card, so any level of that card matches
        /// a level-1 id. The level returned is the card instance's Stars, and 0 means none was
        /// found.
        /// </summary>
        public int GetHighestLevelOfBuildingOfTypeHash( ProtoId protoBuildingId )
        {
            int maxLevel = 0;
            foreach ( RTSBuilderObject building in Buildings )
            {
                if ( building == null || building.ProtoBuilding.AssociatedProtoCard == null )
                {
                    continue;
                }

                ProtoBuilding pb = building.ProtoBuilding.AssociatedProtoCard.TryGetBuildingForLevel(1);
                if ( pb.Id == protoBuildingId )
                {
                    var currentLevel = CardManager.GetInstance( building.AssociatedCardIdx ).Stars;
                    if ( currentLevel > maxLevel )
                    {
                        maxLevel = currentLevel;
                    }
                }
            }

            return maxLevel;
        }

        public List<RTSBuilderObject> GetBuildingsOfCapType( ProtoBuilding.CapType capType )
        {
            // The cap type's integer value indexes CapTags, and the resulting tag is matched
            // against FoundationName.
            string baseName = ProtoBuilding.CapTags[ (uint)capType ];
            return GetBuildingsOfCapTag( baseName );
        }

        public List<RTSBuilderObject> GetBuildingsOfCapTag( string capTag )
        {
            List<RTSBuilderObject> ret = new List<RTSBuilderObject>();

            // Scans every sim object in InstanceTable rather than the Buildings list, and returns
            // a new list on each call.
            foreach (KeyValuePair<int, RTSSimObject> kvp in this.InstanceTable )
            {
                var builderObj = kvp.Value;
                if ( builderObj.Proto is ProtoBuilding protoBuilding && protoBuilding.FoundationName == capTag )
                {
                    // add it
                    ret.Add( (RTSBuilderObject) builderObj );
                }
            }

            return ret;
        }

        public List<RTSBuilderObject> GetBuildingsOfLimitId( ProtoId limitId )
        {
            List<RTSBuilderObject> ret = new List<RTSBuilderObject>();

            // A null limit id returns an empty list without scanning.
            if ( limitId.IsNotNull )
            {
                foreach ( KeyValuePair<int, RTSSimObject> kvp in this.InstanceTable )
                {
                    var builderObj = kvp.Value;

                    if ( builderObj.Proto is ProtoBuilding protoBuilding && protoBuilding.BuildLimitId == limitId)
                    {
                        // add it
                        ret.Add( (RTSBuilderObject) builderObj );
                    }
                }
            }

            return ret;
        }

        public List<RTSBuilderObject> GetBuildingsOfProtoId( ProtoId buildingId )
        {
            List<RTSBuilderObject> ret = new List<RTSBuilderObject>();

            foreach ( KeyValuePair<int, RTSSimObject> kvp in this.InstanceTable )
            {
                var builderObj = kvp.Value;

                if ( builderObj.Proto is ProtoBuilding protoBuilding 
                     && protoBuilding.Id == buildingId)
                {
                    // add it
                    ret.Add( (RTSBuilderObject) builderObj );
                }
            }

            return ret;
        }

        public RTSBuilderObject GetBuildingAtCoordinates(FVector2 position)
        {
            foreach (KeyValuePair<int, RTSSimObject> kvp in this.InstanceTable)
            {
                var builderObj = kvp.Value;

                // Requires exact position equality and returns the first match in dictionary
                // enumeration order. It returns null if that match is not a builder object.
                if (builderObj.Position == position)
                {
                    return builderObj as RTSBuilderObject;
                }
            }
            return null;
        }

        public int CountBuildingsOfProtoId( ProtoId buildingID )
        {
            int count = 0;

            foreach ( KeyValuePair<int, RTSSimObject> kvp in this.InstanceTable )
            {
                var builderObj = kvp.Value;

                // Compares the proto id of every sim object, not only buildings.
                if (builderObj.Proto.Id == buildingID)
                {
                    count += 1;
                }
            }

            return count;
        }

        /// <summary>
        /// Rebuilds caps from scratch, so calling it repeatedly does not stack storage. It also
        /// rebuilds BusyBuildings and resets the army's power points from the current rank.
        /// </summary>
        public void UpdateResourceCaps()
        {
            this.InitializeResourceCaps();
            this.BusyBuildings.Clear();

            RTSBuilderObject building;
            var rank = this.PlayerRank;
            Army.MaxPowerPoints = rank.ManaAvailableInBattle;
            Army.StartingPowerPoints = rank.ManaInitialValue;
            for ( int i = 0; i < this.Buildings.Count; i++ )
            {
                building = this.Buildings[ i ];
                // Constructing, clearing and upgrading buildings are busy. An upgrading building
                // still contributes storage, while a constructing one is skipped just below.
                if ( building.Task == RTSBuildingTask.Constructing ||
                    building.Task == RTSBuildingTask.Clearing ||
                    building.Task == RTSBuildingTask.UpgradingBuilding )
                {
                    this.BusyBuildings.Add( building );
                }

                // buildings under construction, and buildings without a card other than the headquarters, add no resource cap.
                if( building.Task == RTSBuildingTask.Constructing )
                {
                    continue;
                }

                // A cardless building adds no storage unless it is the headquarters.
                if( building.AssociatedCardIdx == -1 && !building.ProtoUnit.Tags[ ProtoUnitTag.Headquarters ] )
                {
                    continue;
                }

                foreach ( KeyValuePair<RTSResource, int> pair in building.ProtoBuilding.ResourceStorage )
                {
                    // A producing building does not add storage for the resource it produces, but
                    // its other storage entries still count.
                    if ( building.ProductionRate != 0
                        && building.ProtoBuilding.ProductionResource == pair.Key)
                    {
                        continue;
                    }

                    ResourceCap[(byte)pair.Key] += pair.Value;
                }

                // The headquarters adds the rank's gold, wood and food caps on top of its own
                // storage. For example, rank gold cap 500 plus a storage building with 1000 gives
                // a gold cap of 1500.
                if ( building.ProtoUnit.Tags[ ProtoUnitTag.Headquarters ] )
                {
                    var capped = PlayerRank;
                    ResourceCap[cGoldTypeIndex] += capped.GoldCap;
                    ResourceCap[cWoodTypeIndex] += capped.WoodCap;
                    ResourceCap[cFoodTypeIndex] += capped.FoodCap;
                }
            }

        }

        //--------------------------------------------------------------------------------
        // Calendar Stuff
        //--------------------------------------------------------------------------------

        public bool IsCalendarReadyToAdvanceToNextMonth()
        {
            // The debug offset shifts every calendar check by whole days. Elapsed days are the
            // truncated Days of the span, so 27 days and 23 hours counts as 27.
            var dateTimeToConsider = Now.AddDays( DebugCalendarDayOffset );
            var elapsedDaysSinceMonthStart = (dateTimeToConsider - CalendarRewardMonthStartTime).Days;
            return elapsedDaysSinceMonthStart >= RTSData.ProtoGlobals.DaysInCalendarReward;
        }

        public bool IsCalendarRewardReady()
        {
            return Now.AddDays(DebugCalendarDayOffset) >= CalendarRewardAvailableTime;
        }

        /// <summary>
        /// The first call, while the start is still DateTime.MinValue, starts month 0 at midnight
        /// of the shifted date. Later calls start a new period at today's midnight once
        /// DaysInCalendarReward days have passed, reset the days consumed and increment the month,
        /// which is never wrapped.
        /// </summary>
        public void CalandarRewardMaybeAdvanceToNextMonth()
        {
            var dateTimeToConsider = Now.AddDays( DebugCalendarDayOffset );

            if ( CalendarRewardMonthStartTime == DateTime.MinValue )
            {
                // initialize the first time only. This is how we keep track of time w/o server
                CalendarRewardMonthStartTime = new DateTime( dateTimeToConsider.Year, dateTimeToConsider.Month, dateTimeToConsider.Day );
                CalendarRewardAvailableTime = CalendarRewardMonthStartTime;
                CalendarRewardDaysConsumed = 0;
                CalendarRewardMonth = 0;
            }
            else
            {
                var elapsedDaysSinceMonthStart = (dateTimeToConsider - CalendarRewardMonthStartTime).Days;
                if ( elapsedDaysSinceMonthStart >= RTSData.ProtoGlobals.DaysInCalendarReward )
                {
                    CalendarRewardMonthStartTime = new DateTime( dateTimeToConsider.Year, dateTimeToConsider.Month, dateTimeToConsider.Day );
                    CalendarRewardAvailableTime = CalendarRewardMonthStartTime;
                    CalendarRewardDaysConsumed = 0;
                    ++CalendarRewardMonth;
                } 
            }
        }
        public ProtoRandomTable RetrieveAvailableCalendarReward()
        {
            if (IsCalendarRewardReady())
            {
                // The table name uses the 1-based month and day. Month 0 with 2 days consumed
                // gives "m1d3". When the reward is not ready, the method returns null without
                // looking anything up.
                string resultName = "m" + (CalendarRewardMonth + 1) + "d" + (CalendarRewardDaysConsumed + 1);
                var data = EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.LoadedData.GetProtoObject<ProtoRandomTable>(resultName);
                return data;
            }

            return null;
        }
        //--------------------------------------------------------------------------------
    }
}
