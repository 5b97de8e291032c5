using System;
using System.Collections.Generic;

namespace EVVONEX.Unity
{
	//This is an extremely simple helper class to manage asset requests.
	//MonoBehaviors can add requests to it using the standard api and then
	//cleanup all the requests by calling Cleanup.
	//Useful so one person doesn't have to remember all the locations to release mono behaviors
    public class AssetRequestCache
	{
		List<IAssetRequest> requests = new List<IAssetRequest>();
		
        public AssetRequestCache()
		{
		}
		
		
		public void RequestAsset<T>(string assetName, Action<IAssetRequest<T>> callback = null) where T : class
		{
			var req = AssetManager.RequestAsset<T>(assetName, callback);
			// Retained so the request survives until Cleanup, which cancels and releases it.
			req.Retain();
			
			requests.Add(req);
		}


		public void Cleanup()
		{
			foreach(var req in requests)
			{
				req.Cancel();
				req.Release();
			}

			requests.Clear();
		}


		public void WaitForRequests(Action<MultiAssetRequest> callback)
		{
			// Waits on every request ever added, including ones already finished, until Cleanup
			// clears the list.
			AssetManager.WaitForAssets(requests.ToArray(), false, callback);
		}
	}
}
