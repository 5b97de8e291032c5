/*
 * Builds one shared serialization type registry for the simulation and fills it once with the
 * simulation's data, manager, object, replay and command types. The static constructor runs before
 * any static member or instance of the class is used. It first runs the base class helper setup,
 * then reaches the singleton through the Instance property and adds each type with Register or
 * RegisterHelpers. Because the runtime finishes a static constructor before other code may touch
 * the class, callers outside it always read an Instance that already holds every registration
 * listed here.
 */
namespace EVVONEX.PELMEVEL.RTS
{
	using EVVONEX.Core.Serialization;
	using EVVONEX.PELMEVEL.RTS.ProtoData;

	/// <summary>
	/// Adds no registration logic of its own; every type below goes in through the inherited
	/// Register and RegisterHelpers methods, called on the single object kept in mInstance.
	/// </summary>
	public sealed class SimSerializationTypeRegistry : SerializationTypeRegistry
	{
		/// <summary>
		/// Adds none of the types listed in the static constructor; only the object stored in
		/// mInstance receives them, so a registry built directly with this constructor holds only
		/// what the base constructor gives it.
		/// </summary>
		public SimSerializationTypeRegistry() : base() { }
		/// <summary>
		/// Hands import to the base constructor, which decides what is taken from it; nothing in
		/// this class calls this overload, and the result is separate from the singleton.
		/// </summary>
		public SimSerializationTypeRegistry(SerializationTypeRegistry import) : base(import) { }

		/// <summary>
		/// The shared registry that the static constructor fills.
		/// </summary>
		public static SimSerializationTypeRegistry Instance
		{
			get
			{
				// True only on the very first read, which is the first Register call inside the
				// static constructor; by the time outside code can reach this getter, the static
				// constructor has finished and mInstance is set.
				if (mInstance == null)
				{
					mInstance = new SimSerializationTypeRegistry();
				}
				return mInstance;
			}
		}

		/// <summary>
		/// Runs exactly once, before the first use of Instance or the first construction of any
		/// SimSerializationTypeRegistry, so even code that only builds its own registry triggers
		/// the filling of the singleton first.
		/// </summary>
		static SimSerializationTypeRegistry()
		{
			// Called before any type is added, so whatever the base class prepares here is in
			// place for every Register and RegisterHelpers call that follows.
			SerializationTypeRegistry.RegisterSerializationHelpers();

			// This first use of Instance creates mInstance; every later line in this constructor
			// adds to that same object rather than to a new one.
			Instance.Register<BattleSummary>();
			Instance.Register<UserInfo>();
			Instance.Register<RandomItemResult>();
			Instance.Register<OpponentBuilderData>();
			Instance.Register<GeneratedBattle>();
			Instance.Register<EventDescription>();
			Instance.Register<RTSPvpNodeData>();
			Instance.Register<RaidableResources>();
			Instance.Register<InstanceTable>();

			// The replay, simulation and command groups below each open with a RegisterHelpers
			// call on one type, followed by Register calls for related types.
			Instance.Register<SimulationFilm>();

			// RegisterHelpers rather than Register is used for this type, as it is for
			// SimulationReplay, RTSSimObject, RTSSimCommand, SimDebugFlagSetCommand,
			// BattleSimCommand and UserCommand.
			Instance.RegisterHelpers<RTSSimulation>();
			Instance.Register<RTSBattleSim>();
			Instance.Register<RTSBuilderSim>();

			Instance.RegisterHelpers<SimulationReplay>();
			Instance.Register<BuilderSimReplay>();
			Instance.Register<BattleSimReplay>();

			Instance.Register<ConsumeBoostCardCommand>();
			// A nested type is registered the same way as a top-level one, through its full
			// qualified name.
			Instance.Register<RTSBuilderSim.SharedCardUsageData>();

			Instance.Register<GuildWarTeam>();
			Instance.Register<GuildWarNode>();
			Instance.Register<GuildWarEvent>();
			Instance.Register<GuildWarObject>();

			Instance.Register<RTSArmy>();
			Instance.Register<RTSCardManager>();
			Instance.Register<RTSWorldManager>();
			Instance.Register<AttackRecordManager>();
			Instance.Register<QuestManager>();
			Instance.Register<AmbientManager>();
			Instance.Register<RewardChestManager>();
			Instance.Register<AmbientSlot>();
			Instance.Register<AmbientObjectInstance>();
			Instance.Register<SimStats>();

			Instance.Register<ScheduledEventManager>();

			Instance.Register<RTSPlayer>();
			Instance.Register<BattleCardData>();
			Instance.Register<RTSCardInstanceData>();
			Instance.Register<RTSBattleInstanceData>();
			Instance.Register<AttackRecord>();

			Instance.Register<QuestInstance>();

			Instance.Register<RTSBattleObject>();
			Instance.Register<RTSBuilderObject>();

			// Registered with RegisterHelpers after the battle and builder object types have been
			// added with Register.
			Instance.RegisterHelpers<RTSSimObject>();

			Instance.Register<RewardChest>();
			Instance.Register<GodManager>();
			Instance.Register<UserGodData>();
			Instance.Register<ScheduledEvent>();

			// Opens the command section; the debug flag, battle and user command groups that
			// follow each start with their own RegisterHelpers call.
			Instance.RegisterHelpers<RTSSimCommand>();

			Instance.RegisterHelpers<SimDebugFlagSetCommand>();
			Instance.Register<SimDebugFlagsResetCommand>();

			Instance.RegisterHelpers<BattleSimCommand>();

			Instance.RegisterHelpers<BattleUserCommand>();

			Instance.Register<ArmyAttackCommand>();
			Instance.Register<CastAbilityCommand>();
			Instance.Register<InvokeUserActivatedAbilityCommand>();
			Instance.Register<ExitBattleCommand>();
			Instance.Register<BattleAutoStartCommand>();

			Instance.Register<RTSBuildingTaskCommand>();
			Instance.Register<WorldManagerUpdateCommand>();

			// Everything from here to the end of the constructor is added with Register, including
			// the guild war, feed and debug commands.
			Instance.RegisterHelpers<UserCommand>();

			Instance.Register<RemoveWallCardCommand>();
			Instance.Register<ClearExpansionCommand>();
			Instance.Register<CollectResourceCommand>();
			Instance.Register<EndBattleCommand>();
			Instance.Register<MoveBuildingCommand>();
			Instance.Register<RotateWallCommand>();
			Instance.Register<MoveWallCommand>();
			Instance.Register<PlaceBuildingCardCommand>();
			Instance.Register<BuyBuildingCommand>();
			Instance.Register<ReturnBuildingCardCommand>();

			Instance.Register<StartPveBattleCommand>();
			Instance.Register<StartPvpBattleCommand>();
			Instance.Register<ScoutBattleCommand>();
			Instance.Register<StartScoutedBattleCommand>();
			Instance.Register<StartAIBattleCommand>();

			Instance.Register<PutCardInDeckCommand>();
			Instance.Register<SetDeckCommand>();
			Instance.Register<AddConsumableToDeckCommand>();
			Instance.Register<RemoveCardFromDeckCommand>();
			Instance.Register<SwapConsumableIntoDeckCommand>();
			Instance.Register<BuyCardPackCommand>();
			Instance.Register<SetSharedCardCommand>();
			Instance.Register<SendThankYouCommand>();
			Instance.Register<ConsumeThanksCommand>();
			Instance.Register<SetFriendCardCommand>();

			Instance.Register<AccelerateBuildingCommand>();
			Instance.Register<AccelerateHarvestableCommand>();
			Instance.Register<BuyResourcesCommand>();
			Instance.Register<BuyMultipleResourcesCommand>();
			Instance.Register<PurchaseShopItemCommand>();
			Instance.Register<SwitchTempleCommand>();
			Instance.Register<RepairTempleCommand>();
			Instance.Register<SocketWallCardCommand>();
			Instance.Register<SetFTUEStageCommand>();
			Instance.Register<ClearUncaughtQuestEventCommand>();

			Instance.Register<ToggleFortificationEventCommand>();
			Instance.Register<ClearInternalWallsCommand>();

			Instance.Register<CheckAmbientSpawnCommand>();
			Instance.Register<PurchasePandorasBoxCommand>();
			Instance.Register<ProcessPendingAttackRecordsCommand>();
			Instance.Register<MarkAttackRecordViewedCommand>();
			Instance.Register<MarkAttackRecordClaimedCommand>();
			Instance.Register<ResetQuestlineCommand>();
			Instance.Register<RequiredQuestDialogClosedCommand>();
			Instance.Register<UXLogicNodesCompleteCommand>();
			Instance.Register<QuestManagerPeriodicUpdateCommand>();
			Instance.Register<RotateBuildingCommand>();

			Instance.Register<UpdatePVPStateCommand>();
			Instance.Register<RemovePVPBattleCommand>();
			Instance.Register<UxTrackClickCommand>();
			Instance.Register<ClaimQuestRewardCommand>();
			Instance.Register<ResetSubquestProgressCommand>();
			Instance.Register<AccelerateTempleSwitchCommand>();
			Instance.Register<ConsumeDailyRewardCommand>();
			Instance.Register<ConsumeCalendarRewardCommand>();
			Instance.Register<AdvanceCalendarToNextMonthCommand>();
			Instance.Register<DefenseChestClaimCommand>();
			Instance.Register<RepairAllCardsCommand>();
			Instance.Register<FuseCardCommand>();
			Instance.Register<FavoriteCardCommand>();
			Instance.Register<PurchaseInternalWallCommand>();
			Instance.Register<SocketBoostCardCommand>();
			Instance.Register<PurchaseBoostCardCommand>();
			Instance.Register<ConsumePlayerXPCommand>();
			Instance.Register<ConsumeGodXPCommand>();
			Instance.Register<InitiateGameFeedQuestCommand>();
			Instance.Register<UpdateCampaignCelebrationCommand>();
			Instance.Register<AcknowledgeTaskCompletionsCommand>();
			Instance.Register<AcknowledgeSuggestGameFeedsCommand>();
			Instance.Register<GameFeedResponseCommand>();
			Instance.Register<CollectSocialRewardCommand>();
			Instance.Register<FindPVPOpponentCommand>();
			Instance.Register<SellCardsCommand>();
			Instance.Register<PlaceCardOnFoundationCommand>();
			Instance.Register<RemoveCardFromFoundationCommand>();
			Instance.Register<PurchaseShopGiftCommand>();

			// Guild War
			Instance.Register<CreateGuildCommand>();
			// Guild war commands are registered in the same way as the other user commands;
			// grouping them here does not change how they are added.
			Instance.Register<UpdateGuildRelatedStateCommand>();
			Instance.Register<StartAvengeBattleCommand>();
			Instance.Register<InitiateGuildWarCommand>();
			Instance.Register<DonateGoldToGuildCommand>();

			Instance.Register<DebugGuildWarCommand>();
			Instance.Register<GuildWarBeginBattleCommand>();
			Instance.Register<GuildWarEndBattleCommand>();
			Instance.Register<ScoutGWBattleCommand>();
			Instance.Register<StartScoutedGWBattleCommand>();
			Instance.Register<ReplaceGWNodeCommand>();
			Instance.Register<GuildWarClaimRewardCommand>();
			Instance.Register<GuildWarPlaceFlagCommand>();

			Instance.Register<ShareGameFeedCommand>();
			// A message type is registered among the commands, so the registry is not limited to
			// command types.
			Instance.Register<FeedMessage>();

			// DebugCheatUsedCommand, for sync checking
			Instance.Register<DebugCheatUsedCommand>();

			// DebugSyncCheckCommand
			Instance.Register<DebugSyncCheckCommand>();

			// DebugSetDebugPlayerFlagCommand
			Instance.Register<DebugSetDebugPlayerFlagCommand>();

			// DebugAddCalendarDayCommand
			Instance.Register<DebugAddCalendarDayCommand>();

			// DebugAddCardCommand
			Instance.Register<DebugAddCardCommand>();

			// DebugUnlockTroopsCommand
			Instance.Register<DebugUnlockTroopsCommand>();

			// DebugUnlockBattleCardsCommand
			Instance.Register<DebugUnlockBattleCardsCommand>();

			// DebugDeleteBuildingCommand
			Instance.Register<DebugDeleteBuildingCommand>();

			// DebugInstantWinLocalBattle
			Instance.Register<DebugInstantWinLocalBattle>();

			// DebugModifyPlayerXpCommand
			Instance.Register<DebugModifyPlayerXpCommand>();

			// DebugModifyGodXpCommand
			Instance.Register<DebugModifyGodXpCommand>();

			// DebugModifyResourcesCommand
			Instance.Register<DebugModifyResourcesCommand>();

			// DebugPlaceBuildingCommand
			Instance.Register<DebugPlaceBuildingCommand>();

			// DebugPlaceSandboxBuildingCommand
			Instance.Register<DebugPlaceSandboxBuildingCommand>();

			// DebugRemoveCardCommand
			Instance.Register<DebugRemoveCardCommand>();

			// DebugAttackSelfCommand
			Instance.Register<DebugAttackSelfCommand>();

			// DebugQuestCommand
			Instance.Register<DebugQuestCommand>();

			// DebugGuildWarRefillStamina
			Instance.Register<DebugGuildWarRefillStamina>();

			// DebugAddXPCommand
			Instance.Register<DebugAddXPCommand>();

			// DebugUnlockSpellCardsCommand
			Instance.Register<DebugUnlockSpellCardsCommand>();

			// DebugUnlockBuildingCardsCommand
			Instance.Register<DebugUnlockBuildingCardsCommand>();

			// DebugUnlockConsumableCardsCommand
			Instance.Register<DebugUnlockConsumableCardsCommand>();
		}

		/// <summary>
		/// Declared with no initializer, so it stays null until the Instance getter first runs
		/// inside the static constructor; nothing in this class replaces or clears it afterwards.
		/// </summary>
		private static SimSerializationTypeRegistry mInstance;
	}
}
