using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using EVVONEX.Anvil;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Server;
using EVVONEX.UX.RTS;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// The host's part for the tests, as the player plays it: the engine stand-in pointed at the game's
	/// Resources, the scene's root objects (Player.Program.CreateScene) and paced frames, against the game
	/// server stand-in running in its own process on the port of config's appUrl.
	/// </summary>
	public static class GameHost
	{
		public static readonly string Root = FindRoot();
		public static readonly string ResourcesPath = Path.Combine(Root, "001_EVVONEX", "src", "Assets", "Resources");
		static Process sServer;

		/// <summary>The server stand-in, started once for the test run and stopped when it ends.</summary>
		public static void StartServer()
		{
			if (sServer != null)
				return;
			string config = File.ReadAllText(Path.Combine(ResourcesPath, "config.json"));
			int port = int.Parse(Regex.Match(config, "\"appUrl\"\\s*:\\s*\"http://127\\.0\\.0\\.1:(\\d+)").Groups[1].Value);
			string dll = Path.Combine(AppContext.BaseDirectory, "GameServer.dll");
			var start = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port + " \"" + ResourcesPath + "\"")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			sServer = Process.Start(start);
			sServer.OutputDataReceived += delegate { };
			sServer.BeginOutputReadLine();
			AppDomain.CurrentDomain.ProcessExit += delegate { try { sServer.Kill(); } catch (InvalidOperationException) { } };
			for (int i = 0; i < 200; i++)
			{
				try
				{
					using (new TcpClient("127.0.0.1", port))
						return;
				}
				catch (SocketException)
				{
					Thread.Sleep(50);
				}
			}
			throw new TimeoutException("the server stand-in did not start on port " + port);
		}

		/// <summary>Points the engine at the game's Resources and at fresh PlayerPrefs, with nothing in the scene.</summary>
		public static void ResetEngine()
		{
			Engine.Reset();
			string folder = Path.Combine(Path.GetTempPath(), "evvonex-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			Engine.ResourcesPath = ResourcesPath;
			Engine.PersistentDataPath = folder;
			Engine.PlayerPrefsPath = Path.Combine(folder, "PlayerPrefs");
		}

		/// <summary>
		/// Boots the game as the player does into builder mode, as a new player unless beforeStart, run on the
		/// fresh engine before the scene is made, sets PlayerPrefs an earlier run left or another player's
		/// PlayerPrefsPath.
		/// </summary>
		public static void Boot(Action beforeStart = null)
		{
			StartServer();
			KillManagers();
			ResetEngine();
			if (beforeStart != null)
				beforeStart();
			Player.Program.CreateScene();
			// Anvil's statics outlive the engine's reset: the builder UX of an earlier boot is destroyed
			// (engine null) but still held, so the new session's own builder mode is waited for.
			if (!RunUntil(() => Anvil.BuilderMode && Anvil.ActiveUX != null && Anvil.BuilderSim != null && Anvil.Session.BFID > 0, 1200))
				throw new TimeoutException("the game did not reach builder mode");
		}

		/// <summary>
		/// The social managers are singletons that outlive the engine's reset: they are killed, as
		/// Anvil.ResetToLogin does when the game restarts.
		/// </summary>
		static void KillManagers()
		{
			MailManagerUX.Instance.Kill();
			FeedManagerUX.Instance.Kill();
			ChatManagerUX.Instance.Kill();
			FollowerManagerUX.Instance.Kill();
			GuildManagerUX.Instance.Kill();
			GuildWarManagerUX.Instance.Kill();
		}

		/// <summary>A player signed in earlier: its bfid, session and PlayerPrefs (the cached access token).</summary>
		public sealed class Account
		{
			public long Bfid;
			public string Session;
			public string PlayerPrefsPath;
		}

		/// <summary>Boots a new player, named name if given (AccountDialog), and keeps its sign-in for later.</summary>
		public static Account BootPlayer(string name = null)
		{
			Boot();
			if (name != null)
				Assert.Null(SetPlayerName(name));
			PlayerPrefs.Save();
			return new Account { Bfid = Anvil.Session.BFID, Session = Anvil.Session.SessionID, PlayerPrefsPath = Engine.PlayerPrefsPath };
		}

		/// <summary>Boots again as a player signed in before (its cached access token in its PlayerPrefs).</summary>
		public static void BootAs(Account player)
		{
			Boot(() => Engine.PlayerPrefsPath = player.PlayerPrefsPath);
			Assert.Equal(player.Bfid, Anvil.Session.BFID);
		}

		/// <summary>AccountDialog.OnAcceptClicked: RTSSession.SetPlayerName; the server's error, or null.</summary>
		public static string SetPlayerName(string name)
		{
			string error = null;
			bool done = false;
			Anvil.Session.SetPlayerName(name, () => done = true, e => { error = e; done = true; });
			Assert.True(RunUntil(() => done, 600), "no answer to the name " + name);
			return error;
		}

		/// <summary>
		/// Runs a builder command as the UI does (UxManager.ProcessBuilderCommand: the local sim, then the
		/// upload to /game/simulate, or the server first) and waits for the server's answer; true when accepted.
		/// </summary>
		public static bool Run(UserCommand command)
		{
			bool accepted;
			Run(command, out accepted);
			return accepted;
		}

		/// <summary>Run, with the server's answer.</summary>
		public static Response Run(UserCommand command, out bool accepted)
		{
			Response answer = null;
			bool ok = false, done = false;
			Anvil.UxManager.ProcessBuilderCommand(command, res => { answer = res; ok = true; done = true; }, res => { answer = res; done = true; });
			Assert.True(RunUntil(() => done, 600), "no answer to " + command.GetType().Name);
			accepted = ok;
			return answer;
		}

		/// <summary>Resources as the gem store button gives them (GemStoreButton.OnClick's debug command), accepted by the server.</summary>
		public static void Give(RTSResource resource, FixedPointNumber amount)
		{
			Assert.True(Run(new DebugModifyResourcesCommand(resource, amount, ModifyOperation.Add, true)), "no " + resource + " given");
		}

		/// <summary>
		/// NewGuildDialog.OnClickCreateGuild with the 500 gold it costs given first: the server-first
		/// CreateGuildCommand, accepted; the answer's guild_create (as GuildManagerUX.NewlyCreatedGuild reads it).
		/// </summary>
		public static Dictionary<string, object> CreateGuild(string name)
		{
			Give(RTSResource.gold, 500);
			bool accepted;
			Response created = Run(new CreateGuildCommand(name), out accepted);
			Assert.True(accepted, "the guild " + name + " was not created");
			return (Dictionary<string, object>)((Dictionary<string, object>)created.Data)["guild_create"];
		}

		/// <summary>
		/// Waits until the requests a handler sent are answered, and checks the server accepted them: an
		/// upload error shows UxManager's "Error Processing Command" box, a server's OutOfSync restarts.
		/// </summary>
		public static void WaitForUploads()
		{
			Assert.True(RunUntil(() => RequestManager.RequestCount == 0, 600), "the requests were not answered");
			Assert.False(RequestManager.OutOfSync);
			Assert.False(UIManager.Instance.IsDialogOnStack<MessageBox>());
		}

		/// <summary>A child object of a dialog's or an item's, with its component, as its prefab holds it.</summary>
		public static T Child<T>(Component parent, string name) where T : Component
		{
			var child = new GameObject(name);
			child.transform.SetParent(parent.transform, false);
			return child.AddComponent<T>();
		}

		/// <summary>A BFFadeIn on an object not yet awake, on the CanvasGroup it requires (as its prefab sets it).</summary>
		public static BFFadeIn FadeIn(GameObject asleep)
		{
			BFFadeIn fade = asleep.AddComponent<BFFadeIn>();
			fade.CanvasGroup = fade.GetComponent<CanvasGroup>();
			return fade;
		}

		/// <summary>The reasons the builder sim refuses the command (it must refuse it).</summary>
		public static List<string> Errors(UserCommand command)
		{
			var errors = new List<string>();
			Assert.False(command.CanExecute(Anvil.BuilderSim, errors), command.GetType().Name + " should be refused");
			return errors;
		}

		/// <summary>Waits for a session call's Response callback.</summary>
		public static Response Wait(Action<Action<Response>> call)
		{
			Response answer = null;
			call(res => answer = res);
			Assert.True(RunUntil(() => answer != null, 600), "no answer");
			return answer;
		}

		static readonly HttpClient sHttp = new HttpClient();

		/// <summary>A request of another player's client (form fields, its session), answered as JSON.</summary>
		public static object Post(Account player, string path, params string[] fields)
		{
			string url = Anvil.CurrentConfig.appUrl;
			var form = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("session_token", player.Session) };
			for (int i = 0; i < fields.Length; i += 2)
				form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
			string body = sHttp.PostAsync(url + path, new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
			return MiniJSON.Json.Deserialize(body);
		}

		/// <summary>The builder's first building of the proto named name.</summary>
		public static RTSBuilderObject Building(string name)
		{
			return Anvil.BuilderSim.Buildings.First(b => b.ProtoBuilding.Name == name);
		}

		/// <summary>The first campaign map.</summary>
		public static ProtoMap CampaignMap()
		{
			return RTSData.LoadedData.GetProtoObject<ProtoMap>("campaign_1_1");
		}

		/// <summary>
		/// What the versus dialog's LoadedCallback runs (UxManager.StartBattle): the battle sim and the
		/// battle mode; then what EnterBattleMode's callback runs once the terrain prefab is set up
		/// (the prefab is not here): the sim's UX listener is ready.
		/// </summary>
		public static RTSBattleModeUX EnterBattle(GeneratedBattle generated, bool sandbox = false)
		{
			Anvil.BeginBattleSim(generated, Anvil.Session.Now, false, sandbox);
			typeof(UxManager).GetMethod("EnterBattleMode", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Anvil.UxManager, new object[] { false, sandbox });
			Assert.True(RunUntil(() => Anvil.ActiveUX is RTSBattleModeUX, 300));
			Anvil.BattleSim.HandleUxListenerIsReady();
			return (RTSBattleModeUX)Anvil.ActiveUX;
		}

		/// <summary>
		/// WorldMapDialog.PVEBattle (the map's pip clicked): the map's battle, scouted behind the load
		/// screen; then what EnterBattleMode's callback runs once the terrain prefab is set up (not here).
		/// </summary>
		public static RTSBattleModeUX ScoutWorldMapBattle(ProtoMap map)
		{
			typeof(WorldMapDialog).GetMethod("PVEBattle", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new GameObject("WorldMapDialog").AddComponent<WorldMapDialog>(), new object[] { map, true });
			Assert.True(RunUntil(() => Anvil.ActiveUX is RTSBattleModeUX, 600));
			Anvil.BattleSim.HandleUxListenerIsReady();
			return (RTSBattleModeUX)Anvil.ActiveUX;
		}

		/// <summary>
		/// The builder's generated battle, played with two plays of the deck's first card until the
		/// battle's end command settles it; then what the results dialog does: it hands out the XP
		/// (its command's answer comes after the end command's upload) and its continue
		/// (BattleResultsDialog.OnResultDialogClicked) returns to the builder.
		/// </summary>
		public static RTSBattleSim Fight(RTSBattleModeUX battle)
		{
			RTSBuilderSim builder = Anvil.BuilderSim;
			Assert.NotNull(builder.GeneratedBattle);
			RTSBattleSim sim = Anvil.BattleSim;
			for (int i = 0; i < 2; i++)
			{
				battle.SetSelectedCard(0, false);
				battle.InvokeSelectedCard();
			}
			Assert.True(Engine.RunUntil(() => builder.GeneratedBattle == null, 60 * 600));
			Assert.True(Run(new ConsumePlayerXPCommand()), "the battle was not uploaded");
			new GameObject("BattleResultsDialog").AddComponent<BattleResultsDialog>().OnResultDialogClicked();
			Assert.True(RunUntil(() => Anvil.BattleSim == null && Anvil.ActiveUX is RTSBuildModeUX, 300));
			return sim;
		}

		/// <summary>
		/// Ends a booted player's FTUE: its tutorial battle's map (QuestManager.FTUEBattleMap) won as
		/// the world map plays it (WorldMapDialog.PVEBattle: scouted, then the battle overlay's start
		/// command, with the food it costs from the gem store button), fought (Fight) back to the
		/// builder, where the FTUE quest's periodic update completes it.
		/// </summary>
		public static void CompleteFTUE()
		{
			RTSBuilderSim builder = Anvil.BuilderSim;
			Assert.False(builder.QuestManager.IsFTUEComplete);
			ProtoMap map = RTSData.LoadedData.GetProtoObject<ProtoMap>(builder.QuestManager.FTUEBattleMap);
			Assert.NotNull(map);
			Give(map.ResourceToAttack, map.CostToAttack);
			RTSBattleModeUX battle = ScoutWorldMapBattle(map);
			Anvil.UxManager.StartBattleCommand(Anvil.UxManager.StartBattleCmd);
			Assert.True(Fight(battle).Summary.AttackerWins);
			Assert.True(RunUntil(() => builder.QuestManager.IsFTUEComplete, 300), "the FTUE did not end");
			WaitForUploads();
		}

		/// <summary>Runs frames paced to real time (so the server's replies arrive) until the condition holds.</summary>
		public static bool RunUntil(Func<bool> condition, int maxFrames = 600)
		{
			return Engine.RunUntil(condition, maxFrames, Engine.DefaultDeltaTime, true);
		}

		/// <summary>The shipped proto data, loaded as the session loads it.</summary>
		public static RTSData LoadProtoData()
		{
			RTSData.RegisterProtoTypes();
			using (var stream = File.OpenRead(Path.Combine(ResourcesPath, "protoData_app.bytes")))
				return RTSData.DeserializeFromBytes(stream);
		}

		static string FindRoot([CallerFilePath] string source = "")
		{
			foreach (string start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source) })
			{
				for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
				{
					if (File.Exists(Path.Combine(dir.FullName, "EVVONEX.sln")))
						return dir.FullName;
				}
			}
			throw new DirectoryNotFoundException("EVVONEX.sln");
		}
	}
}
