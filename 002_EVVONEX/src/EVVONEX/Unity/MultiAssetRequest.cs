using System;

namespace EVVONEX.Unity
{
	/// <summary>
	/// A wait on several asset requests (AssetManager.WaitForAssets). AssetManager updates it every
	/// frame after the requests themselves, so the requests' own callbacks have run before this
	/// one's. It finishes Succeeded when every request succeeded, Failed when any failed or was
	/// canceled; with cancelOnFailure, the first failure cancels the requests still loading and
	/// finishes the wait at once.
	/// </summary>
	public class MultiAssetRequest
	{
		private Action<MultiAssetRequest> _callback;

		public MultiAssetRequest(IAssetRequest[] requests, bool cancelOnFailure, Action<MultiAssetRequest> callback)
		{
			this.requests = requests ?? new IAssetRequest[0];
			this.cancelOnFailure = cancelOnFailure;
			_callback = callback;
			status = AssetRequestStatus.Active;
		}

		/// <summary>The requests waited on, in the order given.</summary>
		public IAssetRequest[] requests { get; private set; }

		public bool cancelOnFailure { get; private set; }

		public AssetRequestStatus status { get; private set; }

		public bool isDone { get { return status != AssetRequestStatus.Active; } }

		/// <summary>
		/// Counts the unfinished and failed requests and finishes the wait when they are all done (or, with
		/// cancelOnFailure, when one has failed). Null entries count as succeeded.
		/// </summary>
		public void Update()
		{
			if (isDone)
			{
				return;
			}

			int failed = 0;
			int pending = 0;
			for (int i = 0; i < requests.Length; ++i)
			{
				var req = requests[i];
				if (req == null || req.status == AssetRequestStatus.Succeeded)
				{
					continue;
				}
				if (req.status == AssetRequestStatus.Failed || req.status == AssetRequestStatus.Canceled)
				{
					failed++;
				}
				else
				{
					pending++;
				}
			}

			if (failed > 0 && cancelOnFailure && pending > 0)
			{
				for (int i = 0; i < requests.Length; ++i)
				{
					var req = requests[i];
					if (req != null && (req.status == AssetRequestStatus.Created || req.status == AssetRequestStatus.Active))
					{
						req.Cancel();
					}
				}
				pending = 0;
			}

			if (pending == 0)
			{
				status = failed == 0 ? AssetRequestStatus.Succeeded : AssetRequestStatus.Failed;
			}
		}

		/// <summary>
		/// Stops the wait; the callback never runs. The requests themselves are left alone.
		/// </summary>
		public void Cancel()
		{
			if (!isDone)
			{
				status = AssetRequestStatus.Canceled;
			}
			_callback = null;
		}

		/// <summary>Runs the callback once.</summary>
		public void Notify()
		{
			if (_callback != null)
			{
				var callback = _callback;
				_callback = null;
				callback(this);
			}
		}
	}
}
