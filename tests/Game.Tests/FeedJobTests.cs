using System;
using System.Collections.Generic;
using System.Linq;
using EVVONEX.Anvil;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Server;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// The social feeds from builder mode: sharing (FeedManagerUX.Share*, ShareGameFeedCommand), the
	/// feeds and timelines (FeedManagerUX, RTSSession's Feeds region), likes and comments
	/// (RTSSession.SendFeedback, GameFeedResponseCommand) and the quests of feed items
	/// (InitiateGameFeedQuestCommand), against the server stand-in's feed store.
	/// </summary>
	public class FeedJobTests
	{
		static RTSBuilderSim Sim { get { return Anvil.BuilderSim; } }

		/// <summary>
		/// Waits until the server answered the shares and responses sent so far: each registers its key
		/// in CommandResultCallbacks, which the session drops when the upload's reply carries it.
		/// </summary>
		internal static void WaitForFeedUploads()
		{
			Assert.True(GameHost.RunUntil(() => !Anvil.Session.CommandResultCallbacks.Keys.Any(k => k.StartsWith("ShareGameFeedCommand", StringComparison.Ordinal)
				|| k.StartsWith("SendFeedback_", StringComparison.Ordinal)), 600), "the feed upload was not answered");
		}

		/// <summary>FeedManagerUX.GetTimeLine of a player (or of a guild).</summary>
		static List<FeedMessage> Timeline(long id, bool isGuild = false)
		{
			List<FeedMessage> messages = null;
			FeedManagerUX.Instance.GetTimeLine(id, list => messages = list, isGuild);
			Assert.True(GameHost.RunUntil(() => messages != null, 600), "no timeline");
			return messages;
		}

		/// <summary>GameFeedElement.ClickLike (and a comment the same way): RTSSession.SendFeedback of a feed entry.</summary>
		static Response Respond(FeedMessage message, string type, string text)
		{
			Response sent = GameHost.Wait(cb => Anvil.Session.SendFeedback(message.Id, message.OwnerId, message.Timestamp, false, type, message.FeedType, text, cb));
			WaitForFeedUploads();
			return sent;
		}

		static List<Dictionary<string, object>> Feedback(FeedMessage message, string type)
		{
			Response res = GameHost.Wait(cb => Anvil.Session.GetFeedbackForMessage(message.Id, message.OwnerId, type, false, GameFeedElement.MAX_ENTRY_FEEDBACK, cb));
			Assert.False(res.IsError);
			return ((List<object>)res.Data).Cast<Dictionary<string, object>>().ToList();
		}

		[Fact]
		public void SharedEntryIsSeenAndLikedByAFollowerAndThePosterSeesTheLike()
		{
			// ShareDialog (rank up): the poster shares; its own timeline holds the entry.
			GameHost.Account poster = GameHost.BootPlayer("Sappho");
			FeedManagerUX.ShareRankUp(3, "Rank three|at last");
			WaitForFeedUploads();
			FeedMessage posted = Assert.Single(Timeline(poster.Bfid));
			Assert.Equal(ProtoFeedType.RankUp, posted.FeedType.Id);
			Assert.Equal(poster.Bfid, posted.OwnerId);
			Assert.Equal("Sappho", posted.OwnerName);
			Assert.Equal("Rank three at last", posted.GetStringFromPayload("msg", null));
			Assert.Equal(3, posted.GetIntFromPayload("lval", 0));

			// A follower opens the social dialog (FeedManagerUX.InitialGetGameFeedEntries): the entry is
			// in its connections feed, not yet liked.
			GameHost.Boot();
			Assert.False(GameHost.Wait(cb => Anvil.Session.FollowUser(poster.Bfid, cb)).IsError);
			FeedManagerUX.Instance.InitialGetGameFeedEntries();
			Assert.True(GameHost.RunUntil(() => FeedManagerUX.Instance.mFriendFeedMessages.Count == 1, 600));
			FeedMessage seen = FeedManagerUX.Instance.mFriendFeedMessages[0];
			Assert.Equal(posted.Id, seen.Id);
			Assert.Equal(FeedMessage.GameFeedType.Connections, seen.type);
			Assert.Equal(0, seen.NumLikes);
			Assert.False(seen.PlayerLiked);

			// GameFeedElement.ClickLike: liked once; the like is kept in the sim, so a second is refused.
			Respond(seen, FeedManager.FeedTypeLike, string.Empty);
			Assert.True(Sim.HaveRespondedToGameFeed(seen.Id, FeedManager.FeedTypeLike));
			Assert.Contains("Already liked.", GameHost.Errors(new GameFeedResponseCommand(seen.Id, seen.OwnerId, seen.Timestamp, "like", "", "user", seen.FeedType.Category, "again")));
			// The like is counted in the sim's stats, and kept by its save (RTSSession.SavePlayerDataToPlayerPrefs) read back.
			Assert.Equal(1, RTSBuilderSim.Deserialize(Sim.SerializeToBase64()).SimStats.TotalGamefeedLikes);
			FeedMessage liked = Assert.Single(Timeline(poster.Bfid));
			Assert.Equal(1, liked.NumLikes);
			Assert.True(liked.PlayerLiked);

			// The poster signs in again: the entry has one like, from the follower.
			long follower = Anvil.Session.BFID;
			GameHost.BootAs(poster);
			FeedMessage mine = Assert.Single(Timeline(poster.Bfid));
			Assert.Equal(1, mine.NumLikes);
			Assert.False(mine.PlayerLiked);
			Assert.Equal(follower, (long)Assert.Single(Feedback(mine, FeedManager.FeedTypeLike))["bfid"]);
		}

		[Fact]
		public void OwnAndOldEntriesCannotBeLikedButOwnEntriesCanBeCommented()
		{
			GameHost.Account poster = GameHost.BootPlayer("Alkman");
			FeedManagerUX.ShareLeaderboardRank(12, "Twelfth");
			WaitForFeedUploads();
			FeedMessage posted = Assert.Single(Timeline(poster.Bfid));
			Assert.Equal(ProtoFeedType.LeaderboardRank, posted.FeedType.Id);

			// GameFeedElement.IsValidForFeedback and the command's own checks: no like of one's own
			// entry, none of an entry older than the feed lifetime.
			Assert.Contains("Cannot like your own post.", GameHost.Errors(new GameFeedResponseCommand(posted.Id, poster.Bfid, posted.Timestamp, "like", "", "user", posted.FeedType.Category, "own")));
			long old = Sim.Now.ToMillisecondsSinceUnixEpoch() - FeedManager.FEED_LIFETIME - 1000;
			Assert.Contains("Game Feed too old to publish a response.", GameHost.Errors(new GameFeedResponseCommand("p0", 12345, old, "comment", "Late", "user", "progress", "old")));

			// A comment on one's own entry goes through (its sender is answered with the server's result), and
			// is listed as feedback of its type only.
			Response sent = Respond(posted, FeedManager.FeedTypeComment, "Thank you all");
			Assert.Contains("ok", ((Dictionary<string, object>)sent.Data).Values);
			FeedMessage commented = Assert.Single(Timeline(poster.Bfid));
			Assert.Equal(0, commented.NumLikes);
			Assert.Equal("Thank you all", Assert.Single(Feedback(posted, FeedManager.FeedTypeComment))["msg"]);
			Assert.Empty(Feedback(posted, FeedManager.FeedTypeLike));
		}

		[Fact]
		public void GuildMatesSeeEntriesInTheGuildFeedAndFollowersInTheirConnections()
		{
			// A guild leader shares.
			GameHost.Account leader = GameHost.BootPlayer("Leonidas");
			long gid = (long)GameHost.CreateGuild("Thermopylae")["gid"];
			FeedManagerUX.ShareRankUp(2, "For Sparta");
			WaitForFeedUploads();

			// A new player joins the guild, follows nobody: the entry is in its guild and main feeds
			// (each list filled from its own request, the guild's key kept), not in its connections.
			GameHost.Account member = GameHost.BootPlayer();
			Assert.Equal(gid, (long)((Dictionary<string, object>)GameHost.Post(member, "/game/guild/join", "gid", gid.ToString()))["gid"]);
			FeedManagerUX feeds = FeedManagerUX.Instance;
			feeds.InitialGetGameFeedEntries();
			Assert.True(GameHost.RunUntil(() => feeds.mGuildFeedMessages.Count == 1 && feeds.mBigFeedMessages.Count == 1, 600));
			FeedMessage guildEntry = feeds.mGuildFeedMessages[0];
			Assert.Equal(leader.Bfid, guildEntry.OwnerId);
			Assert.Equal(FeedMessage.GameFeedType.Guild, guildEntry.type);
			Assert.Equal(FeedMessage.GameFeedType.Main, feeds.mBigFeedMessages[0].type);
			Assert.Equal(guildEntry.Id, feeds.mKeyGuild);
			Assert.Empty(feeds.mFriendFeedMessages);
			Assert.Equal(guildEntry.Id, Assert.Single(Timeline(gid, true)).Id);

			// Once following the leader, the next poll has the entry in the connections feed too.
			Assert.False(GameHost.Wait(cb => Anvil.Session.FollowUser(leader.Bfid, cb)).IsError);
			feeds.InitialGetGameFeedEntries();
			Assert.True(GameHost.RunUntil(() => feeds.mFriendFeedMessages.Count == 1, 600));
			Assert.Equal(guildEntry.Id, feeds.mFriendFeedMessages[0].Id);
			Assert.Equal(guildEntry.Id, feeds.mKeyConnections);
		}

		[Fact]
		public void BuildingAndUnitUpgradesAreSharedByTheirKind()
		{
			GameHost.Boot();
			long me = Anvil.Session.BFID;

			// ShareDialog for a building: the town center is shared only from three stars up, a temple
			// as a temple upgrade with its card's name and stars.
			RTSBuilderObject townCenter = Sim.GetHeadquarters();
			Assert.True(Sim.CardManager.GetInstance(townCenter.AssociatedCardIdx).Stars <= 2);
			int shares = FeedManagerUX.ShareFeedStaticInt;
			FeedManagerUX.ShareBuildingUpgrade(Sim, townCenter, "Bigger");
			Assert.Equal(shares, FeedManagerUX.ShareFeedStaticInt);

			RTSBuilderObject temple = Sim.InstanceTable.GetBuildingByInstanceID(Sim.AssociatedTemple);
			RTSCardInstanceData templeCard = Sim.CardManager.GetInstance(temple.AssociatedCardIdx);
			FeedManagerUX.ShareBuildingUpgrade(Sim, temple, "Holier");
			WaitForFeedUploads();

			// ShareDialog for a unit: the first card of the unit, as an upgrade (or a mastery at its
			// highest stars).
			RTSCardInstanceData hoplite = Sim.CardManager.GetFirstInstanceofProtoID(RTSData.LoadedData.GetProtoObject<ProtoCard>("hoplite").Id);
			FeedManagerUX.ShareUnitUpgrade(Sim, hoplite.Proto.Id, "Sharper");
			WaitForFeedUploads();

			List<FeedMessage> timeline = Timeline(me);
			Assert.Equal(2, timeline.Count);
			FeedMessage unit = timeline[0], building = timeline[1];
			Assert.Equal(ProtoFeedType.TempleUpgrade, building.FeedType.Id);
			Assert.Equal(templeCard.Proto.Name, building.GetStringFromPayload("sval", null));
			Assert.Equal(templeCard.Stars, building.GetIntFromPayload("lval", -1));
			Assert.Equal(hoplite.IsMaxStars() ? ProtoFeedType.UnitUpgradeMax : ProtoFeedType.UnitUpgrade, unit.FeedType.Id);
			Assert.Equal("hoplite", unit.GetStringFromPayload("sval", null));
			Assert.Equal(hoplite.Stars, unit.GetIntFromPayload("lval", -1));
		}

		[Fact]
		public void FeedItemQuestIsCompletedByClickingItsItemOnlyWhileActive()
		{
			GameHost.Boot();
			ProtoFeedType follow = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("FollowFriends");
			ProtoFeedType joinGuild = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("JoinGuildTip");
			ProtoFeedType rankUp = (ProtoFeedType)ProtoFeedType.RankUp.Proto;
			Assert.Contains(follow.Id, ProtoFeedType.LocalFeedItemTypes);

			// SocialDialog shows the local item while its quest is active; the later quest is not.
			Assert.True(Sim.QuestManager.IsQuestActive(follow.ShowOnQuest));
			Assert.False(Sim.QuestManager.IsQuestActive(joinGuild.ShowOnQuest));
			Assert.Contains("Cannot activate quest on feed type with no quest", GameHost.Errors(new InitiateGameFeedQuestCommand(rankUp)));
			Assert.Contains("Cannot activate quest on feed type with no quest", GameHost.Errors(new InitiateGameFeedQuestCommand(joinGuild)));

			// GameFeedElement.ClickGameFeedElement: the item's quest is completed, which activates the next.
			Assert.True(GameHost.Run(new InitiateGameFeedQuestCommand(follow)));
			Assert.True(Sim.QuestManager.IsQuestCompleted(follow.ShowOnQuest));
			Assert.True(Sim.QuestManager.IsQuestActive(joinGuild.ShowOnQuest));
			Assert.Contains("Cannot activate quest on feed type with no quest", GameHost.Errors(new InitiateGameFeedQuestCommand(follow)));
			Assert.True(GameHost.Run(new InitiateGameFeedQuestCommand(joinGuild)));
			Assert.True(Sim.QuestManager.IsQuestCompleted(joinGuild.ShowOnQuest));
		}

		[Fact]
		public void TimelineEntriesMissingAFieldOrOfAnUnknownTypeAreDropped()
		{
			GameHost.LoadProtoData();
			Func<string, string, Dictionary<string, object>> entry = (category, subCategory) => new Dictionary<string, object>
			{
				{ "id", "p7" }, { "type", "user" }, { "owner", 1001L }, { "created", 1500000000000L },
				{ "payload", new Dictionary<string, object> { { "sval", "town_center" }, { "lval", 4L } } },
				{ "category", category }, { "sub_category", subCategory }, { "visibility", 0L },
				{ "social", new Dictionary<string, object> { { "like", new Dictionary<string, object> { { "count", 5L } } } } },
				{ "requester", new Dictionary<string, object> { { "like", true } } },
				{ "info", new Dictionary<string, object>() }, { "name", "Pindar" },
			};
			FeedManagerUX feeds = new FeedManagerUX();

			FeedMessage message = feeds.ParseTimelineEntryFromServer(entry("upgrade", "temple"));
			Assert.Equal(ProtoFeedType.TempleUpgrade, message.FeedType.Id);
			Assert.Equal(1001L, message.OwnerId);
			Assert.Equal("Pindar", message.OwnerName);
			Assert.Equal(5, message.NumLikes);
			Assert.True(message.PlayerLiked);

			// An unknown subcategory (and "a") falls back to its category's default type; an unknown
			// category, or a missing required field, drops the entry.
			Assert.Equal(ProtoFeedType.BuildingUpgrade, feeds.ParseTimelineEntryFromServer(entry("upgrade", "castle")).FeedType.Id);
			Assert.Equal(ProtoFeedType.BuildingUpgrade, feeds.ParseTimelineEntryFromServer(entry("upgrade", "a")).FeedType.Id);
			Assert.Null(feeds.ParseTimelineEntryFromServer(entry("weather", "")));
			Assert.Null(feeds.ParseTimelineEntryFromServer(entry("progress", "")));
			var noVisibility = entry("upgrade", "temple");
			noVisibility.Remove("visibility");
			Assert.Null(feeds.ParseTimelineEntryFromServer(noVisibility));
		}
	}
}
