/*
 * Holds one player's identity (a BFID number, a display name and a guild id) along with the
 * purchase transaction ids recorded as completed and a string-to-string map of verified ones. The
 * player can be turned into a string-keyed dictionary, or written to and read back from a
 * versioned binary stream. Save writes the fields in a fixed order and Load reads them in that
 * same order, with the guild id added only in version 2.
 */
using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class RTSPlayer : IRegisteredSerializable
    {
        public const int MaxPlayerNameLength = 32;

        /// <summary>
        /// -1 means no BFID has been assigned yet; the BFID setter treats any value of 0 or more as
        /// already set.
        /// </summary>
        private long mBFID = -1;
        private string mName;
        private long mGuildId = -1;
        /// <summary>
        /// Both transaction collections are created once in the constructor, and Load refills these
        /// same instances rather than replacing them.
        /// </summary>
        private List<string> mCompletedIAPTransactions;
        private Dictionary<string, string> mVerifiedIAPTransactions;
        const ushort cVersion = 2;

        public RTSPlayer()
        {
            mName = string.Empty;
            mCompletedIAPTransactions = new List<string>();
            mVerifiedIAPTransactions = new Dictionary<string, string>();
        } 

        /// <summary>
        /// The other constructor runs first, so the name and both collections are initialised
        /// before the BFID is stored.
        /// </summary>
        public RTSPlayer(RTSSimulation sim, long bfid)
            :this()
        {
            mBFID = bfid;
        }

        public string Name
        {
            get
            {
                // A null or empty stored name falls back to a generated one, so BFID 42 reads as
                // "User_42", and an unassigned player reads as "User_-1".
                return string.IsNullOrEmpty(mName) ? "User_" + mBFID : mName;
            }
            set
            {
                mName = value;
            }
        }

        /// <summary>
        /// Returns the stored name without the fallback, so it can be empty.
        /// </summary>
        public string RawName 
        {
            get 
            {
                return mName; 
            }
        }

        public long BFID
        {
            get { return mBFID; }
            // Assignment happens whether or not the assertion fires; the check only applies once
            // the id has reached 0 or more.
            set 
            {
                if (mBFID >= 0)
                    BFDebug.Assert("Cannot change the bfid once it is set");

                mBFID = value; 
            }
        }

        /// <summary>
        /// Skips the set-once check that the BFID setter applies.
        /// </summary>
        public void DebugChangePlayerBFID(long newBFID)
        {
            mBFID = newBFID;
        }

        public long GuildID
        {
            get { return mGuildId; }
            set { mGuildId = value; }
        }

        public List<string> CompletedIAPTransactions
        {
            get { return mCompletedIAPTransactions; }
        }

        public Dictionary<string, string> VerifiedIAPTransactions
        {
            get { return mVerifiedIAPTransactions; }
        }

        /// <summary>
        /// Uses the raw name rather than Name, and puts the player's own list and dictionary into
        /// the result instead of copies.
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            Dictionary<string, object> res = new Dictionary<string,object>()
                {
                    {"name",mName},
                    {"bfid",mBFID},
                    {"gid",mGuildId},
                    {"iap_transactions", new Dictionary<string, object>()
                        {
                            {"completed",CompletedIAPTransactions},
                            {"verified", VerifiedIAPTransactions}
                        }
                    }
                };

            return res;
        }

        #region Serialization
        /// <summary>
        /// Field order here must match Load: version, BFID, name, completed list, verified
        /// dictionary, then guild id last.
        /// </summary>
        public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            writer.Write(cVersion);
            writer.Write(mBFID);
            writer.Write(mName);
            registry.WriteList(writer, mCompletedIAPTransactions);
            registry.WriteDictionary<string, string>(writer, mVerifiedIAPTransactions);
            writer.Write(mGuildId);
        }

        public void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                mBFID = reader.ReadInt64();
                mName = reader.ReadString();
                // Both reads clear the existing collections before filling them, so they replace
                // the stored entries rather than adding to them.
                registry.ReadList<string>(reader, clearList: true, targetList: mCompletedIAPTransactions);
                registry.ReadDictionary<string, string>(reader, clearDictionary: true, targetDictionary: mVerifiedIAPTransactions);
            }
            // Version 1 data has no guild id, so the current value (-1 on a new instance) is kept.
            if (version >= 2)
            {
                mGuildId = reader.ReadInt64();
            }
        }
        #endregion
    }
}
