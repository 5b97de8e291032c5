/*
 * Fetches a local or remote URL with Unity's WWW and converts the result to T through
 * AssetConverter. Update polls the download while the request is Active and restarts it on error
 * until the retries run out. It then marks the request Succeeded or Failed. The WWW object is
 * disposed after conversion, before a retry, or in Cleanup.
 */
using System;
using System.Text;

using UnityEngine;

namespace EVVONEX.Unity
{
	/// <summary>
	/// A asset request that uses WWW for local or remote assets
	/// </summary>
	public class WWWAssetRequest<T> : AssetRequest<T> where T : class
	{
		protected string _url;
		protected WWW _www;
		protected bool _isLocal;
		protected int _numRetries = 2;

		public WWWAssetRequest(string assetName, string url, Action<IAssetRequest<T>> callback) : base(assetName, callback)
		{
			_url = url;
			// Any URL starting with http, including https, counts as remote.
			isRemoteRequest = url.StartsWith("http");
		}

		public float progress { get { return _www == null ? 0f : _www.progress; } }

		private void StartDownload(bool isRetry)
		{
			if (isRetry)
			{
				_numRetries--;
			}

			// The trimmed URL is fetched while logs show the untrimmed one; the byte count
			// restarts at zero for each attempt.
			var url = _url.Trim();
			_www = new WWW(url);
			numBytesLoaded = 0;

			if (AssetManager.EnableLog)
			{
				Debug.Log(string.Format("{0} WWWAssetRequest {1}<{2}>:{3} - {4}", 
					isRetry ? "Retrying" : "Starting", assetName, typeof(T).Name, _url, AssetManager.Timestamp));
			}
		}

		public override void Start()
		{
			StartDownload(false);
			base.Start();
		}

		public override void Update()
		{
			if (status == AssetRequestStatus.Active)
			{
				// Errors are checked before isDone, so a finished download with an error retries
				// or fails instead of converting; with two retries there are three attempts.
				if (!string.IsNullOrEmpty(_www.error))
				{
					if (_numRetries <= 0)
					{
						status = AssetRequestStatus.Failed;
						error = string.Format("WWWAssetRequest failed {0}<{1}>:{2}\n{3}", assetName, typeof(T).Name, _url, _www.error);
						numBytesLoaded = 0;
					}
					else
					{
						CleanupWWW();
						StartDownload(true);
					}
				}
				else if (_www.isDone)
				{
					numBytesLoaded = _www.bytesDownloaded;

					// Convert asset from WWW result
					try
					{
						asset = AssetConverter.Convert<WWW, T>(_www);
						CleanupWWW();

						if (AssetManager.EnableLog)
						{
							Debug.Log(string.Format("WWW download completed {0}<{1}>:{2} - {3}", 
								assetName, typeof(T).Name, _url, AssetManager.Timestamp));
						}
					}
					catch (Exception e)
					{
						// Conversion exceptions are logged and treated like a null result.
						Debug.LogException(e);
						asset = null;
					}

					if (asset == null)
					{
						status = AssetRequestStatus.Failed;
						error = string.Format("WWWAssetRequest asset conversion failed {0}<{1}>:{2}", assetName, typeof(T).Name, _url);
					}
					else
					{
						loadMilliseconds = lifetimeMilliseconds - _startLoadMilliseconds;
						status = AssetRequestStatus.Succeeded;
					}
				}
				else
				{
					// No error or done, nothing to do.
				}
			}
			base.Update();
		}

		public override void Cancel()
		{
			base.Cancel();
		}

		private void CleanupWWW()
		{
			if (_www != null)
			{
				_www.Dispose();
				_www = null;
			}
		}

		public override void Cleanup()
		{
			CleanupWWW();
			base.Cleanup();
		}
	}
}
