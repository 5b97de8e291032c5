using System.Collections.Generic;
using System.Linq;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// The menus the builder's buttons open (the build menu, the campaign menu, the leaderboard), from
	/// builder mode, each built with the fields its prefab would hold and set up and shown as UIManager
	/// does it.
	/// </summary>
	public class MenuJobTests
	{
		static RTSBuilderSim Sim { get { return Anvil.BuilderSim; } }

		/// <summary>A child object with a RectTransform, and its component.</summary>
		static T UiChild<T>(Component parent, string name) where T : Component
		{
			RectTransform rect = GameHost.Child<RectTransform>(parent, name);
			return rect.GetComponent<T>() ?? rect.gameObject.AddComponent<T>();
		}

		/// <summary>A prefab's root (an object of its own, outside the dialog), with its component.</summary>
		static T Prefab<T>(string name) where T : Component
		{
			var root = new GameObject(name);
			root.AddComponent<RectTransform>();
			return root.AddComponent<T>();
		}

		/// <summary>A scroll panel whose rows are made from the given row prefab.</summary>
		static BFScrollPanel ScrollPanel(Component parent, string name, GameObject row)
		{
			BFScrollPanel panel = UiChild<BFScrollPanel>(parent, name);
			panel.ItemPrefab = row;
			return panel;
		}

		/// <summary>The build menu's card (PlayableCard), with the parts PlayableCard.Setup, SetGlowing and HighlightButton use.</summary>
		static GameObject CardPrefab()
		{
			PlayableCard card = Prefab<PlayableCard>("PlayableCard");
			card.gameObject.AddComponent<LayoutElement>();
			card.CardPanel = UiChild<CanvasGroup>(card, "CardPanel");
			card.CardFrame = UiChild<Image>(card, "CardFrame");
			card.CardFrame2 = UiChild<Image>(card, "CardFrame2");
			card.CardFrame3 = UiChild<Image>(card, "CardFrame3");
			card.CardGlow = UiChild<Image>(card, "CardGlow");
			card.CardGlow.gameObject.AddComponent<Animator>();
			card.FadeImage = UiChild<Image>(card, "FadeImage");
			card.ItemImage = UiChild<Image>(card, "ItemImage");
			card.RarityBadge = UiChild<Image>(card, "RarityBadge");
			card.GodExclusiveBadge = UiChild<Image>(card, "GodExclusiveBadge");
			card.ManaCostPip = UiChild<Image>(card, "ManaCostPip").gameObject;
			card.Cost = UiChild<TextMeshProUGUI>(card, "Cost");
			card.Name = UiChild<TextMeshProUGUI>(card, "Name");
			card.Level = UiChild<TextMeshProUGUI>(card, "Level");
			card.CastsLeft = UiChild<TextMeshProUGUI>(UiChild<RectTransform>(card, "CastsLeftPanel"), "CastsLeft");
			card.FavoritedImage = UiChild<RectTransform>(card, "FavoritedImage").gameObject;
			card.AutolevelButton = UiChild<RectTransform>(card, "AutolevelButton").gameObject;
			card.InUsePanel = UiChild<RectTransform>(card, "InUsePanel").gameObject;
			// the stars, laid out in a row: an end piece (child 0) then a slot per star, each with its filled star
			card.StarsPanel = UiChild<HorizontalLayoutGroup>(card, "StarsPanel").transform;
			UiChild<Image>(UiChild<RectTransform>(card.StarsPanel, "EndPiece"), "Piece");
			for (int star = 1; star <= 3; star++)
				UiChild<Image>(UiChild<Image>(card.StarsPanel, "Star" + star), "Filled");
			return card.gameObject;
		}

		/// <summary>
		/// BuilderOverlay.OnBuildClick (EnterBuildMode: UIManager.PushDialog&lt;PlaceCardOverlay&gt;): the
		/// overlay set up, pre-shown and shown on the dialog stack. The prefab is not here: its panels,
		/// sliders, texts, sort entry, wall costs and its two lists (category buttons, cards) are made as
		/// it has them.
		/// </summary>
		static PlaceCardOverlay OpenBuildMenu()
		{
			var overlay = new GameObject("PlaceCardOverlay").AddComponent<PlaceCardOverlay>();
			overlay.CardTitle = UiChild<TextMeshProUGUI>(overlay, "CardTitle");
			overlay.CardDescription = UiChild<TextMeshProUGUI>(overlay, "CardDescription");
			overlay.CategoryText = UiChild<TextMeshProUGUI>(overlay, "CategoryText");
			overlay.PlacedText = UiChild<TextMeshProUGUI>(overlay, "PlacedText");
			overlay.LimitText = UiChild<TextMeshProUGUI>(overlay, "LimitText");
			overlay.SorterText = UiChild<TextMeshProUGUI>(overlay, "SorterText");
			overlay.SubWallCountText = UiChild<TextMeshProUGUI>(overlay, "SubWallCountText");
			overlay.WallSlider = UiChild<Slider>(overlay, "WallSlider");
			overlay.WallGoldCost = UiChild<CostText>(overlay, "WallGoldCost");
			overlay.WallGoldCost.Text = UiChild<TextMeshProUGUI>(overlay.WallGoldCost, "Text");
			overlay.WallWoodCost = UiChild<CostText>(overlay, "WallWoodCost");
			overlay.WallWoodCost.Text = UiChild<TextMeshProUGUI>(overlay.WallWoodCost, "Text");
			overlay.PurchaseWallButton = UiChild<RectTransform>(overlay, "PurchaseWallButton");
			overlay.ClearWallButton = UiChild<RectTransform>(overlay, "ClearWallButton").gameObject;
			overlay.MainPanel = UiChild<BFSlider>(overlay, "MainPanel");
			overlay.CardDrawer = UiChild<BFSlider>(overlay, "CardDrawer");
			overlay.SortSlider = UiChild<BFSlider>(overlay, "SortSlider");
			overlay.ResourcesPanel = UiChild<BFSlider>(overlay, "ResourcesPanel");
			overlay.ClearButton = UiChild<BFSlider>(overlay, "ClearButton");
			overlay.SortSliderOut = UiChild<BFRelativeSlider>(overlay, "SortSliderOut");
			overlay.SortPulldownCanvasGroup = UiChild<CanvasGroup>(overlay, "SortPulldown");
			overlay.SortCanvasGroup = UiChild<CanvasGroup>(overlay, "Sort");
			overlay.SortItem = UiChild<TextMeshProUGUI>(overlay.SortSliderOut, "SortItem").gameObject;
			overlay.SortItem.AddComponent<BFButton>();
			overlay.ObjectsToDisableWhenClosing = new List<GameObject>();

			BuildingCategoryButton category = Prefab<BuildingCategoryButton>("BuildingCategoryButton");
			category.Title = UiChild<TextMeshProUGUI>(category, "Title");
			category.LimitText = UiChild<TextMeshProUGUI>(category, "LimitText");
			category.Image = UiChild<Image>(category, "Image");
			category.pip = UiChild<RectTransform>(category, "pip").gameObject;
			overlay.CategoryScrollPanel = ScrollPanel(overlay, "CategoryScrollPanel", category.gameObject);
			overlay.CardScrollPanel = ScrollPanel(overlay, "CardScrollPanel", CardPrefab());

			overlay.Setup(null, () => overlay.PreShow(() => UIManager.Instance.PushDialog(overlay)));
			Assert.True(GameHost.RunUntil(() => overlay.IsShowing, 60));
			return overlay;
		}

		/// <summary>The rows a scroll panel shows, with their component.</summary>
		static List<T> Rows<T>(BFScrollPanel panel) where T : Component
		{
			return panel.GetChildren().Select(row => row.GetComponent<T>()).ToList();
		}

		[Fact]
		public void BuildMenuOffersTheTowersDuringTheFTUEAndPlacesACardThenEveryCategory()
		{
			GameHost.Boot();
			Assert.False(Sim.QuestManager.IsFTUEComplete);

			// During the FTUE the overlay opens on the tower category, its cards listed: the house, in use.
			PlaceCardOverlay overlay = OpenBuildMenu();
			Assert.Equal("Towers", overlay.mCurrentLimit.FriendlyName);
			Assert.True(overlay.CardScrollPanel.gameObject.activeSelf);
			Assert.False(overlay.CategoryScrollPanel.gameObject.activeSelf);
			Assert.Equal("Towers", overlay.CategoryText.text);
			Assert.Equal("Placed: 1 of 4", overlay.PlacedText.text);
			PlayableCard house = Assert.Single(Rows<PlayableCard>(overlay.CardScrollPanel));
			Assert.Equal("house", house.CardProto.Name);
			Assert.Equal("In Use", house.Name.text);

			// RTSBuildModeUX.RemoveBuilding (the house's card inspected in build mode): the card leaves
			// its foundation and the overlay lists it again, free.
			RTSBuilderObject plot = GameHost.Building("house");
			Assert.True(GameHost.Run(new RemoveCardFromFoundationCommand(plot.InstanceID)));
			overlay.SetupBuildingCards(null, null);
			house = Assert.Single(Rows<PlayableCard>(overlay.CardScrollPanel));
			Assert.Equal(string.Empty, house.Name.text);
			Assert.Equal("Placed: 0 of 4", overlay.PlacedText.text);

			// The card clicked is selected (under its category's limit); the foundation tapped places it
			// (RTSBuildModeUX.SetSelectedObject: PlaceCardOnFoundationCommand with the selected card).
			overlay.OnClickCard(house);
			Assert.Same(house, overlay.SelectedCard);
			Assert.Equal("House", overlay.CardTitle.text);
			var place = new PlaceCardOnFoundationCommand(plot.InstanceID, overlay.SelectedCard.CardIndex);
			Assert.True(place.CanExecute(Sim, new List<string>()));
			Assert.True(GameHost.Run(place));
			overlay.SetupBuildingCards(null, null);
			Assert.Equal("house", plot.ProtoBuilding.Name);
			Assert.Equal("In Use", Assert.Single(Rows<PlayableCard>(overlay.CardScrollPanel)).Name.text);
			Assert.Equal("Placed: 1 of 4", overlay.PlacedText.text);
			GameHost.WaitForUploads();

			// After the FTUE the overlay opens on its categories: the towers and the walls.
			GameHost.CompleteFTUE();
			overlay = OpenBuildMenu();
			Assert.Null(overlay.mCurrentLimit);
			Assert.True(overlay.CategoryScrollPanel.gameObject.activeSelf);
			Assert.Equal(new[] { "Towers", "Walls" }, Rows<BuildingCategoryButton>(overlay.CategoryScrollPanel).Select(b => b.Title.text));
		}

		[Fact]
		public void CampaignMenuListsTheCampaignsWithPvPOpenAndItsCampaignOpensTheWorldMap()
		{
			GameHost.Boot();
			GameHost.CompleteFTUE();
			CampaignMenu menu = OpenCampaignMenu();

			// A slot per visible campaign; PvP open at the player's rank (player_rank_requirements).
			CampaignButton campaign = Assert.Single(menu.CampaignParent.GetComponentsInChildren<CampaignButton>());
			Assert.Equal("The Coast", campaign.Title.text);
			Assert.False(menu.PvPButton.lockedStuff.activeSelf);
			Assert.True(menu.PVPButton.interactable);

			// CampaignButton.OnClick: the campaign's world map is pushed.
			campaign.OnClick();
			Assert.True(UIManager.Instance.IsDialogOnStack<WorldMapDialog>());
			GameHost.WaitForUploads();
		}

		/// <summary>
		/// BuilderOverlay.OnBattleClick (UIManager.PushDialog&lt;CampaignMenu&gt;): the menu set up and
		/// shown. The prefab is not here: its campaign slot, the slots' parent and the PvP button are made
		/// as it has them.
		/// </summary>
		internal static CampaignMenu OpenCampaignMenu()
		{
			var menu = new GameObject("CampaignMenu").AddComponent<CampaignMenu>();
			CampaignButton slot = Prefab<CampaignButton>("CampaignSlot");
			CampaignButtonParts(slot);
			menu.CampaignSlotPrefab = slot.gameObject;
			menu.CampaignParent = UiChild<RectTransform>(menu, "CampaignParent");
			menu.PvPButton = UiChild<CampaignButton>(menu, "PvPButton");
			CampaignButtonParts(menu.PvPButton);
			menu.PVPCostResourceImage = UiChild<Image>(menu, "PVPCostResourceImage");
			menu.PVPCostText = UiChild<TextMeshProUGUI>(menu, "PVPCostText");
			menu.PVPButton = UiChild<BFButton>(menu, "PVPButton");
			menu.Setup(null, () => menu.PreShow(() => UIManager.Instance.PushDialog(menu)));
			Assert.True(GameHost.RunUntil(() => menu.IsShowing, 60));
			return menu;
		}

		/// <summary>A campaign button's parts, as CampaignButton.Setup and SetLocked use them.</summary>
		static void CampaignButtonParts(CampaignButton button)
		{
			button.Image = UiChild<Image>(button, "Image");
			button.ScrollImage = UiChild<Image>(button, "ScrollImage");
			button.Title = UiChild<TextMeshProUGUI>(button, "Title");
			button.Progress = UiChild<Slider>(UiChild<RectTransform>(button, "ProgressFrame"), "Progress");
			button.ProgressLabel = UiChild<TextMeshProUGUI>(button, "ProgressLabel");
			button.lockedStuff = UiChild<RectTransform>(button, "Locked").gameObject;
			RectTransform fade = GameHost.Child<RectTransform>(button, "FadeIn");
			fade.gameObject.SetActive(false);
			button.FadeIn = GameHost.FadeIn(fade.gameObject);
			fade.gameObject.SetActive(true);
		}

		[Fact]
		public void LeaderboardShowsNoRankNoticeAtThePvPRankAndAsksForTheBoard()
		{
			GameHost.Boot();

			// BuilderOverlay.OnLeaderboardClick (UIManager.PushDialog<LeaderboardDialog>): set up. The
			// prefab is not here: its unlock notice and card container are made as it has them.
			var board = new GameObject("LeaderboardDialog").AddComponent<LeaderboardDialog>();
			board.UnlockText = UiChild<Text>(board, "UnlockText");
			board.LeaderboardContainer = UiChild<RectTransform>(board, "LeaderboardContainer");
			bool setUp = false;
			board.Setup(null, () => setUp = true);
			Assert.True(setUp);
			Assert.False(board.UnlockText.gameObject.activeSelf);
			GameHost.WaitForUploads();
		}
	}
}
