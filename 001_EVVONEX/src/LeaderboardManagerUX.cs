/*
 * Turns the server's leaderboard reply into LeaderboardCard.LeaderboardData rows and hands them to
 * the caller. GetLeaderboard sends the request and routes the reply through LeaderboardReceived.
 * LeaderboardReceived rebuilds the shared LeaderboardData list from scratch, skipping records that
 * are not dictionaries and names containing Auto_ or Custom_.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Anvil;
using EVVONEX.Server;
using EVVONEX.UX.RTS;
using EVVONEX.Session;
using EVVONEX.Core.Localization;

public class LeaderboardManagerUX
{
    private static LeaderboardManagerUX _instance;
    public List<LeaderboardCard.LeaderboardData> LeaderboardData;

    public LeaderboardManagerUX()
    {
    }

    public static LeaderboardManagerUX Instance
    {
        get
        {
            if (_instance == null) _instance = new LeaderboardManagerUX();
            return _instance;
        }
    }

    /// <summary>
    /// When jsonData is not a list, LeaderboardData keeps its previous value, which may be null,
    /// and the callback still receives it.
    /// </summary>
    public void LeaderboardReceived(object jsonData, Action<List<LeaderboardCard.LeaderboardData>> callback)
    {
        List<object> records = jsonData as List<object>;

        if(records != null)
        {
            LeaderboardData = new List<LeaderboardCard.LeaderboardData>(records.Count);
            for(int i = 0; i < records.Count; i++)
            {
                var record = records[i] as Dictionary<string, object>;

                if(record != null)
                {
                    object val;

                    // Get info from server, update data
                    long bfid = -1;
                    long lvl = -1;
                    long stat = -1;
                    long gid = -1;
                    int rank = -1;
                    string name = string.Empty;
                    string patron = string.Empty;
                    string guildname = string.Empty;

                    // A missing id leaves -1, but an id that fails to parse becomes 0, since
                    // TryParse writes 0 on failure. Other missing fields stay -1 or empty.
                    if(record.TryGetValue("id", out val))
                    {
                        string bfid_str = (string)val;
                        Int64.TryParse(bfid_str, out bfid);
                    }
        
                    if(record.TryGetValue("name", out val))
                    {
                        name = (string)val;
                    }

                    // Score, level and rank arrive as boxed longs and are cast to int without a
                    // range check, so values outside int range wrap.
                    if(record.TryGetValue("score", out val))
                    {
                        stat = (long)val;
                    }

                    if(record.TryGetValue("level", out val))
                    {
                        lvl = (long)val;
                    }

                    if(record.TryGetValue("patron", out val))
                    {
                        patron = (string)val;
                    }

                    if(record.TryGetValue("guild_name", out val))
                    {
                        guildname = (string)val;
                    }

                    if(record.TryGetValue("rank", out val))
                    {
                        rank = (int)(long)val;
                    }

                    if(record.TryGetValue("gid", out val))
                    {
                        gid = (long)val;
                    }

                    // The match is case-sensitive and can fall anywhere in the name. Since these
                    // records are dropped, place comes only from the rank field, not from list
                    // position.
                    if(name.Contains("Auto_") || name.Contains("Custom_"))
                    {
                        continue;
                    }

                    LeaderboardCard.LeaderboardData newData = new LeaderboardCard.LeaderboardData{
                         name = name,
                         stat = (int)stat,
                         level = (int)lvl,
                         place = rank,
                         playerBfid = bfid,
                         patron = patron,
                         guildname = guildname,
                         gid = gid,
                    };

                    LeaderboardData.Add(newData);
                }
            }
        }
        else
        {
            BFDebug.Assert("LeaderboardReceived: records is null");
        }

        if(callback != null)
            callback(LeaderboardData);
    }

    public void GetLeaderboard(Action<List<LeaderboardCard.LeaderboardData>> callback)
    {
        // Without a session ID nothing is sent and the callback is never called.
        if(String.IsNullOrEmpty(Anvil.Session.SessionID))
            return;

        Anvil.Session.GetLeaderboard(res => 
        {
            LeaderboardReceived(res, callback);
        }, 
        error => 
        {
            // On error only a message box is shown; the callback is not called.
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, 
                                              new LocalizedString("Leaderboard Error"),
                                              new LocalizedString(error.Message));
        });
    }
}
