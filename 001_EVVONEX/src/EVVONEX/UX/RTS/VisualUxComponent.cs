using System.Collections.Generic;
using UnityEngine;

using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.UX.RTS
{
    /// <summary>
    /// The loaded prefabs of one ProtoUxComponent, by the component's keys. The mode UX makes one
    /// per component while it preloads, RequestAssets loads the prefabs through the FX asset cache,
    /// and Dispose releases them when the mode UX goes away.
    /// </summary>
    public sealed class VisualUxComponent
    {
        private readonly ProtoUxComponent mProto;
        private readonly Dictionary<string, GameObject> mKeyToPrefab = new Dictionary<string, GameObject>();
        private bool mRequested;

        public VisualUxComponent(ProtoUxComponent proto)
        {
            mProto = proto;
        }

        /// <summary>
        /// The prefabs loaded so far; a key is missing until its prefab has loaded, and stays
        /// missing when it failed to load.
        /// </summary>
        public Dictionary<string, GameObject> KeyToPrefab { get { return mKeyToPrefab; } }

        /// <summary>
        /// Starts loading every prefab the proto names; empty locations are skipped.
        /// </summary>
        public void RequestAssets()
        {
            if (mProto == null || mRequested)
            {
                return;
            }

            mRequested = true;
            foreach (KeyValuePair<string, PrefabLocation> kv in mProto.KeyToPrefabLocation)
            {
                if (kv.Value.IsNull)
                {
                    continue;
                }

                string key = kv.Key;
                UxManager.FXAssetCache.LoadAsset<GameObject>(kv.Value.ProtoDataPath, this, (string assetName, GameObject prefab) =>
                {
                    // A load finishing after Dispose is dropped.
                    if (!mRequested)
                    {
                        return;
                    }

                    if (prefab != null)
                    {
                        mKeyToPrefab[key] = prefab;
                    }
                    else
                    {
                        Debug.LogWarningFormat("VisualUxComponent: no prefab {0} for key {1}", assetName, key);
                    }
                });
            }
        }

        /// <summary>
        /// Releases the prefabs held for this component.
        /// </summary>
        public void Dispose()
        {
            if (!mRequested)
            {
                return;
            }

            mRequested = false;
            mKeyToPrefab.Clear();
            UxManager.FXAssetCache.ReleaseAssets(this);
        }
    }
}
