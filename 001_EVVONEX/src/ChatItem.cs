/*
 * Displays one chat row: Setup fills in the name, the text, the background colour and the age from
 * a ChatMessage, and either fades the row in or shows it at once. Tapping the row opens the
 * sender's action menu, except for the player's own messages and messages whose bfid is -1.
 */
using System;
using EVVONEX.Server;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Anvil = EVVONEX.Anvil.Anvil;

public class ChatItem : MonoBehaviour
{
    public RectTransform RectTransform;
    public TextMeshProUGUI Name;
    public TextMeshProUGUI Message;
    public TextMeshProUGUI WhenPosted;
    public BFFader Fader;
    public Image BG;
    public Color BGNormalColor;
    public Color BGSystemColor;

    private ChatMessage _chatMessage;

    public void Setup(ChatMessage message, bool animate = false)
    {
        _chatMessage = message;
        // An empty userName marks a system message. It gets the "(Guild)" label, a yellow colour
        // tag before the text and the system background.
        bool system = _chatMessage.userName == string.Empty;
        Name.text = system ? "(Guild)" : _chatMessage.userName;
        Message.text = (system ? "<color #FFE12D>" : string.Empty) + _chatMessage.message;
        BG.color = system ? BGSystemColor : BGNormalColor;
        // The timestamp is taken as milliseconds since the Unix epoch in UTC. For example, 60000
        // is one minute past the epoch.
        WhenPosted.text = UIHelpers.PastTimeToString(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(message.timestamp));
        // The layout is rebuilt at once so the row's height fits the new text before the scroll
        // panel positions it.
        LayoutRebuilder.ForceRebuildLayoutImmediate(RectTransform);
        if (animate)
        {
            // Fading in starts from fully hidden. SetShowing in the other branch skips the fade
            // for rows already seen.
            Fader.SetHidden();
            Fader.Show(true);
        }
        else
        {
            Fader.SetShowing();
        }
    }

    public void PlayerInteractionMenu()
    {
        if (_chatMessage != null && _chatMessage.bfid != Anvil.Session.BFID && _chatMessage.bfid != -1)
        {
            UIManager.Instance.PushDialog<ConnectingDialog>();
            Anvil.Session.GetUserInfoByBFID(_chatMessage.bfid, UIHelpers.OpenActionMenu);
            // The chat panel hides while the connecting dialog waits for the user info lookup.
            UIManager.Instance.Chat.Hide();
        }
    }
}
