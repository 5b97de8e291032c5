/*
 * Proto entry that maps string keys to prefab locations, filled from a stream after the base
 * fields.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using EVVONEX.Core;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    [ProtoDataCategoryName("ux_components")]
    public sealed class ProtoUxComponent : ProtoBase
    {
        public Dictionary<string, PrefabLocation> KeyToPrefabLocation { get { return mKeyToPrefabLocation; } }
        private Dictionary<string, PrefabLocation> mKeyToPrefabLocation = new Dictionary<string, PrefabLocation>();

        public ProtoUxComponent()
        {

        }

        public override void Load(BinaryReader reader)
        {
            base.Load(reader);
            // Reads string keys with PrefabLocation values into the same dictionary that
            // KeyToPrefabLocation exposes.
            reader.ReadDictionary<string, PrefabLocation>(
                r => r.ReadString(), 
                r => r.Read(new PrefabLocation()), 
                mKeyToPrefabLocation);
        }
    }
}
