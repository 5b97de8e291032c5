namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    using EVVONEX;
    using Core;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// A stateful class that performs a roll on a random table.
    /// </summary>
    public sealed class RandomTableRoller
    {
        #region Tracing
        /// <summary>
        /// Enables or disables TraceBuilder/TraceAddLine messages.
        /// </summary>
        public static bool TraceEnabled = false;
        public static StringBuilder TraceBuilder = new StringBuilder();
        static int gTraceIndent;

        public static void TraceAddIndention()
        {
            if (gTraceIndent <= 0) return;
            TraceBuilder.Append('\t', gTraceIndent);
        }

        public static void TraceIncreaseIndention() { gTraceIndent++; }
        public static void TraceDecreaseIndention() { gTraceIndent--; }

        public static void TraceAddLine(string format, params object[] args)
        {
            TraceAddIndention();
            TraceBuilder.AppendFormat(format, args);
            TraceBuilder.AppendLine();
        }
        #endregion Tracing

        public RTSBuilderSim Sim { get; private set; }
        public Random Rand { get; private set; }
        public ProtoPlayerRank PlayerRank { get; private set; }

        public bool ReturnTables { get; set; }
        
        public List<RandomItemResult> Results { get; private set; }
        public Dictionary<ProtoCard, int> CardAllowances { get; private set; }
        public Dictionary<ProtoCardRarity, int> CardRarityAllowances { get; private set; }

        // For debugging purposes only.
        public ProtoRandomTable DebugRolledRandomTable { get; private set; }
        /// <summary>
        /// The star weights stored under ProtoId.Null act as the fallback for any rarity that has
        /// no entry of its own.
        /// </summary>
        ProtoRandomCardStarWeights mDefaultRandomCardStarWeights;
        Dictionary<ProtoId, ProtoRandomCardStarWeights> mCardRarityToCardStarWeights;

        public RandomTableRoller(RTSBuilderSim sim, Random rand)
        {
            // A null rand falls back to the simulation's own generator, so rolls keep drawing from
            // the simulation's random sequence.
            if (rand == null)
                rand = sim.Rand;

            Sim = sim;
            Rand = rand;
            PlayerRank = sim.PlayerRank;

            ReturnTables = false;
            Results = new List<RandomItemResult>();
        }

        /// <summary>
        /// Performs a main roll on a random table. If this random table contains weights, it will sum up all the weights and then perform a roll within the entire weight range.
        /// Otherwise, it will perform a roll using a set max value, specified in the random table.
        /// </summary>
        public void Roll(ProtoRandomTable table, int numRolls = 1)
        {
            DebugRolledRandomTable = table;

            if (TraceEnabled)
            {
                // Each top-level roll clears the shared static trace buffer, so only the latest
                // roll is kept in it.
                TraceBuilder.Length = 0;
                TraceAddLine("Created roller: Rand={0} PlayerRank={1}, Root={2}", Rand.CurrentSeed.ToString("X16"), PlayerRank.Name, DebugRolledRandomTable.Name);
            }

            if (table.HasProtoCardAllowances)
            {
                // Allowances are cleared only when the new table defines some. A roller reused for
                // a table without allowances keeps the earlier ones.
                if (this.CardAllowances != null)
                    CardAllowances.Clear();

                foreach (var kvp in table.ProtoCardAllowances)
                {
                    var card = (ProtoCard)kvp.Key.Proto;
                    var value = kvp.Value;
                    AddAllowance(card, value);
                }
            }

            if (table.HasProtoCardRarityAllowances)
            {
                if (this.CardRarityAllowances != null)
                    CardRarityAllowances.Clear();

                foreach (var kvp in table.ProtoCardRarityAllowances)
                {
                    var rarity = (ProtoCardRarity)kvp.Key.Proto;
                    var value = kvp.Value;
                    AddAllowance(rarity, value);
                }
            }

            if (table.HasProtoCardRarityStarWeights)
            {
                mCardRarityToCardStarWeights = table.ProtoCardRarityStarWeights;
                // If there is no ProtoId.Null entry, the default stays at whatever it was before,
                // which may be null.
                mCardRarityToCardStarWeights.TryGetValue(ProtoId.Null, out mDefaultRandomCardStarWeights);
            }

            new RandomItemsRoller(this, table).Roll(numRolls);
            DebugRolledRandomTable = null;

            if (TraceEnabled)
            {
                string logString = TraceBuilder.ToString();
                System.Console.WriteLine(logString);
            }
        }

        public bool RollItem(ProtoRandomItem item, bool guaranteed = false)
        {
            int itemQuantity = 0;

            // int.MinValue as the maximum means no range is set, so the minimum is used as a fixed
            // quantity. Guaranteed items also always take the minimum.
            if (!guaranteed && item.ItemQtyMax != int.MinValue)
                itemQuantity = Rand.Range(item.ItemQtyMin, item.ItemQtyMax);
            else
                itemQuantity = item.ItemQtyMin;

            if (itemQuantity == 0)
            {
                return false;
            }

            // The allowance is decremented even for guaranteed items, but their full quantity is
            // still granted.
            int remain = DecrementAllowance(item, itemQuantity);
            if (guaranteed)
            {
                remain = itemQuantity;
            }
            else if (remain <= 0)
            {
                return false;
            }

            int star = item.Star;
            if (item.UsesStar)
            {
                ProtoId cardRarityId = item.CardRarityId;
                star = RollCardStar(star, cardRarityId);
            }

            ProtoRandomItem.ItemType type = item.Type;
            ProtoId protoId = item.ProtoId;
            // A rarity item resolves to one random card of that rarity and is reported as a plain
            // card. No result is produced when the rarity has no cards.
            if (type == ProtoRandomItem.ItemType.card_rarity)
            {
                ProtoCardRarity rarity = item.ProtoAsCardRarity;
                List<ProtoCard> cards = RTSData.LoadedData.GetRarityCards(rarity);
                if (cards == null || cards.Count == 0)
                {
                    return false;
                }

                int index = Rand.Range(0, cards.Count);
                ProtoCard card = cards[index];
                type = ProtoRandomItem.ItemType.card;
                protoId = card.Id;
            }

            Results.Add(new RandomItemResult(protoId, type, remain, item.Value, star, item.Unfusable));
            return true;
        }

        /// <summary>
        /// Returns the star defined on the item when the item has no rarity or the table has no
        /// star weights. An unknown rarity uses the default weights.
        /// </summary>
        private int RollCardStar(int definedCardStar, ProtoId cardRarityId)
        {
            if (cardRarityId.IsNull || mCardRarityToCardStarWeights == null)
                return definedCardStar;

            ProtoRandomCardStarWeights weights;
            if (!mCardRarityToCardStarWeights.TryGetValue(cardRarityId, out weights))
                weights = mDefaultRandomCardStarWeights;

            if (weights == null)
                return definedCardStar;

            int roll = Rand.Range(0, weights.TotalWeight);
            int star = weights.GetStarForRoll(roll);
            return star;
        }

        /// <summary>
        /// Decrements the card allowance, if there is a card allowance for this card.
        /// </summary>
        /// <returns>How many items of the specified type is allowed to roll based on allowances of the fixed value. If 0 is returned, no items are rolled.</returns>
        public int DecrementAllowance(ProtoRandomItem rolledItem, int rolledAmount)
        {
            int result = rolledAmount;

            switch (rolledItem.Type)
            {
                case ProtoRandomItem.ItemType.card:
                    {
                        ProtoCard card = rolledItem.ProtoAsCard;

                        // First we need to check if the rarity matches, since minteger max means "no allowance".
                        rolledAmount = RemoveAllowance((ProtoCardRarity)card.Rarity.Proto, rolledAmount);
                        // The card-specific limit is applied only when the rarity limit left the
                        // amount unchanged. Once a rarity limit has cut the amount, the card limit
                        // is not also subtracted.
                        if (rolledAmount == result)
                        {
                            // Now we check the card itself, if the allowances still match. A card allowance specification overrides a rarity allowance.
                            rolledAmount = RemoveAllowance(rolledItem.ProtoAsCard, rolledAmount);
                        }
                    }
                    break;
            }

            return rolledAmount;
        }

        /// <summary>
        /// Combines both card and card rarity allowance tests.
        /// </summary>
        public bool TestAllowance(ProtoRandomItem item)
        {
            switch (item.Type)
            {
                case ProtoRandomItem.ItemType.card:
                    {
                        ProtoCard card = item.ProtoAsCard;

                        if (!TestAllowance((ProtoCardRarity)card.Rarity.Proto))
                            return false;

                        if (!TestAllowance(item.ProtoAsCard))
                            return false;
                    }
                    break;
            }

            return true;
        }

        private void AddAllowance(ProtoCard card, int amount)
        {
            if (CardAllowances == null)
                CardAllowances = new Dictionary<ProtoCard, int>();

            CardAllowances.Increment(card, amount);
        }

        /// <summary>
        /// Tries to decrement the allowance of the specified card, by the specific amount.
        /// </summary>
        /// <param name="card">The card that needs to roll.</param>
        /// <param name="amount">The amount of items that the loot roller would like to roll.</param>
        /// <returns>How many items of the specified card is allowed to roll based on allowances of the fixed value. If 0 is returned, no items are rolled.</returns>
        private int RemoveAllowance(ProtoCard card, int amount)
        {
            if (CardAllowances == null)
                return amount;

            // int.MinValue comes back when the card has no entry, meaning no limit. A negative
            // result means the request went over the allowance. Example: an allowance of 2 and a
            // request of 5 gives -3, so 5 + -3 = 2 is granted.
            int remainingAllowance = CardAllowances.TryDecrement(card, amount, int.MinValue, false);
            if (remainingAllowance >= 0 || remainingAllowance == int.MinValue)
                return amount;

            amount += remainingAllowance;
            return amount;
        }

        private bool TestAllowance(ProtoCard card)
        {
            if (CardAllowances == null)
                return true;

            int remainingAllowance;
            if (!CardAllowances.TryGetValue(card, out remainingAllowance))
                return true;

            // An allowance that has reached zero or below excludes the item, while an item with no
            // entry always passes.
            return remainingAllowance > 0;
        }

        private void AddAllowance(ProtoCardRarity rarity, int amount)
        {
            if (CardRarityAllowances == null)
                CardRarityAllowances = new Dictionary<ProtoCardRarity, int>();

            CardRarityAllowances.Increment(rarity, amount);
        }

        /// <summary>
        /// Tries to decrement the allowance of the specified rarity, by the specific amount.
        /// </summary>
        /// <param name="rarity">The rarity that needs to roll.</param>
        /// <param name="amount">The amount of items that the loot roller would like to roll.</param>
        /// <returns>How many items of the specified rarity is allowed to roll based on allowances of the fixed value. If 0 is returned, no items are rolled.</returns>
        private int RemoveAllowance(ProtoCardRarity rarity, int amount)
        {
            if (CardRarityAllowances == null)
                return amount;

            int remainingAllowance = CardRarityAllowances.TryDecrement(rarity, amount, int.MinValue, false);
            if (remainingAllowance >= 0 || remainingAllowance == int.MinValue)
                return amount;

            amount += remainingAllowance;
            return amount;
        }

        private bool TestAllowance(ProtoCardRarity rarity)
        {
            if (CardRarityAllowances == null)
                return true;

            int remainingAllowance;
            if (!CardRarityAllowances.TryGetValue(rarity, out remainingAllowance))
                return true;

            return remainingAllowance > 0;
        }

        /// <summary>
        /// Prepares the items for rolling. This will tell us if any items were excluded and a new range should be prepared.
        /// </summary>
        /// <param name="items"></param>
        internal bool PrepareForRoll(List<ProtoRandomItem> items)
        {
            bool itemWasExcluded = false;

            if (CardAllowances != null || CardRarityAllowances != null)
            {
                bool hasExclusions = false;

                foreach (ProtoRandomItem item in items)
                {
                    if (!TestAllowance(item))
                    {
                        item.DynamicExclusion = true;
                        hasExclusions = true;
                    }
                    else
                    {
                        item.DynamicExclusion = false;
                    }
                }

                if (hasExclusions)
                {
                    itemWasExcluded = true;
                }
            }
            else
            {
                foreach (ProtoRandomItem item in items)
                {
                    item.DynamicExclusion = false;
                    item.DynamicMinRange = item.DynamicMaxRange = 0;
                }
            }

            return itemWasExcluded;
        }

        /// <summary>
        /// Fills either the static ranges or the dynamic ranges of the items. With the dynamic
        /// option, excluded items are skipped, so the remaining items pack into a contiguous range
        /// and the returned total counts only them.
        /// </summary>
        public static int CalculateRangesFromWeights(List<ProtoRandomItem> items, bool useDynamicRange)
        {
            int totalWeight = 0;
            ProtoRandomItem previousItem = null;
            int itemIndex = 0;

            for (int i = 0; i < items.Count; i++)
            {
                ProtoRandomItem item = items[i];

                int weight = item.RawDataWeight;
                if (useDynamicRange)
                {
                    if (item.DynamicExclusion)
                        continue;

                    item.DynamicMinRange = 0;
                    if (itemIndex > 0)
                    {
                        item.DynamicMinRange = previousItem.DynamicMaxRange;
                    }

                    item.DynamicMaxRange = item.DynamicMinRange + weight;
                }
                else
                {
                    item.MinRange = 0;
                    if (itemIndex > 0)
                    {
                        item.MinRange = previousItem.MaxRange;
                    }

                    item.MaxRange = item.MinRange + weight;
                }

                totalWeight += weight;

                ++itemIndex;
                previousItem = item;
            }

            return totalWeight;
        }
    }
}
