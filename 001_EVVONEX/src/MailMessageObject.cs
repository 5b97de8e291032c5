/*
 * Renders one mail row in SocialDialog's list and handles opening it. Setup fills the name,
 * message and age, swaps the text for a guild-invite summary when the mail carries a guild, sets
 * the read icon and highlight, and then tries to refresh the sender name. ClickOpen hands the mail
 * to SocialDialog and marks it read. Several lookups can overwrite Name and
 * MyMailMessage.userName, and the last one to arrive wins.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.Anvil;
using EVVONEX.Core.Time;

public class MailMessageObject : MonoBehaviour
{
    public TextMeshProUGUI Name;
    public TextMeshProUGUI Message;
    public TextMeshProUGUI Date;

    public MailMessage MyMailMessage = null;
    public Guild AssociatedGuild = null;

    public SocialDialog SocialDialog;

    public TextMeshProUGUI GuildInviteText;

    public Image OpenMailImage;
    public Sprite ReadMail;
    public Sprite UnreadMail;

    public Image BGImage;
    public Color NormalColor;
    public Color SelectedColor;

    public void Setup(SocialDialog dialog, MailMessage mailMessage)
    {
        Name.text = mailMessage.userName;
        Message.text = mailMessage.message;

        if(mailMessage.inviteGuild != null)
        {
            Message.text = string.Format("-GUILD INVITE-\nGuild Name: {0}\nLeader: {1}\nMembers: {2}\n{3}",
                mailMessage.inviteGuild.Name, mailMessage.inviteGuild.GetLeader().Name, mailMessage.inviteGuild.TotalMembers, mailMessage.message);
            AssociatedGuild = mailMessage.inviteGuild;
        }
        else
        {
            // Cleared so the row never keeps a guild from an earlier Setup call.
            AssociatedGuild = null;
        }

        // timestamp is in milliseconds since the Unix epoch in UTC; the time elapsed since then is shown.
        Date.text = string.Format("{0} ago", UIHelpers.ToTimeString(DateTime.UtcNow - TimeUtils.FromMillisecondsSinceUnixEpoch(mailMessage.timestamp)));

        MyMailMessage = mailMessage;

        OpenMailImage.sprite = mailMessage.Read ? ReadMail : UnreadMail;

        // SetupPatron reads MyMailMessage, so it must come after the assignment above.
        SetupPatron();

        this.SocialDialog = dialog;

        SetSelected(MyMailMessage == dialog.CurrentMailMessage);

        // update the name
        UserInfo userInfo = PlayerInfoManagerUX.Instance.GetInfo(mailMessage.bfid);
        if(userInfo != null)
        {
            Name.text = userInfo.Name;
        }
        else
        {
            PlayerInfoManagerUX.Instance.RequestNotification(mailMessage.bfid, (UserInfo info) => {
                // If the row was destroyed before the info arrives, Unity's null check on Name
                // reports it and the update is skipped.
                if (Name == null)
                    return;

                Name.text = info.Name;
                MyMailMessage.userName = info.Name;
            });
        }
    }

    public void SetSelected(bool selected)
    {
        BGImage.color = selected ? SelectedColor : NormalColor;
    }

    public void ClickOpen()
    {
        SocialDialog.OnMailClickOpen(MyMailMessage);
        MyMailMessage.Read = true;
        OpenMailImage.sprite = ReadMail;
        SetSelected(true);
    }

    public void ClickDelete()
    {

    }

    private void SetupPatron()
    {
        // Senders with BFID -1 get no summary lookup.
        if (MyMailMessage.bfid != -1)
        {
            GuildManagerUX.Instance.GetPlayerSummaryInfo(
                MyMailMessage.bfid,
                delegate (UserInfo obj)
                {
                    Name.text = obj.Name;
                    MyMailMessage.userName = obj.Name;
                });
        }
    }
}
