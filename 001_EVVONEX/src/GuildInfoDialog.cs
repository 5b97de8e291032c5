/*
 * Fills a guild detail dialog from the Guild passed as setup state and offers one button that
 * either joins or leaves that guild. Setup stores the guild in _guild, writes the labels, builds
 * up to four member rows and picks the button colour and label from IsPlayerGuild.
 * ClickJoinOrLeave reads the same _guild, so Setup has to run first. When a join or leave
 * finishes, GoToGuild closes the dialog.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using TMPro;

public class GuildInfoDialog : DialogBase
{
    public TextMeshProUGUI Name;
    public TextMeshProUGUI Level;
    public TextMeshProUGUI Motto;
    public TextMeshProUGUI MembersCount;
    public TextMeshProUGUI OpenStatus;

    public TextMeshProUGUI WinCount, TieCount, LossCount;

    public Image JoinButtonImage;
    public TextMeshProUGUI JoinButtonLabel;

    public GameObject TopGuildMembersPanel;
    public GameObject TopGuildMemberPrefab;

    private List<Guild.GuildMember> _topMembers;

    private Guild _guild;

    public override void Setup(object state, Action callback)
    {
        _guild = state as Guild;

        Name.text = _guild.Name;
        Level.text = "???";
        Motto.text = _guild.Motto ?? "A great guild!";
        MembersCount.text = string.Format("Members: {0}", _guild.TotalMembers);
        OpenStatus.text = _guild.Open ? "Public" : "Private";

        WinCount.text = TieCount.text = LossCount.text = "0";

        // Math.Min keeps GetRange inside the list: a guild with 2 members yields 2 rows, and one
        // with none yields an empty list.
        _topMembers = new List<Guild.GuildMember>(_guild.GuildMembers.GetRange(0, Math.Min(4, _guild.GuildMembers.Count)));
        UIHelpers.SetupContainer(TopGuildMemberPrefab, TopGuildMembersPanel, _topMembers, delegate (TopGuildMemberItem item, int i)
        {
            item.Name.SetText(_topMembers[i].Name);

            // LastActive is read as DateTime ticks; zero or less means no activity is known, so
            // the row shows question marks.
            if (_topMembers[i].LastActive > 0)
            {
                var lastActive = new DateTime(_topMembers[i].LastActive);
                item.Currency.SetText(UIHelpers.PastTimeToString(lastActive));
            }
            else
            {
                item.Currency.SetText("???");
            }
        });

        JoinButtonImage.color = IsPlayerGuild() ? UIManager.Instance.OrangeButton : UIManager.Instance.GreenButton;
        JoinButtonLabel.SetText(IsPlayerGuild() ? "Leave Guild" : "Join Guild");

        base.Setup(state, callback);
    }

    public void ClickJoinOrLeave()
    {
        // The player's own guild is checked first, so its members get the leave prompt. Any other
        // GuildID except -1 means membership elsewhere, so only -1 reaches the join call.
        if (IsPlayerGuild())
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckAndX,
                "Are you Sure?", "Leave your current guild?", "YES", "NO",
                () => GuildManagerUX.Instance.LeaveGuild(() => GoToGuild(false)), null);
        }
        else if (EVVONEX.Anvil.Anvil.BuilderSim.Player.GuildID != -1)
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly,
                "Unable to Join", "You are already in a guild, leave that guild before joining another guild.", null, null);
        }
        else
        {
            GuildManagerUX.Instance.JoinGuild(_guild.GID, (Guild guild) => GoToGuild(true));
        }
    }

    private void GoToGuild(bool raiseEvent)
    {
        // Only a successful join passes true; leaving closes the dialog without raising
        // GuildChanged.
        if (raiseEvent)
        {
            EVVONEX.Anvil.Anvil.ActiveUX.RaiseEvent(EVVONEX.UX.RTS.RTSBaseModeUX.RTSUXEventType.GuildChanged);
        }
        UIManager.Instance.PopDialog(this);
    }

    private bool IsPlayerGuild()
    {
        return _guild.GID == EVVONEX.Anvil.Anvil.BuilderSim.Player.GuildID;
    }
}
