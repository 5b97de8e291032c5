/*
 * Draws one feed message as a UI row: body text, timestamp, battle length, like icon and count,
 * and an image. Setup sends messages that carry attack records to a summary or single-attack
 * layout and returns early. For other messages it picks one Setup* helper by feed type, then puts
 * the owner's name into the body. When only the owner id is known, it fetches the name and runs
 * Setup again. The guild helpers can also change the body later, from player-info callbacks. The
 * click handlers read the stored FeedMessageData, so Setup must run first, and ClickLike changes
 * that shared message object.
 */
using EVVONEX.Anvil;
using EVVONEX.Core;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Server;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GameFeedElement : MonoBehaviour
{
    /// <summary>
    /// Copied from the message in Setup and checked by ClickLike to stop a second like. The
    /// attack-record path returns before this is set, so it keeps its earlier value there.
    /// </summary>
    public bool PlayerLiked;
    public FeedMessage FeedMessageData;
    public TextMeshProUGUI BodyText;
    public TextMeshProUGUI TimestampText;
    public TextMeshProUGUI BattleLength;
    public Image Image;
    public Image Like;
    public Sprite LikeFilled;
    public Sprite LikeEmpty;
    public TextMeshProUGUI LikesCount;
    /// <summary>
    /// Holds the replay decoded by SetupReplayData. It is cleared at the start of every
    /// non-attack-log Setup, so a reused row does not keep an older replay.
    /// </summary>
    public AttackRecord mDataAttackRecord;
    public UnityEngine.Events.UnityAction ActionOnClick;

    /// <summary>
    /// Stored so that two later uses get the same callback: the second Setup pass after a name
    /// lookup, and the replay dialog opened from ClickGameFeedElement.
    /// </summary>
    private Action _viewReplayCallback;

    public static int MAX_ENTRY_FEEDBACK = 40;

    public void Setup(FeedMessage data, Action viewReplayCallback = null) {
        FeedMessageData = data;
        _viewReplayCallback = viewReplayCallback;

        // Attack-record messages skip the feed-type dispatch, the owner-name step and the like
        // setup. More than one record shows a count; exactly one shows that attack's details. An
        // empty list falls through to normal handling.
        if (data.AttackRecords != null && data.AttackRecords.Count > 0)
        {
            if (data.AttackRecords.Count > 1)
            {
                SetupFromAttackLogs(data.AttackRecords.Count);
            }
            else
            {
                SetupFromAttackLog(data.AttackRecords[0]);
            }
            return;
        }

        PlayerLiked = FeedMessageData.PlayerLiked;
        // The icon is filled if either the simulation has already recorded a "like" response for
        // this feed id or the message says the player liked it. PlayerLiked, however, copies only
        // the message flag.
        bool feedItemHasLikeFromMe = Anvil.BuilderSim.HaveRespondedToGameFeed(FeedMessageData.Id, "like") || data.PlayerLiked;

        mDataAttackRecord = null;
        // Timestamp and battle length are blanked for regular feed items, and none of the helpers
        // below fills them again.
        TimestampText.text = string.Empty;
        BattleLength.text = string.Empty;

        if (Like != null) {
            Like.sprite = feedItemHasLikeFromMe ? LikeFilled : LikeEmpty;
        }

        // The types are checked in order and the first match wins. The UnitUpgrade,
        // ConnectionChange, guild and avenge branches also accept subcategories of their type. A
        // type that matches none leaves BodyText unchanged.
        if (data.FeedType.Id == ProtoFeedType.TownCenterUpgrade) {
            SetupTownCenterUpgrade(data);
        }
        else if (data.FeedType.Id == ProtoFeedType.SendGift) {
            SetupSocialGift(data);
        }
        else if (data.FeedType.Id == ProtoFeedType.BuildingUpgrade) {
            SetupBuildingUpgrade(data);
        }
        else if (data.FeedType.Id == ProtoFeedType.BattleResults) {
            SetupBattleResults(data);
        }
        else if (data.FeedType.Id == ProtoFeedType.RankUp) {
            SetupRankUp(data);
        }
        else if (data.FeedType.Id == ProtoFeedType.LeaderboardRank) {
            SetupLeaderboardRank(data);
        }
        else if (data.FeedType.Id == ProtoFeedType.TempleUpgrade) {
            SetupTempleUpgrade(data);
        }
        else if (data.FeedType.Id == ProtoFeedType.UnitUpgrade || data.FeedType.IsSubcategoryOf(ProtoFeedType.UnitUpgrade)) {
            SetupUnitUpgrade(data);
        }
        else if (data.FeedType.Id == ProtoFeedType.ReplayData) {
            SetupReplayData(data);
        }
        else if (data.FeedType.Id == ProtoFeedType.FeedQuest) {
            SetupFeedQuest(data);
        }
        else if (data.FeedType.Id == ProtoFeedType.ConnectionChange || data.FeedType.IsSubcategoryOf(ProtoFeedType.ConnectionChange)) {
            SetupConnectionChange(data);
        }
        else if (data.FeedType.Id == ProtoFeedType.GuildMembership || data.FeedType.IsSubcategoryOf(ProtoFeedType.GuildMembership)) {
            SetupGuildMembership(data);
        }
        else if (data.FeedType.Id == ProtoFeedType.GuildInvite || data.FeedType.IsSubcategoryOf(ProtoFeedType.GuildInvite)) {
            SetupGuildInvite(data);
        }
        else if (data.FeedType.Id == ProtoFeedType.AvengeRequest || data.FeedType.IsSubcategoryOf(ProtoFeedType.AvengeRequest)) {
            SetupAvengeRequest(data);
        }

        if (LikesCount != null) {
            LikesCount.text = data.NumLikes.ToString();
        }
        // With no name but an owner id other than -1, the player summary is fetched and Setup runs
        // again from the top with the name set. The helper then rewrites the body before the name
        // step, so the name is not added twice. With no name and an id of -1, the body gets no
        // owner name.
        if (string.IsNullOrEmpty(data.OwnerName)) {
            if (data.OwnerId != -1) {
                GuildManagerUX.Instance.GetPlayerSummaryInfo(data.OwnerId, (obj) => {
                    data.OwnerName = obj.Name;
                    Setup(data, _viewReplayCallback);
                });
            }
        }
        else {
            // A body without a {0} placeholder gets the owner name on its own line in front, e.g.
            // "<OwnerName>\nBattle Replay". A body with {0} has the name put in its place. If
            // other braces make string.Format throw, the fallback replaces only the literal {0}.
            if (!BodyText.text.Contains("{0}")) {
                BodyText.text = string.Format("{0}\n{1}", data.OwnerName, BodyText.text);
            }
            else {
                try {
                    BodyText.text = string.Format(BodyText.text, data.OwnerName);
                } catch (FormatException) {
                    BodyText.text = BodyText.text.Replace("{0}", data.OwnerName);
                }
            }
        }

        // Local item types override everything above. Their body becomes the type's fixed text,
        // which drops the owner name, and the like, count, timestamp and battle-length widgets are
        // hidden.
        if (ProtoFeedType.LocalFeedItemTypes.Contains(data.FeedType.Id)) {
            SetupForLocalItem(data.FeedType);
        }
    }

    private void SetupForLocalItem(ProtoFeedType feedType) {
        BattleLength.gameObject.SetActive(false);
        LikesCount.gameObject.SetActive(false);
        Like.gameObject.SetActive(false);
        TimestampText.gameObject.SetActive(false);

        BodyText.text = feedType.FeedItemText;
    }

    private void SetupFromAttackLogs(int totalAttacks) {
        BattleLength.gameObject.SetActive(false);
        LikesCount.gameObject.SetActive(false);
        Like.gameObject.SetActive(false);
        TimestampText.gameObject.SetActive(false);
        // Only the number of records is shown; for example, 3 records give "You were attacked 3
        // times!".
        BodyText.SetText(string.Format($"You were attacked {totalAttacks} times!"));
    }

    private void SetupFromAttackLog(AttackRecord record)
    {
        // The widgets are used for other data here: BattleLength shows how long ago the attack
        // started, and LikesCount shows the attack's duration.
        BattleLength.SetText(UIHelpers.PastTimeToString(record.StartTime));
        TimeSpan spanTime = TimeSpan.FromSeconds(record.Duration);
        // Duration is read as seconds, and minutes appear only when nonzero: 125 gives "2m 5s" and
        // 45 gives "45s".
        LikesCount.SetText(string.Format("{0}{1}s", spanTime.Minutes > 0 ? spanTime.Minutes + "m " : string.Empty, spanTime.Seconds));
        Like.gameObject.SetActive(false);
        TimestampText.gameObject.SetActive(false);

        BodyText.SetText(BattleLogItem.GetAttackLogMessage(record));
    }

    /// <summary>
    /// The "sval" payload entry names the card and "lval" gives the level. When the card and its UX
    /// proto both resolve, the friendly name replaces the raw name; otherwise the raw name is
    /// shown, and it may be empty. Unlike SetupBuildingUpgrade, this also turns the image on.
    /// </summary>
    public void SetupTownCenterUpgrade(FeedMessage data) {
        string buildingName = data.GetStringFromPayload("sval", string.Empty);
        int level = data.GetIntFromPayload("lval", 0);
        
        var protoCard = RTSData.LoadedData.GetProtoObject<ProtoCard>(buildingName);
        if(protoCard != null) {
            ProtoCardUX protoCardUX = ((ProtoRef<ProtoCardUX>)protoCard.UxId).Proto;
            if(protoCardUX != null) {
                buildingName = protoCardUX.FriendlyName;
            }
        }

        BodyText.text = string.Format("{0} Reached Level {1}", buildingName, level);
        Image.gameObject.SetActive(true);
    }

    public void SetupSocialGift(FeedMessage data) {
        object recipients = null;
        // A missing recipients key leaves the body unchanged. A list containing "guild" mentions
        // guildmates, plus friends if "friends" is also there. Any other list, including one with
        // neither value, reads as friends only.
        if (data.Payload.TryGetValue("recipients", out recipients)) {
            List<object> recipientsList = recipients as List<object>;
            if (recipientsList.Contains("guild")) {
                if (recipientsList.Contains("friends")) {
                    BodyText.text = "sent a gift to friends and guildmates";
                } else {
                    BodyText.text = "sent a gift to guildmates";
                }
            }
            else {
                BodyText.text = "sent a gift to friends";
            }
        }
    }

    public void SetupBuildingUpgrade(FeedMessage data) {
        string buildingName = data.GetStringFromPayload("sval", string.Empty);
        int level = data.GetIntFromPayload("lval", 0);

        ProtoCard protoCard = RTSData.LoadedData.GetProtoObject<ProtoCard>(buildingName);
        if (protoCard != null) {
            ProtoCardUX protoCardUX = ((ProtoRef<ProtoCardUX>)protoCard.UxId).Proto;
            if (protoCardUX != null) {
                buildingName = protoCardUX.FriendlyName;
            }
        }

        BodyText.text = string.Format("{0} Reached Level {1}", buildingName, level);
    }

    public void SetupBattleResults(FeedMessage data) {
        string buildingName = data.GetStringFromPayload("sval", string.Empty);
        int iswin = data.GetIntFromPayload("lval", 0);

        // A positive lval counts as a win. Zero or a negative value, including the default 0 when
        // lval is missing, is shown as a loss. The sval string is shown highlighted with a
        // rich-text colour tag.
        if (iswin > 0) {
            BodyText.text = string.Format("Defeated <color=#FFAC35FF>{0}</color>", buildingName);
        } else {
            BodyText.text = string.Format("Defeated by <color=#FFAC35FF>{0}</color>", buildingName);
        }
    }

    public void SetupRankUp(FeedMessage data) {
        int level = data.GetIntFromPayload("lval", 0);
        BodyText.text = string.Format("Reached Player Rank {0}", level);
    }

    public void SetupLeaderboardRank(FeedMessage data) {
        int rank = data.GetIntFromPayload("lval", 0);
        BodyText.text = string.Format("Reached Leaderboard Rank {0}", rank);
        // The sprite is set here but the image is not turned on, so it only appears if it is
        // already active.
        Image.sprite = UIManager.GetHackSpriteByName("BuildIcon_Barracks");
    }

    public void SetupTempleUpgrade(FeedMessage data) {
        string buildingName = data.GetStringFromPayload("sval", string.Empty);
        int level = data.GetIntFromPayload("lval", 0);

        ProtoCard protoCard = RTSData.LoadedData.GetProtoObject<ProtoCard>(buildingName);
        if (protoCard != null) {
            ProtoCardUX protoCardUX = ((ProtoRef<ProtoCardUX>)protoCard.UxId).Proto;
            if (protoCardUX != null) {
                buildingName = protoCardUX.FriendlyName;
            }
        }

        BodyText.text = string.Format("{0} Reached Level {1}", buildingName, level);
        Image.gameObject.SetActive(true);
    }

    /// <summary>
    /// The training icon is used when it is set, and the general icon otherwise. The image is
    /// turned on only when the UX proto resolves.
    /// </summary>
    public void SetupUnitUpgrade(FeedMessage data) {
        string unitName = data.GetStringFromPayload("sval", string.Empty);
        int level = data.GetIntFromPayload("lval", 0);

        ProtoCard protoCard = RTSData.LoadedData.GetProtoObject<ProtoCard>(unitName);
        if (protoCard != null) {
            ProtoCardUX protoCardUX = ((ProtoRef<ProtoCardUX>)protoCard.UxId).Proto;
            if (protoCardUX != null) {
                unitName = protoCardUX.FriendlyName;
                Sprite icon = null;
                if (!string.IsNullOrEmpty(protoCardUX.TrainingIcon)) {
                    icon = UIManager.GetHackSpriteByName(protoCardUX.TrainingIcon);
                }
                else {
                    icon = UIManager.GetHackSpriteByName(protoCardUX.Icon);
                }
                Image.sprite = icon;
                Image.gameObject.SetActive(true);
            }
        }

        // Level 1 is worded as an unlock and any other level as reaching that level. A missing
        // lval gives 0, which shows as "Reached Level 0".
        if (level == 1) {
            BodyText.text = string.Format("{0} Unlocked", unitName);
        } else {
            BodyText.text = string.Format("{0} Reached Level {1}", unitName, level);
        }
    }

    public void SetupReplayData(FeedMessage data) {
        string base64RLE = data.GetStringFromPayload("sval", string.Empty);

        // "sval" carries a base64 attack record. If decoding fails, an assertion is raised with
        // the exception, the body reports the replay as unavailable, and the replay status update
        // is skipped.
        try {
            mDataAttackRecord = AttackRecord.SerializeFromBase64(base64RLE);
        } catch(Exception e) {
            BFDebug.AssertWithException("Invalid attack record received", e);
            BodyText.text = "Battle Replay unavailable";
            return;
        }

        // The decoded record is passed to the session as a one-element list.
        Anvil.Session.UpdateReplayStatus(new List<AttackRecord>() { mDataAttackRecord });

        BodyText.text = "Battle Replay";
    }

    public void SetupFeedQuest(FeedMessage data) {
        if(data == null || BodyText == null) {
            return;
        }

        string text = data.GetStringFromPayload("sval", string.Empty);
        if(text == null) {
            text = string.Empty;
        }

        // Concatenate feed item quest text with any OwnerName due to string format in Setup
        BodyText.text = text;
    }

    public void SetupConnectionChange(FeedMessage data) {
        BodyText.text = data.FeedType.FeedItemText;
    }

    /// <summary>
    /// The type's FeedItemText is a format string whose {0} gets a player name. The name comes from
    /// the first source found: user.name, then user.bfid looked up in the player-info cache, then
    /// the payload's bfid from the same cache. If none is found, a notification is registered that
    /// formats the text when the info arrives, and a fetch is requested.
    /// </summary>
    public void SetupGuildMembership(FeedMessage data) {
        BodyText.text = data.FeedType.FeedItemText;
        long bfid = -1;

        object obj;
        if(data.Payload.TryGetValue("user", out obj)) {
            var userInfo = obj as Dictionary<string, object>;
            if(userInfo != null) {
                if(userInfo.TryGetValue("name", out obj)) {
                    string name = obj as string;
                    BodyText.text = string.Format(BodyText.text, name);
                } else if(userInfo.TryGetValue("bfid", out obj)) {
                    // This unboxing cast needs the value to be boxed as a long; a boxed int would
                    // throw InvalidCastException.
                    bfid = (long) obj;

                    UserInfo cachedUserInfo = PlayerInfoManagerUX.Instance.GetInfo(bfid);
                    if(cachedUserInfo != null) {
                        BodyText.text = string.Format(BodyText.text, cachedUserInfo.Name);
                        return;
                    }

                    PlayerInfoManagerUX.Instance.RequestNotification(bfid, (a) => {
                        // A destroyed Unity component compares equal to null, so a row torn down
                        // before the info arrives is left alone.
                        if(BodyText == null) {
                            return;
                        }
                        BodyText.text = string.Format(BodyText.text, a.Name);
                    });
                    PlayerInfoManagerUX.Instance.GetNeededPlayerInfo(new List<long> { bfid });
                }
            } else {
                PlayerInfoManagerUX.Instance.RequestNotification(bfid, (a) => {
                    if(BodyText == null) {
                        return;
                    }
                    BodyText.text = string.Format(BodyText.text, a.Name);
                });
                PlayerInfoManagerUX.Instance.GetNeededPlayerInfo(new List<long> { bfid });
            }
        }
        else if(data.Payload.TryGetValue("bfid", out obj)) {
            bfid = (long) obj;

            UserInfo cachedUserInfo = PlayerInfoManagerUX.Instance.GetInfo(bfid);
            if(cachedUserInfo != null) {
                BodyText.text = string.Format(BodyText.text, cachedUserInfo.Name);
                return;
            }

            PlayerInfoManagerUX.Instance.RequestNotification(bfid, (a) => {
                if(BodyText == null) {
                    return;
                }
                BodyText.text = string.Format(BodyText.text, a.Name);
            });
            PlayerInfoManagerUX.Instance.GetNeededPlayerInfo(new List<long> { bfid });
        }
    }

    /// <summary>
    /// Follows the same name lookup as SetupGuildMembership, with one extra case below for "from"
    /// and "to" player ids.
    /// </summary>
    public void SetupGuildInvite(FeedMessage data) {
        BodyText.text = data.FeedType.FeedItemText;
        long bfid = -1;

        object obj;
        if(data.Payload.TryGetValue("user", out obj)) {
            var userInfo = obj as Dictionary<string, object>;
            if(userInfo != null) {
                if(userInfo.TryGetValue("name", out obj)) {
                    string name = obj as string;
                    BodyText.text = string.Format(BodyText.text, name);
                } else if(userInfo.TryGetValue("bfid", out obj)) {
                    bfid = (long) obj;

                    UserInfo cachedUserInfo = PlayerInfoManagerUX.Instance.GetInfo(bfid);
                    if(cachedUserInfo != null) {
                        BodyText.text = string.Format(BodyText.text, cachedUserInfo.Name);
                        return;
                    }

                    PlayerInfoManagerUX.Instance.RequestNotification(bfid, (a) => {
                        if(BodyText == null) {
                            return;
                        }
                        BodyText.text = string.Format(BodyText.text, a.Name);
                    });
                    PlayerInfoManagerUX.Instance.GetNeededPlayerInfo(new List<long> { bfid });
                }
            } else {
                PlayerInfoManagerUX.Instance.RequestNotification(bfid, (a) => {
                    if(BodyText == null) {
                        return;
                    }
                    BodyText.text = string.Format(BodyText.text, a.Name);
                });
                PlayerInfoManagerUX.Instance.GetNeededPlayerInfo(new List<long> { bfid });
            }
        }
        else if(data.Payload.TryGetValue("bfid", out obj)) {
            bfid = (long) obj;

            UserInfo cachedUserInfo = PlayerInfoManagerUX.Instance.GetInfo(bfid);
            if(cachedUserInfo != null) {
                BodyText.text = string.Format(BodyText.text, cachedUserInfo.Name);
                return;
            }

            PlayerInfoManagerUX.Instance.RequestNotification(bfid, (a) => {
                if(BodyText == null) {
                    return;
                }
                BodyText.text = string.Format(BodyText.text, a.Name);
            });
            PlayerInfoManagerUX.Instance.GetNeededPlayerInfo(new List<long> { bfid });
        }
        else if(data.Payload.TryGetValue("from", out obj)) {
            bfid = (long) obj;
            if(data.Payload.TryGetValue("to", out obj)) {
                long to = (long) obj;

                PlayerInfoManagerUX.Instance.GetNeededPlayerInfo(new List<long> { bfid, to }, (a) => {
                    if(BodyText == null) {
                        return;
                    }
                    BodyText.text = string.Format(BodyText.text, a[0].Name, a[1].Name);
                });
            }
        }
    }

    /// <summary>
    /// Only AR_UnAvenged asks for revenge. Every other type that reaches here, matched in Setup
    /// through IsSubcategoryOf AvengeRequest, is worded as already avenged. A missing attacker_name
    /// leaves an empty name in the sentence.
    /// </summary>
    private void SetupAvengeRequest(FeedMessage data) {
        string aggressorName = data.GetStringFromPayload("attacker_name", string.Empty);

        if (data.FeedType.Id == ProtoFeedType.AR_UnAvenged) {
            BodyText.text = string.Format("My town was attacked by {0}!  Avenge my loss!", aggressorName);
        } else {
            BodyText.text = string.Format("My town was attacked by {0}, but I have been avenged!", aggressorName);
        }
    }

    public void ClickGameFeedElement() {
        // If the feed type is tied to a quest that is not yet completed, the quest command runs
        // only when CanExecute allows it; the list of failures it fills is discarded.
        if (FeedMessageData.FeedType.ShowOnQuest.IsNotNull && !Anvil.BuilderSim.QuestManager.IsQuestCompleted(FeedMessageData.FeedType.ShowOnQuest)) {
            var retFailCommands = new List<string>();
            InitiateGameFeedQuestCommand questCommand = new InitiateGameFeedQuestCommand(FeedMessageData.FeedType);
            if (questCommand.CanExecute(Anvil.BuilderSim, retFailCommands)) {
                Anvil.UxManager.ProcessBuilderCommand(questCommand);
            }
        }

        // Any message with an attack-record list, even an empty one, opens the social log tab.
        // Otherwise, replay and unavenged-attack messages open the replay dialog, flagged as
        // avenge only for AR_UnAvenged. All other types open nothing.
        if (FeedMessageData.AttackRecords != null)
        {
            UIManager.Instance.PushDialog<SocialDialog>(new SocialDialog.SetupState() { Tab = SocialDialog.Tab.Log });
        }
        else if (FeedMessageData.FeedType.Id == ProtoFeedType.ReplayData || FeedMessageData.FeedType.Id == ProtoFeedType.AR_UnAvenged) {
            UIManager.Instance.PushDialog<ViewReplayDialog>(
                new ViewReplayDialog.SetupState() {
                    FeedMessage = FeedMessageData,
                    ViewReplayCallback = _viewReplayCallback,
                    IsAvenge = FeedMessageData.FeedType.Id == ProtoFeedType.AR_UnAvenged
                }
            );
        }
    }

    public void ClickLike() 
    {
        // The validity check comes first, so own posts and expired posts always get a fly-off
        // explaining why, even if already liked. The message tells the player's own post apart
        // from one that is too old by comparing the owner with the player's BFID.
        if (!IsValidForFeedback()) {
            if (FeedMessageData.OwnerId == Anvil.BuilderSim.Player.BFID) {
                UIManager.FlyOffInstance.PushFlyOff(UIManager.Instance.TopDialog, new FlyOff.FlyOffObject() {
                    uiSpace = true,
                    parent = Like.GetComponent<RectTransform>(),
                    StartingPos = Like.transform.position,
                    text = "Can't like own post",
                    type = FlyOff.FlyOffType.textonly,
                });
            } else {
                UIManager.FlyOffInstance.PushFlyOff(UIManager.Instance.TopDialog, new FlyOff.FlyOffObject() {
                    uiSpace = true,
                    parent = Like.GetComponent<RectTransform>(),
                    StartingPos = Like.transform.position,
                    text = "Message too old to be liked",
                    type = FlyOff.FlyOffType.textonly,
                });
            }
        } else if (PlayerLiked) {
            // do nothing
        } else {
            // A new like updates the local flag, the shared message, the icon and the count
            // straight away, with no reply needed. It also sends a "like" feedback carrying the
            // message's id, owner, timestamp and type.
            PlayerLiked = true;
            FeedMessageData.PlayerLiked = true;
            Like.sprite = LikeFilled;
            Anvil.Session.SendFeedback(FeedMessageData.Id, FeedMessageData.OwnerId, FeedMessageData.Timestamp, false, "like", FeedMessageData.FeedType, string.Empty, null);
            FeedMessageData.NumLikes++;
            LikesCount.text = FeedMessageData.NumLikes.ToString();
        }
    }

    public void PlayerInteractionMenu() {
        if (FeedMessageData.OwnerId == Anvil.Session.BFID || FeedMessageData.OwnerId == -1) {
            return;
        }
    }

    /// <summary>
    /// Feedback is refused on the player's own posts and on posts whose timestamp is not later than
    /// now minus FEED_LIFETIME, both in Unix milliseconds. For example, with now at 1,000,000 and a
    /// lifetime of 100,000, the cutoff is 900,000: a post at 900,001 is valid, and one at exactly
    /// 900,000 is not.
    /// </summary>
    public bool IsValidForFeedback() {
        if (FeedMessageData.OwnerId == Anvil.BuilderSim.Player.BFID) {
            return false;
        }
        long cutoffTime = Anvil.BuilderSim.Now.ToMillisecondsSinceUnixEpoch() - FeedManager.FEED_LIFETIME;
        return FeedMessageData.Timestamp > cutoffTime;
    }
}

/// <summary>
/// Holds a gift row's count text and image, with no behaviour of its own.
/// </summary>
public class GiftItem : MonoBehaviour {
    public TextMeshProUGUI Count;
    public Image Image;
}
