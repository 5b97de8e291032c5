/*
 * Loads one typed item out of an asset bundle once a separate bundle request has finished, polling
 * on each Update. The constructor retains the bundle request. Update waits for it to succeed, then
 * starts an async item load, and when that finishes sets status, error and load time and releases
 * the bundle request. Cleanup releases it only if Update has not already done so.
 */
using UnityEngine;

//This handles an assetbundle item request
//using a packageRequest
namespace EVVONEX.Unity
{
    public class AssetBundleItemRequest<T> : AssetRequest<T> where T : class
	{
		protected IAssetRequest<AssetBundle> _packageRequest;
		protected AssetBundleRequest _itemRequest;
		protected string _packageName;
		
		
		public AssetBundleItemRequest(string assetName, IAssetRequest<AssetBundle> packageRequest, string packageName, System.Action<IAssetRequest<T>> callback) : base(assetName, callback)
  		{
			_packageName = packageName;
			_packageRequest = packageRequest;
			_packageRequest.Retain();
		}
		
		override public void Update()
		{
			if(status == AssetRequestStatus.Active)
			{
				bool assetCompleted = false;

				if(_itemRequest == null)
				{
					switch(_packageRequest.status)
					{
						case AssetRequestStatus.Succeeded:
							_itemRequest = _packageRequest.asset.LoadAssetAsync<T>(_packageName);
							break;
						case AssetRequestStatus.Canceled:
						case AssetRequestStatus.Failed:
							// A Canceled or Failed bundle ends this request with the same status;
							// any other status leaves _itemRequest null, so the next Update checks
							// again.
							status = _packageRequest.status;
							break;
					}
				}
				else
				{
					if(_itemRequest.isDone)
					{
						asset = _itemRequest.asset as T;
						assetCompleted = true;
					}
				}

				if(assetCompleted)
				{
					// The `as T` cast gives null both when the item is missing and when it is not
					// a T, so both cases end up Failed.
					if(asset == null)
					{
						status = AssetRequestStatus.Failed;
						error = "AssetBundleItemNotFound";
					}
					else
					{
						status = AssetRequestStatus.Succeeded;
					}
					
					loadMilliseconds = lifetimeMilliseconds - _startLoadMilliseconds;
					
					_packageRequest.Release();
					// Nulling it here keeps Cleanup from releasing the bundle request a second
					// time.
					_packageRequest = null;
				}
			}

			base.Update();
		}
		
		override public void Cleanup()
		{
			if(_packageRequest != null)
			{
				_packageRequest.Release();
				_packageRequest = null;
			}
			
			_itemRequest = null;
		}
	}
}
