// Stand-in for the game server's feeds (the requests of RTSSession's Feeds region: /game/feed,
// /game/feed/connections, /game/feed/guild, /game/feed/timeline/{user,guild}/get and
// /game/feed/feedback/{user,guild}/get). It is a plain store of what the clients upload: a
// ShareGameFeedCommand becomes an entry of its player's timeline (its payload the message and
// additional data, as FeedManager.PostFeedMessage builds them), a GameFeedResponseCommand a response
// to an entry (a like counts once per player and never for the entry's owner). The feeds are read
// from the store: connections the entries of the players one follows, guild those of one's guild
// mates, the main feed one's own and both of those; each entry in the shape
// FeedManagerUX.ParseTimelineEntryFromServer reads, its "requester" part seen by the asking player.
using System;
using System.Collections.Generic;
using System.Linq;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace GameServer
{
	public static partial class Program
	{
		/// <summary>One entry of a player's timeline.</summary>
		sealed class FeedEntry
		{
			public string Id;
			public long Owner;
			public long Created;
			public string Category;
			public string SubCategory;
			public long Visibility;
			public Dictionary<string, object> Payload;
			public readonly List<FeedResponse> Responses = new List<FeedResponse>();
		}

		/// <summary>A like, comment, view or reshare of an entry.</summary>
		sealed class FeedResponse
		{
			public long Bfid;
			public string Type;
			public string Message;
			public long Created;
		}

		static readonly List<FeedEntry> sFeed = new List<FeedEntry>();
		static long sNextPostId;

		/// <summary>Adds an entry to a player's timeline and returns its id.</summary>
		static string PostFeed(long owner, ProtoFeedType type, Dictionary<string, object> payload)
		{
			var entry = new FeedEntry
			{
				Id = "p" + (++sNextPostId),
				Owner = owner,
				Created = NowMs(),
				Category = type.Category ?? "",
				SubCategory = type.SubCategory ?? "",
				Visibility = type.Visibility,
				Payload = payload,
			};
			sFeed.Add(entry);
			return entry.Id;
		}

		/// <summary>
		/// The feed commands of an uploaded batch: a shared entry is kept (its share key answered with
		/// the entry's id), a response is kept on its entry (its key answered with "ok", or the reason
		/// it was not kept).
		/// </summary>
		static void KeepFeed(long me, UserCommand command, Dictionary<string, object> reply)
		{
			if (command is ShareGameFeedCommand)
			{
				var type = Private<ProtoFeedType>(command, "mFeedType");
				if (type == null)
					return;
				var payload = new Dictionary<string, object> { { "msg", (Private<string>(command, "mUserMessage") ?? "").Replace('|', ' ') } };
				var additional = Private<Dictionary<string, object>>(command, "mAdditionalData");
				if (additional != null)
				{
					foreach (var pair in additional)
						payload[pair.Key] = pair.Value;
				}
				string id = PostFeed(me, type, payload);
				string shareKey = Private<string>(command, "mShareKey");
				if (!string.IsNullOrEmpty(shareKey))
					reply[shareKey] = id;
			}
			else if (command is GameFeedResponseCommand)
			{
				string id = Private<string>(command, "mFeedId");
				long owner = Private<long>(command, "mFeedBFID");
				string type = Private<string>(command, "mType");
				string key = Private<string>(command, "mKey");
				FeedEntry entry = sFeed.FirstOrDefault(e => e.Id == id && e.Owner == owner);
				string result = "ok";
				if (entry == null)
					result = "NoEntry";
				else if (type == "like" && (owner == me || entry.Responses.Any(r => r.Type == "like" && r.Bfid == me)))
					result = "NotCounted";
				else
					entry.Responses.Add(new FeedResponse { Bfid = me, Type = type, Message = Private<string>(command, "mMessage") ?? "", Created = NowMs() });
				if (!string.IsNullOrEmpty(key))
					reply[key] = result;
			}
		}

		/// <summary>An entry as FeedManagerUX.ParseTimelineEntryFromServer reads one, seen by viewer.</summary>
		static Dictionary<string, object> FeedJson(FeedEntry entry, long viewer)
		{
			return new Dictionary<string, object>
			{
				{ "id", entry.Id }, { "type", "user" }, { "owner", entry.Owner }, { "created", entry.Created },
				{ "payload", entry.Payload }, { "category", entry.Category }, { "sub_category", entry.SubCategory },
				{ "visibility", entry.Visibility }, { "name", NameOf(entry.Owner) }, { "info", new Dictionary<string, object>() },
				{ "social", new Dictionary<string, object>
					{
						{ "like", new Dictionary<string, object> { { "count", (long)entry.Responses.Count(r => r.Type == "like") } } },
						{ "comment", new Dictionary<string, object> { { "count", (long)entry.Responses.Count(r => r.Type == "comment") } } },
					}
				},
				{ "requester", new Dictionary<string, object>
					{
						{ "like", entry.Responses.Any(r => r.Type == "like" && r.Bfid == viewer) },
						{ "comment", entry.Responses.Any(r => r.Type == "comment" && r.Bfid == viewer) },
					}
				},
			};
		}

		/// <summary>The entries of the given owners, newest (last kept) first.</summary>
		static List<object> FeedOf(IEnumerable<long> owners, long viewer)
		{
			var set = new HashSet<long>(owners);
			return Enumerable.Reverse(sFeed).Where(e => set.Contains(e.Owner)).Select(e => (object)FeedJson(e, viewer)).ToList();
		}

		/// <summary>A feed answer: the entries and the key of its newest one (sent back on the next request).</summary>
		static Dictionary<string, object> FeedAnswer(List<object> entries)
		{
			string key = entries.Count > 0 ? (string)((Dictionary<string, object>)entries[0])["id"] : "";
			return new Dictionary<string, object> { { "key", key }, { "feed", entries } };
		}

		/// <summary>The feed requests (AnswerServerJobs holds sLock); null for a path this file does not serve.</summary>
		static object AnswerFeedJobs(string path, long me, Dictionary<string, string> fields)
		{
			GuildEntry guild = GuildOf(me);
			IEnumerable<long> mates = guild != null ? guild.Members.Keys : Enumerable.Empty<long>();
			switch (path)
			{
				case "/game/feed":
					return FeedAnswer(FeedOf(mates.Concat(FollowedBy(me)).Append(me), me));
				case "/game/feed/connections":
					return FeedAnswer(FeedOf(FollowedBy(me), me));
				case "/game/feed/guild":
					return FeedAnswer(FeedOf(mates, me));
				case "/game/feed/timeline/user/get":
					return FeedOf(new[] { LongField(fields, "bfid") }, me);
				case "/game/feed/timeline/guild/get":
					GuildEntry timelineGuild;
					if (!sGuilds.TryGetValue(LongField(fields, "gid"), out timelineGuild))
						return Error("NoGuild");
					return FeedOf(timelineGuild.Members.Keys, me);
				case "/game/feed/feedback/user/get":
				case "/game/feed/feedback/guild/get":
					FeedEntry entry = sFeed.FirstOrDefault(e => e.Id == Field(fields, "entry") && e.Owner == LongField(fields, "owner"));
					if (entry == null)
						return Error("NoEntry");
					string type = Field(fields, "type");
					long size = Field(fields, "size") == null ? long.MaxValue : Math.Max(0, LongField(fields, "size"));
					return Enumerable.Reverse(entry.Responses).Where(r => type == null || r.Type == type).Take((int)Math.Min(size, int.MaxValue))
						.Select(r => (object)new Dictionary<string, object>
						{
							{ "bfid", r.Bfid }, { "name", NameOf(r.Bfid) }, { "type", r.Type }, { "msg", r.Message }, { "created", r.Created },
						}).ToList();
				default:
					return null;
			}
		}
	}
}
