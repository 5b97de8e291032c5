/*
 * A dialog for editing a guild's motto and message of the day. Setup fills both fields when the
 * state passed in is a Guild, and Done sends both through GuildManagerUX.SetGuildOptions, then
 * closes the dialog.
 */
using System;
using EVVONEX.Core;
using TMPro;
using UnityEngine;
using Anvil = EVVONEX.Anvil.Anvil;

public class EditGuildDialog : DialogBase
{
    public TMP_InputField MottoInput, MessageInput;

    public override void Setup(object state, Action callback)
    {
        if (state is Guild guild)
        {
            MottoInput.SetText(guild.Motto);
            MessageInput.SetText(guild.MOTD);
        }
        base.Setup(state, callback);
    }

    public void OnClickDone()
    {
        string motto = MottoInput.text;
        string mess = MessageInput.text;
        // Null or empty text is sent as string.Empty. The other three options are always passed as
        // string.Empty, and SetGuildOptions decides what that means.
        GuildManagerUX.Instance.SetGuildOptions(string.Empty, motto.IsNullOrEmpty() ? string.Empty : motto, mess.IsNullOrEmpty() ? string.Empty : mess, string.Empty, string.Empty);
        OnExitButtonClicked();
    }
}
