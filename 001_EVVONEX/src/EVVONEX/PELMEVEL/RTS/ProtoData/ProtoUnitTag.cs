/*
 * Resolves well-known unit tag names to their indices in the loaded proto data and caches each
 * index in a static field. Each property looks its tag up by name on first access and returns the
 * stored number afterwards. -1 marks a field as unresolved, so a lookup that finds no tag is
 * repeated on the next access. InitializeForNewProtoData returns every field to -1 and must run
 * when different proto data is loaded, or the properties would keep indices from the old data.
 */
using System;
using System.Diagnostics;

using EVVONEX.Core;
using EVVONEX.Core.Time;
using EVVONEX.Core.Math;
using UD = UnityEngine.Debug;

using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    [ProtoDataCategoryName("unit_tags")]
    public sealed class ProtoUnitTag : ProtoBase
    {
        /// <summary>
        /// Public tag limit of 32; the lookups in this class do not enforce it.
        /// </summary>
        public const int cMaxTags = 32;

        public ProtoUnitTag()
        {
        }

        /// <summary>
        /// Index of the "Internal" tag. It passes true, so FromString asserts on an empty name, and
        /// it yields -1 whenever the lookup finds no tag.
        /// </summary>
        public static int Internal
        {
            get
            {
                // -1 here means either the first access since the last reset or a previous lookup
                // that found nothing.
                if (cInternalIndex == -1)
                {
                    cInternalIndex = FromString("Internal", true);
                }
                return cInternalIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "HiddenInBattle".
        /// </summary>
        public static int HiddenInBattle
        {
            get
            {
                if (cHiddenInBattleIndex == -1)
                {
                    cHiddenInBattleIndex = FromString("HiddenInBattle", true);
                }
                return cHiddenInBattleIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "Building".
        /// </summary>
        public static int Building
        {
            get
            {
                if (cBuildingIndex == -1)
                {
                    cBuildingIndex = FromString("Building", true);
                }
                return cBuildingIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "Unselectable".
        /// </summary>
        public static int Unselectable
        {
            get
            {
                if (cUnselectableIndex == -1)
                {
                    cUnselectableIndex = FromString("Unselectable", true);
                }
                return cUnselectableIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "Catapult".
        /// </summary>
        public static int Catapult
        {
            get
            {
                if (cCatapultIndex == -1)
                {
                    cCatapultIndex = FromString("Catapult", true);
                }
                return cCatapultIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "NotBuilding"; it is a separate tag with its own index, not the
        /// negation of Building.
        /// </summary>
        public static int NotBuilding
        {
            get
            {
                if (cNotBuildingIndex == -1)
                {
                    cNotBuildingIndex = FromString("NotBuilding", true);
                }
                return cNotBuildingIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "Wall".
        /// </summary>
        public static int Wall
        {
            get
            {
                if (cWallIndex == -1)
                {
                    cWallIndex = FromString("Wall", true);
                }
                return cWallIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "InteriorWall", which is resolved independently of Wall.
        /// </summary>
        public static int InteriorWall
        {
            get
            {
                if (cInteriorWallIndex == -1)
                {
                    cInteriorWallIndex = FromString("InteriorWall", true);
                }
                return cInteriorWallIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "Defense".
        /// </summary>
        public static int Defense
        {
            get
            {
                if (cDefenseIndex == -1)
                {
                    cDefenseIndex = FromString("Defense", true);
                }
                return cDefenseIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "AbilityBuffer".
        /// </summary>
        public static int AbilityBuffer
        {
            get
            {
                if (cAbilityBufferIndex == -1)
                {
                    cAbilityBufferIndex = FromString("AbilityBuffer", true);
                }
                return cAbilityBufferIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "Resource".
        /// </summary>
        public static int Resource
        {
            get
            {
                if (cResourceIndex == -1)
                {
                    cResourceIndex = FromString("Resource", true);
                }
                return cResourceIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "Mortal".
        /// </summary>
        public static int Mortal
        {
            get
            {
                if (cMortalIndex == -1)
                {
                    cMortalIndex = FromString("Mortal", true);
                }
                return cMortalIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "SandboxSpawner".
        /// </summary>
        public static int SandboxSpawner
        {
            get
            {
                if (cSandboxSpawnerIndex == -1)
                {
                    cSandboxSpawnerIndex = FromString("SandboxSpawner", true);
                }
                return cSandboxSpawnerIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "Siege".
        /// </summary>
        public static int Siege
        {
            get
            {
                if (cSiegeIndex == -1)
                {
                    cSiegeIndex = FromString("Siege", true);
                }
                return cSiegeIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "Barracks".
        /// </summary>
        public static int Barracks
        {
            get
            {
                if (cBarracksIndex == -1)
                {
                    cBarracksIndex = FromString("Barracks", true);
                }
                return cBarracksIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "Temple".
        /// </summary>
        public static int Temple
        {
            get
            {
                if (cTempleIndex == -1)
                {
                    cTempleIndex = FromString("Temple", true);
                }
                return cTempleIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "Flying".
        /// </summary>
        public static int Flying
        {
            get
            {
                if (cFlyingIndex == -1)
                {
                    cFlyingIndex = FromString("Flying", true);
                }
                return cFlyingIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "Myth".
        /// </summary>
        public static int Myth
        {
            get
            {
                if (cMythIndex == -1)
                {
                    cMythIndex = FromString("Myth", true);
                }
                return cMythIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "Hero".
        /// </summary>
        public static int Hero
        {
            get
            {
                if (cHeroIndex == -1)
                {
                    cHeroIndex = FromString("Hero", true);
                }
                return cHeroIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "Headquarters".
        /// </summary>
        public static int Headquarters
        {
            get
            {
                if (cHeadquartersIndex == -1)
                {
                    cHeadquartersIndex = FromString("Headquarters", true);
                }
                return cHeadquartersIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "GateHouse".
        /// </summary>
        public static int GateHouse
        {
            get
            {
                if (cGateHouseIndex == -1)
                {
                    cGateHouseIndex = FromString("GateHouse", true);
                }
                return cGateHouseIndex;
            }
        }

        /// <summary>
        /// Same lazy lookup, for "Decoration".
        /// </summary>
        public static int Decoration
        {
            get
            {
                if (cDecorationIndex == -1)
                {
                    cDecorationIndex = FromString("Decoration", true);
                }
                return cDecorationIndex;
            }
        }

        
        /// <summary>
        /// Resets all 22 cached indices. A new tag property needs its field reset here too, or it
        /// would keep an index from the previous data.
        /// </summary>
        internal static void InitializeForNewProtoData()
        {
            cInternalIndex = -1;
            cHiddenInBattleIndex = -1;
            cBuildingIndex = -1;
            cUnselectableIndex = -1;
            cCatapultIndex = -1;
            cNotBuildingIndex = -1;
            cWallIndex = -1;
            cInteriorWallIndex = -1;
            cDefenseIndex = -1;
            cAbilityBufferIndex = -1;
            cResourceIndex = -1;
            cMortalIndex = -1;
            cSandboxSpawnerIndex = -1;
            cSiegeIndex = -1;
            cBarracksIndex = -1;
            cTempleIndex = -1;
            cFlyingIndex = -1;
            cMythIndex = -1;
            cHeroIndex = -1;
            cHeadquartersIndex = -1;
            cGateHouseIndex = -1;
            cDecorationIndex = -1;
        }

        /// <summary>
        /// Returns the Id index of the named tag in RTSData.LoadedData. It returns -1 for a null or
        /// empty name, asserting first when assertOnFailure is set, and also when the lookup
        /// returns null.
        /// </summary>
        public static int FromString(string tagName, bool assertOnFailure = false)
        {
            if (String.IsNullOrEmpty(tagName))
            {
                if (assertOnFailure)
                {
                    BFDebug.Assert("!string.IsNullOrEmpty(tagName)");
                }
                return -1;
            }

            ProtoUnitTag tag = RTSData.LoadedData.GetProtoObject<ProtoUnitTag>(tagName, true);
            return (tag != null) ? tag.Id.Index : -1;
        }

        /// <summary>
        /// Cached indices, one per property above; -1 while unresolved.
        /// </summary>
        private static int cInternalIndex = -1;
        private static int cHiddenInBattleIndex = -1;
        private static int cBuildingIndex = -1;
        private static int cUnselectableIndex = -1;
        private static int cCatapultIndex = -1;
        private static int cNotBuildingIndex = -1;
        private static int cWallIndex = -1;
        private static int cInteriorWallIndex = -1;
        private static int cDefenseIndex = -1;
        private static int cAbilityBufferIndex = -1;
        private static int cResourceIndex = -1;
        private static int cMortalIndex = -1;
        private static int cSandboxSpawnerIndex = -1;
        private static int cSiegeIndex = -1;
        private static int cBarracksIndex = -1;
        private static int cTempleIndex = -1;
        private static int cFlyingIndex = -1;
        private static int cMythIndex = -1;
        private static int cHeroIndex = -1;
        private static int cHeadquartersIndex = -1;
        private static int cGateHouseIndex = -1;
        private static int cDecorationIndex = -1;
        
    }

    /// <summary>
    /// Marks fields or properties that hold tag references. ConditionalAttribute makes uses of this
    /// attribute take effect only in builds that define UNITY_EDITOR or
    /// BF_PROTO_RAWDATA_SERIALIZATION.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple=false)]
    [ConditionalAttribute("UNITY_EDITOR"), ConditionalAttribute("BF_PROTO_RAWDATA_SERIALIZATION")]
    public sealed class ProtoUnitTagReferenceAttribute : ProtoDataReferenceAttribute
    {
        public ProtoUnitTagReferenceAttribute() : 
            base()
        {
        }

    }

}
