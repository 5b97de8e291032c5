using System;
using System.Collections.Generic;
using EVVONEX.Anvil;
using EVVONEX.Server;

/// <summary>
/// Polls the chat server for one channel and keeps its messages in arrival order. The static
/// Instance is the global chat; GuildManagerUX makes one more per guild (IsGuildChat) with the
/// guild's channel and language.
/// </summary>
/// <remarks>
/// Chat server replies read here (the session's GetChatToCurrent and GetChatSinceIdx):
/// /current answers a JSON object mapping each channel of the language (as text) to the index the
/// next message on it will get, e.g. {"3": 120}; /poll answers a JSON list of messages from the
/// given index on, each {"idx": int, "chan": int, "bfid": long, "user": string, "text": string,
/// "lang": string, "ts": long (ms since the Unix epoch)}.
/// </remarks>
public class ChatManagerUX
{
    private static ChatManagerUX _instance;

    /// <summary>
    /// How many of the latest messages a first fetch of the global chat goes back.
    /// </summary>
    public const int MAX_CHAT_HISTORY = 40;
    public const double POLL_INTERVAL_IN_SECONDS = 5;

    public List<ChatMessage> _messageList = new List<ChatMessage>(MAX_CHAT_HISTORY);
    /// <summary>
    /// Set when messages arrive; the chat views clear it once they have shown them.
    /// </summary>
    public bool newMessages = false;
    /// <summary>
    /// Index of the next message to fetch from the channel.
    /// </summary>
    public int _chatIndex = 0;
    public int _chatChannel = 0;
    public string _language = "english";
    public bool IsGuildChat = false;
    public DateTime lastPoll;

    private bool _initial = true;
    private bool _requestPending = false;

    public static ChatManagerUX Instance
    {
        get
        {
            if (_instance == null) _instance = new ChatManagerUX();
            return _instance;
        }
    }

    //
    // Call on game close, or really whenever the game should stop running.
    // Note that to resume running, a new ChatManager must be created.
    //
    public void Kill()
    {
        if (_instance == this)
        {
            _instance = null;
        }
    }

    private static bool SessionReady
    {
        get { return Anvil.Session != null && Anvil.Session.SessionID != null; }
    }

    /// <summary>
    /// First fetch: the global chat takes its channel from the session and asks the chat server
    /// where the channel stands, then fetches the latest MAX_CHAT_HISTORY messages; a guild chat
    /// polls its channel from _chatIndex.
    /// </summary>
    public void InitialGetChat()
    {
        if (!SessionReady || _requestPending)
        {
            return;
        }

        if (_initial && !IsGuildChat)
        {
            _chatChannel = Anvil.Session.ChatGlobalChannel;
            _requestPending = true;
            lastPoll = Anvil.Session.Now;
            Anvil.Session.GetChatToCurrent(_language, GetChatToCurrentResponse);
        }
        else
        {
            _initial = false;
            PollChat();
        }
    }

    public void GetChatToCurrentResponse(Response res)
    {
        _requestPending = false;
        if (res.IsError)
        {
            return;
        }

        Dictionary<string, object> channels = res.Data as Dictionary<string, object>;
        object value;
        if (channels != null && channels.TryGetValue(_chatChannel.ToString(), out value) && IsNumber(value))
        {
            _chatIndex = Math.Max(0, Convert.ToInt32(value) - MAX_CHAT_HISTORY);
        }

        _initial = false;
        PollChat();
    }

    private void PollChat()
    {
        if (!SessionReady || _requestPending)
        {
            return;
        }

        _requestPending = true;
        lastPoll = Anvil.Session.Now;
        Anvil.Session.GetChatSinceIdx(_language, _chatChannel, _chatIndex, PopulateChatMessages);
    }

    public void PopulateChatMessages(Response res)
    {
        _requestPending = false;
        if (res.IsError)
        {
            return;
        }

        List<object> arr = res.Data as List<object>;
        if (arr == null)
        {
            return;
        }

        for (int i = 0; i < arr.Count; ++i)
        {
            ChatMessage chat = ParseChatMessageFromServer(arr[i]);
            if (chat == null)
            {
                continue;
            }

            // The next poll starts after the newest message seen, even one already held.
            if (chat.idx >= _chatIndex)
            {
                _chatIndex = chat.idx + 1;
            }

            // Messages are only ever appended, so the chat views can show the list from where
            // they stopped.
            if (!_messageList.Contains(chat))
            {
                _messageList.Add(chat);
                newMessages = true;
            }
        }
    }

    /// <summary>
    /// Returns null unless idx and text are present.
    /// </summary>
    public ChatMessage ParseChatMessageFromServer(object obj)
    {
        Dictionary<string, object> entry = obj as Dictionary<string, object>;
        if (entry == null)
        {
            BFDebug.Assert("Invalid Chat Message, could not be processed");
            return null;
        }

        object val;
        if (!entry.TryGetValue("idx", out val) || !IsNumber(val))
        {
            BFDebug.Assert("Invalid Chat Message, could not be processed");
            return null;
        }
        int idx = Convert.ToInt32(val);

        if (!entry.TryGetValue("text", out val) || !(val is string))
        {
            BFDebug.Assert("Invalid Chat Message, could not be processed");
            return null;
        }
        string text = (string)val;

        int channel = _chatChannel;
        if (entry.TryGetValue("chan", out val) && IsNumber(val))
        {
            channel = Convert.ToInt32(val);
        }

        long bfid = -1;
        if (entry.TryGetValue("bfid", out val) && IsNumber(val))
        {
            bfid = Convert.ToInt64(val);
        }

        string userName = string.Empty;
        if (entry.TryGetValue("user", out val) && val is string)
        {
            userName = (string)val;
        }

        string language = _language;
        if (entry.TryGetValue("lang", out val) && val is string)
        {
            language = (string)val;
        }

        long timestamp = -1;
        if (entry.TryGetValue("ts", out val) && IsNumber(val))
        {
            timestamp = Convert.ToInt64(val);
        }

        return new ChatMessage(idx, channel, bfid, userName, text, language, timestamp);
    }

    private static bool IsNumber(object value)
    {
        return value is long || value is int || value is double;
    }

    public void SendChatMessage(string userName, string message, string language)
    {
        if (!SessionReady)
        {
            return;
        }

        Anvil.Session.SendChatMessage(userName, message, _chatChannel, language, SendChatResponse);
    }

    public void SendChatResponse(Response res)
    {
        if (res.IsError)
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly,
                                             "Unable to send chat message",
                                             res.ErrorMessage);
            return;
        }

        // Fetch at once so the sent line arrives with its place in the channel.
        if (!_initial)
        {
            PollChat();
        }
    }

    public void Update()
    {
        if (!SessionReady)
        {
            return;
        }

        if ((Anvil.Session.Now - lastPoll).TotalSeconds > POLL_INTERVAL_IN_SECONDS)
        {
            if (_initial)
            {
                InitialGetChat();
            }
            else
            {
                PollChat();
            }
        }
    }
}
