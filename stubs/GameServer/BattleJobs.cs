// Stand-in for the game server's battle side (the requests of RTSSession's PvP, attack record, replay
// and avenge regions, and the server-first FindPVPOpponentCommand). It is a plain store of what the
// clients send: a PvP opponent is another account's town as this server holds it; an uploaded
// EndBattleCommand of a battle against another player is kept as that player's attack record (in the
// shape AttackRecordManager.AppendAttackRecordsFromServer reads, its values taken from the command's
// own summary and battle through the game's own calls) and its replay is kept under the replay key
// the clients compute (SimulationReplay.CalculateReplayKey); an attack that beat its defender is
// posted to the defender's feed, where the defender's followers may avenge it once (/game/avenge
// answers with the attacker's town, as StoreAvengeData reads it; the feed entry, kept by FeedJobs.cs,
// turns AR_Avenged).
using System;
using System.Collections.Generic;
using System.Linq;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace GameServer
{
	public static partial class Program
	{
		/// <summary>One uploaded battle against another player.</summary>
		sealed class AttackEntry
		{
			public long Attacker;
			public long Defender;
			/// <summary>For an avenge: the player avenged (the one the attacker had beaten).</summary>
			public long Avenged = -1;
			public string ReplayKey;
			public string ReplayStream;
			public Dictionary<string, object> Record;
			/// <summary>The defender's feed entry of a lost defence, while it can still be avenged.</summary>
			public string FeedId;
			public bool AvengeTaken;
		}

		/// <summary>The ratings this server keeps: everyone at the client's neutral one (sent scaled by one hundred).</summary>
		const long cNeutralRating = 100;

		static readonly List<AttackEntry> sAttacks = new List<AttackEntry>();

		static RTSBuilderSim StateOf(long bfid)
		{
			Account account = AccountOf(bfid);
			return account == null || account.GameState == null ? null : RTSBuilderSim.Deserialize(account.GameState);
		}

		static long TrophiesOf(RTSBuilderSim sim)
		{
			return sim == null ? 0 : sim.GetResourceAmount(RTSResource.trophies).ToLong();
		}

		/// <summary>A town as SetPvpOpponentData and StoreAvengeData read one.</summary>
		static Dictionary<string, object> TownJson(long bfid)
		{
			return new Dictionary<string, object>
			{
				{ "bfid", bfid }, { "data", TownData(bfid) }, { "trophies", TrophiesOf(StateOf(bfid)) }, { "rating", cNeutralRating },
			};
		}

		/// <summary>
		/// FindPVPOpponentCommand's pvp_matches: the caller's standing and one town, the newest other
		/// account whose town can be attacked (RTSBuilderSim.StateIsValidForPvp); no town when there is none.
		/// </summary>
		static Dictionary<string, object> PvpMatches(long me)
		{
			var towns = new List<object>();
			foreach (Account account in sByToken.Values.Where(a => a.Bfid != me && a.GameState != null).OrderByDescending(a => a.Bfid))
			{
				if (RTSBuilderSim.Deserialize(account.GameState).StateIsValidForPvp())
				{
					towns.Add(TownJson(account.Bfid));
					break;
				}
			}
			return new Dictionary<string, object> { { "trophies", TrophiesOf(StateOf(me)) }, { "rating", cNeutralRating }, { "towns", towns } };
		}

		/// <summary>
		/// An uploaded EndBattleCommand of a battle against another player (not a scouting, sandbox or
		/// self battle): kept as the defender's attack record with its replay.
		/// </summary>
		static void KeepBattle(long me, EndBattleCommand command)
		{
			var replay = command.Replay as BattleSimReplay;
			GeneratedBattle battle = replay != null ? replay.InitialState : null;
			BattleSummary summary = command.BattleSummaryInfo;
			if (battle == null || summary == null || !battle.IsPvp || command.Scouting || command.Sandbox)
				return;
			long defender = battle.OpponentData.User.BFID;
			if (defender == me || !KnownPlayer(defender))
				return;

			RTSBuilderSim attacker = StateOf(me);
			RaidableResources stolen = RTSBuilderSim.CalculateClaimedResources(battle, summary);
			var data = new Dictionary<string, object>
			{
				{ "gold_stolen", stolen.Gold.ToLong() }, { "wood_stolen", stolen.Wood.ToLong() },
				{ "num_stars", (long)summary.Stars }, { "win", summary.AttackerWins },
				{ "start_time", summary.StartTime.Ticks }, { "duration", (long)summary.Duration },
				{ "damage", AttackRecordManager.ConvertDamageMapToString(summary.BuildingHealthPercents) },
			};
			var entry = new AttackEntry
			{
				Attacker = me,
				Defender = defender,
				Avenged = battle.IsAvenge ? battle.OriginalDefender : -1,
				ReplayKey = SimulationReplay.CalculateReplayKey(summary.StartTime, me, defender),
				ReplayStream = replay.SerializeToBase64(),
				Record = new Dictionary<string, object>
				{
					{ "def", new Dictionary<string, object> { { "bfid", defender }, { "name", NameOf(defender) }, { "trophy_dt", (long)battle.OpponentData.GetDefenderTrophyDelta(summary.DamagePercent) } } },
					{ "atk", new Dictionary<string, object>
						{
							{ "bfid", me }, { "name", NameOf(me) }, { "level", (long)(attacker != null ? attacker.GetPlayerLevel() : 1) },
							{ "trophies", TrophiesOf(attacker) }, { "patron", attacker != null ? attacker.GetCurrentGodName() : "" },
						}
					},
					{ "data", data },
				},
			};
			if (battle.IsAvenge)
				data["disallowAvenge"] = 1L;
			else if (summary.AttackerWins && ProtoFeedType.AR_UnAvenged.Proto is ProtoFeedType)
			{
				// The lost defence on the defender's timeline (what AttackRecordManager.ProcessDefense posts).
				entry.FeedId = PostFeed(defender, (ProtoFeedType)ProtoFeedType.AR_UnAvenged.Proto, new Dictionary<string, object>
				{
					{ "msg", "" }, { "defender_name", NameOf(defender) }, { "attacker_name", NameOf(me) }, { "attacker_id", me },
				});
			}
			sAttacks.Add(entry);
		}

		/// <summary>The attack records of a player: the attacks on it, and the avenges made for it (with real_defender_id).</summary>
		static List<object> AttacksOn(long me)
		{
			var attacks = new List<object>();
			foreach (AttackEntry entry in sAttacks)
			{
				if (entry.Defender == me)
					attacks.Add(entry.Record);
				if (entry.Avenged == me)
				{
					var data = new Dictionary<string, object>((Dictionary<string, object>)entry.Record["data"]);
					data["real_defender_id"] = entry.Defender;
					var def = new Dictionary<string, object>((Dictionary<string, object>)entry.Record["def"]);
					def["bfid"] = me;
					def.Remove("trophy_dt");
					attacks.Add(new Dictionary<string, object> { { "def", def }, { "atk", entry.Record["atk"] }, { "data", data } });
				}
			}
			return attacks;
		}

		/// <summary>The session requests of the battle jobs; null for a path this file does not serve.</summary>
		static object AnswerBattleJobs(string path, long me, Dictionary<string, string> fields)
		{
			lock (sLock)
			{
				switch (path)
				{
					case "/game/attacks/get":
						return new Dictionary<string, object> { { "attacks", AttacksOn(me) } };
					case "/game/attacks/do_replays_exist":
						var exist = new Dictionary<string, object>();
						foreach (string key in Fields(fields, "keys"))
							exist[key] = sAttacks.Any(a => a.ReplayKey == key);
						return exist;
					case "/game/attacks/load_replay":
						AttackEntry kept = sAttacks.LastOrDefault(a => a.ReplayKey == Field(fields, "key"));
						if (kept == null)
							return Error("NoReplay");
						return new Dictionary<string, object> { { "protodata_version", sProtoDataVersion }, { "replay_stream", kept.ReplayStream } };
					case "/game/avenge":
						// Once per lost defence, by another player than the two who fought it.
						AttackEntry lost = sAttacks.FirstOrDefault(a => a.FeedId != null && a.FeedId == Field(fields, "entry_id") && a.Defender == LongField(fields, "owner"));
						if (lost == null || lost.AvengeTaken || me == lost.Defender || me == lost.Attacker)
							return Error("AlreadyAvenged");
						lost.AvengeTaken = true;
						var avenged = ProtoFeedType.AR_Avenged.Proto as ProtoFeedType;
						FeedEntry posted = sFeed.FirstOrDefault(e => e.Id == lost.FeedId);
						if (avenged != null && posted != null)
						{
							posted.Category = avenged.Category;
							posted.SubCategory = avenged.SubCategory;
						}
						return new Dictionary<string, object>
						{
							{ "trophies", TrophiesOf(StateOf(me)) }, { "rating", cNeutralRating },
							{ "town", TownJson(lost.Attacker) },
							{ "def", new Dictionary<string, object> { { "bfid", lost.Defender }, { "name", NameOf(lost.Defender) } } },
						};
					default:
						return null;
				}
			}
		}
	}
}
