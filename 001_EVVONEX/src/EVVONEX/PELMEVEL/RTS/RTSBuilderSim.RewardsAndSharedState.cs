/*
 * Handles calendar and daily rewards, replays queued commands against real time, fills a builder
 * simulation from a map's placed buildings, and turns player, PvP and battle data into keyed
 * dictionaries. Reward claims check an availability time held on the sim and then push it forward.
 * Building a sim from a map is done in two passes: FillBuilderFromMap places ordinary buildings,
 * and FillBuilderWithExpansionsAndFoundations later adds the homeworld map's foundations and
 * expansion blockers, only once. Several methods share lazily set state, such as SharedCardIndex
 * and mAssociatedTemple. Opponent data, once decoded, is stored in PopulatedPVPNode and
 * RecentPVPOpponents.
 */
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Session;
using EVVONEX.Stats;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using EVVONEX.Core.Time;

namespace EVVONEX.PELMEVEL.RTS
{
	public sealed partial class RTSBuilderSim : RTSSimulation
	{
		/// <summary>
		/// Builds one table per calendar day by ID "m{month}d{day}", where CalendarRewardMonth
		/// counts from zero (month 0, day 3 gives "m1d3"). The list holds DaysInCalendarReward
		/// entries in day order.
		/// </summary>
		public List<ProtoRandomTable> RetrieveCurrentCalendarRewardMonth()
		{
			List<ProtoRandomTable> dayTables = new List<ProtoRandomTable>();
			for (int i = 1; i <= RTSData.ProtoGlobals.DaysInCalendarReward; i++)
			{
				string id = "m" + (this.CalendarRewardMonth + 1) + "d" + i;
				dayTables.Add(RTSData.LoadedData.GetProtoObject<ProtoRandomTable>(id, false));
			}
			return dayTables;
		}

		/// <summary>
		/// Returns false and changes nothing when RetrieveAvailableCalendarReward yields null.
		/// Otherwise it rolls the table once, grants and logs each item, logs any gained cards,
		/// then moves the next availability to the following midnight and counts the day as
		/// consumed.
		/// </summary>
		public bool ConsumeCalendarReward()
		{
			ProtoRandomTable protoRandomTable = this.RetrieveAvailableCalendarReward();
			if (protoRandomTable != null)
			{
				List<RandomItemResult> cards = null;
				EVVONEX.Stats.StatsTracking.BumpEventID();
				cards = new List<RandomItemResult>();
				// A single roll; every item it returns is granted below, and GrantItem adds any
				// card results to the shared cards list through ref.
				List<RandomItemResult> rolledItems = protoRandomTable.Roll(this, 1, false, false, false, null);
				for (int i = 0; i < rolledItems.Count; i++)
				{
					// Food resources are granted with the final GrantItem flag set to true; every
					// other item passes false.
					if (rolledItems[i].Type == ProtoRandomItem.ItemType.resource && rolledItems[i].ProtoAsResource.ResourceType == RTSResource.food)
					{
						this.GrantItem(rolledItems[i], ref cards, default(FVector2), true);
					}
					else
					{
						this.GrantItem(rolledItems[i], ref cards, default(FVector2), false);
					}
					// Only resource items whose Value is exactly "gold", "gems", "wood", "food" or
					// "aether" are logged. Resources with other names are still granted but
					// produce no stats entry.
					if (rolledItems[i].Type == ProtoRandomItem.ItemType.resource)
					{
						if (rolledItems[i].Value == "gold")
						{
							EVVONEX.Stats.StatsTracking.LogBFEGoldAdd(null, true, false, false, rolledItems[i].ItemQty);
						}
						else if (rolledItems[i].Value == "gems")
						{
							EVVONEX.Stats.StatsTracking.LogBFEGemsAdd(null, true, false, false, rolledItems[i].ItemQty);
						}
						else if (rolledItems[i].Value == "wood")
						{
							EVVONEX.Stats.StatsTracking.LogBFEWoodAdd(null, true, false, false, rolledItems[i].ItemQty);
						}
						else if (rolledItems[i].Value == "food")
						{
							EVVONEX.Stats.StatsTracking.LogBFEFoodAdd(null, true, false, false, rolledItems[i].ItemQty);
						}
						else if (rolledItems[i].Value == "aether")
						{
							EVVONEX.Stats.StatsTracking.LogBFEAetherAdd(null, true, false, false, rolledItems[i].ItemQty);
						}
					}
				}
				// Each card instance built from the collected grants is logged as a DailyReward
				// gain with one shared timestamp.
				List<RTSCardInstanceData> cardResult = this.GetCardResult(cards);
				if (cardResult.Count != 0)
				{
					// The timestamp comes from the machine's DateTime.Now, not the sim's Now.
					// Integer division drops the milliseconds, so 12,345,999 ms becomes 12,345 s.
					long nowSeconds = TimeUtils.ToMillisecondsSinceUnixEpoch(DateTime.Now) / 1000L;
					foreach (RTSCardInstanceData gainedCard in cardResult)
					{
						EVVONEX.Stats.StatsTracking.LogBFECardGain(gainedCard, nowSeconds, EVVONEX.Stats.StatsTracking.transactionType.DailyReward, null);
					}
				}
				// The time of day is removed before one day is added, so a claim at 14:30 on day 5
				// makes the next reward available at 00:00 on day 6, based on the sim's Now.
				this.CalendarRewardAvailableTime = new DateTime(this.Now.Year, this.Now.Month, this.Now.Day);
				this.CalendarRewardAvailableTime = this.CalendarRewardAvailableTime.AddDays(1.0);
				this.CalendarRewardDaysConsumed++;
				return true;
			}
			return false;
		}

		public int GetDailyRewardMonthNumber()
		{
			return this.CalendarRewardMonth;
		}

		public int GetDailyRewardDayConsumedNumber()
		{
			return this.CalendarRewardDaysConsumed;
		}

		/// <summary>
		/// The check is inclusive: the reward is ready at exactly DailyRewardAvailableTime.
		/// </summary>
		public bool IsDailyRewardReady()
		{
			return this.Now >= this.DailyRewardAvailableTime;
		}

		/// <summary>
		/// Returns null when the reward is not ready or when no tier qualifies. Otherwise it picks
		/// the tier with the highest LaurelsRequired that the current trophies still meet. Example:
		/// tiers 0, 100 and 500 with 320 trophies give the 100 tier. Because the comparison is
		/// strict, the first tier found wins a tie.
		/// </summary>
		public ProtoDailyReward GetAvailableDailyReward()
		{
			if (this.IsDailyRewardReady())
			{
				FixedPointNumber trophies = this.GetResourceAmount(RTSResource.trophies);
				ProtoDailyReward protoDailyReward = null;
				foreach (ProtoDailyReward reward in RTSData.LoadedData.GetProtoInstances<EVVONEX.PELMEVEL.RTS.ProtoData.ProtoDailyReward>())
				{
					if (trophies >= reward.LaurelsRequired)
					{
						if (protoDailyReward == null || reward.LaurelsRequired > protoDailyReward.LaurelsRequired)
						{
							protoDailyReward = reward;
						}
					}
				}
				return protoDailyReward;
			}
			return null;
		}

		/// <summary>
		/// Returns false with no change when no tier is available. The next reset is set to today
		/// at DailyRewardResetHour, moved to tomorrow if that hour has already been reached. With a
		/// reset hour of 4, a claim at 02:00 gives 04:00 the same day and a claim at 09:00 gives
		/// 04:00 the next day. The resources are granted after that, then the grant event fires and
		/// the stats event id advances.
		/// </summary>
		public bool ConsumeDailyReward()
		{
			ProtoDailyReward availableDailyReward = this.GetAvailableDailyReward();
			if (availableDailyReward != null)
			{
				this.DailyRewardAvailableTime = new DateTime(this.Now.Year, this.Now.Month, this.Now.Day, RTSData.ProtoGlobals.DailyRewardResetHour, 0, 0);
				if (this.Now.Hour >= RTSData.ProtoGlobals.DailyRewardResetHour)
				{
					this.DailyRewardAvailableTime += TimeSpan.FromDays(1.0);
				}
				this.AddResource(RTSResource.gold, availableDailyReward.Gold, true);
				this.AddResource(RTSResource.food, availableDailyReward.Food, true);
				// Honor and ichor are added with the final flag false, while gold, food and wood
				// pass true.
				this.AddResource(RTSResource.honor, availableDailyReward.Social, false);
				this.AddResource(RTSResource.ichor, availableDailyReward.Ichor, false);
				this.AddResource(RTSResource.wood, availableDailyReward.Wood, true);
				RTSBuilderEvents.SimEventDailyRewardGranted(this, availableDailyReward.Id);
				EVVONEX.Stats.StatsTracking.BumpEventID();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Processes every queued command whose RealTime is at or before now. mCurrentRealTime is
		/// set to each command's own time before it runs, and to now at the end. Quests and ambient
		/// state are updated after each command.
		/// </summary>
		public override void Update(DateTime now)
		{
			double secondsSinceLastUpdate = (now - this.mCurrentRealTime).TotalSeconds;
			double secondsSinceSessionStart = (now - this.SimStats.SessionStartTime).TotalSeconds;
			// A gap of more than 600 seconds since the previous update, in a session older than
			// 600 seconds, is treated as a session boundary. The check uses the old
			// mCurrentRealTime, so it must run before the loop overwrites it. MinValue marks a sim
			// that has never been updated, which skips the boundary.
			if (secondsSinceLastUpdate > 600.0 && secondsSinceSessionStart > 600.0 && this.mCurrentRealTime != DateTime.MinValue)
			{
				this.SimStats.StoreLastSessionInfo(this.mCurrentRealTime);
				this.SimStats.StoreThisSessionInfo(now, this.SimStats.SessionId);
			}
			// Only the head of the queue is checked, so commands run in list order and processing
			// stops at the first command still in the future.
			while (this.Commands.Count > 0 && this.Commands.First.Value.RealTime <= now)
			{
				RTSSimCommand command = this.Commands.Shift<RTSSimCommand>();
				this.mCurrentRealTime = command.RealTime;
				this.ProcessCommand(command);
				// QuestManager may be null here; AmbientManager is called without a check.
				if (this.QuestManager != null)
				{
					this.QuestManager.Update(this.mCurrentRealTime);
				}
				this.AmbientManager.Update(this);
			}
			this.mCurrentRealTime = now;
		}

		public static RTSBuilderSim Deserialize(string saveData)
		{
			// The `as` cast gives null when the decoded simulation is not an RTSBuilderSim.
			return RTSSimulation.SerializeFromBase64(saveData) as RTSBuilderSim;
		}

		/// <summary>
		/// Calls to this method are compiled only when UNITY_EDITOR is defined. It overwrites the
		/// file with a "MapID,name" line and then one "name,x,y" row for each building that is not
		/// clearable or whose family contains "expansion".
		/// </summary>
		[Conditional("UNITY_EDITOR")]
		public static void ExportToCSV(RTSBuilderSim sim, string path)
		{
			using (FileStream fileStream = new FileStream(path, FileMode.Create))
			{
				using (StreamWriter streamWriter = new StreamWriter(fileStream))
				{
					streamWriter.Write("MapID,{0}\n", sim.Map.Name);

					foreach (RTSBuilderObject building in sim.Buildings)
					{
						if (!building.IsClearable || building.ProtoBuilding.Family.Contains("expansion"))
						{
							streamWriter.Write("{0},{1},{2}\n", building.Proto.Name, building.Position.x, building.Position.y);
						}
					}
				}
			}
		}

		/// <summary>
		/// SetupMap runs before FillBuilderFromMap, which reads builderSim.Grid. Both random
		/// sources are assigned before filling. Ordinary buildings are placed without commands or
		/// card creation, and the god is set up last from the map's god fields.
		/// </summary>
		public static RTSBuilderSim CreateBuilderFromMap(ProtoMap map, EVVONEX.Core.Random rand, EVVONEX.Core.Random slotRand, bool fromCards = false)
		{
			RTSBuilderSim builderSim = new RTSBuilderSim();
			builderSim.SetupMap(map);
			builderSim.mRand = rand;
			builderSim.mSlotMachineRand = slotRand;
			RTSBuilderSim.FillBuilderFromMap(builderSim, map, fromCards, false, false);
			builderSim.GodManager.InitializeGod(map.God);
			builderSim.GodManager.SetGodLevel(map.GodId, map.GodLevel, builderSim);
			return builderSim;
		}

		/// <summary>
		/// Gives one coordinate per building, keeping duplicates. The socket position is used when
		/// CalculateSocketPosition returns anything other than NegativeOne; otherwise the
		/// building's own position is used.
		/// </summary>
		public List<Vec2i16> GetListOfFilledCoordinates()
		{
			List<Vec2i16> filledCoordinates = new List<Vec2i16>();
			for (int i = 0; i < this.Buildings.Count; i++)
			{
				Vec2i16 position = this.Buildings[i].Position.ToVec2i16();
				Vec2i16 socketPosition = ProtoBuilding.CalculateSocketPosition(position, this.Buildings[i].ProtoBuilding, this.Buildings[i].ProtoBuilding.Foundation);
				if (socketPosition != Vec2i16.NegativeOne)
				{
					filledCoordinates.Add(socketPosition);
				}
				else
				{
					filledCoordinates.Add(position);
				}
			}
			return filledCoordinates;
		}

		/// <summary>
		/// Runs once, because the flag is set at the start. It places the homeworld map's
		/// foundations and expansion blockers at coordinates no existing building fills. Fringe
		/// cell refreshing is held back during the loop and done once at the end, before walls are
		/// updated.
		/// </summary>
		public void FillBuilderWithExpansionsAndFoundations()
		{
			if (!this.HasPlacedFoundationsAndExpansions)
			{
				this.mHasPlacedFoundationsAndExpansions = true;
				ProtoMap homeworldMap = ProtoMap.HomeworldMap;
				this.Grid.DelayFringeExpansionCellsRefreshing = true;
				// Computed once before the loop, so buildings placed inside the loop are not added
				// to it.
				List<Vec2i16> listOfFilledCoordinates = this.GetListOfFilledCoordinates();
				for (int i = 0; i < homeworldMap.PlacedBuildings.Count; i++)
				{
					ProtoMap.BuildingPlacementData buildingPlacementData = homeworldMap.PlacedBuildings[i];
					// Passed as FillBuilding's cardIndex. With fromCards false, that argument is
					// not read.
					int mapPlacementDataIndex = -1;
					if (!AotSafe.Contains<Vec2i16>(listOfFilledCoordinates, homeworldMap.PlacedBuildings[i].Coords, Vec2i16.Comparer))
					{
						if (buildingPlacementData.RuntimeCardReference.ProtoBuilding.IsFoundation)
						{
							RTSBuilderSim.FillBuilding(this, i, buildingPlacementData, false, false, mapPlacementDataIndex);
						}
						else if (buildingPlacementData.RuntimeCardReference.ProtoBuilding.IsExpansionBlocker)
						{
							// A blocker whose expansion id is already in mClearedExpansionIds is
							// not placed again; its tier's replacement building goes in its place.
							if (!this.mClearedExpansionIds.Contains(ProtoExpansionPriceTier.CoordinateToId(buildingPlacementData.Coords, this.Grid)))
							{
								RTSBuilderSim.FillBuilding(this, i, buildingPlacementData, false, false, mapPlacementDataIndex);
							}
							else
							{
								ProtoExpansionPriceTier protoExpansionPriceTier = buildingPlacementData.ExpansionTier.Proto as ProtoExpansionPriceTier;
								// Centres the replacement on the blocker: blocker coords plus half
								// the blocker footprint minus half the replacement footprint.
								// Example: a blocker at (10,10) with footprint (4,4) and a
								// replacement with footprint (2,2) gives 10+2−1 = (11,11).
								FVector2 replacementPos = buildingPlacementData.Coords.ToFVector2() + buildingPlacementData.RuntimeCardReference.ProtoBuilding.Footprint.ToFVector2() * FixedPointNumber.OneHalf - ((ProtoBuilding)protoExpansionPriceTier.ReplacementBuildingId.Proto).Footprint.ToFVector2() * FixedPointNumber.OneHalf;
								ProtoMap.BuildingPlacementData data = new ProtoMap.BuildingPlacementData
								{
									RuntimeCardReference = new RuntimeCardReference(protoExpansionPriceTier.ReplacementBuildingId.Proto as ProtoBuilding, 1, 1),
									Coords = replacementPos.ToVec2i16()
								};
								RTSBuilderSim.FillBuilding(this, i, data, false, false, mapPlacementDataIndex);
							}
						}
					}
				}
				this.Grid.RefreshFringeExpansionCellStates();
				RTSWallBuilder.UpdateWalls(this, false, true);
			}
		}

		/// <summary>
		/// Places every entry except foundations and expansion blockers, with fringe refreshing
		/// held back until all are placed. Card creation runs before that filter, so with
		/// createCards set, skipped entries still get cards.
		/// </summary>
		public static void FillBuilderFromMap(RTSBuilderSim builderSim, ProtoMap src, bool fromCards = false, bool useCommands = false, bool createCards = false)
		{
			builderSim.Grid.DelayFringeExpansionCellsRefreshing = true;
			for (int i = 0; i < src.PlacedBuildings.Count; i++)
			{
				ProtoMap.BuildingPlacementData buildingPlacementData = src.PlacedBuildings[i];
				// Stays -1 when the building has no associated card.
				int cardIndex = -1;
				if (createCards)
				{
					ProtoBuilding protoBuilding = buildingPlacementData.RuntimeCardReference.ProtoBuilding;
					ProtoUnit protoUnit = buildingPlacementData.RuntimeCardReference.ProtoUnit;
					ProtoCard associatedProtoCard = protoBuilding.AssociatedProtoCard;
					if (associatedProtoCard != null)
					{
						// Walls reuse the first card already in inventory with the same proto id,
						// so wall segments share one card instead of each making its own.
						if (protoBuilding.IsWall && builderSim.CardManager.GetFirstInstanceofProtoID(associatedProtoCard.Id) != null)
						{
							cardIndex = builderSim.CardManager.GetFirstInstanceofProtoID(associatedProtoCard.Id).mInventoryIdx;
						}
						else
						{
							RTSCardInstanceData card = new RTSCardInstanceData(associatedProtoCard.Id);
							card.SetStar(protoBuilding.Stars, builderSim);
							builderSim.CardManager.AddCardInstance(card);
							cardIndex = card.mInventoryIdx;
						}
					}
					if (protoBuilding.IsWall)
					{
						// AssociatedWall takes the card index of the last non-interior wall
						// processed.
						if (!protoUnit.Tags[ProtoUnitTag.InteriorWall])
						{
							builderSim.AssociatedWall = cardIndex;
						}
					}
				}
				if (!buildingPlacementData.RuntimeCardReference.ProtoBuilding.IsFoundation && !buildingPlacementData.RuntimeCardReference.ProtoBuilding.IsExpansionBlocker)
				{
					RTSBuilderSim.FillBuilding(builderSim, i, buildingPlacementData, fromCards, useCommands, cardIndex);
				}
			}
			builderSim.Grid.RefreshFringeExpansionCellStates();
		}

		/// <summary>
		/// Chooses one of three placement routes. With fromCards and useCommands, it sends a debug
		/// place command through the UX manager; building then stays null and none of the settings
		/// below are applied. With fromCards alone, it places from a card. Without fromCards, it
		/// registers the building directly, or uses the FillBuilding overload when there is no
		/// CardManager.
		/// </summary>
		private static void FillBuilding(RTSBuilderSim builderSim, int placementDataIndex, ProtoMap.BuildingPlacementData data, bool fromCards = false, bool useCommands = false, int cardIndex = -1)
		{
			RTSBuilderObject building = null;
			ProtoBuilding protoBuilding = data.RuntimeCardReference.ProtoBuilding;
			FVector2 position = data.Coords.ToFVector2();
			if (fromCards)
			{
				if (useCommands)
				{
					DebugPlaceBuildingCommand command = new DebugPlaceBuildingCommand(protoBuilding.Id, position, -1, false);
					EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(command, null, null);
				}
				else
				{
					RTSCardInstanceData card = null;
					// With no card index given, it takes the first inventory card whose proto and
					// star count match the building. If none matches, it falls back to a reference
					// with both counts set to 1.
					if (cardIndex == -1)
					{
						foreach (KeyValuePair<int, RTSCardInstanceData> entry in builderSim.CardManager.CardInventory)
						{
							if (entry.Value.GetAssociatedProto() == protoBuilding && entry.Value.Stars == protoBuilding.Stars)
							{
								card = entry.Value;
								break;
							}
						}
					}
					else
					{
						card = builderSim.CardManager.CardInventory[cardIndex];
					}
					if (card != null)
					{
						building = builderSim.PlaceBuildingCard(card.mInventoryIdx, true, position, false, true, false);
					}
					else
					{
						building = builderSim.FillBuilding(new RuntimeCardReference(protoBuilding.Id, 1, 1), position);
					}
				}
			}
			else if (builderSim.CardManager != null)
			{
				ProtoCard associatedProtoCard = protoBuilding.AssociatedProtoCard;
				if (associatedProtoCard != null && fromCards)
				{
					RTSCardInstanceData card = new RTSCardInstanceData(associatedProtoCard.Id);
					card.SetStar(protoBuilding.Stars, builderSim);
					builderSim.CardManager.AddCardInstance(card);
					building = builderSim.PlaceBuildingCard(card.mInventoryIdx, true, position, false, false, useCommands);
				}
				else
				{
					RuntimeCardReference cardReference = data.RuntimeCardReference;
					building = builderSim.PositionAndRegisterBuilding(cardReference, position, false);
					// Any family containing "temple" overwrites mAssociatedTemple here. The check
					// further down only sets it for a family exactly "temple", and only while it
					// is still -1.
					if (building.ProtoBuilding.Family.Contains("temple"))
					{
						builderSim.mAssociatedTemple = building.InstanceID;
					}
				}
			}
			else
			{
				building = builderSim.FillBuilding(data.RuntimeCardReference, position);
			}
			if (building != null)
			{
				// Copies rotation, gatehouse corners and the index of the placement entry onto the
				// placed building. The expansion tier is copied only for blockers.
				building.SetRotation(data.Rotation);
				if (building.IsExpansionBlocker)
				{
					building.SetExpansionTier(data.ExpansionTier);
				}
				building.GatehouseCorners = data.GatehouseCorners;
				building.MapPlacementDataIndex = placementDataIndex;
				if (building.ProtoBuilding.Family.Equals("temple") && builderSim.mAssociatedTemple == -1)
				{
					builderSim.mAssociatedTemple = building.InstanceID;
				}
			}
		}

		public void PublishSocialState()
		{
			// Returns early until the quest manager reports FTUE complete. A player with an empty
			// raw name causes a client exception report carrying the BFID, then a return.
			if (!this.QuestManager.IsFTUEComplete)
			{
				return;
			}
			if (string.IsNullOrEmpty(this.Player.RawName))
			{
				string message = string.Format("BFID {0} trying to publish social state without name set", this.BFID);
				EVVONEX.Anvil.Anvil.Session.SendClientException("0", message, null, null, null, null);
				return;
			}
			Dictionary<string, object> socialState = this.GetSocialState();
		}

		/// <summary>
		/// Always has bfid, name, level, patron and connection_slots. "shared_card" is added only
		/// when a shared card is found; its RuntimeCardReference is binary-written through
		/// SimSerializationTypeRegistry and base64 encoded. Calling GetSharedCard may also set
		/// SharedCardIndex.
		/// </summary>
		public Dictionary<string, object> GetSocialState()
		{
			RuntimeCardReference sharedCard;
			Dictionary<string, object> state = new Dictionary<string, object>
			{

				{
					"bfid",
					this.mPlayer.BFID
				},
				{
					"name",
					this.mPlayer.Name
				},
				{
					"level",
					this.GetPlayerLevel()
				},
				{
					"patron",
					this.GetCurrentGodName()
				},
				{
					"connection_slots",
					this.ConnectionSlots
				}
			};
			if (this.GetSharedCard(out sharedCard))
			{
				string value = SimSerializationTypeRegistry.Instance.SerializeAndBase64Encode(delegate(SerializationTypeRegistry reg, BinaryWriter writer)
				{
					writer.Write<RuntimeCardReference>(sharedCard);
				});
				state.Add("shared_card", value);
			}
			return state;
		}

		/// <summary>
		/// Picks a shared card only while SharedCardIndex is -1: the first inventory card, in
		/// enumeration order, that is not a pinned god card, has TagBits[2] set and is not a flare
		/// card. An index that no longer matches an inventory card is not reselected; the method
		/// returns false with a default reference. If no card qualifies, the index stays -1 and the
		/// lookup fails the same way.
		/// </summary>
		public bool GetSharedCard(out RuntimeCardReference r)
		{
			if (this.SharedCardIndex == -1)
			{
				foreach (KeyValuePair<int, RTSCardInstanceData> entry in this.CardManager.CardInventory)
				{
					if (!entry.Value.Proto.IsPinnedGodCard && entry.Value.Proto.TagBits[2] && !entry.Value.Proto.IsFlareCard)
					{
						this.SharedCardIndex = entry.Value.mInventoryIdx;
						break;
					}
				}
			}
			RTSCardInstanceData card = null;
			this.CardManager.CardInventory.TryGetValue(this.SharedCardIndex, out card);
			if (card == null)
			{
				r = new RuntimeCardReference();
				return false;
			}
			r = card.CardReference;
			return true;
		}

		/// <summary>
		/// Folds values with hash = hash*17 + next, starting from the BFID cast to int. Example:
		/// BFID 2 with a name hash of 10 gives 2*17+10 = 44, and then the level is folded in. The
		/// order of battle abilities changes the result, and large values wrap in the default
		/// unchecked context. Like GetSocialState, it can set SharedCardIndex.
		/// </summary>
		public int GetPvpStateSansBuilderHash()
		{
			int hash = (int)this.mPlayer.BFID;
			hash = hash * 17 + this.mPlayer.Name.GetHashCode();
			hash = hash * 17 + this.GetPlayerLevel();
			foreach (BattleCardData card in this.Army.BattleAbilities)
			{
				hash = hash * 17 + card.GetHashCode();
			}
			hash = hash * 17 + this.ConnectionSlots;
			RuntimeCardReference sharedCard;
			if (this.GetSharedCard(out sharedCard))
			{
				hash = hash * 17 + sharedCard.GetHashCode();
			}
			return hash;
		}

		public void PublishPvpState()
		{
		}

		public Dictionary<string, object> GetPvpState()
		{
			// "data" is null unless StateIsValidForPvp passes.
			string value = (this.StateIsValidForPvp() ? OpponentBuilderData.CreateFromSim(this).SerializeAndBase64Encode() : null);
			Dictionary<string, object> state = new Dictionary<string, object>
			{

				{
					"bfid",
					this.mPlayer.BFID
				},
				{
					"name",
					this.mPlayer.Name
				},
				{
					"level",
					this.GetPlayerLevel()
				},
				{
					"patron",
					this.GetCurrentGodName()
				},
				{
					"data",
					value
				},
				{
					"def_stars",
					this.GetCurrentDefensiveStars()
				},
				{
					"battle_deck",
					this.Army.SerializeAndBase64EncodeBattleCards()
				},
				{
					"connection_slots",
					this.ConnectionSlots
				}
			};
			return state;
		}

		/// <summary>
		/// Requires a Headquarters-tagged building and a map with a non-null Id. The building scan
		/// runs first, before the map is checked.
		/// </summary>
		public bool StateIsValidForPvp()
		{
			return this.BuildingListIsValidForPvp(this.Buildings) && this.Map != null && this.Map.Id != ProtoId.Null;
		}

		/// <summary>
		/// An empty list is invalid.
		/// </summary>
		private bool BuildingListIsValidForPvp(List<RTSBuilderObject> list)
		{
			for (int i = 0; i < list.Count; i++)
			{
				if (list[i].ProtoUnit.Tags[ProtoUnitTag.Headquarters])
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Reads the attacker's trophies and rating from the top level. It expects "towns" to hold
		/// exactly one entry and ignores any other shape. That entry's "data" is decoded into
		/// opponent data, and the defender's trophies and rating come from the same entry. Decode
		/// or processing errors are caught and reported through BFDebug.Assert, so no exception
		/// reaches the caller.
		/// </summary>
		public void SetPvpOpponentData(Dictionary<string, object> data)
		{
			int attackerTrophies = 0;
			FixedPointNumber attackerRating = FixedPointNumber.One;
			this.GetTrophiesAndRating(data, out attackerTrophies, out attackerRating);
			List<object> towns = (data.GetOrDefault("towns", null) as List<object>);
			if (towns == null || towns.Count != 1)
			{
			}
			else
			{
				Dictionary<string, object> town = towns[0] as Dictionary<string, object>;
				if (town == null)
				{
					BFDebug.Assert("opponent data entry is invalid.");
				}
				else
				{
					try
					{
						long opponentBfid = town.GetOrDefaultAs<long>("bfid", 0L);
						string encodedTown = town.GetOrDefaultAs<string>("data", null);
						OpponentBuilderData opponentBuilderData = OpponentBuilderData.Base64DecodeAndDeserialize(encodedTown, this);
						RaidableResources totalExposedResources = opponentBuilderData.GetTotalExposedResources();
						int defenderTrophies = 0;
						FixedPointNumber defenderRating = FixedPointNumber.One;
						this.GetTrophiesAndRating(town, out defenderTrophies, out defenderRating);
						// Set the trophies and ratings
						opponentBuilderData.AttackerTrophies = attackerTrophies;
						opponentBuilderData.DefenderTrophies = defenderTrophies;						
						opponentBuilderData.AttackerRating = attackerRating;
						opponentBuilderData.DefenderRating = defenderRating;
						System.Console.WriteLine(string.Format ("OpponentData:  AttackerTrophies {0},  DefenderTrophies {1}, AttackerRating {2}, DefenderRating {3}", opponentBuilderData.AttackerTrophies, opponentBuilderData.DefenderTrophies, opponentBuilderData.AttackerRating, opponentBuilderData.DefenderRating));
						// The opponent must pass the same checks as the player's own PvP state
						// before a new node replaces PopulatedPVPNode.
						if (this.BuildingListIsValidForPvp(opponentBuilderData.Buildings) && opponentBuilderData.Map != null && opponentBuilderData.Map.Id != ProtoId.Null)
						{
							this.PopulatedPVPNode = new RTSPvpNodeData();
							this.PopulatedPVPNode.GodType = opponentBuilderData.User.Patron;
							this.PopulatedPVPNode.Level = opponentBuilderData.User.Level;
							this.PopulatedPVPNode.BuilderData = opponentBuilderData;
							this.PopulatedPVPNode.OpponentBFID = opponentBfid;
							this.PopulatedPVPNode.Completed = false;
							this.RecentPVPOpponents.Add(opponentBfid);
							this.AutomaticPVPRefreshTime = this.Now;
							// The oldest opponent at index 0 is dropped once the list passes 10.
							// If the list held at most 10 before the add, it keeps the 10 most
							// recent.
							if (this.RecentPVPOpponents.Count > 10)
							{
								this.RecentPVPOpponents.RemoveAt(0);
							}
						}
						else
						{
							BFDebug.Assert("opponent builder info has bad data.  bfid:{0}", new object[]
							{
								opponentBfid
							});
						}
					}
					catch (Exception ex)
					{
						BFDebug.Assert("opponent data entry node: has invalid data. {0}", new object[]
						{
							ex
						});
					}
				}
			}
		}

		/// <summary>
		/// Returns false, with an assert, when a key is missing or null, leaving the defaults of 0
		/// trophies and a rating of One. Both values must be boxed longs, since unboxing any other
		/// type throws InvalidCastException. The rating is stored in hundredths, so 150 becomes
		/// 1.5.
		/// </summary>
		private bool GetTrophiesAndRating(Dictionary<string, object> data, out int trophies, out FixedPointNumber rating)
		{
			trophies = 0;
			rating = FixedPointNumber.One;
			bool allFound = true;
			object value = null;
			if (data.TryGetValue("trophies", out value) && value != null)
			{
				trophies = (int)((long)value);
			}
			else
			{
				BFDebug.Assert("GetTrophiesAndRating - No trophies defined");
				allFound = false;
			}
			if (data.TryGetValue("rating", out value) && value != null)
			{
				rating = FixedPointNumber.Create((long)value) / FixedPointNumber.OneHundred;
			}
			else
			{
				BFDebug.Assert("SetPvpOpponentData - No opponent rating received from server");
				allFound = false;
			}
			return allFound;
		}

		/// <summary>
		/// Records the generated battle as a zero-star, zero-duration loss with nothing stolen.
		/// Trophy deltas come from the summary's DamagePercent, and the attacker's delta is applied
		/// to the player's trophies before the record is published with no replay.
		/// </summary>
		private void PublishPvpAttackRecordForIncompleteGeneratedBattle()
		{
			RaidableResources resourcesStolen = new RaidableResources();
			BattleSummary battleSummary = new BattleSummary
			{
				AttackerWins = false,
				EndArmy = this.mGeneratedBattle.AttackerArmy,
				Stars = 0,
				Duration = 0
			};
			int attackerTrophyDelta = this.mGeneratedBattle.OpponentData.GetAttackerTrophyDelta(battleSummary.DamagePercent);
			int defenderTrophyDelta = this.mGeneratedBattle.OpponentData.GetDefenderTrophyDelta(battleSummary.DamagePercent);
			this.AddResource(RTSResource.trophies, FixedPointNumber.Create(attackerTrophyDelta), false);
			this.PublishPvpAttackRecord(null, this.mGeneratedBattle.OpponentData.User, attackerTrophyDelta, defenderTrophyDelta, resourcesStolen, battleSummary, -1L, false);
		}

		public void PublishPvpAttackRecord(BattleSimReplay replay, UserInfo defender, int attTrophyDT, int defTrophyDT, RaidableResources resourcesStolen, BattleSummary summary, long avengedBFID = -1L, bool won = false)
		{
			// Forwards as a non-avenge record with ftueComplete set to true; the won argument is
			// not passed on.
			this.PublishAttackRecord(replay, defender, null, attTrophyDT, defTrophyDT, resourcesStolen, summary, avengedBFID, false, true);
		}

		public void PublishAvengeAttackRecord(BattleSimReplay replay, UserInfo defender, int attTrophyDT, int defTrophyDT, RaidableResources resourcesStolen, BattleSummary summary, long avengedBFID)
		{
			this.PublishAttackRecord(replay, defender, null, attTrophyDT, defTrophyDT, resourcesStolen, summary, avengedBFID, true, true);
		}

		public void PublishPveAttackRecord(BattleSimReplay replay, ProtoMap map, RaidableResources resourcesStolen, BattleSummary summary, bool ftueComplete)
		{
			// No defender is passed, so the record takes its defender fields from the map and its
			// trophy deltas are 0.
			this.PublishAttackRecord(replay, null, map, 0, 0, resourcesStolen, summary, -1L, false, ftueComplete);
		}

		/// <summary>
		/// Does nothing when running offline. The record id is the sim's Now in ticks. Defender
		/// fields come from the UserInfo when one is given and otherwise from the map, so map must
		/// be non-null when defender is null.
		/// </summary>
		private void PublishAttackRecord(BattleSimReplay replay, UserInfo defender, ProtoMap map, int attTrophyDT, int defTrophyDT, RaidableResources resourcesStolen, BattleSummary summary, long avengedBFID, bool forTheAvenged, bool ftueComplete)
		{
			if (RTSSession.RunOffline)
			{
				return;
			}
			long ticks = this.Now.Ticks;
			long defenderBfid = (defender != null) ? defender.BFID : -1L;
			string defenderName = (defender != null) ? defender.Name : map.FriendlyName;
			int defenderLevel = (defender != null) ? defender.Level : map.PlayerRank;
			int defenderTrophies = (defender != null) ? defender.Trophies : 0;
			string defenderPatron = (defender != null) ? defender.Patron : map.GodName;
			AttackRecord record = new AttackRecord
			{
				RecordId = ticks,
				Processed = true,
				TrophyDelta = attTrophyDT,
				NumStars = summary.Stars,
				Duration = summary.Duration,
				TotalResourcesStolen = resourcesStolen,
				StartTime = summary.StartTime,
				ProtoDataVersion = this.ProtoDataVersion
			};
			record.DefenderInfo.BFID = defenderBfid;
			record.DefenderInfo.Name = defenderName;
			record.DefenderInfo.Level = defenderLevel;
			record.DefenderInfo.Trophies = defenderTrophies;
			record.DefenderInfo.Patron = defenderPatron;
			record.AttackerInfo.BFID = this.mPlayer.BFID;
			record.IsFTUE = !ftueComplete;
			if (!forTheAvenged)
			{
				// Avenge records are not stored in the local AttackRecordManager.
				this.AttackRecordManager.AddRecord(ticks, record);
			}
			// A record is PvP only when there is a defender and it is not an avenge record, so PvE
			// and avenge records both leave out the trophy deltas.
			bool isPvp = defender != null && !forTheAvenged;
			string damageMapStr = AttackRecordManager.ConvertDamageMapToString(summary.BuildingHealthPercents);
			Dictionary<string, object> defenderEntry = new Dictionary<string, object>
			{

				{
					"bfid",
					defenderBfid
				},
				{
					"level",
					defenderLevel
				},
				{
					"tc_level",
					"0"
				},
				{
					"name",
					defenderName
				},
				{
					"trophies",
					defenderTrophies
				},
				{
					"patron",
					defenderPatron
				}
			};
			int playerLevel = this.GetPlayerLevel();
			// The attacker's "level" is PlayerRank.Level while "tc_level" is GetPlayerLevel; the
			// defender's "tc_level" is the string "0".
			Dictionary<string, object> attackerEntry = new Dictionary<string, object>
			{

				{
					"bfid",
					this.mPlayer.BFID
				},
				{
					"level",
					this.PlayerRank.Level
				},
				{
					"tc_level",
					playerLevel
				},
				{
					"name",
					this.mPlayer.Name
				},
				{
					"trophies",
					this.GetResourceAmount(RTSResource.trophies).ToInt()
				},
				{
					"patron",
					this.GetCurrentGodName()
				}
			};
			if (isPvp)
			{
				defenderEntry.Add("trophy_dt", defTrophyDT);
				attackerEntry.Add("trophy_dt", attTrophyDT);
			}
			Dictionary<string, object> results = new Dictionary<string, object>
			{

				{
					"gold_stolen",
					resourcesStolen.Gold.ToLong()
				},
				{
					"wood_stolen",
					resourcesStolen.Wood.ToLong()
				},
				{
					"num_stars",
					summary.Stars
				},
				{
					"win",
					summary.AttackerWins
				},
				{
					"start_time",
					summary.StartTime.Ticks
				},
				{
					"duration",
					summary.Duration
				},
				{
					"damage",
					damageMapStr
				},
				{
					"replay",
					this.GetReplayData(replay, record)
				}
			};
			string msgType = (isPvp ? "attack_record_pvp" : "attack_record_pve");
			// Avenge records keep the real defender under "real_defender_id" and put avengedBFID
			// in the defender's "bfid". A non-avenge record with an avenged id gets
			// "disallowAvenge" instead.
			if (forTheAvenged)
			{
				msgType = "attack_record_avenge";
				results.Add("real_defender_id", defenderBfid);
				defenderEntry["bfid"] = avengedBFID;
			}
			else if (avengedBFID != -1L)
			{
				results.Add("disallowAvenge", 1);
			}
		}

		/// <summary>
		/// Returns null unless the proto data version and replay key are non-empty, the replay's
		/// initial state has FTUE complete, and the serialized stream is non-empty. A null replay
		/// gives a null key, so InitialState is only read for a real replay.
		/// </summary>
		private Dictionary<string, object> GetReplayData(BattleSimReplay replay, AttackRecord newRecord)
		{
			Dictionary<string, object> result = null;
			if (string.IsNullOrEmpty(newRecord.ProtoDataVersion))
			{
				return result;
			}
			string replayKey = (replay != null) ? newRecord.ToReplayKey() : null;
			if (string.IsNullOrEmpty(replayKey))
			{
				return result;
			}
			if (!replay.InitialState.IsFTUEComplete)
			{
				return result;
			}
			string replayStream = replay.SerializeToBase64();
			if (string.IsNullOrEmpty(replayStream))
			{
				return result;
			}
			return new Dictionary<string, object>
			{
				{
					"protodata_version",
					newRecord.ProtoDataVersion
				},
				{
					"replay_key",
					replayKey
				},
				{
					"replay_stream",
					replayStream
				}
			};
		}

		public bool AppendAttackRecordsFromServer(Dictionary<string, object> data)
		{
			// Parsing and merging are left entirely to AttackRecordManager, whose result is
			// returned unchanged.
			return this.AttackRecordManager.AppendAttackRecordsFromServer(data);
		}
	}
}
