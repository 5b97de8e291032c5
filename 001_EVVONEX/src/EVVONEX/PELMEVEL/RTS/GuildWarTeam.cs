/*
 * Holds one guild's side of a guild war: the members allowed to take part, who has claimed the
 * reward, the gold chest, the score, the leader and each member's energy. Energy is not stored as
 * a count. Each member instead has the Unix-millisecond time at which their energy will be full.
 * GetEnergyForPlayer, GetSecondsUntilNextEnergy and DeductEnergy derive or move that time using
 * the war proto's max energy and seconds-per-point rate. Init must run before the energy methods,
 * since it sets the proto ID and fills the timestamps. Save and Load keep a fixed field order
 * gated by version.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TimeUtils = EVVONEX.Core.Time.TimeUtils;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class GuildWarTeam : IRegisteredSerializable
    {
        private const ushort cVersion = 4;

        public long GID;
        /// <summary>
        /// BFIDs of members allowed to take part; GetEnergyForPlayer returns 0 for anyone not
        /// listed.
        /// </summary>
        public List<long> QualifiedMemberBFIDs = new List<long>();
        public List<long> ClaimedRewardsBFIDs = new List<long>();
        public int GoldChest;
        public int TotalScore;
        public ProtoId ProtoGuildWarId;

        public long LeaderBFID;

        // Next Time the player Energy will be maxed out
        public Dictionary<long, long> EnergyFullTimestamps = new Dictionary<long, long>();

        public GuildWarTeam()
        {
        }

        /// <summary>
        /// The bfids list itself becomes QualifiedMemberBFIDs; it is assigned by reference, not
        /// copied. Each BFID gets one timestamp, so a BFID repeated in bfids makes Dictionary.Add
        /// throw ArgumentException.
        /// </summary>
        public void Init(long gid, List<long> bfids, long leader, int chest, long startTime, ProtoId protoGuildWarId)
        {
            GID = gid;
            GoldChest = chest;
            QualifiedMemberBFIDs = bfids;
            TotalScore = 0;
            this.ProtoGuildWarId = protoGuildWarId;
            LeaderBFID = leader;

            var guildWar = ProtoGuildWarId.Proto as ProtoGuildWar;
            int maxEnergy = guildWar.PlayerEnergyMax;
            int startEnergy = guildWar.PlayerEnergyStarting;
            int energyRate = guildWar.PlayerEnergyRate;
            // This is the time to refill from starting to max energy, in milliseconds. With max
            // 10, start 4 and 60 seconds per point, full energy comes 6*60*1000 = 360000 ms after
            // startTime.
            long fillTimestamp = startTime + (maxEnergy - startEnergy) * energyRate * 1000;
            for (int i = 0; i < bfids.Count; ++i)
            {
                EnergyFullTimestamps.Add(bfids[i], fillTimestamp);
            }
        }

        /// <summary>
        /// The field order here must match Load, which reads later fields only for the versions
        /// that added them.
        /// </summary>
        public void Save(SerializationTypeRegistry registry, System.IO.BinaryWriter writer)
        {
            writer.Write(cVersion);
            writer.Write7BitEncodedInt64(GID);
            writer.Write7BitEncodedInt32(GoldChest);
            registry.WriteList(writer, QualifiedMemberBFIDs);
            registry.WriteList(writer, ClaimedRewardsBFIDs);
            writer.Write7BitEncodedInt32(TotalScore);
            registry.WriteDictionary(writer, EnergyFullTimestamps);
            writer.Write(ProtoGuildWarId);
            writer.Write7BitEncodedInt64(LeaderBFID);
        }

        public void Load(SerializationTypeRegistry registry, System.IO.BinaryReader reader)
        {
            // Data from older versions leaves newer fields at their defaults. For example, the
            // energy dictionary stays empty before version 2, and LeaderBFID stays 0 before
            // version 4.
            ushort version = reader.ReadVersion(cVersion);

            if (version >= 1)
            {
                GID = reader.Read7BitEncodedInt64();
                GoldChest = reader.Read7BitEncodedInt32();
                QualifiedMemberBFIDs = registry.ReadList<long>(reader);
                ClaimedRewardsBFIDs = registry.ReadList<long>(reader);
                TotalScore = reader.Read7BitEncodedInt32();
            }
            if (version >= 2)
            {
                EnergyFullTimestamps = registry.ReadDictionary<long, long>(reader);
            }
            if (version >= 3)
            {
                this.ProtoGuildWarId = reader.Read(new ProtoId());
            }
            if (version >= 4)
            {
                this.LeaderBFID = reader.Read7BitEncodedInt64();
            }
        }

        public int GetEnergyForPlayer(long bfid, DateTime now)
        {
            if (!QualifiedMemberBFIDs.Contains(bfid))
            {
                return 0;
            }

            ProtoGuildWar guildWarProto = this.ProtoGuildWarId.Proto as ProtoGuildWar;
            int maxEnergy = guildWarProto.PlayerEnergyMax;
            int energyRate = guildWarProto.PlayerEnergyRate; // seconds for 1 point
            long fillTimestamp = EnergyFullTimestamps[bfid];
            long millisecondsNow = TimeUtils.ToMillisecondsSinceUnixEpoch(now);

            if (fillTimestamp <= millisecondsNow)
            {
                return maxEnergy;
            }

            // This is the time in ms to go from 0 to max energy. Subtracting it from the full time
            // gives the moment energy was zero.
            long lastPointGiven = maxEnergy * energyRate * 1000;
            long previousPointTime = fillTimestamp - lastPointGiven;
            if (previousPointTime >= millisecondsNow)
            {
                return 0;
            }

            long diff = millisecondsNow - previousPointTime;
            // Only whole points count. Example: max 10, rate 60, full in 150000 ms. Zero was then
            // 600000 - 150000 = 450000 ms ago, and 450000 / 60000 gives 7 points.
            long currentPoints = diff / (energyRate * 1000);
            return (int) currentPoints;
        }

        public int GetSecondsUntilNextEnergy(long bfid, DateTime now)
        {
            ProtoGuildWar guildWarProto = this.ProtoGuildWarId.Proto as ProtoGuildWar;
            int energyRate = guildWarProto.PlayerEnergyRate; // seconds for 1 point
            long fillTimestamp = EnergyFullTimestamps[bfid];
            long millisecondsNow = TimeUtils.ToMillisecondsSinceUnixEpoch(now);
            if (fillTimestamp <= millisecondsNow)
            {
                return 0;
            }
            // Returns the remainder of the time to full after removing whole point intervals,
            // truncated to seconds. With 150000 ms to full at a rate of 60, 30000 ms remain, so 30
            // is returned; an exact multiple returns 0.
            long diff = fillTimestamp - millisecondsNow;
            long multiples = diff / (energyRate * 1000);
            long timeToSubtract = multiples * (energyRate * 1000);
            long ret = diff - timeToSubtract;
            return (int) (ret / 1000);
        }

        /// <summary>
        /// Spending energy moves the full time later by rate*amount seconds. A player who is
        /// already full starts from now, so spending 3 at a rate of 60 sets the time to now +
        /// 180000 ms. Otherwise the 180000 ms are added to the existing time. The amount is not
        /// compared with current energy here.
        /// </summary>
        public void DeductEnergy(long bfid, DateTime now, int amount)
        {
            ProtoGuildWar guildWarProto = this.ProtoGuildWarId.Proto as ProtoGuildWar;
            int energyRate = guildWarProto.PlayerEnergyRate; // seconds for 1 point
            long fillTimestamp = EnergyFullTimestamps[bfid];
            long millisecondsNow = TimeUtils.ToMillisecondsSinceUnixEpoch(now);
            if (fillTimestamp <= millisecondsNow)
            {
                EnergyFullTimestamps[bfid] = millisecondsNow + (long) energyRate * amount * 1000;
            }
            else
            {
                EnergyFullTimestamps[bfid] = fillTimestamp + (long) energyRate * amount * 1000;
            }
        }
    }
}
