/*
 * Keeps lifetime statistics for one player of a builder simulation: sessions, battles, gem, gift
 * and in-app spending, cards, resources and social actions. It also stores them in a versioned
 * binary format. The Store methods add to counters, and most of them then call
 * StatsLogPlayerSnapshot, which builds a table from these counters and from live values read from
 * the attached RTSBuilderSim. Session tracking depends on call order. StoreLastSessionInfo closes
 * the current session into the "last" fields before StoreThisSessionInfo overwrites them, and
 * StatsLogLastSessionDuration clears the last-session id so the next close can be recorded. Save
 * writes the fields in a fixed order, Load reads them back gated by the stored version, and
 * PostDeserialize then reattaches the sim.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
	public sealed class SimStats : IRegisteredSerializable
	{
		/// <summary>
		/// Static, so one setting covers every instance; both LogServer overloads check it.
		/// </summary>
		public static bool ServerLoggingEnabled;

		/// <summary>
		/// Set by the sim constructor or by PostDeserialize. After the parameterless constructor it
		/// stays null until PostDeserialize runs, and StatsLogPlayerSnapshot asserts and returns
		/// early while it is null.
		/// </summary>
		private RTSBuilderSim mSim;
		
		private string mSessionId;
		private DateTime mSessionStartTime;

		/// <summary>
		/// A non-null value means a closed session is waiting to be logged. It acts as a latch:
		/// StoreLastSessionInfo will not overwrite it until StatsLogLastSessionDuration sets it
		/// back to null.
		/// </summary>
		private string mLastSessionId;
		private DateTime mLastSessionStartTime;
		private DateTime mLastSessionFinalActionTime;

		/// <summary>
		/// Sum in whole seconds of every closed session that had a session id, added by
		/// StoreLastSessionInfo.
		/// </summary>
		private int mTotalSessionLength;
		private int mTotalSessions;
		/// <summary>
		/// Counts only sessions whose start falls on a different calendar day than the previously
		/// recorded session start, so several logins on one day count once.
		/// </summary>
		private int mUniqueLogInDays;
		private int mNumPVPBattlesFought;
		private int mNumPVEBattlesFought;
		private int mNumPVPBattlesWon;
		private int mNumPVEBattlesWon;
		private int mGemsSpentOnSpeedUps;
		private int mGemsPurchased;
		private int mTotalGiftsPurchased;
		private int mTotalGiftsGiven;
		private int mTotalGiftsReceived;
		private int mTotalGiftsClaimedByOthers;
		/// <summary>
		/// Unlike the resource totals below, this has no initializer and starts at the type's
		/// default value rather than FixedPointNumber.Zero.
		/// </summary>
		private FixedPointNumber mIAPCurrencySpent;
		private int mIAPTransactionCnt;
		private int mTotalCardsCollected;
		private int mTotalXPUsed;
		private int mTotalChestsOpened;
		private int mTotalFriendCardsUsed;
		private int mTotalThanksReceived;
		private int mTotalGamefeedLikes;
		private int mTotalGamefeedShared;
		private int mTotalCardsFused;
		private int mTotalConsumableCardsUsed;
        private int mTotalFindPVPOpponents;
        private int mTotalGuildsJoined;
        private int mTotalGuildChatSent;
		private FixedPointNumber mTotalGoldCollected = FixedPointNumber.Zero;
		private FixedPointNumber mTotalGoldConsumed = FixedPointNumber.Zero;
		private FixedPointNumber mTotalWoodCollected = FixedPointNumber.Zero;
		private FixedPointNumber mTotalWoodConsumed = FixedPointNumber.Zero;
		private FixedPointNumber mTotalFoodCollected = FixedPointNumber.Zero;
		private FixedPointNumber mTotalFoodConsumed = FixedPointNumber.Zero;
		private FixedPointNumber mTotalGemsConsumed = FixedPointNumber.Zero;

		/// <summary>
		/// Keyed by unit prototype, with its value summed per prototype. Load replaces this
		/// instance with whatever ReadDictionary produces.
		/// </summary>
		private Dictionary<ProtoData.ProtoId, int> mUnitsTakenToBattle;

		/// <summary>
		/// Written first by Save and compared by Load. Any field appended to Save needs this raised
		/// and a matching "version &gt;= n" block added at the end of Load.
		/// </summary>
		private const ushort cVersion = 12;

		public SimStats()
		{
			// The dictionary uses ProtoId.Comparer for key equality instead of the default
			// comparer.
			mUnitsTakenToBattle = new Dictionary<ProtoId, int>(ProtoId.Comparer);
		}

		public SimStats(RTSBuilderSim sim) : this()
		{
			mSim = sim;
		}

		/// <summary>
		/// Because of the Conditional attributes, calls to this method, including evaluation of
		/// their arguments, are removed from builds that define neither UNITY_EDITOR nor
		/// SERVER_WRAPPER.
		/// </summary>
		[Conditional("UNITY_EDITOR"), Conditional("SERVER_WRAPPER")]
		private static void LogServer(string format, params object[] args)
		{
			if (ServerLoggingEnabled)
			{
			}
		}

		[Conditional("UNITY_EDITOR"), Conditional("SERVER_WRAPPER")]
		private static void LogServer(string message)
		{
			if (ServerLoggingEnabled)
			{
			}
		}
		
		public int GemsPurchased
		{
			get { return mGemsPurchased; }
		}

		public int TotalGiftsPurchased
		{
			get { return mTotalGiftsPurchased; }
		}

		public int TotalGiftsGiven
		{
			get { return mTotalGiftsGiven; }
		}

		public int TotalGiftsReceived
		{
			get { return mTotalGiftsReceived; }
		}

		public int TotalGiftsClaimedByOthers
		{
			get { return mTotalGiftsClaimedByOthers; }
		}

		public FixedPointNumber IAPCurrencySpent
		{
			get { return mIAPCurrencySpent; }
		}

		public int IAPTransactionCnt
		{
			get { return mIAPTransactionCnt; }
		}

		public int TotalCardsCollected
		{
			get { return mTotalCardsCollected; }
		}

		public int TotalXPUsed
		{
			get { return mTotalXPUsed; }
		}

		public int TotalChestsOpened
		{
			get { return mTotalChestsOpened; }
		}

		public int TotalFriendCardsUsed
		{
			get { return mTotalFriendCardsUsed; }
		}

		public int TotalThanksReceived
		{
			get { return mTotalThanksReceived; }
		}

		public int TotalGamefeedLikes
		{
			get { return mTotalGamefeedLikes; }
		}

		public int TotalGamefeedShared
		{
			get { return mTotalGamefeedShared; }
		}

		public int TotalCardsFused
		{
			get { return mTotalCardsFused; }
		}

		public int TotalConsumableCardsUsed
		{
			get { return mTotalConsumableCardsUsed; }
		}

		public FixedPointNumber TotalGoldCollected
		{
			get { return mTotalGoldCollected; }
		}

		public FixedPointNumber TotalGoldConsumed
		{
			get { return mTotalGoldConsumed; }
		}

		public FixedPointNumber TotalWoodCollected
		{
			get { return mTotalWoodCollected; }
		}

		public FixedPointNumber TotalWoodConsumed
		{
			get { return mTotalWoodConsumed; }
		}

		public FixedPointNumber TotalFoodCollected
		{
			get { return mTotalFoodCollected; }
		}

		public FixedPointNumber TotalFoodConsumed
		{
			get { return mTotalFoodConsumed; }
		}

		public FixedPointNumber TotalGemsConsumed
		{
			get { return mTotalGemsConsumed; }
		}

        public int TotalFindPVPOpponents
        {
            get { return mTotalFindPVPOpponents; }
        }

        public int TotalGuildsJoined
        {
            get { return mTotalGuildsJoined; }
        }

        public int TotalGuildChatSent
        {
            get { return mTotalGuildChatSent; }
        }
		
		public string SessionId
		{
			get { return mSessionId; }
		}

		public DateTime SessionStartTime
		{
			get { return mSessionStartTime; }
		}

		/// <summary>
		/// StoreJoinGuild, StoreCardsFused, both resource methods and StoreGuildChatSent only add
		/// to their counters and do not trigger a snapshot.
		/// </summary>
		public void StoreJoinGuild()
		{
			mTotalGuildsJoined++;
		}

		public void StoreCardsFused(int numCards)
		{
			mTotalCardsFused += numCards;
		}

		/// <summary>
		/// Only gold, wood and food are tallied. Any other RTSResource value, such as trophies,
		/// falls through the switch and is ignored.
		/// </summary>
		public void StoreAddResource(RTSResource type, FixedPointNumber amount)
		{
			switch (type)
			{
				case RTSResource.gold:
					mTotalGoldCollected += amount;
					break;
				case RTSResource.wood:
					mTotalWoodCollected += amount;
					break;
				case RTSResource.food:
					mTotalFoodCollected += amount;
					break;
			}
		}

		public void StoreConsumeResource(RTSResource type, FixedPointNumber amount)
		{
			switch (type)
			{
				case RTSResource.gold:
					mTotalGoldConsumed += amount;
					break;
				case RTSResource.wood:
					mTotalWoodConsumed += amount;
					break;
				case RTSResource.food:
					mTotalFoodConsumed += amount;
					break;
			}
		}

		/// <summary>
		/// Closes the current session into the last-session fields. It returns without change if an
		/// earlier closed session has not yet been logged, if the final action is not after the
		/// start, or if no start was ever stored (a default DateTime has zero ticks).
		/// </summary>
		public void StoreLastSessionInfo(DateTime finalActionTime)
		{
			if (mLastSessionId != null)
			{
				return;
			}
			if (finalActionTime <= mSessionStartTime || mSessionStartTime.Ticks == 0L)
			{
				return;
			}
			mLastSessionId = mSessionId;
			mLastSessionStartTime = mSessionStartTime;
			mLastSessionFinalActionTime = finalActionTime;
			// Example: a start at 10:00:00 and a final action at 10:05:30 adds 330.
			// Convert.ToInt32 rounds fractional seconds to the nearest integer. With a null
			// session id, the times are still copied but no length is added.
			if(mSessionId!=null)
                mTotalSessionLength += Convert.ToInt32((mLastSessionFinalActionTime - mLastSessionStartTime).TotalSeconds);
		}

		/// <summary>
		/// Call this after StoreLastSessionInfo. The day check compares against
		/// mLastSessionStartTime, which that method updates.
		/// </summary>
		public void StoreThisSessionInfo(DateTime now, string sessionId)
		{
			mSessionId = sessionId;
			mSessionStartTime = now;
			mTotalSessions++;
			// Both day and year are compared, so day 64 of one year and day 64 of the next still
			// count as different days. On a first session, the last start is the default year-1
			// value and the check counts it. Days are judged in whatever DateTimeKind the values
			// carry.
			if (mSessionStartTime.DayOfYear != mLastSessionStartTime.DayOfYear || mSessionStartTime.Year != mLastSessionStartTime.Year)
			{
				mUniqueLogInDays++;
			}
		}

		public void StoreFindPVPOpponent()
		{
            mTotalFindPVPOpponents++;
            StatsLogPlayerSnapshot();
		}

		public void StoreGemExpenditure(int amount)
		{
			mGemsSpentOnSpeedUps += amount;
            StatsLogPlayerSnapshot();
        }

		public void StoreXPExpenditure(int amount)
		{
			mTotalXPUsed += amount;
            StatsLogPlayerSnapshot();
        }

		public void StoreCardsCollected(int amount)
		{
			mTotalCardsCollected += amount;
            StatsLogPlayerSnapshot();
        }

		public void StoreChestsOpened(int amount)
		{
			mTotalChestsOpened += amount;
            StatsLogPlayerSnapshot();
        }

		public void StoreGemPurchase(int amount)
		{
			mGemsPurchased += amount;
            StatsLogPlayerSnapshot();
        }

		public void StoreGiftPurchased()
		{
			mTotalGiftsPurchased++;
            StatsLogPlayerSnapshot();
        }

		public void StoreGiftReceived()
		{
			mTotalGiftsReceived++;
            StatsLogPlayerSnapshot();
        }

		public void StoreGiftClaimedByOthers()
		{
			mTotalGiftsClaimedByOthers++;
            StatsLogPlayerSnapshot();
        }

		public void StoreGiftSent()
		{
			mTotalGiftsGiven++;
            StatsLogPlayerSnapshot();
        }

		public void StoreIAPPurchase(FixedPointNumber amount)
		{
			mIAPCurrencySpent = mIAPCurrencySpent + amount;
			mIAPTransactionCnt++;
            StatsLogPlayerSnapshot();
        }

		public void StoreFriendCardUsed()
		{
			mTotalFriendCardsUsed++;
            StatsLogPlayerSnapshot();
        }

		public void StoreThankYouReceived(int numThanks)
		{
			mTotalThanksReceived += numThanks;
            StatsLogPlayerSnapshot();
        }

		public void StoreGamefeedLike()
		{
			mTotalGamefeedLikes++;
            StatsLogPlayerSnapshot();
        }

		public void StoreGamefeedShare()
		{
			mTotalGamefeedShared++;
            StatsLogPlayerSnapshot();
        }

		public void StoreConsumableCardsUsed()
		{
			mTotalConsumableCardsUsed++;
            StatsLogPlayerSnapshot();
        }

		/// <summary>
		/// Any battle type other than PVP is counted as PVE. A win is only counted together with a
		/// fight, so won never exceeds fought for either type.
		/// </summary>
		public void StoreBattleResults(RTSBattleInstanceData.BattleTypes type, bool won, RTSArmy army)
		{
			if (type == RTSBattleInstanceData.BattleTypes.PVP)
			{
				mNumPVPBattlesFought++;
				if (won)
				{
					mNumPVPBattlesWon++;
				}
			}
			else
			{
				mNumPVEBattlesFought++;
				if (won)
				{
					mNumPVEBattlesWon++;
				}
			}
            StatsLogPlayerSnapshot();
		}

		public void StoreGuildChatSent()
		{
            mTotalGuildChatSent++;
		}

		/// <summary>
		/// Computes the closed session's length the same way StoreLastSessionInfo does and asserts
		/// that the time is UTC. Clearing mLastSessionId re-arms StoreLastSessionInfo for the next
		/// close.
		/// </summary>
		public void StatsLogLastSessionDuration()
		{
			if (mLastSessionId != null)
			{
				int durationInSecs = Convert.ToInt32((mLastSessionFinalActionTime - mLastSessionStartTime).TotalSeconds);
				
				BFDebug.Assert(mLastSessionStartTime.Kind == DateTimeKind.Utc, "Session time is not UTC");

				mLastSessionId = null;
			}
		}

		/// <summary>
		/// Drops everything from the last underscore on, so "archer_3" becomes "archer". A name
		/// with no underscore, or whose only underscore is its first character, is returned
		/// unchanged. A null name would throw.
		/// </summary>
		private string TrimLevelFromName(string name)
		{
			int indexOfUnderscored = name.LastIndexOf('_');
			if (indexOfUnderscored > 0)
				name = name.Substring(0, indexOfUnderscored);
			return name;
		}

		/// <summary>
		/// Builds a flat key-to-value table mixing the stored counters with live state queried from
		/// mSim: rank, HQ level, trophies, patron and building counts by tag.
		/// </summary>
		public void StatsLogPlayerSnapshot()
		{
			if (mSim == null) {
				BFDebug.Assert("StatsLogPlayerSnapshot: No sim set");
				return;
			}
			ProtoPlayerRank prank = RTSData.LoadedData.GetPlayerRankForXp(mSim.PlayerXp);

			// Sentinel values mark missing data: -2 for bfid when there is no player, and -1 for
			// level when no rank matches the XP or for bldg_available when there is no card
			// manager.
			Dictionary<string, object> statsTable = new Dictionary<string, object> {
				{ "bfid", mSim.Player != null ? mSim.Player.BFID : -2L },
				{ "level", prank != null ? prank.Level : -1 },
				{ "hq_level", mSim.GetPlayerLevel() },
				{ "trophies", mSim.GetResourceAmount(RTSResource.trophies).ToInt() },
				{ "patron", mSim.GetCurrentGodName() },

				{ "sessions_length", mTotalSessionLength },
				{ "sessions_count", mTotalSessions },
				{ "sessions_days", mUniqueLogInDays },
				{ "battles_fought_pvp", mNumPVPBattlesFought },
				{ "battles_fought_pve", mNumPVEBattlesFought },
				{ "battles_won_pvp", mNumPVPBattlesWon },
				{ "battles_won_pve", mNumPVEBattlesWon },
				{ "gems_speedup", mGemsSpentOnSpeedUps },
				{ "gems_purchased", mGemsPurchased },
				{ "bldg_available", mSim.CardManager != null ? mSim.CardManager.GetCountOfBuildingsAvailableToBuild() : -1 },
				{ "bldg_all", mSim.GetBuildingCountWithTag(ProtoUnitTag.Building) },
				{ "bldg_defenses", mSim.GetBuildingCountWithTag(ProtoUnitTag.Defense) },
				{ "bldg_resources", mSim.GetBuildingCountWithTag(ProtoUnitTag.Resource) },
				{ "bldg_temples", mSim.GetBuildingCountWithTag(ProtoUnitTag.Temple) },
				{ "bldg_barracks", mSim.GetBuildingCountWithTag(ProtoUnitTag.Barracks) }
			};

			// Unit prototypes that differ only by level suffix merge into one key. For example,
			// "archer_1" with 3 and "archer_2" with 4 give "units_used_archer" = 7. The int cast
			// holds because every value added under these keys is an int.
			foreach (var pair in mUnitsTakenToBattle) {
				string keyText = "units_used_" + TrimLevelFromName(pair.Key.Name);

				if (statsTable.ContainsKey(keyText)) {
					statsTable[keyText] = (int)(statsTable[keyText]) + pair.Value;
				} else {
					statsTable.Add(keyText, pair.Value);
				}
			}
		}

		/// <summary>
		/// Reattaches the sim after loading. A sim that is not an RTSBuilderSim leaves mSim null
		/// and triggers the assertion.
		/// </summary>
		public void PostDeserialize(RTSSimulation sim)
		{
			mSim = sim as RTSBuilderSim;
			if (mSim == null)
			{
				BFDebug.Assert("mSim == null");
			}
		}

		/// <summary>
		/// The write order here is the on-disk format and differs from the field declaration order.
		/// Load must read in exactly this sequence, and new fields go at the end.
		/// </summary>
		public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
		{
			writer.Write(cVersion);

			writer.WriteId(mSessionId);
			writer.Write(mSessionStartTime);
			writer.WriteId(mLastSessionId);
			writer.Write(mLastSessionStartTime);
			writer.Write(mLastSessionFinalActionTime);
			writer.Write7BitEncodedInt32(mTotalSessionLength);
			writer.Write7BitEncodedInt32(mTotalSessions);
			writer.Write7BitEncodedInt32(mUniqueLogInDays);
			writer.Write7BitEncodedInt32(mNumPVPBattlesFought);
			writer.Write7BitEncodedInt32(mNumPVEBattlesFought);
			writer.Write7BitEncodedInt32(mNumPVPBattlesWon);
			writer.Write7BitEncodedInt32(mNumPVEBattlesWon);
			writer.Write7BitEncodedInt32(mGemsSpentOnSpeedUps);
			writer.WriteDictionary(mUnitsTakenToBattle);
			writer.Write7BitEncodedInt32(mGemsPurchased);
			writer.Write7BitEncodedInt32(mTotalCardsCollected);
			writer.Write7BitEncodedInt32(mTotalXPUsed);
			writer.Write7BitEncodedInt32(mTotalChestsOpened);
			writer.Write(mIAPCurrencySpent);
			writer.Write7BitEncodedInt32(mTotalGiftsGiven);
			writer.Write7BitEncodedInt32(mTotalGiftsPurchased);
			writer.Write7BitEncodedInt32(mTotalGiftsReceived);
			writer.Write7BitEncodedInt32(mTotalGiftsClaimedByOthers);
			writer.Write7BitEncodedInt32(mTotalFriendCardsUsed);
			writer.Write7BitEncodedInt32(mTotalGamefeedLikes);
			writer.Write7BitEncodedInt32(mTotalGamefeedShared);
			writer.Write7BitEncodedInt32(mTotalConsumableCardsUsed);
			writer.Write7BitEncodedInt32(mTotalThanksReceived);
			writer.Write7BitEncodedInt32(mIAPTransactionCnt);
			writer.Write(mTotalGoldCollected);
			writer.Write(mTotalGoldConsumed);
			writer.Write(mTotalWoodCollected);
			writer.Write(mTotalWoodConsumed);
			writer.Write(mTotalFoodCollected);
			writer.Write(mTotalFoodConsumed);
			writer.Write7BitEncodedInt32(mTotalGuildsJoined);
			writer.Write(mTotalGemsConsumed);
            writer.Write7BitEncodedInt32(mTotalFindPVPOpponents);
            writer.Write7BitEncodedInt32(mTotalCardsFused);
            writer.Write7BitEncodedInt32(mTotalGuildChatSent);
        }

		public void Load(SerializationTypeRegistry registry, BinaryReader reader)
		{
			// Fields missing from an older stream keep their constructor or initializer values.
			// For example, a version 9 stream leaves mTotalFindPVPOpponents, mTotalCardsFused and
			// mTotalGuildChatSent at 0.
			ushort version = reader.ReadVersion(cVersion);
			
			// A version 0 stream reads nothing past the version, so every field keeps its default.
			if (version >= 1)
			{
				mSessionId = reader.ReadId();
				mSessionStartTime = reader.ReadDateTime();
				mLastSessionId = reader.ReadId();
				mLastSessionStartTime = reader.ReadDateTime();
				mLastSessionFinalActionTime = reader.ReadDateTime();
				mTotalSessionLength = reader.Read7BitEncodedInt32();
				mTotalSessions = reader.Read7BitEncodedInt32();
				mUniqueLogInDays = reader.Read7BitEncodedInt32();
				mNumPVPBattlesFought = reader.Read7BitEncodedInt32();
				mNumPVEBattlesFought = reader.Read7BitEncodedInt32();
				mNumPVPBattlesWon = reader.Read7BitEncodedInt32();
				mNumPVEBattlesWon = reader.Read7BitEncodedInt32();
				mGemsSpentOnSpeedUps = reader.Read7BitEncodedInt32();
				// The out parameter replaces the dictionary built in the constructor.
				reader.ReadDictionary(out mUnitsTakenToBattle);
			}
			if (version >= 2)
			{
				mGemsPurchased = reader.Read7BitEncodedInt32();
			}
			if (version >= 3)
			{
				mTotalCardsCollected = reader.Read7BitEncodedInt32();
				mTotalXPUsed = reader.Read7BitEncodedInt32();
				mTotalChestsOpened = reader.Read7BitEncodedInt32();
			}
			if (version >= 4)
			{
				mIAPCurrencySpent = reader.Read<FixedPointNumber>();
			}
			if (version >= 5)
			{
				mTotalGiftsGiven = reader.Read7BitEncodedInt32();
				mTotalGiftsPurchased = reader.Read7BitEncodedInt32();
				mTotalGiftsReceived = reader.Read7BitEncodedInt32();
			}
			if (version >= 6)
			{
				mTotalGiftsClaimedByOthers = reader.Read7BitEncodedInt32();
				mTotalFriendCardsUsed = reader.Read7BitEncodedInt32();
				mTotalGamefeedLikes = reader.Read7BitEncodedInt32();
				mTotalGamefeedShared = reader.Read7BitEncodedInt32();
				mTotalConsumableCardsUsed = reader.Read7BitEncodedInt32();
			}
			if (version >= 7)
			{
				mTotalThanksReceived = reader.Read7BitEncodedInt32();
			}
			if (version >= 8)
			{
				mIAPTransactionCnt = reader.Read7BitEncodedInt32();
			}
			if (version >= 9)
			{
				mTotalGoldCollected = reader.Read<FixedPointNumber>();
				mTotalGoldConsumed = reader.Read<FixedPointNumber>();
				mTotalWoodCollected = reader.Read<FixedPointNumber>();
				mTotalWoodConsumed = reader.Read<FixedPointNumber>();
				mTotalFoodCollected = reader.Read<FixedPointNumber>();
				mTotalFoodConsumed = reader.Read<FixedPointNumber>();
				mTotalGuildsJoined = reader.Read7BitEncodedInt32();
				mTotalGemsConsumed = reader.Read<FixedPointNumber>();
			}
			if (version >= 10)
			{
                mTotalFindPVPOpponents = reader.Read7BitEncodedInt32();
			}
			if (version >= 11)
			{
				mTotalCardsFused = reader.Read7BitEncodedInt32();
			}
			// Each block must match the position of its fields at the tail of Save. This last one
			// pairs with the final write there.
			if (version >= 12)
			{
				mTotalGuildChatSent = reader.Read7BitEncodedInt32();
			}
		}
	}
}
