/*
 * Holds the outcome of one attack between an attacker and a defender and serializes it: record id,
 * trophy change, stars, start and duration, resources stolen and lost, a per-key damage map, and
 * status flags. Save always writes every field at version 9. Load reads only the fields the stored
 * version includes, and reads and discards values that older layouts carried and later dropped.
 * The Base64 helpers wrap the same registry serialization as a string. HasValidReplay decides
 * whether a replay is usable by matching the stored proto data version against the accepted ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class AttackRecord : IRegisteredSerializable
    {
        private long mRecordId = -1;
        private int mTrophyDelta;
        private int mNumStars;
        private DateTime mStartTime;
        private int mDuration;

        private RaidableResources mTotalResourcesStolen = new RaidableResources();
        private RaidableResources mTotalResourcesLost = new RaidableResources();
        private Dictionary<int, FixedPointNumber> mDamageMap = new Dictionary<int,FixedPointNumber>();

        // attack records include the protodata version and sim replays so that we know if we 
        // can play back the complete recording locally or not.
        private bool? mHasReplay = null;

        private UserInfo mDefenderInfo;
        private UserInfo mAttackerInfo;

        private bool mProcessed;
        private bool mViewed;
        private bool mClaimed;
        private bool mIsFTUE;
        private bool mIsAvenge;

        /// <summary>
        /// Bump this with every layout change and add a matching version branch in Load.
        /// </summary>
        private const ushort cVersion = 9;

        /// <summary>
        /// ProtoDataVersion starts empty, which makes HasValidReplay return false until a version
        /// is set.
        /// </summary>
        public AttackRecord()
        {
            // initialize this here so that save/files always populated when receiving records from the server.
            mAttackerInfo = new UserInfo();

            mDefenderInfo = new UserInfo();
            ProtoDataVersion = string.Empty;
        }

        public long RecordId { get { return this.mRecordId; } set { this.mRecordId = value; } }
        public int TrophyDelta { get { return this.mTrophyDelta; } set { this.mTrophyDelta = value; } }
        public RaidableResources TotalResourcesStolen { get { return this.mTotalResourcesStolen; } set { this.mTotalResourcesStolen = value; } }
        public RaidableResources TotalResourcesLost { get { return this.mTotalResourcesLost; } set { this.mTotalResourcesLost = value; } }
        public int NumStars { get { return this.mNumStars; } set { this.mNumStars = value; } }
        public DateTime StartTime { get { return this.mStartTime; } set { this.mStartTime = value; } }
        public int Duration { get { return this.mDuration; } set { this.mDuration = value; } }
        public Dictionary<int, FixedPointNumber> DamageMap { get { return this.mDamageMap; } set { this.mDamageMap = value; } }

        public string ProtoDataVersion { get; set; }
        public bool? HasReplay { get { return this.mHasReplay; } set { this.mHasReplay = value; } }

        public UserInfo DefenderInfo { get { return this.mDefenderInfo; } }
        public UserInfo AttackerInfo { get { return this.mAttackerInfo; } }

        public bool Processed
        {
            get { return this.mProcessed; }
            set { this.mProcessed = value; }
        }

        public bool Viewed
        {
            get { return this.mViewed; }
            set { this.mViewed = value; }
        }

        public bool Claimed
        {
            get { return this.mClaimed; }
            set { this.mClaimed = value; }
        }

        public bool IsFTUE
        {
            get { return this.mIsFTUE; }
            set { this.mIsFTUE = value; }
        }

        public bool IsAvenge
        {
            get { return this.mIsAvenge; }
            set { this.mIsAvenge = value; }
        }

        /// <summary>
        /// Any nonzero star count counts as a defeat.
        /// </summary>
        public bool WasDefenderDefeated { get { return this.NumStars > 0; } }

        /// <summary>
        /// The offense and defense tests compare the given id with the attacker's or the defender's
        /// BFID. A record can match neither, or both if the two ids are equal.
        /// </summary>
        public bool IsOffenseRecord(long currentPlayerBfid)
        {
            return this.AttackerInfo.BFID == currentPlayerBfid;
        }

        public bool IsDefenseRecord(long currentPlayerBfid)
        {
            return this.DefenderInfo.BFID == currentPlayerBfid;
        }

        /// <summary>
        /// Requires a non-empty ProtoDataVersion that equals one of the given versions exactly,
        /// using ordinal string equality. With no arguments it returns false.
        /// </summary>
        public bool HasValidReplay(params string[] validProtoVersions)
        {
            if (string.IsNullOrEmpty(this.ProtoDataVersion))
            {
                return false;
            }

            bool foundProtoMatch = false;
            foreach (var protoVersion in validProtoVersions)
            {
                if (protoVersion == this.ProtoDataVersion)
                {
                    foundProtoMatch = true;
                    break;
                }
            }
            if (foundProtoMatch)
            {
                return true;
            }

            // proto versions don't match.  bail out.
            return false;
        }

        public string ToReplayKey()
        {
            return SimulationReplay.CalculateReplayKey(this);
        }

        /// <summary>
        /// Writes every field at the current version, in exactly the order Load reads them.
        /// </summary>
        public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            writer.Write(cVersion);
            writer.Write7BitEncodedInt64(this.mRecordId);
            writer.Write7BitEncodedInt32(this.mTrophyDelta);
            writer.Write7BitEncodedInt32(this.mNumStars);
            writer.Write(this.mStartTime);
            writer.Write7BitEncodedInt32(this.mDuration);
            registry.Write(writer, this.mDefenderInfo);
            registry.Write(writer, this.mAttackerInfo);
            writer.Write(this.mProcessed);
            writer.Write(this.mViewed);
            writer.WriteId(this.ProtoDataVersion);
            writer.WriteNullable(this.mHasReplay);
            registry.Write(writer, mTotalResourcesLost);
            registry.Write(writer, mTotalResourcesStolen);
            // Keys are written as 7-bit unsigned values. The uint cast here and the int cast in
            // Load round-trip negative keys as well.
            writer.WriteDictionary(this.mDamageMap, 
                (w, k) => w.Write7BitEncodedUInt32((uint)k), 
                (w, v) => w.Write(v));
            writer.Write(mIsAvenge);
            writer.Write(mClaimed);
            writer.Write(mIsFTUE);
        }

        public void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            ushort version = reader.ReadVersion(cVersion);
            
            if(version >= 1)
            {
                mRecordId = reader.Read7BitEncodedInt64();
                mTrophyDelta = reader.Read7BitEncodedInt32();
                mNumStars = reader.Read7BitEncodedInt32();
                mStartTime = reader.ReadDateTime();
                mDuration = reader.Read7BitEncodedInt32();
                mDefenderInfo = registry.Read<UserInfo>(reader);
                mAttackerInfo = registry.Read<UserInfo>(reader);
                mProcessed = reader.ReadBoolean();
                mViewed = reader.ReadBoolean();
            }
            // Versions 2 and 3 stored three values, an int and two fixed-point numbers, which are
            // read and dropped to keep the stream aligned.
            if(version >= 2 && version < 4)
            {
                reader.Read7BitEncodedInt32();
                reader.Read(new FixedPointNumber());
                reader.Read(new FixedPointNumber());
            }

            if (version >= 3)
            {
                ProtoDataVersion = reader.ReadId();
                reader.ReadNullable(out this.mHasReplay);
            }
            if (version >= 4)
            {
                mTotalResourcesLost = registry.Read<RaidableResources>(reader);
                mTotalResourcesStolen = registry.Read<RaidableResources>(reader);
            }
            if (version >= 5)
            {
                reader.ReadDictionary<int, FixedPointNumber>(r => (int)r.Read7BitEncodedUInt32(), r => r.Read(new FixedPointNumber()), mDamageMap);
                
            }
            if (version == 6) // version used during dev, prior to SpectateWinIfYouCanWin being implemented
            {
                reader.Read7BitEncodedInt64();
            }
            // The flags added in versions 7 to 9 keep their false defaults for older records.
            if (version >= 7)
            {
                mIsAvenge = reader.ReadBoolean();
            }
            if (version >= 8)
            {
                mClaimed = reader.ReadBoolean();
            }
            if (version >= 9)
            {
                mIsFTUE = reader.ReadBoolean();
            }
        }

        /// <summary>
        /// Pairs with SerializeFromBase64, which reads the record back through the same registry.
        /// </summary>
        public string SerializeToBase64()
        {
            var str = SimSerializationTypeRegistry.Instance.SerializeAndBase64Encode((reg, writer) =>
            {
                reg.Write(writer, this);
            });
            return str;
        }

        /// <summary>
        /// Decodes the Base64 text and reads an AttackRecord back from it.
        /// </summary>
        public static AttackRecord SerializeFromBase64(string base64)
        {
            var attackRecord = SimSerializationTypeRegistry.Instance.Base64DecodeAndDeserialize<AttackRecord>(base64, (reg, reader) =>
            {
                var record = reg.Read<AttackRecord>(reader);
                return record;
            });
            return attackRecord;
        }
    }
}
