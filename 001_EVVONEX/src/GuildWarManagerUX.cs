/*
 * Keeps the client's copy of the current guild war by polling the server. Update picks a poll
 * interval and calls InitiatePoll, which keeps at most one request in flight.
 * GuildWarStatusResponse clears that flag, hides any spinner it owns, passes the JSON to
 * ProcessGuildWarData and runs a pending callback. ProcessGuildWarData replaces CurrentGuildWar
 * and ServerData together only when all required fields are present and the data is not older than
 * LastGuildWarCommandTime.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Anvil;
using EVVONEX.Core.Localization;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.Server;
using EVVONEX.UX.RTS;

public class GuildWarManagerUX
{
    /// <summary>
    /// Created lazily by Instance; Kill drops it, so the next access builds a fresh one with empty
    /// state.
    /// </summary>
    private static GuildWarManagerUX _instance;

    public long UpdateTimeCount;

    public DateTime LastGuildWarCommandTime;
    public GuildWarObject CurrentGuildWar;
    public GuildWarServerData ServerData;

    private static int UPDATE_TIME_SLOW = 300;
    private static int UPDATE_TIME_REGULAR = 20;
    private static int UPDATE_TIME_FAST = 4;

    /// <summary>
    /// Starts at DateTime.MinValue, so the first Update that passes the guild check polls at once.
    /// </summary>
    private DateTime mLastPoll;
    private bool mWaitingForResponse;
    private bool mHideSpinner;
    /// <summary>
    /// Only one callback is kept; a later non-null one replaces a pending one.
    /// </summary>
    private Action mCallback;

    public GuildWarManagerUX()
    {
    }

    public static GuildWarManagerUX Instance
    {
        get
        {
            if (_instance == null) _instance = new GuildWarManagerUX();
            return _instance;
        }
    }

    public void Kill()
    {
        _instance = null;
    }

    private bool IsGuildWarActive
    {
        get
        {
            return CurrentGuildWar != null;
        }
    }

    public void InitiatePoll(bool showSpinner = false, Action callback = null)
    {
        // The spinner is shown even when a request is already in flight, and that request's
        // response then hides it.
        if(showSpinner)
        {
            UIManager.Instance.ShowSpinner("Retrieving GuildWar");
            mHideSpinner = true;
        }

        if(callback != null)
            mCallback = callback;

        // A repeat call while waiting only updates the spinner flag and callback.
        if(mWaitingForResponse)
            return;

        if(Anvil.BuilderSim == null || Anvil.BuilderSim.Player == null || Anvil.BuilderSim.Player.GuildID < 0)
        {
            FinishWithoutRequest();
            return;
        }

        var saved = GuildManagerUX.Instance.CurrentGuild;
        if(saved == null || saved.WarInfo == null || saved.WarInfo.GWID < 0)
        {
            FinishWithoutRequest();
            return;
        }

        mLastPoll = DateTime.UtcNow;
        Anvil.Session.GetGuildWarStatus(-1, GuildWarStatusResponse);
        mWaitingForResponse = true;
    }

    // No request goes out, so no response would hide the spinner. The callback stays for the next
    // response.
    private void FinishWithoutRequest()
    {
        if(mHideSpinner)
        {
            mHideSpinner = false;
            UIManager.Instance.HideSpinner();
        }
    }

    public void Update()
    {
        if(Anvil.BuilderSim == null || Anvil.BuilderSim.Player == null || Anvil.BuilderSim.Player.GuildID < 0)
            return;
            
        BattleOverlay bo = UIManager.Instance.GetTopDialog<BattleOverlay>();
        bool scoutingGW = bo != null && bo.IsScouting && Anvil.BuilderSim.GeneratedBattle != null && Anvil.BuilderSim.GeneratedBattle.IsGW;
        // Example: scouting a guild war battle polls after 4 s, an active war without scouting
        // after 20 s, and anything else after 300 s.
        int updateTime = scoutingGW ? UPDATE_TIME_FAST : IsGuildWarActive ? UPDATE_TIME_REGULAR : UPDATE_TIME_SLOW;
        if((DateTime.UtcNow - mLastPoll).TotalSeconds > updateTime)
            InitiatePoll();
        else
        {
            // Between intervals, a Transition state asks for a poll on every Update, and the
            // in-flight check in InitiatePoll holds this to one request.
            if (ServerData != null && ServerData.GetCurrentState(Anvil.BuilderSim.Now) == GuildWarObject.GWStates.Transition)
                InitiatePoll();
        }
    }

    public void GuildWarStatusResponse(Response res)
    {
        // Cleared first so later polls can go out, whatever this response holds.
        mWaitingForResponse = false;

        if(mHideSpinner)
        {
            mHideSpinner = false;
            UIManager.Instance.HideSpinner();
        }

        if(res.IsError)
        {
            string warLine = string.Format("Error: {0}", res.ErrorMessage);
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, 
                                            new LocalizedString("Guild War State"),
                                            new LocalizedString(warLine));
        }
        else if (res.JSONObject != null)
        {
            // On a false result, stale or incomplete data leaves the previous war state in place.
            bool success = ProcessGuildWarData(res.JSONObject);
            if(success)
                UpdateTimeCount = Anvil.BuilderSim.Now.Ticks;
        }
        else
        {
            // A response with no error and no JSON body clears the war state.
            CurrentGuildWar = null;
            ServerData = null;
        }

        // Runs after errors too, and only once.
        if(mCallback != null)
        {
            mCallback();
            mCallback = null;
        }
    }

    /// <summary>
    /// Required keys are gwid, start_time, end_time, cooldown_time, gid, chest, power and players.
    /// A missing key does not stop parsing, but the method then asserts and returns false without
    /// touching the current state. Numbers are read as boxed longs.
    /// </summary>
    public bool ProcessGuildWarData(Dictionary<string, object> data)
    {
        string stateString = null;
        bool ok = true;
        object val = null;

        var ngw = new GuildWarServerData();

        if (data.TryGetValue("gwid", out val))
        {
            ngw.GWID = (long)val;
        }
        else ok = false;

        if (data.TryGetValue("proto_name", out val))
        {
            ngw.ProtoName = val as string;
        }

        if (data.TryGetValue("state", out val))
        {
            stateString = val as string;
        }

        if (data.TryGetValue("start_time", out val))
        {
            // Start, end and cooldown times are seconds since the Unix epoch, while current_time
            // is milliseconds.
            ngw.StartTime = TimeUtils.FromSecondsSinceUnixEpoch((long)val);
        }
        else ok = false;
        
        if(data.TryGetValue("end_time", out val))
        {
            ngw.WarEndTime = TimeUtils.FromSecondsSinceUnixEpoch((long)val);
        }
        else ok = false;
        
        if(data.TryGetValue("cooldown_time", out val))
        {
            ngw.CooldownEndTime = TimeUtils.FromSecondsSinceUnixEpoch((long)val);
        }
        else ok = false;

        if(data.TryGetValue("current_time", out val))
        {
            ngw.RecentUpdateTime = TimeUtils.FromMillisecondsSinceUnixEpoch((long)val);
        }
        else
        {
            // RecentUpdateTime was not sent from the server, so set it 5 seconds earlier
            // just to prevent discrepancies due to latency when determining the current state
            ngw.RecentUpdateTime = Anvil.BuilderSim.Now - new TimeSpan(0, 0, 5);
        }

        // Each list holds team 0 then team 1. Extra entries are ignored, and a shorter list leaves
        // the missing team's default.
        if(data.TryGetValue("gid", out val))
        {
            var list = val as List<object>;
            if(list.Count > 0) // team 0
            {
                ngw.GIDs[0] = (long)list[0];
            }
            if(list.Count > 1) // team 1
            {
                ngw.GIDs[1] = (long)list[1];
            }
        }
        else ok = false;

        if(data.TryGetValue("chest", out val))
        {
            var list = val as List<object>;
            if(list.Count > 0) // team 0
            {
                ngw.Chests[0] = (int)(long)list[0];
            }
            if(list.Count > 1) // team 1
            {
                ngw.Chests[1] = (int)(long)list[1];
            }
        }
        else ok = false;

        if(data.TryGetValue("power", out val))
        {
            var list = val as List<object>;
            if(list.Count > 0) // team 0
            {
                ngw.Powers[0] = (int)(long)list[0];
            }
            if(list.Count > 1) // team 1
            {
                ngw.Powers[1] = (int)(long)list[1];
            }
        }
        else ok = false;

        if(data.TryGetValue("players", out val))
        {
            var list = val as List<object>;
            if(list.Count > 0) // team 0
            {
                ngw.Teams[0] = new List<long>();
                var team = list[0] as List<object>;
                foreach(var member in team)
                {
                    // Player IDs arrive as strings and are parsed to longs.
                    ngw.Teams[0].Add(long.Parse((string)member));
                }
            }
            if(list.Count > 1) // team 1
            {
                ngw.Teams[1] = new List<long>();
                var team = list[1] as List<object>;
                foreach(var member in team)
                {
                    ngw.Teams[1].Add(long.Parse((string)member));
                }
            }
        }
        else ok = false;

        if(ok) 
        {
            // Only update the data if it's newer..
            if(ngw.RecentUpdateTime < LastGuildWarCommandTime)
            {
                return false;
            }
            // An empty state string means no war object, which drops Update to the slow interval.
            if (String.IsNullOrEmpty(stateString))
            {
                CurrentGuildWar = null;
            }
            else
            {
                CurrentGuildWar = GuildWarObject.DeserializeFromBase64(stateString);
                // The GWID read from the server fields is stamped onto the deserialized war.
                CurrentGuildWar.GWID = ngw.GWID;
            }

            ServerData = ngw;
            return true;
        }
        else
        {
            BFDebug.Assert("Invalid Guild War, could not be processed");
            return false;
        }
    }
}
