/*
 * Holds the saved state of a world-map battle and of a PvP node, and writes and reads each as a
 * versioned binary record through the serialization registry. A battle is built either from a
 * scenario map, where reward tables are picked by how many stars the player already has, or from
 * an opponent's builder data with fixed PvP rewards. Clone goes through the copy constructor. In
 * each class, Save and Load must keep the same field order. Load reads older records by gating
 * each later field on the version number, so fields a record lacks keep their defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS
{
	/// <summary>
	/// RTSBattleInstanceData is the persistent storage object that represents a single battle.
	/// </summary>
	public sealed class RTSBattleInstanceData : IRegisteredSerializable
	{
		/// <summary>
		/// Save writes these as their int values, so reordering or inserting members changes what
		/// existing saves load as.
		/// </summary>
		public enum BattleTypes
		{
			Scenario = 0,
			PVP ,
		}

		private int mInventoryId = -1;
		private int mSlotId;
		private BattleTypes mBattleType;
		private int mLevel = 1;
		private bool mScouted;
		private string mGodType = "zeus";
		/// <summary>
		/// There are three reward slots, and both arrays are indexed in parallel from 0 to 2; Save,
		/// Load and the copy constructor all assume exactly three entries.
		/// </summary>
		private int[] mRewardResources = new int[ 3 ];
		private ProtoId[] mRewardTableIds = new ProtoId[ 3 ];
		private ProtoId mProtoMapId = ProtoId.Null;

		private long mOwnerBFID = -1;
		private OpponentBuilderData mOwnerBuilderData;
		private ProtoId mNodeProtoId;

		private const ushort cVersion = 3;

		public RTSBattleInstanceData()
		{
		}

		public RTSBattleInstanceData( int inventoryId, int slotId, ProtoMap protoMap, int lastStarObtained )
		{
			mInventoryId = inventoryId;
			mBattleType = BattleTypes.Scenario;
			mLevel = protoMap.PlayerRank;
			mSlotId = slotId;
			mScouted = false;
			mGodType = protoMap.GodName;

			List<ProtoId> rewardTableIds = new List<ProtoId>();

            // Each star index below lastStarObtained takes the secondary table if one exists at
            // that index and is skipped if not; indices at or above it take the primary table.
            // With lastStarObtained 2, three primary tables and one secondary, i=0 gives
            // secondary[0], i=1 adds nothing, and i=2 gives primary[2], which lands in list slot
            // 1.
            for (int i = 0; i < protoMap.RewardTableIds.Count; i++)
            {
                if (lastStarObtained <= i)
                {
                    rewardTableIds.Add(protoMap.RewardTableIds[i]);
                }
                else if (protoMap.SecondaryRewardTableIds.Count > i)
                {
                    rewardTableIds.Add(protoMap.SecondaryRewardTableIds[i]);
                }
            }

            // Any star already obtained switches all three resource rewards to the secondary
            // amount; with 0 stars they keep the primary amount.
            bool newResource = lastStarObtained > 0;
			mRewardResources[ 0 ] = newResource ? protoMap.SecondaryResourceReward : protoMap.ResourceReward;
			mRewardResources[ 1 ] = newResource ? protoMap.SecondaryResourceReward : protoMap.ResourceReward;
			mRewardResources[ 2 ] = newResource ? protoMap.SecondaryResourceReward : protoMap.ResourceReward;

			// Only the first three chosen tables are kept; if fewer than three were chosen, the
			// remaining slots keep the array's default element.
			for( int i = 0; i < 3 && i < rewardTableIds.Count; i++ )
			{
				mRewardTableIds[ i ] = rewardTableIds[ i ];
			}

			mProtoMapId = protoMap.Id;
			mOwnerBFID = -1;
			mOwnerBuilderData = null;
		}

		public RTSBattleInstanceData( int inventoryId, int slotId, OpponentBuilderData data, ProtoId nodeProtoId )
		{
			mInventoryId = inventoryId;
			mBattleType = BattleTypes.PVP;
			mLevel = 1;
			mSlotId = slotId;
			mScouted = false;
			mGodType = "zeus";

			mRewardResources[ 0 ] = 0;
			mRewardResources[ 1 ] = 0;
			mRewardResources[ 2 ] = 0;
			// All three reward slots use the same named random table, and the lookup runs once per
			// slot.
			mRewardTableIds[ 0 ] = RTSData.LoadedData.GetProtoObject<ProtoRandomTable>( "easy_builder_random", true ).Id;
			mRewardTableIds[ 1 ] = RTSData.LoadedData.GetProtoObject<ProtoRandomTable>( "easy_builder_random", true ).Id;
			mRewardTableIds[ 2 ] = RTSData.LoadedData.GetProtoObject<ProtoRandomTable>( "easy_builder_random", true ).Id;
			mProtoMapId = ProtoId.Null;

			// data must not be null, because its User's BFID becomes the owner id; data itself is
			// also stored as the owner's builder data.
			mOwnerBFID = data.User.BFID;
			mOwnerBuilderData = data;
			mNodeProtoId = nodeProtoId;
		}

		// Copy Constructor
		public RTSBattleInstanceData(RTSBattleInstanceData data)
		{
			mInventoryId = data.InventoryId;
			mSlotId = data.SlotId;
			mBattleType = data.BattleType;
			mLevel = data.Level;
			mScouted = data.Scouted;
			mGodType = data.GodType;

			// The copy gets its own reward arrays with the elements copied in, so later writes to
			// one instance's reward arrays don't show in the other.
			mRewardResources[0] = data.RewardResources[0];
			mRewardResources[1] = data.RewardResources[1];
			mRewardResources[2] = data.RewardResources[2];
			mRewardTableIds[0] = data.RewardTableIds[0];
			mRewardTableIds[1] = data.RewardTableIds[1];
			mRewardTableIds[2] = data.RewardTableIds[2];
			mProtoMapId = data.ProtoMapId;

			mOwnerBFID = data.OwnerBFID;
			mOwnerBuilderData = data.OwnerBuilderData;
			mNodeProtoId = data.NodeProtoId;
		}

		public int InventoryId { get { return mInventoryId; } }
		public int SlotId { get { return mSlotId; } }
		public BattleTypes BattleType { get { return mBattleType; } }
		public int Level { get { return mLevel; } }
		public bool Scouted { get { return mScouted; } }
		public string GodType { get { return mGodType; } }
		/// <summary>
		/// Returns the live internal array, so writes through it change this instance and whatever
		/// a later Save writes.
		/// </summary>
		public int[] RewardResources { get { return mRewardResources; } }
		public ProtoId[] RewardTableIds { get { return mRewardTableIds; } }
		public ProtoId ProtoMapId { get { return mProtoMapId; } }
		public ProtoMap ProtoMap { get { return (ProtoMap)mProtoMapId.Proto; } }

		public long OwnerBFID { get { return mOwnerBFID; } }
		public OpponentBuilderData OwnerBuilderData { get { return mOwnerBuilderData; } }
		public ProtoId NodeProtoId { get { return mNodeProtoId; } }

		public RTSBattleInstanceData Clone()
		{
			RTSBattleInstanceData clone = new RTSBattleInstanceData(this);
			return clone;
		}

		public void Save( SerializationTypeRegistry registry, BinaryWriter writer )
		{
			writer.Write( cVersion );

			writer.Write7BitEncodedInt32( mInventoryId );
			writer.Write7BitEncodedInt32( mSlotId );
			writer.Write7BitEncodedInt32( (int)mBattleType );
			writer.Write7BitEncodedInt32( mLevel );

			writer.Write( mScouted );
			writer.Write( mGodType );

			writer.Write7BitEncodedInt32( mRewardResources[ 0 ] );
			writer.Write7BitEncodedInt32( mRewardResources[ 1 ] );
			writer.Write7BitEncodedInt32( mRewardResources[ 2 ] );
			writer.Write( mRewardTableIds[ 0 ] );
			writer.Write( mRewardTableIds[ 1 ] );
			writer.Write( mRewardTableIds[ 2 ] );
			writer.Write( mProtoMapId );

			writer.Write( mOwnerBFID );

			// Builder data goes through the registry with no presence flag, unlike
			// RTSPvpNodeData.Save; Load likewise reads it unconditionally for version 2 and up.
			registry.Write( writer, mOwnerBuilderData );
			writer.Write( mNodeProtoId );
		}

		public void Load( SerializationTypeRegistry registry, BinaryReader reader )
		{
			ushort version = reader.ReadVersion( cVersion );

			// A version-1 record carries no builder data or node id, so those keep their field
			// defaults (null and the default ProtoId).
			if( version >= 1 )
			{
				mInventoryId = reader.Read7BitEncodedInt32();
				mSlotId = reader.Read7BitEncodedInt32();
				mBattleType = (BattleTypes)reader.Read7BitEncodedInt32();
				mLevel = reader.Read7BitEncodedInt32();

				mScouted = reader.ReadBoolean();
				mGodType = reader.ReadString();

				mRewardResources[ 0 ] = reader.Read7BitEncodedInt32();
				mRewardResources[ 1 ] = reader.Read7BitEncodedInt32();
				mRewardResources[ 2 ] = reader.Read7BitEncodedInt32();
				mRewardTableIds[ 0 ] = reader.Read<ProtoId>();
				mRewardTableIds[ 1 ] = reader.Read<ProtoId>();
				mRewardTableIds[ 2 ] = reader.Read<ProtoId>();
				mProtoMapId = reader.Read<ProtoId>();

				mOwnerBFID = reader.ReadInt64();
			}

			if( version >= 2 )
			{
				mOwnerBuilderData = registry.Read<OpponentBuilderData>( reader );
			}

			if( version >= 3 )
			{
				mNodeProtoId = reader.Read<ProtoId>();
			}
		}
	}
	
	/// <summary>
	/// Single serializable data object that wraps all the data for a pvp node on the world map.
	/// </summary>
	public sealed class RTSPvpNodeData : IRegisteredSerializable
	{
		/// <summary>
		/// Load rejects version 1 outright; for any other older record, fields added after its
		/// version keep their defaults.
		/// </summary>
		private const ushort cVersion = 6;

		private string mGodType = "zeus";
		private int mLevel = 1;
		private RandomItemResult mTokenReward;
		private long mOpponentBFID = -1;
		private OpponentBuilderData mBuilderData;
		private bool mCompleted;

		private int mLossCount = 0;

		private long mDataField = -1;

		public RTSPvpNodeData() {}

		/// <summary>
		/// The opponent id stays -1 and the builder data stays null until they are set through the
		/// properties.
		/// </summary>
		public RTSPvpNodeData( string godType, int level, RandomItemResult tokenReward )
		{
			mGodType = godType;
			mLevel = level;
			mTokenReward = tokenReward;
		}

		public string GodType { get { return mGodType; } set { mGodType = value; } }
		public int Level { get { return mLevel; } set { mLevel = value; } }
		public RandomItemResult TokenReward { get { return mTokenReward; } }
		public long OpponentBFID { get { return mOpponentBFID; } set { mOpponentBFID = value; } }
		public OpponentBuilderData BuilderData { get { return mBuilderData; } set { mBuilderData = value; } }
		public bool Completed { get { return mCompleted; } set { mCompleted = value; } }
		public int LossCount { get { return mLossCount; } set { mLossCount = value; } }
		public long DataField { get { return mDataField; } set { mDataField = value; } }

		public void Save( SerializationTypeRegistry registry, BinaryWriter writer )
		{
			writer.Write( cVersion );

			writer.Write( mGodType );
			writer.Write7BitEncodedInt32( mLevel );
			registry.Write( writer, mTokenReward );
			writer.Write7BitEncodedInt64( mOpponentBFID );
			// A bool flag comes before the builder data so that a null value can be saved; Load
			// reads the flag to decide whether to read the object.
			if( mBuilderData != null )
			{
				writer.Write( true );
				registry.Write( writer, mBuilderData );
			}
			else
			{
				writer.Write( false );
			}
			writer.Write( mCompleted );
			writer.Write7BitEncodedInt32( mLossCount );
			writer.Write7BitEncodedInt64( mDataField );
		}

		public void Load( SerializationTypeRegistry registry, BinaryReader reader )
		{
			ushort version = reader.ReadVersion( cVersion );

			if( version >= 1 )
			{
				mGodType = reader.ReadString();
				mLevel = reader.Read7BitEncodedInt32();

				// The exception is thrown only after the god type and level have already been read
				// into this object.
				if( version == 1 )
					throw new InvalidDataException( "Version 1 is no longer supported" );
			}

			if( version >= 2 )
			{
				mTokenReward = registry.Read<RandomItemResult>( reader );
			}

			if( version >= 3 )
			{
				mOpponentBFID = reader.Read7BitEncodedInt64();
				mBuilderData = null;
				if( reader.ReadBoolean() )
				{
					mBuilderData = registry.Read<OpponentBuilderData>( reader );
				}

				// To make building code more lax, set OpponentBFID to -1 on null Builder Data
				if( mBuilderData == null )
					mOpponentBFID = -1;
			}
			else
			{
				// Records older than version 3 have no opponent, so the id is reset to -1 whatever
				// it held before.
				mOpponentBFID = -1;
			}

			// Older records lack these fields, so Completed stays false, LossCount 0 and DataField
			// -1 unless this object was changed before Load.
			if( version >= 4 )
			{
				mCompleted = reader.ReadBoolean();
			}

			if( version >= 5 )
			{
				mLossCount = reader.Read7BitEncodedInt32();
			}

			if( version >= 6 )
			{
				mDataField = reader.Read7BitEncodedInt64();
			}
		}
	}
	

}
