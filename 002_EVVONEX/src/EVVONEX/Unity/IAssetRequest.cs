namespace EVVONEX.Unity
{
	/// <summary>
	/// An asset load, untyped: what AssetManager and the callers that only track, wait on, cancel or
	/// release requests need. Requests are reference counted: Retain keeps a finished request (and
	/// its asset) alive, Release gives it back, and AssetManager cleans up requests that are
	/// finished, notified and no longer retained.
	/// </summary>
	public interface IAssetRequest
	{
		/// <summary>The name the asset was requested by (a resource path, bundle item or url).</summary>
		string assetName { get; }

		/// <summary>Why the request failed; null otherwise.</summary>
		string error { get; }

		AssetRequestStatus status { get; }

		int refCount { get; }

		int numBytesLoaded { get; }

		/// <summary>Milliseconds from Start to the end of the load.</summary>
		long loadMilliseconds { get; }

		/// <summary>Milliseconds since the request was created.</summary>
		long lifetimeMilliseconds { get; }

		/// <summary>True when the asset comes over the network.</summary>
		bool isRemoteRequest { get; }

		void Retain();

		void Release();

		void Start();

		/// <summary>Called every frame by AssetManager while the request is loading.</summary>
		void Update();

		void Cancel();

		/// <summary>Hands the finished request to its callback, once.</summary>
		void Notify();

		/// <summary>Frees what the request holds; called once by AssetManager.</summary>
		void Cleanup();
	}
}
