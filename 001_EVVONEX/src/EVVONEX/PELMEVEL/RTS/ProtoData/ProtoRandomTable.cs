/*
 * Defines a random loot table proto that is read from binary data and then rolled into results.
 * Load fills in the items, either a total weight or a fixed MaxRoll, a guaranteed flag, and
 * optional card, rarity and star-weight dictionaries. Roll passes the table to a fresh
 * RandomTableRoller, which reads those fields back through the public properties. Two static
 * helpers lay weights out as contiguous half-open ranges and pick entries from them. In exclusive
 * mode they remove each picked entry so it can't be picked again.
 */
namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    using EVVONEX;
    using Core;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// Allows you to specify a group of protos and pick an item based on the random roll. It will either use weights to decide
    /// what to roll, or it will use a fixed roll range and specify two numbers for the minimum to maximum value to roll.
    /// </summary>
    [ProtoDataCategoryName("random_tables")]
    public sealed class ProtoRandomTable : ProtoBase
    {
        /// <summary>
        /// Default upper bound for unweighted rolls. Load replaces MaxRoll only when the table has
        /// no total weight.
        /// </summary>
        public const int cMaxRoll = 1000;

        /// <summary>
        /// A negative value means unweighted. Load overwrites this with the stored total weight.
        /// Both IsWeighted and RandomItemsRoller treat any value of zero or more as a weighted
        /// table.
        /// </summary>
        private int mTotalWeight = -1;

        public string Icon;
        public List<ProtoRandomItem> Items = new List<ProtoRandomItem>();
        public int MaxRoll = cMaxRoll;
        public bool AllItemsGuaranteed;

        // Card Allowances Start.
        private Dictionary<ProtoId, int> mProtoCardAllowances = new Dictionary<ProtoId, int>(ProtoId.Comparer);
        
        private Dictionary<ProtoId, int> mProtoCardRarityAllowances = new Dictionary<ProtoId, int>(ProtoId.Comparer);
        // Card Allowances End

        // Card Star Weights Start.
        private Dictionary<ProtoId, ProtoRandomCardStarWeights> mProtoCardRarityStarWeights = new Dictionary<ProtoId, ProtoRandomCardStarWeights>(ProtoId.Comparer);
        // Card Star Weights End

        public ProtoRandomTable()
        {
        }

        /// <summary>
        /// Returns the same list object as Items, so a change made through either is seen by both.
        /// </summary>
        public List<ProtoRandomItem> mItems { get { return Items; } }

        public bool IsWeighted { get { return mTotalWeight >= 0; } }
        public int TotalWeight { get { return mTotalWeight; } }
        /// <summary>
        /// Each Has check needs a non-null, non-empty dictionary. RandomTableRoller.Roll reads the
        /// matching dictionary only when the check returns true.
        /// </summary>
        public bool HasProtoCardAllowances { get { return mProtoCardAllowances != null && mProtoCardAllowances.Count > 0; } }
        public Dictionary<ProtoId, int> ProtoCardAllowances { get { return mProtoCardAllowances; } }
        public bool HasProtoCardRarityAllowances { get { return mProtoCardRarityAllowances != null && mProtoCardRarityAllowances.Count > 0; } }
        public Dictionary<ProtoId, int> ProtoCardRarityAllowances { get { return mProtoCardRarityAllowances; } }
        
        public Dictionary<ProtoId, ProtoRandomCardStarWeights> ProtoCardRarityStarWeights { get { return mProtoCardRarityStarWeights; } }
        public bool HasProtoCardRarityStarWeights { get { return mProtoCardRarityStarWeights != null && mProtoCardRarityStarWeights.Count > 0; } }
        /// <summary>
        /// Searches the items in order and recurses into nested tables. The first item that is a
        /// chest or a table decides the answer: a nested table's result, null included, is returned
        /// without looking at later items. Returns null when no item is of either type.
        /// </summary>
        public ProtoChest GetFirstChestInTable()
        {
            for (int i = 0; i < Items.Count; i++)
            {
                ProtoRandomItem item = Items[i];
                if (item.Type == ProtoRandomItem.ItemType.chest)
                {
                    return (Items[i].ProtoAsChest);
                }
                else if (item.Type == ProtoRandomItem.ItemType.table)
                {
                    return item.ProtoAsRandomTable.GetFirstChestInTable();
                }
            }
            return null;
        }

		/// <summary>
		/// Returns null for a table with no items; otherwise it returns a new result list.
		/// numRolls, returnTables and rand are passed to the roller, and a null rand makes the
		/// roller use sim.Rand.
		/// </summary>
		public List<RandomItemResult> Roll(RTSBuilderSim sim, int numRolls = 1, bool exclusive = false, bool mustGetNumberOfItems = false, bool returnTables = false, Random rand = null)
		{
			if(Items == null || Items.Count == 0)
			{
				return null;
			}

			// A new roller per call means allowance counts and results never carry over from one
			// call to the next.
			RandomTableRoller roller = new RandomTableRoller(sim, rand);
			roller.ReturnTables = returnTables;
			roller.Roll(this, numRolls);
			return roller.Results;
		}

        /// <summary>
        /// Lays the weights end to end as half-open ranges [min, max), where each min is the
        /// previous max. Example: weights 3, 5, 2 give mins 0, 3, 8 and maxes 3, 8, 10, so a roll
        /// of 8 selects the third entry. A zero weight gives an empty range that no roll can hit.
        /// </summary>
        public static void CalculateRangesFromWeights(List<int> weights, int totalWeight, out List<int> minRanges, out List<int> maxRanges)
		{
            minRanges = new List<int>();
            maxRanges = new List<int>();

            for (int i = 0; i < weights.Count; i++)
            {
                int w = weights[i];
                int minValue = 0;
                if (i > 0)
                {
                    minValue = maxRanges[i - 1];
                }

                minRanges.Add(minValue);

                int maxValue = minValue + w;
                maxRanges.Add(maxValue);
            }
		}

		/// <summary>
		/// Performs a random roll and optionally repeats the roll the desired number of times.
		/// </summary>
		internal static List<T> RandomRoll<T>(Random rand, List<T> possibleResults, List<T> actualResults, int totalWeight, List<int> minRanges, List<int> maxRanges, int numRolls = 1, bool exclusive = false)
		{
            // Create a new available items list so we can remove things from it.
            List<T> availableItems = exclusive ? new List<T>(possibleResults) : possibleResults;
            // Copies the range lists in exclusive mode so that the removals below leave the
            // caller's lists untouched.
            if (exclusive)
            {
                minRanges = new List<int>(minRanges);
                maxRanges = new List<int>(maxRanges);
            }
            bool retry = true;

            // When more rolls are asked for than there are entries, retrying could not end once
            // every entry is taken. So each roll gets a single pass instead, and it may add
            // nothing.
            if (exclusive && numRolls > availableItems.Count)
            {
                retry = false;
            }

			for (int i = 0; i < numRolls; i++)
			{
				int roll = rand.Range(0, totalWeight);
				int actualResultsCount = actualResults.Count;

                if (exclusive && retry)
                {
                    // Keeps drawing until this roll adds a new entry. A removed entry takes its
                    // range with it, so a draw landing there adds nothing. Example: with weights
                    // 3, 5, 2 and a first roll of 4, the middle entry is taken; a second draw of 5
                    // misses and is redrawn until it lands in [0, 3) or [8, 10).
                    while (actualResultsCount == actualResults.Count)
                    {
                        // Walks backwards so RemoveAt(j) does not shift the indices still to be
                        // visited. The range lists shrink alongside it, so each range stays with
                        // its original item.
                        for (int j = availableItems.Count - 1; j >= 0; j--)
                        {
                            if (roll >= minRanges[j] && roll < maxRanges[j])
                            {
                                actualResults.Add(availableItems[j]);
                                if (exclusive)
                                {
                                    availableItems.RemoveAt(j);
                                    minRanges.RemoveAt(j);
                                    maxRanges.RemoveAt(j);
                                }
                            }
                        }

                        // Fresh draw for the next pass; it is ignored once the loop condition sees
                        // a new result.
                        roll = rand.Range(0, totalWeight);
                    }
                }
                else
                {
                    // Single pass per roll. Non-exclusive rolls leave the lists intact, so the
                    // same entry can be picked on several rolls. With contiguous ranges, at most
                    // one entry matches. In exclusive mode without retry, the matched entry is
                    // still removed here.
                    for (int j = availableItems.Count - 1; j >= 0; j--)
                    {
                        if (roll >= minRanges[j] && roll < maxRanges[j])
                        {
                            actualResults.Add(availableItems[j]);
                            if (exclusive)
                            {
                                availableItems.RemoveAt(j);
                                minRanges.RemoveAt(j);
                                maxRanges.RemoveAt(j);
                            }
                        }
                    }
                }
			}

			// The picks are appended to the caller's actualResults list, and that same list is
			// returned.
			return actualResults;
        }

        /// <summary>
        /// Fields are read in a fixed order that must match the writer of the data. Reordering any
        /// read shifts every later field.
        /// </summary>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            Icon = reader.ReadStringOrEmpty();

            // The value read here decides IsWeighted, which in turn decides whether a MaxRoll
            // value follows in the stream.
            mTotalWeight = reader.ReadNoneOrPositiveInt32();
            reader.ReadList(Items);

            // If we're a weighted list, then just use the total weight as the max roll value.
            if(!IsWeighted)
            {
                MaxRoll = reader.ReadPositiveInt32();
            }
            AllItemsGuaranteed = reader.ReadBoolean();

            // Each of the three dictionaries is preceded by a presence flag. When the flag is
            // false, the field keeps the empty dictionary created at construction.
            bool hasData = reader.ReadBoolean();
            if (hasData)
            {
                reader.ReadDictionary(out mProtoCardAllowances);
            }

            hasData = reader.ReadBoolean();
            if (hasData)
            {
                reader.ReadDictionary(out mProtoCardRarityAllowances);
            }
            
            hasData = reader.ReadBoolean();
            if (hasData)
            {
                // Unlike the two reads above, this one passes the existing dictionary and
                // ProtoId.Comparer in, then stores the dictionary that comes back.
                mProtoCardRarityStarWeights = reader.ReadDictionary(r => r.Read<ProtoId>(),
                                                                    r => r.Read<ProtoRandomCardStarWeights>(),
                                                                    mProtoCardRarityStarWeights, ProtoId.Comparer);
            }
        }
	}

    /// <summary>
    /// Attribute added to classes that reference proto random table types
    /// </summary>
    [Conditional("UNITY_EDITOR")]
    [Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
    [System.AttributeUsage(System.AttributeTargets.Property | System.AttributeTargets.Field, AllowMultiple = false)]
    public sealed class ProtoRandomTableReferenceAttribute : ProtoDataReferenceAttribute
    {
    }
}
