using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;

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

		/// <summary>Boots the game as the player does, as a new player, into builder mode.</summary>
		public static void Boot()
		{
			StartServer();
			ResetEngine();
			Player.Program.CreateScene();
			// Anvil's statics outlive the engine's reset: the builder UX of an earlier boot is destroyed
			// (engine null) but still held, so the new session's own builder mode is waited for.
			if (!RunUntil(() => Anvil.BuilderMode && Anvil.ActiveUX != null && Anvil.BuilderSim != null, 1200))
				throw new TimeoutException("the game did not reach builder mode");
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
