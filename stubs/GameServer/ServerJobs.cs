// Stand-in for the game server's social side and its store checks (the requests of RTSSession's
// Chat, Mail, Feeds, Social, Following, Guilds, IAP, player name and leaderboard regions, and the
// chat server at create_session's "chat" url). It is a plain store: it keeps in memory what the
// clients send (chat lines, mail, names, follows, guilds, purchase tickets) and answers
// from it, in the shapes the client reads (ChatManagerUX, MailManagerUX, FollowerManagerUX,
// GuildManagerUX, UserInfo.CreateFrom, LeaderboardDialog). Server-first commands are read with the
// game's own serializer: a guild creation makes the guild, a gift is delivered as mail to the
// recipients the item names, and a store purchase is accepted only for a transaction this server
// verified. A receipt is verified only when it carries a purchase ticket this server issued to that
// player for that product and was not verified before; the store itself is not reachable from here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace GameServer
{
	public static partial class Program
	{
		const int cGlobalChatChannel = 1;

		sealed class MailEntry
		{
			public string Id;
			public long To;
			public long From;
			public string Type;
			public long Sent;
			public bool Read;
			public Dictionary<string, object> Payload;
		}

		sealed class GuildEntry
		{
			public long Gid;
			public string Name;
			public string Motto = "";
			public string Motd = "";
			public string Lang = "english";
			public string Cc = "";
			public bool Open = true;
			public long Created;
			public long Updated;
			public long Master;
			/// <summary>member bfid: join time and rank (Guild.MemberType as a number).</summary>
			public readonly Dictionary<long, long[]> Members = new Dictionary<long, long[]>();
			/// <summary>invited bfid: who invited.</summary>
			public readonly Dictionary<long, long> Invites = new Dictionary<long, long>();
		}

		sealed class Ticket
		{
			public long Bfid;
			public string ProductId;
			public bool Verified;
			public bool Used;
		}

		static readonly Dictionary<string, List<Dictionary<string, object>>> sChat = new Dictionary<string, List<Dictionary<string, object>>>();
		static readonly List<MailEntry> sMail = new List<MailEntry>();
		static readonly Dictionary<long, string> sNames = new Dictionary<long, string>();
		static readonly Dictionary<long, HashSet<long>> sFollows = new Dictionary<long, HashSet<long>>();
		static readonly Dictionary<long, GuildEntry> sGuilds = new Dictionary<long, GuildEntry>();
		static readonly Dictionary<string, Ticket> sTickets = new Dictionary<string, Ticket>();
		static long sNextMailId;
		static long sNextGid = 100;

		static string[] Fields(Dictionary<string, string> fields, string name)
		{
			string value = Field(fields, name);
			return value == null ? new string[0] : value.Split('\n');
		}

		static long LongField(Dictionary<string, string> fields, string name)
		{
			long value;
			return long.TryParse(Field(fields, name), out value) ? value : -1;
		}

		static long NowMs()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		}

		static bool KnownPlayer(long bfid)
		{
			return AccountOf(bfid) != null;
		}

		static Account AccountOf(long bfid)
		{
			return sByToken.Values.FirstOrDefault(a => a.Bfid == bfid);
		}

		static string NameOf(long bfid)
		{
			string name;
			return sNames.TryGetValue(bfid, out name) ? name : "";
		}

		static HashSet<long> FollowedBy(long bfid)
		{
			HashSet<long> set;
			if (!sFollows.TryGetValue(bfid, out set))
				sFollows[bfid] = set = new HashSet<long>();
			return set;
		}

		static GuildEntry GuildOf(long bfid)
		{
			return sGuilds.Values.FirstOrDefault(g => g.Members.ContainsKey(bfid));
		}

		/// <summary>A player as UserInfo.CreateFrom and FollowerManagerUX read one, seen by viewer.</summary>
		static Dictionary<string, object> UserJson(long bfid, long viewer)
		{
			var followed = FollowedBy(bfid);
			var info = new Dictionary<string, object>
			{
				{ "bfid", bfid },
				{ "name", NameOf(bfid) },
				{ "followed", followed.Cast<object>().ToList() },
				{ "follower_count", (long)sFollows.Count(p => p.Key != bfid && p.Value.Contains(bfid)) },
				{ "friends_count", (long)followed.Count(other => FollowedBy(other).Contains(bfid)) },
				{ "mutual", viewer != bfid && followed.Contains(viewer) && FollowedBy(viewer).Contains(bfid) },
			};
			GuildEntry guild = GuildOf(bfid);
			if (guild != null)
			{
				info["guild"] = new Dictionary<string, object> { { "gid", guild.Gid }, { "name", guild.Name } };
				info["rank"] = guild.Members[bfid][1];
			}
			return info;
		}

		static Dictionary<string, object> GuildJson(GuildEntry guild)
		{
			var members = new Dictionary<string, object>();
			var social = new Dictionary<string, object>();
			foreach (var member in guild.Members)
			{
				members[member.Key.ToString()] = new Dictionary<string, object> { { "join", member.Value[0] }, { "rank", member.Value[1] } };
				social[member.Key.ToString()] = UserJson(member.Key, member.Key);
			}
			var invites = new Dictionary<string, object>();
			foreach (var invite in guild.Invites)
			{
				invites[invite.Key.ToString()] = new Dictionary<string, object> { { "fromBfid", invite.Value }, { "fromName", NameOf(invite.Value) } };
				social[invite.Key.ToString()] = UserJson(invite.Key, invite.Key);
			}
			return new Dictionary<string, object>
			{
				{ "gid", guild.Gid }, { "open", guild.Open }, { "name", guild.Name }, { "motto", guild.Motto },
				{ "motd", guild.Motd }, { "lang", guild.Lang }, { "cc", guild.Cc }, { "chan", guild.Gid },
				{ "created", guild.Created }, { "updated", guild.Updated }, { "master", guild.Master },
				{ "members", members }, { "invites", invites }, { "social", social },
			};
		}

		static Dictionary<string, object> GuildSummary(GuildEntry guild)
		{
			return new Dictionary<string, object>
			{
				{ "gid", guild.Gid }, { "cc", guild.Cc }, { "open", guild.Open }, { "name", guild.Name },
				{ "motto", guild.Motto }, { "lang", guild.Lang }, { "size", (long)guild.Members.Count },
			};
		}

		static void SendMail(long from, long to, string type, Dictionary<string, object> payload)
		{
			sMail.Add(new MailEntry
			{
				Id = "m" + (++sNextMailId),
				From = from,
				To = to,
				Type = type,
				Sent = NowMs(),
				Payload = payload,
			});
		}

		static Dictionary<string, object> MailJson(MailEntry mail)
		{
			return new Dictionary<string, object>
			{
				{ "msgid", mail.Id }, { "type", mail.Type }, { "sent", mail.Sent }, { "read", mail.Read }, { "payload", mail.Payload },
				{ "from", new Dictionary<string, object> { { "bfid", mail.From }, { "user", NameOf(mail.From) }, { "icon", "" } } },
			};
		}

		/// <summary>A JSON object the client sent, read as the client reads JSON (MiniJSON); empty when it is none.</summary>
		static Dictionary<string, object> ParseObject(string json)
		{
			return MiniJSON.Json.Deserialize(json ?? "{}") as Dictionary<string, object> ?? new Dictionary<string, object>();
		}

		/// <summary>The chat server (no session): /langs, /current, /poll of the lines sent to /game/chat.</summary>
		static object AnswerChat(string path, Dictionary<string, string> fields)
		{
			string lang = Field(fields, "lang") ?? "english";
			lock (sLock)
			{
				switch (path)
				{
					case "/chat/langs":
						return sChat.Keys.Select(k => k.Substring(0, k.IndexOf('/'))).Append("english").Distinct().Cast<object>().ToList();
					case "/chat/current":
						var current = new Dictionary<string, object> { { cGlobalChatChannel.ToString(), 0L } };
						foreach (var channel in sChat.Where(c => c.Key.StartsWith(lang + "/", StringComparison.Ordinal)))
							current[channel.Key.Substring(lang.Length + 1)] = (long)channel.Value.Count;
						return current;
					case "/chat/poll":
						List<Dictionary<string, object>> lines;
						if (!sChat.TryGetValue(lang + "/" + Field(fields, "chan"), out lines))
							return new List<object>();
						long from = Math.Max(0, LongField(fields, "idx"));
						return lines.Skip((int)Math.Min(from, lines.Count)).ToList();
					default:
						return Error("UnknownPath");
				}
			}
		}

		/// <summary>The session requests of the server jobs; null for a path this file does not serve.</summary>
		static object AnswerServerJobs(string path, long me, Dictionary<string, string> fields)
		{
			lock (sLock)
			{
				GuildEntry myGuild = GuildOf(me);
				GuildEntry guild;
				long who = LongField(fields, "who");
				switch (path)
				{
					// Chat: a line for the channel of its language.
					case "/game/chat":
						var chat = ParseObject(Field(fields, "json"));
						string text = chat.TryGetValue("text", out object t) ? t as string : null;
						if (string.IsNullOrEmpty(text))
							return Error("EmptyMessage");
						string key = (chat.TryGetValue("lang", out object l) ? l as string : "english") + "/" + (chat.TryGetValue("chan", out object c) ? c : cGlobalChatChannel);
						if (!sChat.TryGetValue(key, out var channelLines))
							sChat[key] = channelLines = new List<Dictionary<string, object>>();
						channelLines.Add(new Dictionary<string, object>
						{
							{ "idx", (long)channelLines.Count }, { "chan", chat.TryGetValue("chan", out c) ? c : (long)cGlobalChatChannel },
							{ "bfid", me }, { "user", NameOf(me) }, { "text", text }, { "lang", key.Substring(0, key.IndexOf('/')) }, { "ts", NowMs() },
						});
						return new Dictionary<string, object>();

					// Mail: personal messages keep only their text; gifts and notices come from this server.
					case "/game/inbox/send":
						long to = LongField(fields, "to");
						if (!KnownPlayer(to))
							return Error("UnknownRecipient");
						var sent = ParseObject(Field(fields, "payload"));
						SendMail(me, to, Field(fields, "type") ?? "personal", new Dictionary<string, object> { { "msg", sent.TryGetValue("msg", out object m) ? m as string ?? "" : "" } });
						return new Dictionary<string, object>();
					case "/game/inbox/get":
						return sMail.Where(x => x.To == me).OrderByDescending(x => x.Sent).Select(MailJson).Cast<object>().ToList();
					case "/game/inbox/unread_size":
						return (long)sMail.Count(x => x.To == me && !x.Read);
					case "/game/inbox/read":
						foreach (MailEntry mail in sMail.Where(x => x.To == me && Fields(fields, "msgids").Contains(x.Id)))
							mail.Read = true;
						return new Dictionary<string, object>();
					case "/game/inbox/delete":
						sMail.RemoveAll(x => x.To == me && Fields(fields, "msgids").Contains(x.Id));
						return new Dictionary<string, object>();
					case "/game/inbox/claim":
						// A gift is claimed once: the claim takes it out of the inbox.
						string msgid = Field(fields, "msgid");
						MailEntry gift = sMail.FirstOrDefault(x => x.To == me && x.Id == msgid && x.Payload.ContainsKey("payload"));
						if (gift == null)
							return Error("InvalidGift");
						sMail.Remove(gift);
						return new Dictionary<string, object>();
					case "/game/inbox/feedback":
						if (Field(fields, "msg") == null)
							return Error("EmptyMessage");
						return new Dictionary<string, object>();
					case "/game/system/get":
						return sMail.Where(x => x.To == me && x.From == 0).Select(MailJson).Cast<object>().ToList();
					case "/game/system/read":
					case "/game/system/delete":
						foreach (MailEntry mail in sMail.Where(x => x.To == me && x.From == 0 && Fields(fields, "msgids").Contains(x.Id)).ToList())
						{
							mail.Read = true;
							if (path == "/game/system/delete")
								sMail.Remove(mail);
						}
						return new Dictionary<string, object>();

					case "/game/generate_purchase_ticket":
					case "/game/verify_receipt":
						return AnswerPurchase(path, me, fields);

					// Players: names, info, towns, follows, leaderboard.
					case "/game/player/setname":
						string name = (Field(fields, "name") ?? "").Trim();
						if (name.Length == 0 || name.Length > 32)
							return Error("unacceptable");
						if (sNames.Any(p => p.Key != me && string.Equals(p.Value, name, StringComparison.OrdinalIgnoreCase)))
							return Error("taken");
						sNames[me] = name;
						return new Dictionary<string, object>();
					case "/game/player/social":
					case "/game/player/town":
						var found = Fields(fields, "bfids").Select(b => long.TryParse(b, out long v) ? v : -1).Where(KnownPlayer).ToList();
						found.AddRange(sNames.Where(p => Fields(fields, "names").Any(n => string.Equals(n, p.Value, StringComparison.OrdinalIgnoreCase))).Select(p => p.Key));
						var players = new List<object>();
						foreach (long bfid in found.Distinct())
						{
							var info = UserJson(bfid, me);
							if (path == "/game/player/town")
								info["data"] = TownData(bfid);
							players.Add(info);
						}
						return players;
					case "/game/feed/follow/follow":
						if (!KnownPlayer(who) || who == me)
							return Error("InvalidPlayer");
						FollowedBy(me).Add(who);
						return new Dictionary<string, object>();
					case "/game/feed/follow/unfollow":
						FollowedBy(me).Remove(who);
						return new Dictionary<string, object>();
					case "/game/feed/follow/kick":
						FollowedBy(who).Remove(me);
						return new Dictionary<string, object>();
					case "/game/feed/follow/followers":
						return sFollows.Where(p => p.Key != me && p.Value.Contains(me)).Select(p => (object)UserJson(p.Key, me)).ToList();
					case "/game/feed/follow/followed":
						long follower = LongField(fields, "bfid");
						return FollowedBy(follower > 0 ? follower : me).Select(b => (object)UserJson(b, me)).ToList();
					case "/game/feed/suggestions":
						long size = Math.Max(0, LongField(fields, "size"));
						return sNames.Keys.Where(b => b != me && !FollowedBy(me).Contains(b)).Take((int)size).Select(b => (object)UserJson(b, me)).ToList();
					case "/game/leaderboard":
					case "/game/leaderboard/players":
						var listed = path == "/game/leaderboard" ? sNames.Keys.Take((int)Math.Max(0, LongField(fields, "size")))
							: Fields(fields, "bfid").Select(b => long.TryParse(b, out long v) ? v : -1).Where(sNames.ContainsKey);
						return listed.Select(b => (object)new Dictionary<string, object>
						{
							{ "bfid", b }, { "trophies", TrophiesOf(StateOf(b)) }, { "user", new Dictionary<string, object> { { "name", NameOf(b) } } },
						}).ToList();

					// Feeds: the entries and responses the clients uploaded (FeedJobs.cs).
					case "/game/feed":
					case "/game/feed/connections":
					case "/game/feed/guild":
					case "/game/feed/timeline/user/get":
					case "/game/feed/timeline/guild/get":
					case "/game/feed/feedback/user/get":
					case "/game/feed/feedback/guild/get":
						return AnswerFeedJobs(path, me, fields);

					// Guilds.
					case "/game/guild/load":
						long gid = LongField(fields, "gid");
						guild = gid > 0 ? (sGuilds.TryGetValue(gid, out guild) ? guild : null) : myGuild;
						return guild == null ? Error("NoGuild") : GuildJson(guild);
					case "/game/guild/info":
						return sGuilds.TryGetValue(LongField(fields, "gid"), out guild) ? GuildSummary(guild) : Error("NoGuild");
					case "/game/guild/find":
						string byName = Field(fields, "guild");
						string byPlayer = Field(fields, "player");
						long limit = Field(fields, "size") == null ? 20 : LongField(fields, "size");
						return sGuilds.Values
							.Where(g => byName == null || g.Name.IndexOf(byName, StringComparison.OrdinalIgnoreCase) >= 0)
							.Where(g => byPlayer == null || g.Members.Keys.Any(b => string.Equals(NameOf(b), byPlayer, StringComparison.OrdinalIgnoreCase)))
							.Where(g => Field(fields, "cc") == null || g.Cc == Field(fields, "cc"))
							.Take((int)Math.Max(0, limit)).Select(g => (object)GuildSummary(g)).ToList();
					case "/game/guild/join":
					case "/game/guild/invite/accept":
						if (!sGuilds.TryGetValue(LongField(fields, "gid"), out guild))
							return Error("NoGuild");
						if (myGuild != null)
							return Error("AlreadyInGuild");
						if (!guild.Invites.ContainsKey(me) && (path == "/game/guild/invite/accept" || !guild.Open))
							return Error(path == "/game/guild/join" ? "GuildClosed" : "NotInvited");
						guild.Invites.Remove(me);
						guild.Members[me] = new long[] { NowMs(), (long)Guild.MemberType.Member };
						guild.Updated = NowMs();
						return GuildJson(guild);
					case "/game/guild/invite/decline":
						if (sGuilds.TryGetValue(LongField(fields, "gid"), out guild))
							guild.Invites.Remove(me);
						return new Dictionary<string, object>();
					case "/game/guild/invited":
						return sGuilds.TryGetValue(LongField(fields, "gid"), out guild) && guild.Invites.ContainsKey(LongField(fields, "bfid"));
				}

				// The rest act on the caller's own guild.
				if (!path.StartsWith("/game/guild/", StringComparison.Ordinal))
					return null;
				if (myGuild == null)
					return Error("NotInGuild");
				long target = LongField(fields, "bfid");
				switch (path)
				{
					case "/game/guild/leave":
						myGuild.Members.Remove(me);
						if (myGuild.Members.Count == 0)
							sGuilds.Remove(myGuild.Gid);
						return new Dictionary<string, object>();
					case "/game/guild/options":
						myGuild.Name = Field(fields, "name") ?? myGuild.Name;
						myGuild.Motto = Field(fields, "motto") ?? myGuild.Motto;
						myGuild.Motd = Field(fields, "motd") ?? myGuild.Motd;
						myGuild.Cc = Field(fields, "cc") ?? myGuild.Cc;
						myGuild.Lang = Field(fields, "lang") ?? myGuild.Lang;
						if (Field(fields, "open") != null)
							myGuild.Open = string.Equals(Field(fields, "open"), "true", StringComparison.OrdinalIgnoreCase);
						myGuild.Updated = NowMs();
						return GuildJson(myGuild);
					case "/game/guild/invite":
						long invitee;
						if (!long.TryParse(Field(fields, "player"), out invitee) || !KnownPlayer(invitee))
							return Error("UnknownPlayer");
						if (myGuild.Members.ContainsKey(invitee))
							return Error("AlreadyMember");
						myGuild.Invites[invitee] = me;
						SendMail(me, invitee, "guild_invite", new Dictionary<string, object> { { "msg", Field(fields, "msg") ?? "" }, { "gid", myGuild.Gid }, { "guild_name", myGuild.Name } });
						return new Dictionary<string, object>();
					case "/game/guild/uninvite":
						return myGuild.Invites.Remove(target) ? new Dictionary<string, object>() : Error("NotInvited");
					case "/game/guild/setrank":
					case "/game/guild/remove":
						if (!myGuild.Members.ContainsKey(target) || target == me)
							return Error("NotAMember");
						if (path == "/game/guild/remove")
						{
							myGuild.Members.Remove(target);
							SendMail(0, target, "guild_kick", new Dictionary<string, object> { { "gid", myGuild.Gid }, { "guild_name", myGuild.Name } });
							return new Dictionary<string, object>();
						}
						// GuildManagerUX's codes: 1 promote (officer), 2 demote (member), 0 hand over the lead.
						switch (LongField(fields, "rank"))
						{
							case 0:
								myGuild.Members[target][1] = (long)Guild.MemberType.Leader;
								myGuild.Members[me][1] = (long)Guild.MemberType.Officer;
								myGuild.Master = target;
								break;
							case 1:
								myGuild.Members[target][1] = (long)Guild.MemberType.Officer;
								break;
							case 2:
								myGuild.Members[target][1] = (long)Guild.MemberType.Member;
								break;
							default:
								return Error("InvalidRank");
						}
						return new Dictionary<string, object>();
					default:
						return null;
				}
			}
		}

		/// <summary>/game/generate_purchase_ticket and /game/verify_receipt (AnswerServerJobs holds sLock).</summary>
		static object AnswerPurchase(string path, long me, Dictionary<string, string> fields)
		{
			string product = Field(fields, "product_id");
			if (path == "/game/generate_purchase_ticket")
			{
				if (product == null)
					return Error("MissingProduct");
				string ticket = Guid.NewGuid().ToString("N");
				sTickets[ticket] = new Ticket { Bfid = me, ProductId = product };
				return new Dictionary<string, object> { { "purchase_ticket", ticket } };
			}
			Ticket issued;
			if (!sTickets.TryGetValue(Field(fields, "transaction_id") ?? "", out issued) || issued.Bfid != me || issued.ProductId != product
				|| issued.Verified || Field(fields, "receipt") == null)
				return Error("InvalidReceipt");
			issued.Verified = true;
			return new Dictionary<string, object>();
		}

		/// <summary>
		/// The reply to uploaded commands: server-first commands get what the client reads from
		/// their reply (guild_create), or a sub_error when the store refuses them; feed commands are
		/// kept in the feed store (FeedJobs.cs).
		/// </summary>
		static object AnswerCommands(string path, long me, List<UserCommand> list)
		{
			var reply = new Dictionary<string, object>();
			lock (sLock)
			{
				foreach (EndBattleCommand ended in list.OfType<EndBattleCommand>())
					KeepBattle(me, ended);
				foreach (UserCommand command in list)
					KeepFeed(me, command, reply);
				if (path != "/game/simulate/server")
					return reply;
				foreach (UserCommand command in list)
				{
					if (command is FindPVPOpponentCommand)
						reply["pvp_matches"] = PvpMatches(me);
					else if (command is CreateGuildCommand)
					{
						string name = (Private<string>(command, "_guildName") ?? "").Trim();
						if (name.Length == 0 || GuildOf(me) != null || sGuilds.Values.Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
							return new Dictionary<string, object> { { "sub_error", "GuildCreateFailed" } };
						var guild = new GuildEntry { Gid = ++sNextGid, Name = name, Created = NowMs(), Updated = NowMs(), Master = me };
						guild.Members[me] = new long[] { NowMs(), (long)Guild.MemberType.Leader };
						sGuilds[guild.Gid] = guild;
						reply["guild_create"] = GuildJson(guild);
					}
					else if (command is PurchaseShopItemCommand)
					{
						// A store item is granted once, for a transaction this server verified for it.
						var item = Private<ProtoId>(command, "mShopItem").Proto as ProtoShopItem;
						if (item == null)
							return new Dictionary<string, object> { { "sub_error", "Invalid" } };
						if (item.CostType != ProtoShopItem.ProtoShopItemCostType.IAP)
							continue;
						Ticket ticket;
						string transaction = Private<string>(command, "mTransactionId") ?? "";
						if (!sTickets.TryGetValue(transaction, out ticket) || ticket.Bfid != me || !ticket.Verified || ticket.Used
							|| ticket.ProductId.Substring(ticket.ProductId.LastIndexOf('.') + 1) != item.InAppPurchaseProductID)
							return new Dictionary<string, object> { { "sub_error", "IAPNotVerified" } };
						ticket.Used = true;
					}
					else if (command is PurchaseShopGiftCommand)
					{
						// The gift goes as mail to the recipients the item names: friends (mutual follows), guild mates.
						var item = Private<ProtoId>(command, "mShopItem").Proto as ProtoShopItem;
						if (item == null)
							return new Dictionary<string, object> { { "sub_error", "Invalid" } };
						var recipients = new HashSet<long>();
						if (item.Recipient == ProtoShopItem.ProtoShopRecipient.friends || item.Recipient == ProtoShopItem.ProtoShopRecipient.friends_and_guild)
							recipients.UnionWith(FollowedBy(me).Where(b => FollowedBy(b).Contains(me)));
						GuildEntry guild = GuildOf(me);
						if (guild != null && (item.Recipient == ProtoShopItem.ProtoShopRecipient.guild || item.Recipient == ProtoShopItem.ProtoShopRecipient.friends_and_guild))
							recipients.UnionWith(guild.Members.Keys.Where(b => b != me));
						if (recipients.Count == 0)
							return new Dictionary<string, object> { { "sub_error", "NoRecipients" } };
						foreach (long to in recipients)
						{
							SendMail(me, to, "gift", new Dictionary<string, object>
							{
								{ "msg", Private<string>(command, "mMessage") ?? "" },
								{ "payload", new Dictionary<string, object> { { "table", item.ProtoId.Name } } },
							});
						}
					}
				}
			}
			return reply;
		}

		/// <summary>A field of a command as its Load read it (the commands keep them private).</summary>
		static T Private<T>(object target, string field)
		{
			FieldInfo info = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
			return (T)info.GetValue(target);
		}

		/// <summary>/game/player/town: the player's town as OpponentBuilderData, from the state this server keeps.</summary>
		static string TownData(long bfid)
		{
			RTSBuilderSim sim = StateOf(bfid);
			return sim == null ? null : OpponentBuilderData.CreateFromSim(sim).SerializeAndBase64Encode();
		}
	}
}
