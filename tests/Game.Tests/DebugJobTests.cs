using System;
using System.Collections.Generic;
using System.Linq;
using EVVONEX.Anvil;
using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Server;
using EVVONEX.Session;
using EVVONEX.UX.RTS;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// The debug and cheat jobs (editor and sandbox overlay, insta-win, self battle, sync check, the
	/// PlayerPrefs debug flags), the guild war poll and the Rave account, from the boot into builder
	/// mode, through the calls their buttons make, against the server stand-in.
	/// </summary>
	public class DebugJobTests
	{
		static RTSBuilderSim Sim { get { return Anvil.BuilderSim; } }

		[Fact]
		public void EditorTrashcanAndNukeDeleteBuildings()
		{
			GameHost.Boot();
			RTSBuilderObject house = GameHost.Building("house");
			int count = Sim.Buildings.Count;

			// RTSBuildModeUX.ObjectClicked with the trashcan selected (SandboxOverlay's remove button).
			Assert.True(GameHost.Run(new DebugDeleteBuildingCommand(house.InstanceID)));
			Assert.Equal(count - 1, Sim.Buildings.Count);
			Assert.DoesNotContain(house, Sim.Buildings);
			Assert.Null(Sim.InstanceTable.GetBuildingByInstanceID(house.InstanceID));

			// A building that is gone is refused.
			Assert.Contains("Failed getting building by id.", GameHost.Errors(new DebugDeleteBuildingCommand(house.InstanceID)));

			// The sandbox's Nuke button (RTSBuilderUXHelpers.NukeBuilderWorld): every building goes.
			Assert.True(GameHost.Run(new DebugDeleteBuildingCommand(DebugDeleteBuildingCommand.AllBuildings)));
			Assert.Empty(Sim.Buildings);
		}

		[Fact]
		public void EditorPlacesABuildingAtTheFreeCellNearestTheTap()
		{
			GameHost.Boot();
			var ux = (RTSBuildModeUX)Anvil.ActiveUX;
			RTSBuilderObject mine = GameHost.Building("gold_mine");
			ProtoBuilding proto = mine.ProtoBuilding;
			int cards = Sim.CardManager.CardInventory.Count;

			// RTSBuildModeUX.GroundClicked with a building selected in the editor: a tap on a gold mine
			// (a base building, on the land zone) is moved to a free cell near it, and a gold mine is
			// placed there with a card of its own level.
			Vec2i16 tap = mine.Position.ToVec2i16();
			Vec2i16 spot = tap;
			Assert.True(ux.FindNearPosition(proto, ref spot));
			Assert.NotEqual(tap, spot);
			Assert.True(GameHost.Run(new DebugPlaceBuildingCommand(proto.Id, spot.ToFVector2(), -1, true)));
			RTSBuilderObject placed = Sim.Buildings.Last();
			Assert.Equal(proto.Name, placed.ProtoBuilding.Name);
			Assert.Equal(spot.ToFVector2(), placed.Position);
			Assert.Equal(cards + 1, Sim.CardManager.CardInventory.Count);
			Assert.Equal(placed.InstanceID, Sim.CardManager.GetInstance(placed.AssociatedCardIdx).mAssociatedInstanceId);
		}

		[Fact]
		public void SandboxBuildingKeepsItsTroopsAndTeamThroughTheSessionsSerializer()
		{
			GameHost.Boot();
			var ux = (RTSBuildModeUX)Anvil.ActiveUX;
			RTSBuilderObject mine = GameHost.Building("gold_mine");
			ProtoBuilding proto = mine.ProtoBuilding;
			ProtoId hoplite;
			Assert.True(RTSData.LoadedData.TryParseProtoId("units/hoplite", out hoplite));
			Vec2i16 spot = mine.Position.ToVec2i16();
			Assert.True(ux.FindNearPosition(proto, ref spot));

			// RTSBuildModeUX's sandbox unit button, through RTSSession.SerializeCommands' writing and
			// ValidateSerializedCommands' reading, as for the upload or a replay.
			var commands = new List<UserCommand> { new DebugPlaceSandboxBuildingCommand(proto.Id, hoplite, Team.Defender, spot.ToFVector2(), -1, true, 3) };
			string base64 = SimSerializationTypeRegistry.Instance.SerializeAndBase64Encode((reg, writer) => reg.WriteList(writer, commands));
			var read = SimSerializationTypeRegistry.Instance.Base64DecodeAndDeserialize<List<UserCommand>>(base64, (reg, reader) => reg.ReadList<UserCommand>(reader));
			Assert.True(GameHost.Run(read[0]));
			RTSBuilderObject placed = Sim.Buildings.Last();
			Assert.Equal(hoplite, placed.SandboxUnitProto);
			Assert.Equal(3, placed.SandboxUnitCount);
			Assert.Equal(Team.Defender, placed.Team);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void SelfBattleIsGeneratedOneAtATimeAgainstTheOwnBase(bool sandbox)
		{
			GameHost.Boot();
			int buildings = Sim.Buildings.Count(b => !b.IsExpansionBlocker);

			// SandboxOverlay.ClickBattleButton, or Anvil.TestSelfBattle; one battle at a time.
			if (sandbox)
				Assert.True(GameHost.Run(new DebugAttackSelfCommand { SandboxMode = true }));
			else
				Anvil.TestSelfBattle();
			GeneratedBattle generated = Sim.GeneratedBattle;
			Assert.NotNull(generated);
			Anvil.TestSelfBattle();
			Assert.Same(generated, Sim.GeneratedBattle);

			GameHost.EnterBattle(generated, sandbox);
			RTSBattleSim battle = Anvil.BattleSim;
			Assert.Equal(sandbox, battle.SandboxMode);
			// A sandbox battle starts without a card being played; a test battle waits for the first
			// card, like a real one. The defenders are the player's buildings.
			Assert.Equal(sandbox, battle.GameHasStarted);
			Assert.Equal(buildings, battle.InstanceTable.mIDTable.Values.OfType<RTSBattleObject>().Count(o => o.Team == Team.Defender && o.IsBuilding));
		}

		[Fact]
		public void InstaWinWinsTheCampaignMapForItsCost()
		{
			GameHost.Boot();
			ProtoMap map = GameHost.CampaignMap();

			// EnemyDetailDialog.OnInstaWinClicked: the command costs the map's attack cost.
			Assert.Contains(map.ResourceToAttack.ToString(), GameHost.Errors(new DebugInstantWinLocalBattle(-1, map)));

			GameHost.Give(map.ResourceToAttack, (FixedPointNumber)map.CostToAttack);
			FixedPointNumber held = Sim.GetResourceAmount(map.ResourceToAttack);
			FixedPointNumber gold = Sim.GetResourceAmount(RTSResource.gold);
			FixedPointNumber wood = Sim.GetResourceAmount(RTSResource.wood);
			Assert.True(GameHost.Run(new DebugInstantWinLocalBattle(-1, map)));

			// The cost is spent and the base's loot taken, with no battle left pending (the command's
			// summary sets no stars: the map's progress stays as it was).
			Assert.Equal(held - map.CostToAttack, Sim.GetResourceAmount(map.ResourceToAttack));
			Assert.True(Sim.GetResourceAmount(RTSResource.gold) > gold);
			Assert.True(Sim.GetResourceAmount(RTSResource.wood) > wood);
			Assert.Null(Sim.GeneratedBattle);
		}

		[Fact]
		public void AggressiveSyncCheckUploadsTheSimStateAfterEveryCommand()
		{
			GameHost.Boot();
			GameHost.RunUntil(() => RequestManager.RequestCount == 0, 300);
			int processed = Sim.DebugCommandsProcessed;
			Assert.True(GameHost.Run(new DebugModifyResourcesCommand(RTSResource.gold, (FixedPointNumber)10)));
			Assert.Equal(processed + 1, Sim.DebugCommandsProcessed);

			// UxManager.ProcessBuilderCommand with the pref set: each command is followed by a sync
			// check of the sim's resources, seed and objects, run here and uploaded; the server reads
			// the batch back and accepts it, so the client stays in sync.
			PlayerPrefs.SetInt("AggressiveSyncCheck", 1);
			processed = Sim.DebugCommandsProcessed;
			Assert.True(GameHost.Run(new DebugModifyResourcesCommand(RTSResource.gold, (FixedPointNumber)10)));
			Assert.Equal(processed + 2, Sim.DebugCommandsProcessed);
			GameHost.WaitForUploads();
		}

		[Fact]
		public void GuildWarPollIsAnsweredByTheServerAndCallsBackOnce()
		{
			GameHost.Boot();
			int calls = 0;
			var poll = GuildWarManagerUX.Instance;

			// The guild's own poll (GuildManagerUX.SetupGuild): a guild without war info asks nothing.
			GuildManagerUX.Instance.NewlyCreatedGuild(GameHost.CreateGuild("Myrmidons " + Guid.NewGuid().ToString("N").Substring(0, 6)));
			Guild guild = GuildManagerUX.Instance.CurrentGuild;
			poll.InitiatePoll(false, () => calls++);
			GameHost.RunUntil(() => false, 30);
			Assert.Equal(0, calls);
			// With the spinner (BuilderOverlay.OnGuildWarClick before the guild has war info): nothing is
			// asked, the spinner goes away and the callback waits for the next answer.
			poll.InitiatePoll(true, () => calls++);
			Assert.False(UIManager.Instance.Spinner.gameObject.activeSelf);
			Assert.Equal(0, calls);

			// BuilderOverlay.OnGuildWarClick polls with the spinner and itself as the callback, for a
			// guild whose war info names a war (nothing in the guild's data sets it, so the test does).
			// The server keeps no war for it: the client drops its war data, hides the spinner and
			// calls back once.
			guild.WarInfo = new Guild.GuildWarInfo { GWID = 1 };
			poll.InitiatePoll(true, () => calls++);
			Assert.True(UIManager.Instance.Spinner.gameObject.activeSelf);
			Assert.True(GameHost.RunUntil(() => calls > 0, 600));
			GameHost.RunUntil(() => false, 30);
			Assert.Equal(1, calls);
			Assert.False(UIManager.Instance.Spinner.gameObject.activeSelf);
			Assert.Null(poll.ServerData);
			Assert.Null(poll.CurrentGuildWar);
			Assert.False(UIManager.Instance.IsDialogOnStack<MessageBox>());
		}

		/// <summary>A war_load answer as GuildWarManagerUX reads it, times in seconds (current time in ms).</summary>
		static Dictionary<string, object> WarData(DateTime start, DateTime end, DateTime cooldown, DateTime current, long otherGuild)
		{
			Func<DateTime, long> seconds = t => t.ToMillisecondsSinceUnixEpoch() / 1000;
			return new Dictionary<string, object>
			{
				{ "gwid", 7L }, { "proto_name", "gw" }, { "state", "" },
				{ "start_time", seconds(start) }, { "end_time", seconds(end) }, { "cooldown_time", seconds(cooldown) },
				{ "current_time", seconds(current) * 1000 },
				{ "gid", new List<object> { 1L, otherGuild } }, { "chest", new List<object> { 2L, 3L } }, { "power", new List<object> { 10L, 20L } },
				{ "players", new List<object> { new List<object> { "1001" }, new List<object> { "1002", "1003" } } },
			};
		}

		[Fact]
		public void GuildWarDataIsTakenWhenCompleteAndNewerAndGivesTheWarsState()
		{
			GameHost.Boot();
			var poll = GuildWarManagerUX.Instance;
			DateTime now = Sim.Now;

			// A complete answer: the war is in its active period; an unmatched war is matching.
			Assert.True(poll.ProcessGuildWarData(WarData(now.AddHours(-1), now.AddHours(1), now.AddHours(2), now, 2)));
			Assert.Equal(7L, poll.ServerData.GWID);
			Assert.Equal(new[] { 1002L, 1003L }, poll.ServerData.Teams[1]);
			Assert.Equal(GuildWarObject.GWStates.Active, poll.ServerData.GetCurrentState(now));
			Assert.Equal(GuildWarObject.GWStates.Transition, poll.ServerData.GetCurrentState(now.AddHours(1.5)));
			Assert.True(poll.ProcessGuildWarData(WarData(now.AddHours(1), now.AddHours(2), now.AddHours(3), now, -1)));
			Assert.Equal(GuildWarObject.GWStates.Matching, poll.ServerData.GetCurrentState(now));

			// An answer missing a key, or older than the last guild war command, is not taken.
			GuildWarServerData kept = poll.ServerData;
			var partial = WarData(now, now, now, now, 2);
			partial.Remove("power");
			Assert.False(poll.ProcessGuildWarData(partial));
			poll.LastGuildWarCommandTime = now;
			Assert.False(poll.ProcessGuildWarData(WarData(now, now, now, now.AddMinutes(-1), 2)));
			Assert.Same(kept, poll.ServerData);
		}

		[Fact]
		public void OfflineFlagsLeftInPlayerPrefsDoNotKeepTheGameOffline()
		{
			// __offline_mode__ / __use_local_storage__ from an earlier run: the start plays online
			// (Anvil.OnPlayOnline), so commands still go to the server, not to local storage.
			GameHost.Boot(() =>
			{
				PlayerPrefs.SetInt("__offline_mode__", 1);
				PlayerPrefs.SetInt("__use_local_storage__", 1);
			});
			Assert.False(RTSSession.RunOffline);
			Assert.False(RTSSession.UseLocalStorage);
			Assert.True(GameHost.Run(new DebugModifyResourcesCommand(RTSResource.gold, (FixedPointNumber)10)));
			Assert.Equal(string.Empty, RTSSession.GetSavedPlayerDataInPlayerPrefs());
		}

		[Fact]
		public void RaveButtonOffersTheGuestTheSignInAndTheRaveIdKeepsTheAccount()
		{
			GameHost.Boot();
			long bfid = Anvil.Session.BFID;
			string raveId = RaveSocial.GetCurrentRaveId();
			Assert.Equal(raveId, RTSSession.GetCachedRaveID());

			// AccountDialog.ShowRaveClicked: a guest is shown the sign-in, not the profile.
			var logged = new List<string>();
			Application.LogCallback log = (message, trace, type) => logged.Add(message);
			Application.logMessageReceived += log;
			try
			{
				Anvil.ShowRave();
				GameHost.RunUntil(() => false, 5);
			}
			finally
			{
				Application.logMessageReceived -= log;
			}
			Assert.Contains(logged, m => m.Contains("sign-in"));
			Assert.DoesNotContain(logged, m => m.Contains("profile"));

			// A new install signed in with the same Rave id reaches the same player.
			GameHost.Boot(() => PlayerPrefs.SetString("RaveSocial.guestRaveId", raveId));
			Assert.Equal(bfid, Anvil.Session.BFID);
		}
	}
}
