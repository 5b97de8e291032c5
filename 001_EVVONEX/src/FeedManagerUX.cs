/*
 * Keeps local copies of three game feeds (connections, guild and main), fetches them through the
 * session, and turns server timeline entries into FeedMessage objects. UpdateGameFeedEntries sends
 * one request per feed, passing that feed's stored paging key. Each successful reply goes to
 * PopulateGameFeedEntries, which picks the target list from the request URL, saves the returned
 * key, clears the list and refills it through ParseTimelineEntryFromServer. The static Share
 * methods build a data dictionary with "sval" and "lval" entries and send a ShareGameFeedCommand
 * under a key made from a shared counter. They then register a result callback under that same key
 * before advancing the counter. Follower is a UserInfo whose equality and hash depend on BFID
 * alone.
 */
using EVVONEX;
using System;
using System.Collections.Generic;
using System.Linq;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Anvil;
using EVVONEX.UX.RTS;
using EVVONEX.UX;
using EVVONEX.Server;
using EVVONEX.Core;
using EVVONEX.Core.Localization;

/// <summary>
/// Created lazily by Instance on first access; after Kill, the next access builds a fresh instance
/// with empty lists and keys.
/// </summary>
public class FeedManagerUX {
    /// <summary>
    /// PopulateGameFeedEntries clears and refills each list whenever a reply for that feed arrives;
    /// mBigFeedMessages holds the main feed.
    /// </summary>
    public List<FeedMessage> mFriendFeedMessages = new List<FeedMessage>();
    public List<FeedMessage> mGuildFeedMessages = new List<FeedMessage>();
    public List<FeedMessage> mBigFeedMessages = new List<FeedMessage>();

    /// <summary>
    /// Each key is taken from the "key" field of the last reply for its feed and sent back with the
    /// next request for that feed; it stays empty until the first reply that carries a feed list.
    /// </summary>
    public string mKeyConnections = string.Empty;
    public string mKeyGuild = string.Empty;
    public string mKeyMain = string.Empty;
    /// <summary>
    /// Only the connections and guild callbacks write this field; the main-feed callback leaves it
    /// alone.
    /// </summary>
    public int mLastUpdateSize;

    static FeedManagerUX _instance;

    public static FeedManagerUX Instance {
        get {
            if (_instance == null) {
                _instance = new FeedManagerUX();
            }

            return _instance;
        }
    }

    /// <summary>
    /// Only the static reference is cleared, so any caller still holding the old instance keeps
    /// using it with its old lists.
    /// </summary>
    public void Kill() {
        _instance = null;
    }

    public void InitialGetGameFeedEntries() {
        // The 10 is only stored in mLastUpdateSize; it is not part of any request.
        UpdateGameFeedEntries(10);
    }

    void UpdateGameFeedEntries(int size) {


        // Without a session and a session ID, nothing is requested and no event is raised.
        if (Anvil.Session != null && Anvil.Session.SessionID != null) {
            // The three requests are independent, so their callbacks can finish in any order; an
            // error reply returns early and leaves that feed's previous list and key in place.
            Anvil.Session.GetConnectionsFeed(mKeyConnections,res => {
                if (res.IsError) {
                    return;
                }
                PopulateGameFeedEntries(res);
                mLastUpdateSize = size;
            });

            Anvil.Session.GetGuildFeed(mKeyGuild, res => {
                if (res.IsError) {
                    return;
                }
                PopulateGameFeedEntries(res);
                mLastUpdateSize = size;
                // The guild and main callbacks raise a UX event after repopulating, but the
                // connections callback raises none.
                Anvil.ActiveUX.RaiseEvent(RTSBaseModeUX.RTSUXEventType.GuildFeedUpdated);
            });

            Anvil.Session.GetMainFeedItems(mKeyMain, res => {
                if (res.IsError) {
                    return;
                }

                PopulateGameFeedEntries(res);
                Anvil.ActiveUX.RaiseEvent(RTSBaseModeUX.RTSUXEventType.MainFeedUpdated);
            });
        }
    }

    /// <summary>
    /// With isGuild set, the session is asked for a guild timeline instead of a user timeline;
    /// either way the reply is parsed and passed to callback.
    /// </summary>
    public void GetTimeLine(long bfid, Action<List<FeedMessage>> callback, bool isGuild = false) {
        Anvil.Session.GetTimeline(bfid, isGuild, res => {
            ParseUserTimeline(res, callback);
        });
    }

    public void ParseUserTimeline(Response res, Action<List<FeedMessage>> callback) {
        // On error, ConnectingDialog is popped and the server's message is shown, and callback is
        // never called.
        if (res.IsError) {
            UIManager.Instance.PopDialog<ConnectingDialog>();
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, new LocalizedString("Error"), new LocalizedString(res.ErrorMessage), null, null);
            return;
        }

        List<FeedMessage> messages = new List<FeedMessage>();
        // res.Data is expected to be a list; entries that fail to parse are dropped, so the list
        // handed to callback can be shorter than the reply.
        var timelineEntries = res.Data as List<object>;
        for (int i = 0; i < timelineEntries.Count; i++) {
            var message = ParseTimelineEntryFromServer(timelineEntries[i]);
            if (message!=null) {
                messages.Add(message);
            }
        }

        if (callback != null) {
            callback(messages);
        }
    }


    public void PopulateGameFeedEntries(EVVONEX.Server.Response res) {
        // A null Data changes nothing; a reply without a "feed" list also leaves every list and
        // key untouched.
        if(res.Data == null) return;
        var root = res.Data as Dictionary<string, object>;
        string newKey = string.Empty;
        object tmp;
        // A missing "key" leaves newKey empty, and that empty key is still stored when a feed list
        // is present, so the next request for that feed sends an empty key.
        if(root.TryGetValue("key", out tmp)){
            newKey = tmp as string;
        }
        List<object> itemList=null;
        if(root.TryGetValue("feed", out tmp)){
            itemList=tmp as List<object>;
        }

        if (itemList != null) {
            FeedMessage.GameFeedType type = FeedMessage.GameFeedType.Connections;
            // The order of these checks matters: "/game/feed" is a substring of
            // ".../game/feed/guild" and ".../game/feed/connections", so testing it first would
            // classify every reply as Main.
            if (res.Request.URL.Contains("/game/feed/guild")) {
                type = FeedMessage.GameFeedType.Guild;
                mKeyGuild = newKey;
                mGuildFeedMessages.Clear();
            }
            else if (res.Request.URL.Contains("/game/feed/connections")) {
                type = FeedMessage.GameFeedType.Connections;
                mKeyConnections = newKey;
                mFriendFeedMessages.Clear();
            }
            else if (res.Request.URL.Contains("/game/feed")) {
                type=FeedMessage.GameFeedType.Main;
                mKeyMain = newKey;
                mBigFeedMessages.Clear();
            }
            else {
                // For an unknown URL, type stays Connections, no key is saved and no list is
                // cleared, yet the parsed items are still appended to mFriendFeedMessages through
                // the default branch.
                BFDebug.Assert("PopulateGameFeedEntries: Unknown URL source {0}", res.Request.URL);
            }

            for (int i = 0; i < itemList.Count; i++) {
                var message = ParseTimelineEntryFromServer(itemList[i]);
                if (message != null) {
                    message.type = type;
                    switch (type) {
                        case FeedMessage.GameFeedType.Guild:
                            // Duplicates within one reply are skipped using FeedMessage's own
                            // equality.
                            if (!mGuildFeedMessages.Contains(message))
                                mGuildFeedMessages.Add(message);
                            break;
                        case FeedMessage.GameFeedType.Main:
                            if (!mBigFeedMessages.Contains(message))
                                mBigFeedMessages.Add(message);
                            break;
                        default:
                            if (!mFriendFeedMessages.Contains(message))
                                mFriendFeedMessages.Add(message);
                            break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns null unless the entry has all of id, type, owner, created, payload, category,
    /// sub_category and visibility; the social, requester and info keys are optional and default to
    /// zero, false or empty.
    /// </summary>
    public FeedMessage ParseTimelineEntryFromServer(object obj){
        var timelineEntry = obj as Dictionary<string, object>;
        var bfid = string.Empty;
        var type = string.Empty;
        long owner = -1;
        long timestamp = -1;
        Dictionary<string, object> payload= null;
        var category = string.Empty;
        var subcategory = string.Empty;
        var channel = string.Empty;
        int like_count = 0;
        int comment_count = 0;
        bool requester_like = false;
        bool requester_comment = false;
        var name = string.Empty;

        object value;
        var isValid = true;

        // time line entry must have all properties below
        if (timelineEntry.TryGetValue("id", out value)){
            bfid = value as string;
        } else{isValid=false;}

        if (timelineEntry.TryGetValue("type", out value)){
            type = value as string;
        } else{isValid = false;}

        if (timelineEntry.TryGetValue("owner", out value)){
            // Only the presence of each key is checked, not its type. owner and created are
            // unboxed, so they must be boxed longs, or the cast throws InvalidCastException. A
            // non-string id simply becomes null.
            owner = (long)value;
        } else{isValid = false;}

        if (timelineEntry.TryGetValue("created", out value)){
            timestamp = (long)value;
        } else {isValid = false;}

        if (timelineEntry.TryGetValue("payload", out value)){
            payload = value as Dictionary<string, object>;
        } else {isValid = false;}

        if (timelineEntry.TryGetValue("category", out value)){
            category = value as string;
        } else {isValid = false;}

        if (timelineEntry.TryGetValue("sub_category", out value)){
            subcategory = value as string;
        } else {isValid = false;}

        // The visibility value is only required to exist; it is never read.
        if (timelineEntry.TryGetValue ("visibility", out value)) {
        } else {
            isValid = false;
        }

        if (timelineEntry.TryGetValue("social",out value)){
            var social = value as Dictionary<string, object>;  
            if(social != null) {
                if (social.TryGetValue ("like", out value)) {
                    var like = value as Dictionary<string, object>;
                    if(like!=null && like.TryGetValue("count", out value)) {
                        // Counts arrive as longs and are narrowed to int; in the default unchecked
                        // context, a count above int.MaxValue wraps around.
                        like_count = (int)(long)value;
                    }
                }

                if (social.TryGetValue ("comment", out value)) {
                    var comment = value as Dictionary<string, object>;
                    if(comment!=null && comment.TryGetValue("count", out value)) {
                        comment_count = (int)(long)value;
                    }
                }
            }
        }

        if(timelineEntry.TryGetValue("requester",out value)){
            var requester = value as Dictionary<string, object>;
            if(requester != null){
                if(requester.TryGetValue("like",out value)){
                    requester_like = (bool)value;
                }
                if (requester.TryGetValue("comment",out value)){
                    requester_comment = (bool)value;
                }
            }                
        }

        if(timelineEntry.TryGetValue("info",out value)){
            var holder = value as Dictionary<string, object>;
            if(holder != null) {                
                // name is looked up on the entry itself, not on the info dictionary; info only has
                // to exist and be a dictionary for this lookup to run.
                if (timelineEntry.TryGetValue("name",out value)){
                    name = value as string;
                }
            }
        }

        if(isValid){
            // Falls back from category plus subcategory to category alone; for example, an
            // unrecognised subcategory under a known category still yields that category's type,
            // while an unknown category asserts and returns null.
            var feedType = ProtoFeedType.GetProtoFeedTypeByCategory(category,subcategory);
            if(feedType==null){
                //invalid type
                feedType = ProtoFeedType.GetProtoFeedTypeByCategory(category, string.Empty);
            }
            if(feedType == null) {
                BFDebug.Assert("Invalid FeedType, could not be processed");
                return null;
            }

            return new FeedMessage(owner, type, name, bfid, timestamp,
                feedType, payload, like_count, comment_count, requester_like, requester_comment, false);
        }
        else {
            BFDebug.Assert("Invalid GameFeed, could not be processed");
        }
        return null;
    }

    public void UpdateDailySocialReward() {
    }

    /// <summary>
    /// Error replies are ignored. Dictionary data goes straight to the builder sim. Null data
    /// builds a zero reward for the previous period: if the current period is 42, the sim gets
    /// reward 0 and period 41. Non-null data that is not a dictionary is ignored.
    /// </summary>
    public void ReceiveSocialRewardInfo(Response res) {
        if (!res.IsError) {
            if (res.Data != null) {
                var socialreward = res.Data as Dictionary<string, object>;
                if (socialreward != null) {
                    var sim = Anvil.BuilderSim;
                    sim.UpdateSocialReward(socialreward);
                }
            } else {
                long currentTimePeriod = FeedManager.GetCurrentTimePeriodForSocialReward(Anvil.BuilderSim);
                long rewardPeriod = currentTimePeriod - 1;

                var sim = Anvil.BuilderSim;
                Dictionary<string, object> socialReward = new Dictionary<string, object>();
                socialReward.Add("reward", 0L);
                socialReward.Add("period", rewardPeriod);
                sim.UpdateSocialReward(socialReward);
            }
        }
    }

    /// <summary>
    /// Makes share keys distinct within the process: the first share uses "ShareGameFeedCommand0",
    /// the next "ShareGameFeedCommand1". The counter is static, so Kill does not reset it, and it
    /// advances only when a command is actually sent.
    /// </summary>
    static public int ShareFeedStaticInt = 0;
    static public void ShareBuildingUpgrade(RTSBuilderSim sim, RTSBuilderObject building, string userMessage) {
        var feedType = ProtoFeedType.BuildingUpgrade.Proto as ProtoFeedType;
        // The Headquarters tag is checked before the temple family, so a headquarters building is
        // always shared as a town center upgrade.
        if (building.ProtoUnit.Tags[ProtoUnitTag.Headquarters]) {
            feedType = ProtoFeedType.TownCenterUpgrade.Proto as ProtoFeedType;
        }
        else if (building.ProtoBuilding.Family.Contains("temple")) {
            feedType = ProtoFeedType.TempleUpgrade.Proto as ProtoFeedType;
        }

        if (feedType != null) {
            if (building.AssociatedCardIdx != -1) {
                RTSCardInstanceData card = sim.CardManager.GetInstance(building.AssociatedCardIdx);
                if (card != null) {
                    // Town center upgrades are shared only for cards with three or more stars; a
                    // two-star card returns here without sending anything or advancing the
                    // counter.
                    if (feedType.Id == ProtoFeedType.TownCenterUpgrade && card.Stars <= 2) {
                        return;
                    }
                    var data = new Dictionary<string, object>();
                    // sval carries the card's proto name and lval its star count.
                    data.Add("sval", card.Proto.Name);
                    data.Add("lval", card.Stars);
                    var shareKey = "ShareGameFeedCommand" + ShareFeedStaticInt.ToString();
                    Anvil.UxManager.ProcessBuilderCommand(new ShareGameFeedCommand(feedType, userMessage, data, shareKey), null, null);
                    // The listener is registered under the same key the command was sent with, so
                    // the result can be matched back to this share.
                    ShareCommandResponseListener(shareKey);
                    ShareFeedStaticInt++;
                }
                else {
                    BFDebug.Assert("Missing associated card for building: " + building.ProtoBuilding.Name);
                }
            }
            else {
                BFDebug.Assert("No associated card for building: " + building.ProtoBuilding.Name);
            }
        }
    }

    /// <summary>
    /// A rank-up share has no text payload: sval is empty and lval holds the rank.
    /// </summary>
    static public void ShareRankUp(int playerRank, string userMessage) {
        var data = new Dictionary<string, object>();
        data.Add("sval", string.Empty);
        data.Add("lval", playerRank);
        var shareKey = "ShareGameFeedCommand" + ShareFeedStaticInt.ToString();
        Anvil.UxManager.ProcessBuilderCommand(new ShareGameFeedCommand(ProtoFeedType.RankUp.Proto as ProtoFeedType, userMessage, data, shareKey), null, null);
        ShareCommandResponseListener(shareKey);
        ShareFeedStaticInt++;
    }

    static public void ShareUnitUpgrade(RTSBuilderSim sim, ProtoId protoId, string userMessage) {
        // Uses the first card instance of that proto; if there is none, nothing is sent and the
        // counter stays unchanged.
        RTSCardInstanceData card = sim.CardManager.GetFirstInstanceofProtoID(protoId);
        if (card != null) {
            ProtoId feedTypeId = ProtoFeedType.UnitUpgrade;
            // A card at maximum stars is shared as UnitUpgradeMax instead of UnitUpgrade.
            if (card.IsMaxStars()) {
                feedTypeId = ProtoFeedType.UnitUpgradeMax;
            }
            var data = new Dictionary<string, object>();
            data.Add("sval", card.Proto.Name);
            data.Add("lval", card.Stars);
            var shareKey = "ShareGameFeedCommand" + ShareFeedStaticInt.ToString();
            Anvil.UxManager.ProcessBuilderCommand(new ShareGameFeedCommand(feedTypeId.Proto as ProtoFeedType, userMessage, data, shareKey), null, null);
            ShareCommandResponseListener(shareKey);
            ShareFeedStaticInt++;
        }
    }

    static public void ShareBattleResults(RTSBuilderSim sim, long recordId, string userMessage) {
        AttackRecord record;
        if (sim.AttackRecordManager.AttackRecords.TryGetValue(recordId, out record)) {
            // The attack record is serialized to Base64 and sent in sval with lval 0; an unknown
            // record id sends nothing.
            string replayData = record.SerializeToBase64();
            var data = new Dictionary<string, object>();
            data.Add("sval", replayData);
            data.Add("lval", 0);
            var shareKey = "ShareGameFeedCommand" + ShareFeedStaticInt.ToString();
            Anvil.UxManager.ProcessBuilderCommand(new ShareGameFeedCommand(ProtoFeedType.ReplayData.Proto as ProtoFeedType, userMessage, data, shareKey), null, null);
            ShareCommandResponseListener(shareKey);
            ShareFeedStaticInt++;
        }
    }

    static public void ShareLeaderboardRank(int rank, string userMessage) {
        var data = new Dictionary<string, object>();
        data.Add("sval", string.Empty);
        data.Add("lval", rank);
        var shareKey = "ShareGameFeedCommand" + ShareFeedStaticInt.ToString();
        Anvil.UxManager.ProcessBuilderCommand(new ShareGameFeedCommand(ProtoFeedType.LeaderboardRank.Proto as ProtoFeedType, userMessage, data, shareKey), null, null);
        ShareCommandResponseListener(shareKey);
        ShareFeedStaticInt++;
    }

    /// <summary>
    /// actionMessage travels as sval, with lval fixed at 0.
    /// </summary>
    static public void ShareFeedQuest(string actionMessage, string userMessage) {
        var data = new Dictionary<string, object>();
        data.Add("sval", actionMessage);
        data.Add("lval", 0);
        var shareKey = "ShareGameFeedCommand" + ShareFeedStaticInt.ToString();
        Anvil.UxManager.ProcessBuilderCommand(new ShareGameFeedCommand(ProtoFeedType.FeedQuest.Proto as ProtoFeedType, userMessage, data, shareKey), null, null);
        ShareCommandResponseListener(shareKey);
        ShareFeedStaticInt++;
    }

    static private void ShareCommandResponseListener(string ShareKey) {
        // Only the string result "filtered" produces a message, the profanity error box; any other
        // result is ignored.
        Anvil.Session.CommandResultCallbacks.Add(ShareKey, (obj) => {
            var filter = obj as string;
            if (filter == "filtered") {
                UIManager.Instance.ShowServerMessageBox(MessageBox.ButtonState.CheckOnly, new LocalizedString("Error"), new LocalizedString("Profanity not allowed in posts."), null, null);
            }
        });
    }
}

/// <summary>
/// Equality and hashing use BFID alone, so two Followers with the same id but different names or
/// levels count as the same entry in Contains, sets and dictionary keys.
/// </summary>
public class Follower : UserInfo, IEquatable<Follower> {
    public long Timestamp = -1;
    public bool Suggested;
    public bool FollowsUser;

    public Dictionary<string, object> Data;

    /// <summary>
    /// Copies the shown UserInfo fields except Trophies, which is set to -1; Timestamp stays -1 and
    /// Suggested and FollowsUser stay false.
    /// </summary>
    public Follower(UserInfo user) {
        Mutual = user.Mutual;
        Guild = user.Guild;
        BFID = user.BFID;
        Name = user.Name;
        Patron = user.Patron;
        Level = user.Level;
        Trophies = -1;
    }

    public Follower(long bfid, string name, long timestamp, string patron,
        int level, int trophies, bool mutual) {
        BFID = bfid;
        Name = name;
        Timestamp = timestamp;
        Patron = patron;
        Level = level;
        Trophies = trophies;
        Mutual = mutual;

        // A mutual follower is marked as following the user; a non-mutual one keeps FollowsUser
        // false.
        if (Mutual)
        {
            FollowsUser = true;
        }
    }

    /// <summary>
    /// Sets only BFID, so the result compares equal to any Follower with that id.
    /// </summary>
    public Follower(long bfid_) {
        BFID = bfid_;
    }

    /// <summary>
    /// Hashing BFID keeps the hash consistent with Equals, which compares only BFID.
    /// </summary>
    public override int GetHashCode() {
        return BFID.GetHashCode();
    }

    /// <summary>
    /// Anything that is not a Follower, including a plain UserInfo with the same BFID, compares
    /// unequal.
    /// </summary>
    public override bool Equals(object obj) {
        var other = obj as Follower;
        if (other == null) {
            return false;
        }

        return Equals(other);
    }

    public bool Equals(Follower other){
        if(other == null){
            return false;
        }

        return this.BFID.Equals(other.BFID);
    }
}
