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
		public List<ProtoRandomTable> RetrieveCurrentCalendarRewardMonth()
		{
			List<ProtoRandomTable> list = new List<ProtoRandomTable>();
			for (int i = 1; i <= RTSData.ProtoGlobals.DaysInCalendarReward; i++)
			{
				// Ids take the form m{month}d{day}, with the month stored zero-based and shifted
				// by one; month 0, day 3 gives "m1d3". A missing table is added as is, so the list
				// always has DaysInCalendarReward entries.
				string id = "m" + (this.CalendarRewardMonth + 1) + "d" + i;
				list.Add(RTSData.LoadedData.GetProtoObject<ProtoRandomTable>(id, false));
			}
			return list;
		}

		public bool ConsumeCalendarReward()
		{
			ProtoRandomTable protoRandomTable = this.RetrieveAvailableCalendarReward();
			if (protoRandomTable != null)
			{
				List<RandomItemResult> cards = null;
				EVVONEX.Stats.StatsTracking.BumpEventID();
				cards = new List<RandomItemResult>();
				List<RandomItemResult> list = protoRandomTable.Roll(this, 1, false, false, false, null);
				for (int i = 0; i < list.Count; i++)
				{
					// Food rewards pass true to GrantItem and everything else passes false; the
					// flag is specific to food among resources.
					if (list[i].Type == ProtoRandomItem.ItemType.resource && list[i].ProtoAsResource.ResourceType == RTSResource.food)
					{
						this.GrantItem(list[i], ref cards, default(FVector2), true);
					}
					else
					{
						this.GrantItem(list[i], ref cards, default(FVector2), false);
					}
					if (list[i].Type == ProtoRandomItem.ItemType.resource)
					{
						// Stats logging matches on the item's string value, so a resource whose
						// value is not one of these five names is granted but not logged.
						if (list[i].Value == "gold")
						{
							EVVONEX.Stats.StatsTracking.LogBFEGoldAdd(null, true, false, false, list[i].ItemQty);
						}
						else if (list[i].Value == "gems")
						{
							EVVONEX.Stats.StatsTracking.LogBFEGemsAdd(null, true, false, false, list[i].ItemQty);
						}
						else if (list[i].Value == "wood")
						{
							EVVONEX.Stats.StatsTracking.LogBFEWoodAdd(null, true, false, false, list[i].ItemQty);
						}
						else if (list[i].Value == "food")
						{
							EVVONEX.Stats.StatsTracking.LogBFEFoodAdd(null, true, false, false, list[i].ItemQty);
						}
						else if (list[i].Value == "aether")
						{
							EVVONEX.Stats.StatsTracking.LogBFEAetherAdd(null, true, false, false, list[i].ItemQty);
						}
					}
				}
				List<RTSCardInstanceData> cardResult = this.GetCardResult(cards);
				if (cardResult.Count != 0)
				{
					// Card gains are stamped in whole seconds since the Unix epoch, taken from the
					// local clock rather than the simulation clock.
					long num = TimeUtils.ToMillisecondsSinceUnixEpoch(DateTime.Now) / 1000L;
					foreach (RTSCardInstanceData item in cardResult)
					{
						EVVONEX.Stats.StatsTracking.LogBFECardGain(item, num, EVVONEX.Stats.StatsTracking.transactionType.DailyReward, null);
					}
				}
				// The next calendar reward opens at the next midnight of simulation time, not 24
				// hours after claiming: claiming at 23:00 makes it available an hour later.
				this.CalendarRewardAvailableTime = new DateTime(this.Now.Year, this.Now.Month, this.Now.Day);
				this.CalendarRewardAvailableTime = this.CalendarRewardAvailableTime.AddDays(1.0);
				// Days consumed rises by exactly one per successful claim; a false return leaves
				// all state unchanged.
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

		public bool IsDailyRewardReady()
		{
			return this.Now >= this.DailyRewardAvailableTime;
		}

		public ProtoDailyReward GetAvailableDailyReward()
		{
			if (this.IsDailyRewardReady())
			{
				FixedPointNumber resourceAmount = this.GetResourceAmount(RTSResource.trophies);
				ProtoDailyReward protoDailyReward = null;
				// Picks the reward with the highest laurel requirement the player's trophies meet;
				// with trophies below every requirement the result is null and nothing can be
				// claimed.
				foreach (ProtoDailyReward current in RTSData.LoadedData.GetProtoInstances<EVVONEX.PELMEVEL.RTS.ProtoData.ProtoDailyReward>())
				{
					if (resourceAmount >= current.LaurelsRequired)
					{
						if (protoDailyReward == null || current.LaurelsRequired > protoDailyReward.LaurelsRequired)
						{
							protoDailyReward = current;
						}
					}
				}
				return protoDailyReward;
			}
			return null;
		}

		public bool ConsumeDailyReward()
		{
			ProtoDailyReward availableDailyReward = this.GetAvailableDailyReward();
			if (availableDailyReward != null)
			{
				// The next daily reward opens at today's reset hour, or tomorrow's if that hour
				// has already passed. With reset hour 4, claiming at 10:00 gives tomorrow 04:00,
				// while claiming at 02:00 gives today 04:00.
				this.DailyRewardAvailableTime = new DateTime(this.Now.Year, this.Now.Month, this.Now.Day, RTSData.ProtoGlobals.DailyRewardResetHour, 0, 0);
				if (this.Now.Hour >= RTSData.ProtoGlobals.DailyRewardResetHour)
				{
					this.DailyRewardAvailableTime += TimeSpan.FromDays(1.0);
				}
				// Gold, food and wood pass true while honor and ichor pass false for the same
				// third argument.
				this.AddResource(RTSResource.gold, availableDailyReward.Gold, true);
				this.AddResource(RTSResource.food, availableDailyReward.Food, true);
				this.AddResource(RTSResource.honor, availableDailyReward.Social, false);
				this.AddResource(RTSResource.ichor, availableDailyReward.Ichor, false);
				this.AddResource(RTSResource.wood, availableDailyReward.Wood, true);
				RTSBuilderEvents.SimEventDailyRewardGranted(this, availableDailyReward.Id);
				EVVONEX.Stats.StatsTracking.BumpEventID();
				return true;
			}
			return false;
		}

		public override void Update(DateTime now)
		{
			// The ten-minute threshold splits sessions: when both the gap since the last processed
			// time and the time since session start exceed 600 seconds, the old session is stored
			// and a new one begins. The MinValue check skips this on the very first update.
			double totalSeconds = (now - this.mCurrentRealTime).TotalSeconds;
			double totalSeconds2 = (now - this.SimStats.SessionStartTime).TotalSeconds;
			if (totalSeconds > 600.0 && totalSeconds2 > 600.0 && this.mCurrentRealTime != DateTime.MinValue)
			{
				this.SimStats.StoreLastSessionInfo(this.mCurrentRealTime);
				this.SimStats.StoreThisSessionInfo(now, this.SimStats.SessionId);
			}
			// Commands are processed in order of their real time, and only those due by now; later
			// ones stay queued for a future update.
			while (this.Commands.Count > 0 && this.Commands.First.Value.RealTime <= now)
			{
				RTSSimCommand rTSSimCommand = this.Commands.Shift<RTSSimCommand>();
				// The current real time is advanced to each command's own time before processing,
				// so quest and ambient updates see the command's moment rather than the wall
				// clock.
				this.mCurrentRealTime = rTSSimCommand.RealTime;
				this.ProcessCommand(rTSSimCommand);
				if (this.QuestManager != null)
				{
					this.QuestManager.Update(this.mCurrentRealTime);
				}
				this.AmbientManager.Update(this);
			}
			// After draining due commands, the clock catches up to now so the next session-gap
			// check measures from this update.
			this.mCurrentRealTime = now;
		}

		public static RTSBuilderSim Deserialize(string saveData)
		{
			return RTSSimulation.SerializeFromBase64(saveData) as RTSBuilderSim;
		}

		[Conditional("UNITY_EDITOR")]
		public static void ExportToCSV(RTSBuilderSim sim, string path)
		{
			using (FileStream fileStream = new FileStream(path, FileMode.Create))
			{
				using (StreamWriter streamWriter = new StreamWriter(fileStream))
				{
					streamWriter.Write("MapID,{0}\n", sim.Map.Name);

					foreach (RTSBuilderObject current in sim.Buildings)
					{
						// Exports non-clearable buildings plus any expansion building, even if
						// clearable; other clearables are left out of the layout.
						if (!current.IsClearable || current.ProtoBuilding.Family.Contains("expansion"))
						{
							streamWriter.Write("{0},{1},{2}\n", current.Proto.Name, current.Position.x, current.Position.y);
						}
					}
				}
			}
		}

		public static RTSBuilderSim CreateBuilderFromMap(ProtoMap map, EVVONEX.Core.Random rand, EVVONEX.Core.Random slotRand, bool fromCards = false)
		{
			RTSBuilderSim rTSBuilderSim = new RTSBuilderSim();
			rTSBuilderSim.SetupMap(map);
			rTSBuilderSim.mRand = rand;
			rTSBuilderSim.mSlotMachineRand = slotRand;
			// The map, random sources and buildings must be in place before the god is initialised
			// and levelled.
			RTSBuilderSim.FillBuilderFromMap(rTSBuilderSim, map, fromCards, false, false);
			rTSBuilderSim.GodManager.InitializeGod(map.God);
			rTSBuilderSim.GodManager.SetGodLevel(map.GodId, map.GodLevel, rTSBuilderSim);
			return rTSBuilderSim;
		}

		public List<Vec2i16> GetListOfFilledCoordinates()
		{
			List<Vec2i16> list = new List<Vec2i16>();
			for (int i = 0; i < this.Buildings.Count; i++)
			{
				Vec2i16 vec2i = this.Buildings[i].Position.ToVec2i16();
				// A building sitting on a foundation is recorded by its socket position, otherwise
				// by its own position, so foundation slots already taken can be matched by
				// coordinate.
				Vec2i16 item = ProtoBuilding.CalculateSocketPosition(vec2i, this.Buildings[i].ProtoBuilding, this.Buildings[i].ProtoBuilding.Foundation);
				if (item != Vec2i16.NegativeOne)
				{
					list.Add(item);
				}
				else
				{
					list.Add(vec2i);
				}
			}
			return list;
		}

		public void FillBuilderWithExpansionsAndFoundations()
		{
			// Runs once per simulation; the flag is set before placing so a repeated call does
			// nothing.
			if (!this.HasPlacedFoundationsAndExpansions)
			{
				this.mHasPlacedFoundationsAndExpansions = true;
				ProtoMap homeworldMap = ProtoMap.HomeworldMap;
				// Fringe refreshing is held off during bulk placement and done once at the end,
				// followed by a wall rebuild.
				this.Grid.DelayFringeExpansionCellsRefreshing = true;
				List<Vec2i16> listOfFilledCoordinates = this.GetListOfFilledCoordinates();
				for (int i = 0; i < homeworldMap.PlacedBuildings.Count; i++)
				{
					ProtoMap.BuildingPlacementData buildingPlacementData = homeworldMap.PlacedBuildings[i];
					int mapPlacementDataIndex = -1;
					// Homeworld slots whose coordinate is already occupied are skipped, so
					// existing buildings are never doubled.
					if (!AotSafe.Contains<Vec2i16>(listOfFilledCoordinates, homeworldMap.PlacedBuildings[i].Coords, Vec2i16.Comparer))
					{
						if (buildingPlacementData.RuntimeCardReference.ProtoBuilding.IsFoundation)
						{
							RTSBuilderSim.FillBuilding(this, i, buildingPlacementData, false, false, mapPlacementDataIndex);
						}
						else if (buildingPlacementData.RuntimeCardReference.ProtoBuilding.IsExpansionBlocker)
						{
							// Expansions not yet cleared are placed as blockers; cleared ones are
							// replaced by the tier's replacement building.
							if (!this.mClearedExpansionIds.Contains(ProtoExpansionPriceTier.CoordinateToId(buildingPlacementData.Coords, this.Grid)))
							{
								RTSBuilderSim.FillBuilding(this, i, buildingPlacementData, false, false, mapPlacementDataIndex);
							}
							else
							{
								ProtoExpansionPriceTier protoExpansionPriceTier = buildingPlacementData.ExpansionTier.Proto as ProtoExpansionPriceTier;
								// Centres the replacement on the blocker: blocker origin plus half
								// its footprint, minus half the replacement footprint. A 4x4
								// blocker at (10,10) with a 2x2 replacement gives (11,11).
								FVector2 fVector = buildingPlacementData.Coords.ToFVector2() + buildingPlacementData.RuntimeCardReference.ProtoBuilding.Footprint.ToFVector2() * FixedPointNumber.OneHalf - ((ProtoBuilding)protoExpansionPriceTier.ReplacementBuildingId.Proto).Footprint.ToFVector2() * FixedPointNumber.OneHalf;
								ProtoMap.BuildingPlacementData data = new ProtoMap.BuildingPlacementData
								{
									RuntimeCardReference = new RuntimeCardReference(protoExpansionPriceTier.ReplacementBuildingId.Proto as ProtoBuilding, 1, 1),
									Coords = fVector.ToVec2i16()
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

		public static void FillBuilderFromMap(RTSBuilderSim builderSim, ProtoMap src, bool fromCards = false, bool useCommands = false, bool createCards = false)
		{
			builderSim.Grid.DelayFringeExpansionCellsRefreshing = true;
			for (int i = 0; i < src.PlacedBuildings.Count; i++)
			{
				ProtoMap.BuildingPlacementData buildingPlacementData = src.PlacedBuildings[i];
				int num = -1;
				if (createCards)
				{
					ProtoBuilding protoBuilding = buildingPlacementData.RuntimeCardReference.ProtoBuilding;
					ProtoUnit protoUnit = buildingPlacementData.RuntimeCardReference.ProtoUnit;
					ProtoCard associatedProtoCard = protoBuilding.AssociatedProtoCard;
					if (associatedProtoCard != null)
					{
						// Walls share one card instance per card type, reusing the first found;
						// every other building gets its own new card.
						if (protoBuilding.IsWall && builderSim.CardManager.GetFirstInstanceofProtoID(associatedProtoCard.Id) != null)
						{
							num = builderSim.CardManager.GetFirstInstanceofProtoID(associatedProtoCard.Id).mInventoryIdx;
						}
						else
						{
							RTSCardInstanceData rTSCardInstanceData = new RTSCardInstanceData(associatedProtoCard.Id);
							rTSCardInstanceData.SetStar(protoBuilding.Stars, builderSim);
							builderSim.CardManager.AddCardInstance(rTSCardInstanceData);
							num = rTSCardInstanceData.mInventoryIdx;
						}
					}
					if (protoBuilding.IsWall)
					{
						// Only an exterior wall's card index is kept as the associated wall;
						// interior walls do not change it.
						if (!protoUnit.Tags[ProtoUnitTag.InteriorWall])
						{
							builderSim.AssociatedWall = num;
						}
					}
				}
				// Foundations and expansion blockers are never placed here; they come only from
				// FillBuilderWithExpansionsAndFoundations.
				if (!buildingPlacementData.RuntimeCardReference.ProtoBuilding.IsFoundation && !buildingPlacementData.RuntimeCardReference.ProtoBuilding.IsExpansionBlocker)
				{
					RTSBuilderSim.FillBuilding(builderSim, i, buildingPlacementData, fromCards, useCommands, num);
				}
			}
			builderSim.Grid.RefreshFringeExpansionCellStates();
		}

		private static void FillBuilding(RTSBuilderSim builderSim, int placementDataIndex, ProtoMap.BuildingPlacementData data, bool fromCards = false, bool useCommands = false, int cardIndex = -1)
		{
			RTSBuilderObject rTSBuilderObject = null;
			ProtoBuilding protoBuilding = data.RuntimeCardReference.ProtoBuilding;
			FVector2 position = data.Coords.ToFVector2();
			if (fromCards)
			{
				if (useCommands)
				{
					DebugPlaceBuildingCommand dataObject = new DebugPlaceBuildingCommand(protoBuilding.Id, position, -1, false);
					EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(dataObject, null, null);
				}
				else
				{
					RTSCardInstanceData rTSCardInstanceData = null;
					// With no card index given, the first inventory card matching both the
					// building proto and its star count is used; without a match the building is
					// placed directly.
					if (cardIndex == -1)
					{
						foreach (KeyValuePair<int, RTSCardInstanceData> current in builderSim.CardManager.CardInventory)
						{
							if (current.Value.GetAssociatedProto() == protoBuilding && current.Value.Stars == protoBuilding.Stars)
							{
								rTSCardInstanceData = current.Value;
								break;
							}
						}
					}
					else
					{
						rTSCardInstanceData = builderSim.CardManager.CardInventory[cardIndex];
					}
					if (rTSCardInstanceData != null)
					{
						rTSBuilderObject = builderSim.PlaceBuildingCard(rTSCardInstanceData.mInventoryIdx, true, position, false, true, false);
					}
					else
					{
						rTSBuilderObject = builderSim.FillBuilding(new RuntimeCardReference(protoBuilding.Id, 1, 1), position);
					}
				}
			}
			else if (builderSim.CardManager != null)
			{
				ProtoCard associatedProtoCard = protoBuilding.AssociatedProtoCard;
				if (associatedProtoCard != null && fromCards)
				{
					RTSCardInstanceData rTSCardInstanceData = new RTSCardInstanceData(associatedProtoCard.Id);
					rTSCardInstanceData.SetStar(protoBuilding.Stars, builderSim);
					builderSim.CardManager.AddCardInstance(rTSCardInstanceData);
					rTSBuilderObject = builderSim.PlaceBuildingCard(rTSCardInstanceData.mInventoryIdx, true, position, false, false, useCommands);
				}
				else
				{
					RuntimeCardReference r = data.RuntimeCardReference;
					rTSBuilderObject = builderSim.PositionAndRegisterBuilding(r, position, false);
					// The first temple family match records the associated temple here; the later
					// check only sets it when still unset (-1).
					if (rTSBuilderObject.ProtoBuilding.Family.Contains("temple"))
					{
						builderSim.mAssociatedTemple = rTSBuilderObject.InstanceID;
					}
				}
			}
			else
			{
				rTSBuilderObject = builderSim.FillBuilding(data.RuntimeCardReference, position);
			}
			if (rTSBuilderObject != null)
			{
				rTSBuilderObject.SetRotation(data.Rotation);
				if (rTSBuilderObject.IsExpansionBlocker)
				{
					rTSBuilderObject.SetExpansionTier(data.ExpansionTier);
				}
				// Rotation, gatehouse corners and the placement index are applied after placement
				// whichever path created the object.
				rTSBuilderObject.GatehouseCorners = data.GatehouseCorners;
				rTSBuilderObject.MapPlacementDataIndex = placementDataIndex;
				if (rTSBuilderObject.ProtoBuilding.Family.Equals("temple") && builderSim.mAssociatedTemple == -1)
				{
					builderSim.mAssociatedTemple = rTSBuilderObject.InstanceID;
				}
			}
		}

		public void PublishSocialState()
		{
			// Nothing is published before the first-time tutorial is complete, and a missing name
			// is reported to the session rather than published.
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

		public Dictionary<string, object> GetSocialState()
		{
			RuntimeCardReference r;
			Dictionary<string, object> dictionary = new Dictionary<string, object>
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
			if (this.GetSharedCard(out r))
			{
				string value = SimSerializationTypeRegistry.Instance.SerializeAndBase64Encode(delegate(SerializationTypeRegistry reg, BinaryWriter writer)
				{
					writer.Write<RuntimeCardReference>(r);
				});
				dictionary.Add("shared_card", value);
			}
			return dictionary;
		}

		public bool GetSharedCard(out RuntimeCardReference r)
		{
			// When no shared card is chosen, the first inventory card with tag bit 2 that is
			// neither a pinned god card nor a flare card is chosen and remembered.
			if (this.SharedCardIndex == -1)
			{
				foreach (KeyValuePair<int, RTSCardInstanceData> current in this.CardManager.CardInventory)
				{
					if (!current.Value.Proto.IsPinnedGodCard && current.Value.Proto.TagBits[2] && !current.Value.Proto.IsFlareCard)
					{
						this.SharedCardIndex = current.Value.mInventoryIdx;
						break;
					}
				}
			}
			RTSCardInstanceData rTSCardInstanceData = null;
			this.CardManager.CardInventory.TryGetValue(this.SharedCardIndex, out rTSCardInstanceData);
			// An index that no longer exists in the inventory yields an empty reference and false.
			if (rTSCardInstanceData == null)
			{
				r = new RuntimeCardReference();
				return false;
			}
			r = rTSCardInstanceData.CardReference;
			return true;
		}

		public int GetPvpStateSansBuilderHash()
		{
			int num = (int)this.mPlayer.BFID;
			// Combines identity, level, battle cards, slots and shared card with a multiply-by-17
			// hash; the buildings are not part of it.
			num = num * 17 + this.mPlayer.Name.GetHashCode();
			num = num * 17 + this.GetPlayerLevel();
			foreach (BattleCardData current in this.Army.BattleAbilities)
			{
				num = num * 17 + current.GetHashCode();
			}
			num = num * 17 + this.ConnectionSlots;
			RuntimeCardReference runtimeCardReference;
			if (this.GetSharedCard(out runtimeCardReference))
			{
				num = num * 17 + runtimeCardReference.GetHashCode();
			}
			return num;
		}

		public void PublishPvpState()
		{
		}

		public Dictionary<string, object> GetPvpState()
		{
			// Base data is sent as null unless the state holds a headquarters and a real map.
			string value = (this.StateIsValidForPvp() ? OpponentBuilderData.CreateFromSim(this).SerializeAndBase64Encode() : null);
			Dictionary<string, object> dictionary = new Dictionary<string, object>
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
			return dictionary;
		}

		public bool StateIsValidForPvp()
		{
			return this.BuildingListIsValidForPvp(this.Buildings) && this.Map != null && this.Map.Id != ProtoId.Null;
		}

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

		public void SetPvpOpponentData(Dictionary<string, object> data)
		{
			int num = 0;
			FixedPointNumber x = FixedPointNumber.One;
			this.GetTrophiesAndRating(data, out num, out x);
			List<object> list = (data.GetOrDefault("towns", null) as List<object>);
			// Only a response with exactly one town is used; any other count leaves the current
			// node unchanged.
			if (list == null || list.Count != 1)
			{
			}
			else
			{
				Dictionary<string, object> dictionary = list[0] as Dictionary<string, object>;
				if (dictionary == null)
				{
					BFDebug.Assert("opponent data entry is invalid.");
				}
				else
				{
					try
					{
						long orDefaultAs = dictionary.GetOrDefaultAs<long>("bfid", 0L);
						string orDefaultAs2 = dictionary.GetOrDefaultAs<string>("data", null);
						OpponentBuilderData opponentBuilderData = OpponentBuilderData.Base64DecodeAndDeserialize(orDefaultAs2, this);
						RaidableResources totalExposedResources = opponentBuilderData.GetTotalExposedResources();
						int num2 = 0;
						FixedPointNumber x2 = FixedPointNumber.One;
						this.GetTrophiesAndRating(dictionary, out num2, out x2);
						// Set the trophies and ratings
						opponentBuilderData.AttackerTrophies = num;
						opponentBuilderData.DefenderTrophies = num2;						
						opponentBuilderData.AttackerRating = x;
						opponentBuilderData.DefenderRating = x2;
						System.Console.WriteLine(string.Format ("OpponentData:  AttackerTrophies {0},  DefenderTrophies {1}, AttackerRating {2}, DefenderRating {3}", opponentBuilderData.AttackerTrophies, opponentBuilderData.DefenderTrophies, opponentBuilderData.AttackerRating, opponentBuilderData.DefenderRating));
						if (this.BuildingListIsValidForPvp(opponentBuilderData.Buildings) && opponentBuilderData.Map != null && opponentBuilderData.Map.Id != ProtoId.Null)
						{
							this.PopulatedPVPNode = new RTSPvpNodeData();
							this.PopulatedPVPNode.GodType = opponentBuilderData.User.Patron;
							this.PopulatedPVPNode.Level = opponentBuilderData.User.Level;
							this.PopulatedPVPNode.BuilderData = opponentBuilderData;
							this.PopulatedPVPNode.OpponentBFID = orDefaultAs;
							this.PopulatedPVPNode.Completed = false;
							this.RecentPVPOpponents.Add(orDefaultAs);
							this.AutomaticPVPRefreshTime = this.Now;
							// Recent opponents are capped at ten, dropping the oldest first.
							if (this.RecentPVPOpponents.Count > 10)
							{
								this.RecentPVPOpponents.RemoveAt(0);
							}
						}
						else
						{
							BFDebug.Assert("opponent builder info has bad data.  bfid:{0}", new object[]
							{
								orDefaultAs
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

		private bool GetTrophiesAndRating(Dictionary<string, object> data, out int trophies, out FixedPointNumber rating)
		{
			trophies = 0;
			rating = FixedPointNumber.One;
			bool flag = true;
			object obj = null;
			if (data.TryGetValue("trophies", out obj) && obj != null)
			{
				// Values arrive as boxed longs; another boxed type would throw on this cast.
				trophies = (int)((long)obj);
			}
			else
			{
				BFDebug.Assert("GetTrophiesAndRating - No trophies defined");
				flag = false;
			}
			if (data.TryGetValue("rating", out obj) && obj != null)
			{
				// Ratings arrive scaled by one hundred: 150 becomes 1.5. A missing value leaves
				// the rating at one and the result false.
				rating = FixedPointNumber.Create((long)obj) / FixedPointNumber.OneHundred;
			}
			else
			{
				BFDebug.Assert("SetPvpOpponentData - No opponent rating received from server");
				flag = false;
			}
			return flag;
		}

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
			// An unfinished generated battle counts as a loss with zero stars and duration, and
			// the attacker trophy change is applied locally before publishing.
			int attackerTrophyDelta = this.mGeneratedBattle.OpponentData.GetAttackerTrophyDelta(battleSummary.DamagePercent);
			int defenderTrophyDelta = this.mGeneratedBattle.OpponentData.GetDefenderTrophyDelta(battleSummary.DamagePercent);
			this.AddResource(RTSResource.trophies, FixedPointNumber.Create(attackerTrophyDelta), false);
			this.PublishPvpAttackRecord(null, this.mGeneratedBattle.OpponentData.User, attackerTrophyDelta, defenderTrophyDelta, resourcesStolen, battleSummary, -1L, false);
		}

		public void PublishPvpAttackRecord(BattleSimReplay replay, UserInfo defender, int attTrophyDT, int defTrophyDT, RaidableResources resourcesStolen, BattleSummary summary, long avengedBFID = -1L, bool won = false)
		{
			this.PublishAttackRecord(replay, defender, null, attTrophyDT, defTrophyDT, resourcesStolen, summary, avengedBFID, false, true);
		}

		public void PublishAvengeAttackRecord(BattleSimReplay replay, UserInfo defender, int attTrophyDT, int defTrophyDT, RaidableResources resourcesStolen, BattleSummary summary, long avengedBFID)
		{
			this.PublishAttackRecord(replay, defender, null, attTrophyDT, defTrophyDT, resourcesStolen, summary, avengedBFID, true, true);
		}

		public void PublishPveAttackRecord(BattleSimReplay replay, ProtoMap map, RaidableResources resourcesStolen, BattleSummary summary, bool ftueComplete)
		{
			this.PublishAttackRecord(replay, null, map, 0, 0, resourcesStolen, summary, -1L, false, ftueComplete);
		}

		private void PublishAttackRecord(BattleSimReplay replay, UserInfo defender, ProtoMap map, int attTrophyDT, int defTrophyDT, RaidableResources resourcesStolen, BattleSummary summary, long avengedBFID, bool forTheAvenged, bool ftueComplete)
		{
			if (RTSSession.RunOffline)
			{
				return;
			}
			// The simulation time in ticks serves as the record id and the key in the record
			// manager.
			long ticks = this.Now.Ticks;
			long num = (defender != null) ? defender.BFID : -1L;
			string text = (defender != null) ? defender.Name : map.FriendlyName;
			int num2 = (defender != null) ? defender.Level : map.PlayerRank;
			int num3 = (defender != null) ? defender.Trophies : 0;
			string text2 = (defender != null) ? defender.Patron : map.GodName;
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
			record.DefenderInfo.BFID = num;
			record.DefenderInfo.Name = text;
			record.DefenderInfo.Level = num2;
			record.DefenderInfo.Trophies = num3;
			record.DefenderInfo.Patron = text2;
			record.AttackerInfo.BFID = this.mPlayer.BFID;
			record.IsFTUE = !ftueComplete;
			// Avenge records are for the avenged player, so they are not added to this player's
			// own history.
			if (!forTheAvenged)
			{
				this.AttackRecordManager.AddRecord(ticks, record);
			}
			// Trophy deltas go out only for ordinary versus battles, never for avenge or
			// single-player records.
			bool isPvp = defender != null && !forTheAvenged;
			string damageMapStr = AttackRecordManager.ConvertDamageMapToString(summary.BuildingHealthPercents);
			Dictionary<string, object> dictionary = new Dictionary<string, object>
			{

				{
					"bfid",
					num
				},
				{
					"level",
					num2
				},
				{
					"tc_level",
					"0"
				},
				{
					"name",
					text
				},
				{
					"trophies",
					num3
				},
				{
					"patron",
					text2
				}
			};
			int playerLevel = this.GetPlayerLevel();
			Dictionary<string, object> dictionary2 = new Dictionary<string, object>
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
				dictionary.Add("trophy_dt", defTrophyDT);
				dictionary2.Add("trophy_dt", attTrophyDT);
			}
			Dictionary<string, object> dictionary3 = new Dictionary<string, object>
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
			if (forTheAvenged)
			{
				msgType = "attack_record_avenge";
				dictionary3.Add("real_defender_id", num);
				// For avenge records the defender entry carries the avenged player's id while the
				// real defender goes in the results.
				dictionary["bfid"] = avengedBFID;
			}
			else if (avengedBFID != -1L)
			{
				dictionary3.Add("disallowAvenge", 1);
			}
		}

		private Dictionary<string, object> GetReplayData(BattleSimReplay replay, AttackRecord newRecord)
		{
			Dictionary<string, object> result = null;
			// Replay data is sent only with a data version, a non-empty replay key, a replay
			// started after the tutorial, and a non-empty serialised stream; otherwise it is null.
			if (string.IsNullOrEmpty(newRecord.ProtoDataVersion))
			{
				return result;
			}
			string text = (replay != null) ? newRecord.ToReplayKey() : null;
			if (string.IsNullOrEmpty(text))
			{
				return result;
			}
			if (!replay.InitialState.IsFTUEComplete)
			{
				return result;
			}
			string text2 = replay.SerializeToBase64();
			if (string.IsNullOrEmpty(text2))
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
					text
				},
				{
					"replay_stream",
					text2
				}
			};
		}

		public bool AppendAttackRecordsFromServer(Dictionary<string, object> data)
		{
			bool flag = this.AttackRecordManager.AppendAttackRecordsFromServer(data);
			return flag;
		}
	}
}
