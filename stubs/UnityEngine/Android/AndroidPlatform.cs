// Stand-in for the Unity engine's Android side: the Unity player and the few Android platform
// classes the game reaches through the Android bridge, written as C# peers. UnitySendMessage
// delivers to the named GameObject on the main thread at the next frame, as Unity does;
// runOnUiThread runs the runnable; local notifications are kept in a list and shown nowhere.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
	/// <summary>The engine's own Java classes: com.unity3d.player.UnityPlayer, the activity, java.util/android.os basics.</summary>
	public static class AndroidPlatform
	{
		static readonly Stopwatch s_Uptime = Stopwatch.StartNew();

		/// <summary>A local notification handed to the notification publisher.</summary>
		public sealed class ScheduledNotification
		{
			public int Id;
			public long FireTimeMillis;
			public string Title;
			public string Text;
		}

		/// <summary>The notifications scheduled and not cancelled, by id.</summary>
		public static readonly Dictionary<int, ScheduledNotification> ScheduledNotifications = new Dictionary<int, ScheduledNotification>();

		internal static void Register()
		{
			DefineUnityPlayer();
			DefineBasics();
			DefineNotifications();
		}

		static string Str(object o)
		{
			return AndroidJavaBridge.Convert<string>(o);
		}

		static void DefineUnityPlayer()
		{
			// Launched from the home screen: the launch intent carries no data.
			AndroidJavaDelegatePeer launchIntent = NewIntent(null);

			AndroidJavaDelegatePeer activity = new AndroidJavaDelegatePeer("com.unity3d.player.UnityPlayerActivity");
			activity.Methods["runOnUiThread"] = a =>
			{
				// Runs the runnable at once on the calling thread, where Android posts it to the
				// UI thread unless the caller is already on it.
				RunRunnable(a[0]);
				return null;
			};
			activity.Methods["getIntent"] = a => launchIntent;
			activity.Methods["getPackageName"] = a => Application.identifier;
			// Returns the activity itself, where Android returns the Application context, which is
			// a different object.
			activity.Methods["getApplicationContext"] = a => activity;
			activity.Methods["getClass"] = a => new AndroidJavaDelegatePeer("java.lang.Class");
			activity.Methods["getResources"] = a =>
			{
				AndroidJavaDelegatePeer res = new AndroidJavaDelegatePeer("android.content.res.Resources");
				// No Android resources are packaged: getIdentifier answers 0, Android's "not found".
				res.Methods["getIdentifier"] = b => 0;
				return res;
			};

			AndroidJavaDelegatePeer player = new AndroidJavaDelegatePeer("com.unity3d.player.UnityPlayer");
			player.Fields["currentActivity"] = activity;
			player.Methods["UnitySendMessage"] = a =>
			{
				string target = Str(a[0]);
				string method = Str(a[1]);
				string message = Str(a[2]);
				Engine.Post(() =>
				{
					GameObject go = GameObject.Find(target);
					if (go == null)
					{
						Debug.LogWarning("UnitySendMessage: GameObject '" + target + "' not found.");
						return;
					}
					go.SendMessage(method, message);
				});
				return null;
			};
			AndroidJavaBridge.DefineClass("com.unity3d.player.UnityPlayer", player, null);
		}

		static void RunRunnable(object runnable)
		{
			AndroidJavaRunnable r = runnable as AndroidJavaRunnable;
			if (r != null)
			{
				r();
				return;
			}
			AndroidJavaPeer peer = AndroidJavaBridge.ToPeer(runnable);
			if (peer != null)
				peer.Call("run", new object[0]);
		}

		static void DefineBasics()
		{
			AndroidJavaDelegatePeer clock = new AndroidJavaDelegatePeer("android.os.SystemClock");
			// Both clocks count from the first use of this class, not from device boot as on
			// Android, so the two always agree.
			clock.Methods["elapsedRealtime"] = a => (long)s_Uptime.Elapsed.TotalMilliseconds;
			clock.Methods["uptimeMillis"] = a => (long)s_Uptime.Elapsed.TotalMilliseconds;
			AndroidJavaBridge.DefineClass("android.os.SystemClock", clock, null);

			AndroidJavaDelegatePeer system = new AndroidJavaDelegatePeer("java.lang.System");
			system.Methods["currentTimeMillis"] = a => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			AndroidJavaBridge.DefineClass("java.lang.System", system, null);

			AndroidJavaBridge.DefineClass("java.util.ArrayList", null, a =>
			{
				ArrayList items = new ArrayList();
				AndroidJavaDelegatePeer list = new AndroidJavaDelegatePeer("java.util.ArrayList");
				list.Methods["add"] = b =>
				{
					if (b.Length == 2)
					{
						items.Insert(AndroidJavaBridge.Convert<int>(b[0]), b[1]);
						return null;
					}
					items.Add(b[0]);
					return true;
				};
				list.Methods["get"] = b => items[AndroidJavaBridge.Convert<int>(b[0])];
				list.Methods["set"] = b =>
				{
					int i = AndroidJavaBridge.Convert<int>(b[0]);
					object old = items[i];
					items[i] = b[1];
					return old;
				};
				list.Methods["size"] = b => items.Count;
				list.Methods["isEmpty"] = b => items.Count == 0;
				list.Methods["clear"] = b =>
				{
					items.Clear();
					return null;
				};
				list.Methods["remove"] = b =>
				{
					// The argument is always taken as an index; Java's ArrayList also has
					// remove(Object), which removes by value.
					int i = AndroidJavaBridge.Convert<int>(b[0]);
					object old = items[i];
					items.RemoveAt(i);
					return old;
				};
				list.Methods["toArray"] = b => items.ToArray();
				return list;
			});

			AndroidJavaDelegatePeer environment = new AndroidJavaDelegatePeer("android.os.Environment");
			// Gives the app's persistent data folder, where Android gives the system data
			// directory.
			environment.Methods["getDataDirectory"] = a => NewFile(Application.persistentDataPath);
			AndroidJavaBridge.DefineClass("android.os.Environment", environment, null);

			AndroidJavaBridge.DefineClass("android.os.StatFs", null, a =>
			{
				string path = Str(a[0]);
				long free = 0;
				try
				{
					free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
				}
				catch (Exception)
				{
				}
				AndroidJavaDelegatePeer stat = new AndroidJavaDelegatePeer("android.os.StatFs");
				// The block size is fixed at 4096 and free space comes from the host drive, or 0
				// when that lookup fails; Android reads both from the file system.
				stat.Methods["getBlockSizeLong"] = b => 4096L;
				stat.Methods["getAvailableBlocksLong"] = b => free / 4096L;
				return stat;
			});
		}

		static AndroidJavaDelegatePeer NewFile(string path)
		{
			AndroidJavaDelegatePeer file = new AndroidJavaDelegatePeer("java.io.File");
			file.Methods["getAbsolutePath"] = a => Path.GetFullPath(path);
			file.Methods["getPath"] = a => path;
			file.Methods["toString"] = a => path;
			return file;
		}

		static AndroidJavaDelegatePeer NewUri(string text)
		{
			AndroidJavaDelegatePeer uri = new AndroidJavaDelegatePeer("android.net.Uri");
			uri.Methods["toString"] = a => text;
			return uri;
		}

		static AndroidJavaDelegatePeer NewIntent(object[] ctorArgs)
		{
			AndroidJavaDelegatePeer intent = new AndroidJavaDelegatePeer("android.content.Intent");
			Dictionary<string, object> extras = new Dictionary<string, object>();
			AndroidJavaPeer data = null;
			intent.Methods["setData"] = a =>
			{
				data = AndroidJavaBridge.ToPeer(a[0]);
				return intent;
			};
			intent.Methods["getData"] = a => data;
			intent.Methods["getDataString"] = a => data != null ? data.Call("toString", new object[0]) : null;
			intent.Methods["putExtra"] = a =>
			{
				extras[Str(a[0])] = a[1];
				return intent;
			};
			intent.Methods["getStringExtra"] = a =>
			{
				object v;
				// Any extra is converted to a string here, where Android returns null for an extra
				// that is not a String.
				return extras.TryGetValue(Str(a[0]), out v) ? Str(v) : null;
			};
			intent.Methods["hasExtra"] = a => extras.ContainsKey(Str(a[0]));
			return intent;
		}

		static void DefineNotifications()
		{
			AndroidJavaBridge.DefineClass("android.content.Intent", null, NewIntent);

			AndroidJavaDelegatePeer uri = new AndroidJavaDelegatePeer("android.net.Uri");
			uri.Methods["parse"] = a => NewUri(Str(a[0]));
			AndroidJavaBridge.DefineClass("android.net.Uri", uri, null);

			AndroidJavaDelegatePeer pendingIntent = new AndroidJavaDelegatePeer("android.app.PendingIntent");
			pendingIntent.Fields["FLAG_UPDATE_CURRENT"] = 134217728;
			pendingIntent.Fields["FLAG_ONE_SHOT"] = 1073741824;
			pendingIntent.Fields["FLAG_CANCEL_CURRENT"] = 268435456;
			AndroidJavaBridge.DefineClass("android.app.PendingIntent", pendingIntent, null);

			AndroidJavaDelegatePeer stackBuilder = new AndroidJavaDelegatePeer("android.app.TaskStackBuilder");
			stackBuilder.Methods["create"] = a =>
			{
				List<AndroidJavaPeer> intents = new List<AndroidJavaPeer>();
				AndroidJavaDelegatePeer b = new AndroidJavaDelegatePeer("android.app.TaskStackBuilder");
				b.Methods["addNextIntentWithParentStack"] = c =>
				{
					intents.Add(AndroidJavaBridge.ToPeer(c[0]));
					return b;
				};
				b.Methods["addNextIntent"] = b.Methods["addNextIntentWithParentStack"];
				b.Methods["getPendingIntent"] = c =>
				{
					AndroidJavaDelegatePeer pi = new AndroidJavaDelegatePeer("android.app.PendingIntent");
					// The flags argument is ignored, and with no intents added this gives an empty
					// array, where Android throws.
					pi.Fields["requestCode"] = c[0];
					pi.Fields["intents"] = intents.ToArray();
					return pi;
				};
				return b;
			};
			AndroidJavaBridge.DefineClass("android.app.TaskStackBuilder", stackBuilder, null);

			AndroidJavaBridge.DefineClass("android.support.v4.app.NotificationCompat$Builder", null, a =>
			{
				AndroidJavaDelegatePeer builder = new AndroidJavaDelegatePeer("android.support.v4.app.NotificationCompat$Builder");
				foreach (string setter in new[] { "setSmallIcon", "setContentTitle", "setContentText", "setAutoCancel", "setContentIntent" })
				{
					builder.Methods[setter] = b =>
					{
						builder.Fields[setter] = b[0];
						return builder;
					};
				}
				builder.Methods["build"] = b =>
				{
					AndroidJavaDelegatePeer n = new AndroidJavaDelegatePeer("android.app.Notification");
					foreach (KeyValuePair<string, object> kv in builder.Fields)
						n.Fields[kv.Key] = kv.Value;
					return n;
				};
				return builder;
			});

			// The game's own Java plugin that posts local notifications through the alarm manager:
			// here it keeps what is scheduled, and nothing is shown.
			AndroidJavaDelegatePeer publisher = new AndroidJavaDelegatePeer("com.zalvilia.NotificationPublisher");
			publisher.Methods["scheduleNotification"] = a =>
			{
				AndroidJavaPeer notification = AndroidJavaBridge.ToPeer(a[1]);
				ScheduledNotification s = new ScheduledNotification();
				s.Id = AndroidJavaBridge.Convert<int>(a[2]);
				s.FireTimeMillis = AndroidJavaBridge.Convert<long>(a[3]);
				AndroidJavaDelegatePeer fields = notification as AndroidJavaDelegatePeer;
				object v;
				if (fields != null && fields.Fields.TryGetValue("setContentTitle", out v))
					s.Title = Str(v);
				if (fields != null && fields.Fields.TryGetValue("setContentText", out v))
					s.Text = Str(v);
				lock (ScheduledNotifications)
					ScheduledNotifications[s.Id] = s;
				return null;
			};
			publisher.Methods["cancelNotification"] = a =>
			{
				lock (ScheduledNotifications)
					ScheduledNotifications.Remove(AndroidJavaBridge.Convert<int>(a[1]));
				return null;
			};
			AndroidJavaBridge.DefineClass("com.zalvilia.NotificationPublisher", publisher, null);
		}
	}
}
