/*
 * Tracks an offline player's gold and wood so they can still be raided. Each resource is stored as
 * a snapshot amount plus a target amount and the seconds left to reach it, and current values are
 * computed only when asked for. Callers set values with SetCollectorGold or SetCollectorWood and
 * record the moment with SetSnapshotTime. UpdateTo then moves both resources toward their targets
 * in proportion to elapsed time and moves the snapshot forward. Save and Load keep all seven
 * fields in version 2 order, while version 1 data carries only gold and wood.
 */
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;
using System.IO;
using System.Linq;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// A resource class for player, which will be offline  but could be raided. the resource will be calculated when invoked.
    /// </summary>
    public sealed class RaidableResources : IRegisteredSerializable
    {
        /// <summary>
        /// Time the stored amounts were valid at; UpdateTo measures elapsed seconds from here.
        /// </summary>
        private DateTime mSnapshotTime;
        private FixedPointNumber mGold;
        /// <summary>
        /// Amount gold approaches over time, reached when mGoldGrowthTime seconds have passed.
        /// </summary>
        private FixedPointNumber mGoldGrowthTo;
        private FixedPointNumber mGoldGrowthTime;

        private FixedPointNumber mWood;
        private FixedPointNumber mWoodGrowthTo;
        private FixedPointNumber mWoodGrowthTime;
        const ushort cVersion = 2;

        //Constructor
        public RaidableResources()
        {

        } 

        public FixedPointNumber Gold  { get { return mGold; } set { mGold = value; } }
        public FixedPointNumber Wood { get { return mWood; } set { mWood = value; } }

        /// <summary>
        /// Unknown resource types read as zero, and writes to them are ignored.
        /// </summary>
        public FixedPointNumber this[RTSResource rsrc]
        {
            get
            {
                switch (rsrc)
                {
                    case RTSResource.gold: return mGold;
                    case RTSResource.wood: return mWood;
                    default: return FixedPointNumber.Zero;
                }
            }
            set
            {
                switch (rsrc)
                {
                    case RTSResource.gold: mGold = value; break;
                    case RTSResource.wood: mWood = value; break;
                }
            }
        }

        /// <summary>
        /// Call this alongside the collector setters, otherwise UpdateTo measures elapsed time from
        /// a stale or default snapshot.
        /// </summary>
        public void SetSnapshotTime(DateTime time)
        {
            mSnapshotTime = time;
        }

        public void SetCollectorGold(FixedPointNumber value,FixedPointNumber growthTo, FixedPointNumber growthTime)
        {
            mGold = value;
            mGoldGrowthTo = growthTo;
            mGoldGrowthTime = growthTime;
        }

        public void SetCollectorWood(FixedPointNumber value, FixedPointNumber growthTo, FixedPointNumber growthTime)
        {
            mWood = value;
            mWoodGrowthTo = growthTo;
            mWoodGrowthTime = growthTime;
        }

        /// <summary>
        /// Updates the current resources to the specified time.
        /// </summary>
        public void UpdateTo(DateTime currTime)
        {
            // One elapsed-seconds value drives both resources.
            FixedPointNumber deltaSec = (FixedPointNumber)(currTime - mSnapshotTime).TotalSeconds;
            // Fraction of the remaining growth that has elapsed, capped at 1. For example, gold
            // 100, target 200, 50 s left and 10 s elapsed give weight 0.2, so gold becomes 120 and
            // 40 s remain; 10 s more gives 10/40 = 0.25, so gold becomes 140 and 30 s remain. A
            // zero growth time gives weight 0, so there is no growth.
            FixedPointNumber weight = mGoldGrowthTime > FixedPointNumber.Zero ? FixedPointNumber.Min(FixedPointNumber.One, deltaSec / mGoldGrowthTime) : FixedPointNumber.Zero;
            FixedPointNumber remainDelta = (mGoldGrowthTo - mGold);
            FixedPointNumber deltaRsrc = remainDelta * weight;
            // Removing the same fraction of time keeps the rate steady, and at weight 1 the amount
            // lands exactly on the target with 0 s left.
            FixedPointNumber deltaTs = mGoldGrowthTime * weight;
            mGold += deltaRsrc;
            mGoldGrowthTime -= deltaTs;

            weight = mWoodGrowthTime > FixedPointNumber.Zero ? FixedPointNumber.Min(FixedPointNumber.One, deltaSec / mWoodGrowthTime) : FixedPointNumber.Zero;
            remainDelta = (mWoodGrowthTo - mWood);
            deltaRsrc = remainDelta * weight;
            deltaTs = mWoodGrowthTime * weight;
            mWood += deltaRsrc;
            mWoodGrowthTime -= deltaTs;

            
            // Advancing the snapshot stops the next call from counting the same seconds again.
            mSnapshotTime = currTime;
        }

        #region Serialization
        /// <summary>
        /// Order must match the version 2 branch of Load.
        /// </summary>
        public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            writer.Write(cVersion);
            writer.Write(mGold);
            writer.Write(mGoldGrowthTo);
            writer.Write(mGoldGrowthTime);
            writer.Write(mWood);
            writer.Write(mWoodGrowthTo);
            writer.Write(mWoodGrowthTime);
            writer.Write(mSnapshotTime);
        }

        public void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            ushort version = reader.ReadVersion(cVersion);
            // Version 1 holds only the two amounts; the growth fields and snapshot keep their
            // prior values, and on a new instance a zero growth time means UpdateTo adds nothing.
            if (version == 1)
            {
                mGold = reader.Read<FixedPointNumber>();
                mWood = reader.Read<FixedPointNumber>();
            }

            if (version >= 2)
            {
                mGold = reader.Read<FixedPointNumber>();
                mGoldGrowthTo = reader.Read<FixedPointNumber>();
                mGoldGrowthTime = reader.Read<FixedPointNumber>();
                mWood = reader.Read<FixedPointNumber>();
                mWoodGrowthTo = reader.Read<FixedPointNumber>();
                mWoodGrowthTime = reader.Read<FixedPointNumber>();
                mSnapshotTime = reader.ReadDateTime();
            }
        }
        #endregion
    }
}
