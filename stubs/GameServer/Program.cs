// Stand-in for the game's server: a plain HTTP server on 127.0.0.1 that answers the requests the client
// sends (RTSSession.cs, RequestManager.cs) with well-formed JSON built from what it was sent. It keeps no
// game rules of its own: a new player's state is made by the game's own builder sim from the shipped
// proto data, uploaded commands are read back with the game's own serializer (a batch that does not read
// back is refused with InvalidCommands) and not simulated, and what it keeps (accounts, sessions, the
// player's state, and the stores of the job files: chat, mail, names, follows, guilds, purchase tickets,
// feeds, attack records and replays) lives in memory for the run.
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
	public static partial class Program
	{
		/// <summary>One player: the account a guest or Rave sign-in leads to.</summary>
		sealed class Account
		{
			public long Bfid;
			public string AccessToken;
			public string RaveId;
			public string GameState;
		}

		static string sResourcesFolder;
		static string sProtoDataVersion;
		static string sUrl;
		static long sNextBfid = 1000;
		static readonly object sLock = new object();
		static readonly Dictionary<string, Account> sByToken = new Dictionary<string, Account>();
		static readonly Dictionary<string, Account> sByRaveId = new Dictionary<string, Account>();
		static readonly Dictionary<string, Account> sBySession = new Dictionary<string, Account>();

		/// <summary>usage: GameServer PORT [RESOURCES_FOLDER]</summary>
		public static int Main(string[] args)
		{
			if (args.Length < 1 || !int.TryParse(args[0], out int port))
			{
				Console.Error.WriteLine("usage: GameServer PORT [RESOURCES_FOLDER]");
				return 2;
			}
			using (var listener = Start(port, args.Length > 1 ? args[1] : null))
			{
				Console.WriteLine("GameServer listening on " + sUrl + " (proto data version " + sProtoDataVersion + ")");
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
			sResourcesFolder = resourcesFolder ?? sResourcesFolder ?? Path.Combine("001_EVVONEX", "src", "Assets", "Resources");
			var config = MiniJSON.Json.Deserialize(File.ReadAllText(Path.Combine(sResourcesFolder, "config.json")));
			sProtoDataVersion = MiniJSON.Json.GetValue(config, "protoDataAppVersion", "local");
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

		static void Serve(HttpListenerContext context)
		{
			string path = context.Request.Url.AbsolutePath.TrimEnd('/');
			object reply;
			int status = 200;
			try
			{
				var fields = ReadFields(context.Request);
				reply = Answer(path, fields);
			}
			catch (Exception e)
			{
				status = 500;
				reply = new Dictionary<string, object> { { "error", e.GetType().Name + ": " + e.Message } };
				Console.WriteLine("GameServer: " + path + " failed: " + e);
			}
			object error = null;
			var dictionary = reply as Dictionary<string, object>;
			Console.WriteLine("GameServer: " + context.Request.HttpMethod + " " + path + " -> " + status
				+ (dictionary != null && dictionary.TryGetValue("error", out error) ? " error " + error : ""));
			byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply));
			try
			{
				context.Response.StatusCode = status;
				context.Response.ContentType = "application/json";
				context.Response.ContentLength64 = body.Length;
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
			catch (Exception e) when (e is ObjectDisposedException || e is HttpListenerException || e is IOException)
			{
				// The listener answered this request itself (e.g. 411 for a body without length), or the client left.
			}
		}

		/// <summary>The request's fields: query string, then the url-encoded body (the client's forms have no files).</summary>
		static Dictionary<string, string> ReadFields(HttpListenerRequest request)
		{
			var fields = new Dictionary<string, string>();
			ReadUrlEncoded(request.Url.Query.TrimStart('?'), fields);
			if (!request.HasEntityBody)
				return fields;
			using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
				ReadUrlEncoded(reader.ReadToEnd(), fields);
			return fields;
		}

		static void ReadUrlEncoded(string text, Dictionary<string, string> fields)
		{
			foreach (string pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = pair.IndexOf('=');
				string key = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
				string value = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
				// A repeated form field (AddFields, e.g. bfids, msgids) keeps every value, one a line.
				string previous;
				fields[key] = fields.TryGetValue(key, out previous) ? previous + "\n" + value : value;
			}
		}

		static Dictionary<string, object> Error(string error)
		{
			return new Dictionary<string, object> { { "error", error } };
		}

		static string Field(Dictionary<string, string> fields, string name)
		{
			string value;
			return fields.TryGetValue(name, out value) && value.Length > 0 ? value : null;
		}

		/// <summary>The reply to one request: the keys the client reads (or the bare value it reads), built from what it sent.</summary>
		static object Answer(string path, Dictionary<string, string> fields)
		{
			if (path.StartsWith("/client_config/", StringComparison.Ordinal))
			{
				// Anvil.DownloadContent (only with enableAssetBundles): this client is supported, assets are here.
				return new Dictionary<string, object>
				{
					{ "supported_client", true },
					{ "asset_url_base", sUrl + "assets/" },
					{ "asset_manifest_version", "local" },
				};
			}
			switch (path)
			{
				case "/account/create_guest_account":
					return new Dictionary<string, object> { { "access_token", NewAccount().AccessToken } };
				case "/game/create_session":
					return CreateSession(fields);
			}
			if (path.StartsWith("/chat/", StringComparison.Ordinal))
				return AnswerChat(path, fields);

			// Every other request belongs to a session.
			Account account;
			lock (sLock)
			{
				string session = Field(fields, "session_token");
				if (session == null || !sBySession.TryGetValue(session, out account))
					return Error("Unauthorized");
			}
			switch (path)
			{
				case "/game/simulate":
				case "/game/simulate/server":
				case "/game/guild/war_simulate":
					// The uploaded commands must be made for the data version the session was given and read back
					// with the game's own serializer (ReadCommands), else InvalidCommands; they are not simulated,
					// the job files keep what they need of them (AnswerCommands).
					if (Field(fields, "protodata_app_version") != sProtoDataVersion)
						return Error("InvalidProtodataVersion");
					if (Field(fields, "commands") == null)
						return Error("MissingCommands");
					List<UserCommand> commands = ReadCommands(Field(fields, "commands"));
					if (commands == null)
						return Error("InvalidCommands");
					return AnswerCommands(path, account.Bfid, commands);
				case "/game/guild/war_load":
					// GuildWarManagerUX's poll: this server schedules no wars, so a guild member's answer is
					// no war (JSON null: the client drops its war data).
					lock (sLock)
						return GuildOf(account.Bfid) == null ? Error("NotInGuild") : null;
				default:
					return AnswerServerJobs(path, account.Bfid, fields) ?? AnswerBattleJobs(path, account.Bfid, fields) ?? new Dictionary<string, object>();
			}
		}

		/// <summary>An uploaded batch read back as the game's list of commands (what a server would simulate); null unless it reads to its last byte.</summary>
		static List<UserCommand> ReadCommands(string commands)
		{
			try
			{
				lock (sLock)
				{
					return SimSerializationTypeRegistry.Instance.Base64DecodeAndDeserialize(commands, (registry, reader) =>
					{
						List<UserCommand> list = registry.ReadList<UserCommand>(reader);
						return reader.BaseStream.Position == reader.BaseStream.Length ? list : null;
					});
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("GameServer: the uploaded commands do not read back: " + e);
				return null;
			}
		}

		static Account NewAccount()
		{
			var account = new Account { Bfid = Interlocked.Increment(ref sNextBfid), AccessToken = Guid.NewGuid().ToString("N") };
			lock (sLock)
				sByToken[account.AccessToken] = account;
			return account;
		}

		/// <summary>
		/// /game/create_session: the account of the Rave id, else of the access token (binding the Rave id
		/// to it); a Rave id that leads to no account answers UnknownRaveUUID, so the client makes a guest
		/// account and comes back with its token.
		/// </summary>
		static Dictionary<string, object> CreateSession(Dictionary<string, string> fields)
		{
			string raveId = Field(fields, "rave_uuid");
			string token = Field(fields, "access_token");
			Account account = null;
			lock (sLock)
			{
				if (raveId != null)
					sByRaveId.TryGetValue(raveId, out account);
				if (account == null && token != null)
					sByToken.TryGetValue(token, out account);
				if (account == null)
					return Error(raveId != null ? "UnknownRaveUUID" : "Unauthorized");
				if (raveId != null && account.RaveId == null)
				{
					account.RaveId = raveId;
					sByRaveId[raveId] = account;
				}
			}
			if (account.GameState == null)
				account.GameState = NewPlayerState(account.Bfid);
			string session = Guid.NewGuid().ToString("N");
			lock (sLock)
				sBySession[session] = account;
			return new Dictionary<string, object>
			{
				{ "access_token", account.AccessToken },
				{ "now_ticks", DateTime.UtcNow.Ticks.ToString() },
				{ "session_token", session },
				{ "bfid", account.Bfid },
				{ "game_state", account.GameState },
				{ "asset_url_base", sUrl + "assets/" },
				{ "protodata_app_version", sProtoDataVersion },
				{ "chat", new Dictionary<string, object> { { "url", sUrl + "chat" }, { "chan", cGlobalChatChannel } } },
			};
		}

		/// <summary>A new player's state: the game's builder sim created on the homeworld map of the shipped data.</summary>
		static string NewPlayerState(long bfid)
		{
			lock (sLock)
			{
				if (RTSData.LoadedData == null)
				{
					RTSData.RegisterProtoTypes();
					using (var stream = File.OpenRead(Path.Combine(sResourcesFolder, "protoData_app.bytes")))
						RTSData.DeserializeFromBytes(stream);
				}
				DateTime now = DateTime.UtcNow;
				var sim = RTSBuilderSim.Create(now, now.Ticks, bfid, null, ProtoMap.HomeworldMap, false);
				sim.ProtoDataVersion = sProtoDataVersion;
				return sim.SerializeToBase64();
			}
		}
	}
}
