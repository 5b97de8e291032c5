/*
 * Turns builder-simulation happenings into UI notification objects and hands them to the
 * simulation's RaiseSimEvent. Nearly every helper first checks HasUxEventListener and returns
 * before allocating anything when nobody listens; the PvE trigger and start helpers skip that
 * check. Each helper then builds a new event, stores a BuilderEvents value as the integer Type,
 * fills a few payload slots and raises it. The slots (InstanceID, ProtoId, Value1 to Value3,
 * mBoolValue, Data) are generic, so their meaning depends on Type and a listener must decode them
 * per event value. The quest update helper also records its event in the simulation's
 * UncaughtQuestEvents list.
 */
namespace EVVONEX.PELMEVEL.RTS
{
	using EVVONEX.PELMEVEL.RTS.ProtoData;
	using System.Collections.Generic;
	using EVVONEX.Core.Math;

	/// <summary>
	/// Extension methods of the RTSBuilderSim
	/// </summary>
	public static class RTSBuilderEvents
	{
		#region Builder Events
		/// <summary>
		/// Each value is cast to int and written into an event's Type, and
		/// RTSBuilderSimUxEvent.UxEventType casts it back. The numbers are explicit, so adding a
		/// value at the end leaves existing ones untouched, but renumbering an existing member
		/// changes what listeners compare against.
		/// </summary>
		public enum BuilderEvents
		{
			Buy = 0,
			Place = 1,
			Move = 2,
			Delete = 3,
			BuildingTaskStarted = 4,
			BuildingTaskCompleted = 5,
			Consume = 6,
			Sell = 7,
			ResourcesCollected = 8,
			BuildingUpgradeComplete = 9,
			DebugMessage = 10,
			RankUp = 11,
			CodexChanged = 12,
			/// <summary>
			/// Raised by both SimEventCardUpgraded and SimEventSocketedCardChanged. The first puts
			/// the card id in Value1 and the building instance in Value2. The second puts the
			/// building instance in InstanceID and the index in Value1. A listener for this value
			/// therefore sees two payload layouts.
			/// </summary>
			CardUpgraded = 13,
			ItemGranted = 14,
			AttackRecordProcessed = 15,
			DebugForcedWin = 16,
			FavorChanged = 17,
			TempleChanged = 18,
			MarketRefreshed = 19,
			BuildingRotated = 20,
			TempleChangeStarted = 21,
			/// <summary>
			/// Raised by SimEventFoundationChange, whose name differs from this member.
			/// </summary>
			BuildingSocketChange = 22,
			WallSocketChange = 23,
			QuestMessage = 24,
			QuestUpdate = 25,
			FTUEComplete = 26,
			TriggerAIBattle = 27,
			DailyRewardsGranted = 28,
			TriggerPveBattle = 29,
			StartPveBattle = 30,
			PandorasBoxItemsGranted = 31,
			DefenseChestOpenItems = 32,
			TempleLevelUp = 33,
			FogClearedEvent = 34,
			PvpNodeClearedEvent = 35,
			PvpNodeInvadedEvent = 36,			
			BattleAbilitiesChanged = 37,
			/// <summary>
			/// Raised by SimEventGuildWarRewardsClaimed, which carries the rewards in an
			/// RTSPandorasBoxItemsGrantedSimEvent rather than a class of its own.
			/// </summary>
			GWRewardsClaimed = 38,
			GWFlagPlaced = 39,			
			AmbientExpired = 40,
			AmbientSpawned = 41,
			PandoraFreeOffer = 42,
			CardChangeDurability = 43,
			CardFusionEvent = 44,
			GodLevelUp = 45,
		}
		#endregion

		#region Ambient Nodes
		/// <summary>
		/// The ambient handle travels in Value1 and the prototype in ProtoId, so listeners match a
		/// later AmbientExpired event by comparing Value1.
		/// </summary>
		public static void SimEventAmbientSpawned(this RTSBuilderSim sim, int handle, ProtoId protoID)
		{
			// This early return keeps the simulation from allocating event objects when nothing is
			// listening; the same guard opens most helpers below.
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.AmbientSpawned;
			simEvent.Value1 = handle;
			simEvent.ProtoId = protoID;
			sim.RaiseSimEvent(simEvent);
		}

		/// <summary>
		/// Only Value1 is set, so ProtoId keeps its ProtoId.Null default and a listener must find
		/// the prototype from the handle it saw at spawn time.
		/// </summary>
		public static void SimEventAmbientExpired(this RTSBuilderSim sim, int handle)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.AmbientExpired;
			simEvent.Value1 = handle;
			sim.RaiseSimEvent(simEvent);
		}
		#endregion

		#region Construction Gestures
		public static void SimEventBuy(this RTSBuilderSim sim, int instanceID, ProtoId protoId)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.Buy;
			simEvent.InstanceID = instanceID;
			simEvent.ProtoId = protoId;
			sim.RaiseSimEvent(simEvent);
		}

		/// <summary>
		/// The new temple goes in InstanceID and the previous one in Value1. When the caller omits
		/// oldId, Value1 is -1.
		/// </summary>
		public static void SimEventTempleChanged(this RTSBuilderSim sim, int newId, int oldId = -1)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.TempleChanged;
			simEvent.InstanceID = newId;
			simEvent.Value1 = oldId;
			sim.RaiseSimEvent(simEvent);
		}

		/// <summary>
		/// Uses the same slot layout as SimEventTempleChanged, differing only in Type, so one
		/// decoder can serve both events.
		/// </summary>
		public static void SimEventTempleChangeStarted(this RTSBuilderSim sim, int newId, int oldId = -1)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.TempleChangeStarted;
			simEvent.InstanceID = newId;
			simEvent.Value1 = oldId;
			sim.RaiseSimEvent(simEvent);
		}

		public static void SimEventFoundationChange(this RTSBuilderSim sim, int newId)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.BuildingSocketChange;
			simEvent.InstanceID = newId;
			sim.RaiseSimEvent(simEvent);
		}

		public static void SimEventWallChange(this RTSBuilderSim sim, int newId)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.WallSocketChange;
			simEvent.InstanceID = newId;
			sim.RaiseSimEvent(simEvent);
		}
        
		public static void SimEventCodexChanged(this RTSBuilderSim sim)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.CodexChanged;
			sim.RaiseSimEvent(simEvent);
		}

        /// <summary>
        /// Uses RTSCraftSimEvent rather than RTSBuilderSimEvent, so the reward, location and
        /// ambient handle have named fields. An omitted ambientHandle stays -1, and an omitted
        /// location is default(FVector2).
        /// </summary>
        public static void SimEventItemGranted(this RTSBuilderSim sim, ProtoId ResourcePID, RandomItemResult Reward, 
            FVector2 location = default(FVector2), int ambientHandle = -1)
        {
            if (!sim.HasUxEventListener)
            {
                return;
            }

            var simEvent = new RTSCraftSimEvent();
            simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.ItemGranted;
			simEvent.ProtoId = ResourcePID;
			simEvent.ProtoRandomItem1 = Reward;
			simEvent.location = location;
			simEvent.ambientHandle = ambientHandle;
			sim.RaiseSimEvent(simEvent);
        }

		/// <summary>
		/// The reward lists are stored by reference, not copied. A caller that changes them after
		/// raising the event changes what the listener reads. FirstTimeRewards is null when
		/// omitted.
		/// </summary>
		public static void SimEventPandorasBoxItemsGranted(this RTSBuilderSim sim, List<RandomItemResult> rewards,
															ProtoId ChestId, List<RandomItemResult> firstTimeRewards = null)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			RTSPandorasBoxItemsGrantedSimEvent simEvent = new RTSPandorasBoxItemsGrantedSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.PandorasBoxItemsGranted;
			simEvent.Rewards = rewards;
			simEvent.FirstTimeRewards = firstTimeRewards;
			simEvent.ProtoChestId = ChestId;
			sim.RaiseSimEvent(simEvent);
		}
		
		/// <summary>
		/// Shares the reward and first-time-reward pair with the chest events but has no chest id;
		/// firstTimeRewards may be null.
		/// </summary>
		public static void SimEventTempleLevelUp(this RTSBuilderSim sim, List<RandomItemResult> rewards, 
                                                 List<RandomItemResult> firstTimeRewards = null)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var simEvent = new RTSSimEventTempleLevelUpEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.TempleLevelUp;
			simEvent.FirstTimeRewards = firstTimeRewards;
			simEvent.Rewards = rewards;
			sim.RaiseSimEvent(simEvent);
		}

		public static void SimEventFogCleared(this RTSBuilderSim sim, ProtoId fog)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}
			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.FogClearedEvent;
			simEvent.ProtoId = fog;
			sim.RaiseSimEvent(simEvent);
		}

		public static void SimEventPvpNodeCleared(this RTSBuilderSim sim, ProtoId node)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}
			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.PvpNodeClearedEvent;
			simEvent.ProtoId = node;
			sim.RaiseSimEvent(simEvent);
		}

		public static void SimEventPvpNodeInvaded(this RTSBuilderSim sim, ProtoId node)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}
			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.PvpNodeInvadedEvent;
			simEvent.ProtoId = node;
			sim.RaiseSimEvent(simEvent);
		}

		public static void SimEventBattleAbilitiesChanged(this RTSBuilderSim sim)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}
			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.BattleAbilitiesChanged;
			sim.RaiseSimEvent(simEvent);
		}

		/// <summary>
		/// Reuses the Pandora's box event class with a different Type, leaving FirstTimeRewards
		/// null and ProtoChestId at its default. A listener must branch on Type, not on the class,
		/// to tell the two apart.
		/// </summary>
		public static void SimEventGuildWarRewardsClaimed(this RTSBuilderSim sim, List<RandomItemResult> rewards)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}
			var simEvent = new RTSPandorasBoxItemsGrantedSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.GWRewardsClaimed;
			simEvent.Rewards = rewards;
			sim.RaiseSimEvent(simEvent);
		}

		/// <summary>
		/// Takes an RTSSimulation without the this modifier, so it is not an extension method. It
		/// must be called as RTSBuilderEvents.SimEventPandoraFreeOffer(sim). The event carries no
		/// Data.
		/// </summary>
		public static void SimEventPandoraFreeOffer(RTSSimulation sim)
		{
			if(!sim.HasUxEventListener)
			{
				return;
			}
			var simEvent = new RTSGenericSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.PandoraFreeOffer;
			sim.RaiseSimEvent(simEvent);
		}

		/// <summary>
		/// These are rewards sent via chest events. Typically the data sent in is already a cloned copy of the chest items.
		/// </summary>
		public static void SimEventChestClaimed(this RTSBuilderSim sim, List<RandomItemResult> rewards,
													ProtoId ChestId, List<RandomItemResult> firstTimeRewards = null)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			// The payload shape is identical to RTSPandorasBoxItemsGrantedSimEvent, but a separate
			// class and Type keep chest-open rewards distinguishable. The lists are passed through
			// without copying.
			RTSDefenseChestOpenItemsGrantedSimEvent simEvent = new RTSDefenseChestOpenItemsGrantedSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.DefenseChestOpenItems;
			simEvent.Rewards = rewards;
			simEvent.FirstTimeRewards = firstTimeRewards;
			simEvent.ProtoChestId = ChestId;
			sim.RaiseSimEvent(simEvent);
		}

		public static void SimEventGuildWarFlagPurchased(this RTSBuilderSim sim, ProtoId nodeId)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}
			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.GWFlagPlaced;
			simEvent.ProtoId = nodeId;
			sim.RaiseSimEvent(simEvent);
		}
		#endregion

		#region Simulation Events
		public static void SimEventDailyRewardGranted(this RTSBuilderSim sim, ProtoId DailyRewardId)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.DailyRewardsGranted;
			simEvent.ProtoId = DailyRewardId;
			sim.RaiseSimEvent(simEvent);
		}

		/// <summary>
		/// Stored under CardUpgraded: InstanceID is the associated building and Value1 is the
		/// index.
		/// </summary>
		public static void SimEventSocketedCardChanged(this RTSBuilderSim sim, int cidIdx, int associatedInstanceId)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.CardUpgraded;
			simEvent.InstanceID = associatedInstanceId;
			simEvent.Value1 = cidIdx;
			sim.RaiseSimEvent(simEvent);
		}

		public static void SimEventPlace(this RTSBuilderSim sim, int instanceID, ProtoId protoId, bool selectAfterPlacement)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.Place;
			simEvent.InstanceID = instanceID;
			simEvent.ProtoId = protoId;
			// mBoolValue carries the selection flag, so a listener reading Place events decides
			// from it whether to select the new instance.
			simEvent.mBoolValue = selectAfterPlacement;
			sim.RaiseSimEvent(simEvent);
		}

		public static void SimEventDelete(this RTSBuilderSim sim, int instanceID)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.Delete;
			simEvent.InstanceID = instanceID;
			sim.RaiseSimEvent(simEvent);
		}

		public static void SimEventUpgradeComplete(this RTSBuilderSim sim, int instanceID)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.BuildingUpgradeComplete;
			simEvent.InstanceID = instanceID;
			sim.RaiseSimEvent(simEvent);
		}

		public static void SimEventMove(this RTSBuilderSim sim, int instanceID, ProtoId protoId)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var moveEvent = new RTSBuilderSimEvent();
			moveEvent.Type = (int)RTSBuilderEvents.BuilderEvents.Move;
			moveEvent.InstanceID = instanceID;
			moveEvent.ProtoId = protoId;
			sim.RaiseSimEvent(moveEvent);
		}

		public static void SimEventBuildingTaskStarted(this RTSBuilderSim sim, int buildingInstanceID, RTSBuildingTask task)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			// The task enum is cast to int into Value1. A listener casts it back to
			// RTSBuildingTask, so reordering that enum changes how earlier tasks decode.
			sim.RaiseSimEvent(new RTSBuilderSimEvent
			{
				Type = (int)RTSBuilderEvents.BuilderEvents.BuildingTaskStarted,
				InstanceID = buildingInstanceID,
				Value1 = (int)task
			});
		}

		public static void SimEventBuildingTaskCompleted(this RTSBuilderSim sim, int buildingInstanceID, RTSBuildingTask task)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			sim.RaiseSimEvent(new RTSBuilderSimEvent
			{
				Type = (int)RTSBuilderEvents.BuilderEvents.BuildingTaskCompleted,
				InstanceID = buildingInstanceID,
				Value1 = (int)task
			});
		}

		/// <summary>
		/// The new rank's Id goes in ProtoId and only the previous rank's Level in Value1. For
		/// example, going from level 4 to a rank with Id X yields ProtoId X and Value1 4. The four
		/// reward lists are passed through uncopied.
		/// </summary>
		public static void SimEventRankUp(this RTSBuilderSim sim, ProtoPlayerRank prevRank, ProtoPlayerRank newRank, List<RandomItemResult> rewards, List<RandomItemResult> newRewards, List<RandomItemResult> hqrewards, List<RandomItemResult> hqnewRewards)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			RTSRankUpSimEvent simEvent = new RTSRankUpSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.RankUp;
			simEvent.ProtoId = newRank.Id;
			simEvent.Value1 = prevRank.Level;
			simEvent.Rewards = rewards;
			simEvent.NewRewards = newRewards;
			simEvent.HQRewards = hqrewards;
			simEvent.HQNewRewards = hqnewRewards;
			sim.RaiseSimEvent(simEvent);
		}

		/// <summary>
		/// Reuses RTSRankUpSimEvent with a different layout. ProtoId is the god's Id, not a
		/// level's, and Value1 and Value2 hold the previous and new levels, so 2 to 3 gives Value1
		/// 2 and Value2 3. NewRewards and both HQ lists stay null.
		/// </summary>
		public static void SimEventGodLevelUp(this RTSBuilderSim sim, ProtoGodLevel prevRank, ProtoGodLevel newRank, List<RandomItemResult> rewards, ProtoGod god)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			RTSRankUpSimEvent simEvent = new RTSRankUpSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.GodLevelUp;
			simEvent.ProtoId = god.Id;
			simEvent.Value1 = prevRank.Level;
			simEvent.Rewards = rewards;
			simEvent.Value2 = newRank.Level;
			sim.RaiseSimEvent(simEvent);
		}

		/// <summary>
		/// Value1 is the base amount, Value2 the bonus and Value3 the ambient handle. A collection
		/// of 100 plus 20 bonus from a building gives 100, 20 and -1.
		/// </summary>
		public static void SimEventResourcesCollected(this RTSBuilderSim sim, int instanceID, ProtoId protoId, int amountCollected, int bonusResources, int ambientHandle = -1)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.ResourcesCollected;
			simEvent.InstanceID = instanceID;
			simEvent.ProtoId = protoId;
			simEvent.Value1 = amountCollected;
			simEvent.Value2 = bonusResources;
			simEvent.Value3 = ambientHandle;
			sim.RaiseSimEvent(simEvent);
		}

		/// <summary>
		/// Leaves InstanceID at the base class default of -1; the building instance travels in
		/// Value2 instead.
		/// </summary>
		public static void SimEventCardUpgraded(this RTSBuilderSim sim, int cardID, int BuildingInstanceId)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			sim.RaiseSimEvent(new RTSBuilderSimEvent
			{
				Type = (int)RTSBuilderEvents.BuilderEvents.CardUpgraded,
				Value1 = cardID,
				Value2 = BuildingInstanceId
			});
		}
		
		/// <summary>
		/// Carries both card references so a listener can present the fused result against its
		/// inputs; no other slots are set.
		/// </summary>
		public static void SimEventCardFusion(this RTSBuilderSim sim, RuntimeCardReference before, RuntimeCardReference after)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			sim.RaiseSimEvent(new RTSCardFusionSimEvent
			{
				Type = (int)RTSBuilderEvents.BuilderEvents.CardFusionEvent,
				Before = before,
				After = after,
			});
		}

		public static void SimEventBuildingRotated(this RTSBuilderSim sim, int instanceID)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			sim.RaiseSimEvent(new RTSBuilderSimEvent
			{
				Type = (int)RTSBuilderEvents.BuilderEvents.BuildingRotated,
				InstanceID = instanceID
			});
		}

		/// <summary>
		/// Static rather than an extension, taking the base RTSSimulation.
		/// </summary>
		public static void SimEventQuestUpdate(RTSSimulation sim, ProtoId protoID, string counterName)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var msgEvent = new RTSQuestUpdateSimEvent
			{
				Type = (int)RTSBuilderEvents.BuilderEvents.QuestUpdate,
				ProtoId = protoID,
				QuestCounterName = counterName
			};
			// After raising, the sim is cast to RTSBuilderSim and the event is appended to
			// UncaughtQuestEvents. Passing any other simulation type throws InvalidCastException
			// at the cast, after the event has already gone out. Because of the guard above,
			// nothing is recorded when no listener exists.
			sim.RaiseSimEvent(msgEvent);
			((RTSBuilderSim)sim).UncaughtQuestEvents.Add(msgEvent);
		}

		/// <summary>
		/// mBoolValue tells whether a new quest was activated. ProtoId names the quest.
		/// </summary>
		public static void SimEventQuestMessage(RTSSimulation sim, bool newQuestActivated, ProtoId protoId)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			sim.RaiseSimEvent(new RTSBuilderSimEvent
			{
				Type = (int)RTSBuilderEvents.BuilderEvents.QuestMessage,
				ProtoId = protoId,
				mBoolValue = newQuestActivated
			});
		}

		/// <summary>
		/// Static like the other RTSSimulation helpers, and the event carries only its Type.
		/// </summary>
		public static void SimEventFTUEComplete(RTSSimulation sim)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			sim.RaiseSimEvent(new RTSBuilderSimEvent
			{
				Type = (int)RTSBuilderEvents.BuilderEvents.FTUEComplete,
			});
		}

		/// <summary>
		/// Only the inventory index is sent, so a listener looks the card up by that index.
		/// </summary>
		public static void SimEventCardChangeDurability(RTSSimulation sim, int cardInventoryIdx)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			sim.RaiseSimEvent(new RTSCardChangeDurability
			{
				Type = (int)RTSBuilderEvents.BuilderEvents.CardChangeDurability,
				CardInventoryIndex = cardInventoryIdx
			});
		}

		/// <summary>
		/// The ProtoId is placed in the object-typed Data field, and a listener must cast Data back
		/// to ProtoId.
		/// </summary>
		public static void SimEventTriggerAIBattle(RTSSimulation sim, ProtoId name)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			sim.RaiseSimEvent(new RTSGenericSimEvent
			{
				Type = (int)RTSBuilderEvents.BuilderEvents.TriggerAIBattle,
				Data = name
			});
		}

		/// <summary>
		/// Unlike most helpers here, this one has no HasUxEventListener check, so the event is
		/// built and raised on every call. Data holds a string name, not a ProtoId as in
		/// SimEventTriggerAIBattle.
		/// </summary>
		public static void SimEventTriggerPveBattle(RTSSimulation sim, string name)
		{
			sim.RaiseSimEvent(new RTSGenericSimEvent
			{
				Type = (int)RTSBuilderEvents.BuilderEvents.TriggerPveBattle,
				Data = name
			});
		}

		/// <summary>
		/// Also raises without the listener check, and Data is a string.
		/// </summary>
		public static void SimEventStartPveBattle(RTSSimulation sim, string name)
		{
			sim.RaiseSimEvent(new RTSGenericSimEvent
			{
				Type = (int)RTSBuilderEvents.BuilderEvents.StartPveBattle,
				Data = name
			});
		}

		/// <summary>
		/// recordID is boxed as a long in Data. A listener must unbox it as long, because unboxing
		/// it directly to int throws InvalidCastException.
		/// </summary>
		public static void AttackRecordProcessed(this RTSBuilderSim sim, long recordID)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var event_ = new RTSGenericSimEvent();
			event_.Type = (int)RTSBuilderEvents.BuilderEvents.AttackRecordProcessed;
			event_.Data = recordID;
			sim.RaiseSimEvent(event_);
		}

		/// <summary>
		/// Used when we debug force the outcome of a battle for pve.
		/// </summary>
		public static void DebugForcedWin(this RTSBuilderSim sim, BattleCompletedEvent bce)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			// The whole BattleCompletedEvent object is stored in Data, so a listener receives that
			// same instance rather than a copy.
			sim.RaiseSimEvent(new RTSGenericSimEvent
			{
				Type = (int)RTSBuilderEvents.BuilderEvents.DebugForcedWin,
				Data = bce
			});
		}

		/// <summary>
		/// Carries no payload beyond its Type.
		/// </summary>
		public static void FavorChangedEvent(this RTSBuilderSim sim)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.FavorChanged;
			sim.RaiseSimEvent(simEvent);
		}

		/// <summary>
		/// Like FavorChangedEvent, only Type is set.
		/// </summary>
		public static void MarketRefreshedEvent(this RTSBuilderSim sim)
		{
			if (!sim.HasUxEventListener)
			{
				return;
			}

			var simEvent = new RTSBuilderSimEvent();
			simEvent.Type = (int)RTSBuilderEvents.BuilderEvents.MarketRefreshed;
			sim.RaiseSimEvent(simEvent);
		}

		#endregion
	}
}
