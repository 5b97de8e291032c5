using System;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

namespace EVVONEX.Unity
{
	/// <summary>
	/// The shared load of one asset, base of the concrete loaders (LocalResourceRequest,
	/// WWWAssetRequest, AssetBundleItemRequest). AssetManager creates one per asset name and type,
	/// starts it, calls Update every frame while it is Active, and hands it to the callers through
	/// AssetRequestInstance handles, each of which retains it. A derived class starts its load in
	/// Start, moves status to Succeeded or Failed in Update (setting asset, or error), and frees its
	/// resources in Cleanup.
	/// </summary>
	public abstract class AssetRequest<T> : IAssetRequest<T> where T : class
	{
		/// <summary>
		/// Time into the request's lifetime when Start ran; loadMilliseconds is measured from here.
		/// </summary>
		protected long _startLoadMilliseconds;
		private Stopwatch _timer = Stopwatch.StartNew();
		private bool _loggedCompletion;

		protected AssetRequest(string assetName, Action<IAssetRequest<T>> callback)
		{
			this.assetName = assetName;
			this.callback = callback;
			status = AssetRequestStatus.Created;
		}

		public T asset { get; protected set; }
		public string assetName { get; private set; }
		public string error { get; protected set; }
		public AssetRequestStatus status { get; protected set; }
		public Action<IAssetRequest<T>> callback { get; set; }
		public int refCount { get; protected set; }
		public int numBytesLoaded { get; protected set; }
		public long loadMilliseconds { get; protected set; }
		public long lifetimeMilliseconds { get { return _timer.ElapsedMilliseconds; } }
		public bool isRemoteRequest { get; protected set; }

		public void Retain()
		{
			refCount++;
		}

		/// <summary>
		/// At zero references a cleanup pass is requested; AssetManager cleans the request up once
		/// it has finished.
		/// </summary>
		public void Release()
		{
			refCount--;
			if (refCount <= 0)
			{
				AssetManager.RunCleanupPass();
			}
		}

		/// <summary>
		/// Marks the load Active; a derived class begins its load first and then calls this.
		/// Only a request still Created starts.
		/// </summary>
		public virtual void Start()
		{
			if (status == AssetRequestStatus.Created)
			{
				_startLoadMilliseconds = lifetimeMilliseconds;
				status = AssetRequestStatus.Active;
			}
		}

		/// <summary>
		/// Called by a derived class after its own update: logs the end of the load once it has
		/// finished.
		/// </summary>
		public virtual void Update()
		{
			if (status != AssetRequestStatus.Active && status != AssetRequestStatus.Created && !_loggedCompletion)
			{
				_loggedCompletion = true;
				if (AssetManager.EnableLog)
				{
					Debug.Log(string.Format("Asset request {0} {1}<{2}> - {3} ({4}) ms",
						status.ToString().ToLower(), assetName, typeof(T).Name, lifetimeMilliseconds, loadMilliseconds));
				}
			}
		}
		/// <summary>
		/// Stops a request that has not finished; a finished request keeps its status.
		/// </summary>
		public virtual void Cancel()
		{
			if (status == AssetRequestStatus.Created || status == AssetRequestStatus.Active)
			{
				status = AssetRequestStatus.Canceled;
				error = string.Format("Asset request canceled {0}<{1}>", assetName, typeof(T).Name);
			}
		}

		/// <summary>
		/// Runs the callback given at creation once, when the request has finished.
		/// </summary>
		public void Notify()
		{
			if (callback != null)
			{
				var cb = callback;
				callback = null;
				cb(this);
			}
		}

		public virtual void Cleanup()
		{
		}
	}
}
