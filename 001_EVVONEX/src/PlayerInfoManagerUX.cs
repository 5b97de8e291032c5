/*
 * Caches player UserInfo records by ID and fetches missing ones from the server.
 * GetNeededPlayerInfo answers from PlayerInfoCache when every ID is present and otherwise sends
 * one request. NeededPlayerInfoResponse writes each returned record into the cache, then fires and
 * clears any callbacks registered for that ID through RequestNotification.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.Server;

public class PlayerInfoManagerUX
{
    private static PlayerInfoManagerUX _instance;

    public Dictionary<long, UserInfo> PlayerInfoCache = new Dictionary<long, UserInfo>();
    private Dictionary<long, List<Action<UserInfo>>> mCallbacks = new Dictionary<long, List<Action<UserInfo>>>();

    public PlayerInfoManagerUX()
    {
    }

    public static PlayerInfoManagerUX Instance
    {
        get
        {
            if (_instance == null) _instance = new PlayerInfoManagerUX();
            return _instance;
        }
    }

    /// <summary>
    /// Returns null for an ID that is not cached; no request is made.
    /// </summary>
    public UserInfo GetInfo(long bfid)
    {
        UserInfo playerInfo = null;

        PlayerInfoCache.TryGetValue(bfid, out playerInfo);

        return playerInfo;
    }

    /// <summary>
    /// Only refreshes the Mutual flag of a cached entry. Returns null and fetches nothing when the
    /// follower is not cached.
    /// </summary>
    public UserInfo UpdateAndReturnInfo(Follower follower)
    {
        UserInfo playerInfo = null;
        if(PlayerInfoCache.TryGetValue(follower.BFID, out playerInfo))
        {
            PlayerInfoCache[follower.BFID].Mutual = follower.Mutual;
            playerInfo.Mutual = follower.Mutual;
        } 
        return playerInfo;
    }
    /// <summary>
    /// Callbacks accumulate per ID and fire once, the next time a response carries that ID;
    /// registering does not send a request.
    /// </summary>
    public void RequestNotification(long bfid, Action<UserInfo> callback)
    {
        List<Action<UserInfo>> callbacks = null;
        if(!mCallbacks.TryGetValue(bfid, out callbacks))
        {
            callbacks = new List<Action<UserInfo>>();
            mCallbacks.Add(bfid, callbacks);
        }
        callbacks.Add(callback);
    }

    /// <summary>
    /// Keeps the input order and any duplicates of uncached IDs.
    /// </summary>
    public List<long> GetNeededPlayerInfoList(List<long> bfids)
    {
        List<long> outList = new List<long>();
        for(int i = 0; i < bfids.Count; i++)
        {
            if(!PlayerInfoCache.ContainsKey(bfids[i]))
            {
                outList.Add(bfids[i]);
            }
        }
        return outList;
    }

    public void GetNeededPlayerInfo(List<long> bfids, Action<List<UserInfo>> callback = null)
    {
        List<long> neededInfos = GetNeededPlayerInfoList(bfids);
        if(neededInfos.Count > 0) // Contact server for players that aren't already in my PlayerInfoCache
        {
            // Sends the whole bfids list, not only the missing IDs, so cached entries that come
            // back are overwritten. The callback gets the records in response order, or null on an
            // error.
            Anvil.Session.GetUserInfoByBFIDs(bfids, (Response res) => 
            { 
                List<UserInfo> list = NeededPlayerInfoResponse(res);
                if(callback != null)
                    callback(list);
            });
        }
        else // I already have all of the info, and there's no need to contact the server
        {
            // With every ID cached, including an empty input, the list follows the input order and
            // no request is made.
            List<UserInfo> list = new List<UserInfo>();
            for(int i = 0; i < bfids.Count; i++)
            {
                list.Add(GetInfo(bfids[i]));
            }
            if(callback != null)
                callback(list);
        }
    }

    /// <summary>
    /// On an error it returns null and leaves registered callbacks waiting.
    /// </summary>
    public List<UserInfo> NeededPlayerInfoResponse(Response res)
    {
        if(!res.IsError)
        {
            if(mCallbacks == null)
            {
                BFDebug.Assert("NeededPlayerInfoResponse mCallbacks is null");
                return null;
            }

            List<object> listObj = (List<object>)res.Data;
            if(listObj == null)
            {
                BFDebug.Assert("NeededPlayerInfoResponse listObj is null");
                return null;
            }

            List<UserInfo> returnValue = new List<UserInfo>();
            for(int i = 0; i < listObj.Count; i++)
            {
                Dictionary<string, object> resObj = (Dictionary<string, object>)listObj[i];
                if(resObj == null)
                {
                    BFDebug.Assert("NeededPlayerInfoResponse resObj is null");
                    continue;
                }

                object val = null;

                resObj.TryGetValue("bfid", out val);
                long bfid = (long)val;
                string name = string.Empty;
                string patron = string.Empty;
                // Level and trophies default to 0 when missing or null, and are narrowed from long
                // to int.
                int trophies = 0;
                int level = 0;
                bool mutual = false;


                if(resObj.TryGetValue("name", out val))
                    name = val as string;
                if(resObj.TryGetValue("level", out val))
                {
                    if(val != null)
                        level = (int)(long)val;
                }

                if(resObj.TryGetValue("trophies", out val))
                {
                    if(val != null)
                        trophies = (int)(long)val;
                }

                if(resObj.TryGetValue("patron", out val))
                    patron = val as string;
                if(resObj.TryGetValue("mutual", out val))
                {
                    mutual = (bool)val;
                }

                // A missing or empty name is replaced with placeholder text.
                if(string.IsNullOrEmpty(name))
                {
                    name = "UserInfo Not Set";
                }

                UserInfo userInfo = new UserInfo{BFID = bfid, Level = level, Name = name, Patron = patron, Trophies = trophies, Mutual = mutual};
                // Overwrites any earlier entry for the same ID; the callbacks below receive this
                // cached object.
                PlayerInfoCache[bfid] = userInfo;

                returnValue.Add(userInfo);

                List<Action<UserInfo>> temp = null;
                if(mCallbacks.TryGetValue(bfid, out temp))
                {
                    foreach(var callback in temp)
                    {
                        callback(PlayerInfoCache[bfid]);
                    }

                    // Removed after firing, so each registration runs once.
                    mCallbacks.Remove(bfid);
                }
            }
            return returnValue;
        }
        return null;
    }
}
