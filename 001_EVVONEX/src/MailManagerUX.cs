using System;
using System.Collections.Generic;
using EVVONEX.Anvil;
using EVVONEX.Core.Localization;
using EVVONEX.Server;
using EVVONEX.UX.RTS;

/// <summary>
/// Two mail messages are equal when their ids match; list Contains relies on this to skip
/// duplicates.
/// </summary>
public class MailMessage : IEquatable<MailMessage>
{
    public long bfid;
    public long gid;
    public string userName;
    public long timestamp = -1;
    public string message;
    public string id;
    public string icon = String.Empty;
    public string type;
    public bool Read;
    public bool isSystem;
    public Guild inviteGuild;
    public Dictionary<string, object> giftPayload;
    public Dictionary<string, object> Data;

    public MailMessage() {}

    public MailMessage(long bfid_, string userName_, long gid_, string id_, string icon_, long timestamp_, string type_, bool read_, string message_ = null, bool system = false, Dictionary<string, object> giftPayload_ = null)
    {
        bfid = bfid_;
        gid = gid_;
        userName = userName_;
        timestamp = timestamp_;
        message = message_;
        icon = icon_;
        type = type_;
        id = id_;
        timestamp = timestamp_;
        Read = read_;
        isSystem = system;
        giftPayload = giftPayload_;
    }

    public MailMessage(string id_)
    {
        id = id_;
    }

    public override int GetHashCode()
    {
        return id != null ? id.GetHashCode() : 0;
    }

    public override bool Equals(object obj)
    {
        MailMessage p = obj as MailMessage;
        if((Object)p == null)
        {
            return false;
        }
 
        return Equals(p);
    }

    public bool Equals(MailMessage other)
    {
        // Throws if this message's id is null, or if other is null.
        return id.Equals(other.id);
    }
}

/// <summary>
/// Polls the server for mail, keeps the list of messages and a bindable unread count.
/// </summary>
public class MailManagerUX
{
    private static MailManagerUX _instance;
    public const int MAX_MAIL_HISTORY = 50;
    public const double MAX_POLL_INTERVAL_IN_SECONDS = 60;
    public const double MIN_POLL_INTERVAL_IN_SECONDS = 5;
    public readonly TimeSpan MIN_POLL_INTERVAL = TimeSpan.FromSeconds(MIN_POLL_INTERVAL_IN_SECONDS);
    public readonly TimeSpan MAX_POLL_INTERVAL = TimeSpan.FromSeconds(MAX_POLL_INTERVAL_IN_SECONDS);
    public List<MailMessage> _messageList = new List<MailMessage>(MAX_MAIL_HISTORY);
    public BFBindable<int> UnreadInInbox = new BFBindable<int>();
 
    private int _rampRequestCount;
    /// <summary>
    /// Not read anywhere in this class.
    /// </summary>
    const double RAMP_REQUEST_DECAY_RATE_PER_SECOND = 1.0 / 60.0;

    private bool _initial = true;
    public bool newMessages = false;
    public DateTime lastPoll;

    public MailManagerUX()
    {
    }

    public static MailManagerUX Instance
    {
        get
        {
            if (_instance == null) _instance = new MailManagerUX();
            return _instance;
        }
    }

    //
    // Call on game close, or really whenever the game should stop running.
    // Note that to resume running, a new MailManager must be created.
    //
    public void Kill()
    {
        _instance = null;
    }

    public void InitialGetMail()
    {
        // The first fetch resets the unread count to zero; pending thanks add one more unread item
        // on top of the fetched mail.
        if (Anvil.Session != null && Anvil.Session.SessionID != null && _initial)
        {
            UnreadInInbox.Value = 0;
            Anvil.Session.GetMail(PopulateMailMessages);
            if(Anvil.BuilderSim.AccumulatedThanks > 0)
                UnreadInInbox.Value++;
        }
        else if (!_initial)
            UpdateMailMessages();     
    }

    public void Reset()
    {
        _messageList.Clear();
        _initial = true;        
    }

    public void PopulateMailMessages(Response res)
    {
        if (res.Data != null) 
        {
            List<object> arr = res.Data as List<object>;

            if(arr == null) return;

            for(int i = 0; i < arr.Count; ++i)
            {
                MailMessage mail = ParseMailMessageFromServer(arr[i]);
                // Messages already held, matched by id, are skipped, so they are not counted as
                // unread again.
                if(mail != null && !_messageList.Contains(mail))
                {
                    _messageList.Add(mail);
                    newMessages = true;

                    if(!mail.Read)
                        UnreadInInbox.Value++;
                }
            }

            // Collects each distinct sender not yet in the profile cache so one request fetches
            // them all.
            List<long> unknownBfids = new List<long>();
            for(int i = 0; i < _messageList.Count; i++)
            {
                if(!PlayerInfoManagerUX.Instance.PlayerInfoCache.ContainsKey(_messageList[i].bfid) && !unknownBfids.Contains(_messageList[i].bfid))
                {
                    unknownBfids.Add(_messageList[i].bfid);
                }
            }
            if(unknownBfids.Count > 0)
            {
                PlayerInfoManagerUX.Instance.GetNeededPlayerInfo(unknownBfids, null);
            }

            // Set only after a valid list arrives, so a failed first load leaves later checks
            // still in initial mode.
            _initial = false;

            Anvil.ActiveUX.RaiseEvent(RTSBaseModeUX.RTSUXEventType.MailUpdated);
        }
    }

    public void UpdateMailMessages() 
    {
		if (Anvil.Session != null && Anvil.Session.SessionID != null)
		{
            // A list Count is never -1, so this condition always holds and the unread-count check
            // always runs.
            if (_messageList.Count != -1 || !_initial)
                Anvil.Session.CheckMailUnread(GetUnreadCountResponse);
            else
                Anvil.Session.GetMail(PopulateMailMessages);
		}
    }

    public void GetUnreadCountResponse(Response res)
    {
        // A full fetch happens only when the server reports more unread mail than the local count.
        if(!res.IsError && UnreadInInbox.Value < (int)(long)res.Data)
        {
            Anvil.Session.GetMail(PopulateMailMessages);
        }
    }

    /// <summary>
    /// Returns null unless payload, type, msgid, sent and a from object with bfid are all present.
    /// A sender bfid of 0 marks the message as a system message.
    /// </summary>
    public MailMessage ParseMailMessageFromServer(object obj)
    {
        Dictionary<string, object> entry = obj as Dictionary<string, object>;

        long bfid = -1;
        long gid = -1;
        string userName = string.Empty;
        string message = string.Empty;
        string type = "user";
        long timeStamp = -1;
        Object val;
        bool ok = true;
        string icon = string.Empty;
        bool read = true;
        string guildName = string.Empty;
        string messageId = string.Empty;
        Dictionary<string, object> payload = null;

        // A non-dictionary entry or payload throws here, because entry and pay are not
        // null-checked.
        if(entry.TryGetValue("payload", out val))
        {
            Dictionary<string, object> pay = val as Dictionary<string, object>;

            val = null;
            if(pay.TryGetValue("msg", out val))
            {
                message = val as string;
            }
            if(pay.TryGetValue("gid", out val))
            {
                gid = (long)val;
            }
            if(pay.TryGetValue("guild_name", out val))
            {
                guildName = val as string;
            }
            if(pay.TryGetValue("payload", out val))
            {
                payload = val as Dictionary<string, object>;
            }
        }
        else
        {
             ok = false;
        }

        if(entry.TryGetValue("type", out val))
        {
            type = val as string;
        }
        else
        {
             ok = false;
        }

        if(entry.TryGetValue("msgid", out val))
        {
            messageId = val as string;
        }
        else
        {
             ok = false;
        }

        if(entry.TryGetValue("sent", out val))
        {
            timeStamp = (long)val;
        }
        else
        {
             ok = false;
        }

        if(entry.TryGetValue("read", out val))
        {
             read = (bool)val;
        }

        if(entry.TryGetValue("from", out val))
        {
            Dictionary<string, object> from = val as Dictionary<string, object>;
            if(from != null)
            {
                if(from.TryGetValue("bfid", out val))
                {
                    bfid = (long)val;
                }
                else
                     ok = false;

                if(from.TryGetValue("user", out val))
                {
                    userName = val as string;
                }

                if(from.TryGetValue("icon", out val))
                {
                     icon = val as string;
                }
            }
            else
                 ok = false;
        }
        else
        {
            ok = false;
        }
        
        if(ok) 
        {
            if(type == "guild_kick")
            {
                // For a kick notice, the fixed text replaces the message and the guild name is
                // shown as the sender.
                message = "You were kicked out of your guild";
                userName = guildName;
                
                return new MailMessage(bfid, userName, gid, messageId, icon, timeStamp, type, read, message, bfid==0);
            }
            else
            {
                if(payload != null)
                {
                    // Gift stats are recorded every time a message with a nested payload is
                    // parsed, so parsing the same mail again counts again.
                    Anvil.BuilderSim.SimStats.StoreGiftSent();
                }

                return new MailMessage(bfid, userName, gid, messageId, icon, timeStamp, type, read, message, bfid==0, payload);
            }

        }
        else
        {
             BFDebug.Assert("Invalid Mail Message, could not be processed");
             return null;
        }
    }

    public void SendMailMessage(long BFID, string message)
    {
        Anvil.Session.SendMail(BFID, message, SendMailResponse);
    }

    public void AddSelfMailMessage(Response res, string userName, string message, string language)
    {
    }

    public void SendMailResponse(Response res)
    {
        UIManager.Instance.PopDialog<ConnectingDialog>();

        if(res.IsError)
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly,
                                             new LocalizedString("Unable to send mail"),
                                             new LocalizedString(res.ErrorMessage));
        }
    }

    public void MarkMailRead(string[] ids)
    {
        Anvil.Session.MarkMailRead(ids, MarkedMailReadResponse);
        // The unread count drops right away without waiting for the server; ids that were already
        // read push it too low.
        UnreadInInbox.Value -= ids.Length;
    }

    public void MarkMailForDelete(string id)
    {
        // Walks backwards so RemoveAt does not skip the element after one that was removed.
        for(int i = _messageList.Count - 1; i >=0; i--)
        {
            MailMessage mail = _messageList[i];
            if(mail.id == id)
            {
                _messageList.RemoveAt(i);
            }
        }

        Anvil.Session.MarkMailDelete(id, MarkedMailReadResponse);
    }

    public void MarkedMailReadResponse(Response res)
    {
    }

    public void Update()
    {
        // Handle Getting new mail
        if ((Anvil.Session.Now - lastPoll).TotalSeconds > 30.0)
        {
            UpdateMailMessages();
            lastPoll = Anvil.Session.Now;
        }
    }
}
