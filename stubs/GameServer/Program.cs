// Stand-in for the game's server: a plain HTTP server on 127.0.0.1 that answers the requests the client
// sends with well-formed JSON built from what it was sent. It keeps no game rules of its own: a new
// player's state is made by the game's own builder sim from the shipped proto data.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace GameServer
{
	public static class Program
	{
		static string sResourcesFolder;
		static string sProtoDataVersion;
		static string sUrl;
		static long sNextBfid = 1000;
		static readonly ConcurrentDictionary<string, long> sAccounts = new ConcurrentDictionary<string, long>();
		static readonly object sSimLock = new object();

		/// <summary>usage: GameServer PORT [RESOURCES_FOLDER]</summary>
		public static int Main(string[] args)
		{
			if (args.Length < 1 || !int.TryParse(args[0], out int port))
			{
				Console.Error.WriteLine("usage: GameServer PORT [RESOURCES_FOLDER]");
				return 2;
			}
			sResourcesFolder = args.Length > 1 ? args[1] : Path.Combine("001_EVVONEX", "src", "Assets", "Resources");
			using (var listener = Start(port))
			{
				Console.WriteLine("GameServer listening on " + sUrl);
				var stop = new ManualResetEventSlim();
				Console.CancelKeyPress += delegate (object s, ConsoleCancelEventArgs e) { e.Cancel = true; stop.Set(); };
				AppDomain.CurrentDomain.ProcessExit += delegate { stop.Set(); };
				stop.Wait();
			}
			return 0;
		}

		/// <summary>Starts serving on 127.0.0.1:port and returns the listener (dispose it to stop).</summary>
		public static HttpListener Start(int port, string resourcesFolder = null)
		{
			if (resourcesFolder != null)
				sResourcesFolder = resourcesFolder;
			var config = ReadJson(Path.Combine(sResourcesFolder, "config.json"));
			sProtoDataVersion = config.TryGetProperty("protoDataAppVersion", out var v) ? v.GetString() : "local";
			sUrl = "http://127.0.0.1:" + port + "/";
			var listener = new HttpListener();
			listener.Prefixes.Add(sUrl);
			listener.Start();
			var thread = new Thread(delegate ()
			{
				while (listener.IsListening)
				{
					HttpListenerContext context;
					try { context = listener.GetContext(); }
					catch (Exception) { break; }
					ThreadPool.QueueUserWorkItem(delegate { Serve(context); });
				}
			});
			thread.IsBackground = true;
			thread.Start();
			return listener;
		}

		static JsonElement ReadJson(string path)
		{
			using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
				return doc.RootElement.Clone();
		}

		static void Serve(HttpListenerContext context)
		{
			var fields = ReadFields(context.Request);
			string path = context.Request.Url.AbsolutePath.TrimEnd('/');
			Dictionary<string, object> reply;
			int status = 200;
			try
			{
				reply = Answer(path, fields);
			}
			catch (Exception e)
			{
				status = 500;
				reply = new Dictionary<string, object> { { "error", e.GetType().Name + ": " + e.Message } };
			}
			Console.WriteLine("GameServer: " + context.Request.HttpMethod + " " + path + " -> " + status);
			byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply));
			context.Response.StatusCode = status;
			context.Response.ContentType = "application/json";
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}

		static Dictionary<string, string> ReadFields(HttpListenerRequest request)
		{
			var fields = new Dictionary<string, string>();
			string text = request.Url.Query.TrimStart('?');
			if (request.HasEntityBody)
			{
				using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
					text = text.Length > 0 ? text + "&" + reader.ReadToEnd() : reader.ReadToEnd();
			}
			foreach (string pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = pair.IndexOf('=');
				string key = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
				fields[key] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
			}
			return fields;
		}

		/// <summary>The reply to one request: keys the client reads, built from what it sent.</summary>
		static Dictionary<string, object> Answer(string path, Dictionary<string, string> fields)
		{
			fields.TryGetValue("access_token", out string token);
			switch (path)
			{
				case "/account/create_guest_account":
					token = Guid.NewGuid().ToString("N");
					sAccounts[token] = Interlocked.Increment(ref sNextBfid);
					return new Dictionary<string, object> { { "access_token", token } };
				case "/game/create_session":
					if (string.IsNullOrEmpty(token) || !sAccounts.TryGetValue(token, out long bfid))
						return new Dictionary<string, object> { { "error", "Unauthorized" } };
					return new Dictionary<string, object>
					{
						{ "access_token", token },
						{ "config", new Dictionary<string, object> { { "queue_size", 20 }, { "send_interval_secs", 5.0 } } },
						{ "now_ticks", DateTime.UtcNow.Ticks.ToString() },
						{ "session_token", Guid.NewGuid().ToString("N") },
						{ "bfid", bfid },
						{ "game_state", NewPlayerState() },
						{ "asset_url_base", sUrl + "assets/" },
						{ "protodata_app_version", sProtoDataVersion },
					};
				default:
					return new Dictionary<string, object>();
			}
		}

		/// <summary>A new player's state: the game's builder sim created on the homeworld map.</summary>
		static string NewPlayerState()
		{
			lock (sSimLock)
			{
				if (RTSData.LoadedData == null)
				{
					RTSData.RegisterProtoTypes();
					using (var stream = File.OpenRead(Path.Combine(sResourcesFolder, "protoData_app.bytes")))
						RTSData.DeserializeFromBytes(stream);
				}
				var sim = RTSBuilderSim.Create(DateTime.UtcNow, DateTime.UtcNow.Ticks, -1, null, ProtoMap.HomeworldMap, false);
				sim.ProtoDataVersion = sProtoDataVersion;
				return sim.SerializeToBase64();
			}
		}
	}
}
