/*
 * Shows a joined guild's name and motto, with a default motto when none is set; a non-Guild state
 * leaves both labels untouched.
 */
using UnityEngine;
using TMPro;
using System;

public class GuildJoinedDialog : DialogBase
{
    public TextMeshProUGUI Name;
    public TextMeshProUGUI Motto;

    public override void Setup(object state, Action callback)
    {
        var guild = state as Guild;
        if (guild != null)
        {
            Name.text = guild.Name;
            Motto.text = guild.Motto ?? "A great guild!";
        }

        base.Setup(state, callback);
    }
}
