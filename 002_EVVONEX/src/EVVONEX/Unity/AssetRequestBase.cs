using System;
using System.Diagnostics;

namespace EVVONEX.Unity
{
	/// <summary>
	/// What the shared load of an asset (AssetRequest) and a caller's handle on it
	/// (AssetRequestInstance) both keep: status, error, callback, reference count and load times.
	/// </summary>
	public abstract class AssetRequestBase<T> where T : class
	{
		/// <summary>
		/// Time into the request's lifetime when Start first ran; loadMilliseconds is measured from here.
		/// </summary>
		protected long _startLoadMilliseconds;
		private Stopwatch _timer = Stopwatch.StartNew();

		public string error { get; protected set; }
		public AssetRequestStatus status { get; protected set; }
		public Action<IAssetRequest<T>> callback { get; set; }
		public int refCount { get; protected set; }
		public long loadMilliseconds { get; protected set; }
		public long lifetimeMilliseconds { get { return _timer.ElapsedMilliseconds; } }
		public bool isRemoteRequest { get; protected set; }

		public void Retain()
		{
			refCount++;
		}

		/// <summary>
		/// When the count reaches zero or below, a cleanup pass is requested rather than cleaning
		/// up directly here; AssetManager cleans the request up once it has finished.
		/// </summary>
		public void Release()
		{
			refCount--;
			if (refCount <= 0)
			{
				AssetManager.RunCleanupPass();
			}
		}
	}
}
