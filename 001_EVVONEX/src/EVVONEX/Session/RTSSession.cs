/*
 * Runs one client session with the game backend. Login picks between RaveSocial credentials, a
 * cached access token and a new guest account, then creates a server session, fetches protodata
 * and deserializes the player's RTSBuilderSim. Most game, social, mail, guild, chat and replay
 * calls are built on top of that session as requests carrying the session and access tokens.
 * Requests sent with QueueSessionRequest pass through SessionRequestCallback, which records the
 * server version header and turns several error codes into restart or upgrade handling before the
 * caller's callback runs. ProcessCommandNow applies player commands to the local sim and uploads
 * them as serialized batches drained from mCommands; server-first commands wait for the server's
 * result, and in local storage mode the sim is loaded from and saved to PlayerPrefs slots instead.
 * CurrentConfig must be assigned before a session is constructed, because the constructor and the
 * request builders read it.
 */
using EVVONEX.Anvil;
using EVVONEX.Config;
using EVVONEX.Core;
using EVVONEX.Core.Localization;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Server;
using EVVONEX.Stats;
using EVVONEX.Unity;
using EVVONEX.UX;
using EVVONEX.UX.RTS;
using MiniJSON;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace EVVONEX.Session
{
    /// <summary>
    /// Holds the per-session state: server clock offset, session and user ids, the current sim and
    /// its replay, pending commands, the replay lookup cache and the response inspectors. Static
    /// members hold device-wide preferences and the cached credentials, which every instance
    /// shares.
    /// </summary>
    public sealed class RTSSession
    {
        #region RunOffline
        /// <summary>
        /// Stored in PlayerPrefs as 1 or 0, so it survives restarts. Setting it to true also turns
        /// UseLocalStorage on, which keeps offline mode from running without local storage. The two
        /// setters call each other only with true from here and false from there, so they do not
        /// recurse: RunOffline = true sets UseLocalStorage = true, and that setter does nothing
        /// more because its value is not false.
        /// </summary>
        public static bool RunOffline
        {
            get { return PlayerPrefs.GetInt("__offline_mode__", 0) == 0 ? false : true; }
            set
            {
                PlayerPrefs.SetInt("__offline_mode__", value ? 1 : 0);
                if (value)
                {
                    UseLocalStorage = true;
                }
            }
        }
        #endregion // RunOffline

        #region UseLocalStorage
        /// <summary>
        /// Persisted the same way as RunOffline. Turning it off also forces RunOffline off. The
        /// constructor copies this value into mRunningFromLocalStorage, so a change affects only
        /// sessions created afterwards.
        /// </summary>
        public static bool UseLocalStorage
        {
            get { return PlayerPrefs.GetInt("__use_local_storage__", 0) == 0 ? false : true; }
            set
            {
                PlayerPrefs.SetInt("__use_local_storage__", value ? 1 : 0);
                if (!value)
                {
                    RunOffline = false;
                }
            }
        }
        #endregion // UseLocalStorage

        #region BypassIAPVerification
        /// <summary>
        /// This flag and the three below share one shape: the setter writes a PlayerPrefs key,
        /// while the getter returns the constant false without reading that key.
        /// </summary>
        public static bool BypassIAPVerification
        {
            get { return false; }
            set { PlayerPrefs.SetInt("__bypass_iap_verification__", value ? 1 : 0); }
        }
        public static bool FailBypassedIAPs
        {
            get { return false; }
            set { PlayerPrefs.SetInt("__fail_bypass_iap__", value ? 1 : 0); }
        }
        public static bool IgnoreIAPFailureCallbacks
        {
            get { return false; }
            set { PlayerPrefs.SetInt("__ignore_iap_failure_callbacks__", value ? 1 : 0); }
        }
        public static bool IgnoreIAPSuccessCallbacks
        {
            get { return false; }
            set { PlayerPrefs.SetInt("__ignore_iap_success_callbacks__", value ? 1 : 0); }
        }
        #endregion // BypassIAP

        #region TimedMetrics
        /// <summary>
        /// Minimum spacing between two client metric uploads. UploadClientMetrics and
        /// CreateSessionCallback add it to the current UTC time to schedule the next upload.
        /// </summary>
        readonly TimeSpan mClientMetricsUploadInterval = TimeSpan.FromMinutes(15);
        /// <summary>
        /// UTC time before which UploadClientMetrics skips unforced uploads. It starts at
        /// DateTime.MinValue, so before any session or upload the time check passes. A successful
        /// session creation pushes it 15 minutes ahead.
        /// </summary>
        DateTime mClientMetricsNextUploadTime;
        public TimedMetricTracker ClientMetrics { get; private set; }
        /// <summary>
        /// Reused by ProcessCommandNow for every locally applied command. It is reset and restarted
        /// each time, so it only ever holds the timing of the latest command.
        /// </summary>
        Stopwatch mStopWatch = new Stopwatch();

        /// <summary>
        /// The getter returns LogLevels.None and the setter discards its value, so the
        /// constructor's comparison against it leaves the tracker at None.
        /// </summary>
        public static TimedMetricTracker.LogLevels EditorClientMetricLevel
        {
            get
            {
                TimedMetricTracker.LogLevels level = TimedMetricTracker.LogLevels.None;
                return level;
            }
            set
            {
            }
        }
        #endregion // TimedMetrics

        #region CurrentConfig
        /// <summary>
        /// Build configuration that this class reads for URLs, bundle data, versions and cache key
        /// suffixes. It must be set before an RTSSession is constructed or a static cache-key
        /// helper runs, because those dereference it directly.
        /// </summary>
        public static AnvilBuildConfig CurrentConfig { get; set; }
        /// <summary>
        /// Protodata version bundled with the client, read from the config key protoDataAppVersion,
        /// or null when that key is absent. CreateSessionCallback compares it with the server's
        /// version to decide whether the bundled protodata can be used.
        /// </summary>
        public static string LocalProtoDataVersion
        {
            get { return CurrentConfig.GetValue<string>("protoDataAppVersion", null); }
        }
        /// <summary>
        /// Taken from the config key assetManifestVersion when that is set, and otherwise from the
        /// session response. The config value wins even when the server sends one.
        /// </summary>
        public string AssetManifestVersion { get; private set; }
        public string AssetUrlBase { get; private set; }
        /// <summary>
        /// The warning title, message and continue flag are reset by Login. They are filled only
        /// after the player state has loaded in CreateSessionCallback, and empty server keys are
        /// stored as null.
        /// </summary>
        public string SessionWarningTitle { get; private set; }
        public string SessionWarningMessage { get; private set; }
        public bool EnableSessionWarningContinue { get; private set; }
        /// <summary>
        /// Protodata version the server reported at session creation. It is stamped onto the loaded
        /// sim, added to simulate uploads when non-empty, and compared against the versions of
        /// replays and attack records.
        /// </summary>
        public string ProtodataAppVersion
        {
            get { return mProtodataAppVersion; }
            private set { mProtodataAppVersion = value; }
        }
        string mProtodataAppVersion;
        /// <summary>
        /// Snapshot of UseLocalStorage taken in the constructor. It decides whether this session
        /// loads and saves the sim through PlayerPrefs and whether commands are uploaded at all.
        /// </summary>
        public bool RunningFromLocalStorage { get { return mRunningFromLocalStorage; } }
        bool mRunningFromLocalStorage;

        /// <summary>
        /// Base URL for account and game endpoints. Each request path is appended to it directly,
        /// which is why every path here starts with a slash.
        /// </summary>
        string _appUrl;
        #endregion



        /// <summary>
        /// Chat server base URL. It is first read from config, then replaced in
        /// CreateSessionCallback by the server's chat url, or by an empty string when the response
        /// has none. CreateChatSessionRequest reloads it from config only when it is null.
        /// </summary>
        string _chatUrl;
        int _chatGlobalChannel;
        public string ChatUrl { get { return _chatUrl; } }
        public int ChatGlobalChannel { get { return _chatGlobalChannel; } }

        /// <summary>
        /// The cached credential keys carry the config name as a suffix, so each build
        /// configuration keeps its own token and Rave ID; for example, a config named qa reads
        /// __cached_access_token__qa.
        /// </summary>
        static String CachedTokenKey { get { return "__cached_access_token__" + CurrentConfig.name; } }
        static String CachedRaveIDKey { get { return "__cached_rave_id__" + CurrentConfig.name; } }

        /// <summary>
        /// When true, SavePlayerDataToPlayerPrefs returns without writing, so the saved slot stays
        /// as it was.
        /// </summary>
        public static bool SandboxMode = false;

        #region Session
        /// <summary>
        /// Loaded from the DefaultAppServerVersion preference at construction and updated from the
        /// bf-version header of each response handled by SessionRequestCallback. AddSessionFields
        /// echoes it back in the same header.
        /// </summary>
        string _lastServerVersion; // the version of the last request served by the selected server
        public string LastServerVersion { get { return _lastServerVersion; } }
        /// <summary>
        /// Set only by a successful CreateSessionCallback. While it is null or empty,
        /// IsSessionValid is false and CreateSessionRequest throws.
        /// </summary>
        public string SessionID { get; private set; }
        const int CommandsPerBatch = 1;

        /// <summary>
        /// Replacing the sim first ends and clears any replay tied to the current one, then
        /// disposes the old sim, then stores the new value. EndSimReplay reads Sim, so this order
        /// lets it still see the outgoing sim. Assigning null leaves the session without a sim.
        /// </summary>
        public RTSBuilderSim Sim
        {
            get { return mSim; }
            private set
            {
                EndSimReplay();
                ClearSimReplay();
                if (mSim != null)
                {
                    mSim.Dispose();
                }
                mSim = value;
            }
        }
        RTSBuilderSim mSim;

        /// <summary>
        /// Replay bound to the current sim. This class only ends, disposes and clears it and never
        /// creates one.
        /// </summary>
        public BuilderSimReplay SimReplay
        {
            get { return mSimReplay; }
        }
        BuilderSimReplay mSimReplay;

        /// <summary>
        /// User id from the session response. It stays -1 until CreateSessionCallback reads the
        /// bfid field, and it is sent in chat, mail, guild, exception-code and metrics requests.
        /// </summary>
        long _bfid = -1;
        public long BFID { get { return _bfid; } }

        /// <summary>
        /// Set by the needs_session_update response inspector registered in the constructor. The
        /// handler ORs each new value into it, so once true it stays true until a caller clears it.
        /// </summary>
        public bool IsNewSessionRequested { get; set; }
        public bool IsSessionValid
        {
            get { return !String.IsNullOrEmpty(SessionID); }
        }
        /// <summary>
        /// Stored in PlayerPrefs, so it persists across runs. While it is set,
        /// SavePlayerDataToPlayerPrefs skips writing the sim.
        /// </summary>
        public static bool DisableSavingPlayerData
        {
            get { return PlayerPrefs.GetInt("DisableSavingPlayerData", 0) == 0 ? false : true; }
            set { PlayerPrefs.SetInt("DisableSavingPlayerData", value ? 1 : 0); }
        }
        #endregion // Session

        #region Time
        /// <summary>
        /// Commands waiting to be serialized and uploaded. SerializeCommands writes the whole list
        /// and then clears it, so every upload drains it. ProcessServerFirstCommandInternal expects
        /// it to be empty on entry.
        /// </summary>
        List<UserCommand> mCommands;

        // Used to offset our current time to be synchronized with the server time.
        long ServerSyncTimeTickAdjust;

        /// <summary>
        /// Server-synchronized UTC time, found by subtracting the offset measured at session
        /// creation from the device clock. If the device was 3 seconds fast when the session began,
        /// the offset is 30,000,000 ticks and Now reads 3 seconds earlier than DateTime.UtcNow.
        /// Before any session the offset is 0, so Now equals UtcNow.
        /// </summary>
        public DateTime Now
        {
            get
            {
                var ticks = DateTime.UtcNow.Ticks - ServerSyncTimeTickAdjust;
                var result = new DateTime(ticks, DateTimeKind.Utc);
                return result;
            }
        }

        /// <summary>
        /// Advances the sim to the synchronized time, and does nothing when no sim is loaded.
        /// </summary>
        public void UpdateToNow()
        {
            if (Sim != null)
                Sim.Update(Now);
        }
        #endregion // Time

        #region Assets
        // Keyed on asset path.
        public Dictionary<string, string> LocalizationFileVersions { get; private set; }
        #endregion

        /// <summary>
        /// Requires CurrentConfig. It captures the local storage mode, restores the last known
        /// server version, reads the URLs from config, hooks the session-update inspector, routes
        /// client asserts to SendClientException and creates the metrics tracker with logging off.
        /// </summary>
        public RTSSession()
        {
            mRunningFromLocalStorage = UseLocalStorage;
            mCommands = new List<UserCommand>();

            // Reusing the previous run's server version means the very first request already
            // carries a bf-version header. The config default is used when nothing has been saved
            // yet.
            _lastServerVersion = PlayerPrefs.GetString("DefaultAppServerVersion");
            if (_lastServerVersion.IsNullOrEmpty())
                _lastServerVersion = CurrentConfig.defaultServerVersion;
            _appUrl = CurrentConfig.appUrl;
            _chatUrl = CurrentConfig.GetValue<string>("chatUrl", null);
            // Registering here also creates the cache slot for needs_session_update, so
            // DispatchToResponseInspectors updates IsNewSessionRequested whenever a dispatched
            // response contains that field.
            RegisterResponseInspector("needs_session_update", val => { IsNewSessionRequested = IsNewSessionRequested || (bool)val; });

            // Route client asserts to the back end.
            BFDebug.ClientAssertCallback = SendClientException;

            // metrics
            ClientMetrics = new TimedMetricTracker();
            ClientMetrics.LogLevel = TimedMetricTracker.LogLevels.None;

            var level = EditorClientMetricLevel;
            if (ClientMetrics.LogLevel != level)
            {
                ClientMetrics.LogLevel = level;
            }
        }

        /// <summary>
        /// Returns a clone of the current replay, so callers get a snapshot that later recording
        /// does not change. Returns null when there is no replay.
        /// </summary>
        public BuilderSimReplay SimReplayAtNow
        {
            get
            {
                if (SimReplay == null)
                    return null;
                return (BuilderSimReplay)SimReplay.Clone();
            }
        }
        /// <summary>
        /// Detaches the replay from the current sim. A recording sim stops recording, while a sim
        /// that is playing the replay back has the replay detached and disposed. Nothing happens
        /// without a sim or without a replay. mSimReplay keeps its reference here; ClearSimReplay
        /// releases it.
        /// </summary>
        public void EndSimReplay()
        {
            if (Sim == null)
                return;
            if (mSimReplay != null)
            {
                if (Sim.IsRecording)
                {
                    SimReplay.StopRecording();
                }
                else if (Sim.IsReplay)
                {
                    SimReplay.DetachFromPlayback();
                    SimReplay.Dispose();
                }
            }
        }
        /// <summary>
        /// Disposes the replay and drops the reference; does nothing when there is no replay.
        /// </summary>
        public void ClearSimReplay()
        {
            if (mSimReplay != null)
            {
                mSimReplay.Dispose();
                mSimReplay = null;
            }
        }

        /// <summary>
        /// Builds a request to an app endpoint carrying the cached access token and the session
        /// token. It throws InvalidOperationException when no session exists, so public request
        /// methods that call it without checking IsSessionValid fail the same way before a session
        /// has been created.
        /// </summary>
        private Request CreateSessionRequest(string url_, RequestCategory category)
        {
            if (!IsSessionValid)
                throw new InvalidOperationException("No SessionID");

            Request request = new Request(_appUrl + url_, category);

            String accessToken = GetCachedAccessToken();
            request.AddField("access_token", accessToken);
            request.AddField("session_token", SessionID);
            return request;
        }

        /// <summary>
        /// Builds a request to the chat server. Unlike CreateSessionRequest it adds no tokens, but
        /// it still refuses to run without a session.
        /// </summary>
        private Request CreateChatSessionRequest(string url_)
        {
            if (!IsSessionValid)
                throw new InvalidOperationException("No SessionID");

            if (_chatUrl == null)
                _chatUrl = CurrentConfig.GetValue<string>("chatUrl", null);
            Request request = new Request(_chatUrl + url_, RequestCategory.Social);
            return request;
        }

        /// <summary>
        /// Adds the bundle, version and platform fields and two version headers. bf-version is sent
        /// only once a server version is known. bf-client joins platform and bundle version, so
        /// platform android with bundle version 1.4 sends android-1.4.
        /// </summary>
        private void AddSessionFields(Request req_)
        {
            req_.AddField("bundle_id", CurrentConfig.bundleIdentifier);
            req_.AddField("version", CurrentConfig.bundleVersion);
            req_.AddField("platform", CurrentConfig.assetPlatform);

            if (!String.IsNullOrEmpty(_lastServerVersion))
                req_.AddHeader("bf-version", _lastServerVersion);
            req_.AddHeader("bf-client", String.Format("{0}-{1}", CurrentConfig.assetPlatform, CurrentConfig.bundleVersion));
        }

        /// <summary>
        /// Adds the session fields and queues the request on RequestManager. The response is routed
        /// through SessionRequestCallback, so version tracking and session-level errors are handled
        /// before callback_ sees it.
        /// </summary>
        public void QueueSessionRequest(Request req_, Action<Response> callback_)
        {
            AddSessionFields(req_);

            RequestManager.QueueRequest(req_,
                delegate (Response res)
                {
                    SessionRequestCallback(res, callback_);
                }
            );
        }

        /// <summary>
        /// Records the server version, handles errors that affect the whole session and forwards
        /// everything else. For UnsupportedClient, InvalidProtodataVersion, AccessTokenNotBound,
        /// Unauthorized and SimModified, callback_ is not called, so those outcomes are handled by
        /// the upgrade box or the session restart rather than by the caller.
        /// </summary>
        private void SessionRequestCallback(Response res_, Action<Response> callback_)
        {
            // Keeps the previous version when the header is missing, and saves the result so the
            // next launch starts with it.
            _lastServerVersion = res_.GetResponseHeader("bf-version", null) ?? _lastServerVersion;
            UnityEngine.PlayerPrefs.SetString("DefaultAppServerVersion", _lastServerVersion);

            if (res_.IsError)
            {
                switch (res_.ErrorMessage)
                {
                    // Marks the client as unsupported and shows a one-button box whose button
                    // opens the store page.
                    case "UnsupportedClient":
                        RequestManager.IsUnsupportedClient = true;

                        UIManager.Instance.HideConnectingPopUp();
                        UIManager.Instance.ShowMessageBox(new MessageBox.SetupState(false)
                        {
                            btnState = MessageBox.ButtonState.CheckOnly,
                            title = BuiltInStrings.Instance.UNSUPPORTED_VERSION,
                            message = BuiltInStrings.Instance.VERSION_OUTDATED_MSG,
                            okLabel = BuiltInStrings.Instance.GO_TO_STORE,
                            okCb = OpenGameAppStorePage
                        } );
                        break;

                    case "InvalidProtodataVersion":
                        RequestManager.SetSessionRequiresRestart(SessionRequiresRestartReason.ProtoData);
                        break;

                    case "AccessTokenNotBound":
                        // The cached token is dropped before the restart, so the next login has to
                        // use Rave credentials or create a new guest account.
                        DeleteCachedAccessToken();
                        RequestManager.SetSessionRequiresRestart(SessionRequiresRestartReason.AccessTokenNotBound);
                        break;

                    case "Unauthorized":
                        RequestManager.SetSessionRequiresRestart(SessionRequiresRestartReason.Unauthorized);
                        break;

                    case "SimModified":
                        RequestManager.SetSessionRequiresRestart(SessionRequiresRestartReason.SimModified);
                        break;

                    // Any other error is passed to the caller unchanged.
                    default:
                        callback_(res_);
                        break;
                }
            }
            else
            {
                // Only successful responses hide the connecting popup here; errors passed on by
                // the default branch leave it as it is.
                UIManager.Instance.HideConnectingPopUp();
                callback_(res_);
            }
        }

        /// <summary>
        /// Opens the configured store URL; it serves as the OK action of the unsupported-client
        /// box.
        /// </summary>
        public void OpenGameAppStorePage()
        {
            Application.OpenURL(CurrentConfig.appStoreURL);
        }

        /// <summary>
        /// Chains guest creation into a full login: once the guest token has been cached, Login
        /// runs again from the start. A failure goes through RunningLocalErrorCheck, which falls
        /// back to the local save when running from local storage.
        /// </summary>
        private void CreateGuestAccount(Action onSuccess, Action<Error> onError)
        {
            CreateGuestAccount(
                token => Login(onSuccess, onError),
                error => RunningLocalErrorCheck(error, onSuccess, onError));
        }

        /// <summary>
        /// Starts the session. With a Rave login it fetches the Rave token asynchronously and then
        /// chooses which credentials to present; without one it uses the cached access token or
        /// creates a guest account first. onSuccess runs after the session and sim have loaded, or
        /// after the local save has loaded in local storage mode.
        /// </summary>
        public void Login(Action onSuccess, Action<Error> onError)
        {
            // Warnings from an earlier session are cleared here, so they are not shown again if
            // this login fails.
            SessionWarningTitle = null;
            SessionWarningMessage = null;
            EnableSessionWarningContinue = true;

            // Both ids and the cached token are read before the asynchronous token call, so the
            // branch below works with the values from the moment Login began.
            if (RaveSocial.IsLoggedIn())
            {
                string raveId = RaveSocial.GetCurrentRaveId();
                string cachedRaveId = GetCachedRaveID();
                string cachedAccessToken = GetCachedAccessToken();

                RaveSocial.GetUserAccessToken(delegate (string raveToken)
                {
                    if (!string.IsNullOrEmpty(raveToken))
                    {
                        // The cached token is sent along when it belongs to the same Rave ID, or
                        // when there is no complete cached pair to conflict with. For example,
                        // cached ID A with current ID A sends A's token, and an empty cached ID
                        // sends whatever token is cached.
                        if (raveId == cachedRaveId
                            || string.IsNullOrEmpty(cachedAccessToken)
                            || string.IsNullOrEmpty(cachedRaveId))
                        {
                            CreateSessionWithRaveCredentials(raveId, raveToken,
                                cachedAccessToken, onSuccess, onError);
                        }
                        else
                        {
                            // Found cached credentials, but Rave ID has
                            // changed... so check for cached Rave ID being
                            // one of the locally available valid Rave
                            // identities that may have changed service; the
                            // server is authoritative on this check.
                            RaveSocial.FetchAllIdentities(delegate (string[] ids)
                            {
                                // The cached Rave ID is not one of this device's identities, so
                                // its token is left out and the session is created from the Rave
                                // credentials alone.
                                if (System.Array.IndexOf(ids, cachedRaveId) == -1)
                                {
                                    CreateSessionWithRaveCredentials(raveId,
                                        raveToken, null, onSuccess, onError);
                                }
                                else
                                {
                                    // The cached ID is still a local identity, so the server is
                                    // asked, without migration, to bind the current Rave account
                                    // to the account behind the cached token.
                                    RegisterRaveAccount(raveId, raveToken,
                                    cachedAccessToken, false,
                                        delegate (string error)
                                        {
                                            // Success and RaveIDMismatch both continue with a
                                            // session created from the Rave credentials only; any
                                            // other error ends the login through onError.
                                            if (string.IsNullOrEmpty(error)
                                                || error == "RaveIDMismatch")
                                            {
                                                CreateSessionWithRaveCredentials(
                                                    raveId, raveToken, null,
                                                        onSuccess, onError);
                                            }
                                            else
                                            {
                                                onError(new Error(error, null, null));
                                            }
                                        });
                                }
                            });
                        }
                        return;
                    }
                    else
                    {
                        // Without a Rave token no session request is made.
                        onError(new Error("RaveGetAccessTokenFailed", null, null));
                    }
                });
            }
            else
            {
                // Only delete cached Rave credentials (if any) when the user
                // is no longer logged on.
                if (!string.IsNullOrEmpty(GetCachedRaveID()))
                {
                    // The cached Rave ID and access token are removed together, so a token
                    // obtained under an earlier Rave login is not reused on the guest path.
                    DeleteCachedRaveID();
                    DeleteCachedAccessToken();
                }

                // A token that remains here belongs to a guest account and is reused. With none, a
                // new guest account is created first.
                var accessToken = GetCachedAccessToken();
                if (String.IsNullOrEmpty(accessToken))
                {
                    CreateGuestAccount(onSuccess, onError);
                }
                else
                {
                    CreateSessionWithRaveCredentials(null, null, accessToken, onSuccess, onError);
                }
            }
        }

        /// <summary>
        /// Looks up user ids for the given Rave IDs, which are sent as one JSON array field. The
        /// callback receives the response's bfids value as an untyped object.
        /// </summary>
        public void ConvertRaveIdsToBFIDs(string[] raveIds, Action<object> callback)
        {
            Request request = CreateSessionRequest("/account/lookup_bfids", RequestCategory.App);

            request.AddField("rave_ids", Json.Serialize(raveIds));

            QueueSessionRequest(request,
                delegate (Response res)
                {
                    callback(Json.GetValue<object>(res.JSONObject, "bfids"));
                });
        }

        #region IAP
        /// <summary>
        /// Asks the server for a purchase ticket. For successful responses, and for errors that
        /// SessionRequestCallback passes on, an error box is shown when needed and then the
        /// callback receives the purchase_ticket value read from the response data.
        /// </summary>
        public void GeneratePurchaseTicket(string productId, Action<string> callback)
        {
            Request request = CreateSessionRequest("/game/generate_purchase_ticket", RequestCategory.App);
            request.AddField("product_id", productId);

            QueueSessionRequest(request,
                delegate (Response res)
                {
                    if (res.IsError)
                    {
                        LocalizedString header = RTSData.LocString("error_title");
                        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly,
                            header, res.ErrorMessage, null, null);
                    }

                    // Guaranteeing that the callback will be invoked even if response is an error
                    // can avoid the purchasing state getting hung
                    callback(Json.GetValue<string>(res.Data, "purchase_ticket"));
                });
        }

        /// <summary>
        /// Verifies a store receipt with the server and reports true or false through callback. In
        /// offline mode it reports success without making a request.
        /// </summary>
        public void VerifyInAppPurchase(string productId, string userId, string transactionId,
            string receipt, Action<bool> callback)
        {
            if (RunOffline)
            {
                OnInAppPurchaseVerified(productId, transactionId, true, callback);
                return;
            }

            Request request = CreateSessionRequest("/game/verify_receipt", RequestCategory.App);
            request.AddField("transaction_id", transactionId);
            request.AddField("product_id", productId);
            request.AddField("receipt", receipt);
            request.AddField("user_id", userId);

            if (BypassIAPVerification)
                request.AddField("debug_session", "1");

            QueueSessionRequest(request,
                delegate (Response res)
                {
                    // InvalidReceipt is a final answer and reports false. Any other passed-on
                    // error shows a box whose OK repeats the whole verification with the same
                    // arguments, so callback is held back until a retry gets a definite result.
                    if (res.IsError && res.ErrorMessage != "InvalidReceipt")
                    {
                        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly,
                            "error_title", "purchase_timeout", () =>
                            {
                                VerifyInAppPurchase(productId, userId, transactionId, receipt, callback);
                            }, null);
                    }
                    else
                    {
                        OnInAppPurchaseVerified(productId, transactionId, !res.IsError, callback);
                    }
                }
            );
        }
        #endregion // IAP
        #region Rave
        /// <summary>
        /// Passes the verification result on to the caller.
        /// </summary>
        void OnInAppPurchaseVerified(string productId, string transactionId, bool verified, Action<bool> callback)
        {
            // Guaranteeing that the callback will be invoked even if response is an error
            // can avoid the purchasing state getting hung
            callback(verified);
        }

        /// <summary>
        /// Binds a Rave account to the account of cachedAccessToken. The callback gets null on
        /// success or an error code otherwise. A missing cached token or Rave token fails before
        /// any request is made.
        /// </summary>
        public void RegisterRaveAccount(string raveUUID, string raveToken,
            string cachedAccessToken, bool migrateAccount, Action<string> callback)
        {
            if (string.IsNullOrEmpty(cachedAccessToken))
            {
                callback("MissingAccessToken");
                return;
            }
            if (string.IsNullOrEmpty(raveToken))
            {
                callback("RaveGetAccessTokenFailed");
                return;
            }

            Request request = new Request(_appUrl + "/account/register_rave_account",
                RequestCategory.App);
            request.AddField("access_token", cachedAccessToken);
            request.AddField("rave_uuid", raveUUID);
            request.AddField("rave_token", raveToken);
            // The migrate field is sent only when migrating, and then as true.
            if (migrateAccount)
            {
                request.AddField("migrate", migrateAccount ? "true" : "false");
            }

            QueueSessionRequest(request,
                delegate (Response res)
                {
                    if (res.IsError)
                    {
                        // Without migration, an existing binding means both accounts hold game
                        // state, so the player is asked which one to keep instead of the call
                        // failing.
                        if (res.ErrorMessage == "ExistingRaveBinding"
                            && !migrateAccount)
                        {
                            // We don't have a message box with an
                            // additional cancel action available here, so
                            // use a two step handling instead... ask to
                            // choose the user to use, or else offer an ok
                            // button to take the server side state and
                            // another opportunity to decide on what state
                            // to keep on cancel.
                            Console.WriteLine(
                                    "Response JSON: \n" +
                                        Json.Serialize(res.JSONObject));
                            long[] ranks = Json.GetValueAsArray<long>(
                                res.JSONObject, "ranks");
                            // Ranks are read only when at least two are present. ranks [12, 3]
                            // gives syncRank 12 and continueRank 3, while a missing or one-entry
                            // array gives -1 for both.
                            int syncRank = (ranks == null || ranks.Length < 2)
                                ? -1 : (int)ranks[0];
                            int continueRank = (ranks == null ||
                                ranks.Length < 2)
                                ? -1 : (int)ranks[1];
                            ChooseGameState(syncRank, continueRank, raveUUID,
                                raveToken, cachedAccessToken, callback);
                        }
                        else
                        {
                            callback(res.ErrorMessage);
                        }
                    }
                    else
                    {
                        callback(null);
                    }
                }
            );
        }

        /// <summary>
        /// Loops through dialogs until the player confirms a choice, with disableHardwareBackButton
        /// set on every box. Confirming the synced state reports null, so the caller continues with
        /// the server's account. Confirming the local state repeats the registration with migration
        /// enabled. Answering No on either confirmation starts the choice over.
        /// </summary>
        private void ChooseGameState(
            int syncRank, int continueRank,
            string raveUUID, string raveToken,
            string cachedAccessToken,
            Action<string> callback)
        {
            // First box: OK picks the synced state and the cancel button, labelled for local
            // state, picks the local one. Either choice leads to its own confirmation box.
            UIManager.Instance.ShowMessageBox(new MessageBox.SetupState(true)
            {
                btnState = MessageBox.ButtonState.CheckAndX,
                title = BuiltInStrings.Instance.APP_NAME,
                message = string.Format(
                    BuiltInStrings.Instance.GAMESTATE_ALREADY_EXISTS,
                    syncRank, continueRank),
                okLabel = BuiltInStrings.Instance.BUTTON_USE_SYNCED,
                cancelLabel = BuiltInStrings.Instance.BUTTON_USE_LOCAL,
                disableHardwareBackButton = true,
                okCb = delegate
                {
                    UIManager.Instance.ShowMessageBox(new MessageBox.SetupState(true)
                    {
                        btnState = MessageBox.ButtonState.CheckAndX,
                        title = BuiltInStrings.Instance.APP_NAME,
                        message = string.Format(
                            BuiltInStrings.Instance.GAMESTATE_SYNC_CONFIRM,
                            syncRank),
                        okLabel = BuiltInStrings.Instance.BUTTON_YES,
                        cancelLabel = BuiltInStrings.Instance.BUTTON_NO,
                        disableHardwareBackButton = true,
                        okCb = delegate ()
                        {
                            callback(null);
                        },
                        cancelCb = delegate ()
                        {
                            // Declining the confirmation goes back to the first choice with the
                            // same ranks.
                            ChooseGameState(syncRank, continueRank, raveUUID,
                                raveToken, cachedAccessToken, callback);
                        }
                    });
                },
                cancelCb = delegate ()
                {
                    UIManager.Instance.ShowMessageBox(new MessageBox.SetupState(true)
                    {
                        btnState = MessageBox.ButtonState.CheckAndX,
                        title = BuiltInStrings.Instance.APP_NAME,
                        message = string.Format(
                            BuiltInStrings.Instance.GAMESTATE_CONTINUE_CONFIRM,
                            syncRank, continueRank),
                        okLabel = BuiltInStrings.Instance.BUTTON_YES,
                        cancelLabel = BuiltInStrings.Instance.BUTTON_NO,
                        disableHardwareBackButton = true,
                        okCb = delegate ()
                        {
                            // Keeping local state repeats the registration with migrate true. If
                            // ExistingRaveBinding comes back again, it goes straight to callback,
                            // because the dialog branch requires migrateAccount to be false.
                            RegisterRaveAccount(raveUUID, raveToken,
                                cachedAccessToken, true, callback);
                        },
                        cancelCb = delegate ()
                        {
                            ChooseGameState(syncRank, continueRank, raveUUID,
                                raveToken, cachedAccessToken, callback);
                        }
                    });
                }
            });
        }
        #endregion
        /// <summary>
        /// Error fallback for guest and session creation. In local storage mode the error is
        /// dropped and slot 0 is loaded from PlayerPrefs; otherwise the error reaches onError.
        /// </summary>
        private void RunningLocalErrorCheck(Error error, Action onSuccess, Action<Error> onError)
        {
            if (mRunningFromLocalStorage)
            {
                LoadPlayerDataFromPlayerPrefs(0, onSuccess);
            }
            else
            {
                onError(error);
            }
        }

        #region Access Tokens
        /// <summary>
        /// The token helpers use the config-specific key. GetCachedAccessToken passes null as the
        /// default, so it returns null when nothing is stored.
        /// </summary>
        public static void DeleteCachedAccessToken()
        {
            PlayerPrefs.DeleteKey(CachedTokenKey);
        }

        public static string GetCachedAccessToken()
        {
            return PlayerPrefs.GetString(CachedTokenKey, null);
        }

        public static void SetCachedAccessToken(string token)
        {
            PlayerPrefs.SetString(CachedTokenKey, token);
        }
        #endregion // Access Tokens

        #region Rave IDs
        public static void DeleteCachedRaveID()
        {
            PlayerPrefs.DeleteKey(CachedRaveIDKey);
        }

        /// <summary>
        /// Uses the single-argument GetString, so a missing key gives PlayerPrefs' own default
        /// rather than the null used for tokens. Login tests the result with IsNullOrEmpty.
        /// </summary>
        public static string GetCachedRaveID()
        {
            return PlayerPrefs.GetString(CachedRaveIDKey);
        }

        public static void SetCachedRaveID(string raveID)
        {
            PlayerPrefs.SetString(CachedRaveIDKey, raveID);
        }
        #endregion // Rave IDs

        /// <summary>
        /// Requests a new guest account. The request carries session fields but no tokens, since no
        /// session exists yet.
        /// </summary>
        private void CreateGuestAccount(
            Action<string> onSuccess, Action<Error> onError)
        {
            Request req = new Request(_appUrl + "/account/create_guest_account",
                RequestCategory.App);
            QueueSessionRequest(req,
                delegate (Response res)
                {
                    CreateGuestAccountCallback(res, onSuccess, onError);
                }
            );
        }

        /// <summary>
        /// Validates the guest response: it must be a JSON object with a string access_token. The
        /// token is cached and the response dispatched to inspectors before onSuccess runs. Either
        /// callback may be null.
        /// </summary>
        private void CreateGuestAccountCallback(
            Response res, Action<string> onSuccess, Action<Error> onError)
        {
            if (res.IsError)
            {
                Error error = new Error(res, "CreateGuestAccountCallback", null);
                if (onError != null)
                {
                    onError(error);
                }
            }
            else
            {
                if (res.JSONObject == null)
                {
                    Error error = new Error(
                        "response not valid JSON object.",
                        "CreateGuestAccountCallback", null);
                    if (onError != null)
                    {
                        onError(error);
                    }
                    return;
                }

                object tokenObj;
                string token;
                // Fails both when the key is absent and when its value is not a string.
                if (!res.JSONObject.TryGetValue("access_token", out tokenObj) ||
                    !((token = tokenObj as string) != null))
                {
                    Error error = new Error(
                        "response missing token ('access_token').",
                        "CreateGuestAccountCallback", null);
                    if (onError != null)
                    {
                        onError(error);
                    }
                    return;
                }
                // Caching the token first means the Login call that follows finds it.
                SetCachedAccessToken(token);
                DispatchToResponseInspectors(res);

                if (onSuccess != null)
                {
                    onSuccess(token);
                }
            }
        }

        /// <summary>
        /// Creates the game session. The Rave UUID and token are sent only as a pair, and the
        /// access token only when non-empty, so Login can present either credential, both, or the
        /// pair alone.
        /// </summary>
        private void CreateSessionWithRaveCredentials(string raveUUID,
            string raveToken, string accessToken,
            Action onSuccess, Action<Error> onError)
        {
            Request req = new Request(_appUrl + "/game/create_session",
                RequestCategory.Sim);

            req.AddField("verify_state", string.Empty);
            AddDeviceInfo(req);

            // Minutes that local time is behind UTC: UTC+2 gives -120 and UTC-5 gives 300. The two
            // clock reads are separate calls, and the cast truncates toward zero.
            int tzOffset = (int)(DateTime.UtcNow - DateTime.Now).TotalMinutes;
            req.AddField("tz_offset", tzOffset.ToString());

            // apply the current accessToken to the create_session request;
            // the server really only uses this when the provided raveUUID
            // and raveToken credentials don't lead to a user account.
            if (!string.IsNullOrEmpty(accessToken))
            {
                req.AddField("access_token", accessToken);
            }

            if (!string.IsNullOrEmpty(raveUUID) && !string.IsNullOrEmpty(raveToken))
            {
                req.AddField("rave_uuid", raveUUID);
                req.AddField("rave_token", raveToken);
            }

            QueueSessionRequest(req,
                delegate (Response res)
                {
                    // The credentials are cached before the result is checked, even on error. The
                    // access token falls back to the one that was sent when the response has no
                    // access_token.
                    SetCachedRaveID(raveUUID);
                    SetCachedAccessToken(Json.GetValue<string>(
                        res.JSONObject, "access_token") ?? accessToken);
                    CreateSessionCallback(res, onSuccess, onError);
                }
            );
        }

        /// <summary>
        /// Handles the create_session response. Rave binding errors fall back to a guest account,
        /// and other errors fall back to the local save or onError. On success it applies server
        /// settings, the clock offset, chat, the session id and the user id, then loads the sim
        /// either from PlayerPrefs or from the response's game state once the protodata has been
        /// fetched.
        /// </summary>
        private void CreateSessionCallback(Response res, Action onSuccess, Action<Error> onError)
        {
            if (res.IsError)
            {
                // These codes mean the Rave credentials do not lead to a usable account, so a
                // guest account is created and the login starts over.
                switch (res.ErrorMessage)
                {
                    case "UnknownRaveUUID":
                    case "ExistingRaveBinding":
                    case "RaveIDMismatch":
                        CreateGuestAccount(onSuccess, onError);
                        break;
                    default:
                        Error error = new Error(res, "CreateSessionCallback", null);
                        RunningLocalErrorCheck(error, onSuccess, onError);
                        break;
                }
            }
            else
            {
                // Each required read below calls onError and returns on failure, so later fields
                // are processed only when the earlier ones were valid.
                if (!res.VerifyJsonObject("CreateSessionCallback", onError))
                    return;

                // Server configurations
                object obj;
                // Optional server overrides; a missing value keeps the current setting. For
                // example, queue_size 25 replaces 10, while a missing send_interval_secs keeps 10
                // seconds.
                if (res.JSONObject.TryGetValue("config", out obj) &&
                    obj is Dictionary<string, object>)
                {
                    var config = (obj as Dictionary<string, object>);
                    _maxQueueSize = config.GetOrDefaultAs("queue_size", _maxQueueSize);
                    double secs = config.GetOrDefaultAs("send_interval_secs",
                        (double)_maxSendInterval.TotalSeconds);
                    _maxSendInterval = TimeSpan.FromSeconds(secs);
                }

                // Check if the debug session flag is set
                if (res.JSONObject.TryGetValue("enable_debug_session", out obj) &&
                    obj is bool)
                {
                    // This is a static, so it affects every simulation in the process.
                    RTSSimulation.DebugEnv = (bool)obj;
                }

                // Server time
                string serverTicksString = string.Empty;
                // Server time is required and arrives as a string of ticks; it is parsed further
                // down.
                if (!res.TryGetObject<string>("CreateSessionCallback", onError,
                    ref serverTicksString, "now_ticks", "server time", true))
                    return;

                // Chat server
                object chatObj = null;
                string chatUrl = string.Empty;
                int chatChannel = 0;
                // Chat settings are optional, and no error callback is passed for them. The
                // channel arrives as a JSON integer read as a long and narrowed to int, so chan 3
                // gives channel 3.
                if (res.TryGetObject<object>("CreateSessionCallback", null,
                    ref chatObj, "chat", "chat server url", false))
                {
                    var chat = chatObj as Dictionary<string, object>;
                    object chatValue;
                    if (chat.TryGetValue("url", out chatValue))
                    {
                        chatUrl = chatValue as string;
                    }
                    if (chat.TryGetValue("chan", out chatValue))
                    {
                        chatChannel = (int)(long)chatValue;
                    }
                }
                // Overwrites the chat URL read from config, with an empty string when the response
                // has no chat url.
                _chatUrl = chatUrl;
                _chatGlobalChannel = chatChannel;

                long serverTicks;
                // A tick string that is not a valid long ends the session setup.
                if (!long.TryParse(serverTicksString, out serverTicks))
                {
                    Error error = new Error("failed parsing server time",
                        "CreateSessionCallback", null);
                    if (onError != null)
                    {
                        onError(error);
                    }
                    return;
                }
                // Positive when the device clock is ahead of the server; Now subtracts it.
                ServerSyncTimeTickAdjust = DateTime.UtcNow.Ticks - serverTicks;

                // Session token
                string sessionToken = string.Empty;
                if (!res.TryGetObject<string>("CreateSessionCallback", onError,
                    ref sessionToken, "session_token", "session id", true))
                    return;

                // From here on IsSessionValid is true, even if a later required field fails.
                SessionID = sessionToken;

                // BFID
                if (!res.TryGetValue("CreateSessionCallback", onError,
                    ref _bfid, "bfid", "user bfid", true))
                    return;

                // Stored on Response's static field, so later responses have the user id.
                Response.BFID = BFID;

                // Once a session exists, the response errors saved by RequestManager are fetched
                // and logged.
                var responseErrors = RequestManager.GetSavedResponseErrors(true);
                if (responseErrors != null)
                {
                    var json = RequestManager.ToJsonData(responseErrors, false, true);
                    if (!string.IsNullOrEmpty(json))
                        Debug.LogFormat("RequestManager.GetSavedResponseErrors:\n{0}", json);
                }

                // Client metrics
                mClientMetricsNextUploadTime = DateTime.UtcNow + mClientMetricsUploadInterval;
                // The server log level is clamped so that values above Verbose become Verbose and
                // values below None become None. A missing or non-integer value turns metrics off.
                if (!res.JSONObject.TryGetValue("log_level", out obj) || !(obj is long))
                {
                    ClientMetrics.LogLevel = TimedMetricTracker.LogLevels.None;
                }
                else
                {
                    var level = (TimedMetricTracker.LogLevels)(long)obj;
                    level = level > TimedMetricTracker.LogLevels.Verbose ? TimedMetricTracker.LogLevels.Verbose : level < TimedMetricTracker.LogLevels.None ? TimedMetricTracker.LogLevels.None : level;
                    ClientMetrics.LogLevel = level;
                }
                // Without a metrics session id, metrics are turned off whatever level was read
                // above.
                if (res.JSONObject.TryGetValue("sid", out obj) && obj is string)
                {
                    ClientMetrics.SessionID = (string)obj;
                }
                else
                {
                    ClientMetrics.SessionID = null;
                    ClientMetrics.LogLevel = TimedMetricTracker.LogLevels.None;
                }

                // In local storage mode the server's game state is not read, and slot 0 from
                // PlayerPrefs becomes the sim.
                if (RunningFromLocalStorage)
                {
                    LoadPlayerDataFromPlayerPrefs(0, onSuccess);
                }
                else
                {
                    // User state response data
                    string base64playerState = null;
                    // Player state is required, but LoadSim deserializes it only after the
                    // protodata has loaded.
                    if (!res.TryGetObject<string>("CreateSessionCallback", onError,
                        ref base64playerState, "game_state", "player state", true))
                        return;

                    // Asset url
                    AssetUrlBase = Json.GetValue<string>(res.JSONObject, "asset_url_base");
                    // AssetManager needs the base URL before it can build any asset URL; without
                    // it the setup fails.
                    AssetManager.AssetUrlBase = AssetUrlBase;
                    if (AssetManager.AssetUrlBase == null)
                    {
                        Error error = new Error(
                            String.Format("response missing 'asset_url_base'"),
                            "CreateSessionCallback");
                        if (onError != null)
                        {
                            onError(error);
                        }
                        return;
                    }

                    // Filled by the asset callback and read by the wait callback below; both
                    // closures share this variable.
                    MemoryStream protoData_app = null;
                    var assetRequests = new List<IAssetRequest>();

                    // ProtodataApp version
                    mProtodataAppVersion = null;
                    if (!res.TryGetObject<string>("CreateSessionCallback", onError,
                        ref mProtodataAppVersion, "protodata_app_version",
                        "protodata app version", true))
                        return;

                    // Get the protodata version from config to enable the
                    // development user to control what local protodata is
                    // used; the server may be setup to serve the default
                    // local from production persistently, that associated
                    // asset key to the local hash version will be updated to
                    // only ever match the local version on production
                    // builds.
                    String localProtodataVersion = LocalProtoDataVersion;

                    // When the bundled protodata matches the server's version, the local
                    // protoData_app asset is used; otherwise the asset is fetched by its hash URL.
                    string eventDataHandle =
                        (localProtodataVersion == ProtodataAppVersion
                        ? "protoData_app"
                            : AssetManager.AssetUrlForHash(
                                ProtodataAppVersion));
                    assetRequests.Add(AssetManager.RequestAsset(
                            eventDataHandle,
                        delegate (IAssetRequest<byte[]> assetRequest)
                        {
                            // Only a delivered asset removes its request from the list. The wait
                            // callback treats an empty list as the sign that the asset arrived.
                            if (assetRequest.asset != null)
                            {
                                AssetManager.CacheDownloadedAsset(assetRequest,
                                    assetRequest.asset, null);
                                assetRequests.Remove(assetRequest);
                                protoData_app = new MemoryStream(assetRequest.asset);
                            }
                        }));

                    // A config value overrides the server's manifest version.
                    AssetManifestVersion =
                        CurrentConfig
                        .GetValue<string>("assetManifestVersion", null) ??
                    Json.GetValue<string>(res.JSONObject, "asset_manifest_version");
                    var sessionWarningMessageKey =
                        Json.GetValue<string>(res.JSONObject, "session_warning_message");
                    var sessionWarningTitleKey =
                        Json.GetValue<string>(res.JSONObject, "session_warning_title");
                    // The warning values are captured now and applied only after the sim has
                    // loaded.
                    var sessionWarningEnableContinue =
                        Json.GetValue<bool>(res.JSONObject, "session_warning_continue", true);

                    int numRemoteAssetsRequested = 0;
                    Stopwatch downloadTimer = Stopwatch.StartNew();
                    // Counts requests that really download, so a locally available asset shows no
                    // loading bar. Only one asset is requested here, so the count is 0 or 1.
                    for (int i = 0; i < assetRequests.Count; i++)
                    {
                        var reqInstance = assetRequests[i] as AssetRequestInstance<byte[]>;
                        if (reqInstance != null)
                        {
                            var wwwReq = reqInstance.parent as WWWAssetRequest<byte[]>;
                            if (wwwReq != null && wwwReq.isRemoteRequest)
                            {
                                ++numRemoteAssetsRequested;
                            }
                        }
                    }

                    if (numRemoteAssetsRequested > 0)
                    {
                        Stats.StatsTracking.LogContentDownloadBegin(
                            StatsTracking.DownloadType.Protodata, null);

                        float nextProgressRefresh = 0;
                        float downloadProgress = 0;
                        // Progress is recomputed at most every 0.1 seconds. Requests still in the
                        // list add their own progress and each finished one counts as 1. With 2
                        // remote requests, one done and one at 0.4, progress is (0.4 + 1) / 2 =
                        // 0.7.
                        LoadingBar.Setup(() =>
                        {
                            if (Time.realtimeSinceStartup >= nextProgressRefresh)
                            {
                                nextProgressRefresh = Time.realtimeSinceStartup + .1f;
                                int numLoading = 0;
                                float progress = 0;

                                for (int i = 0; i < assetRequests.Count; i++)
                                {
                                    var reqInstance = assetRequests[i] as AssetRequestInstance<byte[]>;
                                    if (reqInstance != null)
                                    {
                                        var wwwReq = reqInstance.parent as WWWAssetRequest<byte[]>;
                                        if (wwwReq != null && wwwReq.isRemoteRequest)
                                        {
                                            ++numLoading;
                                            progress += wwwReq.progress;
                                        }
                                    }
                                }
                                progress += (numRemoteAssetsRequested - numLoading);
                                downloadProgress = progress / numRemoteAssetsRequested;
                            }
                            return downloadProgress;
                        },
                        () => BuiltInStrings.Instance.DOWNLOAD_PROTODATA_STATUS_MESSAGE);
                    }

                    // Protodata request; block the containing modal... at
                    // least the finished file ought to be cached for next
                    // time.
                    AssetManager.WaitForAssets(assetRequests.ToArray(), true,
                        delegate (MultiAssetRequest multiRequest)
                        {
                            // An empty list means the protodata arrived; otherwise the setup fails
                            // through onError.
                            if (assetRequests.Count == 0)
                            {
                                if (numRemoteAssetsRequested > 0)
                                {
                                    Stats.StatsTracking.LogContentDownloadComplete(
                                        StatsTracking.DownloadType.Protodata,
                                        null, downloadTimer.Elapsed);
                                    // The bar is set to complete before deserialization starts.
                                    LoadingBar.Setup(() => 1,
                                    () => BuiltInStrings.Instance.DOWNLOAD_PROTODATA_STATUS_MESSAGE);
                                }
                                Error error = null;
                                try
                                {
                                    // A deserialization failure is logged and turned into onError
                                    // instead of escaping the asset callback.
                                    RTSData.LoadedData =
                                        RTSData.DeserializeFromBytes(protoData_app);
                                }
                                catch (Exception e)
                                {
                                    error = new Error("Failed to deserialize protodata", "CreateSessionCallback", e);
                                    Debug.LogException(e);
                                }

                                if (error != null)
                                {
                                    if (onError != null)
                                    {
                                        onError(error);
                                    }
                                }
                                else
                                {
                                    // LoadSim reports its own errors. The warnings and onSuccess
                                    // follow only when it succeeds.
                                    if (LoadSim(base64playerState, onError))
                                    {
                                        SessionWarningTitle =
                                            string.IsNullOrEmpty(sessionWarningTitleKey) ?
                                                null : sessionWarningTitleKey;
                                        SessionWarningMessage =
                                            string.IsNullOrEmpty(sessionWarningMessageKey) ?
                                                null : sessionWarningMessageKey;
                                        EnableSessionWarningContinue =
                                            sessionWarningEnableContinue;

                                        onSuccess();
                                    }
                                }
                            }
                            else
                            {
                                Error error = new Error(
                                    "Unable to load asset manifest/protodata",
                                      "CreateSessionCallback");
                                if (onError != null)
                                {
                                    onError(error);
                                }
                            }
                        });
                }
                // Runs right after the asset wait has started, so inspectors can see this response
                // before onSuccess fires.
                DispatchToResponseInspectors(res);
            }
        }

        /// <summary>
        /// Replaces the current sim with one deserialized from base64 state and stamps it with the
        /// server's protodata version. When deserialization throws, it reports to onError if one is
        /// given and returns false, and the previous sim stays.
        /// </summary>
        private bool LoadSim(string base64playerState, Action<Error> onError)
        {
            try
            {
                Sim = RTSBuilderSim.Deserialize(base64playerState);
                if (Sim != null)
                {
                    Sim.ProtoDataVersion = ProtodataAppVersion;
                }
                return true;
            }
            catch (Exception e)
            {
                Error error = new Error("Failed deserializing player state.\n" +
                    e.ToString());
                if (onError != null)
                {
                    onError(error);
                }
                return false;
            }
        }

        /// <summary>
        /// Writes the sim to PlayerPrefs slot 0 in local storage mode; outside that mode it does
        /// nothing.
        /// </summary>
        public void SavePlayerState()
        {
            if (mRunningFromLocalStorage)
            {
                if (Sim != null)
                {
                    SavePlayerDataToPlayerPrefs(Sim, 0);
                }
            }
        }

        /// <summary>
        /// Sends serialized commands to one of three simulate endpoints. It adds the protodata
        /// version, an optional force flag and each caller field whose key and value are both
        /// non-null.
        /// </summary>
        private void UploadCommands(string commands, bool requiresGuildWar,
            bool serverFirstCommand, Dictionary<string, string> requestFields,
            Action<Response> onSuccess, Action<Error> onError, bool force = false)
        {
            string url;
            // Server-first takes priority over guild war, so a server-first guild war command goes
            // to /game/simulate/server.
            if (serverFirstCommand)
            {
                url = "/game/simulate/server";
            }
            else if (requiresGuildWar)
            {
                url = "/game/guild/war_simulate";
            }
            else
            {
                url = "/game/simulate";
            }

            Request request = CreateSessionRequest(url, RequestCategory.Sim);

            // Always send  protodata_app_version
            if (ProtodataAppVersion.IsNullOrEmpty())
            {
                Debug.LogError("ProtodataAppVersion is null or empty, " +
                    "simulate request will not contain a protodata_app_version field");
            }
            else
            {
                request.AddField("protodata_app_version", ProtodataAppVersion);
            }

            // ProcessCommandNow and ProcessServerFirstCommandInternal both pass false, so these
            // paths do not send the force field.
            if (force)
            {
                request.AddField("force", "true");
            }
            foreach (KeyValuePair<string, string> req in requestFields)
            {
                if (req.Key != null && req.Value != null)
                {
                    request.AddField(req.Key, req.Value);
                }
            }

            // Added after the caller fields.
            request.AddField("commands", commands);

            QueueSessionRequest(request,
                delegate (Response res)
                {
                    UploadCommandsCallback(res, onSuccess, onError);
                });
        }

        /// <summary>
        /// SharedState errors are treated as success. On success, inspectors see the response
        /// first, then onSuccess_ runs, then any CommandResultCallbacks whose key appears in the
        /// response data; each of those runs once and is removed.
        /// </summary>
        private void UploadCommandsCallback(Response res_, Action<Response> onSuccess_,
            Action<Error> onError_)
        {
            // Other errors raise an assert with the response text before onError_ runs.
            if (res_.IsError && res_.Error != Response.ErrorType.SharedState)
            {
                Error error = new Error(res_, "in " + res_.Request.URL);
                BFDebug.AssertWithException(res_.ToString(), null, false);
                if (onError_ != null)
                {
                    onError_(error);
                }
            }
            else
            {
                // Dispatch all cached fields to any registered inspectors.
                DispatchToResponseInspectors(res_);

                if (onSuccess_ != null)
                {
                    onSuccess_(res_);
                }

                // Execute all results available from this request's response.
                if (res_ != null && res_.Data != null && res_.Data is Dictionary<string, object>)
                {
                    Dictionary<string, object> resultsTable = res_.Data as Dictionary<string, object>;
                    foreach (KeyValuePair<string, object> pair in resultsTable)
                    {
                        // A result key without a registered callback is skipped, and a callback
                        // whose key never arrives stays registered.
                        if (CommandResultCallbacks.ContainsKey(pair.Key))
                        {
                            CommandResultCallbacks[pair.Key](pair.Value);
                            CommandResultCallbacks.Remove(pair.Key);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Renames the player. Without a session the name is set locally and success is reported.
        /// With a session the local name changes only after the server accepts it, and server
        /// errors are mapped to unacceptable, taken or error.
        /// </summary>
        public void SetPlayerName(string proposedName_, Action onSuccess_, Action<String> onError_)
        {
            if (!IsSessionValid)
            {
                Sim.Player.Name=proposedName_;
                if (onSuccess_ != null)
                {
                    onSuccess_();
                }
                return;
            }

            Request req = CreateSessionRequest("/game/player/setname", RequestCategory.Player);
            req.AddField("name", proposedName_);
            QueueSessionRequest(req,
                delegate(Response res)
                {
                    if (res.IsError)
                    {
                        if (res.ErrorMessage == "unacceptable")
                            onError_("unacceptable");
                        else if (res.ErrorMessage == "taken")
                            onError_("taken");
                        else
                            onError_("error");
                    }
                    else
                    {
                        // Publishing happens after onSuccess_, so observers see the new name only
                        // once the caller has been told.
                        Sim.Player.Name = proposedName_;
                        onSuccess_();
                        // Update other clients that might be observing us.
                        Sim.PublishSocialState();
                    }
                }
            );
        }

        /// <summary>
        /// Adds the device model and OS, falling back to the machine name and Environment.OSVersion
        /// when Unity reports empty values.
        /// </summary>
        public void AddDeviceInfo(Request req)
        {
            string model = SystemInfo.deviceModel;
            string os = SystemInfo.operatingSystem;
            if (model.IsNullOrEmpty())
            {
                model = System.Environment.MachineName;
            }
            if (os.IsNullOrEmpty())
            {
                os = System.Environment.OSVersion + "";
            }
            req.AddField("device_model", model);
            req.AddField("device_os", os);
        }

        /// <summary>
        /// The hash of the last reported exception is kept in PlayerPrefs, so the duplicate check
        /// in SendClientException survives restarts.
        /// </summary>
        private const string sLastExceptionPlayerPrefToken = "BFLastExceptionHash";

        /// <summary>
        /// Null when nothing has been recorded; assigning null deletes the key.
        /// </summary>
        private int? LastExceptionHash
        {
            get {
                if (!PlayerPrefs.HasKey(sLastExceptionPlayerPrefToken))
                    return null;
                return PlayerPrefs.GetInt(sLastExceptionPlayerPrefToken);
            }
            set
            {
                if (value == null)
                    PlayerPrefs.DeleteKey(sLastExceptionPlayerPrefToken);
                else
                    PlayerPrefs.SetInt(sLastExceptionPlayerPrefToken, (int)value);
            }
        }

        /// <summary>
        /// Adds app memory and free OS memory to info, creating the dictionary when it is null, and
        /// sends it as a perf event. A dictionary passed in by the caller is modified.
        /// </summary>
        public void SendClientPerfEvent(string eventName, Dictionary<string, object> info = null)
        {
            info = info ?? new Dictionary<string, object>();
            info["mem_app"] = BFNativeAppUtility.GetUsedOSMemory();
            info["mem_os_free"] = BFNativeAppUtility.GetFreeOSMemory();
            SendClientEvent("perf", eventName, info);
        }

        /// <summary>
        /// Fire-and-forget event report. Without a session it returns silently. It uses
        /// StartNonQueuedRequest instead of the queue, so SessionRequestCallback does not see the
        /// response, and failures are only logged.
        /// </summary>
        public void SendClientEvent(string category, string eventName, Dictionary<string, object> info = null)
        {
            if (SessionID.IsNullOrEmpty()) return;

            Request request = CreateSessionRequest("/game/clientevent", RequestCategory.App);
            AddSessionFields(request);
            AddDeviceInfo(request);

            // A null info is sent as an empty JSON object.
            String infoString = Json.Serialize(info ?? new Dictionary<string, object>());
            request.AddField("json", infoString);
            request.AddField("cat", category);
            request.AddField("type", eventName);
            RequestManager.StartNonQueuedRequest(request,
                delegate (Response res)
                {
                    if (res.IsError)
                    {
                        Debug.Log(new Error(res, "SendClientEvent"));
                    }
                }
            );
        }
        /// <summary>
        /// Send exception to back end.
        /// The same exception is not sent twice in a row.
        /// </summary>
        /// <param name="code">Correlation code; when empty or "0" one is generated
        /// from the BFID and the exception text.</param>
        /// <param name="exception">Exception text.</param>
        /// <param name="simState">Optional: the player's base64 sim state, which is not persisted on clients.
        /// If not provided, server will use last game state received in client request.</param>
        /// <param name="uxState">Optional: UX state. This is intended for session persistence upon exception.
        /// It is not used in diagnosing the exception.</param>
        /// <param name="replayStream">Optional: BuilderSimReplay.DiagnosticStream associated with this exception.</param>
        /// <param name="recordedLogs">Optional: recorded log lines sent along with the exception.</param>
        public bool SendClientException(string code, string exception,
            string simState = null, string uxState = null, string replayStream = null,
            List<string> recordedLogs = null)
        {
            // The result is true only when a request was started. Without a session, or for a
            // repeat of the last reported text, nothing is sent.
            bool clientExceptionSent = false;
            int currentExceptionHash = exception.GetDeterministicHashCode();
            int? lastExceptionHash = LastExceptionHash;

            /* Wait until player session exists */
            if (IsSessionValid && (!lastExceptionHash.HasValue || lastExceptionHash.Value != currentExceptionHash))
            {
                // A missing code is derived from BFID and the text as eight uppercase hex digits
                // of their concatenation's hash, so the same exception from the same user always
                // gets the same code.
                if (String.IsNullOrEmpty(code) || code == "0")
                {
                    code = (BFID + exception).GetDeterministicHashCode().ToString("X8");
                }

                // The hash is recorded before sending, so a failed send still blocks the same text
                // next time. Only immediate repeats are suppressed, because any other reported
                // exception replaces the hash.
                LastExceptionHash = currentExceptionHash;

                Request request = CreateSessionRequest("/game/client_exception", RequestCategory.App);
                AddSessionFields(request);
                AddDeviceInfo(request);

                request.AddField("exception", exception);
                request.AddField("cor", code);
                if (!String.IsNullOrEmpty(simState))
                {
                    request.AddField("sim", simState);
                }

                if (!String.IsNullOrEmpty(uxState))
                {
                    request.AddField("ux", uxState);
                }

                if (!String.IsNullOrEmpty(replayStream))
                {
                    request.AddField("replay", replayStream);
                }
                if (recordedLogs != null && recordedLogs.Count > 0)
                {
                    request.AddField("recordedLogs", recordedLogs.Join("\n\n"));
                }

                request.AddField("editor", "false");

                request.AddField("mono_heap_used", BFNativeAppUtility.GetMonoHeapUsedSize().ToString());
                request.AddField("mono_heap_reserved", BFNativeAppUtility.GetMonoHeapReservedSize().ToString());

                RequestManager.StartNonQueuedRequest(request,
                    delegate (Response res)
                    {
                        if (res.IsError)
                        {
                            Debug.Log(new Error(res, "SendClientException"));
                        }
                    }
                );
                clientExceptionSent = true;
            }
            return clientExceptionSent;
        }

        private void LogServerError(string endpoint_, string error_)
        {
        }

        #region Battles

        /// <summary>
        /// Static, so the viewed PvP opponents are shared by every session in the process; this
        /// class only adds to the list.
        /// </summary>
        public static List<long> mPvpOpponentsViewed = new List<long>();

        public void AddOpponentToExclude(long bfid)
        {
            mPvpOpponentsViewed.Add(bfid);
        }

        /// <summary>
        /// Formats the ids as a bracketed list, so ids 5 and 9 give [5, 9]. Returns null when the
        /// list is empty.
        /// </summary>
        private string GetExcludeOpponentsString()
        {
            if (mPvpOpponentsViewed == null || mPvpOpponentsViewed.Count < 1)
                return null;

            String result = "[";
            bool firstItem = true;
            foreach (long id in mPvpOpponentsViewed)
            {
                if (firstItem)
                {
                    result += id;
                }
                else
                {
                    result += ", " + id;
                }
                firstItem = false;
            }
            result += "]";
            return result;
        }

        /// <summary>
        /// Without a session it returns without calling either callback. Otherwise the opponent
        /// search runs as a builder command through the UX manager.
        /// </summary>
        public void GetPVPOpponent(Action<Response> onSuccess = null, Action<Response> onError = null)
        {
            // Can't do anything without a session
            if (!IsSessionValid)
                return;

            Anvil.Anvil.UxManager.ProcessBuilderCommand(new FindPVPOpponentCommand(), onSuccess, onError);
        }

        /// <summary>
        /// Without a session onSuccess runs at once. Otherwise the player's attack records are
        /// fetched and merged into the sim.
        /// </summary>
        public void GetPendingAttackRecords(Action onSuccess = null, Action<Error> onError = null)
        {
            if (!IsSessionValid)
            {
                if (onSuccess != null)
                {
                    onSuccess();
                }
                return;
            }
            // Sends the sim player's id rather than BFID.
            Request request = CreateSessionRequest("/game/attacks/get", RequestCategory.Player);
            request.AddField("bfid", Sim.Player.BFID.ToString());
            QueueSessionRequest(request,
                delegate (Response res)
                {
                    GetPendingAttackRecordsCallback(res, onSuccess, onError);
                }
            );
        }

        /// <summary>
        /// Errors other than transport errors are also passed to LogServerError, and every error
        /// reaches onError.
        /// </summary>
        private void GetPendingAttackRecordsCallback(Response res, Action onSuccess, Action<Error> onError)
        {
            if (res.IsError)
            {
                // Transport errors are caught in the RequestManager. So, it is a distracting
                // distraction to notify the server about what it already knows.
                if (res.Error != Response.ErrorType.Transport)
                {
                    LogServerError("GetPendingAttackRecords", res.ErrorMessage);
                }

                Error error = new Error(res, "GetPendingAttackRecords");
                if (onError != null)
                {
                    onError(error);
                }
            }
            else
            {
                // ATTACK RECORDS
                bool shouldPublishPvpState = Sim.AppendAttackRecordsFromServer(res.JSONObject);
                // onSuccess runs only when the merge reports that PvP state should be published;
                // otherwise neither callback runs.
                if (shouldPublishPvpState && onSuccess != null)
                {
                    onSuccess();
                }
            }
        }

        #endregion // Battles

        /// <summary>
        /// Request list of top players
        /// </summary>
        public void GetLeaderboard(Action<object> onSuccess = null, Action<Error> onError = null)
        {
            // Can't do anything without a session
            if (!IsSessionValid)
            {
                if (onSuccess != null)
                {
                    onSuccess(null);
                }
                return;
            }

            // Asks for the top 50. Without a session, onSuccess is called at once with null.
            Request request = CreateSessionRequest("/game/leaderboard", RequestCategory.Social);
            request.AddField("size", "50");
            QueueSessionRequest(request, response => GetLeaderboardCallback(response, onSuccess, onError));
        }

        /// <summary>
        /// Each id is added as its own repeated bfid field.
        /// </summary>
        public void GetLeaderboardEntriesForPlayers(long[] bfids, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/leaderboard/players", RequestCategory.Social);
            for (int i = 0; i < bfids.Length; ++i)
            {
                request.AddField("bfid", bfids[i].ToString());
            }
            QueueSessionRequest(request, callback_);
        }

        /// <summary>
        /// On success the response data is passed on as an untyped object.
        /// </summary>
        private void GetLeaderboardCallback(Response res, Action<object> onSuccess, Action<Error> onError)
        {
            if (res.IsError)
            {
                LogServerError("GetLeaderboard", res.ErrorMessage);

                Error error = new Error(res, "GetLeaderboard");
                if (onError != null)
                {
                    onError(error);
                }
            }
            else
            {
                if (onSuccess != null)
                    onSuccess(res.Data);
            }
        }

        /// <summary>
        /// Dev Action to copy Player State from the bfid_ passed in.
        /// </summary>
        public void CloneUserState(long bfid_, Action onSuccess_, Action<Error> onError_)
        {
            // Request session
            Request request = CreateSessionRequest("/game/clone", RequestCategory.Player);
            request.AddField("source", bfid_.ToString());

            QueueSessionRequest(request,
                delegate (Response res)
                {
                    GenericCallback("CloneUserState", res, onSuccess_, onError_);
                });
        }

        public void BackupUserState(Action onSuccess_, Action<Error> onError_)
        {
            // Request session
            Request request = CreateSessionRequest("/game/backup", RequestCategory.Player);

            QueueSessionRequest(request,
                delegate (Response res)
                {
                    GenericCallback("BackupUserState", res, onSuccess_, onError_);
                });
        }

        public void RestoreUserState(Action onSuccess_, Action<Error> onError_)
        {
            // Request session
            Request request = CreateSessionRequest("/game/restore", RequestCategory.Player);

            QueueSessionRequest(request,
                delegate (Response res)
                {
                    GenericCallback("RestoreUserState", res, onSuccess_, onError_);
                });
        }

        public void ResetPlayerState(Action onSuccess, Action<Error> onError)
        {
        }

        /// <summary>
        /// Shared error and success routing for the clone, backup and restore requests.
        /// </summary>
        private void GenericCallback(string method_, Response res_, Action onSuccess_,
            Action<Error> onError_)
        {
            if (res_.IsError)
            {
                LogServerError(method_, res_.ErrorMessage);

                Error error = new Error(res_, method_);
                if (onError_ != null)
                {
                    onError_(error);
                }
            }
            else
            {
                if (onSuccess_ != null)
                {
                    onSuccess_();
                }
            }
        }

        /// <summary>
        /// command must be by reference to be able to send ServerData without losing it
        /// </summary>
        /// <param name="command">ServerFirstCommand to upload</param>
        /// <param name="onSuccess">Callback to be made when upload succeeds</param>
        /// <param name="onLocalError">Callback to be made when upload fails because of Local Error</param>
        /// <param name="onUploadError">Callback to be made when upload fails because of Server Error</param>
        /// <param name="onServerFail">Callback to be made when the server responds with a sub_error</param>
        /// <param name="requestFields">Command to command specific fields to be added to the request</param>
        private void ProcessServerFirstCommandInternal(ServerFirstCommand command,
            Action<Response> onSuccess,
            Action<Error> onLocalError,
            Action<Error> onUploadError,
            Action<Response> onServerFail,
            Dictionary<string, string> requestFields)
        {
            // Applies a command only after the server has run it. The command's time defaults to
            // the sim's time, the command is uploaded on its own to the server-first endpoint, and
            // the reply's data becomes its ServerData before it is queued on the sim. A sub_error
            // in the reply goes to onServerFail and leaves the sim untouched.
            bool requiresGuildWar = command.RequiresGuildWar;
            // DateTime.MinValue marks a command whose time has not been set.
            if (command.RealTime == DateTime.MinValue)
            {
                command.RealTime = Sim.Now;
            }
            // Anything left in mCommands would be uploaded along with this command, which is why
            // the list is asserted to be empty.
            if (mCommands.Count > 0)
            {
                BFDebug.Assert("mCommands should be empty before calling ProcessServerFirstCommandInternal.  {0}",
                    mCommands[0].Type);
            }
            mCommands.Add(command);

            String commandsBase64 = SerializeCommands();
            if (commandsBase64 != null)
            {
                UploadCommands(commandsBase64, requiresGuildWar,
                    true, requestFields,
                    delegate (Response _res)
                    {
                        // Check for sub_error
                        if (_res.HasJsonObjectData && _res.JSONObject.ContainsKey("sub_error"))
                        {
                            // A sub_error means the server refused the command, so it is not
                            // applied locally.
                            if (onServerFail != null)
                            {
                                onServerFail(_res);
                            }
                            return;
                        }

                        command.ServerData = _res.Data;
                        Sim.QueueCommand(command);
                        try
                        {
                            // The current guild war is attached only for this update and detached
                            // afterwards.
                            Sim.TransientGuildWarObject = GuildWarManagerUX.Instance.CurrentGuildWar;
                            Sim.Update(Now);
                            Sim.TransientGuildWarObject = null;
                        }
                        catch (Exception e)
                        {
                            onLocalError(new Error(e.ToString(), null, e));
                            return;
                        }

                        if (onSuccess != null)
                        {
                            onSuccess(_res);
                        }
                    },
                    delegate (Error _res)
                    {
                        // Upload errors are shown to the player before onUploadError runs.
                        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly,
                            "Failure", _res.Message, null, null);
                        if (onUploadError != null)
                        {
                            onUploadError(_res);
                        }
                    },
                    false
                );
            }
        }

        /// <summary>
        /// command must be by reference to be able to send ServerData back without losing it
        /// </summary>
        /// <param name="command">UserCommand to queue on this session.</param>
        /// <param name="onSuccess">Callback to be invoked when the command has been processed
        /// by the session.</param>
        /// <param name="onLocalError">Callback to be invoked when there is an error client-side
        /// processing the commannd.</param>
        /// <param name="onUploadError">Callback to be invoked when there is an error caused by the
        /// server while processing the command.</param>
        /// <param name="onServerFail">Callback to be invoked when the server has completed the
        /// command but it has ended in an error because of some error in the request.</param>
        public void ProcessCommandNow(UserCommand command,
            Action<Response> onSuccess = null,
            Action<Error> onLocalError = null,
            Action<Error> onUploadError = null,
            Action<Response> onServerFail = null)
        {
            // Sim events raised while the command runs are held back. DequeueSimEvents releases
            // them at the end, and AbortQueuedSimEvents drops them when local processing throws.
            Sim.QueueSimEvents = true;
            // Normal commands, and every command in local storage mode, are applied locally first;
            // server-first commands on a server session wait for the server.
            if (!command.IsServerFirst || mRunningFromLocalStorage)
            {
                string t_PerfClassName = null, t_PerfCommandName = null;
                string[] t_PerfCommandDetails = null;
                // Class, command name and details are gathered only at Verbose level.
                if (ClientMetrics.LogLevel >= TimedMetricTracker.LogLevels.Verbose)
                {
                    t_PerfClassName = Sim.GetType().Name;
                    t_PerfCommandName = GetCommandName(command);
                    t_PerfCommandDetails = GetCommandDetails(Sim, command);
                }

                mStopWatch.Reset();
                mStopWatch.Start();

                Sim.QueueCommand(command);

                try
                {
                    Sim.TransientGuildWarObject = GuildWarManagerUX.Instance.CurrentGuildWar;
                    Sim.Update(Now);
                    Sim.TransientGuildWarObject = null;
                }
                catch (Exception e)
                {
                    // The early return skips the upload, so a command that fails locally is not
                    // sent.
                    Sim.AbortQueuedSimEvents();
                    onLocalError(new Error(e.ToString(), null, e));
                    return;
                }

                ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Normal,
                    t_PerfClassName + "_" + t_PerfCommandName,
                    mStopWatch.ElapsedMilliseconds,
                    t_PerfCommandDetails.ElementAtOrDefault(0),
                    t_PerfCommandDetails.ElementAtOrDefault(1),
                    t_PerfCommandDetails.ElementAtOrDefault(2));
            }

            // Guild war commands record their time on the guild war manager before upload.
            bool requiresGuildWar = command.RequiresGuildWar;
            if (requiresGuildWar)
            {
                GuildWarManagerUX.Instance.LastGuildWarCommandTime = command.RealTime;
            }

            // Server-first commands are added inside ProcessServerFirstCommandInternal, so adding
            // them here would send them twice.
            if (!command.IsServerFirst)
            {
                mCommands.Add(command);
            }

            // A server session uploads right away; each call serializes whatever mCommands holds
            // at that moment.
            if (!mRunningFromLocalStorage)
            {
                var requestFields = new Dictionary<string, string>();
                if (command.IsServerFirst)
                {
                    // Hack to get away with casting to a subtype
                    ProcessServerFirstCommandInternal((ServerFirstCommand)command, onSuccess,
                        onLocalError, onUploadError, onServerFail, requestFields);
                }
                else
                {
                    String commandsBase64 = SerializeCommands();

                    if (commandsBase64 != null)
                    {
                        UploadCommands(commandsBase64, requiresGuildWar,
                            false, requestFields,
                            onSuccess, onUploadError, false);
                    }
                }
            }
            else
            {
                // Local mode still serializes the pending commands, copying them first because
                // SerializeCommands clears the list, and checks that the string decodes. It then
                // publishes state, saves to PlayerPrefs and reports success with a null response.
                List<UserCommand> t_Commands = new List<UserCommand>(mCommands);
                String commandsBase64 = SerializeCommands();
                ValidateSerializedCommands(commandsBase64, t_Commands);
                Sim.PublishPvpState();
                Sim.PublishSocialState();
                SavePlayerState();

                if (onSuccess != null)
                {
                    onSuccess(null);
                }
            }

            // Releases the events held since QueueSimEvents was set.
            Sim.DequeueSimEvents();
        }

        #region InvestigateRollbacks / other stats helpers

        /// <summary>
        /// Returns the runtime type name, or &lt;null&gt; for a null command.
        /// </summary>
        public static string GetCommandName(UserCommand command_)
        {
            return command_ != null ? command_.GetType().Name : "<null>";
        }

        /// <summary>
        /// Returns null in both branches, so verbose metrics get no detail values.
        /// </summary>
        public static string[] GetCommandDetails(RTSSimulation sim, UserCommand command)
        {
            if (sim == null)
                return null;

            return null;
        }
        #endregion // InvestigateRollbacks

        #region Commands
        /// <summary>
        /// Serializes every pending command to base64 and empties the list, even on failure. When
        /// serialization throws it returns null, callers then skip the upload, and those commands
        /// are dropped.
        /// </summary>
        private String SerializeCommands()
        {
            String result = null;

            try
            {
                result = SimSerializationTypeRegistry.Instance.SerializeAndBase64Encode(
                     (SerializationTypeRegistry registry, BinaryWriter writer) =>
                     {
                         registry.WriteList(writer, mCommands);
                     });
            }
            catch (Exception e)
            {
                BFDebug.Assert(e.ToString());
            }
            finally
            {
                mCommands.Clear(); // Remove the commands even if there was an exception.
            }
            return result;
        }

        /// <summary>
        /// Decodes the string back into a command list to check that it reads. The list passed in
        /// is not compared with the result.
        /// </summary>
        private void ValidateSerializedCommands(String data, List<UserCommand> commands)
        {
            var deserializedCommands = SimSerializationTypeRegistry.Instance.Base64DecodeAndDeserialize<List<UserCommand>>(data,
                (SerializationTypeRegistry reg, BinaryReader reader) =>
                {
                    List<UserCommand> commandList = reg.ReadList<UserCommand>(reader);
                    return commandList;
                });
        }
        #endregion // Commands

        #region Local Storage

        /// <summary>
        /// Replaces the current sim, disposing the old one, with a fresh sim built on the given
        /// map.
        /// </summary>
        public void CreateNewBuilderSimFromMap(ProtoMap protoMap)
        {
            Sim = CreateNewBuilderSimFromProtoMap(protoMap);
        }

        /// <summary>
        /// Loads the saved sim of the given slot and tags it with the bundled protodata version. A
        /// missing slot starts a new sim without saving it. A corrupt slot asks the player to reset
        /// it: OK creates, hooks and saves a new sim, and X exits the game.
        /// </summary>
        private void LoadPlayerDataFromPlayerPrefs(int slot, Action onSuccess)
        {
            string saveSlotName = GetSaveSlotName(slot);
            if (PlayerPrefs.HasKey(saveSlotName))
            {
                try
                {
                    String base64 = PlayerPrefs.GetString(saveSlotName);
                    Sim = RTSBuilderSim.Deserialize(base64);
                    if (Sim != null)
                    {
                        // Local saves are tagged with the bundled protodata version, not the
                        // server's.
                        Sim.ProtoDataVersion = LocalProtoDataVersion;
                    }

                    if (onSuccess != null)
                        onSuccess();
                }
                catch (Exception e)
                {
                    Sim = null;
                    String info = e.ToString();
                    Debug.LogError("Failed loading PlayerSaveData from Unity PlayerPrefs.\n" + info);
                    UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckAndX,
                        "Error", "Failed Loading Slot " + slot + ". Do you want to reset this slot?",
                        () =>
                        {
                            Sim = CreateNewBuilderSim();
                            Sim.ServerActions += LogServerActions;
                            SavePlayerDataToPlayerPrefs(Sim, slot);
                            if (onSuccess != null)
                                onSuccess();
                        },
                        () => Anvil.Anvil.ExitGame());
                    return;
                }
            }
            else
            {
                // Player doesn't exist, create a new Builder.
                Sim = CreateNewBuilderSim();

                if (onSuccess != null)
                    onSuccess();
            }

            // Hooked after onSuccess has already run; the reset path returns early and hooks its
            // own sim.
            if (Sim != null)
                Sim.ServerActions += LogServerActions;
        }

        /// <summary>
        /// Writes the sim to its slot unless saving is disabled or sandbox mode is on.
        /// </summary>
        private static void SavePlayerDataToPlayerPrefs(RTSBuilderSim data, int slot)
        {
            if (DisableSavingPlayerData) return; // Disabled for testing.
            if (SandboxMode) return;

            string saveSlotName = GetSaveSlotName(slot);
            string base64 = data.SerializeToBase64();
            PlayerPrefs.SetString(saveSlotName, base64);
        }

        /// <summary>
        /// Writes raw base64 state and ignores DisableSavingPlayerData and SandboxMode.
        /// </summary>
        public static void SetSavedPlayerDataInPlayerPrefs(String base64RPGSimState_, int slot = 0)
        {
            string saveSlotName = GetSaveSlotName(slot);
            PlayerPrefs.SetString(saveSlotName, base64RPGSimState_);
        }

        public static String GetSavedPlayerDataInPlayerPrefs(int slot = 0)
        {
            string saveSlotName = GetSaveSlotName(slot);
            return PlayerPrefs.GetString(saveSlotName);
        }

        /// <summary>
        /// Slot 0 maps to playerSaveData_0.
        /// </summary>
        private static string GetSaveSlotName(int slot)
        {
            return String.Format("playerSaveData_{0}", slot);
        }

        /// <summary>
        /// Clears slot 0 only.
        /// </summary>
        public static void DeletePlayerDataFromPlayerPrefs()
        {
            string saveSlotName = GetSaveSlotName(0);
            PlayerPrefs.DeleteKey(saveSlotName);
        }

        /// <summary>
        /// New sim timed from the current UTC clock on the homeworld map and tagged with the
        /// bundled protodata version.
        /// </summary>
        public static RTSBuilderSim CreateNewBuilderSim()
        {
            RTSBuilderSim t_Result = RTSBuilderSim.Create(DateTime.UtcNow, DateTime.UtcNow.Ticks, -1, null, ProtoMap.HomeworldMap, false);
            t_Result.ProtoDataVersion = LocalProtoDataVersion;
            return t_Result;
        }

        /// <summary>
        /// Same as CreateNewBuilderSim, but on the given map and with the last Create flag set to
        /// true.
        /// </summary>
        public static RTSBuilderSim CreateNewBuilderSimFromProtoMap(ProtoMap protoMap)
        {
            RTSBuilderSim t_Result = RTSBuilderSim.Create(DateTime.UtcNow, DateTime.UtcNow.Ticks, -1, null, protoMap, true);
            t_Result.ProtoDataVersion = LocalProtoDataVersion;
            return t_Result;
        }

        private static void LogServerActions(string actionName, object data)
        {
        }
        #endregion // Local Storage

        #region Chat

        /// <summary>
        /// Posts a chat message as JSON with text, type chat, channel and language through the app
        /// server. Like the mail, feed, social and guild calls below, it queues with
        /// RequestManager.QueueRequest directly, so the response skips SessionRequestCallback: the
        /// server version is not updated and session-level errors reach callback_.
        /// </summary>
        public void SendChatMessage(string userName_, string message_, int channel_, string language_, Action<Response> callback_)
        {
            string messageJson = Json.Serialize(new Dictionary<string, object>()
                {
                    { "text", message_ },
                    { "type", "chat" },
                    { "chan", channel_ },
                    { "lang", language_ }
                }
            );
            Request request = CreateSessionRequest("/game/chat", RequestCategory.Social);
            request.AddField("bfid", _bfid.ToString());
            request.AddField("json", messageJson);
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }
        /// <summary>
        /// Chat server request without tokens or session fields.
        /// </summary>
        public void GetChatLanguageChannels(Action<Response> callback_)
        {
            Request request = CreateChatSessionRequest("/langs");
            RequestManager.StartNonQueuedRequest(request, callback_);
        }

        /// <summary>
        /// Fetches the current chat state for one language from the chat server.
        /// </summary>
        public void GetChatToCurrent(string language_, Action<Response> callback_)
        {
            Request request = CreateChatSessionRequest("/current");
            request.AddField("lang", language_);
            AddSessionFields(request);
            RequestManager.StartNonQueuedRequest(request, callback_);
        }

        /// <summary>
        /// Polls the chat server for one language and channel from index idx.
        /// </summary>
        public void GetChatSinceIdx(string language_, int channel_, int idx_, Action<Response> callback_)
        {
            Request request = CreateChatSessionRequest("/poll");
            request.AddField("lang", language_);
            request.AddField("chan", channel_.ToString());
            request.AddField("idx", idx_.ToString());
            AddSessionFields(request);
            RequestManager.StartNonQueuedRequest(request, callback_);
        }

        #endregion Chat

        #region Mail

        /// <summary>
        /// The message text is wrapped as a msg field in a JSON payload, and the type is personal.
        /// </summary>
        public void SendMail(long Friendbfid, string message_, Action<Response> callback_)
        {
            Dictionary<string, object> messageStuff = new Dictionary<string, object>();
            messageStuff.Add("msg", message_);
            Request request = CreateSessionRequest("/game/inbox/send", RequestCategory.Mail);
            request.AddField("to", Friendbfid.ToString());
            request.AddField("type", "personal");
            request.AddField("payload", Json.Serialize(messageStuff));
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void SendFeedback(string message_, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/inbox/feedback", RequestCategory.Mail);
            request.AddField("msg", message_);
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void GetMail(Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/inbox/get", RequestCategory.Mail);
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void CheckMailUnread(Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/inbox/unread_size", RequestCategory.Mail);
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        /// <summary>
        /// Each id becomes its own msgids field.
        /// </summary>
        public void MarkMailRead(string[] ids, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/inbox/read", RequestCategory.Mail);
            for (int i = 0; i < ids.Length; ++i)
            {
                request.AddField("msgids", ids[i].ToString());
            }
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void MarkMailDelete(string id, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/inbox/delete", RequestCategory.Mail);
            request.AddField("bfid", _bfid.ToString());
            request.AddField("msgids", id);
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void ClaimGift(string id, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/inbox/claim", RequestCategory.Mail);
            request.AddField("msgid", id);
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void GetSystemMail(Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/system/get", RequestCategory.Mail);
            request.AddField("bfid", _bfid.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        /// <summary>
        /// Same as GetSystemMail, with an extra update field carrying num.
        /// </summary>
        public void GetSystemMailSinceNum(int num, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/system/get", RequestCategory.Mail);
            request.AddField("bfid", _bfid.ToString());
            request.AddField("update", num.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void MarkSystemMailRead(string[] MailIds, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/system/read", RequestCategory.Mail);
            request.AddField("bfid", _bfid.ToString());
            for (int i = 0; i < MailIds.Length; ++i)
            {
                request.AddField("msgids", MailIds[i]);
            }
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void MarkSystemMailDelete(string[] MailIds, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/system/delete", RequestCategory.Mail);
            request.AddField("bfid", _bfid.ToString());
            for (int i = 0; i < MailIds.Length; ++i)
            {
                request.AddField("msgids", MailIds[i]);
            }
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        /// <summary>
        /// Sends ids and actions as paired repeated fields in matching order. Arrays of different
        /// lengths raise an assert and send nothing.
        /// </summary>
        public void PerformSystemMailActions(string[] MailIds, string[] Actions, Action<Response> callback_)
        {
            if (MailIds.Length != Actions.Length)
            {
                BFDebug.Assert("Unable to perform mail actions, MailIds and Actions array lengths dont match");
                return;
            }
            Request request = CreateSessionRequest("/game/system/delete", RequestCategory.Mail);
            request.AddField("bfid", _bfid.ToString());
            for (int i = 0; i < MailIds.Length; ++i)
            {
                request.AddField("msgids", MailIds[i]);
                request.AddField("actions", Actions[i]);
            }
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        #endregion Mail

        #region Feeds
        public void GetConnectionsFeed(String key, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/feed/connections", RequestCategory.Social);
            request.AddField("key", key);
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void GetGuildFeed(String key, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/feed/guild", RequestCategory.Social);
            request.AddField("key", key);
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        /// <summary>
        /// isGuild picks both the endpoint and whether the id is sent as gid or bfid.
        /// </summary>
        public void GetTimeline(Int64 bfid, Boolean isGuild, Action<Response> callback_)
        {
            string baseURL = isGuild ? "/game/feed/timeline/guild/get" : "/game/feed/timeline/user/get";
            Request request = CreateSessionRequest(baseURL, RequestCategory.Social);
            request.AddField(isGuild ? "gid" : "bfid", bfid.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void GetMainFeedItems(String key, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/feed", RequestCategory.Social);
            request.AddField("key", key);
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void GetFeedbackForMessage(String msgid, Int64 ownerBFID, String feedType,
            Boolean isGuildMessage, int max, Action<Response> callback_)
        {
            string baseURL = isGuildMessage ? "/game/feed/feedback/guild/get" : "/game/feed/feedback/user/get";
            Request request = CreateSessionRequest(baseURL, RequestCategory.Social);
            request.AddField("entry", msgid);
            request.AddField("size", max.ToString());
            request.AddField("owner", ownerBFID.ToString());
            request.AddField("type", feedType);
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        /// <summary>
        /// Counter that makes each feedback command's result key unique within the process.
        /// </summary>
        private static int sFeedbackIndex = 0;

        /// <summary>
        /// Runs a feed response as a builder command and registers a result callback under a fresh
        /// key, so the first call uses SendFeedback_0 and the next SendFeedback_1.
        /// UploadCommandsCallback runs and removes it when a simulate response's data carries that
        /// key.
        /// </summary>
        public void SendFeedback(String msgid, Int64 ownerBFID, long timestamp, Boolean isGuildMessage, String type,
            ProtoFeedType feedType, String message, Action<Response> callback_)
        {
            string ownerType = isGuildMessage ? "guild" : "user";
            string extra = String.Format("SendFeedback_{0}", sFeedbackIndex++);
            Anvil.Anvil.UxManager.ProcessBuilderCommand(new GameFeedResponseCommand(msgid, ownerBFID, timestamp, type, message,
                ownerType, feedType.Category, extra), callback_, null);
            // Dictionary.Add throws on a repeated key; the counter keeps every key new.
            CommandResultCallbacks.Add(extra,
                delegate (object obj)
                {
                });
        }

        #endregion // Feeds

        #region Social
        public void GetUserInfoByBFID(long bfidToLookFor, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/player/social", RequestCategory.Player);
            request.AddField("bfids", bfidToLookFor.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        /// <summary>
        /// An empty list sends nothing, and callback_ is not called.
        /// </summary>
        public void GetUserInfoByBFIDs(List<long> bfidsToLookFor, Action<Response> callback_)
        {
            if (bfidsToLookFor.Count > 0)
            {
                Request request = CreateSessionRequest("/game/player/social", RequestCategory.Player);
                for (int i = 0; i < bfidsToLookFor.Count; ++i) {
                    request.AddField("bfids", bfidsToLookFor[i].ToString());
                }
                AddSessionFields(request);
                RequestManager.QueueRequest(request, callback_);
            }
        }

        public void GetUserInfoByUserName(string userName, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/player/social", RequestCategory.Player);
            request.AddField("names", userName);
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void GetTownUserInfoByBFID(long bfidToLookFor, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/player/town", RequestCategory.Player);
            request.AddField("bfids", bfidToLookFor.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void GetTownUserInfoByBFIDs(List<long> bfidsToLookFor, Action<Response> callback_)
        {
            if (bfidsToLookFor.Count > 0)
            {
                Request request = CreateSessionRequest("/game/player/town", RequestCategory.Player);
                for (int i = 0; i < bfidsToLookFor.Count; ++i)
                {
                    request.AddField("bfids", bfidsToLookFor[i].ToString());
                }
                AddSessionFields(request);
                RequestManager.QueueRequest(request, callback_);
            }
        }

        public void GetTownUserInfoByUserName(string userName, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/player/town", RequestCategory.Player);
            request.AddField("names", userName);
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }
        #endregion // Social

        #region Following
        /// <summary>
        /// The quest event fires right after queueing, before and regardless of the server reply.
        /// The same holds for the guild methods below that fire quest events.
        /// </summary>
        public void FollowUser(long bfidToFollow, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/feed/follow/follow", RequestCategory.Social);
            request.AddField("who", bfidToFollow.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);

            if (QuestManagerUX.Instance != null)
            { QuestManagerUX.Instance.FireEvent(new EventDescription("social_follow", string.Empty, string.Empty, "1")); }
        }

        public void UnfollowUser(long bfidToUnfollow, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/feed/follow/unfollow", RequestCategory.Social);
            request.AddField("who", bfidToUnfollow.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void KickFollowingUser(long bfidToKick, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/feed/follow/kick", RequestCategory.Social);
            request.AddField("who", bfidToKick.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        /// <summary>
        /// A timeStamp of -1 means no timestamp field is sent.
        /// </summary>
        public void GetFollowers(int size, bool info, Action<Response> callback_, long timeStamp = -1)
        {
            Request request = CreateSessionRequest("/game/feed/follow/followers", RequestCategory.Social);
            if (timeStamp != -1)
            {
                request.AddField("timestamp", timeStamp.ToString());
            }
            request.AddField("size", size.ToString());
            request.AddField("info", "1");
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void GetFollowingForUser(long bfidToGet, bool info, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/feed/follow/followed", RequestCategory.Social);
            request.AddField("bfid", bfidToGet.ToString());
            request.AddField("info", "1");
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void GetFollowing(bool info, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/feed/follow/followed", RequestCategory.Social);
            request.AddField("info", "1");
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        /// <summary>
        /// info is sent as 1 or 0, and size as given.
        /// </summary>
        public void GetSuggested(bool info, int size, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/feed/suggestions", RequestCategory.Social);
            request.AddField("info", info ? "1" : "0");
            request.AddField("size", size.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }
        #endregion // Following

        #region Guilds
        public void LoadGuild(long gid, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/guild/load", RequestCategory.Guild);
            request.AddField("gid", gid.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void LoadPlayerGuild(Action<Response> callback_)
        {
            // Player must be in a guild for this to work
            Request request = CreateSessionRequest("/game/guild/load", RequestCategory.Guild);
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        /// <summary>
        /// A gid of -1 leaves out the field.
        /// </summary>
        public void GetGuildInfo(long gid, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/guild/info", RequestCategory.Guild);
            if (gid != -1)
            {
                request.AddField("gid", gid.ToString());
            }
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        /// <summary>
        /// Only non-empty filters are sent, and size only when it differs from 20: size 20 sends no
        /// size field, while 50 sends size=50.
        /// </summary>
        public void GuildSearch(string player, string guild, string countrycode, int size, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/guild/find", RequestCategory.Guild);
            if (!string.IsNullOrEmpty(player))
                request.AddField("player", player);
            if (!string.IsNullOrEmpty(guild))
                request.AddField("guild", guild);
            if (!string.IsNullOrEmpty(countrycode))
                request.AddField("cc", countrycode);
            if (size != 20)
                request.AddField("size", size.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void JoinGuild(long gid, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/guild/join", RequestCategory.Guild);
            request.AddField("gid", gid.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void LeaveGuild(Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/guild/leave", RequestCategory.Guild);
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);

            if (QuestManagerUX.Instance != null)
            { QuestManagerUX.Instance.FireEvent(new EventDescription("leave_guild", string.Empty, string.Empty, "1")); }
        }

        public void SetGuildOptions(string name, string motto, string motd,
            bool? open, string lang, string countrycode, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/guild/options", RequestCategory.Guild);
            if (!string.IsNullOrEmpty(name))
                request.AddField("name", name);
            if (!string.IsNullOrEmpty(motto))
                request.AddField("motto", motto);
            if (!string.IsNullOrEmpty(motd))
                request.AddField("motd", motd);
            if (!string.IsNullOrEmpty(countrycode))
                request.AddField("cc", countrycode);
            if (!string.IsNullOrEmpty(lang))
                request.AddField("lang", lang);
            // A nullable bool prints as True or False; null leaves the field out.
            if (open != null)
                request.AddField("open", open.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        /// <summary>
        /// Invites a player by name; the quest event fires without waiting for the reply.
        /// </summary>
        public void InviteToGuild(string invitee_, string msg_, Action<Response> callback_)
        {
            // Required to avoid unintentional defaulting on server
            string message = " ";
            if (!string.IsNullOrEmpty(msg_))
                message = msg_;

            Request request = CreateSessionRequest("/game/guild/invite", RequestCategory.Guild);
            request.AddField("player", invitee_);
            request.AddField("msg", message);
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);

            if (QuestManagerUX.Instance != null)
            { QuestManagerUX.Instance.FireEvent(new EventDescription("invite_guild", string.Empty, string.Empty, "1")); }
        }

        public void UninviteToGuild(long bfid_, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/guild/uninvite", RequestCategory.Guild);
            request.AddField("bfid", bfid_.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);

            if (QuestManagerUX.Instance != null)
            { QuestManagerUX.Instance.FireEvent(new EventDescription("uninvite_guild", string.Empty, string.Empty, "1")); }
        }

        public void AcceptGuildInvite(long guildId, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/guild/invite/accept", RequestCategory.Guild);
            request.AddField("gid", guildId.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);

            if (QuestManagerUX.Instance != null)
            { QuestManagerUX.Instance.FireEvent(new EventDescription("accept_guild_invite", string.Empty, string.Empty, "1")); }
        }

        public void DeclineGuildInvite(long guildId, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/guild/invite/decline", RequestCategory.Guild);
            request.AddField("gid", guildId.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);

            if (QuestManagerUX.Instance != null)
            { QuestManagerUX.Instance.FireEvent(new EventDescription("decline_guild_invite", string.Empty, string.Empty, "1")); }
        }

        /// <summary>
        /// Sends this user's own id together with the guild id.
        /// </summary>
        public void CheckInviteStatus(long guildid, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/guild/invited", RequestCategory.Guild);
            request.AddField("bfid", BFID.ToString());
            request.AddField("gid", guildid.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void SetGuildRank(long bfid_, int rank, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/guild/setrank", RequestCategory.Guild);
            request.AddField("bfid", bfid_.ToString());
            request.AddField("rank", rank.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }

        public void KickFromGuild(long bfid_, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/guild/remove", RequestCategory.Guild);
            request.AddField("bfid", bfid_.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);

            if (QuestManagerUX.Instance != null)
            { QuestManagerUX.Instance.FireEvent(new EventDescription("kick_guild", string.Empty, string.Empty, "1")); }
        }
        #endregion // Guilds
        #region Avenge

        public void AcquireAvenge(FeedMessage data, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/avenge", RequestCategory.Social);
            request.AddField("entry_id", data.Id);
            request.AddField("owner",    data.OwnerId.ToString());
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }
        #endregion // Avenge
        #region GuildWars
        /// <summary>
        /// A gwid of -1 leaves out the field.
        /// </summary>
        public void GetGuildWarStatus(long gwid, Action<Response> callback_)
        {
            Request request = CreateSessionRequest("/game/guild/war_load", RequestCategory.Guild);
            if (gwid != -1)
            {
                request.AddField("gwid", gwid.ToString());
            }
            AddSessionFields(request);
            RequestManager.QueueRequest(request, callback_);
        }
        #endregion // GuildWars

        #region Replays

        /// <summary>
        /// Returns the single cached replay and its key; both are null until CacheReplay stores
        /// one.
        /// </summary>
        public KeyValuePair<string, SimulationReplay> CachedReplay
        {
            get { return new KeyValuePair<string, SimulationReplay>(mCachedReplayKey, mCachedReplayData); }
        }

        string mCachedReplayKey;
        SimulationReplay mCachedReplayData;

        // Request in progress for the CheckForReplays and GetReplay calls.
        Request mReplayRequest;

        /// <summary>
        /// Picks battles that have a valid replay for the current protodata, no known replay status
        /// and a non-empty key, then asks CheckForReplays and writes each result into HasReplay,
        /// defaulting to false. Nothing happens while a replay request is in flight or when no
        /// battle qualifies.
        /// </summary>
        private void UpdateReplaysStatusInternal(IEnumerable<AttackRecord> battles, Action onComplete = null)
        {
            if (mReplayRequest != null)
                return;

            List<AttackRecord> battlesToUpdate = null;
            foreach (AttackRecord battle in battles)
            {
                if (!battle.HasValidReplay(ProtodataAppVersion) || battle.HasReplay.HasValue)
                    continue;
                string replayKey = battle.ToReplayKey();
                if (string.IsNullOrEmpty(replayKey))
                    continue;

                if (battlesToUpdate == null)
                {
                    battlesToUpdate = new List<AttackRecord>();
                }
                battlesToUpdate.Add(battle);
            }

            if (battlesToUpdate == null)
                return;

            // CheckForReplays can call back twice, first at once with the status known so far and
            // again when the server answers. HasReplay can therefore be set to false and later to
            // true, and onComplete can run twice.
            CheckForReplays(battlesToUpdate.BFSelect(b => b.ToReplayKey()),
            status =>
            {
                for (int i = 0; i < battlesToUpdate.Count; ++i)
                {
                    AttackRecord battle = battlesToUpdate[i];
                    battle.HasReplay = status.GetOrDefault(battle.ToReplayKey(), false);
                }
                if (onComplete != null)
                    onComplete();
            });
        }


        public void UpdateReplayStatus(IEnumerable<AttackRecord> records, Action onComplete = null)
        {
            UpdateReplaysStatusInternal(records, onComplete);
        }


        /// <summary>
        /// params overload; onComplete comes first so the records can trail.
        /// </summary>
        public void UpdateReplayStatus(Action onComplete = null, params AttackRecord[] records)
        {
            UpdateReplaysStatusInternal(records, onComplete);
        }

        // GetReplayStatus
        Dictionary<string, bool> mReplayRequestStatus = new Dictionary<string, bool>();

        /// <summary>
        /// Returns false only when another replay request is running. Known keys are answered from
        /// mReplayRequestStatus and unknown ones are sent in one request. onSuccess receives the
        /// whole status dictionary, not only the keys asked for.
        /// </summary>
        public bool CheckForReplays(List<string> replayKeys, Action<Dictionary<string, bool>> onSuccess,
            Action<string> onError = null)
        {
            // no session -> we are not going any replays
            if (!IsSessionValid)
            {
                // Without a session, neither callback is called.
                return true;
            }

            // Another request is in progress - we cannot wait until our test is complete.
            if (mReplayRequest != null)
            {
                if (onError != null)
                    onError((string)new Error("Request in progress", "CheckForReplays"));
                return false;
            }

            // Build list of not-found keys
            List<string> notFound = new List<string>(replayKeys.Count);
            foreach (string key in replayKeys)
            {
                if (!mReplayRequestStatus.ContainsKey(key))
                {
                    notFound.Add(key);
                }
            }
            // Check for known replays based on already fetched keys (ie. previous attempts).
            // Only query if we have any unknown -> also, don't have to call onError.
            if (notFound.Count == 0)
            {
                if (onSuccess != null)
                    onSuccess(mReplayRequestStatus);
                return true;
            }

            // Setting mReplayRequest blocks further CheckForReplays and GetReplay calls until the
            // response arrives.
            mReplayRequest = CreateSessionRequest("/game/attacks/do_replays_exist", RequestCategory.Player)
                .AddFields("keys", notFound);
            
            QueueSessionRequest(mReplayRequest,
                delegate (Response res)
                {
                    // Cleared before the error check, so an error response still releases the
                    // guard.
                    mReplayRequest = null;

                    if (!res.VerifyNoError("CheckForReplays", onError))
                        return;

                    if (res.JSONObject != null)
                    {
                        // Update request status with new responses.
                        foreach (var pair in res.JSONObject)
                        {
                            // A non-bool value counts as no replay.
                            bool bExists = false;
                            if (pair.Value is bool)
                                bExists = (bool)pair.Value;
                            mReplayRequestStatus[pair.Key] = bExists;
                        }
                    }
                    // Even if there are missings values, onSuccess will be invoked...
                    if (onSuccess != null)
                        onSuccess(mReplayRequestStatus);
                });
            // .. same as outer if in case we do not have anything to check through the server.
            if (onSuccess != null)
                onSuccess(mReplayRequestStatus);
            return true;
        }

        /// <summary>
        /// Fetches one replay by key. A cached copy is returned without a request. Otherwise the
        /// replay is accepted only when its protodata version equals ProtodataAppVersion and its
        /// stream decodes.
        /// </summary>
        public bool GetReplay(string replayKey, Action<string, SimulationReplay> onSuccess, Action<string> onError)
        {
            if (!IsSessionValid)
            {
                if (onSuccess != null)
                    onSuccess(null, null);
                return true;
            }

            if (string.IsNullOrEmpty(replayKey))
            {
                if (onError != null)
                    onError("replayKey is invalid");
                return false;
            }

            // Content present in cache
            if (replayKey == mCachedReplayKey && mCachedReplayData != null)
            {
                if (onSuccess != null)
                    onSuccess(mCachedReplayKey, mCachedReplayData);
                return true;
            }

            // Another request is in progress - we cannot wait until our test is complete.
            if (mReplayRequest != null)
            {
                if (onError != null)
                    onError("Request in progress");
                return false;
            }

            // Only one replay request may run at a time; this one holds the guard shared with
            // CheckForReplays.
            mReplayRequest = CreateSessionRequest("/game/attacks/load_replay", RequestCategory.Player)
                .AddField("key", replayKey);
            QueueSessionRequest(mReplayRequest,
                delegate (Response res)
                {
                    mReplayRequest = null;
                    
                    if (!res.VerifyNoError("GetReplay", onError))
                        return;

                    // Use local variables for function invocation to supress ReSharper warning
                    SimulationReplay result = null;
                    Error error = null;

                    if (res.HasJsonObjectData)
                    {
                        string replayPD = res.JSONObject.GetOrDefaultAs<string>("protodata_version", null);
                        if (string.IsNullOrEmpty(replayPD))
                        {
                            error = new Error("PD version is invalid for " + replayKey, "GetReplay");
                        }
                        else if (replayPD != ProtodataAppVersion)
                        {
                            error = new Error("PD version not the same as runtime for " + replayKey, "GetReplay");
                        }
                        else
                        {
                            string stream = res.JSONObject.GetOrDefaultAs<string>("replay_stream", null);
                            if (string.IsNullOrEmpty(stream))
                            {
                                error = new Error("Invalid replay stream", "GetReplay");
                            }
                            else
                            {
                                try
                                {
                                    result = SimulationReplay.SerializeFromBase64(stream);
                                }
                                catch (Exception e)
                                {
                                    error = new Error("Failed to read replay stream", "GetReplay", e);
                                    result = null;
                                }
                            }
                        }
                    }

                    // Every outcome after the error check is recorded, and any failure, including
                    // a version mismatch or a missing JSON object, marks the key as having no
                    // replay, so CheckForReplays later reports false for it.
                    mReplayRequestStatus[replayKey] = (result != null);

                    if (result != null)
                    {
                        if (onSuccess != null)
                            onSuccess(replayKey, result);
                    }
                    else
                    {
                        if (onError != null)
                            onError(error != null ? error.ToString() : "NO ERROR PROVIDED");
                    }
                });

            return true;
        }

        /// <summary>
        /// Returns false without calling either callback when the record is null, has no key, or a
        /// request is already running.
        /// </summary>
        public bool GetReplay(AttackRecord attack, Action<string, SimulationReplay> onSuccess, Action<string> onError)
        {
            if (attack == null)
                return false;

            string replayKey = attack.ToReplayKey();
            if (string.IsNullOrEmpty(replayKey))
                return false;

            if (mReplayRequest != null)
                return false;

            return GetReplay(replayKey, onSuccess, onError);
        }
        #endregion Replays

        #region Replay Cache/Persistence
        /// <summary>
        /// Stores the single cached replay, replacing any previous one, and marks its key as
        /// existing. Null data evicts the cache only if the cache holds that key, and forgets the
        /// key's status either way.
        /// </summary>
        public void CacheReplay(string replayKey, SimulationReplay replayData)
        {
            if (string.IsNullOrEmpty(replayKey))
            {
                BFDebug.Assert("replayKey");
                return;
            }

            if (replayData != null)
            {
                mCachedReplayKey = replayKey;
                mCachedReplayData = replayData;
                mReplayRequestStatus[replayKey] = true;
            }
            else
            {
                if (mCachedReplayKey == replayKey)
                {
                    mCachedReplayKey = null;
                    mCachedReplayData = null;
                }

                mReplayRequestStatus.Remove(replayKey);
            }
        }
        #endregion

        // Automatically maintains the newest response values found for
        // registered inspector keys.  Also handy when keeping track of
        // responses with a single key instance occuring throughout the
        // session.
        Dictionary<string, List<Action<object>>> _registeredResponseInspectors =
            new Dictionary<string, List<Action<object>>>();
        /// <summary>
        /// Latest value seen for each key registered for caching; null until a dispatched response
        /// carries it.
        /// </summary>
        Dictionary<string, object> _cachedResponseData =
            new Dictionary<string, object>();

        // Access to execute results of each server responses.
        public Dictionary<string, Action<object>> CommandResultCallbacks =
            new Dictionary<string, Action<object>>();

        #region Client-Server Session Update

        // Number of commands per network transfer.
        private int _maxQueueSize = 10;

        // Max time between network command transfers.
        private TimeSpan _maxSendInterval = TimeSpan.FromSeconds(10);

        #endregion Client-Server Session Update

        /// <summary>
        /// Creates the cache slot and an empty handler list for a key, leaving existing entries as
        /// they are.
        /// </summary>
        public void CacheResponseData(String dataKey_)
        {
            if (!_cachedResponseData.ContainsKey(dataKey_))
            {
                _cachedResponseData.Add(dataKey_, null);
            }
            if (!_registeredResponseInspectors.ContainsKey(dataKey_))
            {
                _registeredResponseInspectors.Add(dataKey_,
                    new List<Action<object>>());
            }
        }

        /// <summary>
        /// Adds a handler once per delegate and, if a non-null value is already cached for the key,
        /// calls it at once with that value.
        /// </summary>
        public void RegisterResponseInspector(String dataKey_, Action<object> handler_)
        {
            // Create the fields if they don't already exist.
            CacheResponseData(dataKey_);

            // Register the handler if it isn't already registered.
            List<Action<object>> handlers =
                _registeredResponseInspectors[dataKey_];
            if (!handlers.Contains(handler_))
            {
                handlers.Add(handler_);
            }

            // Notify the new handler of the latest value(if one is available).
            object value = null;
            if (_cachedResponseData.TryGetValue(dataKey_, out value) && value != null)
            {
                handler_(value);
            }
        }

        /// <summary>
        /// Unknown keys or handlers are ignored, and the key's cached value stays.
        /// </summary>
        public void UnregisterResponseInspector(String dataKey_, Action<object> handler_)
        {
            // Return early if there is nothing to unregister.
            List<Action<object>> handlers = null;
            if (!_registeredResponseInspectors.TryGetValue(dataKey_, out handlers))
            {
                return;
            }

            // Remove the handler if it is registered.
            handlers.Remove(handler_);
        }

        /// <summary>
        /// Caches and announces only keys that were registered beforehand; other response keys are
        /// skipped. Handlers run in registration order with the raw JSON value.
        /// </summary>
        public void DispatchToResponseInspectors(Response res_)
        {
            if (res_.JSONObject != null)
            {
                foreach (KeyValuePair<String, object> kvp in res_.JSONObject)
                {
                    // If an incoming key matches a cached field,
                    //  update the cache and notify all handlers
                    //  relevant to that cached field.
                    if (_cachedResponseData.ContainsKey(kvp.Key))
                    {
                        _cachedResponseData[kvp.Key] = kvp.Value;
                        List<Action<object>> registeredInspectors = null;
                        if (_registeredResponseInspectors.TryGetValue(
                            kvp.Key, out registeredInspectors))
                        {
                            for (int inspectorIndex = 0;
                                inspectorIndex < registeredInspectors.Count;
                                ++inspectorIndex)
                            {
                                registeredInspectors[inspectorIndex](kvp.Value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uploads the metrics report at most once per interval unless forced. A missing report or
        /// a missing session cancels the upload after the schedule has already moved on, so the
        /// next attempt waits a full interval.
        /// </summary>
        public void UploadClientMetrics(bool force = false)
        {
            if (ClientMetrics.LogLevel == TimedMetricTracker.LogLevels.None)
                return;
            if (!force && DateTime.UtcNow < mClientMetricsNextUploadTime)
                return;

            mClientMetricsNextUploadTime = DateTime.UtcNow + mClientMetricsUploadInterval;
            string report = ClientMetrics.Report();
            if (report == null)
                return;
            if (SessionID.IsNullOrEmpty())
                return;

            // Non-queued request; failures are only logged.
            Request request = CreateSessionRequest("/game/timing", RequestCategory.Undefined);
            AddSessionFields(request);
            AddDeviceInfo(request);
            request.AddField("bfid", BFID.ToString());
            request.AddField("sid", ClientMetrics.SessionID);
            request.AddField("json", report);
            RequestManager.StartNonQueuedRequest(request,
                delegate (Response res)
                {
                    if (res.IsError)
                    {
                        Debug.LogError("UploadMetrics failed. " + res.Error);
                    }
                }
            );
        }
    }
}
