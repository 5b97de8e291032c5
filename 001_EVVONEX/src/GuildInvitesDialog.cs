/*
 * Lists a guild's pending invites in a scroll panel and lets each row remove its invite. Setup
 * captures the guild and installs the row callback, and Show fills the panel from _invites, so
 * Setup must run first. A null state returns early, leaving the callback unset and base.Setup
 * uncalled.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class GuildInvitesDialog : DialogBase
{
    public BFScrollPanel InviteScrollPanel;

    private List<Guild.GuildInvite> _invites;

    public override void Setup(object state, Action callback)
    {
        var guild = state as Guild;
        if (guild == null)
            return;

        _invites = guild.GuildInvites;

        InviteScrollPanel.SetupObjectFunction = delegate (int i, Transform t)
        {
            var item = t.GetComponent<PendingInviteItem>();
            if (item == null)
                return;

            item.Setup(_invites[i], delegate (bool success)
            {
                if (success)
                {
                    // On success the list is re-read from the guild and the panel rebuilt, so the
                    // removed invite drops out.
                    _invites = guild.GuildInvites;
                    InviteScrollPanel.SetupObjects(_invites);
                }
                else
                {
                    UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, 
                        "Could Not Remove", 
                        "Something went wonky. We could not remove the invite!", 
                        null, null);
                }
            });
        };

        base.Setup(state, callback);
    }

    public override void Show()
    {
        base.Show();

        InviteScrollPanel.SetupObjects(_invites);
    }
}
