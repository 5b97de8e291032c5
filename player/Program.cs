// The host's part that Unity plays for the game: point the engine stand-in at the game's Resources
// folder and a PlayerPrefs file, create the scene's root objects with the game's own components
// (Anvil; UIManager with ToasterManager, FlyOffManager and the hack sprites, its uGUI node, the quest toaster,
// the tooltips, the spinner, the chat, the quest arrows' canvas and the LoadingScreen the scene assigns) and the
// audio controller prefabs the boot loads from Resources, then run the engine's frames. The game does the rest:
// it reads its config, signs in, logs in to the server at config's appUrl (start the server stand-in first) and
// enters builder mode.
//
// usage: Player [FRAMES] [--prefs FILE] [--unpaced] [--require-builder]
//   FRAMES             frames to run (default 600, at 60 frames a second of real time unless --unpaced)
//   --prefs FILE       the PlayerPrefs file (default: evvonex-player/PlayerPrefs in the temp folder)
//   --require-builder  exit 1 if builder mode was not reached
using System;
using System.IO;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int frames = 600;
			bool paced = true;
			bool requireBuilder = false;
			string prefs = null;
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--prefs" && i + 1 < args.Length)
					prefs = args[++i];
				else if (args[i] == "--unpaced")
					paced = false;
				else if (args[i] == "--require-builder")
					requireBuilder = true;
				else if (!int.TryParse(args[i], out frames))
				{
					Console.Error.WriteLine("usage: Player [FRAMES] [--prefs FILE] [--unpaced] [--require-builder]");
					return 2;
				}
			}

			string dataFolder = Path.Combine(Path.GetTempPath(), "evvonex-player");
			Directory.CreateDirectory(dataFolder);
			Engine.ResourcesPath = Path.Combine(FindRoot(), "001_EVVONEX", "src", "Assets", "Resources");
			Engine.PersistentDataPath = dataFolder;
			Engine.PlayerPrefsPath = prefs ?? Path.Combine(dataFolder, "PlayerPrefs");
			Console.WriteLine("Player: resources " + Engine.ResourcesPath + ", PlayerPrefs " + Engine.PlayerPrefsPath);

			CreateScene();

			int ran = 0;
			int builderFrame = -1;
			DateTime builderSimStart = default(DateTime);
			Engine.RunUntil(delegate
			{
				if (builderFrame < 0 && Anvil.BuilderMode)
				{
					builderFrame = ran;
					builderSimStart = Anvil.BuilderSim.Now;
					Console.WriteLine("Player: signed in, player " + Anvil.Session.BFID + ", proto data version " + Anvil.Session.ProtodataAppVersion
						+ " (globals '" + RTSData.ProtoGlobals.Name + "', homeworld '" + ProtoMap.HomeworldMap.Name + "')");
					Console.WriteLine("Player: builder mode at frame " + ran + ", builder sim at " + builderSimStart.ToString("HH:mm:ss.fff"));
				}
				return ran++ >= frames;
			}, frames + 1, Engine.DefaultDeltaTime, paced);

			bool builder = Anvil.BuilderMode;
			Console.WriteLine("Player: ran " + frames + " frames; builder mode " + (builder ? "yes, since frame " + builderFrame : "no")
				+ (builder ? "; builder sim advanced " + (Anvil.BuilderSim.Now - builderSimStart).TotalSeconds.ToString("0.0") + " s to " + Anvil.BuilderSim.Now.ToString("HH:mm:ss.fff") : ""));
			PlayerPrefs.Save();
			return requireBuilder && !builder ? 1 : 0;
		}

		/// <summary>
		/// The scene's root objects. Each is built inactive and activated once its fields are set, so
		/// Awake sees what the scene would have assigned.
		/// </summary>
		public static void CreateScene()
		{
			var ui = new GameObject("UIManager");
			ui.SetActive(false);
			var uiManager = ui.AddComponent<UIManager>();
			ui.AddComponent<ToasterManager>();
			ui.AddComponent<FlyOffManager>();
			// The sprites UIManager.GetHackSpriteByName looks up; the art is not here, so its lists are empty.
			ui.AddComponent<HackSpriteContainer>();

			var uGui = new GameObject("uGUI");
			uGui.transform.SetParent(ui.transform, false);
			uGui.AddComponent<Canvas>();
			uiManager.uGuiNode = uGui.AddComponent<UIManagerNode>();

			var loading = new GameObject("LoadingScreen");
			loading.transform.SetParent(ui.transform, false);
			var loadingScreen = loading.AddComponent<LoadingScreen>();
			loadingScreen.ScreenCanvas = loading.AddComponent<Canvas>();
			// The screen's image stands on the LoadingScreen object itself (UIManager.Push/PopLoadScreen read it there).
			loadingScreen.ScreenImage = loading.AddComponent<Image>();
			loadingScreen.LoadingText = NewChild<Text>(loading, "LoadingText");
			var loadingBar = loading.AddComponent<LoadingBar>();
			loadingBar.ProgressText = NewChild<Text>(loading, "ProgressText");
			loadingBar.ProgressBar = NewChild<Slider>(loading, "ProgressBar");
			uiManager.mLoadingScreen = loadingScreen;

			// The quest toaster the scene holds (UIManager.Start hides it).
			uiManager.QuestToasterInstance = NewChild<QuestToaster>(uGui, "QuestToaster");

			// The tooltips the scene holds, hidden until something shows them.
			uiManager.Tooltip = NewChild<Tooltip>(ui, "Tooltip");
			uiManager.Tooltip.gameObject.SetActive(false);
			uiManager.StatTooltip = NewChild<StatTooltip>(ui, "StatTooltip");
			uiManager.StatTooltip.gameObject.SetActive(false);

			// The spinner the scene holds (UIManager.ShowSpinner/HideSpinner), hidden until something shows it.
			uiManager.Spinner = NewChild<SpinnerDialog>(uGui, "Spinner");
			uiManager.Spinner.Title = NewChild<TMPro.TextMeshProUGUI>(uiManager.Spinner.gameObject, "Title");
			uiManager.Spinner.SpinnerIcon = NewChild<Image>(uiManager.Spinner.gameObject, "SpinnerIcon");
			uiManager.Spinner.SpinnerIcon.gameObject.AddComponent<RectTransform>();
			uiManager.Spinner.gameObject.SetActive(false);

			// The chat the scene holds (UIManager.ToggleChat hides it, or shows and sets it up, as each dialog
			// is shown), hidden: its message list and its panel (no width until laid out, so its Setup waits).
			uiManager.Chat = NewChild<ChatDialog>(uGui, "Chat");
			uiManager.Chat.ChatScrollPanel = NewChild<BFScrollPanel>(uiManager.Chat.gameObject, "ChatScrollPanel");
			uiManager.Chat.PanelRectTransform = NewChild<RectTransform>(uiManager.Chat.gameObject, "Panel");
			uiManager.Chat.gameObject.SetActive(false);

			// The canvas the quest arrows stand on (ArrowIndicator, QuestMessage clear it on quest messages).
			uiManager.ArrowIndicators = NewChild<Canvas>(uGui, "ArrowIndicators");

			// The prefabs the boot loads from Resources before it builds the UX: the audio controllers.
			var prefabs = new GameObject("Prefabs");
			prefabs.SetActive(false);
			RegisterPrefab<AudioController>(prefabs, "Sound/AudioController");
			RegisterPrefab<AudioController>(prefabs, "Sound/AudioController_common");

			var anvil = new GameObject("Anvil");
			anvil.SetActive(false);
			anvil.AddComponent<Anvil>();

			ui.SetActive(true);
			anvil.SetActive(true);
		}

		/// <summary>
		/// A prefab standing in a Resources folder: an object under the inactive "Prefabs" root (so its
		/// components stay asleep), found by Resources.Load and woken in its instances.
		/// </summary>
		static void RegisterPrefab<T>(GameObject prefabs, string path) where T : Component
		{
			T component = NewChild<T>(prefabs, path.Substring(path.LastIndexOf('/') + 1));
			Resources.Register(path, component.gameObject);
		}

		static T NewChild<T>(GameObject parent, string name) where T : Component
		{
			var child = new GameObject(name);
			child.transform.SetParent(parent.transform, false);
			return child.AddComponent<T>();
		}

		/// <summary>The repository root: the nearest folder up from here that holds EVVONEX.sln.</summary>
		static string FindRoot()
		{
			foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
			{
				for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
				{
					if (File.Exists(Path.Combine(dir.FullName, "EVVONEX.sln")))
						return dir.FullName;
				}
			}
			throw new DirectoryNotFoundException("EVVONEX.sln not found above " + Directory.GetCurrentDirectory());
		}
	}
}
