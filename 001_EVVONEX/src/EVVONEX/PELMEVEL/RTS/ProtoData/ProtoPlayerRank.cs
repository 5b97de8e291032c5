/*
 * Prototype for one player rank, read from a binary stream. It covers level and required xp,
 * reward and battle-chest table ids, resource and building caps, attack and opponent-refresh
 * costs, loss caps, deck and hand sizes, mana values, expansion and wall limits, connection slots
 * and battle time. Load fills every value in one fixed sequence, and the getters expose the
 * private ones read-only. Two lookups scan all loaded rank prototypes for the first rank that
 * passes a threshold, returning -1 when none does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Math;

// ReSharper disable InvokeAsExtensionMethod
namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Prototype for each rank a player can obtain in the game.  Defines the number of cards they can carry into battle,
    /// amount of resources they can carry, and mana available initially, possible rewards for leveling up, as well as the required xp
    /// to reach the next player rank level.
    /// </summary>
    [ProtoDataCategoryName("player_ranks")]
    public sealed class ProtoPlayerRank : ProtoBase
    {
        public int Level { get { return mLevel; } }
        public int RequiredXp { get { return mRequiredXp; } }
		public ProtoId RewardTableId { get { return this.mRewardTableId; } }
		
		public List<ProtoId> BattleChestTableIds { get { return this.mBattleChestTableIds; } }

        public int FoodCap { get { return mFoodCap; } }
        public int GoldCap { get { return mGoldCap; } }
        public int WoodCap { get { return mWoodCap; } }

        public int GetBuildingCap(ProtoBuilding.CapType ftype)
        {
            // The enum value is used as a raw index into the six loaded caps, so a CapType whose
            // integer value is outside 0 to 5 throws IndexOutOfRangeException.
            return mBuildingCaps[(int)ftype];
        }

        public string Hint { get { return this.mHint; } }

        public RTSResource AttackResource { get { return this.mResourceId; } }
        public int AttackCost { get { return this.mResourceCost; } }
        public int GoldCostRefreshOpponent { get { return this.mGoldCostRefreshOpponent; } }
        public int WoodCostRefreshOpponent { get { return this.mWoodCostRefreshOpponent; } }
        public int GoldLossCap { get { return this.mGoldLossCap; } }
        public int WoodLossCap { get { return this.mWoodLossCap; } }
		public int XpReward { get { return this.mXpReward; } }
		public int MatchmakingDelta { get { return this.mMatchmakingDelta; } }
		public ProtoId NextPlayerRankId { get; private set; }

		/// <summary>
		/// Walks the loaded ranks in the order GetProtoInstances yields them and returns the Level
		/// of the first rank whose ExpansionLimit is higher than this rank's, or -1 when no rank is
		/// higher. For example, if this rank allows 3 expansions and the ranks seen have limits 3,
		/// 3 and 4, the third rank's level is returned.
		/// </summary>
		public int GetNextPlayerRankExpansionIncrease()
		{
			foreach (ProtoPlayerRank playerRank in RTSData.LoadedData.GetProtoInstances<ProtoPlayerRank>())
			{
				if (playerRank.ExpansionLimit > this.ExpansionLimit)
				{
					return playerRank.Level;
				}
			}
			return -1;
		}

        /// <summary>
        /// Returns the level of the first player rank whose deck contains the given slot.
        /// Returns -1 if the lock slot is greater than the max deck size.
        /// </summary>
        public static int GetBattleDeckSlotUnlockRank(int lockSlot)
        {
            // The comparison is strict, so slots count from zero. With decks of 4, 5 and 6 cards
            // at levels 1, 2 and 3, slot 4 first fits at level 2 and slot 6 gives -1.
            foreach (ProtoPlayerRank playerRank in RTSData.LoadedData.GetProtoInstances<ProtoPlayerRank>())
            {
                if (playerRank.NumberOfCardsInDeck > lockSlot)
                {
                    return playerRank.Level;
                }
            }

            return -1;
        }
		
		#region Properties
        public int NumberOfCardsInDeck;
        public int NumberOfConsumableCardsInHand;
        public int StarLimitDeck;
        public int StarLimitTown;

        public FixedPointNumber ManaAvailableInBattle;
        public FixedPointNumber ManaInitialValue;

        public int ExpansionLimit;
        public int InteriorWallCap;

        public int ConnectionSlots = 0;
        public int PurchasableConnectionSlots = 0;

        public int BattleTime = 0;

        public List<int> CardsRewardedByBuildings = new List<int>();
        public List<int> CardsRewardedByBuildingsWeights = new List<int>();
		
		#endregion

		#region Internal
		public ProtoPlayerRank() : base()
		{
			// Starts as ProtoId.Null, so a rank that has not been loaded reports no next rank.
			NextPlayerRankId = ProtoId.Null;
		}

		public override void Load(BinaryReader reader)
		{
			// The reads below must follow the writer's field order one to one. Related values are
			// spread out: GoldCap and WoodCap come long after FoodCap, and ManaInitialValue long
			// after ManaAvailableInBattle. Grouping them here would misread the stream.
			base.Load(reader);
            mLevel = reader.Read7BitEncodedInt32();
            mRequiredXp = reader.Read7BitEncodedInt32();
			this.mRewardTableId = reader.Read<ProtoId>();
			this.mFoodCap = reader.Read7BitEncodedInt32();
			this.mHint = reader.ReadString();
			for (int i = 0; i < this.mBuildingCaps.Length; i++)
			{
				this.mBuildingCaps[i] = reader.Read7BitEncodedInt32();
			}
            // The resource is stored as its integer value and cast straight to RTSResource.
            mResourceId = (RTSResource)reader.Read7BitEncodedInt32();
            mResourceCost = reader.Read7BitEncodedInt32();
            mGoldLossCap = reader.Read7BitEncodedInt32();
            mWoodLossCap = reader.Read7BitEncodedInt32();
            mXpReward = reader.Read7BitEncodedInt32();
			NextPlayerRankId = reader.Read<ProtoId>();
            ManaAvailableInBattle = reader.Read<FixedPointNumber>();
            // ReadList is handed the current list and its return value replaces the field, the
            // same pattern used for the battle-chest ids below.
            CardsRewardedByBuildings = reader.ReadList(CardsRewardedByBuildings);
            CardsRewardedByBuildingsWeights = reader.ReadList(CardsRewardedByBuildingsWeights);
            NumberOfCardsInDeck = reader.Read7BitEncodedInt32();
            NumberOfConsumableCardsInHand = reader.Read7BitEncodedInt32();
            StarLimitDeck = reader.Read7BitEncodedInt32();
            StarLimitTown = reader.Read7BitEncodedInt32();
			this.mBattleChestTableIds = reader.ReadList(this.mBattleChestTableIds);
            this.mGoldCap = reader.Read7BitEncodedInt32();
			this.mWoodCap = reader.Read7BitEncodedInt32();
            this.ManaInitialValue = reader.Read<FixedPointNumber>();
            this.mMatchmakingDelta = reader.Read7BitEncodedInt32();
            this.ConnectionSlots = reader.Read7BitEncodedInt32();
            this.PurchasableConnectionSlots = reader.Read7BitEncodedInt32();
			this.ExpansionLimit = reader.Read7BitEncodedInt32();
            this.InteriorWallCap = reader.Read7BitEncodedInt32();
            this.BattleTime = reader.Read7BitEncodedInt32();
            this.mGoldCostRefreshOpponent = reader.Read7BitEncodedInt32();
            this.mWoodCostRefreshOpponent = reader.Read7BitEncodedInt32();
        }
		#endregion

		#region Private
		private ProtoId mRewardTableId = ProtoId.Null;
		private int mLevel;
        private int mRequiredXp;
        private string mHint;
        private int mResourceCost;
        private int mGoldCostRefreshOpponent;
        private int mWoodCostRefreshOpponent;
		private int mGoldLossCap;
        private int mWoodLossCap;
        private int mXpReward;

		/// <summary>
		/// The 500 caps and cMaxResources hold only until Load runs, which overwrites all four.
		/// </summary>
		private int mFoodCap = 500;
        private int mGoldCap = 500;
        private int mWoodCap = 500;
        /// <summary>
        /// Its length of six sets how many building caps Load reads, regardless of the data, and
        /// which CapType values GetBuildingCap accepts.
        /// </summary>
        private int[] mBuildingCaps = new int[6];
        private RTSResource mResourceId = RTSResource.cMaxResources;

		private int mMatchmakingDelta;
		private List<ProtoId> mBattleChestTableIds = new List<ProtoId>();
        #endregion
    }
	
	#region Reference
#pragma warning disable 0649
	
    /// <summary>
    /// The Conditional attributes keep uses of this attribute in compiled metadata only when
    /// UNITY_EDITOR or BF_PROTO_RAWDATA_SERIALIZATION is defined.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    [System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
    public sealed class ProtoPlayerRankReferenceAttribute : ProtoDataReferenceAttribute
    {
        public ProtoPlayerRankReferenceAttribute()
        {
        }
    }

#pragma warning restore 0649
	#endregion
}
