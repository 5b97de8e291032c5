using System;
using System.Collections.Generic;
using System.Linq;
using EVVONEX.Anvil;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Server;
using EVVONEX.UX.RTS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// The jobs that talk to the game's server (shop, store purchase, guild, chat, mail, follows and
	/// towns, leaderboard, player name, feedback), from builder mode, through the calls the dialogs make,
	/// against the server stand-in.
	/// </summary>
	public class ServerJobTests
	{
		static ProtoShopItem ShopItem(string name)
		{
			return RTSData.LoadedData.GetProtoObject<ProtoShopItem>(name);
		}

		static FixedPointNumber Amount(RTSResource resource)
		{
			return Anvil.BuilderSim.GetResourceAmount(resource);
		}

		static List<Dictionary<string, object>> Items(object reply)
		{
			return ((List<object>)reply).Cast<Dictionary<string, object>>().ToList();
		}

		/// <summary>
		/// BuilderOverlay.OnGoldClick: the shop on the resources tab, set up, pre-shown and shown as
		/// UIManager does it. The prefab is not here: its tab prefab, tab panel, item list with its row
		/// (ShopItem) and hint text are made as it has them.
		/// </summary>
		internal static ShopDialog OpenResourcesShop()
		{
			var shop = new GameObject("ShopDialog").AddComponent<ShopDialog>();
			ShopParts(shop, new GameObject("TabPrefab").AddComponent<BFTabButton>());
			shop.Setup(new ShopDialog.SetupState { Category = (ProtoShopCategory)ProtoShopCategory.ResourcesCategory.Proto }, () => shop.PreShow(shop.Show));
			Assert.True(GameHost.RunUntil(() => shop.IsShowing, 60));
			return shop;
		}

		/// <summary>
		/// What the ShopDialog prefab holds: its tab prefab's label, the tab panel, the item list with its row
		/// (ShopItem: name, image, cost, quantity, fade-in) and the hint text.
		/// </summary>
		internal static void ShopParts(ShopDialog shop, BFTabButton tab)
		{
			tab.Text = GameHost.Child<TextMeshProUGUI>(tab, "Text");
			shop.TabPrefab = tab.gameObject;
			shop.TabPanel = GameHost.Child<RectTransform>(shop, "TabPanel");
			shop.ShopItemScrollPanel = GameHost.Child<BFScrollPanel>(shop, "ShopItemScrollPanel");
			shop.CategoryHintText = GameHost.Child<TextMeshProUGUI>(shop, "CategoryHintText");
			var prefab = new GameObject("ShopItem");
			prefab.SetActive(false);
			var row = prefab.AddComponent<ShopItem>();
			row.Name = GameHost.Child<TextMeshProUGUI>(row, "Name");
			row.ItemImage = GameHost.Child<Image>(row, "ItemImage");
			row.CostTextField = GameHost.Child<CostText>(row, "CostText");
			row.CostTextField.Text = GameHost.Child<TextMeshProUGUI>(row.CostTextField, "Text");
			row.Quantity = GameHost.Child<TextMeshProUGUI>(row, "Quantity");
			row.FadeIn = GameHost.FadeIn(prefab);
			shop.ShopItemScrollPanel.ItemPrefab = prefab;
		}

		[Fact]
		public void ShopDialogHasATabPerShownCategoryAndAPurchaseWithGemsGrantsGold()
		{
			GameHost.Boot();
			GameHost.Give(RTSResource.premium, 50);
			FixedPointNumber gems = Amount(RTSResource.gems), gold = Amount(RTSResource.gold);
			Assert.True(gems >= (FixedPointNumber)10, "gems " + gems);

			ShopDialog shop = OpenResourcesShop();
			var resources = (ProtoShopCategory)ProtoShopCategory.ResourcesCategory.Proto;
			// A tab per category not hidden, by priority: none for the boosts (BoostsDialog sells them).
			Assert.Equal(SocialJobTests.sShopTabs, shop.TabPanel.GetComponentsInChildren<BFTabButton>().Select(t => t.Text.text));
			Assert.Equal(resources.FriendlyDesc, shop.CategoryHintText.text);

			// PurchaseConfirmationDialog.OnClickPurchase (a resources row's ShopItem.OnClick opens it):
			// a self item, checked, then sent server-first.
			var command = new PurchaseShopItemCommand(ShopItem("gold_small").Id, string.Empty);
			Assert.True(command.IsServerFirst);
			Assert.True(command.CanExecute(Anvil.BuilderSim, new List<string>()));
			Assert.True(GameHost.Run(command));
			Assert.Equal(gems - (FixedPointNumber)10, Amount(RTSResource.gems));
			Assert.True(Amount(RTSResource.gold) > gold, "gold " + gold + " -> " + Amount(RTSResource.gold));
		}
		[Fact]
		public void StorePurchaseGrantsOnlyWhatTheStorePaidAndTheServerVerified()
		{
			GameHost.Boot();
			ProtoShopItem item = ShopItem("gems_small");
			Assert.True(item.IsInAppPurchase);
			Assert.True(GameHost.RunUntil(() => Anvil.CanStartInAppPurchase(item.InAppPurchaseProductID), 300), "the store service did not start");
			RTSPlayer player = Anvil.BuilderSim.Player;
			FixedPointNumber gems = Amount(RTSResource.gems);
			var statuses = new List<ProtoShopItem.PurchaseStatus>();

			// ShopItem.OnClick of a store item; the store answers unpaid (the game reports a failed
			// store purchase as canceled): nothing is verified or granted.
			Anvil.ExecuteIAPShopItemPurchase(item, statuses.Add);
			Assert.True(GameHost.RunUntil(() => statuses.Count == 1, 900), "the unpaid purchase did not end");
			Assert.Equal(ProtoShopItem.PurchaseStatus.Canceled, statuses[0]);
			Assert.Equal(gems, Amount(RTSResource.gems));
			Assert.Empty(player.VerifiedIAPTransactions);
			Assert.Empty(player.CompletedIAPTransactions);

			// Paid by the test: ticket, store, verify_receipt, then the purchase command with the transaction.
			BillingJavaClasses.PayNextPurchase("com.zalvilia.anvil.gems_small");
			Anvil.ExecuteIAPShopItemPurchase(item, statuses.Add);
			Assert.True(GameHost.RunUntil(() => statuses.Count == 2, 900), "the paid purchase did not end");
			Assert.Equal(ProtoShopItem.PurchaseStatus.Succeeded, statuses[1]);
			Assert.Equal(gems + (FixedPointNumber)100, Amount(RTSResource.gems));
			string transaction = Assert.Single(player.CompletedIAPTransactions);
			Assert.True(player.VerifiedIAPTransactions.ContainsKey(transaction));

			// The same transaction again: refused by the command's checks and by the server.
			var again = new PurchaseShopItemCommand(item.Id, transaction);
			Assert.Contains("IAP already claimed.", GameHost.Errors(again));
			bool ok;
			Response refused = GameHost.Run(again, out ok);
			Assert.False(ok);
			Assert.Equal("IAPNotVerified", refused.JSONObject["sub_error"]);

			// A receipt for a ticket the server never issued is not verified, and its transaction buys nothing.
			bool? verified = null;
			Anvil.Session.VerifyInAppPurchase("com.zalvilia.anvil.gems_small", "user", "forged", "receipt", v => verified = v);
			Assert.True(GameHost.RunUntil(() => verified != null, 600));
			Assert.False(verified.Value);
			var forged = new PurchaseShopItemCommand(item.Id, "forged");
			Assert.Contains("IAP not verified.", GameHost.Errors(forged));
			Assert.False(GameHost.Run(forged));
			Assert.Equal(gems + (FixedPointNumber)100, Amount(RTSResource.gems));
		}

		[Fact]
		public void GuildIsCreatedServerFirstThenFoundJoinedRankedKickedInvitedAndLeft()
		{
			GameHost.Account other = GameHost.BootPlayer("Ajax");
			GameHost.Boot();
			GameHost.Give(RTSResource.gold, 600);
			FixedPointNumber gold = Amount(RTSResource.gold);

			// NewGuildDialog.OnClickCreateGuild: checked, sent server-first, guild_create read from the answer.
			var create = new CreateGuildCommand("Spartans");
			Assert.True(create.CanExecute(Anvil.BuilderSim, new List<string>()));
			bool ok;
			Response created = GameHost.Run(create, out ok);
			Assert.True(ok);
			GuildManagerUX.Instance.NewlyCreatedGuild((Dictionary<string, object>)((Dictionary<string, object>)created.Data)["guild_create"]);
			Guild guild = GuildManagerUX.Instance.CurrentGuild;
			Assert.Equal("Spartans", guild.Name);
			Assert.Equal(guild.GID, Anvil.BuilderSim.Player.GuildID);
			Assert.Equal(Guild.MemberType.Leader, GuildManagerUX.Instance.GetGuildMemberRank(Anvil.Session.BFID));
			Assert.Equal(gold - (FixedPointNumber)500, Amount(RTSResource.gold));
			Assert.Contains(CreateGuildCommand.cCurrentlyInGuild, GameHost.Errors(new CreateGuildCommand("Athenians")));

			// EditGuildDialog: the options come back as the whole guild.
			GuildManagerUX.Instance.SetGuildOptions(string.Empty, "Come back with your shield", string.Empty, string.Empty, string.Empty);
			Assert.True(GameHost.RunUntil(() => GuildManagerUX.Instance.CurrentGuild.Motto == "Come back with your shield", 600));

			// The other player finds it by name and joins; the leader's next poll sees two members.
			var found = Items(GameHost.Post(other, "/game/guild/find", "guild", "spart"));
			Assert.Equal(guild.GID, (long)Assert.Single(found)["gid"]);
			GameHost.Post(other, "/game/guild/join", "gid", guild.GID.ToString());
			GuildManagerUX.Instance.InitiatePoll();
			Assert.True(GameHost.RunUntil(() => GuildManagerUX.Instance.CurrentGuild.TotalMembers == 2, 600));

			// OtherPlayerActionMenu: promote, kick (a notice in the kicked player's inbox), invite.
			GuildManagerUX.Instance.Promote(other.Bfid);
			Assert.True(GameHost.RunUntil(() => GuildManagerUX.Instance.GetGuildMemberRank(other.Bfid) == Guild.MemberType.Officer, 600));
			var members = (Dictionary<string, object>)((Dictionary<string, object>)GameHost.Post(other, "/game/guild/load"))["members"];
			Assert.Equal((long)Guild.MemberType.Officer, ((Dictionary<string, object>)members[other.Bfid.ToString()])["rank"]);
			GuildManagerUX.Instance.KickFromGuild(other.Bfid);
			Assert.True(GameHost.RunUntil(() => !GuildManagerUX.Instance.IsUserInGuild(other.Bfid), 600));
			Assert.Contains(Items(GameHost.Post(other, "/game/inbox/get")), m => (string)m["type"] == "guild_kick");
			Assert.True(((Dictionary<string, object>)GameHost.Post(other, "/game/guild/load")).ContainsKey("error"));
			Response invited = GameHost.Wait(cb => Anvil.Session.InviteToGuild(other.Bfid.ToString(), "Ajax", cb));
			Assert.False(invited.IsError);
			var invite = Items(GameHost.Post(other, "/game/inbox/get")).Single(m => (string)m["type"] == "guild_invite");
			Assert.Equal(guild.GID, (long)((Dictionary<string, object>)invite["payload"])["gid"]);
			Assert.True((bool)GameHost.Post(other, "/game/guild/invited", "gid", guild.GID.ToString(), "bfid", other.Bfid.ToString()));
			GameHost.Post(other, "/game/guild/invite/accept", "gid", guild.GID.ToString());

			// Leaving: the player is guildless again, and may create a guild again.
			bool left = false;
			GuildManagerUX.Instance.LeaveGuild(() => left = true);
			Assert.True(GameHost.RunUntil(() => left, 600));
			Assert.Null(GuildManagerUX.Instance.CurrentGuild);
			Assert.Equal(-1, Anvil.BuilderSim.Player.GuildID);
			Assert.Single(Items(GameHost.Post(other, "/game/guild/find", "guild", "Spartans")));
			List<string> reasons = GameHost.Errors(new CreateGuildCommand("Athenians"));
			Assert.DoesNotContain(CreateGuildCommand.cCurrentlyInGuild, reasons);
			Assert.Contains("gold", reasons);
		}

		[Fact]
		public void ChatLinesAreSentToTheChannelAndPolledBack()
		{
			GameHost.Account other = GameHost.BootPlayer("Nestor");
			GameHost.BootPlayer("Odysseus");

			// BuilderOverlay.Show starts the chat; Chat.SendChatMessage sends a line.
			ChatManagerUX chat = ChatManagerUX.Instance;
			chat.InitialGetChat();
			Assert.Equal(Anvil.Session.ChatGlobalChannel, chat._chatChannel);
			Assert.True(Anvil.Session.ChatGlobalChannel > 0);
			chat.SendChatMessage(Anvil.BuilderSim.Player.Name, "Hello, Ithaca", "english");
			Assert.True(GameHost.RunUntil(() => chat._messageList.Any(m => m.message == "Hello, Ithaca"), 900));
			ChatMessage mine = chat._messageList.Single(m => m.message == "Hello, Ithaca");
			Assert.Equal(Anvil.Session.BFID, mine.bfid);
			Assert.Equal("Odysseus", mine.userName);

			// Another player's line on the channel arrives with the next poll, after the last one seen.
			GameHost.Post(other, "/game/chat", "bfid", other.Bfid.ToString(), "json", "{\"text\":\"Hello, Pylos\",\"type\":\"chat\",\"chan\":" + chat._chatChannel + ",\"lang\":\"english\"}");
			Assert.True(GameHost.RunUntil(() => chat._messageList.Any(m => m.message == "Hello, Pylos"), 900));
			ChatMessage theirs = chat._messageList.Single(m => m.message == "Hello, Pylos");
			Assert.Equal("Nestor", theirs.userName);
			Assert.True(theirs.idx > mine.idx);
			Assert.Equal(theirs.idx + 1, chat._chatIndex);

			// Chat, the side panel (on the fields its prefab holds), shows the channel's lines; one sent from
			// it while another player's is on its way is shown once, after that one, as the channel has them.
			Transform prefabs = new GameObject("Prefabs").transform;
			prefabs.gameObject.SetActive(false);
			ChatItem item = GameHost.Child<ChatItem>(prefabs, "ChatMessage");
			item.Name = GameHost.Child<TextMeshProUGUI>(item, "Name");
			item.Message = GameHost.Child<TextMeshProUGUI>(item, "Message");
			RectTransform panel = GameHost.Child<RectTransform>(new GameObject("Canvas", typeof(RectTransform)).transform, "Panel");
			Chat view = GameHost.Child<RectTransform>(panel, "Chat").gameObject.AddComponent<Chat>();
			view.ChatMessagePrefab = item.gameObject;
			view.ChatContainer = GameHost.Child<RectTransform>(view, "ChatContainer");
			view.GuildChatContainer = GameHost.Child<RectTransform>(view, "GuildChatContainer");
			view.input = GameHost.Child<InputField>(view, "Input");
			Func<List<string>> shown = () => view.ChatContainer.Cast<Transform>().Select(t => t.GetComponent<ChatItem>().Message.text).ToList();
			Assert.True(GameHost.RunUntil(() => shown().Count == chat._messageList.Count, 60));
			GameHost.Post(other, "/game/chat", "bfid", other.Bfid.ToString(), "json", "{\"text\":\"Farewell, Ithaca\",\"type\":\"chat\",\"chan\":" + chat._chatChannel + ",\"lang\":\"english\"}");
			view.input.text = "Farewell, Pylos";
			view.SendChatMessage();
			Assert.True(GameHost.RunUntil(() => chat._messageList.Any(m => m.message == "Farewell, Pylos") && shown().Count == chat._messageList.Count, 900));
			Assert.Equal(chat._messageList.Select(m => m.message), shown());
		}

		[Fact]
		public void MailIsSentReadAndDeletedThroughTheServer()
		{
			GameHost.Account other = GameHost.BootPlayer("Penelope");
			GameHost.BootPlayer("Telemachus");

			// SocialDialog reply: MailManagerUX.SendMailMessage; the other player reads it.
			MailManagerUX mail = MailManagerUX.Instance;
			mail.SendMailMessage(other.Bfid, "Home soon");
			Assert.True(GameHost.RunUntil(() => Items(GameHost.Post(other, "/game/inbox/get")).Count == 1, 300));
			var received = Items(GameHost.Post(other, "/game/inbox/get"))[0];
			Assert.Equal("Home soon", ((Dictionary<string, object>)received["payload"])["msg"]);
			Assert.Equal(Anvil.Session.BFID, ((Dictionary<string, object>)received["from"])["bfid"]);
			Assert.Equal(1L, GameHost.Post(other, "/game/inbox/unread_size"));

			// Mail to this player arrives with the manager's poll, unread, from the sender's name.
			GameHost.Post(other, "/game/inbox/send", "to", Anvil.Session.BFID.ToString(), "type", "personal", "payload", "{\"msg\":\"Be careful\"}");
			mail.InitialGetMail();
			Assert.True(GameHost.RunUntil(() => mail._messageList.Count == 1, 600));
			MailMessage message = mail._messageList[0];
			Assert.Equal("Be careful", message.message);
			Assert.Equal("Penelope", message.userName);
			Assert.Equal(other.Bfid, message.bfid);
			Assert.False(message.Read);
			Assert.Equal(1, mail.UnreadInInbox.Value);

			// SocialDialog's mail row (MailMessageObject, on the fields its prefab holds) shows how long ago it was sent.
			MailMessageObject row = new GameObject("MailItem").AddComponent<MailMessageObject>();
			row.Name = GameHost.Child<TextMeshProUGUI>(row, "Name");
			row.Message = GameHost.Child<TextMeshProUGUI>(row, "Message");
			row.Date = GameHost.Child<TextMeshProUGUI>(row, "Date");
			row.OpenMailImage = GameHost.Child<Image>(row, "OpenMailImage");
			row.BGImage = GameHost.Child<Image>(row, "BGImage");
			var dialog = new GameObject("SocialDialog");
			dialog.SetActive(false);
			row.Setup(dialog.AddComponent<SocialDialog>(), message);
			Assert.Matches("^\\d+s ago$", row.Date.text);

			// SocialDialog.OnMailClickOpen marks it read; OnMailDeleteClicked deletes it, on the server too.
			mail.MarkMailRead(new[] { message.id });
			Assert.Equal(0, mail.UnreadInInbox.Value);
			Assert.Equal(0L, GameHost.Wait(cb => Anvil.Session.CheckMailUnread(cb)).Data);
			mail.MarkMailForDelete(message.id);
			Assert.Empty(mail._messageList);
			Assert.Empty((List<object>)GameHost.Wait(cb => Anvil.Session.GetMail(cb)).Data);

			// Mail to nobody is refused.
			Response refused = GameHost.Wait(cb => Anvil.Session.SendMail(987654321, "Hello?", cb));
			Assert.True(refused.IsError);
		}

		[Fact]
		public void GiftGoesToFriendsAsMailAndIsClaimedOnce()
		{
			GameHost.Account friend = GameHost.BootPlayer("Helen");
			GameHost.BootPlayer("Paris");
			GameHost.Give(RTSResource.premium, 20);
			ProtoShopItem item = ShopItem("gift_gold");

			// PurchaseConfirmationDialog: a gift for friends needs a friend.
			Assert.Contains("Follow players who are following you to create friends to send this gift to.", GameHost.Errors(new PurchaseShopGiftCommand(item.Id, "For you", "Purchase_gift")));

			// Friends: each follows the other (OtherPlayerActionMenu.Follow; the friend's own client).
			Assert.False(GameHost.Wait(cb => Anvil.Session.FollowUser(friend.Bfid, cb)).IsError);
			GameHost.Post(friend, "/game/feed/follow/follow", "who", Anvil.Session.BFID.ToString());
			FollowerManagerUX.Instance.lastPoll = DateTime.MinValue; // the manager's next poll is due
			Assert.True(GameHost.RunUntil(() => FollowerManagerUX.Instance.GetNumberOfFriends() == 1, 600));

			FixedPointNumber gems = Amount(RTSResource.gems);
			var gift = new PurchaseShopGiftCommand(item.Id, "For you", "Purchase_gift");
			Assert.True(gift.CanExecute(Anvil.BuilderSim, new List<string>()));
			Assert.True(GameHost.Run(gift));
			Assert.Equal(gems - (FixedPointNumber)5, Amount(RTSResource.gems));

			// The friend signs in again and claims it from the mail tab (SocialDialog.OnMailAcceptGift).
			GameHost.BootAs(friend);
			MailManagerUX.Instance.InitialGetMail();
			Assert.True(GameHost.RunUntil(() => MailManagerUX.Instance._messageList.Count == 1, 600));
			MailMessage message = MailManagerUX.Instance._messageList[0];
			Assert.Equal("Paris", message.userName);
			Assert.Equal("gift_gold", message.giftPayload["table"]);
			FixedPointNumber gold = Amount(RTSResource.gold);
			Response claimed = GameHost.Wait(cb => Anvil.Session.ClaimGift(message.id, cb));
			Assert.False(claimed.IsError);
			Anvil.BuilderSim.ClaimGift(message.giftPayload);
			Assert.Equal(gold + (FixedPointNumber)200, Amount(RTSResource.gold));
			Assert.True(GameHost.Wait(cb => Anvil.Session.ClaimGift(message.id, cb)).IsError);
		}

		[Fact]
		public void PlayersAreFoundFollowedAndTheirTownsVisited()
		{
			GameHost.Account other = GameHost.BootPlayer("Hektor");
			GameHost.BootPlayer("Priam");

			// SocialDialog.OnSearchUsersClick: by name (any case), by id; an unknown name finds nobody.
			var byName = (List<object>)GameHost.Wait(cb => Anvil.Session.GetUserInfoByUserName("hektor", cb)).Data;
			Follower found = FollowerManagerUX.Instance.ParseFollowerFromServer(Assert.Single(byName));
			Assert.Equal(other.Bfid, found.BFID);
			Assert.Equal("Hektor", found.Name);
			Assert.Single((List<object>)GameHost.Wait(cb => Anvil.Session.GetUserInfoByBFID(other.Bfid, cb)).Data);
			Assert.Empty((List<object>)GameHost.Wait(cb => Anvil.Session.GetUserInfoByUserName("Nobody", cb)).Data);

			// OtherPlayerActionMenu.Follow / Unfollow, as the server keeps them.
			Assert.False(GameHost.Wait(cb => Anvil.Session.FollowUser(other.Bfid, cb)).IsError);
			var followers = Items(GameHost.Post(other, "/game/feed/follow/followers"));
			Assert.Equal(Anvil.Session.BFID, (long)Assert.Single(followers)["bfid"]);
			var following = (List<object>)GameHost.Wait(cb => Anvil.Session.GetFollowing(true, cb)).Data;
			Assert.Equal(other.Bfid, FollowerManagerUX.Instance.ParseFollowerFromServer(Assert.Single(following)).BFID);
			Assert.False(GameHost.Wait(cb => Anvil.Session.UnfollowUser(other.Bfid, cb)).IsError);
			Assert.Empty(Items(GameHost.Post(other, "/game/feed/follow/followers")));
			Assert.True(GameHost.Wait(cb => Anvil.Session.FollowUser(Anvil.Session.BFID, cb)).IsError);

			// OtherPlayerActionMenu.OnClickVisit, on the menu SocialPlayerCard.OnClick pushes for the other player
			// (its prefab is not here): the town comes from the server and is shown behind the load screen as a
			// scouted battle for inspection only (the battle overlay that lifts the load screen is not here either).
			var menu = new GameObject("OtherPlayerActionMenu").AddComponent<OtherPlayerActionMenu>();
			menu.UserNameText = GameHost.Child<TextMeshProUGUI>(menu, "UserNameText");
			menu.FollowAction = GameHost.Child<TextMeshProUGUI>(menu, "FollowAction");
			menu.MessageButton = GameHost.Child<BFButton>(menu, "MessageButton").gameObject;
			menu.InviteButton = GameHost.Child<BFButton>(menu, "InviteButton").gameObject;
			menu.PromoteButton = GameHost.Child<BFButton>(menu, "PromoteButton").gameObject;
			menu.MakeGuildmasterButton = GameHost.Child<BFButton>(menu, "MakeGuildmasterButton").gameObject;
			menu.KickButton = GameHost.Child<BFButton>(menu, "KickButton").gameObject;
			menu.Setup(new OtherPlayerActionMenu.OtherUserData { otherBFID = other.Bfid, otherUserName = "Hektor" }, null);
			menu.OnClickVisit();
			Assert.True(GameHost.RunUntil(() => Anvil.ActiveUX is RTSBattleModeUX, 600), "the town was not shown");
			Assert.True(UIManager.Instance.mLoadingScreen.gameObject.activeSelf);
			Assert.True(Anvil.BattleSim.ForBuilderInspectionOnly);
			Assert.Equal(other.Bfid, Anvil.BattleSim.GeneratedBattle.OpponentData.User.BFID);
			Assert.NotNull(Anvil.UxManager.ReturnAction);
		}

		[Fact]
		public void PlayerNameIsKeptUniqueShownOnTheLeaderboardAndFeedbackIsSent()
		{
			GameHost.Account other = GameHost.BootPlayer("Achilles");
			GameHost.Boot();

			// AccountDialog.OnAcceptClicked: a name another player holds is taken; an empty one unacceptable.
			Assert.Equal("taken", GameHost.SetPlayerName("ACHILLES"));
			Assert.NotEqual("ACHILLES", Anvil.BuilderSim.Player.RawName);
			Assert.Equal("unacceptable", GameHost.SetPlayerName("   "));
			Assert.Null(GameHost.SetPlayerName("Patroclus"));
			Assert.Equal("Patroclus", Anvil.BuilderSim.Player.RawName);

			// LeaderboardDialog: both named players are listed with their names.
			object board = null;
			Anvil.Session.GetLeaderboard(data => board = data);
			Assert.True(GameHost.RunUntil(() => board != null, 600));
			var names = Items(board).Select(e => (string)((Dictionary<string, object>)e["user"])["name"]).ToList();
			Assert.Contains("Achilles", names);
			Assert.Contains("Patroclus", names);

			// FeedbackDialog.OnClickSend.
			Assert.False(GameHost.Wait(cb => Anvil.Session.SendFeedback("More horses, please.", cb)).IsError);
			Assert.True(GameHost.Wait(cb => Anvil.Session.SendFeedback(string.Empty, cb)).IsError);
		}
	}
}
