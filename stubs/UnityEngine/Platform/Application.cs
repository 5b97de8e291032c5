// Stand-in for the Unity engine: Application (platform, paths, quit, URLs, log event)
// and the enums it reports. OpenURL only logs: nothing is opened.
using System;
using System.IO;

namespace UnityEngine
{
	/// <summary>The platform the player runs on.</summary>
	public enum RuntimePlatform
	{
		OSXEditor = 0,
		OSXPlayer = 1,
		WindowsPlayer = 2,
		WindowsEditor = 7,
		IPhonePlayer = 8,
		Android = 11,
		LinuxPlayer = 13,
		LinuxEditor = 16,
		WebGLPlayer = 17,
	}

	/// <summary>How the device reaches the network.</summary>
	public enum NetworkReachability
	{
		NotReachable = 0,
		ReachableViaCarrierDataNetwork = 1,
		ReachableViaLocalAreaNetwork = 2,
	}

	/// <summary>Facts about the running player, and quitting it.</summary>
	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		static readonly object s_LogLock = new object();
		static LogCallback s_LogHandlers;

		/// <summary>Raised on the main thread for each log message.</summary>
		public static event LogCallback logMessageReceived
		{
			add
			{
				lock (s_LogLock)
					s_LogHandlers += value;
			}
			remove
			{
				lock (s_LogLock)
					s_LogHandlers -= value;
			}
		}

		[ThreadStatic]
		static bool s_InLogHandler;

		internal static void RaiseLog(string condition, string stackTrace, LogType type)
		{
			if (s_InLogHandler)
				return;
			LogCallback handlers;
			lock (s_LogLock)
				handlers = s_LogHandlers;
			s_InLogHandler = true;
			try
			{
				if (handlers != null)
				{
					if (Engine.IsMainThread)
						handlers(condition, stackTrace, type);
					else
						Engine.Post(() => handlers(condition, stackTrace, type));
				}
			}
			catch (Exception e)
			{
				Console.Out.WriteLine("Exception in a log handler: " + e);
			}
			finally
			{
				s_InLogHandler = false;
			}
		}

		/// <summary>The platform reported to the game; LinuxPlayer unless the host sets another.</summary>
		public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;

		public static bool isEditor
		{
			get { return false; }
		}

		/// <summary>Network reachability; the host can set NotReachable to play offline.</summary>
		public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

		public static int targetFrameRate { get; set; } = -1;

		public static string identifier { get; set; } = "com.example.game";

		/// <summary>Writable per-user folder; Engine.PersistentDataPath, else a folder under the temp directory.</summary>
		public static string persistentDataPath
		{
			get
			{
				string path = Engine.PersistentDataPath;
				if (string.IsNullOrEmpty(path))
				{
					path = Path.Combine(Path.GetTempPath(), "unity-standin", "persistent");
					Engine.PersistentDataPath = path;
				}
				Directory.CreateDirectory(path);
				return path;
			}
		}

		public static string dataPath
		{
			get { return Engine.ResourcesPath ?? AppDomain.CurrentDomain.BaseDirectory; }
		}

		public static string streamingAssetsPath
		{
			get { return Path.Combine(dataPath, "StreamingAssets"); }
		}

		/// <summary>Asks the player to quit after this frame (the host's Run loop stops).</summary>
		public static void Quit()
		{
			Debug.Log("Application.Quit requested");
			Engine.QuitRequested = true;
		}

		/// <summary>Nothing is opened here; the URL is logged.</summary>
		public static void OpenURL(string url)
		{
			Debug.Log("Application.OpenURL: " + url);
		}
	}
}
