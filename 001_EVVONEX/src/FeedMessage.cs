using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using MiniJSON;

/// <summary>
/// One entry of a game feed (connections, guild or main), as parsed from the server's timeline by
/// FeedManagerUX or made locally for the feed items of the proto data. Two messages are equal when
/// their ids match, so list Contains skips entries already held.
/// </summary>
public class FeedMessage : IRegisteredSerializable, IEquatable<FeedMessage>
{
    /// <summary>
    /// The feed a message was fetched for.
    /// </summary>
    public enum GameFeedType
    {
        Connections,
        Guild,
        Main
    }

    private const ushort cVersion = 1;

    private string mId = string.Empty;
    private long mOwnerId = -1;
    private string mOwnerName = string.Empty;
    private string mEntryType = string.Empty;
    private long mTimestamp = -1;
    private ProtoFeedType mFeedType;
    private Dictionary<string, object> mPayload;
    private int mNumLikes;
    private int mNumComments;
    private bool mPlayerLiked;
    private bool mPlayerCommented;
    private bool mIsGuildMessage;

    /// <summary>
    /// The feed this message was fetched for; FeedManagerUX sets it after parsing.
    /// </summary>
    public GameFeedType type = GameFeedType.Connections;

    /// <summary>
    /// Attack records this entry stands for; null for an ordinary feed entry.
    /// </summary>
    public List<AttackRecord> AttackRecords;

    public FeedMessage()
    {
    }

    /// <param name="ownerId">bfid of the player who posted the entry, -1 for a local entry.</param>
    /// <param name="entryType">The server's "type" of the entry.</param>
    /// <param name="ownerName">Name of the poster; may be empty and filled in later.</param>
    /// <param name="id">The entry's id on the server.</param>
    /// <param name="timestamp">Milliseconds since the Unix epoch.</param>
    public FeedMessage(long ownerId, string entryType, string ownerName, string id, long timestamp,
        ProtoFeedType feedType, Dictionary<string, object> payload, int numLikes, int numComments,
        bool playerLiked, bool playerCommented, bool isGuildMessage)
    {
        mOwnerId = ownerId;
        mEntryType = entryType ?? string.Empty;
        mOwnerName = ownerName ?? string.Empty;
        mId = id ?? string.Empty;
        mTimestamp = timestamp;
        mFeedType = feedType;
        mPayload = payload;
        mNumLikes = numLikes;
        mNumComments = numComments;
        mPlayerLiked = playerLiked;
        mPlayerCommented = playerCommented;
        mIsGuildMessage = isGuildMessage;
    }

    public string Id { get { return mId; } }
    public long OwnerId { get { return mOwnerId; } }
    public string OwnerName { get { return mOwnerName; } set { mOwnerName = value; } }
    public long Timestamp { get { return mTimestamp; } }
    public ProtoFeedType FeedType { get { return mFeedType; } set { mFeedType = value; } }
    public int NumLikes { get { return mNumLikes; } set { mNumLikes = value; } }
    public bool PlayerLiked { get { return mPlayerLiked; } set { mPlayerLiked = value; } }

    /// <summary>
    /// The entry's payload as sent by the server; never null (an entry without one has an empty
    /// payload).
    /// </summary>
    public Dictionary<string, object> Payload
    {
        get
        {
            if (mPayload == null)
            {
                mPayload = new Dictionary<string, object>();
            }
            return mPayload;
        }
    }

    /// <summary>
    /// The payload value under key as a string, or defaultValue when it is missing or null.
    /// </summary>
    public string GetStringFromPayload(string key, string defaultValue)
    {
        object value;
        if (mPayload == null || key == null || !mPayload.TryGetValue(key, out value) || value == null)
        {
            return defaultValue;
        }

        string text = value as string;
        if (text != null)
        {
            return text;
        }

        IConvertible convertible = value as IConvertible;
        return convertible != null ? convertible.ToString(CultureInfo.InvariantCulture) : value.ToString();
    }

    /// <summary>
    /// The payload value under key as an int (JSON numbers arrive as long or double, numbers may
    /// also come as text), or defaultValue when it is missing or not a number.
    /// </summary>
    public int GetIntFromPayload(string key, int defaultValue)
    {
        object value;
        if (mPayload == null || key == null || !mPayload.TryGetValue(key, out value) || value == null)
        {
            return defaultValue;
        }

        string text = value as string;
        if (text != null)
        {
            int parsed;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : defaultValue;
        }

        if (value is bool)
        {
            return (bool)value ? 1 : 0;
        }

        IConvertible convertible = value as IConvertible;
        if (convertible == null)
        {
            return defaultValue;
        }

        try
        {
            return convertible.ToInt32(CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            return defaultValue;
        }
        catch (InvalidCastException)
        {
            return defaultValue;
        }
        catch (OverflowException)
        {
            return defaultValue;
        }
    }

    public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
    {
        writer.Write(cVersion);
        writer.Write(mId ?? string.Empty);
        writer.Write(mOwnerId);
        writer.Write(mOwnerName ?? string.Empty);
        writer.Write(mEntryType ?? string.Empty);
        writer.Write(mTimestamp);
        writer.WriteProtoRef(mFeedType);
        // The payload came from JSON, so it goes back to JSON text; empty text means no payload.
        writer.Write(mPayload != null ? Json.Serialize(mPayload) : string.Empty);
        writer.Write(mNumLikes);
        writer.Write(mNumComments);
        writer.Write(mPlayerLiked);
        writer.Write(mPlayerCommented);
        writer.Write(mIsGuildMessage);
        writer.Write((int)type);
    }

    public void Load(SerializationTypeRegistry registry, BinaryReader reader)
    {
        ushort version = reader.ReadVersion(cVersion);
        if (version >= 1)
        {
            mId = reader.ReadString();
            mOwnerId = reader.ReadInt64();
            mOwnerName = reader.ReadString();
            mEntryType = reader.ReadString();
            mTimestamp = reader.ReadInt64();
            mFeedType = reader.ReadProtoRef<ProtoFeedType>();
            string payload = reader.ReadString();
            mPayload = string.IsNullOrEmpty(payload) ? null : Json.Deserialize(payload) as Dictionary<string, object>;
            mNumLikes = reader.ReadInt32();
            mNumComments = reader.ReadInt32();
            mPlayerLiked = reader.ReadBoolean();
            mPlayerCommented = reader.ReadBoolean();
            mIsGuildMessage = reader.ReadBoolean();
            type = (GameFeedType)reader.ReadInt32();
        }
    }

    public override int GetHashCode()
    {
        return mId != null ? mId.GetHashCode() : 0;
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as FeedMessage);
    }

    public bool Equals(FeedMessage other)
    {
        if (other == null)
        {
            return false;
        }
        return string.Equals(mId, other.mId);
    }

    public override string ToString()
    {
        return string.Format("FeedMessage {0} by {1} ({2})", mId, mOwnerId, mFeedType != null ? mFeedType.Name : "no type");
    }
}
