#define IAP_LOGGING

using UnityEngine;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;

using EVVONEX.Core;
using EVVONEX.Core.Localization;
using EVVONEX.Core.Time;
using EVVONEX.Server;
using EVVONEX.Session;
using EVVONEX.Unity;
using EVVONEX.Config;
using EVVONEX.UX;
using EVVONEX.UX.RTS;
using EVVONEX.Stats;

using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

using TU = EVVONEX.Core.Time.TimeUtils;
using Debug = UnityEngine.Debug;

namespace EVVONEX.Anvil
{
	public class Anvil : MonoBehaviour
	{
		public static bool ApplicationPausedTimeThresholdForRestartEnabled = false;
		public static TimeSpan ApplicationPausedTimeThresholdForRestart = TU.FromMinutes(2, 0);

		public static DateTime AppStartDateTime;

		static DefaultVisualUxComponentResolver gVisualUxComponentResolver = new DefaultVisualUxComponentResolver();

		static float sOverrideTimeScale = 1.0f;
		static Anvil sInstance = null;

		static RTSBattleSim sBattleSim = null;
		static StackTrace sBattleSimSetByStackTrace = null;

		static BattleSimReplay sBattleSimReplay = null;

		static RTSSession sSession = null;

		static List<string> sDownloadedAssetGroups = new List<string>();
		public static Resolution DefaultScreenResolution;

		static float sScreenDpi = -1;

		static List<IAssetRequest> _preloadedBundleRequests = new List<IAssetRequest>();
		public static bool _reset = false;
		static bool _receivedMemoryWarning = false;

		private const string PP_CONTENT_DOWNLOAD_COMPLETED = "PP_CONTENT_DOWNLOAD_COMPLETED";

		private static readonly TimeSpan ContentDownloadProgressStatInterval = TimeSpan.FromSeconds( 10 );
		private static DateTime _contentDownloadStart;
		private static DateTime _contentDownloadProgress;
		private Stopwatch mFrameTimer = new Stopwatch();

		public static bool DeviceCompletedFirstContentDL {
			get {
				return PlayerPrefs.GetInt( PP_CONTENT_DOWNLOAD_COMPLETED ) == 1;
			}
			set {
				PlayerPrefs.SetInt( PP_CONTENT_DOWNLOAD_COMPLETED, value ? 1 : 0 );
			}
		}

		private static bool m_displayingException;

		public static bool IgnoreApplicationPausedTimeThreshold {
			get { return false; }
			set {
				}
		}

		public static IVisualUxComponentResolver VisualUxComponentResolver {
			get { return gVisualUxComponentResolver; }
		}

		public static UxManager UxManager {
			get;
			private set;
		}

		public static float ScreenDpi {
			get { return sScreenDpi; }
		}

		public static RTSBuilderSim BuilderSim {
			get { return sSession != null ? sSession.Sim : null; }
		}

		public static RTSBattleSim BattleSim {
			get { return sBattleSim; }
		}

		public static BattleSimReplay BattleReplay {
			get { return sBattleSimReplay; }
		}

		public static RTSData ProtoData {
			get { return RTSData.LoadedData; }
		}

		public static RTSSession Session {
			get { return sSession; }
		}
		
		public static string CurrentLocale {
			get;
			private set;
		}

		static RTSBaseModeUX sActiveUX = null;
		public static RTSBaseModeUX ActiveUX
		{
			get { return sActiveUX; }
		}

		static bool sDevMode = false;
		public static bool DevMode
		{
			get { return sDevMode; }
		}

		public static bool BuilderMode
		{
			get { return ActiveUX is RTSBuildModeUX; }
		}

		public static AnvilBuildConfig CurrentConfig {
			get;
			private set;
		}

		public static bool EnableAssetBundles {
			get {
				var enable = CurrentConfig.GetValue<bool>( "enableAssetBundles", false );
				return enable;
			}
		}
		

		static bool _forceQuitToTitleNextUpdate = false;

		// AssetBundle preload settings
		static bool cPreloadShaders = false;
		static bool cPreloadBundleNames = false;

		static Stopwatch sLoginStopwatch = new Stopwatch();

		#region Client Event Handlers
		public static bool SendClientException( string exception, string simState_ = null, string uxState_ = null, bool reset = true )
		{
			bool success = false;
			try {
				UnityEngine.Debug.LogWarning( "SendClientException: " + exception );
				if( Session != null && Session.Sim != null )
				{
					string simState = null;
					string uxState = null;
					string replayState = null;

					try { simState = Session.Sim.SerializeToBase64(); } catch( Exception ) { }
					try { if( BattleSim != null ) { if( BattleReplay != null ) { replayState = BattleReplay.SerializeToBase64(); } } else if( Session.SimReplay != null ) { replayState = Session.SimReplay.SerializeToBase64(); } } catch( Exception ) { }

					string hash = (Session.Sim.Player.BFID+exception).GetDeterministicHashCode().ToString("X");

					Session.SendClientException( hash, exception, simState, uxState, replayState );
					StatsTracking.LogException( hash );

					if( reset )
					{
						// only show error box info in non-debug environment
						if( !RTSSimulation.DebugEnv )
						{
							Reset( BuiltInStrings.Instance.ERROR, hash );
						}
						else
						{
							Reset( BuiltInStrings.Instance.ERROR, hash + "\n" + exception.Replace( " ---> ", " ---> \n  " ), false );
						}
					}
					success = true;
				}
				else
				{
					StatsTracking.LogException( exception );
				}
			}
			catch
			{
				//tried our best
			}

			if (mRecordedLogMessages != null)
			{
				mRecordedLogMessages.Clear();
			}

		    return success;
		}

		static List<string> mRecordedLogMessages;

		static void HandleUnityApplicationLog( string logString, string stackTrace, LogType type )
		{
			// empty stack trace messes up object serialization
			if( string.IsNullOrEmpty( logString ) )
			{
				logString = "<empty-log-string>";
			}

			if( string.IsNullOrEmpty( stackTrace ) )
			{
				stackTrace = "<empty-stack-trace>";
			}
			
			if( type == LogType.Exception || type == LogType.Assert )
			{
				if( UIManager.Instance != null )
				{
					try
					{
					}
					catch( Exception e )
					{
						UnityEngine.Debug.LogWarningFormat( "Failed to show exception box for: {0}\n{1}\n\n{2}", logString, stackTrace, e );
					}
				}
				
				SendClientException( string.Format( "{0}\n{1}", logString, stackTrace ), null, null, false );
			}
			else if( IsLogTypeRecorded( type ) )
			{
				if( mRecordedLogMessages == null )
				{
					mRecordedLogMessages = new List<string>();
				}
				else if( mRecordedLogMessages.Count >= RTSData.ProtoGlobals.RecordedUnityLogsBufferMaxCount )
				{
					mRecordedLogMessages.RemoveRange( 0, 5 ); // remove in chunks
				}

				var message = string.Format( "{0}: {1}\n{2}", type, logString, stackTrace );
				mRecordedLogMessages.Add( message );
			}
		}

		public static bool IsLogTypeRecorded( LogType logType )
		{
			if( RTSData.LoadedData == null )
			{
				return false;
			}
			return RTSData.ProtoGlobals.IsLogTypeRecorded( (ProtoGlobals.UnityLogType)logType );
		}

		public static void Reset( string message )
		{
		    Reset(null, message);
		}

		public static void Reset(string title, string message, bool showViaMessageBox = true )
		{
		    Debug.LogError(message);

			_reset = true; // shutdown reboot session
			UIManager.Instance.PopLoadScreen();

			Action okAction = ResetGameAppHandler;
			m_displayingException = true;
			if (!RTSSimulation.DebugEnv || showViaMessageBox)
			{
				UIManager.Instance.ShowMessageBox(new MessageBox.SetupState
				{
					btnState = MessageBox.ButtonState.CheckOnly,
					title = title ?? "Reset Required",
					message = message,
					okCb = okAction,
					disableHardwareBackButton = true
				});
			}
			else
			{
				UIManager.Instance.ShowErrorBox(new MessageBox.SetupState
												{
													btnState            = MessageBox.ButtonState.CheckOnly,
													title               = title,
													message             = message,
													okCb                = okAction,
													disableHardwareBackButton = true,
												});
			}
		}

		private static void ResetGameAppHandler()
		{
			m_displayingException = false;
			if( _reset )
			{
				_reset = false;
				if(UxManager != null)
				{
					UxManager.QuitToTitle();
				}
				else
				{
					ResetToLogin();
				}
			}
		}

		public static void ExitGame()
		{
			Application.Quit();
		}

		private static void HandleResponseException( Response res, Exception e )
		{
			try
			{
				Debug.LogException( e );
				if ( ActiveUX == null || UIManager.Instance.TitleDialog != null )
				{
					ExitGame();
				}
				else
				{
					SendClientException( "HandleResponseException: " + e );
				}	
			}
			catch
			{
				ExitGame();
			}
		}

		static bool sHandleSessionRequiresRestartOnNextFrame = false;
		static SessionRequiresRestartReason sHandleSessionRequiresRestartOnNextFrameReason;
		private static void HandleSessionRequiresRestart( SessionRequiresRestartReason reason )
		{
			// defer handling until next Update so it is done on the main thread instead of a web thread
			sHandleSessionRequiresRestartOnNextFrame = true;
			sHandleSessionRequiresRestartOnNextFrameReason = reason;
		}

		public static bool IsLowMemoryDevice { get; private set; }
		public static bool IsLowCPUDevice { get; private set; }
		public static void SetupPerformanceFlags()
		{
			IsLowCPUDevice = true;
			IsLowMemoryDevice = false;
			var match = Regex.Match( SystemInfo.graphicsDeviceVersion, @"opengl\s+es\s+(\d+)\.(\d+)", RegexOptions.IgnoreCase );
			if (match.Groups.Count >= 3)
			{
				int major, minor;
				if (Int32.TryParse(match.Groups[1].Value, out major) &&
					Int32.TryParse(match.Groups[2].Value, out minor) &&
					major >= 3)
				{
					IsLowCPUDevice = false;
				}
			}

			// treat every device as a low cpu device
			IsLowCPUDevice = true;
			IsLowMemoryDevice = false;

#if UNITY_ANDROID
			if ( IsLowCPUDevice)
			{
				QualitySettings.SetQualityLevel( 0 );
			}
#endif
		}

		private static void SetFrameRate( int highEnd, int lowEnd )
		{
			Application.targetFrameRate = IsLowCPUDevice ? lowEnd : highEnd;
		}
		#endregion // Client Event Handlers

		void Awake()
		{
			PlayerPrefs.DeleteKey( "IgnoreApplicationPausedTimeThreshold" ); // "cuz I can't figure out why this keeps coming back
			BaseTimeScale = 1.0f;

			// log the date and time to console.log for reference
			var now = DateTime.Now;
			BFDebug.LogDeviceOutput( "{0} {1}:", now.ToShortDateString(), now.ToShortTimeString() );

			if( sInstance != null )
			{
				throw new Exception( "Multiple instances of Anvil!" );
			}

			sInstance = this;
			sScreenDpi = Screen.dpi;
			if( DefaultScreenResolution.width == 0 && DefaultScreenResolution.height == 0 && DefaultScreenResolution.refreshRate == 0 )
			{
				DefaultScreenResolution = Screen.currentResolution;
			}

			LoadBuildConfig();
			SetupPerformanceFlags();
			SetFrameRate(10, 10);
			
			RequestManager.ResponseExceptionHandler = HandleResponseException;
			RequestManager.SessionRequiresRestartHandler = HandleSessionRequiresRestart;
			RequestManager.Initialize();

			CurrentLocale = "en";
			LoadBuiltInStrings();

			RTSData.RegisterProtoTypes();

			LoadingBar.Setup( LoadingBar.LoadingStates.InitialScene );
		}

		static void ShowUnableToDownloadContentError( string assetGroupName, Action<int, int> callback, string errorMessage = null )
		{
			LoadingBar.Setup( LoadingBar.LoadingStates.Finished );

			if( Application.internetReachability == NetworkReachability.NotReachable )
			{
				BFNativeAppUtility.ShowNativeAlert( BuiltInStrings.Instance.ERROR, BuiltInStrings.Instance.CONNECT_FAILED, BuiltInStrings.Instance.BUTTON_OK, () => DownloadContent( assetGroupName, null, null, callback ) );
			}
			else
			{
                UIManager.Instance.ShowErrorMessageBox(MessageBox.ButtonState.CheckOnly, BuiltInStrings.Instance.ERROR,
                    errorMessage ?? BuiltInStrings.Instance.UNABLE_TO_DOWNLOAD_CONTENT, () => DownloadContent( assetGroupName, null, null, callback ), null );
			}
		}

		static void LoadShadersFromBundle( AssetBundle bundle_ )
		{
			foreach( var shader in bundle_.LoadAllAssets<Shader>() )
			{
				BFShaderUtility.AddShader( shader );
			}
		}

		static void PreloadSharedAudioObject( List<IAssetRequest> bundleRequests_, Action callback_ )
		{
			if ( EnableAssetBundles )
			{
				callback_();
			}
			else
			{
				callback_();
			}
		}

		static void PreloadAudio( List<IAssetRequest> bundleRequests_, List<IAssetRequest> assetRequests_, Action callback_ )
		{
				PreloadSharedAudioObject( bundleRequests_, () =>
				{
					AssetManager.RequestAsset<GameObject>( "Sound/AudioController", ( req ) =>
														   {
															   if( req.status == AssetRequestStatus.Loaded )
															   {
																   BFAudioManager.Initialize();
																   BFAudioManager.RootAudioController = GameObject.Instantiate( req.asset );
																   BFAudioManager.RootAudioController.name = "AudioController";
																   BFAudioManager.SetMusicVolume( PlayerPrefs.GetFloat( "MusicVolume", 1.0f ), false );
																   BFAudioManager.SetEffectsVolume( PlayerPrefs.GetFloat( "SFXVolume", 1.0f ), false );
																   assetRequests_.Add( BFAudioManager.LoadAudioController( "Sound/AudioController_common" ) );

																   callback_();
															   }
														   } );
				} );
		}

		static void PreloadShaders( List<IAssetRequest> bundleRequests_, Action callback_ )
		{
			if ( !cPreloadShaders )
			{
				if ( callback_ != null )
				{
					callback_();
				}
				return;
			}
			bundleRequests_.Add(
				AssetManager.LoadAssetBundle( "Shaders",
											  ( req ) =>
											  {
												  var bundle = req.asset;
												  if( bundle != null )
												  {
													  var shaders = bundle.LoadAllAssets<Shader>();
													  for( int i = 0; i < shaders.Length; ++i )
													  {
														  BFShaderUtility.AddShader( shaders[ i ] );
													  }
												  }

												  callback_();
											  } ) );
		}


		private static void PreloadAssets( Action callback )
		{
			LoadingBar.Setup( LoadingBar.LoadingStates.Preloading );
			var preloadRequests = new List<IAssetRequest>();

			PreloadAudio( _preloadedBundleRequests, preloadRequests, () =>
																	 {
																		 preloadRequests.Add( AssetManager.RequestAsset<GameObject>( "UI/BuilderOverlay/CardCollectionDialog",
																																	 req =>
																																	 {
																																		 req.Retain();
																																	 } ) );
																		 preloadRequests.Add( AssetManager.RequestAsset<GameObject>( "UI/BattleOverlay/BattleOverlayCanvas",
																																	 req =>
																																	 {
																																		 req.Retain();
																																	 } ) );

																		 if( EnableAssetBundles )
																		 {
																			 PreloadShaders( _preloadedBundleRequests, () =>
																															{
																																if ( cPreloadBundleNames )
																																{
																																	string[] bundleNames =
																																	{
																																		"FX"
																																	};

																																	foreach ( var bundleName in bundleNames )
																																	{
																																		_preloadedBundleRequests.Add( AssetManager.LoadAssetBundle( bundleName ) );
																																	}
																																}

																																preloadRequests = _preloadedBundleRequests.Concat(preloadRequests);

																																AssetManager.WaitForAssets( preloadRequests.ToArray(), false, multiRequest =>
																																													  {
																																														  callback();
																																													  } );
																															} );
																		 }
																		 else
																		 {
																			 AssetManager.WaitForAssets( preloadRequests.ToArray(), false, multiRequest =>
																																  {
																																	  callback();
																																  } );
																		 }
																	 } );
		}

		private static void CleanupPreloadedBundles()
		{
			BFShaderUtility.ClearShaders();

			foreach( var bundleRequest in _preloadedBundleRequests )
			{
				bundleRequest.Release();
			}

			_preloadedBundleRequests.Clear();

			AssetManager.Cleanup();
		}


		public static void DownloadContent( string assetGroupName, string assetUrlBase, string assetManifestVersion, Action<int, int> callback)
		{
			if ( !EnableAssetBundles )
			{
				callback(0, 0);
				return;
			}

			if (string.IsNullOrEmpty(assetManifestVersion) || string.IsNullOrEmpty(assetUrlBase))
			{
				var versionsRequest = new Request(string.Format("{0}/client_config/{1}?version={2}",
					CurrentConfig.appUrl, CurrentConfig.assetPlatform, CurrentConfig.bundleVersion), RequestCategory.App);

				var serverVersion = PlayerPrefs.GetString("DefaultAppServerVersion");
				if (serverVersion.IsNullOrEmpty())
				{
					serverVersion = CurrentConfig.defaultServerVersion;
				}
				var clientVersion = string.Format("{0}-{1}", CurrentConfig.assetPlatform, CurrentConfig.bundleVersion);
				versionsRequest.AddHeader("bf-version", serverVersion);
				versionsRequest.AddHeader("bf-client", clientVersion);

				RequestManager.QueueRequest(versionsRequest, (res) =>
				{
					var versionFromServer = res.GetResponseHeader("bf-version");
					if (!string.IsNullOrEmpty(versionFromServer))
					{
						PlayerPrefs.SetString("DefaultAppServerVersion", versionFromServer);
					}

					if (res.IsError)
					{
						string errorMessage = null;

						ShowUnableToDownloadContentError(assetGroupName, callback, errorMessage);
					}
					else if (!MiniJSON.Json.GetValue(res.JSONObject, "supported_client", false))
					{
						UIManager.Instance.HideConnectingPopUp();
						UIManager.Instance.ShowMessageBox(new MessageBox.SetupState
						{
							btnState = MessageBox.ButtonState.CheckOnly,
							title = BuiltInStrings.Instance.UNSUPPORTED_VERSION,
							message = BuiltInStrings.Instance.VERSION_OUTDATED_MSG,
							okLabel = BuiltInStrings.Instance.GO_TO_STORE,
							okCb = () => Application.OpenURL(CurrentConfig.appStoreURL)
						});
					}
					else
					{
						assetUrlBase = CurrentConfig.GetValue<string>("assetUrlBase", null) ?? MiniJSON.Json.GetValue<string>(res.JSONObject, "asset_url_base", null);
						assetManifestVersion = CurrentConfig.GetValue<string>("assetManifestVersion", null) ?? MiniJSON.Json.GetValue<string>(res.JSONObject, "asset_manifest_version", null);

						if (String.IsNullOrEmpty(assetUrlBase) || String.IsNullOrEmpty(assetManifestVersion))
						{
							throw new Exception(string.Format("Unable to download asset manifest assetUrlBase = {0} assetManifestVersion = {1}", assetUrlBase, assetManifestVersion));
						}
						else
						{
							DownloadContent(assetGroupName, assetUrlBase, assetManifestVersion, callback);
						}
					}
				});
			}
			else
			{
				AssetManager.AssetUrlBase = assetUrlBase;
				AssetManager.RequestAsset<AssetManifest>(AssetManager.AssetUrlForHash(assetManifestVersion), assetRequest =>
				{
					if (assetRequest.status != AssetRequestStatus.Loaded)
					{
						ShowUnableToDownloadContentError(assetGroupName, callback);
					}
					else
					{
						if (!UnityEngine.Application.isEditor)
						{
							using (var byteStream = new MemoryStream())
							{
								using (var writer = new System.IO.StreamWriter(byteStream))
								{
									assetRequest.asset.Save(writer);
									writer.Flush();

									AssetManager.CacheDownloadedAsset(assetRequest, byteStream.ToArray());
								}
							}
						}


						AssetManager.Manifest = assetRequest.asset;

						if (string.IsNullOrEmpty(assetGroupName))
						{
							callback(0, 0);
						}
						else
						{
							var downloadEntries = new HashSet<AssetManifest.DownloadEntry>();
							var unpackEntries = new HashSet<AssetManifest.DownloadEntry>();
							GetMissingContent(assetGroupName, downloadEntries, unpackEntries);

							// Bundle Mods for Custom Mail
							{
								var mailAssetNames = new List<string>();
								var mailDialogProto = RTSData.LoadedData.GetProtoObject<ProtoDialog>("Banners");
								var dialogObjects = mailDialogProto.DialogObjects;
								for (var i = 0; i < dialogObjects.Count; i++)
								{
									mailAssetNames = dialogObjects[i].GetAllAssetNames(mailAssetNames);
								}

								GetMissingContent(mailAssetNames, downloadEntries, unpackEntries);
							}

							OnContentDownloadAccepted(assetGroupName, downloadEntries, unpackEntries, callback);
						}
					}
				});
			}
		}
		
		public static void BlockAndDownloadContent( string assetGroupName = null )
		{
			if( BuilderSim == null )
			{
				return;
			}
            assetGroupName = "Full";
			if( sDownloadedAssetGroups.Contains( assetGroupName ) )
			{
				// already downloaded
				return;
			}

			var downloadEntries = new HashSet<AssetManifest.DownloadEntry>();
			var unpackEntries = new HashSet<AssetManifest.DownloadEntry>();
            GetMissingContent(assetGroupName, downloadEntries, unpackEntries);
			if( downloadEntries.Count == 0 && unpackEntries.Count == 0 )
			{
				// no missing entries, must be already downloaded
				sDownloadedAssetGroups.Add( assetGroupName );
				return;
			}
		}

		private static void GetMissingContent( List<string> assetNames, HashSet<AssetManifest.DownloadEntry> downloadEntries, HashSet<AssetManifest.DownloadEntry> unpackEntries )
		{
			if( AssetManager.Manifest == null )
			{
				return;
			}

			var bundlesToCheck = new List<AssetManifest.BundleEntry>();
			for( int i = 0; i < assetNames.Count; ++i )
			{
				var bundle = AssetManager.Manifest.GetBundleContainingAsset( assetNames[ i ] );
				if( bundle == null )
				{
					continue;
				}

				bundlesToCheck.Add( bundle );
			}

			SetupBundleDownloadAndUnpackEntries(bundlesToCheck, (bundle) => { return null; }, downloadEntries, unpackEntries);
		}

		private static void GetMissingContent( string groupName, HashSet<AssetManifest.DownloadEntry> downloadEntries, HashSet<AssetManifest.DownloadEntry> unpackEntries )
		{
			if( AssetManager.Manifest == null )
			{
				return;
			}

			var downloadGroup = AssetManager.Manifest.GetDownloadGroupByName( groupName ?? "")
				?? AssetManager.Manifest.GetDownloadGroupByName( "Full" );
			if( downloadGroup == null )
			{
				return;
			}

			SetupBundleDownloadAndUnpackEntries(downloadGroup.bundles, (bundle) => { return downloadGroup.GetPackageContainingBundle(bundle); }, downloadEntries, unpackEntries);
		}

		internal static void SetupBundleDownloadAndUnpackEntries(List<AssetManifest.BundleEntry> bundlesToConsider, Func<AssetManifest.BundleEntry, AssetManifest.PackageEntry> getPackage, HashSet<AssetManifest.DownloadEntry> downloadEntries, HashSet<AssetManifest.DownloadEntry> unpackEntries)
		{
			foreach (var bundle in bundlesToConsider)
			{
				if (AssetManager.IsUnpacked(bundle) == true)
					continue;

				if (AssetManager.IsReadyToUnpack(bundle) == true)
				{
					if (unpackEntries != null)
						unpackEntries.Add(bundle);

					continue;
				}

				var package = getPackage(bundle);
				if (package == null)
				{
					if (downloadEntries != null)
						downloadEntries.Add(bundle);

					continue;
				}

				if (AssetManager.IsReadyToUnpack(package) == true)
				{
					if (unpackEntries != null)
						unpackEntries.Add(package);
				}
				else
				{
					if (downloadEntries != null)
						downloadEntries.Add(package);
				}
			}
		}

		private static Action<ContentDownloadRequest> CreateDownloadRequestHandler(AssetManifest.DownloadEntry downloadEntry, List<ContentDownloadRequest> contentRequests, Queue<BundleComp.UnpackRequest> unpackRequests, List<Exception> downloadErrors)
		{
			return ( ContentDownloadRequest contentRequest ) =>
			{
				contentRequests.Remove( contentRequest );

				if( contentRequest.status == ContentDownloadRequestStatus.Error )
				{
					downloadErrors.Add( contentRequest.error ?? new Exception( "Unknown download error" ) );
				}
				else
				{
			 		if ( downloadEntry.packed )
					{
						unpackRequests.Enqueue( BundleComp.UnpackArchiveAsync( AssetManager.GetCachePath( downloadEntry ), AssetManager.UnpackedContentCachePath ) );
					}
				}
			};
		}

		private void UpdateUnpackRequests(Queue<BundleComp.UnpackRequest> unpackRequests)
		{
			while( unpackRequests.Count > 0 && unpackRequests.Peek().status >= BundleComp.UnpackResult.Succeeded )
			{
				AssetManager.OnUnpackRequestComplete( unpackRequests.Dequeue() );
			}
		}

		private IEnumerator BackgroundDownloadContent( string assetGroupName )
		{
			// wait until the main download coroutine finishes, then check for content again.
			while( ContentDownloader.IsDownloading )
			{
				yield return null;
			}

			// check if there's anything else to download in the full group
			var downloadEntries = new HashSet<AssetManifest.DownloadEntry>();
			GetMissingContent( assetGroupName, downloadEntries, null );
			if( downloadEntries.Count > 0 )
			{
				ContentDownloader.ResetStats();

				long numBytesToDownload = 0;
				bool downloadSucceeded = true;

				var contentDownloadStartTime = DateTime.UtcNow;
				var contentDownloadNextProgressStatUpdate = contentDownloadStartTime + ContentDownloadProgressStatInterval;
				StatsTracking.LogContentDownloadBegin( StatsTracking.DownloadType.Background, assetGroupName );

				foreach( var downloadEntry in downloadEntries )
				{
					numBytesToDownload += downloadEntry.size;
					ContentDownloader.QueueDownload( AssetManager.AssetUrlForHash( downloadEntry.hash ), AssetManager.GetCachePath( downloadEntry, !downloadEntry.packed ), downloadEntry.size,
					                                 (req) => downloadSucceeded &= req.status == ContentDownloadRequestStatus.Loaded );
				}

				while( ContentDownloader.IsDownloading )
				{
					var currentTime = DateTime.UtcNow;
					if( currentTime > contentDownloadNextProgressStatUpdate )
					{
						StatsTracking.LogContentDownloadProgress( StatsTracking.DownloadType.Background, assetGroupName, currentTime - contentDownloadStartTime, ContentDownloader.NumCompletedBytes, numBytesToDownload );
						contentDownloadNextProgressStatUpdate = contentDownloadNextProgressStatUpdate + ContentDownloadProgressStatInterval;
					}

					yield return null;
				}

				if( downloadSucceeded )
				{
					StatsTracking.LogContentDownloadComplete( StatsTracking.DownloadType.Background, assetGroupName, DateTime.UtcNow - contentDownloadStartTime );
				}
				else
				{
					StatsTracking.LogContentDownloadFail( StatsTracking.DownloadType.Background, assetGroupName, DateTime.UtcNow - contentDownloadStartTime );
				}
			}
		}
		private IEnumerator WaitForContentDownloads(string assetGroupName, HashSet<AssetManifest.DownloadEntry> downloadEntries, HashSet<AssetManifest.DownloadEntry> unpackEntries, Action<int, int> callback)
		{
			if( AssetManager.Manifest == null )
			{
				callback(0, 0);
				yield break;
			}

			ContentDownloader.ResetStats();

			var unpackRequests = new Queue<BundleComp.UnpackRequest>();

			foreach( var unpackEntry in unpackEntries )
			{
				unpackRequests.Enqueue( BundleComp.UnpackArchiveAsync( AssetManager.GetCachePath( unpackEntry ), AssetManager.UnpackedContentCachePath ) );
			}

			var contentRequests = new List<ContentDownloadRequest>();

			long numBytesToDownload = 0;

			var downloadErrors = new List<Exception>();

			var sortedDownloadEntries = new List<AssetManifest.DownloadEntry>(downloadEntries);

			// randomize the order of downloads :)
			for (int i = sortedDownloadEntries.Count - 1; i > 0; --i)
			{
				int j = UnityEngine.Random.Range(0, i + 1);
				var tmp = sortedDownloadEntries[i];
				sortedDownloadEntries[i] = sortedDownloadEntries[j];
				sortedDownloadEntries[j] = tmp;
			}

			// Queue external downloads first
			foreach( var downloadEntry in sortedDownloadEntries )
			{
				var downloadUrl = AssetManager.AssetUrlForHash( downloadEntry.hash );
				if ( !downloadUrl.StartsWith( AssetManager.BuiltInAssetUrl ) )
				{
					numBytesToDownload += downloadEntry.size;

					var onDownloadRequestComplete = CreateDownloadRequestHandler(downloadEntry, contentRequests, unpackRequests, downloadErrors);

					contentRequests.Add( ContentDownloader.QueueDownload( AssetManager.AssetUrlForHash( downloadEntry.hash ), AssetManager.GetCachePath( downloadEntry, !downloadEntry.packed ), downloadEntry.size, onDownloadRequestComplete ) );
				}
			}

			var contentDownloadStartTime = DateTime.UtcNow;
			var contentDownloadNextProgressStatUpdate = contentDownloadStartTime + ContentDownloadProgressStatInterval;
			if ( contentRequests.Count > 0)
			{
				StatsTracking.DownloadType statsDownloadType = DeviceCompletedFirstContentDL ? StatsTracking.DownloadType.Update : StatsTracking.DownloadType.Initial;
				StatsTracking.LogContentDownloadBegin( statsDownloadType, assetGroupName );

				LoadingBar.Setup( () => (float)ContentDownloader.NumCompletedBytes / numBytesToDownload, () => string.Format( BuiltInStrings.Instance.DOWNLOAD_STATUS_MESSAGE, ( ContentDownloader.NumCompletedBytes / 1000000.0f ).ToString( "N1" ), ( numBytesToDownload / 1000000.0f ).ToString( "N1" ) ) );

				var previousNumCompletedBytes = ContentDownloader.NumCompletedBytes;
				while( contentRequests.Count > 0 )
				{
					var currentTime = DateTime.UtcNow;
					if( currentTime > contentDownloadNextProgressStatUpdate && ContentDownloader.IsPaused == false )
					{
						StatsTracking.LogContentDownloadProgress( statsDownloadType, assetGroupName, currentTime - contentDownloadStartTime, ContentDownloader.NumCompletedBytes, numBytesToDownload );

						if( previousNumCompletedBytes == ContentDownloader.NumCompletedBytes )
						{
							ContentDownloader.IsPaused = true;

							// the download is stalled, let users know and pause download
							// don't show this message if the download has stalled because of a full drive
							if( downloadErrors.Count != 0 )
							{
								bool diskError = downloadErrors.Exists( ContentDownloadRequest.IsDiskFullException );
								if( diskError )
								{
									break;
								}
							}

							// show alert and wait until dismissed to resume downloading
							BFNativeAppUtility.ShowNativeAlert( BuiltInStrings.Instance.ERROR, BuiltInStrings.Instance.CONNECT_FAILED, BuiltInStrings.Instance.BUTTON_OK, () =>
							{
								ContentDownloader.IsPaused = false;
								previousNumCompletedBytes = ContentDownloader.NumCompletedBytes;
								contentDownloadNextProgressStatUpdate = DateTime.UtcNow + ContentDownloadProgressStatInterval;
							} );
						}

						previousNumCompletedBytes = ContentDownloader.NumCompletedBytes;
						contentDownloadNextProgressStatUpdate = contentDownloadNextProgressStatUpdate + ContentDownloadProgressStatInterval;
					}

					UpdateUnpackRequests( unpackRequests );

					yield return null;
				}

				if( downloadErrors.Count == 0 )
				{
					StatsTracking.LogContentDownloadComplete( statsDownloadType, assetGroupName, DateTime.UtcNow - contentDownloadStartTime );
				}
				else
				{
					StatsTracking.LogContentDownloadFail( statsDownloadType, assetGroupName, DateTime.UtcNow - contentDownloadStartTime );

					bool diskError = downloadErrors.Exists( ContentDownloadRequest.IsDiskFullException );

					// clean up remaining ContentDownloadRequests
					BundleComp.CancelAllUnpackRequests();
					ContentDownloader.CancelAllDownloads();

					string additionalErrorDetails = ( diskError ) ? BuiltInStrings.Instance.DISK_FULL_MESSAGE : null;
					ShowUnableToDownloadContentError( assetGroupName, callback, additionalErrorDetails );
					yield break;
				}
			}

			ContentDownloader.ResetStats();
			numBytesToDownload = 0;
			foreach( var downloadEntry in sortedDownloadEntries )
			{
				var downloadUrl = AssetManager.AssetUrlForHash( downloadEntry.hash );

				if ( downloadUrl.StartsWith( AssetManager.BuiltInAssetUrl ) )
				{
					numBytesToDownload += downloadEntry.size;

					var onDownloadRequestComplete = CreateDownloadRequestHandler(downloadEntry, contentRequests, unpackRequests, downloadErrors);

					contentRequests.Add(ContentDownloader.QueueDownload(AssetManager.AssetUrlForHash(downloadEntry.hash), AssetManager.GetCachePath(downloadEntry, !downloadEntry.packed), downloadEntry.size, onDownloadRequestComplete));
				}
			}

			if ( contentRequests.Count > 0 )
			{
				var processingMessage = "" + BuiltInStrings.Instance.PROCESSING_ASSETS;
				LoadingBar.Setup( () => ( float ) ContentDownloader.NumCompletedBytes / numBytesToDownload, () => processingMessage );

				while( contentRequests.Count > 0 )
				{
					UpdateUnpackRequests( unpackRequests );
					yield return null;
				}

				bool diskError = downloadErrors.Exists( ContentDownloadRequest.IsDiskFullException );
				if( diskError )
				{
					// clean up remaining ContentDownloadRequests
					BundleComp.CancelAllUnpackRequests();
					ContentDownloader.CancelAllDownloads();

					ShowUnableToDownloadContentError( assetGroupName, callback, BuiltInStrings.Instance.DISK_FULL_MESSAGE );
					yield break;
				}
			}

			if( unpackRequests.Count > 0 )
			{
				// NOTE: Unpacking includes decompressing, writing to disk and hash checking... Given the scale of the issue, there are two options
				// A) Keep the current approach so each file must be completed before progress is made. This has the problem of low progress early on since there is no guarantee
				//    that enough files will be completed unpacked before progress can be incremented again. The benefit is that there will be constant forward progress (ignore time per file).
				//
				// B) Change the approach so progress is incremented more often. This can either be done using dummy progress updates (waiting for the progress bar to increment enough) or
				//    using actual progress updates as the progress of uncompressing the files is taken into account opposed to all at once at the end. This has the problem of some file
				//    taking a lot of time (eg 10+ seconds) without much progress... essentially, it would need to be sliced into smaller file chunks. The benefit is that there would be more progess early on.

				UpdateUnpackRequests( unpackRequests );

				// update the progress bar through the unpacking process
				var numBundlesToDecompress = unpackRequests.Count;
				var unpackingMessage = "" + BuiltInStrings.Instance.UNPACKING_ASSETS;
				LoadingBar.Setup( () => 1f - ( ( float ) unpackRequests.Count / numBundlesToDecompress ), () => unpackingMessage );

				while( unpackRequests.Count > 0 )
				{
					UpdateUnpackRequests( unpackRequests );
					yield return null;
				}
			}

			sDownloadedAssetGroups.Add( assetGroupName );
			callback(0, 0);
		}

		static void OnContentDownloadAccepted( string assetGroupName, HashSet<AssetManifest.DownloadEntry> downloadEntries_, HashSet<AssetManifest.DownloadEntry> unpackEntries_, Action<int, int> callback_)
		{
			sInstance.StartCoroutine( sInstance.WaitForContentDownloads( assetGroupName, downloadEntries_, unpackEntries_, callback_) );
		}

		/// <summary>
		/// Logins this instance.
		/// </summary>
		public static void Login()
		{
			sLoginStopwatch.Reset();
			sLoginStopwatch.Start();

			SetFrameRate(10, 10);

			RTSSession.CurrentConfig = CurrentConfig;
			sSession = new RTSSession();

			// reset the list of downloaded content
			sDownloadedAssetGroups.Clear();

			LoadingBar.Setup( LoadingBar.LoadingStates.Login );

			sInstance.StopCoroutine( "WaitForRaveLogin" );
			sInstance.StartCoroutine( sInstance.WaitForRaveLogin( () => Session.Login( PostLogin, ( error) => {
						var header = "Error!";
						var message = string.Empty;
						if (error.ResponseError == Response.ErrorType.Connection)
						{
							message = "Connect Failed\nPress OK to retry.";
						}
						else
						{
							message = "Session Init Error";
						}
					UIManager.Instance.ShowMessageBoxNoTMP(MessageBox.ButtonState.CheckOnly, header, message, Login, null );
			})));
		}

		public static void SavePlayerData()
		{
			if( sSession != null )
			{
				sSession.SavePlayerState();
			}
		}

		// keep this method alive until we remove the cloning and backup features for good
		public static void CloneUserState( long bfid_ )
		{
		}

		// keep this method alive until we remove the cloning and backup features for good
		public static void BackupUserState()
		{
		}

		// keep this method alive until we remove the cloning and backup features for good
		public static void RestoreUserState()
		{
		}

		static public void PostLogin()
		{
			SetDisplaySettings("Default");
			BuilderSim.StartSession( DateTime.UtcNow, Session.SessionID );

			BFAudioManager.Cleanup();
			CleanupPreloadedBundles();

			LoadingBar.Setup(LoadingBar.LoadingStates.PostLogin);

			_receivedMemoryWarning = false;

			ShowSessionWarning(() =>
			{
				DownloadContent("Full", null, null, (numDownloads, numSuccesses) =>
				{
					PreloadAssets(() =>
					{
						LoadingBar.Setup( LoadingBar.LoadingStates.Finalization);
						StartSessionSim();

						LoadingBar.Setup(LoadingBar.LoadingStates.LastStep);
					});
				});
			});
		}

		private static void ShowSessionWarning( Action callback )
		{
			if ( string.IsNullOrEmpty( sSession.SessionWarningMessage ) )
			{
				callback();
			}
			else
			{
				if ( sSession.EnableSessionWarningContinue )
				{
					UIManager.Instance.ShowMessageBox( new MessageBox.SetupState( true )
					{
						btnState = MessageBox.ButtonState.CheckOnly,
						title = sSession.SessionWarningTitle ?? "Session Warning",
						message = sSession.SessionWarningMessage,
						okLabel = BuiltInStrings.Instance.BUTTON_OK,
						okCb = callback
					} );
				}
				else
				{
					UIManager.Instance.ShowMessageBox( new MessageBox.SetupState
					{
						btnState = MessageBox.ButtonState.CheckOnly,
						title = sSession.SessionWarningTitle ?? "Session Warning",
						message = sSession.SessionWarningMessage
					} );
				}
			}
		}

		public static void ResetToLogin(bool save_ = false)
		{
			if( save_ )
			{
				SavePlayerData();
			}

			UxManager.Restarting = true;

			RequestManager.ClearRequestQueue();
			RequestManager.PauseRequestQueue = true;

			if ( UIManager.Instance != null )
			{
				UIManager.Instance.CancelAllRequests();
				UIManager.Instance.HideConnectingPopUp();
				UIManager.Instance.PopAll();
			}

			UxManager.AssetCaches.Cleanup();
			AssetManager.Cleanup();

			if (MailManagerUX.Instance != null)
			{
				MailManagerUX.Instance.Kill();
			}

			if (FeedManagerUX.Instance != null)
			{
				FeedManagerUX.Instance.Kill();
			}

			if (ChatManagerUX.Instance != null)
			{
				ChatManagerUX.Instance.Kill();
			}
			if (FollowerManagerUX.Instance != null)
			{
				FollowerManagerUX.Instance.Kill();
			}
			if (GuildManagerUX.Instance != null)
			{
				GuildManagerUX.Instance.Kill();
			}
			if (GuildWarManagerUX.Instance != null)
			{
				GuildWarManagerUX.Instance.Kill();
			}

			RequestManager.OnGameAppReset();

			AssetManager.RunGarbageCollection();

            UIManager.Instance.ShowTitleDialog(false);

			BundleComp.CancelAllUnpackRequests();
			ContentDownloader.CancelAllDownloads();
			sSession = null;

			RequestManager.ClearRequestQueue();

			UxManager.Restarting = false;

			StartGame();
		}

		private IEnumerator WaitForRaveLogin( Action callback )
		{
			while( !RaveSocial.IsLoggedIn() )
			{
				yield return null;
			}

			callback();
		}

		public static void LaunchLogInDialog()
		{
			if ( !RaveSocial.IsEnabled() )
			{
				return;
			}

			if( RaveSocial.IsLoggedIn() && !RaveSocial.IsAnonymous() )
			{
				// already logged in
				return;
			}
        }

		public static void LogInDialogClosed()
		{
			RaveSocial.ShowLoginScene();
		}

		static void StartSessionSim()
		{
			bool doBackgroundDownload = true; // always run Background Download Content

			if( doBackgroundDownload )
			{
				sInstance.StartCoroutine( sInstance.BackgroundDownloadContent( "Full" ) );
			}

			SetFrameRate(30,30);

			if ( sSession.Sim == null )
			{
				throw new InvalidOperationException( "sSession.Sim == null" );
			}

			UxManager = new UxManager( sSession );

			InitializeInAppPurchase( ( errorMessage ) =>
									 {
										 if( errorMessage != null )
										 {
											 Debug.Log( errorMessage );
										 }
									 } );


			// Register any required local notifications
			sInstance.PublishUXLocalNotificationCancelEvent();

			// Log Login time
			Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "LoginTime", sLoginStopwatch.ElapsedMilliseconds);
		}
		
		static void LoadBuildConfig()
		{
			var buildConfigText = Resources.Load<TextAsset>("config").text;
			CurrentConfig = new AnvilBuildConfig();
			CurrentConfig.LoadFromJson( buildConfigText );

			RTSSession.CurrentConfig = CurrentConfig;
		}
		
		static void OnInitializationStepComplete()
		{
			OnPlayOnline();
		}

		static void OnPlayOnline()
		{
            RTSSession.UseLocalStorage = RTSSession.RunOffline = false;
            StartGame();
		}

		static void OnPlayOffline()
		{
			RTSSession.UseLocalStorage = RTSSession.RunOffline = true;
			StartGame();
		}

		/// <summary>
		/// Start this instance.
		/// </summary>
		static void StartGame()
		{
			LoadingBar.Setup(LoadingBar.LoadingStates.LocalProtoData);
			
			Debug.Log("Not loading local ProtoData because it will be downloaded from the Server.");

			RefreshTimeScale();

			Login();
		}

		private static void OnMemoryWarning()
		{
			if( sSession != null && !_receivedMemoryWarning )
			{
				_receivedMemoryWarning = true;
				sSession.SendClientPerfEvent( "low_memory" );
			}

		}

		DateTime mApplicationPausedTime = DateTime.MinValue;
		bool mOnApplicationPauseHitFirstCall = false;

		void OnApplicationPause( bool isPaused_ )
		{
			if( isPaused_ )
			{
				mApplicationPausedTime = DateTime.UtcNow;

				if( ActiveUX != null )
				{
					RegisterLocalNotifications();
					Session.UploadClientMetrics( true );
				}

				BFNativeAppUtility.UnregisterForMemoryWarnings();

				if( BuilderSim != null )
				{
					StatsTracking.LogBFESessionEnd();
					StatsTracking.LogBFEGuildStatus();
					StatsTracking.LogBFECardSnapshot();
				}
			}
			else
			{
				TimeSpan timeSinceLastHit = TimeSpan.Zero;

				if( !mOnApplicationPauseHitFirstCall )
				{
					mOnApplicationPauseHitFirstCall = true;
				}
				else
				{
					// We're no longer paused
					if( mApplicationPausedTime != DateTime.MinValue )
					{
						timeSinceLastHit = DateTime.UtcNow - mApplicationPausedTime;
						mApplicationPausedTime = DateTime.MinValue;
					}
				}

				TryLogLocalNotificationClicked();


				if( ActiveUX != null &&
					ApplicationPausedTimeThresholdForRestartEnabled &&
					!IgnoreApplicationPausedTimeThreshold &&
					timeSinceLastHit >= ApplicationPausedTimeThresholdForRestart )
				{
					_forceQuitToTitleNextUpdate = true;
				}

				if( BuilderSim != null )
				{
					StatsTracking.LogBFESessionStart();
					StatsTracking.LogBFEGuildStatus();
					StatsTracking.LogBFECardSnapshot();
				}
			}
		}

		void OnApplicationQuit()
		{
			if ( Session != null )
			{
				Session.UploadClientMetrics( true );
			}
			BFAudioManager.Cleanup(); 
			CleanupPreloadedBundles();

			UxManager.AssetCaches.Cleanup();
			AssetManager.Cleanup();
			
			bfgPurchase.cleanupService();

			ContentDownloader.CancelAllDownloads();
			BundleComp.CancelAllUnpackRequests();
			sSession = null;

			Application.logMessageReceived -= HandleUnityApplicationLog;

			BFNativeAppUtility.UnregisterForMemoryWarnings();
		}

		static void LoadBuiltInStrings()
		{
            BuiltInStrings.Instance = new BuiltInStrings();
        }

		static void LoadStringTableLocally()
		{
		}

		public static void LoadLocStringsFromString( string data_ )
		{
		}

		static void LoadLocalProtoDataFromRaw()
		{
#if UNITY_EDITOR
                LoadLocalProtoDataFromBinary();
#endif
		}

		static void LoadLocalProtoDataFromBinary()
		{
			UnityEngine.Debug.Log( "loading ProtoData from Binary..." );
			var stopwatch = Stopwatch.StartNew();
#if UNITY_ANDROID
        	var textAsset = (TextAsset)Resources.Load("protoData_app");
#elif UNITY_IOS
        	var textAsset = (TextAsset)Resources.Load("protoData_app");
#else
            var textAsset = (TextAsset)Resources.Load("protoData");
#endif

			using( var memBuffer = new MemoryStream( textAsset.bytes ) )
			{
				RTSData.LoadedData = RTSData.DeserializeFromBytes( memBuffer );
			}
        	stopwatch.Stop();
        	Resources.UnloadAsset(textAsset);
			UnityEngine.Debug.Log( "...took " + stopwatch.Elapsed.TotalSeconds + " seconds." );
		}

        public static void LoadLocalProtoData()
		{
			LoadLocalProtoDataFromBinary();
        }

		private const float cDefaultMinTimeScale = 0f;
		private const float cDefaultMaxTimeScale = 10f;

		/// <summary>
		/// The time scale respects the DevTimeMultiplier for ZENVAVO server. otherwise don't use this for running the sim.
		/// </summary>
		public static float MinTimeScale
		{
			get { return PlayerPrefs.GetFloat( "MinTimeScale", 0 ); }
			set { PlayerPrefs.SetFloat( "TimeScale", value ); } // do not allow others to set this
		}

		public static float MaxTimeScale
		{
			get { return PlayerPrefs.GetFloat( "MaxTimeScale", cDefaultMaxTimeScale ); }
			set { PlayerPrefs.SetFloat( "TimeScale", value ); } // do not allow others to set this
		}

		/// <summary>
		/// The time scale respects the DevTimeMultiplier for ZENVAVO server. otherwise don't use this for running the sim.
		/// </summary>
		public static float BaseTimeScale
		{
			get { return PlayerPrefs.GetFloat( "TimeScale", 1f ); }
			set
			{
				PlayerPrefs.SetFloat( "TimeScale", value );
				RefreshTimeScale();
			}
		}

		/// <summary>
		/// The time scale respects the DevTimeMultiplier for ZENVAVO server. otherwise don't use this for running the sim.
		/// </summary>
		public static float OverrideTimeScale
		{
			get { return sOverrideTimeScale; }
			set
			{
				sOverrideTimeScale = value;
				RefreshTimeScale();
			}
		}

		static void RefreshTimeScale()
		{
			UnityEngine.Time.timeScale = OverrideTimeScale * BaseTimeScale;
		}

		static bool mReplayIsPaused;

		public static bool BattleSimReplayReadyToPlay;

		public static bool ReplayIsPaused
		{
			get { return mReplayIsPaused; }
			set
			{
				if( mReplayIsPaused == value )
					return;

				mReplayIsPaused = value;

				if( value == true )
				{
					// Pause it when play is pressed on end-of-battle replay replay dialog
					
					if( BattleSim != null && BattleSim.GameHasStarted == true )
					{
						Time.timeScale = 0.0f;
					}
				}
				else
				{
					if( BattleSim != null && BattleSim.GameHasStarted == false )
					{
						BattleReplay.Film.PlaybackCommandsToSimQueue();
					}

					RefreshTimeScale();
				}
			}
		}

		const string LogNotificationToFileKey = "LOG_NOTIFICATIONS_TO_FILE";
		const string LogNotificationFilenameKey = "LOG_NOTIFICATIONS_FILENAME";

		public static readonly bool NotificationLoggingEnabled = false;

		public static void DeleteNotificationLogFile()
		{
		}

		private void Start()
		{
			UIManager.SetDialogTimeToFirstShowHandler( ( Type type_, long time_ ) =>
													   {
														   if( sSession != null )
														   {
															   sSession.ClientMetrics.LogMetric( TimedMetricTracker.LogLevels.Normal, "DialogFirstShow", time_, type_.Name );
														   }
													   },
													   ( Type type_, string metric_, long time_ ) =>
													   {
														   if( sSession != null )
														   {
															   sSession.ClientMetrics.LogMetric( TimedMetricTracker.LogLevels.Verbose, "DialogTransition", time_, type_.Name, metric_ );
														   }
													   } );

			Application.logMessageReceived += HandleUnityApplicationLog;

			AppStartDateTime = DateTime.Now;

			InitializeRave();

			OnInitializationStepComplete();
		}

		public static void ShowRave()
		{
			if ( RaveSocial.IsEnabled () )
			{
				if ( !RaveSocial.IsLoggedIn () || RaveSocial.IsAnonymous () )
				{
					RaveSocial.ShowLoginScene ();
				}
				else
				{
					RaveSocial.ShowAccountInfoScreen ();
				}
			}
		}

		private static void InitializeRave()
		{
			if ( RaveSocial.IsEnabled () )
			{
				RaveSocial.Initialize( () => 
				{
					var raveId = RaveSocial.IsLoggedIn () ? RaveSocial.GetCurrentRaveId() : null;
					var cachedId = RTSSession.GetCachedRaveID();
					if ( raveId == null || cachedId == null )
					{
						// silently fail
					}
					else if ( raveId != cachedId && ActiveUX != null)
					{
						// quit to title when transitioning prom anonymous account to facebook/google account
						_forceQuitToTitleNextUpdate = true;
					}
				} );
			}
		}

		void Update()
		{
			// quit to ttitle as a hack-fix for PELMEVEL-1735
			if( _forceQuitToTitleNextUpdate )
			{
				_forceQuitToTitleNextUpdate = false;
				if (UxManager != null)
				{
					UxManager.QuitToTitle();
				}
				return; // early exit this frame so we can move to the new UxManager
			}

			try
			{
				if( sActiveUX != null && sActiveUX.mSimulation != null )
				{
					sActiveUX.mSimulation.DevModeOn = DevMode;
				}

				if( !_reset )
				{
					var isReplay = BattleSim != null && BattleSim.IsReplay;
					var isPaused = isReplay && ReplayIsPaused;

					RefreshTimeScale();
					UpdatePurchaseFailures();

					if( BattleSim != null && !isPaused )
					{
						var deltaTimeSpan = TimeSpan.FromSeconds(Time.deltaTime);
						BattleSim.UpdateGame(deltaTimeSpan);
					}

					if ( Session != null )
					{
						Session.UpdateToNow();
					}
				}
				
				AssetManager.Update();

				if ( sHandleSessionRequiresRestartOnNextFrame )
				{
					var reason = sHandleSessionRequiresRestartOnNextFrameReason;
					sHandleSessionRequiresRestartOnNextFrame = false;
					sHandleSessionRequiresRestartOnNextFrameReason = SessionRequiresRestartReason.None;
					switch ( reason )
					{
						case SessionRequiresRestartReason.Connection:
							Reset( BuiltInStrings.Instance.ERROR, "You lost connection to the server, press okay to restart" );
						break;
						
						case SessionRequiresRestartReason.OutOfSync:
							Reset( BuiltInStrings.Instance.ERROR, "You're out of sync with the server, press okay to restart" );
						break;

						case SessionRequiresRestartReason.ProtoData:
							Reset( BuiltInStrings.Instance.ERROR, BuiltInStrings.Instance.PROTODATA_VERSION_OUTDATED_MSG );
						break;

						case SessionRequiresRestartReason.AccessTokenNotBound:
							Reset( BuiltInStrings.Instance.ERROR, "(Old) Access token not found. Please restart to start a new game" );
						break;

						case SessionRequiresRestartReason.Unauthorized:
							Reset( BuiltInStrings.Instance.ERROR, BuiltInStrings.Instance.AUTHENTICATION_FAILED );
						break;

						case SessionRequiresRestartReason.SimModified:
							Reset( null, "Anvil just got better(tm)!  Please restart to continue playing" );
						break;

						case SessionRequiresRestartReason.KickedFromGuild:
							Reset( "Kicked from Guild", "You have been kicked from your guild, you must restart to continue playing" );
							break;
					}
				}
			}
			catch( Exception e )
			{		
				if (!m_displayingException)
				{
					SendClientException( e + "", null, null, true );
				}
			}

			if (mFrameTimer.IsRunning)
			{
				// store the timing result and reset the timer
				if (Session != null && Session.ClientMetrics.LogLevel >= TimedMetricTracker.LogLevels.Verbose)
				{
					var dialogStackNames = UIManager.Instance.GetDialogStackNames();

					Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Verbose, "FrameTime", mFrameTimer.ElapsedMilliseconds, 
						dialogStackNames != null && dialogStackNames.Length >= 1 ? dialogStackNames[0] : null,
						dialogStackNames != null && dialogStackNames.Length >= 2 ? dialogStackNames[1] : null,
						dialogStackNames != null && dialogStackNames.Length >= 3 ? dialogStackNames[2] : null);
				}
				mFrameTimer.Reset();
				mFrameTimer.Start();
			}
			else
			{
				mFrameTimer.Start();
			}

			if (Session != null)
			{
				Session.UploadClientMetrics(false);
			}
		}

		void LateUpdate()
		{
			AssetManager.LateUpdate();
		}

		public static void SetActiveUx( RTSBaseModeUX ux )
		{
			DestroyActiveUx();
			System.GC.Collect();
			sActiveUX = ux;
		}

		public static void DestroyActiveUx()
		{
			if( sActiveUX != null )
			{
				sActiveUX.Cleanup();
				GameObject.Destroy( sActiveUX.gameObject );
				sActiveUX = null;
			}

			UIManager.Instance.QuestToasterInstance.ForceHide();
		}

		/// <summary>
		/// Begins the battle sim.
		/// </summary>
		/// <param name="generated">Generated.</param>
		/// <param name="startTime">Start time.</param>
		/// <param name="scouting">If set to <c>true</c> scouting.</param>
		/// <param name="sandbox">If set to <c>true</c> sandbox.</param>
		public static void BeginBattleSim( GeneratedBattle generated, DateTime startTime, bool scouting = false, bool sandbox = false )
		{
			if( BattleSim != null )
			{
				EndBattleSim();
			}
			
			ClearBattleSimReplay();

			// there needs to be a tuple valued <DateTime, long, long> for replays to be easily indexed/shared & synced 
			// via network instead of relying on DateTime + generated.OpponentData.User.BFID
			sBattleSim = RTSBattleSim.Create( generated, startTime, true, sandbox );
			sBattleSimSetByStackTrace = new StackTrace( 0, true );  // this is for debugging but tracking how many places call into this

			sBattleSimReplay = BattleSimReplay.Create( BattleSim );

			var replayKey = SimulationReplay.CalculateReplayKey( startTime, Session.BFID, generated.OpponentData.User.BFID );
			Session.CacheReplay( replayKey, BattleReplay );
		}

		/// <summary>
		/// Begins the battle sim.
		/// </summary>
		/// <param name="replay">Replay.</param>
        /// <param name="restartingReplay">If you are restarting a replay you must set this to <c>true</c></param>
		public static void BeginBattleSim(BattleSimReplay replay, string replayKey, bool restartingReplay = false)
		{
            if ( !restartingReplay && BattleSim != null)
            {
                BFDebug.Assert( "Trying to start a battle sim replay while one was already loaded by\n:{0}", BFDebug.ExtractFormattedStackTrace( sBattleSimSetByStackTrace ) );

                #if UNITY_EDITOR
                EndBattleSim();
                #else
                return; // Don't allow this to happen.
                #endif
            }

            sBattleSim = RTSBattleSim.Create(replay.InitialState, replay.Film.StartTime, true, false);
			sBattleSimSetByStackTrace = new StackTrace( 0, true );  // this is for debugging but tracking how many places call into this

			sBattleSimReplay = replay;
			sBattleSimReplay.AttachForPlayback( BattleSim );
			BattleSim.FilmReplayKey = replayKey;

			ReplayIsPaused = true; // start paused

			if( BuilderSim != null && BuilderSim.GeneratedBattle != null )
			{
				BuilderSim.RemoveGenerateBattle();
			}
		}
		
		/// <summary>
		/// Ends the battle sim.
		/// </summary>
		public static void EndBattleSim()
		{
			if( BattleSim != null )
			{ 
				if( BattleReplay != null )
				{
					if(BattleSim.IsRecording)
					{
						BattleReplay.StopRecording();
					}
					else if(BattleSim.IsReplay)
					{
						BattleReplay.DetachFromPlayback();
						BattleReplay.Dispose();
					}
				}

				BattleSim.Destroy();

				sBattleSim = null;
				sBattleSimSetByStackTrace = null;
			}
		}

		public static void ClearBattleSimReplay()
		{
			if( sBattleSimReplay != null )
			{
				sBattleSimReplay.Dispose();
				sBattleSimReplay = null;
			}
		}

		public static void TestSelfBattle()
		{
			var cmd = new DebugAttackSelfCommand();
			UxManager.ProcessBuilderCommand( cmd, null, null );
		}

		public static void GetTokenForUser( string user, Action<string> callback_ )
		{
			if( sInstance != null )
			{
				sInstance.StartCoroutine( GetTokenForUserIter( user, callback_ ) );
			}
		}

		public static IEnumerator GetTokenForUserIter( string user, Action<string> callback_ )
		{
			var url = CurrentConfig.GetValue<string>( "appUrl", null ) + "/dev/token/" + user;
			WWW www = new WWW( url );
			var TokenRetrievalStartTime = Time.realtimeSinceStartup;
			var cancelled = false;
			UnityEngine.Debug.Log( "Starting GetTokenForUser   url: " + url );
			while( true )
			{
				if( Time.realtimeSinceStartup - TokenRetrievalStartTime > 30f )
				{
					www.Dispose();
					cancelled = true;
					break;
				}

				if( www.isDone )
				{
					break;
				}

				yield return null;
			}

			if( callback_ != null )
			{
				string returnString = null;
				if( cancelled )
				{
					returnString = null;
				}
				else if( string.IsNullOrEmpty( www.error ) )
				{
					returnString = www.text;
				}
				else
				{
					returnString = null;
				}

				callback_( returnString );
			}
		}

		/// <summary>
		/// Gets the system info read out.
		/// </summary>
		/// <returns>The system info read out.</returns>
		public static string GetSystemInfoReadOut()
		{
			var sb = new StringBuilder();

			// device
			sb.Append( "Device: " );
			sb.AppendFormat( "Type={0}, Name={1}, Model={2}", SystemInfo.deviceType, SystemInfo.deviceName, SystemInfo.deviceModel );
			sb.AppendLine();

			// GPU device
			sb.Append( "GPU Device: " );
			sb.AppendFormat( "Type={0}, Name={1}, Version={2}, ID={3}, Vender={4}, VenderID={5}", SystemInfo.graphicsDeviceType, SystemInfo.graphicsDeviceName, SystemInfo.graphicsDeviceVersion, SystemInfo.graphicsDeviceID, SystemInfo.graphicsDeviceVendor, SystemInfo.graphicsDeviceVendorID );
			sb.AppendLine();

			// GPU
			sb.Append( "GPU: " );
			sb.AppendFormat( "Memory={0}, ShaderLevel={1}, MaxTextureSize={2}", SystemInfo.graphicsMemorySize, SystemInfo.graphicsShaderLevel, SystemInfo.maxTextureSize );
			sb.AppendLine();

			// System
			sb.Append( "System: " );
			sb.AppendFormat( "Family={0}, OS={1}, Memory={2}, CPU={3}, CPUFreq={4}", SystemInfo.operatingSystemFamily, SystemInfo.operatingSystem, SystemInfo.systemMemorySize, SystemInfo.processorType, SystemInfo.processorFrequency);
			sb.AppendLine();

			// Screen
			Resolution currentResolution = Screen.currentResolution;
			sb.Append( "Screen: " );
			sb.AppendFormat( "Res={0}x{1} {2}hz ", currentResolution.width, currentResolution.height, currentResolution.refreshRate );
			sb.AppendFormat( "DPI={0} ", Screen.dpi );
			sb.AppendLine();

#if UNITY_ANDROID && !UNITY_EDITOR
			// Android
			if( DisplayMetricsAndroid.QuerySystem() )
			{
				sb.Append( "Android: " );
				sb.AppendFormat( "Pixels={0}x{1} ", DisplayMetricsAndroid.WidthPixels, DisplayMetricsAndroid.HeightPixels );
				sb.AppendFormat( "DPI={0}x{1} ", DisplayMetricsAndroid.XDPI, DisplayMetricsAndroid.YDPI );
				sb.AppendFormat( "Density={0},Scaled={1}, DensityDPI={2} ", DisplayMetricsAndroid.Density, DisplayMetricsAndroid.ScaledDensity, DisplayMetricsAndroid.DensityDPI );
				sb.AppendLine();
			}
#endif

			// Supported Screen Resolutions
			sb.Append( "Supported: " );
			var count = 0;
			var lastWidth = 0;
			var lastHeight = 0;
			foreach( Resolution resolution in Screen.resolutions )
			{
				if (count > 0)
				{
					var duplicate = resolution.width == lastWidth && resolution.height == lastHeight;
					if (duplicate)
					{
						continue;
					}
					sb.Append(", ");
				}
				sb.AppendFormat( "{0}x{1} ", resolution.width, resolution.height );
				++count;
				lastWidth = resolution.width;
				lastHeight = resolution.height;
			}
			sb.AppendLine();
			return sb.ToString();
		}

		public static void SetDisplaySettings(string name)
		{
			if (name.IsNullOrEmpty())
				return;

			if (RTSData.LoadedData == null)
				return;

			var protoGlobals = RTSData.ProtoGlobals;
			if (protoGlobals == null)
				return;

			ProtoDeviceDisplaySettings displaySettings;
			if (!protoGlobals.Rendering.DisplaySettings.TryGetValue(name, out displaySettings))
				return;

			SetDisplaySettings(displaySettings);
		}

		public static void SetDisplaySettings(ProtoDeviceDisplaySettings settings)
		{
			if (settings == null)
				return;

			var width = DefaultScreenResolution.width;
			var height = DefaultScreenResolution.height;
			var refreshRate = DefaultScreenResolution.refreshRate;

			var aspectRatio = (float)width / height;
			if (settings.MaxScreenHeight > 0 && height > settings.MaxScreenHeight)
			{
				height = settings.MaxScreenHeight;
				width = (int)(height * aspectRatio);
			}
			if (settings.MaxScreenWidth > 0 && width > settings.MaxScreenWidth)
			{
				width = settings.MaxScreenWidth;
				height = (int)(width / aspectRatio);
			}

			var currentScreenResolution = Screen.currentResolution;
			if (currentScreenResolution.width != width ||
			    currentScreenResolution.height != height ||
			    currentScreenResolution.refreshRate != refreshRate)
			{
				Debug.LogFormat("Changing Screen.currentResolution: {0} x {1} {2}Hz, previous resolution: {3}", width, height, refreshRate, currentScreenResolution);
				Screen.SetResolution(width, height, Screen.fullScreen, refreshRate);
			}

			BFCamera.DefaultFrameBufferRenderRatio	= settings.BFCameraFrameBufferRenderRatio;
			BFCamera.DefaultLightBufferRenderRatio	= settings.BFCameraLightBufferRenderRatio;
			BFCamera.DefaultMaxRenderTargetWidth	= settings.BFCameraMaxRenderTargetWidth;
			BFCamera.DefaultMaxRenderTargetHeight	= settings.BFCameraMaxRenderTargetHeight;
		}

		#region In-App Purchase
		private class DeferredPurchaseFailure
		{
			public const long InitialDelay = 2000;		// milliseconds
			public const long ResetDelay = 5000;		// milliseconds

			public long fireTime;   					// when does this fire (in milliseconds)
			public bfgPurchaseObject purchase;

			public DeferredPurchaseFailure()
			{
				ResetTimer(true);
			}

			public bool IsReadyToFire
			{
				get { return fireTime <= BFNativeAppUtility.GetSystemUptimeMilliseconds(); }
			}

			public void ResetTimer(bool isInitial = false)
			{
				fireTime = BFNativeAppUtility.GetSystemUptimeMilliseconds() + (isInitial ? InitialDelay : ResetDelay);
			}
		}
		private static List<DeferredPurchaseFailure> _purchaseFailures = new List<DeferredPurchaseFailure>();

		public static bool PurchaseInProgress
		{
			get
			{
				return _purchaseInProgress;
			}
		}
		
		// IAP Logging
		[Conditional("IAP_LOGGING")]
		static void DebugLogIAP( string message )
		{
			Debug.Log( message );
		}

		public static void ExecuteIAPShopItemPurchase( ProtoShopItem item, Action<ProtoShopItem.PurchaseStatus> callback = null )
		{
			if ( item == null )
			{
				DebugLogIAP( "ExecuteIAPShopItemPurchase - null item" );
				ShowPurchaseCompleteUI( null, ProtoShopItem.PurchaseStatus.Failed, callback );
			}
			else
			{
				DebugLogIAP( "ExecuteIAPShopItemPurchase - valid item: " + item.Name );
				RequestInAppPurchase( item, callback );
			}
		}

		public static ProtoShopItem ShopItemForInAppPurchaseProductId( string fullProductId )
		{
			if ( string.IsNullOrEmpty( fullProductId ) ) return null;
			string productId = fullProductId.Substring( fullProductId.LastIndexOf( "." ) + 1 );
			if ( string.IsNullOrEmpty( productId ) ) return null;

			IList<ProtoBase> shopItems = RTSData.LoadedData.GetProtoInstances<ProtoShopItem>();
			foreach ( ProtoShopItem theItem in shopItems )
			{
				if( theItem.MatchesAnyPlatformProductId( productId ) )
				{
					return theItem;
				}
			}

			return null;
		}

		static void ShowInAppPurchaseCompleteUI( string productId, ProtoShopItem.PurchaseStatus status, Action<ProtoShopItem.PurchaseStatus> callback )
		{
			ShowPurchaseCompleteUI( ShopItemForInAppPurchaseProductId( productId ), status, callback );
		}

		private static void ShowPurchaseCompleteUI(ProtoShopItem item, ProtoShopItem.PurchaseStatus status, Action<ProtoShopItem.PurchaseStatus> callback)
		{
			switch ( status )
			{
				case ProtoShopItem.PurchaseStatus.Succeeded:
					UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Success", "Purchase complete!");
					break;
				case ProtoShopItem.PurchaseStatus.Failed:
					UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Attention", "Purchase failed.");
					break;
				case ProtoShopItem.PurchaseStatus.Canceled:
					UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Attention", "Purchase canceled.");
					break;
			}
            if (callback != null)
            {
                callback(status);
            }
        }

		static void AddPurchaseFailure( bfgPurchaseObject purchase )
		{
			_purchaseFailures.Add( new DeferredPurchaseFailure { purchase = purchase } );
		}

		static void RemovePurchaseFailures( bfgPurchaseObject purchase )
		{
			_purchaseFailures.RemoveAll( failure => failure.purchase.productInfo.productId == purchase.productInfo.productId );
		}

		static void ClearPurchaseFailures()
		{
			_purchaseFailures.Clear();
		}

		static void UpdatePurchaseFailures()
		{
			// execute/remove all ready to fire purchase failures
			while ( _purchaseFailures.Count > 0 && _purchaseFailures[ 0 ].IsReadyToFire )
			{
				DeferredPurchaseFailure failure = _purchaseFailures[ 0 ];
				_purchaseFailures.RemoveAt( 0 );
				OnInAppPurchaseFailed( failure.purchase.productInfo.productId, failure.purchase.canceled ? ProtoShopItem.PurchaseStatus.Canceled : ProtoShopItem.PurchaseStatus.Failed );
			}
		}

		static void ResetPurchaseFailureTimers()
		{
			for (int i = 0; i < _purchaseFailures.Count; ++i)
			{
				_purchaseFailures[i].ResetTimer();
			}
		}

		public static void InitializeInAppPurchase(Action<string> callback)
		{
			bfgPurchase.registerNotificationHandler<bfgPurchaseInitializeSucceededNotification>( ( notif ) =>
			{
				DebugLogIAP( "bfgPurchaseInitializeSucceededNotification" );
				CompleteInAppPurchaseInitialization();
			} );

			bfgPurchase.registerNotificationHandler<bfgPurchaseInitializeFailedNotification>( ( notif ) =>
			{
				DebugLogIAP( "bfgPurchaseInitializeFailedNotification" );
				callback( "InitializeInAppPurchaseFailed" );
			} );

			bfgPurchase.registerNotificationHandler<bfgPurchaseProductInformationNotification>( ( notif ) =>
			{
				DebugLogIAP( "bfgPurchaseProductInformationNotification" );

				// Verify and finish any previous purchases
				foreach ( var purchase in bfgPurchase.getOutstandingPurchases() )
				{
					OnInAppPurchaseSucceeded( purchase.productInfo.productId, purchase.userId, purchase.transactionId, purchase.receipt, purchase.productInfo.price );
				}

				callback( null );
			} );

			bfgPurchase.registerNotificationHandler<bfgPurchaseSucceededNotification>( ( notif ) =>
			{
				DebugLogIAP( "bfgPurchaseSucceededNotification" );
				// if we get a succeeded notification, let's remove any deferred purchase failures that we might haev queued
				RemovePurchaseFailures( notif.purchase );
				OnInAppPurchaseSucceeded( notif.purchase.productInfo.productId, notif.purchase.userId, notif.purchase.transactionId, notif.purchase.receipt, notif.purchase.productInfo.price );
			} );

			bfgPurchase.registerNotificationHandler<bfgPurchaseFailedNotification>( ( notif ) =>
			{
				DebugLogIAP( "bfgPurchaseFailedNotification" );
				AddPurchaseFailure( notif.purchase );
			} );

			bfgPurchase.startService( DetermineIAPProductIds() );
		}

		private static string[] DetermineIAPProductIds()
		{
			List<string> productIds = new List<string>();

			IList<ProtoBase> shopItems = RTSData.LoadedData.GetProtoInstances<ProtoShopItem>();
			foreach ( ProtoShopItem theItem in shopItems )
			{
				if ( theItem.IsInAppPurchase )
				{
					productIds.Add( ConvertToPlatformProductId( theItem.InAppPurchaseProductID ) );
				}
			}
			return productIds.ToArray();
		}

		private static void CompleteInAppPurchaseInitialization()
		{
			DebugLogIAP( "CompleteInAppPurchaseInitialization" );

			bfgPurchase.acquireProductInformationForProducts( DetermineIAPProductIds() );
		}

		private static string ConvertToPlatformProductId(string productId)
		{
			if (string.IsNullOrEmpty(productId)) { return null; }

			var productPrefix = CurrentConfig.bundleIdentifier + ".";

			// converts product id to app store id (PELMEVEL-2589)
			// the proto will contain only the "suffix" of the product id - the "prefix" is defined by the app (by default bundle id)
			var productSuffix = productId.Substring(productId.LastIndexOf('.') + 1);
			var fullProductId = productPrefix + productSuffix;
			
			if ( productSuffix == productId )
			{
				//replace them with platform specific id if it exists in the proto
				var item = ShopItemForInAppPurchaseProductId(productSuffix);
				if (item != null)
				{
					var specificProductId = item.InAppPurchaseProductIDGoogle;
					specificProductId = string.IsNullOrEmpty(specificProductId) ? item.InAppPurchaseProductIDAndroid : specificProductId;
					if (!string.IsNullOrEmpty(specificProductId))
					{
						fullProductId = productPrefix + specificProductId;
					}
				}
			}
			
			return fullProductId;
		}

		public static bool CanStartInAppPurchase( string productId )
		{
			return RTSSession.BypassIAPVerification || bfgPurchase.canStartPurchase( ConvertToPlatformProductId( productId ) );
		}

		public static bool CanShowInAppPurchase(string productId)
		{
			var productInfo = GetInAppPurchaseProductInfo(productId);
			return RTSSession.BypassIAPVerification || ( productInfo != null && !string.IsNullOrEmpty( productInfo.priceString ) );
		}

		static void InAppPurchaseInProgressCallback( string productId, ProtoShopItem.PurchaseStatus status )
		{
			DebugLogIAP(  "InAppPurchaseInProgressCallback: " + productId + "  " + status.ToString() );

			// if a purchase was in progress or the purchase failed that wasn't in progress (R$ purchase)
			if ( _purchaseInProgress || status == ProtoShopItem.PurchaseStatus.Failed )
			{
				// this purchase is no longer in progress
				Action<ProtoShopItem.PurchaseStatus> callback = _purchaseInProgressCallback;
				_purchaseInProgress = false;
				DebugLogIAP(" _purchaseInProgress: set false");
				_purchaseInProgressCallback = null;

				ShowInAppPurchaseCompleteUI( productId, status, callback );
			}
		}

		private static bool _purchaseInProgress;
		private static Action<ProtoShopItem.PurchaseStatus> _purchaseInProgressCallback;

		static bool RequestInAppPurchase( ProtoShopItem item, Action<ProtoShopItem.PurchaseStatus> callback_ = null )
		{
			DebugLogIAP( "RequestInAppPurchase: " + item.Name );

			if ( item == null ) return false;

			string productId = item.InAppPurchaseProductID;
			var platformProductId = ConvertToPlatformProductId( productId );
			if ( string.IsNullOrEmpty( platformProductId ) )
			{
				UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Error", RTSData.LocString("iap_invalid_item"));
				return false;
			}

			// can only be processing a single iap at a time
			if ( _purchaseInProgress )
			{
				UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Error", "iap_concurrent_purchase");
				return false;
			}

			if ( !CanStartInAppPurchase( productId ) )
			{
				UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Error", "iap_disabled");
				return false;
			}

			_purchaseInProgress = true;
			DebugLogIAP( " _purchaseInProgress: set true" );
			_purchaseInProgressCallback = callback_;

			sSession.GeneratePurchaseTicket( platformProductId, ( ticket ) =>
			{
				if ( !string.IsNullOrEmpty( ticket ) )
				{
					var developerData = new Dictionary<string, object>()
					{
						{ "pid", string.Format( "{0}", ticket ) }
					};
					bfgPurchase.startPurchase( platformProductId, MiniJSON.Json.Serialize( developerData ) );
				}
				else
				{
					OnInAppPurchaseFailed( platformProductId, ProtoShopItem.PurchaseStatus.Failed );
				}
			} );

			return true;
		}

		public static bfgProductInfo GetInAppPurchaseProductInfo(string productId)
		{
			return bfgPurchase.productInformation(ConvertToPlatformProductId(productId));
		}

		static void OnInAppPurchaseFailed( string productId, ProtoShopItem.PurchaseStatus status )
		{
			DebugLogIAP( "OnInAppPurchaseFailed: " + productId );

			RunCancelInAppPurchaseUXCommand( productId );

			InAppPurchaseInProgressCallback( productId, status );
		}

		static void OnInAppPurchaseSucceeded( string productId, string userId, string transactionId, string receipt, double price )
		{
			DebugLogIAP( "OnInAppPurchaseSucceeded: " + productId );

			// have the server verify the iap
			sSession.VerifyInAppPurchase( productId, userId, transactionId, receipt, ( verified ) =>
			{
				if ( verified )
				{
					if (BuilderSim != null && BuilderSim.Player != null)
					{
						BuilderSim.Player.VerifiedIAPTransactions[transactionId] = productId;
					}

					// find the shopitem and run the receipt verified command
					ProtoShopItem item = ShopItemForInAppPurchaseProductId( productId );
					if ( item == null )
					{
						OnInAppPurchaseFailed( productId, ProtoShopItem.PurchaseStatus.Failed );
					}
					else
					{
						RunCompleteInAppPurchaseUXCommand( item, transactionId, () =>
						{
							bfgPurchase.finishPurchase(productId);
							InAppPurchaseInProgressCallback(productId, ProtoShopItem.PurchaseStatus.Succeeded);
						}, (errStr) => {});
					}
				}
				else
				{
					OnInAppPurchaseFailed( productId, ProtoShopItem.PurchaseStatus.Failed );
				}
			} );
		}

		static void RunCancelInAppPurchaseUXCommand( string productId )
		{
			DebugLogIAP( "RunCancelInAppPurchaseUXCommand: " + productId );
		}

		/// <summary>
		/// Runs the complete in app purchase UX command.
		/// </summary>
		/// <param name="item">The purchased shop item.</param>
		/// <param name="transactionId">The store transaction identifier.</param>
		static void RunCompleteInAppPurchaseUXCommand( ProtoShopItem item, string transactionId, Action onSuccess, Action<string> onFailure)
		{
			DebugLogIAP( "RunCompleteInAppPurchaseUXCommand: " + item.Name );

			if ( item != null && sSession != null &&
				 sSession.Sim != null && sSession.Sim.Player != null &&
				 !sSession.Sim.Player.CompletedIAPTransactions.Contains( transactionId ) &&
				 item != null )
			{
				UIManager.Instance.PushDialog<ConnectingDialog>();

				var cmd = new PurchaseShopItemCommand( item.Id, transactionId );
				UxManager.ProcessBuilderCommand(cmd, res =>
				{
					UIManager.Instance.PopDialog<ConnectingDialog>();
					if (onSuccess != null)
					{
						onSuccess();
					}
				}, res =>
				{
					UIManager.Instance.PopDialog<ConnectingDialog>();
					if (onFailure != null)
					{
						var message = "An error occurred";

						object error;
						if (res.JSONObject.TryGetValue("error", out error))
						{
							message = error as string;
						}
						onFailure(message);
					}
				});
			}
		}
		#endregion
		public static void ScheduleLocalNotification(string message, System.DateTime time, string eventKey)
		{
			sInstance.InternalScheduleLocalNotification( message, time, eventKey );
		}

		void InternalScheduleLocalNotification( string message, TimeSpan delay, string eventKey )
		{
			var proximity = BuilderSim.Now + delay;
			InternalScheduleLocalNotification( message, proximity, eventKey );
		}
		
		const string cNotificationIdDailyQuests         = "daily_quests";
		const string cNotificationIdResourcesFull       = "resource_full";
		const string cNotificationIdIdleForOneDay       = "day_idle";
		const string cNotificationIdIdleForOneWeek      = "week_idle";
		const string cNotificationIdLoginRewards        = "login_rewards";
		const string cNotificationIdBuildingUpgradeFinished = "bldg_upgrade_finished";

		void PublishUXLocalNotificationCancelEvent()
		{
		}

		void PublishUXScheduleLocalNotifications()
		{
		}
		
		//
		// NOTIFICATIONS
		//
		void InternalScheduleLocalNotification(string message, System.DateTime time, string eventKey)
		{
			var activity = new AndroidJavaClass("com.unity3d.player.UnityPlayer").GetStatic<AndroidJavaObject>("currentActivity");

			// Create an Intent for the activity you want to start
			var intentObject = activity.Call<AndroidJavaClass>("getClass");
			var intent = new AndroidJavaObject("android.content.Intent", activity, intentObject);
			AndroidJavaClass uri = new AndroidJavaClass("android.net.Uri");
			AndroidJavaObject intentData = uri.CallStatic<AndroidJavaObject>("parse", "content://notif/" + eventKey);
			intent.Call<AndroidJavaObject>("setData", intentData);

			// Create the TaskStackBuilder and add the intent, which inflates the back stack
			var taskStackBuilder = new AndroidJavaClass("android.app.TaskStackBuilder");
			var builderObject = taskStackBuilder.CallStatic<AndroidJavaObject>("create", activity);
			builderObject.Call<AndroidJavaObject>("addNextIntentWithParentStack", intent);

			// Get the PendingIntent containing the entire back stack
			int notificationIntentId = LocalizedString.ComputeHash(eventKey);
			var pendingIntentObject = new AndroidJavaClass("android.app.PendingIntent");
			var notificationIntentObject = builderObject.Call<AndroidJavaObject>("getPendingIntent", notificationIntentId, pendingIntentObject.GetStatic<int>("FLAG_UPDATE_CURRENT"));

			var resourcesObj = activity.Call<AndroidJavaObject>( "getResources" );
			int resId = resourcesObj.Call<int>( "getIdentifier", "dungeonboss_notification", "drawable", CurrentConfig.bundleIdentifier );

			var builder = new AndroidJavaObject("android.support.v4.app.NotificationCompat$Builder", activity);
			builder.Call<AndroidJavaObject>("setSmallIcon", resId );
			builder.Call<AndroidJavaObject>("setContentTitle", CurrentConfig.bundleDisplayName );
			builder.Call<AndroidJavaObject>("setContentText", message);
			builder.Call<AndroidJavaObject>("setAutoCancel", true );
			builder.Call<AndroidJavaObject>("setContentIntent", notificationIntentObject );
			
			var notificationObject = builder.Call<AndroidJavaObject>("build");

			var publisherClass = new AndroidJavaClass("com.zalvilia.NotificationPublisher");
			publisherClass.CallStatic("scheduleNotification", activity, notificationObject, notificationIntentId, TimeUtils.ToMillisecondsSinceUnixEpoch(time));
		}

		void CancelLocalNotifications()
		{
			InternalCancelLocalNotification(cNotificationIdDailyQuests);
			InternalCancelLocalNotification(cNotificationIdResourcesFull);
			InternalCancelLocalNotification(cNotificationIdIdleForOneDay);
			InternalCancelLocalNotification(cNotificationIdIdleForOneWeek);
            InternalCancelLocalNotification(cNotificationIdLoginRewards);
			InternalCancelLocalNotification( cNotificationIdBuildingUpgradeFinished );
			PublishUXLocalNotificationCancelEvent();
		}

		public static void CancelLocalNotification( string eventKey )
		{
			if ( string.IsNullOrEmpty( eventKey ) )
			{
				return;
			}
			sInstance.InternalCancelLocalNotification( eventKey );
		}

		void InternalCancelLocalNotification( string eventKey )
		{
			var activity = new AndroidJavaClass("com.unity3d.player.UnityPlayer").GetStatic<AndroidJavaObject>("currentActivity");

			int notificationIntentId = LocalizedString.ComputeHash(eventKey);
			var publisherClass = new AndroidJavaClass("com.zalvilia.NotificationPublisher");
			publisherClass.CallStatic("cancelNotification", activity, notificationIntentId);
		}


		//
		// Logging:
		//

		public static bool TryLogLocalNotificationClicked()
		{
			var success = false;

			var activity = new AndroidJavaClass("com.unity3d.player.UnityPlayer").GetStatic<AndroidJavaObject>("currentActivity");
			var intent = activity.Call<AndroidJavaObject>("getIntent");
			var intentData = intent.Call<string>("getDataString");

			if( !string.IsNullOrEmpty(intentData) && intentData.StartsWith("content://notif/") )
			{
				var notificationType = intentData.Replace("content://notif/", string.Empty);
				if ( !string.IsNullOrEmpty( notificationType ) )
				{
					StatsTracking.LogNotificationClicked( notificationType );
					success = true;
				}
			}

			sInstance.CancelLocalNotifications();

			return success;
		}

		void RegisterLocalNotifications()
		{
			CancelLocalNotifications();

			// Register any notifications we might need to fire
			if ( BuilderSim != null )
			{
				// resources full
				var maxCapacityTimes = GatherResourceBuildingMaxCapacityTimes();
				if (maxCapacityTimes.Count > 0)
				{
					maxCapacityTimes.Sort(ResourceBuildingCapacityTime.Comparer);

					// compute full capacity time
					var firstCapacityToFire = maxCapacityTimes[0];
					var resourceFullMsg = string.Format( BuiltInStrings.Instance.NOTIFICATION_FULL_RESOURCE, firstCapacityToFire.ResourceName );
					InternalScheduleLocalNotification(resourceFullMsg, firstCapacityToFire.MaxCapacityTime, cNotificationIdResourcesFull);
				}
				
				// building upgrade finished
				var buildingUpgradeFinishTimes = GatherBuildingUpgradeFinishTimes();
				if (buildingUpgradeFinishTimes.Count > 0)
				{
					buildingUpgradeFinishTimes.Sort(BuildingStatusFinishedTime.Comparer);
					
					// compute building upgrade(+ construction/repair) finish times
					var firstBuildingUpgrade = buildingUpgradeFinishTimes[0];
					string notificationFormat = "UNKNOWN BLDG STATUS";
					switch ( firstBuildingUpgrade.Task )
					{
						case RTSBuildingTask.Constructing:
							notificationFormat = BuiltInStrings.Instance.NOTIFICATION_CONSTRUCTION_FINISHED;
							break;
						case RTSBuildingTask.UpgradingBuilding:
							notificationFormat = BuiltInStrings.Instance.NOTIFICATION_BUILDING_FINISHED;
							break;
					}
					var resourceFullMsg = string.Format( notificationFormat, firstBuildingUpgrade.BuildingName );
					InternalScheduleLocalNotification( resourceFullMsg, firstBuildingUpgrade.FinishTime, cNotificationIdBuildingUpgradeFinished );
				}
				// idle for 1 day
				InternalScheduleLocalNotification( BuiltInStrings.Instance.NOTIFICATION_INACTIVE_ONE_DAY, TimeSpan.FromDays( 1 ), cNotificationIdIdleForOneDay );
				// idle for 1 week
				InternalScheduleLocalNotification( BuiltInStrings.Instance.NOTIFICATION_INACTIVE_ONE_WEEK, TimeSpan.FromDays( 7 ), cNotificationIdIdleForOneWeek );

				PublishUXScheduleLocalNotifications();
			}
		}
		
		private struct BuildingStatusFinishedTime
		{
			public RTSBuildingTask Task;
			public string BuildingName;
			public DateTime FinishTime;

			public sealed class ComparerImpl : IComparer<BuildingStatusFinishedTime>, IEqualityComparer<BuildingStatusFinishedTime>
			{
				public int Compare(BuildingStatusFinishedTime x, BuildingStatusFinishedTime y)
				{
					return x.FinishTime.CompareTo(y.FinishTime);
				}

				public bool Equals(BuildingStatusFinishedTime x, BuildingStatusFinishedTime y)
				{
					return x.FinishTime.Equals(y.FinishTime);
				}

				public int GetHashCode(BuildingStatusFinishedTime obj)
				{
					return obj.FinishTime.GetHashCode();
				}

				public static readonly ComparerImpl sInstance = new ComparerImpl();
			}
			public static ComparerImpl Comparer
			{
				get { return ComparerImpl.sInstance; }
			}
		}

		List<BuildingStatusFinishedTime> GatherBuildingUpgradeFinishTimes()
		{
			var finishTimes = new List<BuildingStatusFinishedTime>();
			foreach( var b in BuilderSim.Buildings )
			{
				if( b.Task != RTSBuildingTask.Constructing && b.Task != RTSBuildingTask.UpgradingBuilding )
				{
					continue;
				}
				if( b.ProtoBuilding.UxId.IsNull )
				{
					continue;
				}
				var time = new BuildingStatusFinishedTime
				{
					Task = b.Task,
					BuildingName = ( ( ProtoCardUX )b.RuntimeCardReference.CardProto.UxId.Proto ).FriendlyName,
					FinishTime = b.TaskCompletionTime,
				};
				finishTimes.Add(time);
			}
			return finishTimes;
		}

		private struct ResourceBuildingCapacityTime
		{
			public string ResourceName;
			public DateTime MaxCapacityTime;

			public sealed class ComparerImpl : IComparer<ResourceBuildingCapacityTime>, IEqualityComparer<ResourceBuildingCapacityTime>
			{
				public int Compare( ResourceBuildingCapacityTime x, ResourceBuildingCapacityTime y )
				{
					return x.MaxCapacityTime.CompareTo( y.MaxCapacityTime );
				}

				public bool Equals( ResourceBuildingCapacityTime x, ResourceBuildingCapacityTime y )
				{
					return x.MaxCapacityTime.Equals( y.MaxCapacityTime );
				}

				public int GetHashCode( ResourceBuildingCapacityTime obj )
				{
					return obj.MaxCapacityTime.GetHashCode();
				}

				public static readonly ComparerImpl sInstance = new ComparerImpl();
			}
			public static ComparerImpl Comparer
			{
				get { return ComparerImpl.sInstance; }
			}
		}
		
		List<ResourceBuildingCapacityTime> GatherResourceBuildingMaxCapacityTimes()
		{
			var capacityTimes = new List<ResourceBuildingCapacityTime>();
			foreach( var b in BuilderSim.Buildings )
			{
				if (!b.IsResourceCollector || b.Task == RTSBuildingTask.None)
				{
					continue;
				}

				var time = new ResourceBuildingCapacityTime
				{
					ResourceName = b.ProtoBuilding.ResourceId.Name,
					MaxCapacityTime = b.TaskCompletionTime
				};
				capacityTimes.Add(time);
			}
			return capacityTimes;
		}
	}
}
