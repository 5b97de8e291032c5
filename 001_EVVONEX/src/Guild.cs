/*
 * Holds one guild's fields, member list, pending invites and war record, with linear searches over
 * GuildMembers that answer membership, leader and officer-rank questions.
 */
using System.Collections.Generic;
using EVVONEX.PELMEVEL.RTS;

public class Guild {

    public long GID;
    public bool Open;
    public string Name;
    public string Motto;
    public string MOTD;
    public string Lang;
    public string CC;
    public long Channel;
    public long GuildmasterBFID;
    public long CreatedTimestamp;
    public long UpdatedTimestamp;
    public long PeriodTimestamp;
    public int Points_total;
    public int Points_period;
    public int TotalMembers;
    public GuildWarInfo WarInfo;
    public List<GuildMember> GuildMembers;
    public List<GuildInvite> GuildInvites;

    public class GuildMember : UserInfo {
        public long JoinedTimestamp;
        public MemberType Rank;
        public int Points_Total;
        public int Points_Period;
        public long LastActive;
        public long GID;
    }

    public class GuildInvite {
        public long ToBFID;
        public long FromBFID;
        public string FromName;
        public long TimestampSent;
        public bool ready;
        public int ToTrophies;
        public int ToLevel;
        /// <summary>
        /// ToName starts as an empty string rather than null.
        /// </summary>
        public string ToName = string.Empty;
    }

    public class GuildWarInfo {
        public int Chest;
        public int TotalWins;
        public int TotalLoses;
        /// <summary>
        /// GWID starts at -1 until a value is assigned.
        /// </summary>
        public long GWID = -1;
    }

    public bool ContainsMember(long bfid) {
        for (int i = 0; i < GuildMembers.Count; i++) {
            if (GuildMembers[i].BFID == bfid) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first member with Leader rank, or null when no member has it.
    /// </summary>
    public GuildMember GetLeader() {
        for (int i = 0; i < GuildMembers.Count; i++) {
            if (GuildMembers[i].Rank == MemberType.Leader) {
                return GuildMembers[i];
            }
        }
        return null;
    }

    /// <summary>
    /// True only for Officer rank, so a member with this BFID who holds Leader rank returns false.
    /// </summary>
    public bool IsOfficer(long bfid) {
        for (int i = 0; i < GuildMembers.Count; i++) {
            if (GuildMembers[i].BFID == bfid && GuildMembers[i].Rank == MemberType.Officer)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Declaration order gives Leader the underlying value 0 and None the value 3.
    /// </summary>
    public enum MemberType {
        Leader,
        Officer,
        Member,
        None
    }
}
