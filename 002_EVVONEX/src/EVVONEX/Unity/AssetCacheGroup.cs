/*
 * Holds named AssetCache instances and passes each operation on to every one of them. An asset
 * lookup returns the first non-null hit. Waiting counts finished caches down to zero before
 * calling back. Cleanup, flush, release and dump call each cache in turn.
 */
using System;
using System.Collections.Generic;

namespace EVVONEX.Unity
{
	//This is a simple helper class for grouping together asset caches that should be managed/released in a similar
	//fashion.
    public class AssetCacheGroup
	{
		private Dictionary<string, AssetCache> _caches = new Dictionary<string, AssetCache>();


		public AssetCacheGroup()
		{ }
		
		
		public AssetCache CreateCache(string name, int minFlushCount, int maxFlushCount)
		{
			AssetCache cache = new AssetCache(name, minFlushCount, maxFlushCount);
			// Dictionary.Add throws on a duplicate cache name rather than replacing the existing
			// cache.
			_caches.Add(name, cache);
			
			return cache;
		}
		
		
		public AssetCache GetCache(string name)
		{
			AssetCache cache = null;
			
			if(_caches.TryGetValue(name, out cache))
			{
				return cache;
			}
			
			return null;
		}
		
		
		//Searches all caches for the asset by name
		public T GetAsset<T>(string name) where T : class
		{
			// Caches are searched in dictionary enumeration order, so an asset name found in two
			// caches resolves to whichever cache comes first.
			var iter = _caches.GetEnumerator();
			while(iter.MoveNext())
			{
				T asset = iter.Current.Value.GetAsset<T>(name);
				
				if(asset != null)
				{
					return asset;
				}
			}
			
			return null;
		}
		
		
		//wait for all caches to finish loading assets
		public void WaitForAssetRequests(Action callback)
		{
			// This counter is shared by every closure below; with 3 caches it goes 3→2→1→0, and
			// only the call that reaches 0 invokes the callback.
			int numCachesRemaining = _caches.Count;

			// With no caches the callback runs right away, if one is given.
			if(numCachesRemaining == 0)
			{
				if(callback != null)
				{
					callback();
				}
				return;
			}
			
			var iter = _caches.GetEnumerator();
			while(iter.MoveNext())
			{
				iter.Current.Value.WaitForAssetRequests(() => {
					numCachesRemaining--;		
					
					if(numCachesRemaining == 0)
					{
						callback();
					}
				});
			}
		}


		public void Cleanup()
		{
			var iter = _caches.GetEnumerator();
			while(iter.MoveNext())
			{
				iter.Current.Value.Cleanup();
			}
		}


		public void DebugDump(bool verbose = false)
		{
			var iter = _caches.GetEnumerator();
			while(iter.MoveNext())
			{
				// Asset listings follow verbose, but object references are never dumped from here.
				iter.Current.Value.DebugDump(verbose, false);
			}
		}

		public void ReleaseAllAssets()
		{
			var iter = _caches.GetEnumerator();
			while(iter.MoveNext())
			{
				iter.Current.Value.ReleaseAllAssets();
			}
		}

		public void Flush()
		{
			var iter = _caches.GetEnumerator();
			while(iter.MoveNext())
			{
				// Each cache flushes against its own MinFlushCount and MaxFlushCount.
				iter.Current.Value.Flush();
			}
		}
	}
}
