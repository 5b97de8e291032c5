/*
 * Keeps the world map's battle inventory, per-map PvE battle times, tribute bookkeeping and active
 * PvP node data, and saves and restores them as one versioned record. Load also prunes the PvP
 * node table as it reads it. It drops a null key, null entries and nodes whose map node isn't
 * visible, and it empties the whole table once every remaining node is completed.
 */
using System.Text;
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Math;
using Encoding = System.Text.Encoding;

namespace EVVONEX.PELMEVEL.RTS
{
	/// <summary>
	/// Management class to place/track all the data associated with the world map.
	/// </summary>
	public sealed class RTSWorldManager : IRegisteredSerializable
	{
		public static bool ServerLoggingEnabled;
		
		/// <summary>
		/// Because of the Conditional attributes, the compiler drops every call to these methods
		/// unless UNITY_EDITOR or SERVER_WRAPPER is defined.
		/// </summary>
		[System.Diagnostics.Conditional( "UNITY_EDITOR" ), System.Diagnostics.Conditional( "SERVER_WRAPPER" )]
		private static void LogServer( string format, params object[] args )
		{
		}

		[System.Diagnostics.Conditional( "UNITY_EDITOR" ), System.Diagnostics.Conditional( "SERVER_WRAPPER" )]
		private static void LogServer( string message )
		{
		}

		private const ushort cVersion = 5;

		private Dictionary<int, RTSBattleInstanceData> mBattleInventory = new Dictionary<int, RTSBattleInstanceData>();
		private int mNextId;
		private int mBattleCap = 11;
		private int mNumOpenedSlots = 11;
		private int mNumPvPSlots;
		private Dictionary<ProtoId, DateTime> mPveBattleTimes = new Dictionary<ProtoId, DateTime>();

		private DateTime mLastRepopulationRollTime;
		private DateTime mLastAccumulateTributeTime;
		private FixedPointNumber mAccumulatedTribute = FixedPointNumber.Zero;

		/// <summary>
		/// Keys are compared with ProtoId.Comparer rather than the default equality.
		/// </summary>
		private Dictionary<ProtoId, RTSPvpNodeData> mActivePvpNodeData = new Dictionary<ProtoId, RTSPvpNodeData>( ProtoId.Comparer );

		public RTSBuilderSim mSimulation = null;

		public List<int> GetAvailableBattleIds()
		{
			// Returns a snapshot of the keys, so the caller may add or remove battles while
			// walking the list.
			return new List<int>( mBattleInventory.Keys );
		}

		public int NextId
		{
			get
			{
				return mNextId;
			}
		}

		public int BattleCap { get { return mBattleCap; } }
		public int OpenedSlots { get { return mNumOpenedSlots; } }
		public int NumPvPSlots { get { return mNumPvPSlots; } }
		public DateTime LastRepopulationRollTime { get { return mLastRepopulationRollTime; } }
		public DateTime LastAccumulateTributeTime { get { return mLastAccumulateTributeTime; } }
		public FixedPointNumber AccumulatedTribute { get { return mAccumulatedTribute; } }

		public int WorldRepopulationPeriod { get { return 1; } }

		public void Save( SerializationTypeRegistry registry, BinaryWriter writer )
		{
			writer.Write( cVersion );

			writer.Write( mNextId );
			writer.Write( mBattleCap );
			writer.Write( mNumOpenedSlots );
			registry.WriteDictionary( writer, mBattleInventory );
			writer.WriteDictionary( mPveBattleTimes );

			writer.Write( mLastRepopulationRollTime );
			writer.Write( mLastAccumulateTributeTime );
			writer.Write( mAccumulatedTribute );

			registry.WriteDictionary( writer, mActivePvpNodeData );
		}

		public void Load( SerializationTypeRegistry registry, BinaryReader reader )
		{
			long start = reader.BaseStream.Position;
			ushort version = reader.ReadVersion( cVersion );

			if( version >= 1 )
			{
				mNextId = reader.ReadInt32();
				// The saved battle cap and opened-slot count are read and thrown away, so after a
				// load both fields keep their initial 11.
				reader.ReadInt32();
				reader.ReadInt32();
				mBattleInventory = registry.ReadDictionary<int, RTSBattleInstanceData>( reader );
			}

			// Removed old battle inventory definition
			if( version == 1 )
			{
				mBattleInventory.Clear();
			}

			if( version >= 3 )
			{
				reader.ReadDictionary( out mPveBattleTimes );
			}

			if( version >= 4 )
			{
				mLastRepopulationRollTime = reader.ReadDateTime();
				mLastAccumulateTributeTime = reader.ReadDateTime();

				// Version 4 stored the tribute as a whole-number 7-bit int, which is turned into a
				// FixedPointNumber here; version 5 stores the fixed-point value itself.
				if( version == 4 )
					mAccumulatedTribute = FixedPointNumber.Create( reader.Read7BitEncodedInt32() );
				else
					mAccumulatedTribute = reader.Read<FixedPointNumber>();

				// This reads into the existing dictionary instance, so the table keeps
				// ProtoId.Comparer.
				registry.ReadDictionary( reader, false, mActivePvpNodeData );
				mActivePvpNodeData.Remove( ProtoId.Null );

				// Second pass to check visibility
				List<ProtoId> removeIds = new List<ProtoId>();
				bool allCompleted = true;
				foreach( KeyValuePair<ProtoId, RTSPvpNodeData> pair in mActivePvpNodeData )
				{
					if( pair.Value == null )
					{
						removeIds.Add( pair.Key );
						continue;
					}

					// A hidden node is removed, but it still counts toward allCompleted, which
					// only looks at Completed.
					if( !((ProtoMapNode)pair.Key.Proto).visible )
					{
						removeIds.Add( pair.Key );
					}

					if( !pair.Value.Completed )
					{
						allCompleted = false;
					}
				}

				// Removals are collected and applied after the first loop because a Dictionary
				// can't be changed while it is being enumerated.
				foreach( ProtoId id in removeIds )
				{
					mActivePvpNodeData.Remove( id );
				}

				// This is also true when the table is empty, and clearing an empty table changes
				// nothing.
				if( allCompleted )
				{
					mActivePvpNodeData.Clear();
				}
			}
		}

	}
}
