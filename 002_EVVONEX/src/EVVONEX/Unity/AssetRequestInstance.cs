using UnityEngine;
using System;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

namespace EVVONEX.Unity
{
	// A light-weight instance of an asset request.
	// This request is used to track requests with the same content,
	// and pass the result to all callers when the content load has completed.
	public class AssetRequestInstance<T> : IAssetRequest<T>, IAssetRequestInstance, IAssetRequest where T : class
	{
		/// <summary>
		/// Time into the stopwatch when Start() first ran; loadMilliseconds is measured from here.
		/// </summary>
		private long _startLoadMilliseconds;
		private Stopwatch _timer = Stopwatch.StartNew();

		public AssetRequestInstance(IAssetRequest<T> parent, Action<IAssetRequest<T>> callback)
		{
			this.parent = parent;
			this.callback = callback;
			status = AssetRequestStatus.Created;

			// Retain the parent to ensure it is not cleaned up until this object completes
			// and has a chance to Release() the parent.
			this.parent.Retain();
		}

		public IAssetRequest<T> parent { get; protected set; }
		public string error { get; protected set; }
		public T asset { get { return parent.asset; } }
		public string assetName { get { return parent.assetName; } }
		public AssetRequestStatus status { get; protected set; }
		public Action<IAssetRequest<T>> callback { get; set; }
		public int refCount { get; protected set; }
		public int numBytesLoaded { get { return parent.numBytesLoaded; } }
		public long loadMilliseconds { get; protected set; }
		public long lifetimeMilliseconds { get { return _timer.ElapsedMilliseconds; } }
		public bool isRemoteRequest { get; protected set; }

		public void Retain()
		{
			refCount++;
		}

		/// <summary>
		/// When the count reaches zero or below, a cleanup pass is requested rather than cleaning
		/// up directly here.
		/// </summary>
		public void Release()
		{
			refCount--;
			if (refCount <= 0)
			{
				AssetManager.RunCleanupPass();
			}
		}

		public void Start()
		{
			// Start only moves forward from a status ordered before Active, so calling it twice
			// keeps the first start time.
			if ((int)status < (int)AssetRequestStatus.Active)
			{
				_startLoadMilliseconds = lifetimeMilliseconds;
				status = AssetRequestStatus.Active;
			}
		}

		/// <summary>
		/// Copies the parent's final status and error once the parent has passed Active; an
		/// instance already canceled never copies them.
		/// </summary>
		public void Update()
		{
			if (status == AssetRequestStatus.Active && (int)parent.status > (int)AssetRequestStatus.Active)
			{
				// Example: started at 120 ms of lifetime, parent finished at 450 ms, so
				// loadMilliseconds is 330.
				loadMilliseconds = lifetimeMilliseconds - _startLoadMilliseconds;
				status = parent.status;
				error = parent.error;
				if (refCount <= 0)
				{
					AssetManager.RunCleanupPass();
				}
			}
		}

		public void Cancel()
		{
			status = AssetRequestStatus.Canceled;
			callback = null;
		}

		public void Notify()
		{
			// Notify the callback owner their request is filled
			if (AssetManager.EnableLog)
			{
				var s = string.Format("Asset request instance {0} {1}<{2}> - {3} ({4}) ms", 
					status.ToString().ToLower(), assetName, typeof(T).Name, lifetimeMilliseconds, loadMilliseconds);
				switch (status)
				{
					case AssetRequestStatus.Succeeded:
						Debug.Log(s);
						break;
					case AssetRequestStatus.Canceled:
						Debug.LogWarning(s);
						break;
					case AssetRequestStatus.Failed:
						Debug.LogError(s + "\n" + error);
						break;
				}
			}

			// The callback is cleared after it runs, so a second Notify never calls it twice.
			if (callback != null)
			{
				callback(this);
				callback = null;
			}
		}

		/// <summary>
		/// Matches by reference to the shared parent, not by asset name.
		/// </summary>
		public bool IsInstanceOf(IAssetRequest req)
		{
			// Return true if this instance is of the given request
			return parent == req;
		}

		/// <summary>
		/// Must run at most once, since parent is null afterwards and asset, assetName and
		/// numBytesLoaded all read through it.
		/// </summary>
		public void Cleanup()
		{
			if (AssetManager.EnableLog)
			{
				Debug.Log(string.Format("Cleanup asset request instance {0}<{1}> - {2}", 
					assetName, typeof(T).Name, AssetManager.Timestamp));
			}
			
			// Release parent
			parent.Release();
			parent = null;
		}
	}
}
