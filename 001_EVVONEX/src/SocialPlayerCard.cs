/*
 * Fills one card in a social list from a UserInfo and handles the card's two click actions.
 * Followers also get their patron, guild and last-online time, and guild members get their rank.
 * Setup stores the user, and OnClick and OnClickMessage read that stored user, so Setup must run
 * before either click handler.
 */
using EVVONEX.PELMEVEL.RTS;
using TMPro;
using UnityEngine;
using Anvil = EVVONEX.Anvil;

public class SocialPlayerCard : MonoBehaviour
{
    public RectTransform RectTransform;
    public TextMeshProUGUI NameText;
    public TextMeshProUGUI GodText;
    public TextMeshProUGUI LevelText;

    [Header("Friends")] public TextMeshProUGUI FriendGuildLabel;
    public TextMeshProUGUI FriendLastOnlineLabel;
    public TextMeshProUGUI InviteToGuildLabel;

    private UserInfo _user;

    public void Setup(UserInfo user, System.Action<long, bool> socialCardSelected)
    {
        _user = user;

        LevelText.text = user.Level.ToString();
        NameText.text = user.Name;

        if (user is Follower)
        {
            GodText.text = user.Patron;
            FriendGuildLabel.text = user.Guild ?? string.Empty;
            // The label keeps this text when the timestamp is -1 or lower.
            FriendLastOnlineLabel.text = "dunno";
            var timestamp = (user as Follower).Timestamp;
            if (timestamp > -1)
            {
                // The DateTime(long) constructor reads the value as ticks, which are
                // 100-nanosecond steps counted from the start of year 1.
                var lastOnline = new System.DateTime(timestamp);
                FriendLastOnlineLabel.text = UIHelpers.PastTimeToString(lastOnline);
            }
        }
        else if (user is Guild.GuildMember)
        {
            GodText.text = (user as Guild.GuildMember).Rank.ToString();
        }
    }

    public void OnClick()
    {
        // Clicking the card of the local player does nothing.
        if (Anvil.Anvil.BuilderSim.Player.BFID == _user.BFID) return;
        // Only one action menu can be on the dialog stack at a time, so a second click while one
        // is open is ignored.
        if (!UIManager.Instance.IsDialogOnStack<OtherPlayerActionMenu>())
        {
            UIManager.Instance.PushDialog<OtherPlayerActionMenu>(
                new OtherPlayerActionMenu.OtherUserData()
                {
                    otherBFID = _user.BFID,
                    otherUserName = _user.Name,
                    trophies = _user.Trophies,
                    patron = _user.Patron,
                    level = _user.Level,
                    GuildName = _user.Guild,
                    mutual = _user.Mutual
                });
        }
    }

    public void OnClickMessage()
    {
        // If a SocialDialog can be popped back to, it is reused to start a new mail to this user.
        // Otherwise a new SocialDialog is pushed, opened on the Mail tab for this user.
        var dialog = UIManager.Instance.PopToDialog<SocialDialog>();
        if (dialog != null)
        {
            dialog.OnMailClickOpenForNew(_user);
        }
        else
        {
            UIManager.Instance.PushDialog<SocialDialog>(new SocialDialog.SetupState
            {
                Tab = SocialDialog.Tab.Mail,
                User = _user
            });
        }
    }
}
