/*
 * Loads an asset of type T asynchronously from Unity Resources and polls each Update until the
 * load finishes. Byte arrays are loaded as a TextAsset and taken from its bytes.
 */
using System;

using UnityEngine;

namespace EVVONEX.Unity
{
	public class LocalResourceRequest<T> : AssetRequest<T> where T : class
	{
		private ResourceRequest _resourceRequest;

		public LocalResourceRequest(string assetName, Action<IAssetRequest<T>> callback) : base(assetName, callback)
		{
		}

		public override void Start()
		{
			// byte[] is requested as a TextAsset and converted in CompleteResourceLoad.
			_resourceRequest = typeof(T) == typeof(Byte[]) ? 
				Resources.LoadAsync<TextAsset>(assetName) :
				Resources.LoadAsync(assetName, typeof(T));
			base.Start();
		}

		public override void Update()
		{
			if (status == AssetRequestStatus.Active)
			{
				UpdateResourceRequest();
			}
			base.Update();
		}

		private void UpdateResourceRequest()
		{
			if (_resourceRequest != null && _resourceRequest.isDone)
			{
				var resource = _resourceRequest.asset;
				// Nulling the handle keeps completion from running twice.
				_resourceRequest = null;
				CompleteResourceLoad(resource);
			}
		}

		private void CompleteResourceLoad(UnityEngine.Object resource)
		{
			// Convert asset from the loaded resource
			if (resource != null)
			{
				if (typeof(T) == typeof(Byte[]))
				{
					var textAsset = resource as TextAsset;
					if (textAsset != null)
					{
						asset = textAsset.bytes as T;
					}
				}
				else
				{
					asset = resource as T;
				}
			}

			// A null resource, a non-TextAsset when T is byte[], or a resource of the wrong type
			// all leave asset null, and the request fails.
			if (asset == null)
			{
				status = AssetRequestStatus.Failed;
				error = string.Format("LocalResourceRequest failed {0}<{1}>", assetName, typeof(T).Name);
			}
			else
			{
				loadMilliseconds = lifetimeMilliseconds - _startLoadMilliseconds;
				status = AssetRequestStatus.Succeeded;
			}
		}
	}
}
