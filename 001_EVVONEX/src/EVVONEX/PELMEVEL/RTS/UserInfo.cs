/*
 * Holds a player's public profile summary, built either from arguments or from a keyed data
 * dictionary. When the patron is empty, both builders report it through SendClientException and
 * fall back to "zeus". The parameter builder does this only when forcePatron is true. The shared
 * card is decoded from a base64 field, and binary Save and Load persist only the id, name, level,
 * trophies and patron.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS
{
    #region Structs
    #region UserInfo
    public class UserInfo : IRegisteredSerializable
    {
        public long BFID;
        public string Name;
        public int Level = 1;
        public int Trophies;
        public string Guild;
        public int GuildRank;
        public int Followers;
        public int Friends;
        public int Followed;
        public string Patron = string.Empty;
        public bool Mutual;
        public RuntimeCardReference SharedCard;
        /// <summary>
        /// Fills only the fields passed in. With forcePatron false, an empty patron is left as it
        /// is.
        /// </summary>
        public static UserInfo CreateFrom(long bfid, string name, int level, int trophies, string patron, bool mutual, bool forcePatron = true)
        {
            UserInfo ret = new UserInfo()
            {
                BFID = bfid,
                Name = name,
                Level = level,
                Trophies = trophies,
                Patron = patron,
                Mutual = mutual
            };

            if (forcePatron == true)
            {
                if (string.IsNullOrEmpty(ret.Patron))
                {
                    string trace = string.Format("User {0} has no god", ret.BFID);
                    EVVONEX.Anvil.Anvil.Session.SendClientException("0", trace, null, null, null, null);
                    ret.Patron = "zeus";
                }
            }


            return ret;
        }

        /// <summary>
        /// Copies every field from info; SharedCard is copied by assignment.
        /// </summary>
        public void SetInfoFields(UserInfo info)
        {
            this.BFID = info.BFID;
            this.Name = info.Name;
            this.Level = info.Level;
            this.Trophies = info.Trophies;
            this.Guild = info.Guild;
            this.GuildRank = info.GuildRank;
            this.Followers = info.Followers;
            this.Friends = info.Friends;
            this.Followed = info.Followed;
            this.Patron = info.Patron;
            this.Mutual = info.Mutual;
            this.SharedCard = info.SharedCard;
        }
        /// <summary>
        /// A missing shared_card key or a decode failure both leave SharedCard as a new empty
        /// reference. A decode failure also raises a debug assert.
        /// </summary>
        public void ReadSharedCard(Dictionary<string, object> data)
        {
            object sharedCardDesc;

            if(data.TryGetValue("shared_card", out sharedCardDesc))
            {
                string p = (string)sharedCardDesc;
                try
                {
                    SharedCard = SimSerializationTypeRegistry.Instance.Base64DecodeAndDeserialize(p, (reg, reader) =>
                    {
                        return reader.Read<RuntimeCardReference>();
                    });
                }
                catch(Exception e)
                {
                    BFDebug.Assert("ReadSharedCard ran into an error. {0}", e);
                    // just clean it up
                    this.SharedCard = new RuntimeCardReference();
                }
            }
            else
            {
                this.SharedCard = new RuntimeCardReference();
            }
        }
		/// <summary>
		/// Starts from defaults with no forced patron, so Level begins at 0 rather than 1. Numbers
		/// are expected as boxed longs and narrowed with (int)(long), so a level of 12L becomes 12.
		/// The patron fallback runs once, after every field has been read.
		/// </summary>
		public static UserInfo CreateFrom(Dictionary<string, object> data)
		{
			var ret = UserInfo.CreateFrom(-1, string.Empty, 0, 0, string.Empty, false, false);

			object value = null;

			if (data.TryGetValue("bfid", out value))
			{
				ret.BFID = (long)value;
			}

			if (data.TryGetValue("name", out value))
			{
				ret.Name = (string)value;
			}

            if (data.TryGetValue("level", out value))
            {
                ret.Level = (int)(long)value;
            }

            // A key that is present but null keeps the default of 0.
            if (data.TryGetValue("trophies", out value) && value != null)
            {
                ret.Trophies = (int)(long)value;
            }

            if (data.TryGetValue("follower_count", out value) && value != null)
            {
                ret.Followers = (int)(long)value;
            }

            if (data.TryGetValue("friends_count", out value) && value != null)
            {
                ret.Friends = (int)(long)value;
            }

            // Followed holds the length of the followed list, not its contents.
            if (data.TryGetValue("followed", out value))
            {
                var list = value as List<object>;

                if (list != null)
                {
                    ret.Followed = list.Count;
                }
            }

            if (data.TryGetValue("rank", out value) && value != null)
            {
                ret.GuildRank = (int)(long)value;
            }

            if (data.TryGetValue("patron", out value))
            {
                ret.Patron = (string)value;
            }

            if (data.TryGetValue("mutual", out value))
            {
                ret.Mutual = (bool)value;
            }

            // If the guild dictionary has no name, TryGetValue sets value to null and Guild ends
            // up null.
            if (data.TryGetValue("guild", out value))
            {
                var dict = value as Dictionary<string, object>;

                if (dict != null)
                {
                    dict.TryGetValue("name", out value);

                    ret.Guild = (string)value;
                }
            }

            ret.ReadSharedCard(data);

            if (string.IsNullOrEmpty(ret.Patron))
            {
                string trace = string.Format("User {0} has no god", ret.BFID);
                EVVONEX.Anvil.Anvil.Session.SendClientException("0", trace, null, null, null, null);
                ret.Patron = "zeus";
            }

            return ret;
        }
        #region Serialization
        const ushort VERSION = 2;
        /// <summary>
        /// Writes only a subset of fields. Null strings are written as empty strings.
        /// </summary>
        public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            writer.Write(VERSION);
            writer.Write7BitEncodedInt64(BFID);
            writer.Write(Name ?? string.Empty);
            writer.Write7BitEncodedInt32(Level);
            writer.Write7BitEncodedInt32(Trophies);
            writer.Write(Patron ?? string.Empty);
        }
        /// <summary>
        /// Data from before version 2 sets Level and Trophies to 0 and Patron to "zeus". All other
        /// fields keep their current values.
        /// </summary>
        public void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            var version = reader.ReadVersion(VERSION);
            if (version >= 1)
            {
                BFID = reader.Read7BitEncodedInt64();
                Name = reader.ReadString();
            }
            if (version >= 2)
            {
                Level = reader.Read7BitEncodedInt32();
                Trophies = reader.Read7BitEncodedInt32();
                Patron = reader.ReadString();
            }
            else
            {
                Level = 0;
                Trophies = 0;
                Patron = "zeus";
            }
        }
        #endregion
    }
    #endregion
    #endregion
}
