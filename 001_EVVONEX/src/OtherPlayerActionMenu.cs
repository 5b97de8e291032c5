/*
 * Builds and drives the action menu shown for another player: follow or friend, message, visit
 * their town, view profile, and guild invite, kick, promote and leadership transfer. Setup
 * receives an OtherUserData that is stored in setupData, and every handler reads the target's ID
 * and name from it. Button visibility comes from the local follow state and from comparing guild
 * ranks, and OnFocused recomputes it whenever the dialog regains focus. Server work goes through
 * Anvil.Session or GuildManagerUX, usually behind a ConnectingDialog, and the response handlers
 * update the labels. Visiting a town decodes the target's builder data, starts a battle view of
 * it, and registers a return action that rebuilds the earlier dialog stack and reopens this menu.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.Server;
using EVVONEX.UX.RTS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class OtherPlayerActionMenu : DialogBase
{
    public TextMeshProUGUI UserNameText;

    public TextMeshProUGUI FollowAction;

    public Color ButtonActiveColor;

    public Color ButtonInactiveColor;

    public GameObject KickButton;

    public GameObject MessageButton;

    public GameObject InviteButton;

    public TextMeshProUGUI InviteText;

    public GameObject PromoteButton;

    public TextMeshProUGUI PromoteText;

    public GameObject MakeGuildmasterButton;

    /// <summary>
    /// Copied from the state passed to Setup.
    /// </summary>
    public OpponentBuilderData builderData;

    /// <summary>
    /// Target player state read by every handler; it stays a default struct, with otherBFID 0,
    /// until Setup runs, so Setup must come first.
    /// </summary>
    private OtherUserData setupData;

    /// <summary>
    /// The state must be a boxed OtherUserData, or the cast throws InvalidCastException; all
    /// optional buttons are hidden first and then revealed case by case, and the callback runs only
    /// after the UI is set.
    /// </summary>
    public override void Setup(object state, Action callback)
    {
        setupData = (OtherUserData)state;
        builderData = setupData.builderData;
        UserNameText.text = setupData.otherUserName;
        MessageButton.SetActive(value: false);
        InviteButton.SetActive(value: false);
        PromoteButton.SetActive(value: false);
        MakeGuildmasterButton.SetActive(value: false);
        KickButton.SetActive(value: false);
        // Label mapping: following and mutual gives UNFRIEND, following only gives UNFOLLOW,
        // mutual but not followed gives FRIEND, otherwise FOLLOW; messaging opens only for friends
        // here.
        if (FollowerManagerUX.Instance.IsFollowing(setupData.otherBFID))
        {
            if (setupData.mutual)
            {
                FollowAction.text = "UNFRIEND";
                MessageButton.SetActive(value: true);
            }
            else
            {
                FollowAction.text = "UNFOLLOW";
            }
        }
        else if (setupData.mutual)
        {
            FollowAction.text = "FRIEND";
        }
        else
        {
            FollowAction.text = "FOLLOW";
        }
        // Guildmates can also be messaged even when they are not friends.
        if (GuildManagerUX.Instance.CurrentGuild != null && GuildManagerUX.Instance.CurrentGuild.ContainsMember(setupData.otherBFID))
        {
            MessageButton.SetActive(value: true);
        }
        // Guild controls appear only after GuildManagerUX has finished its initial load and the
        // local player belongs to a guild.
        if (GuildManagerUX.Instance.InitialDone && GuildManagerUX.Instance.CurrentGuild != null)
        {
            Guild.MemberType guildMemberRank = GuildManagerUX.Instance.GetGuildMemberRank(setupData.otherBFID);
            if (guildMemberRank != Guild.MemberType.None)
            {
                InviteButton.SetActive(value: false);
                // Ranks are compared by their underlying enum values, so a kick is offered only
                // when the local player's rank value is smaller than the target's; this depends on
                // the order in which Guild.MemberType declares its ranks.
                if ((int)GuildManagerUX.Instance.Player.Rank < (int)guildMemberRank)
                {
                    KickButton.SetActive(value: true);
                }
                // Only the Leader may promote, demote or hand over leadership; an Officer target
                // turns the promote label into DEMOTE.
                if (GuildManagerUX.Instance.Player.Rank == Guild.MemberType.Leader)
                {
                    PromoteButton.SetActive(value: true);
                    if (guildMemberRank == Guild.MemberType.Officer)
                    {
                        PromoteText.text = "DEMOTE";
                    }
                    MakeGuildmasterButton.SetActive(value: true);
                }
            }
            else
            {
                // Target is outside the guild: the invite button shows, and it reads DISINVITE
                // only for a Leader or Officer when an invite to this user is already pending.
                InviteButton.SetActive(value: true);
                if (GuildManagerUX.Instance.Player.Rank == Guild.MemberType.Leader || GuildManagerUX.Instance.Player.Rank == Guild.MemberType.Officer)
                {
                    if (GuildManagerUX.Instance.IsUserInvited(setupData.otherBFID))
                    {
                        InviteText.text = "DISINVITE";
                    }
                }
            }
        }
        callback?.Invoke();
    }

    /// <summary>
    /// The ConnectingDialog pushed here is popped first thing in ViewTownResponse, whatever the
    /// outcome.
    /// </summary>
    public void OnClickVisit()
    {
        UIManager.Instance.PushDialog<ConnectingDialog>();
        Anvil.Session.GetTownUserInfoByBFID(setupData.otherBFID, ViewTownResponse);
    }

    public void OnClickViewDeck()
    {
    }

    /// <summary>
    /// Expects Data to be a list holding exactly one dictionary whose "data" entry is a Base64
    /// serialized builder; an error response, a wrong count, a decode exception or a missing key
    /// each end in a message box instead of a town view.
    /// </summary>
    public void ViewTownResponse(Response res)
    {
        UIManager.Instance.PopDialog<ConnectingDialog>();
        List<object> list = res.Data as List<object>;
        if (res.IsError)
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Failed to get user info", res.ErrorMessage);
        }
        else
        {
            if (list == null || list.Count != 1)
            {
                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Failed to get user info", "Bad response from server (user no longer exists?)");
                return;
            }
            // Throws InvalidCastException if the single element is not a string-keyed dictionary.
            Dictionary<string, object> obj = (Dictionary<string, object>)list[0];
            object value = null;
            OpponentBuilderData otherPlayerBuilder = null;
            if (obj.TryGetValue("data", out value))
            {
                try
                {
                    otherPlayerBuilder = OpponentBuilderData.Base64DecodeAndDeserialize((string)value, Anvil.BuilderSim);
                }
                catch (Exception e)
                {
                    UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Failed to get user info", e.Message);
                    return;
                }
            }
            if (otherPlayerBuilder != null)
            {
                // The dialog that was on top is captured into locals now, because those dialogs
                // are gone once the town loads; the closure below uses the copies to rebuild them.
                SocialDialog topDialog = UIManager.Instance.GetTopDialog<SocialDialog>();
                bool socialDialogOnStack = topDialog != null;
                SocialDialog.Tab tabOpen = ((topDialog != null) ? topDialog.CurrentTab : SocialDialog.Tab.Friends);
                FeedElementViewDialog topDialog2 = UIManager.Instance.GetTopDialog<FeedElementViewDialog>();
                FeedMessage feedDialogOnStack = ((topDialog2 == null) ? null : topDialog2.Element.FeedMessageData);
                // Runs when the player leaves the town view: it pops every WorldMapDialog, then
                // re-pushes the social dialog on its former tab, or else the feed element view,
                // and finally this menu with the same setupData, dropping the load screen after
                // 0.5 seconds. The social dialog takes priority when both were on top.
                Anvil.UxManager.ReturnAction = delegate
                {
                    UIManager.Instance.DialogNameToPopLoadScreen = "OtherPlayerActionMenu";
                    while (UIManager.Instance.IsDialogOnStack<WorldMapDialog>())
                    {
                        UIManager.Instance.PopDialog<WorldMapDialog>();
                    }
                    if (socialDialogOnStack)
                    {
                        UIManager.Instance.PushDialog<SocialDialog>(new SocialDialog.SetupState
                        {
                            Tab = tabOpen
                        }, delegate
                        {
                            UIManager.Instance.PushDialog<OtherPlayerActionMenu>(setupData, delegate
                            {
                                UIManager.Instance.PopLoadScreen(0.5f);
                            });
                        });
                    }
                    else if (feedDialogOnStack != null)
                    {
                        UIManager.Instance.PushDialog<FeedElementViewDialog>(feedDialogOnStack, delegate
                        {
                            UIManager.Instance.PushDialog<OtherPlayerActionMenu>(setupData, delegate
                            {
                                UIManager.Instance.PopLoadScreen(0.5f);
                            });
                        });
                    }
                    else
                    {
                        UIManager.Instance.PushDialog<OtherPlayerActionMenu>(setupData, delegate
                        {
                            UIManager.Instance.PopLoadScreen(0.5f);
                        });
                    }
                };
                // Inside the load screen the builder overlay is removed and a PvP battle is
                // generated from the local sim, the target's decoded builder and the local army.
                UIManager.Instance.PushLoadScreenWithCallback(delegate
                {
                    UIManager.Instance.PopDialog<BuilderOverlay>();
                    Anvil.UxManager.StartBattle(GeneratedBattle.CreatePvp(Anvil.BuilderSim, null, otherPlayerBuilder, Anvil.BuilderSim.Army, 0, true, true), true, false);
                }, "Loading Town", 0.5f);
            }
            else
            {
                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Unable To View", "Error, could not show town");
            }
        }
    }

    /// <summary>
    /// Unlike Setup, each guild control is set explicitly both on and off and each label is
    /// rewritten, so results of kick, promote or invite show when focus returns. MessageButton is
    /// left as Setup set it, and without a loaded guild only the invite button is hidden.
    /// </summary>
    public override void OnFocused()
    {
        UserNameText.text = setupData.otherUserName;
        if (FollowerManagerUX.Instance.IsFollowing(setupData.otherBFID))
        {
            if (setupData.mutual)
            {
                FollowAction.text = "UNFRIEND";
            }
            else
            {
                FollowAction.text = "UNFOLLOW";
            }
        }
        else if (setupData.mutual)
        {
            FollowAction.text = "FRIEND";
        }
        else
        {
            FollowAction.text = "FOLLOW";
        }
        if (GuildManagerUX.Instance.InitialDone && GuildManagerUX.Instance.CurrentGuild != null)
        {
            Guild.MemberType guildMemberRank = GuildManagerUX.Instance.GetGuildMemberRank(setupData.otherBFID);
            if (guildMemberRank != Guild.MemberType.None)
            {
                InviteButton.SetActive(value: false);
                if ((int)GuildManagerUX.Instance.Player.Rank < (int)guildMemberRank)
                {
                    KickButton.SetActive(value: true);
                }
                else
                {
                    KickButton.SetActive(value: false);
                }
                if (GuildManagerUX.Instance.Player.Rank == Guild.MemberType.Leader)
                {
                    PromoteButton.SetActive(value: true);
                    if (guildMemberRank == Guild.MemberType.Officer)
                    {
                        PromoteText.text = "DEMOTE";
                    }
                    else
                    {
                        PromoteText.text = "PROMOTE";
                    }
                    MakeGuildmasterButton.SetActive(value: true);
                }
                else
                {
                    PromoteButton.SetActive(value: false);
                    MakeGuildmasterButton.SetActive(value: false);
                }
            }
            else
            {
                KickButton.SetActive(value: false);
                PromoteButton.SetActive(value: false);
                MakeGuildmasterButton.SetActive(value: false);
                InviteButton.SetActive(value: true);
                if (GuildManagerUX.Instance.Player.Rank == Guild.MemberType.Leader || GuildManagerUX.Instance.Player.Rank == Guild.MemberType.Officer)
                {
                    if (GuildManagerUX.Instance.IsUserInvited(setupData.otherBFID))
                    {
                        InviteText.text = "DISINVITE";
                    }
                    else
                    {
                        InviteText.text = "INVITE to GUILD";
                    }
                }
            }
        }
        else
        {
            InviteButton.SetActive(value: false);
        }
        base.OnFocused();
    }

    /// <summary>
    /// PopToDialog returns an existing SocialDialog, which then opens a new mail to this user; when
    /// it returns null, a new SocialDialog is pushed on the Mail tab with the same user.
    /// </summary>
    public void StartSendMail()
    {
        UserInfo user = new UserInfo
        {
            BFID = setupData.otherBFID,
            Name = setupData.otherUserName,
            Level = setupData.level,
            Mutual = setupData.mutual,
            Patron = setupData.patron,
            Trophies = setupData.trophies
        };
        SocialDialog socialDialog = UIManager.Instance.PopToDialog<SocialDialog>();
        if (socialDialog != null)
        {
            socialDialog.OnMailClickOpenForNew(user);
        }
        else
        {
            UIManager.Instance.PushDialog<SocialDialog>(new SocialDialog.SetupState
            {
                Tab = SocialDialog.Tab.Mail,
                User = user
            });
        }
    }

    /// <summary>
    /// The action is chosen from the target's current rank, not from the button label: Member is
    /// promoted, Officer is demoted, and any other rank does nothing and shows no ConnectingDialog.
    /// </summary>
    public void OnClickPromote()
    {
        Guild.MemberType guildMemberRank = GuildManagerUX.Instance.GetGuildMemberRank(setupData.otherBFID);
        if (guildMemberRank == Guild.MemberType.Member)
        {
            UIManager.Instance.PushDialog<ConnectingDialog>();
            GuildManagerUX.Instance.Promote(setupData.otherBFID);
        }
        else if (guildMemberRank == Guild.MemberType.Officer)
        {
            UIManager.Instance.PushDialog<ConnectingDialog>();
            GuildManagerUX.Instance.Demote(setupData.otherBFID);
        }
    }

    /// <summary>
    /// Shares OnClickInvite, which decides between inviting and withdrawing from the current invite
    /// state.
    /// </summary>
    public void OnClickDisinvite()
    {
        OnClickInvite();
    }

    /// <summary>
    /// Same reuse-or-push pattern as StartSendMail, opening the target's profile instead.
    /// </summary>
    public void OnClickViewProfile()
    {
        SocialDialog socialDialog = UIManager.Instance.PopToDialog<SocialDialog>();
        if (socialDialog != null)
        {
            socialDialog.SwitchTab(SocialDialog.Tab.Profile, true);
            socialDialog.SetupProfile(UserInfo.CreateFrom(setupData.otherBFID, setupData.otherUserName, setupData.level, setupData.trophies, setupData.patron, setupData.mutual));
        }
        else
        {
            UIManager.Instance.PushDialog<SocialDialog>(new SocialDialog.SetupState
            {
                Tab = SocialDialog.Tab.Profile,
                User = UserInfo.CreateFrom(setupData.otherBFID, setupData.otherUserName, setupData.level, setupData.trophies, setupData.patron, setupData.mutual)
            });
        }
    }

    /// <summary>
    /// The leadership transfer is requested only from the YES callback of the confirmation box.
    /// </summary>
    public void OnClickMakeGuildMaster()
    {
        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckAndX, "Are you Sure?", "Make this user the Leader? This will demote you to an Officer.", "YES", "NO", delegate
        {
            UIManager.Instance.PushDialog<ConnectingDialog>();
            GuildManagerUX.Instance.MakeGuildmaster(setupData.otherBFID);
        });
    }

    public void OnClickKick()
    {
        UIManager.Instance.PushDialog<ConnectingDialog>();
        GuildManagerUX.Instance.KickFromGuild(setupData.otherBFID);
    }

    /// <summary>
    /// Toggles on the pending-invite state: withdrawal goes through GuildManagerUX with a bool
    /// callback, while a new invite goes through the session with the ID as a string and is
    /// answered by InviteResponse.
    /// </summary>
    public void OnClickInvite()
    {
        if (GuildManagerUX.Instance.IsUserInvited(setupData.otherBFID))
        {
            UIManager.Instance.PushDialog<ConnectingDialog>();
            GuildManagerUX.Instance.Disinvite(setupData.otherBFID, UninviteResponse);
        }
        else
        {
            Anvil.Session.InviteToGuild(setupData.otherBFID.ToString(), setupData.otherUserName, InviteResponse);
            UIManager.Instance.PushDialog<ConnectingDialog>();
        }
    }

    private void UninviteResponse(bool success)
    {
        if (success)
        {
            InviteText.text = "Uninvite from Guild";
        }
    }

    /// <summary>
    /// On success the label becomes DISINVITE and the invite is added to the local guild's invite
    /// list, with the local session as sender, so later IsUserInvited checks in this menu can see
    /// it.
    /// </summary>
    public void InviteResponse(Response res)
    {
        UIManager.Instance.PopDialog<ConnectingDialog>();
        if (res.IsError)
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Could Not Invite", res.ErrorMessage);
            return;
        }
        InviteText.text = "DISINVITE";
        GuildManagerUX.Instance.CurrentGuild.GuildInvites.Add(new Guild.GuildInvite
        {
            ToBFID = setupData.otherBFID,
            ToName = setupData.otherUserName,
            FromBFID = Anvil.Session.BFID
        });
    }

    /// <summary>
    /// Chooses the action from the local following list, not from the label text.
    /// </summary>
    public void PerformFollowAction()
    {
        if (FollowerManagerUX.Instance.IsFollowing(setupData.otherBFID))
        {
            Unfollow();
        }
        else
        {
            Follow();
        }
    }

    /// <summary>
    /// Both the follower total and the following count must be below ConnectionSlots; with 10 slots
    /// and 10 already followed, the limit message is shown. The local list and label are updated
    /// before the server replies, and ConnectionsUpdated is raised on every path.
    /// </summary>
    public void Follow()
    {
        int connectionSlots = Anvil.BuilderSim.ConnectionSlots;
        if (FollowerManagerUX.Instance.TotalFollowers < connectionSlots && FollowerManagerUX.Instance.Following.Count < connectionSlots)
        {
            if (!FollowerManagerUX.Instance.IsFollowing(setupData.otherBFID))
            {
                Anvil.Session.FollowUser(setupData.otherBFID, FollowResponse);
                FollowerManagerUX.Instance.AddFollowing(UserInfo.CreateFrom(setupData.otherBFID, setupData.otherUserName, setupData.level, setupData.trophies, setupData.patron, setupData.mutual), false);
                if (setupData.mutual)
                {
                    FollowAction.text = "UNFRIEND";
                }
                else
                {
                    FollowAction.text = "UNFOLLOW";
                }
            }
            else if (setupData.mutual)
            {
                FollowAction.text = "UNFRIEND";
            }
            else
            {
                FollowAction.text = "UNFOLLOW";
            }
        }
        else
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Unable to Follow", "Following limit reached: " + connectionSlots);
        }
        Anvil.ActiveUX.RaiseEvent(RTSBaseModeUX.RTSUXEventType.ConnectionsUpdated);
    }

    /// <summary>
    /// Also optimistic: the request is sent, the label reset and the local entry removed without
    /// waiting for UnfollowResponse.
    /// </summary>
    public void Unfollow()
    {
        Anvil.Session.UnfollowUser(setupData.otherBFID, UnfollowResponse);
        if (setupData.mutual)
        {
            FollowAction.text = "FRIEND";
        }
        else
        {
            FollowAction.text = "FOLLOW";
        }
        if (!FollowerManagerUX.Instance.IsFollowing(setupData.otherBFID))
        {
            if (setupData.mutual)
            {
                FollowAction.text = "FRIEND";
            }
            else
            {
                FollowAction.text = "FOLLOW";
            }
        }
        FollowerManagerUX.Instance.RemoveFollowing(setupData.otherBFID);
        Anvil.ActiveUX.RaiseEvent(RTSBaseModeUX.RTSUXEventType.ConnectionsUpdated);
    }

    /// <summary>
    /// Success needs no work because Follow already updated the UI; on error the label is
    /// re-derived from the local following state.
    /// </summary>
    public void FollowResponse(Response res)
    {
        if (!res.IsError)
        {
            return;
        }
        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckAndX, "Error trying to follow", res.Error.ToString());
        if (FollowerManagerUX.Instance.IsFollowing(setupData.otherBFID))
        {
            if (setupData.mutual)
            {
                FollowAction.text = "UNFRIEND";
            }
            else
            {
                FollowAction.text = "UNFOLLOW";
            }
        }
        else if (setupData.mutual)
        {
            FollowAction.text = "FRIEND";
        }
        else
        {
            FollowAction.text = "FOLLOW";
        }
    }

    /// <summary>
    /// Mirrors FollowResponse for unfollow errors.
    /// </summary>
    public void UnfollowResponse(Response res)
    {
        if (!res.IsError)
        {
            return;
        }
        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckAndX, "Error trying to unfollow", res.Error.ToString());
        if (FollowerManagerUX.Instance.IsFollowing(setupData.otherBFID))
        {
            if (setupData.mutual)
            {
                FollowAction.text = "UNFRIEND";
            }
            else
            {
                FollowAction.text = "UNFOLLOW";
            }
        }
        else if (setupData.mutual)
        {
            FollowAction.text = "FRIEND";
        }
        else
        {
            FollowAction.text = "FOLLOW";
        }
    }

    /// <summary>
    /// Value type passed as the dialog state to Setup and pushed again by the town return action,
    /// so each push carries its own copy.
    /// </summary>
    public struct OtherUserData
    {
        public long otherBFID;

        public string otherUserName;

        public string patron;

        public int level;

        public string GuildName;

        public int trophies;

        public OpponentBuilderData builderData;

        public List<BattleCardData> battleCards;

        public bool mutual;
    }
}
