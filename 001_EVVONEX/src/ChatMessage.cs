using System;

/// <summary>
/// One line of chat, global or guild, as read from the chat server. Two messages are equal when
/// channel and index match; list Contains relies on this to skip messages already held.
/// </summary>
public class ChatMessage : IEquatable<ChatMessage>
{
    /// <summary>
    /// Position of the message in its channel on the chat server; -1 when unknown.
    /// </summary>
    public int idx = -1;
    public int channel;
    public long bfid = -1;
    /// <summary>
    /// Empty for a system line (ChatItem shows it as "(Guild)").
    /// </summary>
    public string userName = string.Empty;
    public string message = string.Empty;
    public string language = string.Empty;
    /// <summary>
    /// Milliseconds since the Unix epoch, UTC.
    /// </summary>
    public long timestamp = -1;

    public ChatMessage(int idx_, int channel_, long bfid_, string userName_, string message_, string language_, long timestamp_)
    {
        idx = idx_;
        channel = channel_;
        bfid = bfid_;
        userName = userName_ ?? string.Empty;
        message = message_ ?? string.Empty;
        language = language_ ?? string.Empty;
        timestamp = timestamp_;
    }

    public override int GetHashCode()
    {
        return (channel * 397) ^ idx;
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as ChatMessage);
    }

    public bool Equals(ChatMessage other)
    {
        if (other == null)
        {
            return false;
        }
        return channel == other.channel && idx == other.idx;
    }
}
