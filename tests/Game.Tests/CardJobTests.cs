using System.Collections.Generic;
using System.Linq;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// The card jobs from the program's start: the deck, the card collection, gods and temples, boosts,
	/// quests and the daily calendar. Each command is made as its dialog makes it, checked with
	/// CanExecute, run through UxManager.ProcessBuilderCommand (local sim, then /game/simulate), and
	/// both the sim state and the server's answer are checked.
	/// </summary>
	public class CardJobTests
	{
		static RTSBuilderSim Sim { get { return Anvil.BuilderSim; } }

		static ProtoId Id(string path)
		{
			ProtoId id;
			Assert.True(RTSData.LoadedData.TryParseProtoId(path, out id), "no proto " + path);
			return id;
		}

		static int Amount(RTSResource resource)
		{
			return Sim.GetResourceAmount(resource).ToInt();
		}

		/// <summary>Checks the command as the dialogs do, runs it and waits for /game/simulate to accept the upload.</summary>
		static void Process(UserCommand command)
		{
			var errors = new List<string>();
			Assert.True(command.CanExecute(Sim, errors), command.GetType().Name + ": " + string.Join("; ", errors));
			Assert.True(GameHost.Run(command), command.GetType().Name + " was not accepted by /game/simulate");
		}

		/// <summary>A new card of the proto (DebugAddCardCommand), returns its inventory index.</summary>
		static int AddCard(string name)
		{
			var before = new HashSet<int>(Sim.CardManager.CardInventory.Keys);
			Process(new DebugAddCardCommand(Id("cards/" + name)));
			return Sim.CardManager.CardInventory.Keys.Single(k => !before.Contains(k));
		}

		/// <summary>The deck EditDeck.SaveDeck sends: god card first, the cards, padded with -1 to the deck's length.</summary>
		static List<int> Deck(params int[] cards)
		{
			var deck = new List<int> { Sim.Army.BattleDeck[0] };
			deck.AddRange(cards);
			while (deck.Count < Sim.Army.BattleDeck.Count)
				deck.Add(-1);
			return deck;
		}

		[Fact]
		public void DeckEditorSavesBattleCardsIntoTheDeckAndRefusesBadDecks()
		{
			GameHost.Boot();
			int archer = AddCard("archer");
			int firebomb = AddCard("firebomb");
			int temple = Sim.CardManager.GetFirstInstanceofProtoID(Id("cards/temple_zeus")).mInventoryIdx;
			int slots = Sim.Army.NumberOfCardsInDeck + Sim.Army.NumberOfConsumableCardsInDeck;

			Assert.Contains("Incorrect number of cards", GameHost.Errors(new SetDeckCommand(new List<int> { Sim.Army.BattleDeck[0], archer })));
			var noGod = Deck(archer);
			noGod[0] = -1;
			Assert.Contains("Cannot remove God Power from deck", GameHost.Errors(new SetDeckCommand(noGod)));
			Assert.Contains("Invalid card id.", GameHost.Errors(new SetDeckCommand(Deck(999))));
			Assert.Contains("Can't put card in deck more than once", GameHost.Errors(new SetDeckCommand(Deck(archer, archer))));
			Assert.Contains("Cannot put non-battle card in deck", GameHost.Errors(new SetDeckCommand(Deck(temple))));
			Assert.Contains("Consumable Cards must be the last indexes in the deck.", GameHost.Errors(new SetDeckCommand(Deck(firebomb, archer))));
			// a second archer is the same card: only one of a kind in the deck
			int archer2 = AddCard("archer");
			Assert.Contains("Can't put card in deck more than once", GameHost.Errors(new SetDeckCommand(Deck(archer, archer2))));

			// EditDeck.SaveDeck: consumables go last, up to the consumable slots
			var deck = Deck(archer, firebomb);
			Process(new SetDeckCommand(new List<int>(deck)));
			Assert.Equal(deck, Sim.Army.BattleDeck);
			Assert.Equal(slots, Sim.Army.BattleDeck.Count);
		}

		[Fact]
		public void FriendCardIsBorrowedAndCleared()
		{
			GameHost.Boot();
			const long friend = 424242;
			var friendsArcher = new RuntimeCardReference(Id("cards/archer"), 1, 1);
			Process(new SetFriendCardCommand(friend, friendsArcher));
			Assert.Equal(friend, Sim.Army.FriendCardBFID);
			Assert.True(Sim.Army.FriendCardRef == friendsArcher);
			Assert.True(Sim.SharedCardUsageList.ContainsKey(friend));

			// the friend's archer stands in the deck: an own archer can't join it
			int archer = AddCard("archer");
			Assert.Contains("Can't put card in deck more than once", GameHost.Errors(new SetDeckCommand(Deck(archer))));

			// EditDeck.ClickSharedCard clears the borrowed card first
			Process(new SetFriendCardCommand(-1, RuntimeCardReference.Null));
			Assert.Equal(-1L, Sim.Army.FriendCardBFID);
			Assert.True(Sim.Army.FriendCardRef.IsNull);
			Assert.Contains("BFID Invalid but card is not", GameHost.Errors(new SetFriendCardCommand(-1, friendsArcher)));
			Assert.Contains("Invalid card to use", GameHost.Errors(new SetFriendCardCommand(friend, RuntimeCardReference.Null)));
		}

		[Fact]
		public void FavoriteCardTogglesTheFlag()
		{
			GameHost.Boot();
			int archer = AddCard("archer");
			Process(new FavoriteCardCommand(archer));
			Assert.True(Sim.CardManager.GetInstance(archer).Favorited);
			Process(new FavoriteCardCommand(archer));
			Assert.False(Sim.CardManager.GetInstance(archer).Favorited);
			Assert.Contains("Invalid card id.", GameHost.Errors(new FavoriteCardCommand(999)));
		}

		[Fact]
		public void SharedCardIsSetAndOnlyBattleCardsAreShared()
		{
			GameHost.Boot();
			int archer = AddCard("archer");
			Process(new SetSharedCardCommand(Sim.CardManager.GetInstance(archer)));
			Assert.Equal(archer, Sim.SharedCardIndex);

			var temple = Sim.CardManager.GetFirstInstanceofProtoID(Id("cards/temple_zeus"));
			Assert.Contains("Cannot share building cards", GameHost.Errors(new SetSharedCardCommand(temple)));
			var firebomb = Sim.CardManager.GetInstance(AddCard("firebomb"));
			Assert.Contains("Cannot share consumable card", GameHost.Errors(new SetSharedCardCommand(firebomb)));
			Assert.Equal(archer, Sim.SharedCardIndex);
		}

		[Fact]
		public void SellingCardsPaysTheirValueAndRefusesPlacedDeckedAndRepeatedCards()
		{
			GameHost.Boot();
			int archer = AddCard("archer");
			int firebomb = AddCard("firebomb");
			int temple = Sim.CardManager.GetFirstInstanceofProtoID(Id("cards/temple_zeus")).mInventoryIdx;
			Assert.Contains(SetDeckCommand.cErrorCardSocketedInBuilding, GameHost.Errors(new SellCardsCommand(new List<int> { temple })));
			Assert.Contains("Card is in the deck.", GameHost.Errors(new SellCardsCommand(new List<int> { Sim.Army.BattleDeck[0] })));
			Assert.Contains("Card listed more than once.", GameHost.Errors(new SellCardsCommand(new List<int> { archer, archer })));
			Assert.Contains("No cards to sell.", GameHost.Errors(new SellCardsCommand(new List<int>())));
			Assert.NotNull(Sim.CardManager.GetInstance(archer));

			int value = Sim.CardManager.GetInstance(archer).SellValue + Sim.CardManager.GetInstance(firebomb).SellValue;
			Assert.True(value > 0);
			var resource = RTSData.ProtoGlobals.CardSellResource.ResourceType;
			int before = Amount(resource);
			Process(new SellCardsCommand(new List<int> { archer, firebomb }));
			Assert.Null(Sim.CardManager.GetInstance(archer));
			Assert.Null(Sim.CardManager.GetInstance(firebomb));
			Assert.Equal(before + value, Amount(resource));
		}

		/// <summary>ChangeGodDialog.ChangeGod: the owned temple card or a fresh one, and the god's temple card.</summary>
		static SwitchTempleCommand SwitchTo(string god)
		{
			var proto = RTSData.LoadedData.GetProtoObject<ProtoGod>(god);
			var temple = Sim.CardManager.GetFirstInstanceofProtoID(proto.TempleCardId) ?? new RTSCardInstanceData(proto.TempleCardId);
			return new SwitchTempleCommand(temple.mInventoryIdx, proto.TempleCardId);
		}

		[Fact]
		public void SwitchingTempleChangesTheGodAndGemsCutTheCooldown()
		{
			GameHost.Boot();
			Assert.Equal("zeus", Sim.GetCurrentGod().Name);
			// hades needs his signature card, and the switch costs gold
			Assert.Contains(SwitchTempleCommand.cGodCardNotOwned, GameHost.Errors(SwitchTo("hades")));
			AddCard("archer");
			Assert.Contains("gold", GameHost.Errors(SwitchTo("hades")));
			GameHost.Give(RTSResource.gold, 100);

			Process(SwitchTo("hades"));
			Assert.Equal("hades", Sim.GetCurrentGod().Name);
			Assert.Equal("temple_hades", Sim.InstanceTable.GetBuildingByInstanceID(Sim.AssociatedTemple).ProtoBuilding.Name);
			Assert.Equal(0, Amount(RTSResource.gold));
			Assert.True(Sim.NextAllowedTempleSwitch > Sim.Now.AddMinutes(59));

			// back to zeus: already-active temple, then the cooldown
			Assert.Contains(SwitchTempleCommand.cTempleAlreadySet, GameHost.Errors(SwitchTo("hades")));
			GameHost.Give(RTSResource.gold, 100);
			Assert.Contains(SwitchTempleCommand.cTempleCurrentlySwitching, GameHost.Errors(SwitchTo("zeus")));

			// GemUseDialog.OnClickUseGemsButton (SwitchGod): accelerate on the headquarters, then the switch
			var accelerate = new AccelerateTempleSwitchCommand { BuildingId = Sim.GetHeadquarters().InstanceID };
			int cost = ((BuilderResourceCost)accelerate.GetCosts(Sim)[0]).Amount.ToInt();
			Assert.True(cost > 0);
			Assert.Contains("gems", GameHost.Errors(accelerate));
			GameHost.Give(RTSResource.gems, cost);
			Process(accelerate);
			Assert.Equal(0, Amount(RTSResource.gems));
			Assert.True(Sim.NextAllowedTempleSwitch <= Sim.Now);
			Process(SwitchTo("zeus"));
			Assert.Equal("zeus", Sim.GetCurrentGod().Name);
		}

		[Fact]
		public void BoostIsBoughtWithGems()
		{
			GameHost.Boot();
			var boost = Id("cards/boost_gold");
			Assert.Contains("gems", GameHost.Errors(new PurchaseBoostCardCommand(boost)));
			Assert.Contains("This is not a valid favor to buy at this player rank", GameHost.Errors(new PurchaseBoostCardCommand(Id("cards/archer"))));
			GameHost.Give(RTSResource.gems, 25);
			Process(new PurchaseBoostCardCommand(boost));
			Assert.Equal(5, Amount(RTSResource.gems));
			Assert.Equal("boost_gold", Sim.CardManager.GetInstance(Sim.BoostCard).Proto.Name);
			Assert.NotNull(Sim.BoostCardConsumeCommand);
		}

		[Fact]
		public void QuestRewardIsClaimedOnceAndTheUxNodeCompletesTheNextQuest()
		{
			GameHost.Boot();
			var quest = Id("quests/card_collector");
			var next = Id("quests/card_builder_arrival");
			int node = ((ProtoQuest)next.Proto).UXLogicNodes[0].UID;
			Assert.True(Sim.QuestManager.IsQuestReadyToBeClaimed(quest));
			Assert.False(Sim.QuestManager.IsQuestReadyToBeClaimed(next));
			Assert.DoesNotContain(node, Sim.QuestManager.mUXLogicNodePassed);
			int gold = Amount(RTSResource.gold);
			// The quest viewer's item (QuestsDialog.SetupQuests) for the claimable quest, as its prefab holds it, clicked.
			var claimable = new List<QuestInstance>();
			Sim.QuestManager.GetClaimableQuestsForViewer(ref claimable);
			var item = new GameObject("QuestItem").AddComponent<QuestItem>();
			item.gameObject.AddComponent<RectTransform>();
			item.Name = GameHost.Child<TextMeshProUGUI>(item, "Name");
			item.Description = GameHost.Child<TextMeshProUGUI>(item, "Description");
			item.Image = GameHost.Child<Image>(item, "Image");
			item.Button = GameHost.Child<BFButton>(item, "Button");
			item.ButtonLabel = GameHost.Child<TextMeshProUGUI>(item.Button, "ButtonLabel");
			int rebuilt = 0;
			item.Setup(claimable.Single(q => q.Proto.Id == quest), () => rebuilt++);
			Assert.Equal("Card Collector", item.Name.text);
			Assert.Equal("Claim", item.ButtonLabel.text);
			item.OnClicked();
			Assert.Equal(1, rebuilt);
			GameHost.WaitForUploads();
			Assert.Equal(gold + 50, Amount(RTSResource.gold));
			Assert.True(Sim.QuestManager.IsQuestCompleted(quest));
			Assert.False(new ClaimQuestRewardCommand(quest).CanExecute(Sim));

			// claiming card_collector activates the next quest, whose completion node is a UX node;
			// RTSBaseModeUX's frame runs QuestManagerUX.Update, which tests the active quests' UX
			// nodes and sends UXLogicNodesCompleteCommand with those that passed
			Assert.True(GameHost.RunUntil(() => Sim.QuestManager.IsQuestReadyToBeClaimed(next), 300));
			Assert.Contains(node, Sim.QuestManager.mUXLogicNodePassed);
			gold = Amount(RTSResource.gold);
			Process(new ClaimQuestRewardCommand(next));
			Assert.Equal(gold + 20, Amount(RTSResource.gold));
		}

		[Fact]
		public void SavedSoundLevelsAreAppliedAtStart()
		{
			// SocialDialog.SetAudioLevel keeps the chosen levels in PlayerPrefs; Anvil's audio preload
			// applies them when the game starts
			GameHost.Boot(() =>
			{
				UnityEngine.PlayerPrefs.SetFloat("MusicVolume", 0.5f);
				UnityEngine.PlayerPrefs.SetFloat("SFXVolume", 0f);
			});
			Assert.Equal(0.5f, BFAudioManager.GetMusicVolume());
			Assert.Equal(0f, BFAudioManager.GetEffectsVolume());
		}

		[Fact]
		public void CalendarPaysOncePerDayAndAdvancesToTheNextMonth()
		{
			GameHost.Boot();
			Assert.True(Sim.IsCalendarRewardReady());
			Process(new ConsumeCalendarRewardCommand());
			Assert.Equal(100, Amount(RTSResource.gold));
			Assert.Equal(1, Sim.GetDailyRewardDayConsumedNumber());
			Assert.False(new ConsumeCalendarRewardCommand().CanExecute(Sim));
			Assert.False(new AdvanceCalendarToNextMonthCommand().CanExecute(Sim));

			Process(new DebugAddCalendarDayCommand());
			Process(new ConsumeCalendarRewardCommand());
			Assert.Equal(250, Amount(RTSResource.gold));
			Assert.Equal(2, Sim.GetDailyRewardDayConsumedNumber());

			for (int day = 2; day < RTSData.ProtoGlobals.DaysInCalendarReward; day++)
				Process(new DebugAddCalendarDayCommand());
			Assert.False(Sim.IsCalendarReadyToAdvanceToNextMonth());
			Process(new DebugAddCalendarDayCommand());

			// SocialDialog.SwitchTab: navigating the menus advances the calendar
			Assert.True(Sim.IsCalendarReadyToAdvanceToNextMonth());
			Process(new AdvanceCalendarToNextMonthCommand());
			Assert.Equal(1, Sim.GetDailyRewardMonthNumber());
			Assert.Equal(0, Sim.GetDailyRewardDayConsumedNumber());
			Process(new ConsumeCalendarRewardCommand());
			Assert.Equal(5, Amount(RTSResource.gems));
		}
	}
}
