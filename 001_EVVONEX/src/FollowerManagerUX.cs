/*
 * Keeps the signed-in player's social lists in memory: people who follow them, people they follow,
 * and suggested accounts. Session queries report back through callbacks, which parse the returned
 * dictionaries into Follower objects. A lazily created shared instance holds the lists,
 * InitialGetFollower sends the first three queries, and Update re-polls at most once per sixty
 * seconds. The follower and following callbacks deduplicate, sort mutual connections first, ask
 * PlayerInfoManagerUX for profiles not yet cached, fire quest events carrying the change in list
 * size, and raise ConnectionsUpdated on the active UX. AddFollowing and RemoveFollowing move a
 * user between Following and Followers as local follow actions happen.
 */
using System;
using System.Collections.Generic;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.Anvil;
using EVVONEX.Core;
using EVVONEX.Server;
using EVVONEX.UX.RTS;

public class FollowerManagerUX {
    /// <summary>
    /// These readonly fields can read the constants declared below them because const values are
    /// fixed at compile time, whatever their declaration order.
    /// </summary>
    public readonly TimeSpan MIN_POLL_INTERVAL = TimeSpan.FromSeconds(MIN_POLL_INTERVAL_IN_SECONDS);
    public readonly TimeSpan MAX_POLL_INTERVAL = TimeSpan.FromSeconds(MAX_POLL_INTERVAL_IN_SECONDS);
    public const int MAX_FOLLOWER_HISTORY = 100;
    public const int NUM_SUGGESTIONS = 10;
    public const double MAX_POLL_INTERVAL_IN_SECONDS = 60.0;
    public const double MIN_POLL_INTERVAL_IN_SECONDS = 5.0;
    private const double RAMP_REQUEST_DECAY_RATE_PER_SECOND = 10.0 / 600.0;

    /// <summary>
    /// Backing field for Instance; Kill nulls it, so the next Instance access builds a fresh
    /// manager with empty lists and _initial set to true.
    /// </summary>
    private static FollowerManagerUX _instance;

    public List<Follower> Followers = new List<Follower>();
    public List<Follower> Following = new List<Follower>();      // list of people user is following
    public List<Follower> SuggestedToFollow = new List<Follower>();  // list of suggested followers
    public DateTime lastPoll;
    public long timeStamp;

    private RTSBuilderSim _builderSim;
    /// <summary>
    /// IDs of followed users, kept beside Following for the IsFollowing and TotalFollowers lookups;
    /// AddFollowing, RemoveFollowing and PopulateFollowing keep it in step with the list.
    /// </summary>
    private List<long> _followingBFIDs = new List<long>();
    /// <summary>
    /// Stays true until a successful following response is handled in PopulateFollowing; Reset sets
    /// it back so that InitialGetFollower queries again.
    /// </summary>
    public bool _initial = true;
    /// <summary>
    /// List sizes last reported to the quest manager, so each event carries the change since the
    /// previous report: a last count of 3 and a new count of 5 sends "2" and "5".
    /// </summary>
    private int _lastFollowerCount;
    private int _lastFollowingCount;
    /// <summary>
    /// Set while PopulateFollowing rebuilds the list, so AddFollowing fires no per-user quest
    /// events during the rebuild.
    /// </summary>
    private bool _rebuildingFollowing;

    public FollowerManagerUX() {
        // Captures the builder sim current at construction; ParseSuggestedFollower compares
        // against this player, while ParseFollowerFromServer reads Anvil.BuilderSim afresh on each
        // call.
        _builderSim = Anvil.BuilderSim;
    }

    public static FollowerManagerUX Instance {
        get {
            if (_instance == null)
                _instance = new FollowerManagerUX();
            return _instance;
        }
    }

    // I'm not sure why, but sometimes following a lot of people can wind up counting as a few
    // so we are grabbing the actual number from the followingBFIDs list
    public int TotalFollowers {
        get {
            return _followingBFIDs.Count;
        }
    }

    /// <summary>
    /// Counts followed users that are mutual or follow back; GetNumberOfFriends counts only Mutual
    /// entries, so the two differ when FollowsUser is set without Mutual.
    /// </summary>
    public int TotalFriends {
        get {
            int count = 0;
            foreach (var follow in Following) {
                if (follow.Mutual || follow.FollowsUser)
                    count++;
            }
            return count;
        }

    }


    public void Kill() {
        _instance = null;
    }

    /// <summary>
    /// Runs only with a live session ID and while _initial is true; since _initial clears only when
    /// the following response is handled, calls made before then send all three queries again.
    /// </summary>
    public void InitialGetFollower() {
        // Check if the first time we have seen it and its not in our cached list
        if (Anvil.Session != null && Anvil.Session.SessionID != null && _initial) {
            UpdateFollowers();
            UpdateSuggested();
            UpdateFollowing();
        }
    }
    public void Reset() {
        _initial = true;
    }
    public int GetNumberOfFriends() {
        int numFriends = 0;
        for (int i = 0; i < Following.Count; i++) {
            if (Following[i].Mutual)
                numFriends++;
        }
        return numFriends;
    }
    /// <summary>
    /// List.Contains and Remove go through Follower's equality, so an existing entry for the same
    /// user is replaced and the new one moved to the end before sorting; the user also leaves
    /// Followers and SuggestedToFollow because they now sit in Following.
    /// </summary>
    public void AddFollowing(UserInfo user, bool followsUser) {
        if (!_followingBFIDs.Contains(user.BFID))
            _followingBFIDs.Add(user.BFID);

        var follower = new Follower(user) { FollowsUser = followsUser };
        var source = user as Follower;
        // When the input is already a Follower its timestamp carries over; otherwise the timestamp
        // stays as the Follower constructor sets it.
        if (source != null)
            follower.Timestamp = source.Timestamp;
        if (Following.Contains(follower))
            Following.Remove(follower);
        Following.Add(follower);

        if (Followers.Contains(follower))
            Followers.Remove(follower);
        if (SuggestedToFollow.Contains(follower))
            SuggestedToFollow.Remove(follower);

        // Skipped during a rebuild, where PopulateFollowing sends one event for the whole net
        // change instead.
        if (!_rebuildingFollowing && Anvil.ActiveUX != null && Anvil.ActiveUX.QuestManager != null && Following.Count != _lastFollowingCount) {
            int val = Following.Count - _lastFollowingCount;
            Anvil.ActiveUX.QuestManager.FireEvent(new EventDescription("follow", "following", val.ToString(), Following.Count.ToString()));
            _lastFollowingCount = Following.Count;
        }

        // Comparing b to a puts Mutual true ahead of false; List.Sort is unstable, so the order
        // within each group is not kept.
        Following.Sort((Follower a, Follower b) => {
            return (b.Mutual.CompareTo(a.Mutual));
        });
    }

    /// <summary>
    /// A removed user who follows back returns to Followers as non-mutual; no quest event fires and
    /// _lastFollowingCount is unchanged, so the next reported following delta includes this
    /// removal.
    /// </summary>
    public void RemoveFollowing(long bfid) {

        _followingBFIDs.Remove(bfid);
        var follower = Following.Find((Follower a) => {
            return a.BFID == bfid;
        });

        if (follower != null) {
            Following.Remove(follower);

            if (follower.FollowsUser) {
                follower.Mutual = false;
                Followers.Add(follower);
            }
        }
    }

    public bool IsFollowing(long bfid) {
        return _followingBFIDs.Contains(bfid);
    }

    public bool IsFollowing(UserInfo user) {
        return _followingBFIDs.Contains(user.BFID);
    }

    /// <summary>
    /// Adds to Followers without clearing it, so entries from earlier polls remain; an error
    /// response changes nothing and raises no event.
    /// </summary>
    private void PopulateFollowers(Response res) {
        if (!res.IsError) {
            var newbfids = new List<long>();
            var data = res.Data as List<object>;
            if (data == null) {
                BFDebug.Assert("Bad Data returned from Follower Query.  Data:{0}", res.Data.ToString());
                return;
            }
            for (int i = 0; i < data.Count; i++) {
                Follower newFollower = ParseFollowerFromServer(data[i]);
                newFollower.FollowsUser = true;
                // Users already in Following or flagged mutual are kept out, since they appear in
                // the Following list instead.
                if (!Following.Contains(newFollower) && !Followers.Contains(newFollower) && !newFollower.Mutual) {

                    Followers.Add(newFollower);
                }
            }

            if (Anvil.ActiveUX != null && Anvil.ActiveUX.QuestManager != null && Followers.Count != _lastFollowerCount) {
                int val = Followers.Count - _lastFollowerCount;
                Anvil.ActiveUX.QuestManager.FireEvent(new EventDescription("follow", "followers", val.ToString(), Followers.Count.ToString()));
                _lastFollowerCount = Followers.Count;
            }

            // Collects every listed follower, not only new ones, whose profile is missing from
            // PlayerInfoCache, and requests them all in one batch.
            for (int i = 0; i < Followers.Count; i++) {
                if (!PlayerInfoManagerUX.Instance.PlayerInfoCache.ContainsKey(Followers[i].BFID)) {
                    newbfids.Add(Followers[i].BFID);
                }
            }

            Followers.Sort((Follower a, Follower b) => {
                return (b.Mutual.CompareTo(a.Mutual));
            });

            if (newbfids.Count > 0) {
                PlayerInfoManagerUX.Instance.GetNeededPlayerInfo(newbfids);
            }
            // As with the quest event above, ActiveUX is checked for null here.
            if (Anvil.ActiveUX != null)
                Anvil.ActiveUX.RaiseEvent(RTSBaseModeUX.RTSUXEventType.ConnectionsUpdated);
        }
    }

    /// <summary>
    /// Rebuilds Following and _followingBFIDs from scratch on each successful response, unlike
    /// PopulateFollowers, which only adds.
    /// </summary>
    private void PopulateFollowing(Response res) {
        if (!res.IsError) {
            var newbfids = new List<long>();
            var data = res.Data as List<object>;
            if (data == null) {
                BFDebug.Assert("Bad Data returned from Follower Query.  Data:{0}", res.Data.ToString());
                return;
            }
            Following.Clear();
            _followingBFIDs.Clear();
            _rebuildingFollowing = true;
            // The finally block clears the rebuild flag even if parsing throws, so later
            // AddFollowing calls still fire quest events.
            try {
                for (int i = 0; i < data.Count; i++) {
                    var newFollower = ParseFollowerFromServer(data[i]);

                    AddFollowing(newFollower, newFollower.FollowsUser);
                    if (!_followingBFIDs.Contains(newFollower.BFID))
                        _followingBFIDs.Add(newFollower.BFID);
                }
            } finally {
                _rebuildingFollowing = false;
            }

            if (Anvil.ActiveUX != null && Anvil.ActiveUX.QuestManager != null && Following.Count != _lastFollowingCount) {
                int val = Following.Count - _lastFollowingCount;
                Anvil.ActiveUX.QuestManager.FireEvent(new EventDescription("follow", "following", val.ToString(), Following.Count.ToString()));
                _lastFollowingCount = Following.Count;
            }

            for (int i = 0; i < Following.Count; i++) {
                if (!PlayerInfoManagerUX.Instance.PlayerInfoCache.ContainsKey(Following[i].BFID)) {
                    newbfids.Add(Following[i].BFID);
                }
            }

            if (newbfids.Count > 0) {
                PlayerInfoManagerUX.Instance.GetNeededPlayerInfo(newbfids);
            }
            // Marks the initial load as done, which stops InitialGetFollower from querying again
            // until Reset.
            _initial = false;
            Following.Sort((Follower a, Follower b) => {
                return (b.Mutual.CompareTo(a.Mutual));
            });
            if (Anvil.ActiveUX != null)
                Anvil.ActiveUX.RaiseEvent(RTSBaseModeUX.RTSUXEventType.ConnectionsUpdated);
        }
    }

    /// <summary>
    /// Adds suggestions without clearing earlier ones; unlike the other callbacks it raises
    /// ConnectionsUpdated even for an error response.
    /// </summary>
    private void PopulateSuggested(Response res) {
        if (!res.IsError) {
            var data = res.Data as List<object>;
            if (data == null) {
                BFDebug.Assert("Bad Data returned from Follower Query.  Data:{0}", res.Data.ToString());
                return;
            }
            for (int i = 0; i < data.Count; i++) {
                ParseSuggestedFollower(data[i]);
            }
        }
        if (Anvil.ActiveUX != null)
            Anvil.ActiveUX.RaiseEvent(RTSBaseModeUX.RTSUXEventType.ConnectionsUpdated);
    }

    private void UpdateFollowers() {
        Anvil.Session.GetFollowers(MAX_FOLLOWER_HISTORY, true, PopulateFollowers);
    }
    private void UpdateFollowing() {
        Anvil.Session.GetFollowing(true, PopulateFollowing);
    }
    private void UpdateSuggested() {
        Anvil.Session.GetSuggested(true, NUM_SUGGESTIONS, PopulateSuggested);
    }

    /// <summary>
    /// Missing keys leave the defaults: timestamp -1, not mutual, not following back. The casts
    /// expect a long timestamp and a bool mutual flag, and FollowsUser becomes true only when the
    /// followed ID list contains the current player's BFID.
    /// </summary>
    public Follower ParseFollowerFromServer(object obj) {
        long timestamp = -1;
        bool mutual = false;
        bool followsUser = false;

        var fields = obj as Dictionary<string, object>;

        object val;
        if (fields.TryGetValue("timestamp", out val)) {
            timestamp = (long)val;
        }

        if (fields.TryGetValue("mutual", out val)) {
            mutual = (bool)val;
        }

        if (fields.TryGetValue("followed", out val)) {
            var followedIds = val as List<object>;
            if (followedIds.Contains(Anvil.BuilderSim.Player.BFID)) {
                followsUser = true;
            }
        }

        var userInfo = UserInfo.CreateFrom(obj as Dictionary<string, object>);

        return new Follower(userInfo) {
            Timestamp = timestamp,
            Mutual = mutual,
            FollowsUser = followsUser
        };
    }

    /// <summary>
    /// Skips duplicates, the player themself and anyone already in Followers; users who are already
    /// followed are not filtered here.
    /// </summary>
    private void ParseSuggestedFollower(object obj) {
        var follower = ParseFollowerFromServer(obj);
        if (!SuggestedToFollow.Contains(follower) && follower.BFID != _builderSim.Player.BFID && !Followers.Contains(follower)) {
            follower.Suggested = true;
            SuggestedToFollow.Add(follower);
        }
    }

    /// <summary>
    /// Parses into a new local list that is handed to the callback, leaving the manager's fields
    /// untouched; the local Following shadows the field of the same name, and on an error response
    /// the callback is not called.
    /// </summary>
    private void ParseUserFollowing(Response res, Action<List<Follower>> callback) {
        if (!res.IsError) {
            var data = res.Data as List<object>;
            if (data == null) {
                BFDebug.Assert("Bad Data returned from Follower Query.  Data:{0}", res.Data.ToString());
                return;
            }
            List<Follower> Following = new List<Follower>();
            int count = data.Count;
            for (int i = 0; i < count; i++) {
                Following.Add(ParseFollowerFromServer(data[i]));
            }
            if (callback != null)
                callback(Following);
        }
    }

    #region Update Button

    /// <summary>
    /// lastPoll starts at DateTime.MinValue, so the first call polls at once. lastPoll advances
    /// even without a session ID, so the next attempt waits another sixty seconds. Suggestions are
    /// refetched only while fewer than five remain.
    /// </summary>
    public void Update() {
        if ((Anvil.Session.Now - lastPoll).TotalSeconds > MAX_POLL_INTERVAL_IN_SECONDS) {
            if (!Anvil.Session.SessionID.IsNullOrEmpty()) {
                UpdateFollowers();
                UpdateFollowing();
                if (SuggestedToFollow.Count < 5)
                    UpdateSuggested();
            }
            lastPoll = Anvil.Session.Now;
        }
    }
    #endregion
}
