/*
 * Loads a prototype database from a binary stream into one pool per prototype type, then answers
 * lookups by name, by hash, by id and by player XP. RegisterProtoTypes must run first. It scans
 * the assembly once and gives each concrete ProtoBase subclass a type index in name order.
 * DeserializeFromBytes creates an instance and publishes it as LoadedData before Load runs. Load
 * reads a header of category names and per-pool proto names, then recreates each proto as a named
 * shell and fills its data in file order. It then reads precomputed tables and builds card caches.
 * Ids are stored either as file-relative type/index pairs or as name-hash pairs.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Localization;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;

#endregion

namespace EVVONEX.PELMEVEL.RTS.ProtoData {
    /// <summary>
    /// One loaded database; the static side holds type registration and the current LoadedData and
    /// ProtoGlobals that the rest of the program reads.
    /// </summary>
    public sealed class RTSData : IStreamSerializable {
        [Obsolete("Do. Not. Touch. Me. Use the public LoadedData property.")]
        static RTSData mLoadedData;
        /// <summary>
        /// A type's position in this list is its type index, used by ProtoId, by mProtoPools and in
        /// save files; it is filled once by RegisterProtoTypes.
        /// </summary>
        public static readonly List<Type> RegisteredProtoTypes = new List<Type>();
        static readonly Dictionary<Type, ProtoDataReflectionInfo> sProtoTypesInfo = new Dictionary<Type, ProtoDataReflectionInfo>();
        /// <summary>
        /// Maps both primary category names and aliases to a type index; file headers and
        /// "category/name" strings resolve through it.
        /// </summary>
        static readonly Dictionary<string, int> sProtoCategoryNameToTypeIndex = new Dictionary<string, int>();
        /// <summary>
        /// Maps the hash of a type's name to its index, so permanent ids can find a type without
        /// depending on registration order.
        /// </summary>
        static readonly Dictionary<int, int> sProtoNameHashToTypeIndex = new Dictionary<int, int>();
        /// <summary>
        /// Cached during registration; stays -1 until RegisterProtoTypes has run.
        /// </summary>
        static int sProtoPlayerRankTypeIndex = -1;
        static int sProtoUnitTypeIndex = -1;

        /// <summary>
        /// Only DeserializeFromBytes creates instances. Every list is allocated here, even when
        /// empty, so LoadPostprocessData can ReadList straight into them and BuildCardTagToProto
        /// can index CardTagToProto without null checks.
        /// </summary>
        private RTSData()
        {
            this.PossibleUnitFootprints = new List<int>();
            // The array has a fixed length of three; LoadPostprocessData reads one list per slot,
            // in slot order.
            this.PossibleUnitFootprintsByTerrain = new List<int>[3];
            for(int i = 0, imax = this.PossibleUnitFootprintsByTerrain.Length; i < imax; i++) {
                this.PossibleUnitFootprintsByTerrain[i] = new List<int>();
            }

            this.PossibleTerrainTypesSets = new List<BitVector32>(4);

            // One list per card tag value, from zero up to but not including cMaxCount.
            this.CardTagToProto = new List<ProtoCard>[(int)ProtoCard.Tags.cMaxCount];
            for(int i = 0, imax = this.CardTagToProto.Length; i < imax; i++) {
                this.CardTagToProto[i] = new List<ProtoCard>();
            }
        }
        /// <summary>
        /// Holds every proto of one registered type. As a struct, a copy shares the list and
        /// dictionaries with the original, so Clear or Add on a copy still changes the shared
        /// collections.
        /// </summary>
        struct ProtoDataPool {
            /// <summary>
            /// Index into RegisteredProtoTypes; it is also the TypeIndex stamped into every ProtoId
            /// this pool creates.
            /// </summary>
            public int TypeIndex;
            /// <summary>
            /// Position in this list equals ProtoId.Index of the proto stored there.
            /// </summary>
            public List<ProtoBase> Instances;
            public Dictionary<string, ProtoId> ProtoNameToId;
            /// <summary>
            /// Maps the deterministic hash of a proto name to its index; ReadPermanentId and
            /// GetProtoUnitIdFromHash rely on it.
            /// </summary>
            public Dictionary<int, int> ProtoNameHashToIndex;

            public Type RegisteredProtoType { get { return RTSData.RegisteredProtoTypes[this.TypeIndex]; } }
            public ProtoDataReflectionInfo ReflectionInfo { get { return RTSData.GetProtoTypeInfo(this.RegisteredProtoType); } }

            public override string ToString()
            {
                return string.Format("#{0} {1}", this.TypeIndex, this.RegisteredProtoType.Name);
            }

            /// <summary>
            /// Empties the collections but keeps them. The null checks cover a default pool that
            /// was never built by Create.
            /// </summary>
            public void Clear()
            {
                if (this.Instances != null)                this.Instances.Clear();
                if (this.ProtoNameToId != null)            this.ProtoNameToId.Clear();
                if (this.ProtoNameHashToIndex != null)     this.ProtoNameHashToIndex.Clear();
            }

            /// <summary>
            /// Creates an empty instance of the pool's type through its parameterless constructor;
            /// Activator throws if the type has none.
            /// </summary>
            public ProtoBase New()
            {
                Type type = this.RegisteredProtoType;
                ProtoBase instance = (ProtoBase)Activator.CreateInstance(type);
                return instance;
            }

            /// <summary>
            /// Returns ProtoId.Null without adding when the proto is null, the pool is
            /// uninitialized, or the name hash is already present. Otherwise the new index is the
            /// current count: a pool holding 3 protos gives the next one index 3.
            /// </summary>
            public ProtoId Add(ProtoBase proto, int overrideIndex = -1)
            {
                if (proto == null) {
                    BFDebug.Assert("Tried to add a null proto to the {0} proto pool", this.RegisteredProtoType.Name);
                    return ProtoId.Null;
                }

                if (this.Instances == null) {
                    BFDebug.Assert("Instances for {0} proto pool not initialized, can't add", this.RegisteredProtoType.Name);
                    return ProtoId.Null;
                }

                // The duplicate check uses the hash, so a different name that happens to share a
                // hash is rejected the same way as a repeated name.
                int protoNameHash = HelperExtensions.GetDeterministicHashCode(proto.Name);
                if (this.ProtoNameHashToIndex.ContainsKey(protoNameHash)) {
                    return ProtoId.Null;
                }

                // An override is only accepted when it equals the current count, so indices stay
                // dense and match list positions.
                int protoIndex = (overrideIndex == -1) ? this.Instances.Count : overrideIndex;
                ProtoId protoId = new ProtoId(protoIndex, this.TypeIndex, proto.Name);
                if (overrideIndex == -1) {
                    proto.Id = protoId;
                }
                else
                {
                    proto.SetIdUnsafe(protoId);
                    if (overrideIndex != this.Instances.Count) {
                        BFDebug.Assert("We currently assume the overrideIndex matches the next available index in Instances: {0} != {1}", overrideIndex, this.Instances.Count);
                        return ProtoId.Null;
                    }
                }
                // All three collections are updated together so index, name and hash lookups stay
                // consistent with one another.
                this.Instances.Add(proto);
                this.ProtoNameToId.Add(proto.Name, protoId);
                this.ProtoNameHashToIndex.Add(protoNameHash, protoId.Index);
                return protoId;
            }

            /// <summary>
            /// Rebuilds the pool from a save-file name list. Position i in the list becomes index
            /// i, so file-relative ids read later by ReadDbId land on the same protos. Each
            /// instance is a shell holding only name and id until Load fills its data. A repeated
            /// name makes Dictionary.Add throw.
            /// </summary>
            public void RecreateProtosFromSaveFileData(List<string> saveFileNames)
            {
                this.Clear();
                // Capacity is set after Clear, once the list is already empty.
                this.Instances.Capacity = saveFileNames.Count;
                for(int i = 0, imax = saveFileNames.Count; i < imax; i++) {
                    // The only things we care about here are the protoID, and the name of the proto.
                    string name = saveFileNames[i];
                    ProtoId protoId = new ProtoId(i, this.TypeIndex, name);
                    
                    this.ProtoNameToId.Add(name, protoId);
                    this.ProtoNameHashToIndex.Add(HelperExtensions.GetDeterministicHashCode(name), protoId.Index);
                    
                    ProtoBase proto = this.New();
                    proto.Name = name;
                    proto.Id = protoId;

                    this.Instances.Add(proto);
                }
            }

            /// <summary>
            /// Builds a pool with fresh empty collections; mProtoPools relies on this before Add or
            /// RecreateProtosFromSaveFileData can be used.
            /// </summary>
            public static ProtoDataPool Create(int typeIndex)
            {
                BFDebug.Assert(typeIndex >= 0 && typeIndex < RTSData.RegisteredProtoTypes.Count);
                ProtoDataPool data = new ProtoDataPool {
                    TypeIndex = typeIndex,
                    Instances = new List<ProtoBase>(),
                    ProtoNameToId = new Dictionary<string, ProtoId>(),
                    ProtoNameHashToIndex = new Dictionary<int, int>()
                };
                return data;
            }

            /// <summary>
            /// Reads the stored count, then lets each instance read its own record in Instances
            /// order. The file must therefore hold the records in the same order as the header's
            /// names. The assert accepts a count that matches the name map or an empty map.
            /// </summary>
            public void Load(BinaryReader reader)
            {
                int count = reader.Read7BitEncodedInt32();
                BFDebug.Assert(count == ProtoNameToId.Count || ProtoNameToId.Count == 0);

                foreach (ProtoBase instance in Instances) {
                    instance.Load(reader);
                }
            }
        }

        /// <summary>
        /// Sized from RegisteredProtoTypes when an instance is constructed, so registration must
        /// come before any RTSData is created or InitializeProtoPools would index past the end.
        /// </summary>
        ProtoDataPool[] mProtoPools = new ProtoDataPool[RegisteredProtoTypes.Count];
        /// <summary>
        /// Guards InitializeProtoPools so pools are built only once per instance.
        /// </summary>
        bool mProtoPoolsInitialized;

        /// <summary>
        /// Returns the pool's own list rather than a copy, so callers see later changes; a negative
        /// index gives null after the assert.
        /// </summary>
        public IList<ProtoBase> GetProtoInstances(int typeIndex)
        {
            BFDebug.Assert(typeIndex >= 0 && typeIndex < this.mProtoPools.Length);
            return (typeIndex >= 0) ? this.mProtoPools[typeIndex].Instances : null;
        }

        /// <summary>
        /// Resolves the type index through the reflection info; unregistered types assert and
        /// return null.
        /// </summary>
        public IList<ProtoBase> GetProtoInstances<TProto>() where TProto : ProtoBase
        {
            ProtoDataReflectionInfo typeInfo;
            if (!sProtoTypesInfo.TryGetValue(typeof(TProto), out typeInfo)) {
                BFDebug.Assert("Can't get instances for unregistered prototype {0}", typeof(TProto).Name);
                return null;
            }

            return this.GetProtoInstances(typeInfo.ProtoTypeIndex);
        }

        /// <summary>
        /// Concatenates building UX protos first, then unit UX protos. The `as` cast leaves a null
        /// entry for any instance that is not a ProtoPlaceableUx.
        /// </summary>
        public IList<ProtoPlaceableUx> GetProtoPlaceableUxInstances()
        {
            IList<ProtoBase> buildingUxInstances = this.GetProtoInstances<ProtoBuildingUx>();
            IList<ProtoBase> unitUxInstances = this.GetProtoInstances<ProtoUnitUx>();

            List<ProtoPlaceableUx> result = new List<ProtoPlaceableUx>(buildingUxInstances.Count + unitUxInstances.Count);
            for(int i = 0; i < buildingUxInstances.Count; i++) {
                result.Add(buildingUxInstances[i] as ProtoPlaceableUx);
            }
            for(int i = 0; i < unitUxInstances.Count; i++) {
                result.Add(unitUxInstances[i] as ProtoPlaceableUx);
            }

            return result;
        }

        /// <summary>
        /// Returns the pool's live name-to-id dictionary.
        /// </summary>
        public Dictionary<string, ProtoId> GetNameToProtoIdMap(int typeIndex)
        {
            BFDebug.Assert(typeIndex >= 0 && typeIndex < this.mProtoPools.Length);
            return (typeIndex >= 0) ? this.mProtoPools[typeIndex].ProtoNameToId : null;
        }

        public Dictionary<string, ProtoId> GetNameToProtoIdMap<TProto>() where TProto : ProtoBase
        {
            ProtoDataReflectionInfo typeInfo;
            if (!sProtoTypesInfo.TryGetValue(typeof(TProto), out typeInfo)) {
                BFDebug.Assert("Can't get name-to-ProtoId map for unregistered prototype {0}", typeof(TProto).Name);
                return null;
            }

            return this.GetNameToProtoIdMap(typeInfo.ProtoTypeIndex);
        }

        /// <summary>
        /// A null or empty name returns null without asserting. An unregistered type always
        /// asserts. A missing name asserts only when isTrying is false. The result comes from
        /// ProtoId.Proto.
        /// </summary>
        ProtoBase GetProtoObject(string nameId, Type type, bool isTrying = false)
        {
            if (string.IsNullOrEmpty(nameId)) {
                return null;
            }

            ProtoDataReflectionInfo typeInfo;
            if(!sProtoTypesInfo.TryGetValue(type, out typeInfo)) {
                BFDebug.Assert("Tried to get a {0} named {1}, when the proto type wasn't registered", type.Name, nameId);
                return null;
            }

            int protoTypeIndex = typeInfo.ProtoTypeIndex;
            Dictionary<string, ProtoId> protoNameToId = this.GetNameToProtoIdMap(protoTypeIndex);
            ProtoId protoId;
            if (!protoNameToId.TryGetValue(nameId, out protoId)) {
                if (!isTrying) BFDebug.Assert("Tried to get a {0} named {1} which isn't defined", type.Name, nameId);
                return null;
            }

            return protoId.Proto;
        }

        /// <summary>
        /// Depends on RegisterProtoTypes having set sProtoUnitTypeIndex. The hash gives a list
        /// index, and the id comes from the stored instance; an unknown hash gives ProtoId.Null.
        /// </summary>
        public ProtoId GetProtoUnitIdFromHash(int nameHash)
        {
            int protoUnitTypeIndex = sProtoUnitTypeIndex;
            if (this.mProtoPools[protoUnitTypeIndex].ProtoNameHashToIndex.ContainsKey(nameHash))
            {
                ProtoBase protoBase = this.mProtoPools[protoUnitTypeIndex].Instances[this.mProtoPools[protoUnitTypeIndex].ProtoNameHashToIndex[nameHash]];
                if (protoBase != null)
                {
                    return protoBase.Id;
                }
            }
            return ProtoId.Null;
        }

        public TProto GetProtoObject<TProto>(string nameId, bool isTrying = false) where TProto : ProtoBase
        {
            var proto = (TProto) this.GetProtoObject(nameId, typeof(TProto), isTrying);
            return proto;
        }

        /// <summary>
        /// Splits at the last '/', so "a/b/c" gives category "a/b" and name "c". The category may
        /// be a primary name or an alias. Returns false on a missing slash, an unknown category or
        /// an unknown name.
        /// </summary>
        public bool TryParseProtoId(string fullStr, out ProtoId id)
        {
            id = ProtoId.Null;
            if (string.IsNullOrEmpty(fullStr)) {
                return false;
            }

            int splitIndex = fullStr.LastIndexOf('/');
            if (splitIndex == -1) {
                return false;
            }

            ++splitIndex;  // We don't want / to be included in either the proto type or name sections of the string

            // Taking splitIndex - 1 characters stops just before the slash.
            string protoCategory = fullStr.Substring(0, splitIndex - 1);
            string protoName = fullStr.Substring(splitIndex);
            int protoTypeIndex;
            if (!sProtoCategoryNameToTypeIndex.TryGetValue(protoCategory, out protoTypeIndex)) {
                return false;
            }

            Dictionary<string, ProtoId> protoNameToId = this.GetNameToProtoIdMap(protoTypeIndex);
            if (!protoNameToId.TryGetValue(protoName, out id)) {
                id = ProtoId.Null;
                return false;
            }

            // A stored id equal to ProtoId.Null still counts as a failed parse.
            return id != ProtoId.Null;
        }

        /// <summary>
        /// Inverse of TryParseProtoId, always written with the primary CategoryName. An id parsed
        /// through an alias therefore comes back under the primary name.
        /// </summary>
        public string ProtoIdToFullString(ProtoId id)
        {
            if (id.IsNull)
                return null;

            Type protoType = id.ProtoType;
            ProtoDataReflectionInfo typeInfo = GetProtoTypeInfo(protoType);
            if (typeInfo == null) {
                BFDebug.Assert("typeInfo != null: {0}", id);
                return null;
            }

            string protoCategory = typeInfo.CategoryName;
            string protoName = id.Name;
            return string.Format("{0}/{1}", protoCategory, protoName);
        }

        /// <summary>
        /// Returns -1 for a null or unregistered type, instead of asserting.
        /// </summary>
        internal static int GetProtoTypeIndex(Type type)
        {
            ProtoDataReflectionInfo typeInfo;
            return (type != null && sProtoTypesInfo.TryGetValue(type, out typeInfo)) ? typeInfo.ProtoTypeIndex : -1;
        }
        internal static int GetProtoTypeIndex<TProto>() where TProto : ProtoBase
        {
            return GetProtoTypeIndex(typeof(TProto));
        }

        /// <summary>
        /// Returns null for a null or unregistered type.
        /// </summary>
        public static ProtoDataReflectionInfo GetProtoTypeInfo(Type type)
        {
            ProtoDataReflectionInfo typeInfo;
            return (type != null && sProtoTypesInfo.TryGetValue(type, out typeInfo)) ? typeInfo : null;
        }
        public static ProtoDataReflectionInfo GetProtoTypeInfo<TProto>() where TProto : ProtoBase
        {
            return GetProtoTypeInfo(typeof(TProto));
        }

        /// <summary>
        /// Runs only while RegisteredProtoTypes is empty, so later calls do nothing. It keeps
        /// concrete classes in the ProtoData namespace that derive from ProtoBase, sorts them by
        /// name and registers them in that order. A type is skipped if its reflection info is null
        /// or its category name or name hash is already taken, so the earlier name wins.
        /// </summary>
        public static void RegisterProtoTypes()
        {
            if (RegisteredProtoTypes.Count != 0)
                return;

            var protoBaseType = typeof(ProtoBase);
            var types = new List<Type>();
            var allTypes = System.Reflection.Assembly.GetExecutingAssembly().GetTypes();
            foreach (Type type in allTypes) {
                if (!type.IsClass)                      continue;
                if (type.IsAbstract)                    continue;
                if (type.Namespace != "EVVONEX.PELMEVEL.RTS.ProtoData")           continue;
                if (!type.IsSubclassOf(protoBaseType))  continue;
                types.Add(type);
            }

            // Sorting makes type indices follow type-name order rather than the order the assembly
            // reports.
            types.Sort((x, y) => x.Name.CompareTo(y.Name));

            foreach (Type type in types) {
                // The index is read before each add, so skipped types leave no gap in the
                // numbering.
                int typeIndex = RegisteredProtoTypes.Count;
                ProtoDataReflectionInfo info = ProtoDataReflectionInfo.Create(type, typeIndex);
                if (info == null) {
                    continue;
                }

                if (sProtoCategoryNameToTypeIndex.ContainsKey(info.CategoryName)) {
                    continue;
                }

                if (sProtoNameHashToTypeIndex.ContainsKey(info.NameHash)) {
                    continue;
                }

                // Set globals needed by RegisterProtoTypes, so if RegisterProtoTypes is called again we
                // don't need to do it again.
                RegisteredProtoTypes.Add(type);
                sProtoTypesInfo.Add(type, info);
                sProtoCategoryNameToTypeIndex.Add(info.CategoryName, typeIndex);
                sProtoNameHashToTypeIndex.Add(info.NameHash, typeIndex);
                // An alias already claimed by an earlier type or alias is skipped without error.
                if (info.Aliases != null) {
                    foreach (string alias in info.Aliases) {
                        if (sProtoCategoryNameToTypeIndex.ContainsKey(alias)) {
                            continue;
                        }

                        sProtoCategoryNameToTypeIndex.Add(alias, typeIndex);
                    }
                }

                // Cache some prototype type info for access in separate objects
                if(type == typeof(ProtoPlayerRank)) {
                    sProtoPlayerRankTypeIndex = typeIndex;
                }
                else if(type == typeof(ProtoUnit)) {
                    sProtoUnitTypeIndex = typeIndex;
                }
            }

            // These shouldn't fail anymore now that we register all of them...
            BFDebug.Assert(sProtoPlayerRankTypeIndex != -1);
            BFDebug.Assert(sProtoUnitTypeIndex != -1);
        }

        public static string ProtoDataPath { get; set; }
        /// <summary>
        /// The setter resets the ability-effect and unit tag tables on every assignment, including
        /// null.
        /// </summary>
        public static RTSData LoadedData {
            get { return mLoadedData; }
            set {
                ProtoAbilityEffectTag.InitializeForNewProtoData();
                ProtoUnitTag.InitializeForNewProtoData();

                mLoadedData = value;
            }
        }

        /// <summary>
        /// An empty value becomes "main". With data loaded, an unknown name falls back to "main".
        /// If neither exists, the setter returns and leaves both the name and ProtoGlobals
        /// unchanged. For example, setting a missing name stores "main" and selects the main
        /// globals. Without loaded data only the name is stored.
        /// </summary>
        public static string ProtoGlobalsName {
            get { return mProtoGlobalsName; }
            set {
                if (string.IsNullOrEmpty(value)) {
                    value = cDefaultProtoGlobalsName;
                }

                if (LoadedData != null) {
                    ProtoGlobals protoGlobals = LoadedData.GetProtoObject<ProtoGlobals>(value, true);
                    if (protoGlobals == null && value != cDefaultProtoGlobalsName) {
                        value = cDefaultProtoGlobalsName;
                        protoGlobals = LoadedData.GetProtoObject<ProtoGlobals>(value, true);
                    }

                    if (protoGlobals == null) {
                        return;
                    }

                    ProtoGlobals = protoGlobals;
                }

                mProtoGlobalsName = value;
            }
        }

        /// <summary>
        /// Changed only by the ProtoGlobalsName setter, so it always belongs to the current or an
        /// earlier LoadedData.
        /// </summary>
        public static ProtoGlobals ProtoGlobals {
            get {
                return mProtoGlobals;
            }
            private set { mProtoGlobals = value; }
        }
        static string mProtoGlobalsName = cDefaultProtoGlobalsName;
        const string cDefaultProtoGlobalsName = "main";
        static ProtoGlobals mProtoGlobals;

        /// <summary>
        /// All five values below are read from the stream by LoadPostprocessData, not computed
        /// here.
        /// </summary>
        public Vec2i16 LargestUnitFootprint { get; private set; }
        public List<int> PossibleUnitFootprints { get; private set; }
        public List<int>[] PossibleUnitFootprintsByTerrain { get; private set; }
        public List<BitVector32> PossibleTerrainTypesSets { get; private set; }
        public List<ProtoCard>[] CardTagToProto { get; private set; }

        /// <summary>
        /// The battle globals of the chosen ProtoGlobals, or null before any are chosen.
        /// </summary>
        public ProtoBattleGlobals BattleData { get { return ProtoGlobals != null ? ProtoGlobals.Battle : null; } }

        /// <summary>
        /// Header state that is only valid during Load; SaveFileCleanup sets all three back to
        /// null.
        /// </summary>
        List<string> mSaveFileProtoCategoryNames;
        List<List<string>> mSaveFileProtoPoolNames;
        /// <summary>
        /// Entry i is the local type index of the file's i-th category, which lets file positions
        /// map to pools registered in a different order.
        /// </summary>
        List<int> mSaveFilePoolLoadOrder;

        readonly List<ProtoId> mWallProtoIds = new List<ProtoId>();
        /// <summary>
        /// Inclusive XP ranges in file order; the rank queries scan them linearly and take the
        /// first match.
        /// </summary>
        readonly List<PlayerRankLookupData> mPlayerRankLookup = new List<PlayerRankLookupData>();
        readonly List<ProtoId> mTownCenterRankProtoIds = new List<ProtoId>();
        /// <summary>
        /// Card tag ids as read from the file; a slot stays null when the file marks its list as
        /// absent. BuildCardTagToProto turns them into CardTagToProto.
        /// </summary>
        List<ProtoId>[] mCardTagToProtoId = new List<ProtoId>[(int)ProtoCard.Tags.cMaxCount];
        /// <summary>
        /// Built after loading, grouping every card under its resolved rarity proto.
        /// </summary>
        Dictionary<ProtoCardRarity, List<ProtoCard>> mCardRarityToCardsLookup = new Dictionary<ProtoCardRarity, List<ProtoCard>>();

        /// <summary>
        /// Looks the card up by name in trying mode, so a missing card returns null without
        /// asserting.
        /// </summary>
        [Obsolete("Use ProtoId overload instead, not this string variant")]
        public ProtoCardUX GetProtoCardUXForCard(string id)
        {
            var protoCard = GetProtoObject<ProtoCard>(id, true);

            return protoCard == null ? null : (ProtoCardUX) protoCard.UxId.Proto;
        }

        /// <summary>
        /// A null id returns null; otherwise the id must refer to a ProtoCard for the cast to
        /// succeed.
        /// </summary>
        public ProtoCardUX GetProtoCardUXForCard(ProtoId id)
        {
            if (id.IsNull)
                return null;
            ProtoCard protoCard = (ProtoCard)id.Proto;
            return (ProtoCardUX)protoCard.UxId.Proto;
        }

        /// <summary>
        /// Creates an empty pool for every registered type.
        /// </summary>
        private void InitializeProtoPools()
        {
            if (this.mProtoPoolsInitialized) {
                return;
            }

            for(int i = 0; i < RegisteredProtoTypes.Count; i++) {
                this.mProtoPools[i] = ProtoDataPool.Create(i);
            }

            mProtoPoolsInitialized = true;
        }

        /// <summary>
        /// Pools are indexed by local type index, while the name lists are indexed by file position
        /// i; mSaveFilePoolLoadOrder links the two.
        /// </summary>
        private void InitializeProtoPoolsFromSaveFileData()
        {
            this.InitializeProtoPools();
            for(int i = 0, imax = mSaveFilePoolLoadOrder.Count; i < imax; i++) {
                int protoTypeIndex = mSaveFilePoolLoadOrder[i];
                List<string> allNames = mSaveFileProtoPoolNames[i];
                this.mProtoPools[protoTypeIndex].RecreateProtosFromSaveFileData(allNames);
            }
        }

        /// <summary>
        /// Reads the precomputed tables in a fixed order that must match the writer exactly, then
        /// builds the card caches. Every proto must already be loaded, because the caches resolve
        /// ids to instances.
        /// </summary>
        void LoadPostprocessData(BinaryReader reader)
        {
            this.LargestUnitFootprint = reader.Read<Vec2i16>();
            reader.ReadList(this.PossibleUnitFootprints);
            for(int i = 0, imax = this.PossibleUnitFootprintsByTerrain.Length; i < imax; i++) {
                reader.ReadList(this.PossibleUnitFootprintsByTerrain[i]);
            }
            reader.ReadList(this.PossibleTerrainTypesSets);
            
            reader.ReadList(mWallProtoIds);
            reader.ReadList(mPlayerRankLookup);
            reader.ReadList(mTownCenterRankProtoIds);
            for(int i = 0, imax = mCardTagToProtoId.Length; i < imax; i++) {
                // For each tag a boolean comes first, and a list follows only when it is true.
                bool listExists = reader.ReadBoolean();
                if (listExists) {
                    mCardTagToProtoId[i] = reader.ReadList(mCardTagToProtoId[i]);
                }
            }

            this.BuildCardTagToProto();
            this.BuildCardRarityToCardsLookup();
        }

        /// <summary>
        /// Clears each list first, so repeated calls do not duplicate entries. A tag with a null or
        /// empty id list ends up with an empty list.
        /// </summary>
        private void BuildCardTagToProto()
        {
            for (int i = 0; i < mCardTagToProtoId.Length; i++)
            {
                var protoCards = this.CardTagToProto[i];
                protoCards.Clear();

                var protoData = mCardTagToProtoId[i];
                if (protoData == null || protoData.Count == 0)
                    continue;

                protoCards.Capacity = protoData.Count;
                foreach (var data in protoData)
                    protoCards.Add((ProtoCard)data.Proto);
            }
        }

        /// <summary>
        /// Reads cards through LoadedData, which DeserializeFromBytes has already pointed at this
        /// instance. Cards whose rarity resolves to null are left out.
        /// </summary>
        private void BuildCardRarityToCardsLookup()
        {
            IList<ProtoBase> cards = LoadedData.GetProtoInstances<ProtoCard>();
            foreach(ProtoCard card in cards) {
                ProtoCardRarity rarity = (ProtoCardRarity)card.Rarity.Proto;
                if(rarity == null) {
                    continue;
                }

                List<ProtoCard> rarityCards;
                if(!mCardRarityToCardsLookup.TryGetValue(rarity, out rarityCards)) {
                    rarityCards = new List<ProtoCard>();
                    mCardRarityToCardsLookup.Add(rarity, rarityCards);
                }

                rarityCards.Add(card);
            }
        }

        /// <summary>
        /// Returns EndXp of the first range containing xp, with both bounds inclusive. With ranges
        /// 0–99 and 100–249, xp 150 gives 249. It returns 0 when the table is empty or no range
        /// matches.
        /// </summary>
        public int GetTotalXPNeededToNextRank(int xp)
        {
            if (this.mPlayerRankLookup.Count == 0)
            {
                BFDebug.Assert("Calling {0} before RTSData is postprocessed", "GetPlayerRankForXp");
                return 0;
            }
            foreach (PlayerRankLookupData item in this.mPlayerRankLookup)
            {
                if (xp >= item.StartXp && xp <= item.EndXp)
                {
                    return item.EndXp;
                }
            }
            return 0;
        }
        /// <summary>
        /// Same inclusive first-match scan, returning that range's rank and asserting when xp falls
        /// outside every range.
        /// </summary>
        public ProtoPlayerRank GetPlayerRankForXp(int xp) {
            if(mPlayerRankLookup.Count == 0) {
                BFDebug.Assert("Calling {0} before RTSData is postprocessed", "GetPlayerRankForXp");
                return null;
            }

            foreach(PlayerRankLookupData rankData in mPlayerRankLookup) {
                if(xp >= rankData.StartXp && xp <= rankData.EndXp) {
                    return (ProtoPlayerRank)rankData.PlayerRankId.Proto;
                }
            }

            BFDebug.Assert("Unhandled player xp: {0}", xp);
            return null;
        }

        /// <summary>
        /// Same scan, returning the range's next rank; xp outside every range returns null without
        /// asserting.
        /// </summary>
        public ProtoPlayerRank GetNextPlayerRankForXp(int xp)
        {
            if (mPlayerRankLookup.Count == 0)
            {
                BFDebug.Assert("Calling {0} before RTSData is postprocessed", "GetNextPlayerRankForXp");
                return null;
            }

            foreach (PlayerRankLookupData rankData in mPlayerRankLookup)
            {
                if (xp >= rankData.StartXp && xp <= rankData.EndXp)
                {
                    return (ProtoPlayerRank)rankData.NextPlayerRankId.Proto;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches on the rank's Level rather than on XP ranges. A level that is not found returns
        /// 0, which looks the same as a rank requiring 0 XP.
        /// </summary>
        public int GetMinXpForPlayerLevel(int level)
        {
            if (mPlayerRankLookup.Count == 0)
            {
                BFDebug.Assert("Calling {0} before RTSData is postprocessed", "GetMinXpForPlayerLevel");
                return 0;
            }

            foreach (PlayerRankLookupData rankData in mPlayerRankLookup)
            {
                ProtoPlayerRank rank = (ProtoPlayerRank)rankData.PlayerRankId.Proto;
                if (rank.Level == level)
                {
                    return rank.RequiredXp;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the shared cached list, not a copy; an unknown rarity gives null.
        /// </summary>
        public List<ProtoCard> GetRarityCards(ProtoCardRarity rarity) {
            if(rarity == null) {
                return null;
            }

            List<ProtoCard> cards;
            mCardRarityToCardsLookup.TryGetValue(rarity, out cards);

            return cards;
        }

        /// <summary>
        /// Linear search of the wall ids, compared with ProtoId.Comparer; a null id is never a
        /// wall.
        /// </summary>
        public bool IsWallProto(ProtoId id) {
            if(id.IsNull) {
                return false;
            }

            return AotSafe.Contains(mWallProtoIds, id, ProtoId.Comparer);
        }

        /// <summary>
        /// LoadedData is set before Load so static lookups made during loading reach this instance.
        /// Disposing the BinaryReader also closes the stream.
        /// </summary>
        public static RTSData DeserializeFromBytes(Stream stream)
        {
            var protoData = new RTSData();
            LoadedData = protoData;

            using (var reader = new BinaryReader(stream)) {
                protoData.Load(reader);
            }

            // Assigning the name to itself re-resolves ProtoGlobals against the newly loaded data,
            // falling back to "main" when needed.
            ProtoGlobalsName = ProtoGlobalsName;

            if (ProtoGlobals != null) {
                ProtoGlobals.Networking.ApplyGeneralSettings();
                ProtoGlobals.Networking.ApplyRequestManagerSettings();
            }

            return protoData;
        }

        public void Save(BinaryWriter writer) 
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// ProtoId.SerializingDatabase stays true while ids are read. The steps must run in this
        /// order: header, shells, per-pool data, tables, then cleanup, because ReadDbId needs the
        /// header and the caches need loaded protos. A nonzero trailing offset then skips that many
        /// bytes forward from the current position.
        /// </summary>
        public void Load(BinaryReader reader)
        {
            ProtoId.SerializingDatabase = true;
            SaveFileReadHeader(reader);
            InitializeProtoPoolsFromSaveFileData();
            foreach (int protoTypeIndex in mSaveFilePoolLoadOrder) {
                this.mProtoPools[protoTypeIndex].Load(reader);
            }
            LoadPostprocessData(reader);
            SaveFileCleanup();
            ProtoId.SerializingDatabase = false;

            uint footprintLocationOffset = reader.ReadUInt32();
            if (footprintLocationOffset > 0)
            {
                reader.BaseStream.Seek(footprintLocationOffset, SeekOrigin.Current);
            }
        }

        public LocalizedString GetLocString(string key_)
        {
            var loc_string = new LocalizedString();

            return loc_string;
        }

        /// <summary>
        /// Relies on the explicit string conversion defined by LocalizedString.
        /// </summary>
        public static LocalizedString LocString(string key_)
        {
            return (EVVONEX.Core.Localization.LocalizedString)key_;
        }

        /// <summary>
        /// When the key converts to null, the result is the conversion of an empty string instead
        /// of a formatted value.
        /// </summary>
        public static LocalizedString LocStringFormat(string key_, params object[] params_)
        {
            LocalizedString loca_string = null;

            LocalizedString ls = LocString(key_);
            if (ls != null)
            {
                loca_string = ls.Format(params_);
            }
            else
            {
                loca_string = (LocalizedString)string.Empty;
            }

            return loca_string;
        }

        /// <summary>
        /// Writes two 7-bit varints, type index then proto index; type 5 with index 300 takes 1 + 2
        /// = 3 bytes. The pair only means something together with this file's header name tables.
        /// </summary>
        internal void SaveDbId(BinaryWriter writer, ProtoId id)
        {
            writer.Write7BitEncodedUInt32((uint) id.TypeIndex);
            writer.Write7BitEncodedUInt32((uint) id.Index);
        }

        /// <summary>
        /// The stored type index is a position in the file header. It is mapped to a local index
        /// through mSaveFilePoolLoadOrder, and the name comes from the header list. It is usable
        /// only during Load, and an out-of-range value yields -1 outputs and an empty name.
        /// </summary>
        internal void ReadDbId(BinaryReader reader, out int protoTypeIndex, out int protoIndex, out string name)
        {
            name = string.Empty;

            int saveFileTypeIndex = (int) reader.Read7BitEncodedUInt32();
            protoIndex = (int) reader.Read7BitEncodedUInt32();
            if (saveFileTypeIndex < 0 || saveFileTypeIndex >= mSaveFileProtoPoolNames.Count) {
                BFDebug.Assert("protoTypeIndex at #{0} is invalid: {1}", reader.BaseStream.Position - 8, saveFileTypeIndex);
                protoTypeIndex = protoIndex = -1;
                return;
            }

            // The local index can differ from the file position when the writer registered types
            // in a different order.
            protoTypeIndex = mSaveFilePoolLoadOrder[saveFileTypeIndex];

            // This table is indexed by file position, as in InitializeProtoPoolsFromSaveFileData.
            List<string> saveFileProtoMap = mSaveFileProtoPoolNames[saveFileTypeIndex];
            if (protoIndex < 0 || protoIndex >= saveFileProtoMap.Count) {
                BFDebug.Assert("protoIndex at #{0} is invalid: {1}", reader.BaseStream.Position - 4, protoIndex);
                protoIndex = -1;
                return;
            }

            name = saveFileProtoMap[protoIndex];
        }

        /// <summary>
        /// Writes the type-name hash and proto-name hash as two fixed four-byte ints, eight bytes
        /// in all. The id therefore does not depend on file order or registration order. A null id
        /// asserts and writes nothing.
        /// </summary>
        internal void SavePermanentId(BinaryWriter writer, ProtoId id)
        {
            // Null Proto Id
            if (id.IsNull) {
                BFDebug.Assert("Tried to write a null permanent ID");
                return;
            }

            int typeHash = sProtoTypesInfo[id.ProtoType].NameHash;
            int nameHash = id.Name.GetDeterministicHashCode();

            writer.Write(typeHash);
            writer.Write(nameHash);
        }

        /// <summary>
        /// Works on loaded pools rather than header data, so it can be used after Load. An unknown
        /// type hash leaves every output at -1 and empty. An unknown name hash sets only the type
        /// index.
        /// </summary>
        internal void ReadPermanentId(BinaryReader reader, out int protoTypeIndex, out int protoIndex, out string name)
        {
            protoTypeIndex = protoIndex = -1;
            name = string.Empty;

            int typeHash = reader.ReadInt32();
            int nameHash = reader.ReadInt32();

            int foundTypeIndex;
            if (!sProtoNameHashToTypeIndex.TryGetValue(typeHash, out foundTypeIndex))
            {
                return;
            }
            protoTypeIndex = foundTypeIndex;

            ProtoDataPool pool = this.mProtoPools[foundTypeIndex];
            int foundIndex;
            if (!pool.ProtoNameHashToIndex.TryGetValue(nameHash, out foundIndex))
            {
                return;
            }
            protoIndex = foundIndex;

            name = pool.Instances[foundIndex].Name;
        }

        /// <summary>
        /// Writes the same two sections, in the same order, that SaveFileReadHeader reads.
        /// </summary>
        void SaveFileWriteHeader(BinaryWriter writer)
        {
            SaveFileWriteProtoCategoryNames(writer);
            SaveFileWriteProtoPoolNames(writer);
        }

        /// <summary>
        /// Maps every file category to a local type index. A category this build does not know
        /// throws InvalidDataException, which stops the load before any pool is touched.
        /// </summary>
        void SaveFileReadHeader(BinaryReader reader)
        {
            SaveFileReadProtoCategoryNames(reader, out mSaveFileProtoCategoryNames);
            SaveFileReadProtoPoolNames(reader, out mSaveFileProtoPoolNames);

            int categoryCount = mSaveFileProtoCategoryNames.Count;
            mSaveFilePoolLoadOrder = new List<int>(categoryCount);
            for (int i = 0; i < categoryCount; ++i) {
                string protoCategory = mSaveFileProtoCategoryNames[i];
                int protoTypeIndex;
                if (!sProtoCategoryNameToTypeIndex.TryGetValue(protoCategory, out protoTypeIndex)) {
                    BFDebug.Assert("Make sure you have the latest build! {0}", protoCategory);
                    throw new InvalidDataException(protoCategory);
                }

                mSaveFilePoolLoadOrder.Add(protoTypeIndex);
            }
        }

        void SaveFileCleanup()
        {
            mSaveFileProtoCategoryNames = null;
            mSaveFileProtoPoolNames     = null;
            mSaveFilePoolLoadOrder      = null;
        }

        /// <summary>
        /// Written in registration order, so a file written by the same build maps position i
        /// straight to local index i.
        /// </summary>
        void SaveFileWriteProtoCategoryNames(BinaryWriter writer)
        {
            writer.Write7BitEncodedInt32(RegisteredProtoTypes.Count);
            foreach (Type protoType in RegisteredProtoTypes) {
                ProtoDataReflectionInfo reflectionInfo = sProtoTypesInfo[protoType];
                writer.Write(reflectionInfo.CategoryName);
            }
        }

        void SaveFileReadProtoCategoryNames(BinaryReader reader, out List<string> categoryNames)
        {
            int count = reader.Read7BitEncodedInt32();
            categoryNames = new List<string>(count);
            for (int i = 0; i < count; ++i) {
                string protoCategory = reader.ReadString();
                categoryNames.Add(protoCategory);
            }
        }

        /// <summary>
        /// One count-prefixed name list per pool, in array order, matching the category order
        /// written before it.
        /// </summary>
        void SaveFileWriteProtoPoolNames(BinaryWriter writer)
        {
            writer.Write7BitEncodedInt32(this.mProtoPools.Length);
            foreach (ProtoDataPool pool in this.mProtoPools) {
                List<ProtoBase> instances = pool.Instances;

                writer.Write7BitEncodedInt32(instances.Count);
                foreach (ProtoBase proto in instances) {
                    writer.Write(proto.Name);
                }
            }
        }

        /// <summary>
        /// Yields one name list per file category, in file order; the count is not checked against
        /// the category count.
        /// </summary>
        void SaveFileReadProtoPoolNames(BinaryReader reader, out List<List<string>> allNames)
        {
            int count = reader.Read7BitEncodedInt32();
            allNames = new List<List<string>>(count);
            for (int i = 0; i < count; ++i) {
                int namesCount = reader.Read7BitEncodedInt32();
                var names = new List<string>(namesCount);
                for (int j = 0; j < namesCount; ++j) {
                    string protoName = reader.ReadString();
                    names.Add(protoName);
                }
                allNames.Add(names);
            }
        }

        /// <summary>
        /// Calls to this method are compiled in only when one of the two symbols is defined.
        /// </summary>
        [Conditional("UNITY_EDITOR"), Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
        internal static void DebugReferenceTrackingAddReference(ProtoId reference)
        {
        }

        /// <summary>
        /// One inclusive XP range, the rank it maps to and the rank that follows it. Null marks an
        /// unset entry with -1 bounds and null ids.
        /// </summary>
        struct PlayerRankLookupData : IStreamSerializable {
            public int StartXp;
            public int EndXp;
            public ProtoId PlayerRankId;
            public ProtoId NextPlayerRankId;
            public static PlayerRankLookupData Null {
                get {
                    return new PlayerRankLookupData() {
                        StartXp = -1,
                        EndXp = -1,
                        PlayerRankId = ProtoId.Null,
                        NextPlayerRankId = ProtoId.Null
                    };
                }
            }
            /// <summary>
            /// Field order must match Load exactly: the two bounds as varints, then both ids.
            /// </summary>
            public void Save(BinaryWriter writer) {
                writer.Write7BitEncodedInt32(StartXp);
                writer.Write7BitEncodedInt32(EndXp);
                writer.Write<ProtoId>(PlayerRankId);
                writer.Write<ProtoId>(NextPlayerRankId);
            }
            public void Load(BinaryReader reader) {
                StartXp = reader.Read7BitEncodedInt32();
                EndXp = reader.Read7BitEncodedInt32();
                PlayerRankId = reader.Read<ProtoId>();
                NextPlayerRankId = reader.Read<ProtoId>();
            }
        }
    }
}
