using System;
using System.Collections.Generic;
using System.IO;

using UnityEngine;

namespace EVVONEX.Unity
{
	/// <summary>
	/// Loads assets for the game and shares the loads. RequestAsset gives each caller its own
	/// AssetRequestInstance on a shared AssetRequest per asset name and type; the shared request is
	/// a WWWAssetRequest for urls, an AssetBundleItemRequest for assets that the content manifest
	/// puts in an unpacked bundle, and a LocalResourceRequest (the engine's Resources) otherwise.
	/// Update (every frame, from Anvil) steps the loads, runs the callbacks of the finished
	/// instances and then those of the finished waits (WaitForAssets); callbacks never run inside
	/// RequestAsset. LateUpdate runs the cleanup pass that Release/RunCleanupPass asked for, which
	/// cleans up finished, notified instances nobody retains, and then the shared requests no
	/// instance holds any more.
	/// Downloaded content is kept in caches under the application's data folder, by content hash:
	/// the download cache (packed archives and cached downloads such as the manifest and the
	/// proto data) and the unpacked content cache (bundles).
	/// </summary>
	public static class AssetManager
	{
		private const string cDownloadCacheFolder = "ContentCache";
		private const string cUnpackedCacheFolder = "UnpackedContentCache";
		private const string cBundleRequestPrefix = "bundle:";

		private static Dictionary<string, IAssetRequest> sRequests = new Dictionary<string, IAssetRequest>();
		private static List<IAssetRequest> sInstances = new List<IAssetRequest>();
		private static HashSet<IAssetRequest> sNotifiedInstances = new HashSet<IAssetRequest>();
		private static List<IAssetRequest> sRetiredRequests = new List<IAssetRequest>();
		private static List<MultiAssetRequest> sMultiRequests = new List<MultiAssetRequest>();
		private static bool sCleanupPassRequested;
		private static bool sIsUpdating;
		private static string sAssetUrlBase;
		private static DateTime sStartTime = DateTime.UtcNow;

		static AssetManager()
		{
			AssetConverter.RegisterConversion<WWW, AssetBundle>((WWW www) =>
			{
				return www.assetBundle;
			});
		}

		/// <summary>
		/// Logs the requests' progress to the console when true.
		/// </summary>
		public static bool EnableLog { get; set; }

		/// <summary>
		/// The content manifest of the current content version; null until downloaded (or when
		/// asset bundles are not used).
		/// </summary>
		public static AssetManifest Manifest { get; set; }

		/// <summary>
		/// The server folder content is downloaded from by hash (given by the server).
		/// </summary>
		public static string AssetUrlBase
		{
			get { return sAssetUrlBase; }
			set { sAssetUrlBase = value; }
		}

		/// <summary>
		/// The url prefix of content shipped inside the application (the streaming assets folder).
		/// </summary>
		public static string BuiltInAssetUrl
		{
			get { return ToFileUrl(Application.streamingAssetsPath) + "/"; }
		}

		/// <summary>
		/// Seconds since the asset manager started, for log lines.
		/// </summary>
		public static string Timestamp
		{
			get { return string.Format("{0:F3}s", (DateTime.UtcNow - sStartTime).TotalSeconds); }
		}

		/// <summary>
		/// Where downloaded archives and cached downloads are kept, by hash.
		/// </summary>
		public static string DownloadCachePath
		{
			get { return Path.Combine(Application.persistentDataPath, cDownloadCacheFolder); }
		}

		/// <summary>
		/// Where bundles are kept, unpacked, by hash.
		/// </summary>
		public static string UnpackedContentCachePath
		{
			get { return Path.Combine(Application.persistentDataPath, cUnpackedCacheFolder); }
		}

		#region Urls and caches

		/// <summary>
		/// Where to load the content of that hash from: the download cache when it is there, the
		/// application's built-in content when it ships with it, else the server (AssetUrlBase).
		/// </summary>
		public static string AssetUrlForHash(string hash)
		{
			var cachePath = Path.Combine(DownloadCachePath, hash);
			if (File.Exists(cachePath))
			{
				return ToFileUrl(cachePath);
			}

			if (File.Exists(Path.Combine(Application.streamingAssetsPath, hash)))
			{
				return BuiltInAssetUrl + hash;
			}

			var urlBase = AssetUrlBase ?? string.Empty;
			return urlBase.EndsWith("/") ? urlBase + hash : urlBase + "/" + hash;
		}

		/// <summary>
		/// Where a download entry is stored: the unpacked content cache for a bundle downloaded as
		/// it is (unpacked true), else the download cache.
		/// </summary>
		public static string GetCachePath(AssetManifest.DownloadEntry entry, bool unpacked = false)
		{
			return Path.Combine(unpacked ? UnpackedContentCachePath : DownloadCachePath, entry.hash);
		}

		/// <summary>
		/// True when the bundle is in the unpacked content cache.
		/// </summary>
		public static bool IsUnpacked(AssetManifest.BundleEntry bundle)
		{
			return bundle != null && File.Exists(GetCachePath(bundle, true));
		}

		/// <summary>
		/// True when the archive of a packed entry has been downloaded and waits to be unpacked.
		/// </summary>
		public static bool IsReadyToUnpack(AssetManifest.DownloadEntry entry)
		{
			return entry != null && entry.packed && File.Exists(GetCachePath(entry, false));
		}

		/// <summary>
		/// A finished unpack: the archive is deleted, unpacked or not (a failed one is downloaded
		/// again).
		/// </summary>
		public static void OnUnpackRequestComplete(BundleComp.UnpackRequest request)
		{
			if (request.status != BundleComp.UnpackResult.Succeeded)
			{
				Debug.LogError(string.Format("Unpacking {0} failed", request.inputPath));
			}
			else if (EnableLog)
			{
				Debug.Log(string.Format("Unpacked {0} -> {1} ({2} files) - {3}",
					request.inputPath, request.outputPath, request.outputFilenames.Count, Timestamp));
			}

			try
			{
				if (File.Exists(request.inputPath))
				{
					File.Delete(request.inputPath);
				}
			}
			catch (IOException e)
			{
				Debug.LogException(e);
			}
		}

		/// <summary>
		/// Keeps the bytes of a finished download in the download cache, so the next AssetUrlForHash
		/// of it gives the cached file. Only downloads from the server are cached; the name is the
		/// hash, taken from the end of the url unless given.
		/// </summary>
		public static void CacheDownloadedAsset(IAssetRequest request, byte[] bytes, string hash = null)
		{
			if (request == null || bytes == null)
			{
				return;
			}

			var url = request.assetName;
			if (url == null || !(url.StartsWith("http://") || url.StartsWith("https://")))
			{
				return;
			}

			if (string.IsNullOrEmpty(hash))
			{
				var end = url.IndexOf('?');
				var path = end >= 0 ? url.Substring(0, end) : url;
				hash = path.Substring(path.LastIndexOf('/') + 1);
			}
			if (string.IsNullOrEmpty(hash))
			{
				return;
			}

			var cachePath = Path.Combine(DownloadCachePath, hash);
			var tempPath = cachePath + ".tmp";
			try
			{
				Directory.CreateDirectory(DownloadCachePath);
				File.WriteAllBytes(tempPath, bytes);
				if (File.Exists(cachePath))
				{
					File.Delete(cachePath);
				}
				File.Move(tempPath, cachePath);

				if (EnableLog)
				{
					Debug.Log(string.Format("Cached download {0} -> {1} - {2}", url, cachePath, Timestamp));
				}
			}
			catch (IOException e)
			{
				Debug.LogException(e);
			}
			catch (UnauthorizedAccessException e)
			{
				Debug.LogException(e);
			}
		}

		#endregion

		#region Requests

		/// <summary>
		/// Starts (or joins) the load of an asset and returns this caller's handle on it. The callback
		/// runs from a later Update, when the load has finished (succeeded, failed or canceled).
		/// The handle is cleaned up after its callback unless the caller Retains it.
		/// </summary>
		public static IAssetRequest<T> RequestAsset<T>(string assetName, Action<IAssetRequest<T>> callback = null) where T : class
		{
			var key = typeof(T).FullName + ":" + assetName;
			var request = FindRequest<T>(key);
			if (request == null)
			{
				request = CreateRequest<T>(assetName);
				AddRequest(key, request);
			}

			return AddInstance(request, callback);
		}

		/// <summary>
		/// Loads an asset bundle of the manifest from the unpacked content cache (by name, when the
		/// manifest does not know it).
		/// </summary>
		public static IAssetRequest<AssetBundle> LoadAssetBundle(string bundleName, Action<IAssetRequest<AssetBundle>> callback = null)
		{
			var key = cBundleRequestPrefix + bundleName;
			var request = FindRequest<AssetBundle>(key);
			if (request == null)
			{
				var bundle = Manifest != null ? Manifest.GetBundleByName(bundleName) : null;
				var path = bundle != null ? GetCachePath(bundle, true) : Path.Combine(UnpackedContentCachePath, bundleName);
				request = new WWWAssetRequest<AssetBundle>(bundleName, ToFileUrl(path), null);
				AddRequest(key, request);
			}

			return AddInstance(request, callback);
		}

		/// <summary>
		/// Cancels a caller's request: its callback will not run. The shared load stops when no
		/// other caller holds it.
		/// </summary>
		public static void CancelAssetRequest(IAssetRequest request)
		{
			if (request == null)
			{
				return;
			}
			request.Cancel();
			RunCleanupPass();
		}

		/// <summary>
		/// Calls back once all the requests have finished; with cancelOnFailure the first failure
		/// cancels the others and ends the wait. The callback runs from a later Update, after the
		/// requests' own callbacks.
		/// </summary>
		public static MultiAssetRequest WaitForAssets(IAssetRequest[] requests, bool cancelOnFailure, Action<MultiAssetRequest> callback)
		{
			var multiRequest = new MultiAssetRequest(requests, cancelOnFailure, callback);
			sMultiRequests.Add(multiRequest);
			return multiRequest;
		}

		#endregion

		#region Frame updates and cleanup

		/// <summary>
		/// Steps the shared loads, then notifies the finished instances, then the finished waits.
		/// </summary>
		public static void Update()
		{
			if (sIsUpdating)
			{
				return;
			}
			sIsUpdating = true;
			try
			{
				var requests = new List<IAssetRequest>(sRequests.Values);
				for (int i = 0; i < requests.Count; ++i)
				{
					var request = requests[i];
					if (request.status == AssetRequestStatus.Active)
					{
						UpdateRequest(request);
					}
				}

				var instances = new List<IAssetRequest>(sInstances);
				for (int i = 0; i < instances.Count; ++i)
				{
					var instance = instances[i];
					if (!sInstances.Contains(instance))
					{
						continue;
					}

					instance.Update();
					if (IsFinished(instance) && !sNotifiedInstances.Contains(instance))
					{
						sNotifiedInstances.Add(instance);
						NotifyInstance(instance);
						if (instance.refCount <= 0)
						{
							RunCleanupPass();
						}
					}
				}

				var multiRequests = new List<MultiAssetRequest>(sMultiRequests);
				for (int i = 0; i < multiRequests.Count; ++i)
				{
					var multiRequest = multiRequests[i];
					multiRequest.Update();
					if (multiRequest.isDone)
					{
						sMultiRequests.Remove(multiRequest);
						try
						{
							multiRequest.Notify();
						}
						catch (Exception e)
						{
							Debug.LogException(e);
						}
					}
				}
			}
			finally
			{
				sIsUpdating = false;
			}
		}

		/// <summary>
		/// Runs the cleanup pass when one was asked for this frame.
		/// </summary>
		public static void LateUpdate()
		{
			// A cleanup can release a shared request, which asks for another pass; a few rounds
			// settle it.
			for (int round = 0; round < 4 && sCleanupPassRequested; ++round)
			{
				sCleanupPassRequested = false;
				CleanupPass();
			}
		}

		/// <summary>
		/// Asks for a cleanup pass at the end of the frame.
		/// </summary>
		public static void RunCleanupPass()
		{
			sCleanupPassRequested = true;
		}

		/// <summary>
		/// Frees the engine's assets that nothing refers to any more.
		/// </summary>
		public static void RunUnloadUnusedResources()
		{
			Resources.UnloadUnusedAssets();
		}

		public static void RunGarbageCollection()
		{
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		/// <summary>
		/// Cancels and cleans up every request and wait (callbacks do not run), e.g. when the game
		/// resets.
		/// </summary>
		public static void Cleanup()
		{
			foreach (var multiRequest in sMultiRequests)
			{
				multiRequest.Cancel();
			}
			sMultiRequests.Clear();

			var instances = new List<IAssetRequest>(sInstances);
			sInstances.Clear();
			sNotifiedInstances.Clear();
			foreach (var instance in instances)
			{
				instance.Cancel();
				CleanupRequest(instance);
			}

			var requests = new List<IAssetRequest>(sRequests.Values);
			requests.AddRange(sRetiredRequests);
			sRequests.Clear();
			sRetiredRequests.Clear();
			foreach (var request in requests)
			{
				request.Cancel();
				CleanupRequest(request);
			}

			sCleanupPassRequested = false;
		}

		private static void CleanupPass()
		{
			var instances = new List<IAssetRequest>(sInstances);
			foreach (var instance in instances)
			{
				if (instance.refCount <= 0 && IsFinished(instance) && sNotifiedInstances.Contains(instance))
				{
					sInstances.Remove(instance);
					sNotifiedInstances.Remove(instance);
					CleanupRequest(instance);
				}
			}

			var unheldKeys = new List<string>();
			foreach (var pair in sRequests)
			{
				if (pair.Value.refCount <= 0)
				{
					unheldKeys.Add(pair.Key);
				}
			}
			var unheldRequests = new List<IAssetRequest>();
			foreach (var key in unheldKeys)
			{
				unheldRequests.Add(sRequests[key]);
				sRequests.Remove(key);
			}
			for (int i = sRetiredRequests.Count - 1; i >= 0; --i)
			{
				if (sRetiredRequests[i].refCount <= 0)
				{
					unheldRequests.Add(sRetiredRequests[i]);
					sRetiredRequests.RemoveAt(i);
				}
			}
			foreach (var request in unheldRequests)
			{
				if (!IsFinished(request))
				{
					request.Cancel();
				}
				CleanupRequest(request);
			}
		}

		#endregion

		#region Helpers

		private static AssetRequest<T> CreateRequest<T>(string assetName) where T : class
		{
			if (assetName != null && assetName.Contains("://"))
			{
				return new WWWAssetRequest<T>(assetName, assetName, null);
			}

			if (Manifest != null)
			{
				var bundle = Manifest.GetBundleContainingAsset(assetName);
				if (bundle != null && IsUnpacked(bundle))
				{
					var bundleRequest = LoadAssetBundle(bundle.name);
					// The item request retains the bundle handle until the item has loaded.
					return new AssetBundleItemRequest<T>(assetName, bundleRequest, assetName, null);
				}
			}

			return new LocalResourceRequest<T>(assetName, null);
		}

		private static IAssetRequest<T> FindRequest<T>(string key) where T : class
		{
			IAssetRequest existing;
			if (sRequests.TryGetValue(key, out existing))
			{
				var request = existing as IAssetRequest<T>;
				// A canceled or failed load is not shared again; a new one replaces it.
				if (request != null && request.status != AssetRequestStatus.Canceled && request.status != AssetRequestStatus.Failed)
				{
					return request;
				}
			}
			return null;
		}

		private static void AddRequest(string key, IAssetRequest request)
		{
			IAssetRequest replaced;
			if (sRequests.TryGetValue(key, out replaced))
			{
				// Still held by instances: cleaned up by a later pass, once they let go.
				sRetiredRequests.Add(replaced);
				RunCleanupPass();
			}
			sRequests[key] = request;
			StartRequest(request);
		}

		private static IAssetRequest<T> AddInstance<T>(IAssetRequest<T> request, Action<IAssetRequest<T>> callback) where T : class
		{
			var instance = new AssetRequestInstance<T>(request, callback);
			instance.Start();
			sInstances.Add(instance);
			return instance;
		}

		private static void StartRequest(IAssetRequest request)
		{
			try
			{
				request.Start();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				request.Cancel();
			}

			if (EnableLog)
			{
				Debug.Log(string.Format("Asset request started {0} - {1}", request.assetName, Timestamp));
			}
		}

		private static void UpdateRequest(IAssetRequest request)
		{
			try
			{
				request.Update();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				request.Cancel();
			}
		}

		private static void NotifyInstance(IAssetRequest instance)
		{
			try
			{
				instance.Notify();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		private static void CleanupRequest(IAssetRequest request)
		{
			try
			{
				request.Cleanup();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		private static bool IsFinished(IAssetRequest request)
		{
			return (int)request.status > (int)AssetRequestStatus.Active;
		}

		private static string ToFileUrl(string path)
		{
			var fullPath = Path.GetFullPath(path).Replace('\\', '/');
			return fullPath.StartsWith("/") ? "file://" + fullPath : "file:///" + fullPath;
		}

		#endregion
	}
}
