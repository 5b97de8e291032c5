using System;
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
	/// The social jobs from builder mode: the social dialog's home feed and banner, its daily rewards
	/// tab, and the shop as the overlay, the gems widget and the friends tab open it, with the purchase
	/// of a specials, a card pack and a connection slots row. The dialogs'
	/// prefabs are not here: each is built with the fields its prefab holds; the shop's stands in the
	/// Resources path UIManager loads it from.
	/// </summary>
	public class SocialJobTests
	{
		/// <summary>An inactive root for prefabs, so what is built under it stays asleep until instantiated.</summary>
		static Transform Prefabs()
		{
			var prefabs = new GameObject("Prefabs");
			prefabs.SetActive(false);
			return prefabs.transform;
		}

		static T Child<T>(Component parent, string name, bool active = true) where T : Component
		{
			T child = GameHost.Child<T>(parent, name);
			child.gameObject.SetActive(active);
			return child;
		}

		/// <summary>
		/// BuilderOverlay.ClickSocial's SocialDialog (UIManager sets it up with no state, pre-shows and
		/// shows it), with what its prefab holds for the home and rewards tabs: the tab buttons, the mail
		/// pip, the overlay panels, the banner carousel, the feed and its row, the rewards grid (four rows
		/// of seven under a panel) with its day cell and claim effect.
		/// </summary>
		static SocialDialog ShowSocialDialog()
		{
			Transform prefabs = Prefabs();
			var social = new GameObject("SocialDialog", typeof(RectTransform)).AddComponent<SocialDialog>();
			var tabs = Child<RectTransform>(social, "Tabs");
			social.ProfileTab = Child<BFTabButton>(tabs, "ProfileTab");
			social.FriendsTab = Child<BFTabButton>(tabs, "FriendsTab");
			social.GuildTab = Child<BFTabButton>(tabs, "GuildTab");
			social.MailTab = Child<BFTabButton>(tabs, "MailTab");
			social.RewardsTab = Child<BFTabButton>(tabs, "RewardsTab");
			social.HomeTab = Child<BFTabButton>(tabs, "HomeTab");
			social.GuildInfoTab = Child<BFTabButton>(social, "GuildInfoTab");
			social.MailPip = Child<NotificationPip>(social, "MailPip");
			social.MailPip.Text = Child<TextMeshProUGUI>(social.MailPip, "Text");
			social.DailyRewardsPip = Child<RectTransform>(social, "DailyRewardsPip").gameObject;
			social.GuildPortalPanel = Child<RectTransform>(social, "GuildPortalPanel", false).gameObject;
			social.LeaderboardPanel = Child<RectTransform>(social, "LeaderboardPanel", false).gameObject;
			social.OptionsPanel = Child<RectTransform>(social, "OptionsPanel", false).gameObject;
			social.PvPLogPanel = Child<RectTransform>(social, "PvPLogPanel", false).gameObject;

			var home = Child<RectTransform>(social, "HomePanel", false);
			social.HomeTab.TabPanel = home.gameObject;
			social.CoverFlow = Child<CyclingImages>(home, "CoverFlow");
			social.CoverFlow.ImagesContainer = Child<RectTransform>(Child<RectTransform>(social.CoverFlow, "Viewport"), "Images");
			social.CoverFlow.DotsContainer = Child<RectTransform>(social.CoverFlow, "Dots");
			Child<Image>(social.CoverFlow.DotsContainer, "Dot");
			social.Feed = Child<BFScrollPanel>(home, "Feed");
			var row = Child<GameFeedElement>(prefabs, "FeedItem");
			row.BodyText = Child<TextMeshProUGUI>(row, "BodyText");
			row.TimestampText = Child<TextMeshProUGUI>(row, "TimestampText");
			row.BattleLength = Child<TextMeshProUGUI>(row, "BattleLength");
			row.LikesCount = Child<TextMeshProUGUI>(row, "LikesCount");
			row.Like = Child<Image>(row, "Like");
			row.Image = Child<Image>(row, "Image");
			social.Feed.ItemPrefab = row.gameObject;

			var rewards = Child<RectTransform>(social, "RewardsPanel", false);
			social.RewardsTab.TabPanel = rewards.gameObject;
			var grid = Child<RectTransform>(rewards, "Grid");
			social.RewardsPanels = Enumerable.Range(1, 4).Select(i => (Transform)Child<RectTransform>(grid, "Row" + i)).ToArray();
			social.ClaimFX = Child<RectTransform>(rewards, "ClaimFX", false).gameObject;
			var day = Child<CalendarRewardItem>(prefabs, "RewardIconSquare");
			day.BG = Child<Image>(day, "BG");
			day.ItemImage = Child<Image>(day, "ItemImage");
			day.RewardCount = Child<TextMeshProUGUI>(day, "RewardCount");
			day.DayNumber = Child<TextMeshProUGUI>(day, "DayNumber");
			day.Claimed = Child<RectTransform>(day, "Claimed", false).gameObject;
			day.Check = Child<RectTransform>(day, "Check", false).gameObject;
			day.TodayFX = Child<RectTransform>(day, "TodayFX", false).gameObject;
			day.Slam = Child<BF3DSlam>(day, "Slam");
			social.RewardIconSquarePrefab = day.gameObject;

			social.Setup(null, () => social.PreShow(social.Show));
			Assert.True(GameHost.RunUntil(() => social.IsShowing, 60));
			return social;
		}

		/// <summary>
		/// The ShopDialog prefab at the path UIManager loads it from (UI/Shop/ShopDialog), with what it
		/// holds: its tab prefab (a label and a selection arrow), tab panel, item list and hint text.
		/// </summary>
		static void ShopDialogPrefab()
		{
			var tab = Child<BFTabButton>(Prefabs(), "TabPrefab");
			ServerJobTests.ShopParts(DialogPrefab<ShopDialog>("UI/Shop/ShopDialog"), tab);
			tab.SelectedArrow = Child<RectTransform>(tab, "SelectedArrow", false).gameObject;
		}

		/// <summary>A dialog's prefab (a RectTransform root, as UIManager parents it) at the path UIManager loads it from.</summary>
		static T DialogPrefab<T>(string path) where T : DialogBase
		{
			var dialog = new GameObject(typeof(T).Name, typeof(RectTransform));
			dialog.transform.SetParent(Prefabs(), false);
			Resources.Register(path, dialog);
			return dialog.AddComponent<T>();
		}

		/// <summary>
		/// The PurchaseConfirmationDialog prefab (UI/Shop/PurchaseConfirmationDialog, pushed by ShopItem.OnClick),
		/// with what it holds: title, description, result message, the purchase button (its label, background
		/// and cost), the result effect and stamp, the fader.
		/// </summary>
		static void PurchaseConfirmationDialogPrefab()
		{
			var dialog = DialogPrefab<PurchaseConfirmationDialog>("UI/Shop/PurchaseConfirmationDialog");
			dialog.Title = Child<TextMeshProUGUI>(dialog, "Title");
			dialog.Description = Child<TextMeshProUGUI>(dialog, "Description");
			dialog.ResultMessage = Child<TextMeshProUGUI>(dialog, "ResultMessage");
			dialog.PurchaseButton = Child<Image>(dialog, "PurchaseButton").gameObject.AddComponent<BFResourceButton>();
			Child<TextMeshProUGUI>(dialog.PurchaseButton, "Text");
			dialog.PurchaseButton.gameObject.AddComponent<CostText>().Text = Child<TextMeshProUGUI>(dialog.PurchaseButton, "Cost");
			dialog.ResultFX = Child<RectTransform>(dialog, "ResultFX", false).gameObject;
			dialog.ResultSlam = Child<BF3DSlam>(dialog, "ResultSlam");
			dialog.Fader = GameHost.FadeIn(dialog.gameObject);
		}

		/// <summary>The MessageBox prefab (UI/GeneralDialogs/MessageBox): title, message, and its two button groups.</summary>
		static void MessageBoxPrefab()
		{
			var box = DialogPrefab<MessageBox>("UI/GeneralDialogs/MessageBox");
			box.Title_TMP = Child<TextMeshProUGUI>(box, "Title");
			box.Message_TMP = Child<TextMeshProUGUI>(box, "Message");
			box.CheckOnly = Child<RectTransform>(box, "CheckOnly").gameObject;
			box.CheckAndX = Child<RectTransform>(box, "CheckAndX").gameObject;
			Child<RectTransform>(box.CheckAndX.transform, "OKButton");
			Child<RectTransform>(box.CheckAndX.transform, "CancelButton");
		}

		/// <summary>The rows the shown shop lists on its current tab.</summary>
		static ShopItem[] ShopRows()
		{
			return UIManager.Instance.GetTopDialog<ShopDialog>().ShopItemScrollPanel.GetChildren().Select(r => r.GetComponent<ShopItem>()).ToArray();
		}

		/// <summary>ShopItem.OnClick on the row: the purchase confirmation UIManager shows for it.</summary>
		static PurchaseConfirmationDialog Confirm(ShopItem row)
		{
			row.OnClick();
			PurchaseConfirmationDialog confirm = Shown<PurchaseConfirmationDialog>("no confirmation");
			Assert.Equal(row.Name.text, confirm.Title.text);
			return confirm;
		}

		/// <summary>Waits for UIManager to show the pushed dialog of type T; the dialog.</summary>
		static T Shown<T>(string what) where T : DialogBase
		{
			Assert.True(GameHost.RunUntil(() => UIManager.Instance.GetTopDialog<T>() != null && UIManager.Instance.GetTopDialog<T>().IsShowing, 300), what);
			return UIManager.Instance.GetTopDialog<T>();
		}

		static int Amount(RTSResource resource)
		{
			return Anvil.BuilderSim.GetResourceAmount(resource).ToInt();
		}

		/// <summary>Waits for UIManager to show the pushed shop; its tabs' names, and the selected one's.</summary>
		static string[] ShopTabs(out string selected)
		{
			BFTabButton[] tabs = Shown<ShopDialog>("the shop was not shown").TabPanel.GetComponentsInChildren<BFTabButton>();
			selected = Assert.Single(tabs, t => t.SelectedArrow.activeSelf).Text.text;
			return tabs.Select(t => t.Text.text).ToArray();
		}

		internal static readonly string[] sShopTabs = { "Specials", "Resources", "Gifts", "Gems", "Social", "Card Packs" };

		[Fact]
		public void HomeFeedShowsTheBannerTheFollowFriendsItemAndASharedEntry()
		{
			GameHost.BootPlayer("Corinna");
			FeedManagerUX.ShareRankUp(3, "Rank three");
			FeedJobTests.WaitForFeedUploads();

			// The home tab: one banner; the local item while its quest is active, then the main feed as
			// it arrives (MainFeedUpdated), each row set up by GameFeedElement.Setup.
			SocialDialog social = ShowSocialDialog();
			Assert.Equal(SocialDialog.Tab.Home, social.CurrentTab);
			Assert.True(GameHost.RunUntil(() => social.CoverFlow.gameObject.activeSelf, 300));
			Assert.Equal(1, social.CoverFlow.ImagesContainer.childCount);
			Assert.True(GameHost.RunUntil(() => social.Feed.GetChildren().Count == 2, 600));
			Assert.Equal(new[] { "Follow your friends to see their news here.", "Corinna\nReached Player Rank 3" },
				social.Feed.GetChildren().Select(r => r.GetComponent<GameFeedElement>().BodyText.text));
		}

		[Fact]
		public void RewardsTabListsTheMonthAndTheThirdDayPays()
		{
			GameHost.Boot();
			foreach (UserCommand command in new UserCommand[] { new ConsumeCalendarRewardCommand(), new DebugAddCalendarDayCommand(), new ConsumeCalendarRewardCommand(), new DebugAddCalendarDayCommand() })
				Assert.True(GameHost.Run(command), command.GetType().Name);
			Assert.Equal(250, Amount(RTSResource.gold));

			// The rewards tab: a cell a day, the first two claimed, the third today.
			SocialDialog social = ShowSocialDialog();
			social.RewardsTab.OnPointerClick(null);
			Assert.Equal(SocialDialog.Tab.Rewards, social.CurrentTab);
			CalendarRewardItem[] days = social.RewardsPanels.SelectMany(r => r.GetComponentsInChildren<CalendarRewardItem>()).ToArray();
			Assert.Equal(RTSData.ProtoGlobals.DaysInCalendarReward, days.Length);
			Assert.Equal(Enumerable.Range(1, days.Length).Select(d => "Day " + d), days.Select(d => d.DayNumber.text));
			Assert.Equal(new[] { true, true, false }, days.Take(3).Select(d => d.Claimed.activeSelf));
			Assert.True(days[2].TodayFX.activeSelf);

			// CalendarRewardItem.OnClick on the third day claims its 200 gold.
			days[2].OnClick();
			GameHost.WaitForUploads();
			Assert.Equal(450, Amount(RTSResource.gold));
			Assert.Equal(3, Anvil.BuilderSim.GetDailyRewardDayConsumedNumber());
			Assert.True(social.ClaimFX.activeSelf);
		}

		[Fact]
		public void OverlaySellsTheSpecialsRowOnlyDuringTheFtue()
		{
			GameHost.Boot();
			ShopDialogPrefab();
			PurchaseConfirmationDialogPrefab();
			GameHost.Give(RTSResource.gems, 5);
			int gems = Amount(RTSResource.gems), wood = Amount(RTSResource.wood);
			// The overlay is not shown here: its shop button's handler reads none of its fields.
			var overlay = Child<BuilderOverlay>(Prefabs(), "BuilderOverlay");
			string selected;

			// During the FTUE the shop opens on the specials, with the FTUE-only row; its purchase pays and grants.
			overlay.OnPandoraClick();
			Assert.Equal(sShopTabs, ShopTabs(out selected));
			Assert.Equal("Specials", selected);
			PurchaseConfirmationDialog confirm = Confirm(Assert.Single(ShopRows()));
			Assert.Equal("Starter Wood", confirm.Title.text);
			confirm.OnClickPurchase();
			GameHost.WaitForUploads();
			Assert.Equal(gems - 5, Amount(RTSResource.gems));
			Assert.Equal(wood + 500, Amount(RTSResource.wood));
			Assert.Equal("Purchase Successful! Enjoy!", confirm.ResultMessage.text);

			// Again: the shop closes; after the FTUE it opens on the card packs, and the specials have no row.
			overlay.OnPandoraClick();
			Assert.False(UIManager.Instance.IsDialogOnStack<ShopDialog>());
			GameHost.CompleteFTUE();
			overlay.OnPandoraClick();
			Assert.Equal(sShopTabs, ShopTabs(out selected));
			Assert.Equal("Card Packs", selected);
			UIManager.Instance.GetTopDialog<ShopDialog>().TabPanel.GetComponentsInChildren<BFTabButton>().First(t => t.Text.text == "Specials").OnPointerClick(null);
			Assert.Empty(ShopRows());
		}

		[Fact]
		public void CardPackRowGrantsCardsAndShowsThemOrOffersGems()
		{
			GameHost.Boot();
			ShopDialogPrefab();
			PurchaseConfirmationDialogPrefab();
			GameHost.CompleteFTUE();
			Assert.True(GameHost.Run(new DebugModifyResourcesCommand(RTSResource.gems, 20, ModifyOperation.Set, true)));
			Func<int> packCards = () => Anvil.BuilderSim.CardManager.CardInventory.Values.Count(c => c.Proto.Name == "hoplite" || c.Proto.Name == "archer");
			int cards = packCards();

			// After the FTUE the overlay opens the shop on the card packs: the pack's purchase rolls its table
			// twice, and builder mode shows the cards.
			Child<BuilderOverlay>(Prefabs(), "BuilderOverlay").OnPandoraClick();
			string selected;
			ShopTabs(out selected);
			Assert.Equal("Card Packs", selected);
			PurchaseConfirmationDialog confirm = Confirm(Assert.Single(ShopRows()));
			Assert.Equal("Card Pack", confirm.Title.text);
			confirm.OnClickPurchase();
			Assert.True(GameHost.RunUntil(() => UIManager.Instance.IsDialogOnStack<ChestRewardDialog>(), 600), "no card pack shown");
			GameHost.WaitForUploads();
			Assert.Equal(0, Amount(RTSResource.gems));
			Assert.Equal(cards + 2, packCards());

			// With no gems left the purchase is refused, and the gem offer opens instead.
			confirm.OnClickPurchase();
			Assert.True(GameHost.RunUntil(() => UIManager.Instance.IsDialogOnStack<GemUseDialog>(), 60));
		}

		[Fact]
		public void GemsWidgetOpensTheShopOnGems()
		{
			GameHost.Boot();
			ShopDialogPrefab();
			var widget = new GameObject("GemsWidget").AddComponent<ResourceWidgetAnvil>();
			widget.ResourceType = ResourceWidgetAnvil.ResourceTypes.Gems;
			widget.ResourceValue = Child<TextMeshProUGUI>(widget, "ResourceValue");

			widget.OnClick();
			string selected;
			Assert.Equal(sShopTabs, ShopTabs(out selected));
			Assert.Equal("Gems", selected);
			Assert.Equal("Gems from the store.", UIManager.Instance.GetTopDialog<ShopDialog>().CategoryHintText.text);
		}

		[Fact]
		public void FriendsAddSlotsSellsConnectionSlotsUpToTheRanksLimit()
		{
			GameHost.Boot();
			ShopDialogPrefab();
			PurchaseConfirmationDialogPrefab();
			MessageBoxPrefab();
			GameHost.CompleteFTUE();
			GameHost.Give(RTSResource.gems, 40);
			RTSBuilderSim sim = Anvil.BuilderSim;
			int slots = sim.ConnectionSlots, gems = Amount(RTSResource.gems);
			ProtoPlayerRank rank = sim.PlayerRank;
			Assert.Equal(slots, rank.ConnectionSlots);
			// The friends tab's button: its handler reads none of the dialog's fields.
			var social = Child<SocialDialog>(Prefabs(), "SocialDialog");

			// The social row raises the slots by its quantity.
			social.OnFriendsAddSlotsClicked();
			string selected;
			ShopTabs(out selected);
			Assert.Equal("Social", selected);
			PurchaseConfirmationDialog confirm = Confirm(Assert.Single(ShopRows()));
			confirm.OnClickPurchase();
			GameHost.WaitForUploads();
			Assert.Equal(slots + 3, sim.ConnectionSlots);
			Assert.Equal(gems - 20, Amount(RTSResource.gems));

			// Another would pass the rank's limit: the box says so, and confirming adds only the slots left.
			confirm.OnClickPurchase();
			MessageBox box = Shown<MessageBox>("no box");
			Assert.Equal("Are you sure?", box.Title_TMP.text);
			Assert.Equal("You will only receive 2 connection slots as you already have 8/10", box.Message_TMP.text);
			box.OnClick(box.CheckAndX.transform.Find("OKButton").gameObject);
			GameHost.WaitForUploads();
			Assert.Equal(rank.ConnectionSlots + rank.PurchasableConnectionSlots, sim.ConnectionSlots);
			Assert.Equal(gems - 40, Amount(RTSResource.gems));
		}

		[Fact]
		public void MessageFromAPlayerCardStopsAtASocialDialogStillLoading()
		{
			GameHost.Boot();
			// BuilderOverlay.ClickSocial: the dialog's prefab is not in the resources, so its entry stays loading.
			UIManager.Instance.PushDialog<SocialDialog>();
			// SocialPlayerCard.OnClickMessage pops down to it: it stops there, with no dialog to hand back.
			var pop = System.Threading.Tasks.Task.Run(() => UIManager.Instance.PopToDialog<SocialDialog>());
			Assert.True(pop.Wait(5000), "PopToDialog did not return");
			Assert.Null(pop.Result);
			Assert.True(UIManager.Instance.IsDialogOnStack<SocialDialog>());
		}
	}
}
