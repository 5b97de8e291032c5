/*
 * Shows one pending guild invite (invitee level and name); clicking it shows ConnectingDialog and
 * withdraws the invite through GuildManagerUX, passing the owner's removal callback.
 */
using System;
using TMPro;
using UnityEngine;

public class PendingInviteItem : MonoBehaviour
{
    public TextMeshProUGUI Rank;

    public TextMeshProUGUI Name;

    public TextMeshProUGUI God;

    public long _bfid;

    private Action<bool> _removeCallback;

    public void Setup(Guild.GuildInvite member, Action<bool> removeCallback)
    {
        Rank.text = member.ToLevel.ToString();
        Name.text = member.ToName;
        _bfid = member.ToBFID;
        _removeCallback = removeCallback;
    }

    public void OnClick()
    {
        UIManager.Instance.PushDialog<ConnectingDialog>();
        GuildManagerUX.Instance.Disinvite(_bfid, _removeCallback);
    }
}
