/*
 * Holds nested data types of the builder simulation and its post-load step. Shared card usage
 * records can be read in the current versioned format or migrated from an older unversioned
 * dictionary layout, where a per-entry type hash decides whether a record is built.
 * PostDeserialize runs after loading. It rebuilds the building list and grid from the instance
 * table, creates or revives the managers, ties army data to cards and drops null keys from
 * progress maps. Finally it recomputes unlocked battles and resource caps.
 */
using System;
using System.IO;
using System.Collections.Generic;

using EVVONEX.Core.Serialization;
using EVVONEX.Core.Math;
using EVVONEX.Core;

using EVVONEX.PELMEVEL.RTS.ProtoData;


namespace EVVONEX.PELMEVEL.RTS
{
    public sealed partial class RTSBuilderSim : RTSSimulation 
    {
        /// <summary>
        /// Save writes cVersion first, then the first-use time, the 7-bit encoded use count and the
        /// ready flag. Load expects that header, while LoadOld reads the same three fields with no
        /// header.
        /// </summary>
        public class SharedCardUsageData : IRegisteredSerializable
        {
            public ushort cVersion = 1;
            public DateTime FirstUseTimestamp;
            public int NumUses;
            public bool Ready;

            public SharedCardUsageData()
            {

            }

            public void LoadOld(SerializationTypeRegistry registry, BinaryReader reader)
            {
                FirstUseTimestamp = reader.ReadDateTime();
                NumUses = reader.Read7BitEncodedInt32();
                Ready = reader.ReadBoolean();
            }

            public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
            {
                writer.Write(cVersion);
                writer.Write(FirstUseTimestamp);
                writer.Write7BitEncodedInt32(NumUses);
                writer.Write(Ready);
            }

            public void Load(SerializationTypeRegistry registry, BinaryReader reader)
            {
                ushort version = reader.ReadVersion(cVersion);
                // Fields are read only for version 1 or later; a lower version leaves them at
                // their defaults.
                if (version >= 1)
                {
                    FirstUseTimestamp = reader.ReadDateTime();
                    NumUses = reader.Read7BitEncodedInt32();
                    Ready = reader.ReadBoolean();
                }
            }
        }

        /// <summary>
        /// Have to write this explicitly because LoadOld side doesn't know what type it is going to encounter
        /// to instantiate the correct one
        /// </summary>
        public Dictionary<long, SharedCardUsageData> MigrateOldSharedCardUsage(SerializationTypeRegistry registry, BinaryReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            // Existing entries are cleared so the result holds only what this stream contains, and
            // the same dictionary object is reused when one exists.
            if (SharedCardUsageList != null)
                SharedCardUsageList.Clear();
          
            // Stream layout is an Int32 entry count, then per entry a long key, a 7-bit type hash
            // and, unless the hash names the Null type, the three fields LoadOld reads.
            int entryCount = reader.ReadInt32();
            // A count of zero or below reads nothing more and returns an empty dictionary.
            if (entryCount > 0)
            {
                if(SharedCardUsageList == null)
                    SharedCardUsageList = new Dictionary<long, SharedCardUsageData>(entryCount);

                for (int i = 0; i < entryCount; i++)
                {
                    long key = SerializationHelper<long>.Read(registry, reader);


                    int typeHash = reader.Read7BitEncodedInt32();

                    if (typeHash == registry.GetTypeHash(typeof(SerializationTypeRegistry.Null)))
                    {
                        // The Null type hash keeps the key but with no record and no further bytes
                        // read.
                        SharedCardUsageList[key] = null;
                    }
                    else
                    {
                        // The hash is resolved through the registry and the type is built with its
                        // parameterless constructor; any type other than SharedCardUsageData stops
                        // the load with an exception.
                        Type type = registry.GetType(typeHash);
                            
                        object createdObject = Activator.CreateInstance(type);

                        SharedCardUsageData sharedUsage= createdObject as SharedCardUsageData;

                        if (sharedUsage == null)
                            throw new InvalidOperationException("Instantiated type is not IRegisteredSerializable: " + type.FullName);

                        sharedUsage.LoadOld(registry, reader);

                        // A repeated key overwrites the earlier record.
                        SharedCardUsageList[key] = sharedUsage;
                    }
                }
            }
            else
            {
                if(SharedCardUsageList == null)
                    SharedCardUsageList = new Dictionary<long, SharedCardUsageData>();
            }

            return SharedCardUsageList;
        }
      
        /// <summary>
        /// Start is written before end and Load reads them back in the same order, so the two
        /// methods must stay in step.
        /// </summary>
        public struct WallLine : IStreamSerializable
        {
            public Vec2i16 start;
            public Vec2i16 end;

            public void Save(BinaryWriter writer)
            {
                writer.Write(start);
                writer.Write(end);
            }

            public void Load(BinaryReader reader)
            {
                start = reader.Read<Vec2i16>(start);
                end = reader.Read<Vec2i16>(end);
            }
        }


        public enum FTUEStages
        {
            FirstLaunch,
            SplashOne,
        }


		public enum DebugFlags
		{
			MapsUnlocked,
			IgnorePveCooldown,
			InfiniteMana,
			SkipBattleCutscenes,
			IgnoreBuildingRequirements,
			FastNodeRepopulation,
			AddTitan,
            SocketAllWalls,
            [Obsolete("This should not be referenced outside BF_DEBUG builds")]
            DebugNukeOnNextSession, 
		}

        private static bool sEditorMode = false;

        public delegate void ServerActionHandler(string actionName, object data);

        public override void PostDeserialize()
        {
            base.PostDeserialize();

            // Fringe refreshing is held off while buildings are added one at a time;
            // InitializeForNewGame then sets the grid up once all of them are in.
            Grid.DelayFringeExpansionCellsRefreshing = true;
            foreach( KeyValuePair<int, RTSSimObject> myPair in InstanceTable )
            {
                // Each object finishes its own post-load work before it is registered in Buildings
                // and the grid.
                myPair.Value.PostDeserialize(this);

                RTSBuilderObject building = myPair.Value as RTSBuilderObject;
                if( building != null )
                {
                    Buildings.Add( building );
                    Grid.Add( building );
                }
            }
            Grid.InitializeForNewGame();

            if (CardManager != null)
            {
                CardManager.PostDeserialize(this);
            }

            // Managers absent after loading are created here and then get the same post-load call
            // as loaded ones.
            if (AttackRecordManager == null)
                AttackRecordManager = new AttackRecordManager(this);

            if (AttackRecordManager != null)
            {
                AttackRecordManager.PostDeserialize(this);
            }

            if (QuestManager == null)
                QuestManager = new QuestManager(this); 

            if (QuestManager != null)
            {
                QuestManager.PostDeserialize(this);
            }

            if (SimStats == null)
                SimStats = new SimStats(this);

            if (SimStats != null)
            {
                SimStats.PostDeserialize(this);
            }

            // Unlike the other managers, a newly created AmbientManager is not post-deserialized.
            if (AmbientManager != null)
                AmbientManager.PostDeserialize(this);
            else
                AmbientManager = new AmbientManager();

            if (ScheduledEventManager == null)
            {
                ScheduledEventManager = new ScheduledEventManager(this);
            }

            if (ScheduledEventManager != null)
            {
                ScheduledEventManager.PostDeserialize(this);
            }

            // Army protos and battle abilities are taken from cards only after CardManager has
            // finished its own post-load step.
            if (Army != null && CardManager != null)
            {
                Army.AssignProtosFromCards(CardManager);
                Army.AssignBattleAbilities(CardManager);
            }

            // clean up any broken data in the embedded data
            foreach (var value in new List<ProtoId>(mMapProgress.Keys))
            {
                // Keys are copied to a list first because removing from a Dictionary while
                // enumerating it throws.
                if (value.IsNull)
                    mMapProgress.Remove(value);
            }
           
            // This is the same copy-then-remove pass as for map progress.
            foreach (var value in new List<ProtoId>(mCampaignUnlockCelebrationProgress.Keys))
            {
                if (value.IsNull)
                    mCampaignUnlockCelebrationProgress.Remove(value);
            }

            // These run last, once buildings and managers are all restored.
            UpdateUnlockedBattles();
            UpdateResourceCaps();
        }
    }
}
