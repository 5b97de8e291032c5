using System;
using System.Collections.Generic;

using UnityEngine;


namespace EVVONEX.Unity
{
	/// <summary>
	/// An asset cache manages assets to prevent continually re-loading them. It maintains a reference count
	/// of an asset so that the reference count can drop to 0. When the reference count reaches 0, the asset is
	/// not released; instead it stays in the least recently used list. When the number of assets specified
	/// by maxRequestsToKeep is reached, older unused assets are popped from the LRU list and released.
	/// </summary> 
    public class AssetCache
	{
		//Some classes/utility functions that use caches could use these constants
		//at some point.	
		public int MinFlushCount;
		public int MaxFlushCount;

		
		//The asset info objects are the core objects for unity objects.
		//There can be many listeners that hold onto an asset, so we use the 
		//asset info object to store some raw data along with a list of ListenerInfo objects
		//for each listener who is referencing the asset.
		//When the ref count hits 0, the asset can be evicted from the LRU list
		private class AssetInfo
		{
			public string name;
			public object asset;
			public IAssetRequest assetRequest;
			public LinkedListNode<AssetInfo> lruListNode;
			/// <summary>
			/// The number of bindings is the ref count. Zero means the asset may be evicted by
			/// Flush.
			/// </summary>
			public Dictionary<ListenerInfo, AssetListenerBinding> bindings = new Dictionary<ListenerInfo, AssetListenerBinding>();	//this doubles as our ref count
			public List<Action<object>> callbacks = new List<Action<object>>();
		}
		
		private Dictionary<string, AssetInfo> _assets = new Dictionary<string, AssetInfo>();
		

		//This is basically a list of all the listeners who are using any asset in this cache. This provides a convenient way to 
		//remove a listener and all the assets it's using. An example is if a controller holds onto some assets, we want to be able 
		//to just remove the controller and have the assets for just that controller be unloaded.
		private class ListenerInfo
		{
			public object listener;
			public Dictionary<AssetInfo, AssetListenerBinding> bindings = new Dictionary<AssetInfo, AssetListenerBinding>();	
		}
		
		private Dictionary<object, ListenerInfo> _listeners = new Dictionary<object, ListenerInfo>();
		/// <summary>
		/// Kept alongside the dictionary so ReleaseAllAssets can pop listeners in order without
		/// enumerating a dictionary it is modifying.
		/// </summary>
		private LinkedList<ListenerInfo> _listenersList = new LinkedList<ListenerInfo>();


		//The LRU list is kept as a sorted list of assets. Assets are moved to the last item
		//whenever they are referenced. (this handles the case where some assets are not let go)
		//When assets are released (popped from front), they are in lru order.
		private LinkedList<AssetInfo> _lruList = new LinkedList<AssetInfo>();


		//Binding objects are used to store the fact that an object is referencing a given asset.
		//it's ref counted by the number of entries in Bindings for AssetInfo and ListenerInfo
		private class AssetListenerBinding
		{
			public ListenerInfo listener;
			public AssetInfo asset;
			/// <summary>
			/// Callbacks registered through this binding, so they can be removed from
			/// AssetInfo.callbacks if the listener lets go before the load completes.
			/// </summary>
			public List<Action<object>> callbacks = new List<Action<object>>();
		}
		
		
		public AssetCache(string name)
		{
			Name = name;
		}

		
		public AssetCache(string name, int minFlushCount, int maxFlushCount)
		{
			Name = name;
			this.MinFlushCount = minFlushCount;
			this.MaxFlushCount = maxFlushCount;
		}
		
		
		public string Name
		{
			get; private set;
		}


		public int Count
		{
			get
			{
				return _assets.Count;
			}
		}
		
		
		public int UnreferencedCount
		{
			get; private set;
		}
		
		
		public void Cleanup()
		{
			ReleaseAllAssets();
			// Releasing all listeners first drops every ref count to zero, so the following Flush
			// can evict them, but only when Count exceeds MaxFlushCount.
			Flush();
		}



		//Loads an asset. If the asset is already in the cache, it will simply return it.
		// @param <T> The unity asset type to load
		public void LoadAsset<T>(string name) where T : class
		{
			LoadAsset<T>(name, null, (Action<string, T>)null);
		}


		//Loads an asset and invokes the supplied callback
		// @param <T> The unity asset type to load
		public void LoadAsset<T>(string name, Action<string, T> callback) where T : class
		{
			LoadAsset<T>(name, null, callback);
		}


		// @param <T> The unity asset type to load
		public void LoadAsset<T>(string name, Action<T> callback) where T : class
		{
			LoadAsset<T>(name, null, callback == null ? (Action<string, T>)null : (string assetName, T asset) => {
				callback(asset);
			});
		}
		
		
		// @param <T> The unity asset type to load
		public void LoadAsset<T>(string name, object listener, Action<T> callback) where T : class
		{
			LoadAsset<T>(name, listener, callback == null ? (Action<string, T>)null : (string assetName, T asset) => {
				callback(asset);
			});
		}
		
		
		// @param <T> The unity asset type to load
		public void LoadAsset<T>(string name, object listener, Action<string, T> callback = null) where T : class
		{	
			AssetInfo assetInfo;
			if(_assets.TryGetValue(name, out assetInfo))
			{ 
				// A repeat load only moves the asset to the most-recently-used end; its existing
				// request or asset is reused whatever T is.
				Touch(assetInfo);
			}
			else
			{
				assetInfo = new AssetInfo();
				assetInfo.name = name;
				// New assets start unreferenced and at the most-recently-used end; a listener
				// binding below may then take the count back down.
				assetInfo.lruListNode = _lruList.AddLast(assetInfo);

				assetInfo.assetRequest = AssetManager.RequestAsset<T>(name,
				                                                  (IAssetRequest<T> req) => 
				  {
					// The completion callback clears assetRequest, which is how the rest of the
					// cache tells a loaded asset from a pending one.
					assetInfo.asset = req.asset;
					assetInfo.assetRequest = null;
					
					RunCallbacks(assetInfo);
				});
				
				_assets[name] = assetInfo;
				
				UnreferencedCount++;
			}
			
			AssetListenerBinding binding = (listener == null) ? null : CreateBinding(listener, assetInfo);
			
			if(callback != null)
			{
				// If the asset is already loaded (or was added by AddAsset), the callback runs
				// synchronously inside this call.
				if(assetInfo.assetRequest == null)
				{
					callback(assetInfo.name, assetInfo.asset as T);
				}
				else
				{
					Action<object> callbackWrapper = (object obj) => {
						callback(assetInfo.name, obj as T);
					};
					
					
					// The wrapper is stored in both lists, so DestroyBinding can remove it by
					// reference if the listener is released before the load finishes.
					if(binding != null)
					{
						binding.callbacks.Add(callbackWrapper);
					}
					
					assetInfo.callbacks.Add(callbackWrapper);
				}
			}
		}


		public void WaitForAssetRequests(Action callback)
		{
			List<IAssetRequest> listRequests = null;
			
			var iter = _assets.GetEnumerator();
			while(iter.MoveNext())
			{
				AssetInfo info = iter.Current.Value;
				if(info.assetRequest != null)
				{
					listRequests = listRequests ?? new List<IAssetRequest>();
					listRequests.Add(info.assetRequest);
				}
			}
			
			if(listRequests == null)
			{
				// Nothing pending, so the callback runs synchronously.
				callback();
				return;
			}
			
			
			AssetManager.WaitForAssets(listRequests.ToArray(), false, (MultiAssetRequest req)=>{
				callback();
			});

		}

        public void WaitForAssetRequests(string[] assetNames, Action callback)
        {
            List<IAssetRequest> listRequests = new List<IAssetRequest>(assetNames.Length);
            for(int i = 0; i < assetNames.Length; ++i)
            {
                AssetInfo info = null;

                if(!_assets.TryGetValue(assetNames[i], out info))
                {
                    // Unknown names are skipped; names that are already loaded add nothing to wait
                    // for.
                    Debug.LogWarningFormat("Ignoring wait for {0} because it has not been requested", assetNames[i]);
                }
                else if (info.assetRequest != null)
                {
                    listRequests.Add(info.assetRequest);
                }
            }

            AssetManager.WaitForAssets(listRequests.ToArray(), false, (MultiAssetRequest req) => {
                callback();
            });
        }

		public T GetAsset<T>(string name) where T : class
		{
			if(string.IsNullOrEmpty(name))
			{
				return null;
			}
			
			AssetInfo assetInfo = null;
			if(!_assets.TryGetValue(name, out assetInfo))
			{
				return null;
			}
			
			return assetInfo.asset as T;
		}

		
		//this lets you manually add an asset to the cache in the case you loaded it yourself.
		//the user would have to make sure that asset name is unique.
		//This purpose of this is so that there could be methods to add assets 
		//from these caches to some lookup that could, say, be used for just getting a
		//Font, Texture, Whatever, by name instead of a group,name. (same with get asset)
		public void AddAsset<T>(string name, T asset) where T : class
		{
			AssetInfo assetInfo = null;
			if(_assets.TryGetValue(name, out assetInfo))
			{
				if(assetInfo.assetRequest != null)
				{
					// A pending load is canceled and its result replaced by the supplied asset,
					// and waiting callbacks receive that asset.
					assetInfo.assetRequest.Cancel();
					assetInfo.assetRequest = null;
				}
				
				assetInfo.asset = asset;
				
				// This existing entry's ref count is unchanged, so UnreferencedCount is not
				// touched.
				Touch(assetInfo);
				RunCallbacks(assetInfo);
			}
			else
			{
				assetInfo = new AssetInfo();
				assetInfo.name = name;
				assetInfo.asset = asset;
				assetInfo.lruListNode = _lruList.AddLast(assetInfo);
				
				_assets[name] = assetInfo;

				UnreferencedCount++;
			}
		}


		public void ReleaseAssets(object listener)
		{
			if(listener == null)
			{
				return;
			}
			
			ListenerInfo listenerInfo = null;
			if(!_listeners.TryGetValue(listener, out listenerInfo))
			{
				//This is valid if the constructor called into loadassets and we didn't create the listener info yet.
				return;
			}
			
			ReleaseAssets(listenerInfo);
		}


		void ReleaseAssets(ListenerInfo listenerInfo)
		{
			_listeners.Remove(listenerInfo.listener);
			_listenersList.Remove(listenerInfo);
			
			// DestroyBinding removes the entry from this dictionary, so the enumerator is
			// recreated each pass rather than reused while the dictionary changes.
			while(listenerInfo.bindings.Count > 0)
			{
				var iter = listenerInfo.bindings.GetEnumerator();
				iter.MoveNext();
				DestroyBinding(iter.Current.Value);
			}
		}


		public void ReleaseAllAssets()
		{
			while(_listenersList.Count > 0)
			{
				ReleaseAssets(_listenersList.Last.Value);
			}
		}

		//binding objects maintain a ref count of AssetInfo and the ListenerInfo
		AssetListenerBinding CreateBinding(object listener, AssetInfo assetInfo)
		{
            // Counts the transition from zero to one reference. This runs even when the listener
            // already holds a binding to this asset, so a repeat load with the same listener on an
            // already referenced asset is not recounted only because the count is already
            // non-zero.
            if (assetInfo.bindings.Count == 0)
			{
				//This asset went from 0 refs to 1, so it's not an unreferenced asset anymore
				UnreferencedCount--;
			}

			ListenerInfo listenerInfo;
			if(!_listeners.TryGetValue(listener, out listenerInfo))
			{
				listenerInfo = new ListenerInfo();
				listenerInfo.listener = listener;
				_listeners[listener] = listenerInfo;
				_listenersList.AddLast(listenerInfo);
			}
			
			AssetListenerBinding binding;
			// A listener holds at most one binding per asset, so loading the same asset twice with
			// one listener keeps one reference.
			if(!listenerInfo.bindings.TryGetValue(assetInfo, out binding))
			{
				binding = new AssetListenerBinding();

				binding.asset = assetInfo;
				binding.listener = listenerInfo;

				assetInfo.bindings[listenerInfo] = binding;
				listenerInfo.bindings[assetInfo] = binding;
			}

			return binding;
		}
		
		void DestroyBinding(AssetListenerBinding binding)
		{
			binding.asset.bindings.Remove(binding.listener);
			binding.listener.bindings.Remove(binding.asset);
			
			for(int i = 0; i < binding.callbacks.Count; ++i)
			{
				binding.asset.callbacks.Remove(binding.callbacks[i]);
			}
			
			
			// Counts the drop from one reference to zero.
			if(binding.asset.bindings.Count == 0)
			{
				//the ref count went to 0, so this is now an unreferenced asset
				UnreferencedCount++;
			}
			
			binding.callbacks.Clear();
			binding.asset = null;
			binding.listener = null;
		}

		
		//Flush the LRU asset list until it reaches MinFlushNumber items or no more items can be evicted
		public bool Flush()
		{
			// Hysteresis: nothing happens until Count exceeds MaxFlushCount, then it trims down
			// toward MinFlushCount. For example, with Min 10 and Max 20, 21 assets trigger a flush
			// that tries to leave 10.
			return (Count > MaxFlushCount) ? Flush(MinFlushCount) : false;
		}
		
		
		//Flush the LRU asset list until it reaches maxRequestsToKeep items or no more items can be evicted
		public bool Flush(int maxRequestsToKeep)
		{
			bool hasFlushed = false;            

			if (Count <= maxRequestsToKeep || UnreferencedCount == 0)
				return hasFlushed;
			
			LinkedListNode<AssetInfo> lruNode = _lruList.First;
			// Walks from the least recently used end and removes only unreferenced assets, so the
			// count can stay above maxRequestsToKeep when referenced assets remain.
			while(lruNode != null && _lruList.Count > maxRequestsToKeep)
			{
				AssetInfo assetInfo = lruNode.Value;
				
				// The next node is taken before RemoveAsset unlinks the current one.
				LinkedListNode<AssetInfo> nextLRUNode = lruNode.Next;
				if(assetInfo.bindings.Count == 0)
				{
					RemoveAsset(assetInfo);
				}
				
				lruNode = nextLRUNode;
			}
			
			// True means a flush pass ran, not that anything was removed.
			hasFlushed = true;
			return hasFlushed;
		}

		
		void RemoveAsset(AssetInfo assetInfo)
		{
			while(assetInfo.bindings.Count > 0)
			{
				var iter = assetInfo.bindings.GetEnumerator();
				iter.MoveNext();
				DestroyBinding(iter.Current.Value);
			}
			
			if(assetInfo.assetRequest != null)
			{
				// Evicting a still-loading asset cancels its request, so its waiting callbacks
				// never run.
				assetInfo.assetRequest.Cancel();
				assetInfo.assetRequest = null;
			}
			
			_lruList.Remove(assetInfo.lruListNode);
			_assets.Remove(assetInfo.name);
			
			assetInfo.lruListNode = null;
			assetInfo.asset = null;
			assetInfo.callbacks.Clear();
			
			// Callers only evict assets with no bindings, which DestroyBinding has counted as
			// unreferenced, so this keeps UnreferencedCount in step.
			UnreferencedCount--;
		}
		
		
		//touch an asset in the LRU cache to move it to the last position.
		//each time a new request loads, older requests should be removed
		//if ref count is 0
		void Touch(AssetInfo assetInfo)
		{
			_lruList.Remove(assetInfo.lruListNode);
			_lruList.AddLast(assetInfo.lruListNode);
		}


		void RunCallbacks(AssetInfo assetInfo)
		{
			//Remove all callbacks so they can't run again
			var iter = assetInfo.bindings.GetEnumerator();
			// Binding callback lists are cleared first so a later DestroyBinding cannot try to
			// remove wrappers that are about to run.
			while(iter.MoveNext())
			{
				iter.Current.Value.callbacks.Clear();
			}

			//assets loaded
			while(assetInfo.callbacks.Count > 0)
			{
				// Callbacks are popped from the end, so they run in reverse registration order,
				// and one that registers another callback is picked up in the same loop.
				Action<object> callback = assetInfo.callbacks[assetInfo.callbacks.Count-1];
				
				//Remove the callback before invoking
				assetInfo.callbacks.RemoveAt(assetInfo.callbacks.Count-1);
				
				callback(assetInfo.asset);
			}
		}
	
		
		protected void DebugLog(string message_)
		{
			Console.WriteLine("AC " + Name + ": " + message_);
		}


		protected void DebugLog(string format_, params object[] args_)
		{
			DebugLog(string.Format(format_, args_));
		}

		public void DebugDump(bool dumpAssets, bool dumpObjectRefs)
		{
            DebugLog("DebugDump: {0} items,  {1} unreferenced, MinFlushCount: {2}, MaxFlushCount: {3}, CanFlush:{4}",
                _assets.Count,
                UnreferencedCount,
                MinFlushCount, MaxFlushCount,
                this.Count > this.MaxFlushCount && this.UnreferencedCount > 0);


			if (dumpAssets)
			{
                for (LinkedListNode<AssetInfo> n = _lruList.Last; n != null; n = n.Previous)
                {
                    AssetInfo info = n.Value;
                    var bindingCount = info.bindings != null ? info.bindings.Count : 0;
                    DebugLog("    numBindings: {0}  name: '{1}' ", bindingCount, info.name);
                }
			}
				
			if (dumpObjectRefs)
            {
                DebugLog("  object Refs: {0}", _listeners.Count);

                foreach (var kvp in _listeners)
                {
                    DebugLog("    object: {0}", kvp.Key);

                    foreach (var kvp2 in kvp.Value.bindings)
                    {
                        DebugLog("      asset: '{0}'", kvp2.Key.name);
                    }
                }
			}
		}
	}	
}
