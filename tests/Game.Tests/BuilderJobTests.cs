using System.Collections.Generic;
using System.Linq;
using EVVONEX.Anvil;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// The builder jobs, from the boot into builder mode: each command is made as its UI makes it and
	/// run as the UI runs it (UxManager.ProcessBuilderCommand: the local sim, then the upload to
	/// /game/simulate, whose server reads the batch back); each test checks the sim's state and that
	/// the server accepted the upload.
	/// </summary>
	public class BuilderJobTests
	{
		static RTSBuilderSim Sim { get { return Anvil.BuilderSim; } }

		static FixedPointNumber Amount(RTSResource resource)
		{
			return Sim.GetResourceAmount(resource);
		}

		/// <summary>The reasons the command cannot run now (it must not be able to), joined by " | ".</summary>
		static string Errors(UserCommand command)
		{
			return string.Join(" | ", GameHost.Errors(command));
		}

		/// <summary>Clears the homeworld's expansion plot (paying its 50 gold, bought with gems).</summary>
		static void ClearTheExpansion()
		{
			GameHost.Give(RTSResource.premium, 10);
			Assert.True(GameHost.Run(new BuyResourcesCommand(RTSResource.gold, (FixedPointNumber)50)));
			Assert.True(GameHost.Run(new ClearExpansionCommand(Sim.Buildings.First(b => b.IsExpansionBlocker).InstanceID)));
		}

		[Fact]
		public void TitleContinueRunsTheQuestUpdates()
		{
			GameHost.Boot();
			var before = new List<QuestInstance>();
			Sim.QuestManager.GetActiveQuests(ref before);
			int processed = Sim.DebugCommandsProcessed;
			// The title as the scene holds it (UIManager.TitleDialog), shown, its loading done and its splash gone.
			var title = new GameObject("TitleDialog").AddComponent<TitleDialog>();
			title.ClientVersion = GameHost.Child<Text>(title, "ClientVersion");
			title.TapToPlayObject = GameHost.Child<Text>(title, "TapToPlay").gameObject;
			title.GameLoadingBar = GameHost.Child<Slider>(title, "GameLoadingBar").gameObject;
			title.SplashScreenOne = GameHost.Child<Image>(title, "SplashScreenOne");
			title.SplashScreenOne.gameObject.SetActive(false);
			UIManager.Instance.TitleDialog = title;
			title.PreShow(title.Show);
			Assert.True(GameHost.RunUntil(() => title.IsShowing, 10));
			title.GameLoadingBar.SetActive(false);

			// TitleDialog.OnContinueClicked: a new player's load screen (popped by the first quest message),
			// the quest updates run and uploaded, the title gone.
			title.OnContinueClicked();
			Assert.True(UIManager.Instance.mLoadingScreen.gameObject.activeSelf);
			Assert.Equal("QuestMessage", UIManager.Instance.DialogNameToPopLoadScreen);
			Assert.Equal(processed + 1, Sim.DebugCommandsProcessed);
			GameHost.WaitForUploads();
			Assert.Null(UIManager.Instance.TitleDialog);
			Assert.True(title == null);
			// each active quest stays active or is completed (claimable)
			var after = new List<QuestInstance>();
			Sim.QuestManager.GetActiveQuests(ref after);
			Assert.All(before, q => Assert.True(after.Contains(q) || Sim.QuestManager.IsQuestCompleted(q.Proto.Id) || Sim.QuestManager.IsQuestReadyToBeClaimed(q.Proto.Id)));
		}

		[Fact]
		public void GemStoreButtonAddsGems()
		{
			GameHost.Boot();
			Assert.Equal(FixedPointNumber.Zero, Amount(RTSResource.gems));
			// A button as GemStoreDialog.Setup makes it from its prefab, for a pack of 500 gems, clicked once.
			var button = new GameObject("GemStoreButton").AddComponent<GemStoreButton>();
			button.ItemImage = GameHost.Child<Image>(button, "ItemImage");
			button.Name = GameHost.Child<TextMeshProUGUI>(button, "Name");
			button.Cost = GameHost.Child<TextMeshProUGUI>(button, "Cost");
			button.NumberGems = GameHost.Child<TextMeshProUGUI>(button, "NumberGems");
			button.Setup(new GemStoreButton.SetupData { FriendlyName = "Pile of Gems", NumberGems = 500, Cost = (FixedPointNumber)5 });
			button.OnClick();
			Assert.Equal((FixedPointNumber)500, Amount(RTSResource.gems));
			GameHost.WaitForUploads();
		}

		[Fact]
		public void BuyBuildingPlacesANewCardsBuildingAtTheSpot()
		{
			GameHost.Boot();
			ProtoCard mineCard = GameHost.Building("gold_mine").RuntimeCardReference.CardProto;
			int buildings = Sim.Buildings.Count, cards = Sim.CardManager.CardInventory.Count;
			// ConfirmCancel: the ghost's card at the grid spot it was dropped on.
			Assert.True(GameHost.Run(new BuyBuildingCommand(mineCard, new Vec2i16(4, 4))));
			Assert.Equal(buildings + 1, Sim.Buildings.Count);
			Assert.Equal(cards + 1, Sim.CardManager.CardInventory.Count);
			RTSBuilderObject mine = Sim.Buildings.Last();
			Assert.Equal("gold_mine", mine.ProtoBuilding.Name);
			Assert.Equal(new FVector2(4, 4), mine.Position);
			RTSCardInstanceData card = Sim.CardManager.GetInstance(mine.AssociatedCardIdx);
			Assert.Equal(mine.InstanceID, card.mAssociatedInstanceId);
			Assert.Equal(RTSBuildingTask.Producing, mine.Task);
		}

		[Fact]
		public void BuildingCardComesOffItsFoundationAndGoesBackOnAndWrongCardsAndTargetsAreRefused()
		{
			GameHost.Boot();
			RTSBuilderObject house = GameHost.Building("house"), mine = GameHost.Building("gold_mine");
			int card = house.AssociatedCardIdx;
			// a card already in town
			Assert.Contains("ProtoCard is already placed: house", Errors(new PlaceCardOnFoundationCommand(house.InstanceID, card)));
			// RTSBuildModeUX.RemoveBuilding: the building becomes its foundation, the card is free.
			Assert.True(GameHost.Run(new RemoveCardFromFoundationCommand(house.InstanceID)));
			Assert.Equal("foundation_plot", house.ProtoBuilding.Name);
			Assert.Equal(-1, house.AssociatedCardIdx);
			Assert.Equal(-1, Sim.CardManager.GetInstance(card).mAssociatedInstanceId);
			// a building that is not a foundation, a building card that has no foundation, and a foundation with no card on it
			Assert.Contains("object specified is not a foundation: gold_mine", Errors(new PlaceCardOnFoundationCommand(mine.InstanceID, card)));
			int hoplite = Sim.CardManager.CardInventory.First(c => c.Value.Proto.Name == "hoplite").Key;
			Assert.Contains("ProtoCard is not a building: hoplite", Errors(new PlaceCardOnFoundationCommand(house.InstanceID, hoplite)));
			Assert.Contains("ProtoBuilding does belong on a foundation: gold_mine", Errors(new RemoveCardFromFoundationCommand(mine.InstanceID)));
			Assert.Contains("object specified does not have an associated card: foundation_plot", Errors(new RemoveCardFromFoundationCommand(house.InstanceID)));
			// RTSBuildModeUX: a foundation tapped with the card overlay's card selected.
			Assert.True(GameHost.Run(new PlaceCardOnFoundationCommand(house.InstanceID, card)));
			Assert.Equal("house", house.ProtoBuilding.Name);
			Assert.Equal(card, house.AssociatedCardIdx);
			Assert.Equal(house.InstanceID, Sim.CardManager.GetInstance(card).mAssociatedInstanceId);
		}

		[Fact]
		public void MoveBuildingAndMoveAndRotateWalls()
		{
			GameHost.Boot();
			RTSBuilderObject mine = GameHost.Building("gold_mine");
			// RTSBuildModeUX: a building dragged to a new grid spot.
			Assert.True(GameHost.Run(new MoveBuildingCommand(mine.InstanceID, new FVector2(2, 34), false)));
			Assert.Equal(new FVector2(2, 34), mine.Position);
			// A spot the house stands on, and one the mine would hang off the grid from, are refused.
			Assert.Contains("Location is occupied.", Errors(new MoveBuildingCommand(mine.InstanceID, GameHost.Building("house").Position, false)));
			Assert.Contains("Location is off the grid.", Errors(new MoveBuildingCommand(mine.InstanceID, new FVector2(Sim.Map.GridWidth - 1, 34), false)));

			// The walls around the cleared plot: the top run of five moves down one cell, then turns.
			ClearTheExpansion();
			List<RTSBuilderObject> run = Sim.Buildings.Where(b => b.IsWall && b.Position.y == (FixedPointNumber)14).OrderBy(b => b.Position.x.ToInt()).ToList();
			Assert.Equal(5, run.Count);
			List<int> ids = run.Select(b => b.InstanceID).ToList();
			Assert.True(GameHost.Run(new MoveWallCommand(ids, new Vec2i16(0, -1), false)));
			Assert.All(run, b => Assert.Equal((FixedPointNumber)13, b.Position.y));
			// RotateWallCommand turns the run about its middle snapped to even cells (26,12): x 22..30, y 13 becomes x 27, y 8..16.
			Assert.True(new RotateWallCommand(ids, false).CanExecute(Sim));
			Assert.True(GameHost.Run(new RotateWallCommand(ids, false)));
			Assert.All(run, b => Assert.Equal((FixedPointNumber)27, b.Position.x));
			Assert.Equal(new[] { 8, 10, 12, 14, 16 }, run.Select(b => b.Position.y.ToInt()).ToArray());
		}

		[Fact]
		public void WallCardComesOffAndGoesBackOnAndInteriorWallsAreBought()
		{
			GameHost.Boot();
			ClearTheExpansion();
			int wallCard = Sim.AssociatedWall;
			Assert.NotEqual(-1, wallCard);
			Assert.True(Sim.Buildings.Count(b => b.IsWall) > 0);

			// PlaceCardOverlay: the interior wall slots cost 100 gold, then 200 (ProtoGlobals.InteriorWallGoldCost),
			// up to the rank's cap of 2; the third is refused.
			GameHost.Give(RTSResource.premium, 20);
			Assert.True(GameHost.Run(new BuyResourcesCommand(RTSResource.gold, (FixedPointNumber)300)));
			FixedPointNumber gold = Amount(RTSResource.gold);
			Assert.True(GameHost.Run(new PurchaseInternalWallCommand(Sim)));
			Assert.True(GameHost.Run(new PurchaseInternalWallCommand(Sim)));
			Assert.Equal(2, Sim.NumInteriorWallsPurchased);
			Assert.Equal(gold - (FixedPointNumber)300, Amount(RTSResource.gold));
			Assert.Contains(PurchaseInternalWallCommand.cRankCapReached, Errors(new PurchaseInternalWallCommand(Sim)));
			Assert.True(GameHost.Run(new ClearInternalWallsCommand()));

			// RTSBuildModeUX.RemoveBuilding of a wall: the card leaves the town, the walls go.
			Assert.True(GameHost.Run(new RemoveWallCardCommand(wallCard)));
			Assert.Equal(-1, Sim.AssociatedWall);
			Assert.Equal(-1, Sim.CardManager.GetInstance(wallCard).mAssociatedInstanceId);
			Assert.Contains(ClearInternalWallsCommand.cNoWallSocketed, Errors(new ClearInternalWallsCommand()));
			// PlaceCardOverlay: the wall card socketed again stands in every exterior wall.
			Assert.True(GameHost.Run(new SocketWallCardCommand(wallCard)));
			Assert.Equal(wallCard, Sim.AssociatedWall);
			List<RTSBuilderObject> walls = Sim.Buildings.Where(b => b.IsWall).ToList();
			Assert.Equal(16, walls.Count);
			Assert.All(walls, b => Assert.Equal(wallCard, b.AssociatedCardIdx));
			Assert.Contains(walls, b => b.InstanceID == Sim.CardManager.GetInstance(wallCard).mAssociatedInstanceId);
		}

		[Fact]
		public void SpeedUpFinishesProductionForGemsAndCollectGathersIt()
		{
			GameHost.Boot();
			RTSBuilderObject mine = GameHost.Building("gold_mine");
			Assert.Equal(RTSBuildingTask.Producing, mine.Task);
			Assert.True(mine.TaskTimeRemaining.TotalMinutes > 80);
			Assert.False(new CollectResourceCommand(mine.InstanceID).CanExecute(Sim));
			// Not busy, no speed-up; no gems, no speed-up.
			Assert.Contains("Building isn't busy!", Errors(new AccelerateBuildingCommand { BuildingId = GameHost.Building("house").InstanceID }));
			var accelerate = new AccelerateBuildingCommand { BuildingId = mine.InstanceID };
			FixedPointNumber price = ((BuilderResourceCost)accelerate.GetCosts(Sim)[0]).Amount;
			Assert.Equal(24, price.ToInt()); // 20 gems for an hour, plus the share of the next step (to 260 for a day) of the ~23 minutes past it
			Assert.Contains("Not enough gems. (0 / 24)", Errors(accelerate));
			GameHost.Give(RTSResource.premium, 100);
			// FreeUpButton.OnClickFinish
			Assert.True(GameHost.Run(new AccelerateBuildingCommand { BuildingId = mine.InstanceID }));
			Assert.Equal((FixedPointNumber)76, Amount(RTSResource.gems));
			FixedPointNumber produced = mine.CurrentProduction;
			Assert.Equal(mine.ProductionCapacity, produced);
			Assert.Equal((FixedPointNumber)500, produced);

			// RTSBuilderObjectUX.Collect: the mine tapped when its command can run.
			var collect = new CollectResourceCommand(mine.InstanceID);
			Assert.True(collect.CanExecute(Sim));
			Assert.True(GameHost.Run(collect));
			Assert.Equal(produced, Amount(RTSResource.gold));
			Assert.True(mine.CurrentProduction < FixedPointNumber.One);
			Assert.Equal(RTSBuildingTask.Producing, mine.Task);
		}

		[Fact]
		public void ClearExpansionLeavesAFoundationAndWallsTheNewPlot()
		{
			GameHost.Boot();
			RTSBuilderObject plot = Sim.Buildings.First(b => b.IsExpansionBlocker);
			Assert.True(plot.ExpansionData.IsFringeExpansion);
			// the plot's tier (one plot, unlocked at rank 1)
			Assert.Equal(0, ProtoExpansionPriceTier.ExpansionsAvailableAtPlayerLevel(0));
			Assert.Equal(1, ProtoExpansionPriceTier.ExpansionsAvailableAtPlayerLevel(1));
			var clear = new ClearExpansionCommand(plot.InstanceID);
			Assert.Contains("Not enough gold. (0 / 50)", Errors(clear));
			GameHost.Give(RTSResource.premium, 10);
			Assert.True(GameHost.Run(new BuyResourcesCommand(RTSResource.gold, (FixedPointNumber)60)));
			// RTSBuildModeUX / PlaceCardOverlay.ClickExpansion
			Assert.True(GameHost.Run(new ClearExpansionCommand(plot.InstanceID)));
			Assert.Equal((FixedPointNumber)10, Amount(RTSResource.gold));
			Assert.DoesNotContain(plot, Sim.Buildings);
			Assert.Single(Sim.ClearedExpansionIds);
			// the tier's foundation in the middle of the 8x8 plot at (24,16), walls on the plot's edges
			Assert.Contains(Sim.Buildings, b => b.ProtoBuilding.IsFoundation && b.Position == new FVector2(27, 19));
			List<RTSBuilderObject> walls = Sim.Buildings.Where(b => b.IsWall).ToList();
			Assert.Equal(16, walls.Count);
			Assert.All(walls, b => Assert.True(b.Position.x == (FixedPointNumber)22 || b.Position.x == (FixedPointNumber)30
				|| b.Position.y == (FixedPointNumber)14 || b.Position.y == (FixedPointNumber)22));
			// the plot's instance id now names its foundation, which is no expansion
			Assert.Contains("foundation_plot : ID: " + plot.InstanceID + ", But should be harvesting an expansion.", Errors(new ClearExpansionCommand(plot.InstanceID)));
		}

		[Fact]
		public void BuyResourcesWithGemsUpToTheCapButNotWhatCannotBeBought()
		{
			GameHost.Boot();
			Assert.Contains("Resource cannot be purchased.", Errors(new BuyResourcesCommand(RTSResource.gems, (FixedPointNumber)5)));
			Assert.Contains("Invalid resource amount.", Errors(new BuyResourcesCommand(RTSResource.gold, FixedPointNumber.Zero)));
			Assert.Contains("Not enough gems. (0 / 10)", Errors(new BuyResourcesCommand(RTSResource.gold, (FixedPointNumber)1000)));
			Assert.Contains("Resource (" + (int)RTSResource.honor + ") cannot be bought.", Errors(new BuyMultipleResourcesCommand(
				new List<int> { (int)RTSResource.gold, (int)RTSResource.honor }, new List<FixedPointNumber> { FixedPointNumber.One, FixedPointNumber.One })));

			GameHost.Give(RTSResource.premium, 40);
			// FoodOfferDialog: gold by the gem price table (1 gem up to 100, 10 at 1000: 550 costs 6).
			var gold = new BuyResourcesCommand(RTSResource.gold, (FixedPointNumber)550);
			Assert.Equal(6, ((BuilderResourceCost)gold.GetCosts(Sim)[0]).Amount.ToInt());
			Assert.True(GameHost.Run(gold));
			Assert.Equal((FixedPointNumber)550, Amount(RTSResource.gold));
			Assert.Equal((FixedPointNumber)34, Amount(RTSResource.gems));
			// GemUseDialog: what is missing of several resources at once (100 gold: 1 gem, 20 food at 10 a gem: 3).
			Assert.True(GameHost.Run(new BuyMultipleResourcesCommand(new List<int> { (int)RTSResource.gold, (int)RTSResource.food },
				new List<FixedPointNumber> { (FixedPointNumber)100, (FixedPointNumber)20 })));
			Assert.Equal((FixedPointNumber)650, Amount(RTSResource.gold));
			Assert.Equal((FixedPointNumber)20, Amount(RTSResource.food));
			Assert.Equal((FixedPointNumber)30, Amount(RTSResource.gems));
			// the gold bought stops at the storage cap (1000 at rank 1)
			GameHost.Give(RTSResource.premium, 100);
			Assert.True(GameHost.Run(new BuyResourcesCommand(RTSResource.gold, (FixedPointNumber)1500)));
			Assert.Equal((FixedPointNumber)1000, Amount(RTSResource.gold));
		}

		/// <summary>Two free house cards: bought onto the map, then taken off their foundations.</summary>
		static List<int> TwoFreeHouseCards(ProtoCard houseCard)
		{
			var free = new List<int>();
			foreach (var spot in new[] { new Vec2i16(2, 2), new Vec2i16(6, 2) })
			{
				Assert.True(GameHost.Run(new BuyBuildingCommand(houseCard, spot)));
				RTSBuilderObject bought = Sim.Buildings.Last();
				free.Add(bought.AssociatedCardIdx);
				Assert.True(GameHost.Run(new RemoveCardFromFoundationCommand(bought.InstanceID)));
			}
			return free;
		}

		[Fact]
		public void FusingLevelsAHouseCardThenStarsItUpAndTheHouseUpgrades()
		{
			GameHost.Boot();
			RTSBuilderObject house = GameHost.Building("house");
			RTSCardInstanceData card = Sim.CardManager.GetInstance(house.AssociatedCardIdx);
			List<int> free = TwoFreeHouseCards(card.Proto);
			GameHost.Give(RTSResource.premium, 100);
			Assert.True(GameHost.Run(new BuyResourcesCommand(RTSResource.wood, (FixedPointNumber)200)));
			GameHost.Give(RTSResource.honor, 10);

			// Not at the top sublevel yet: no star-up.
			Assert.Contains("Card used to promote is not at max sublevel, this card cannot be starred", Errors(new FuseCardCommand(card.mInventoryIdx, new List<int> { free[0] }, true)));
			// CardImprove.ExecuteFuse(level up): one copy's xp takes the card to its top sublevel.
			Assert.True(GameHost.Run(new FuseCardCommand(card.mInventoryIdx, new List<int> { free[0] }, false)));
			Assert.Null(Sim.CardManager.GetInstance(free[0]));
			Assert.Equal(card.GetMaxSubLevel(), card.GetSublevel());
			// CardImprove.ExecuteFuse(star up): the placed house is upgraded (RTSBuildingTaskCommand UpgradingBuilding).
			FixedPointNumber wood = Amount(RTSResource.wood);
			Assert.True(GameHost.Run(new FuseCardCommand(card.mInventoryIdx, new List<int> { free[1] }, true)));
			Assert.True(GameHost.RunUntil(() => house.Task == RTSBuildingTask.Idle, 60));
			Assert.Equal(2, card.Stars);
			Assert.Equal("house_2", house.ProtoBuilding.Name);
			Assert.Equal(wood - (FixedPointNumber)100, Amount(RTSResource.wood));
			Assert.Equal(FixedPointNumber.Zero, Amount(RTSResource.honor));
		}

		[Fact]
		public void FusingRefusesCardsInUseAndTheCardItself()
		{
			GameHost.Boot();
			RTSBuilderObject house = GameHost.Building("house");
			int target = house.AssociatedCardIdx;
			int mine = GameHost.Building("gold_mine").AssociatedCardIdx;
			Assert.Contains("No cards to consume.", Errors(new FuseCardCommand(target, new List<int>(), false)));
			Assert.Contains("Card is currently being used in Town, cannot be used for leveling or starring up", Errors(new FuseCardCommand(target, new List<int> { mine }, false)));
			Assert.True(GameHost.Run(new RemoveCardFromFoundationCommand(house.InstanceID)));
			Assert.Contains("Card to upgrade cannot be consumed", Errors(new FuseCardCommand(target, new List<int> { target }, false)));
			int hoplite = Sim.CardManager.CardInventory.First(c => c.Value.Proto.Name == "hoplite").Key;
			Assert.Contains("Card cannot be consumed more than once", Errors(new FuseCardCommand(hoplite, new List<int> { target, target }, false)));
			Assert.Contains("Invalid upgrade card id.", Errors(new FuseCardCommand(999, new List<int> { target }, false)));
			// Levelling a battle card costs gold (the rarity's fee: 1).
			Assert.Contains("Not enough gold. (0 / 1)", Errors(new FuseCardCommand(hoplite, new List<int> { target }, false)));
		}

		[Fact]
		public void FusingWithGemsWhenTheGoldNowCoversTheFeePaysOnlyTheGold()
		{
			// CardImprove: the gold was short, so GemUseDialog's confirm runs DoFuse(useGems: true),
			// but the player has gathered the gold meanwhile.
			GameHost.Boot();
			RTSBuilderObject house = GameHost.Building("house");
			int card = house.AssociatedCardIdx;
			Assert.True(GameHost.Run(new RemoveCardFromFoundationCommand(house.InstanceID)));
			int hoplite = Sim.CardManager.CardInventory.First(c => c.Value.Proto.Name == "hoplite").Key;
			GameHost.Give(RTSResource.gold, 5);
			FixedPointNumber gems = Amount(RTSResource.gems);
			Assert.True(GameHost.Run(new FuseCardCommand(hoplite, new List<int> { card }, false) { UseGems = true }));
			Assert.Equal((FixedPointNumber)4, Amount(RTSResource.gold));
			Assert.Equal(gems, Amount(RTSResource.gems));
		}
	}
}
