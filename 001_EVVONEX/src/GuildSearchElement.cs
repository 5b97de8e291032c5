/*
 * One guild search result row: Setup writes rank, name and member count and keeps the guild's GID,
 * and OnClick uses that GID to fetch the full guild and open GuildInfoDialog.
 */
using UnityEngine;
using TMPro;

public class GuildSearchElement : MonoBehaviour
{
    public TextMeshProUGUI Rank;
    public TextMeshProUGUI Name;
    public TextMeshProUGUI MembersCount;
    public TextMeshProUGUI TrophiesCount;

    public long _guildId;

    public void Setup(Guild guild, int rank)
    {
        Rank.text = rank.ToString();
        Name.text = string.IsNullOrEmpty(guild.Name) ? "Name Not Set" : guild.Name;
        MembersCount.text = string.Format("Members: {0}", guild.TotalMembers);
        _guildId = guild.GID;
    }

    public void OnClick()
    {
        // The connecting dialog is pushed before the request and popped first in the callback,
        // whether or not a guild came back.
        UIManager.Instance.PushDialog<ConnectingDialog>();
        GuildManagerUX.Instance.GetGuild(_guildId, (Guild guild) =>
        {
            UIManager.Instance.PopDialog<ConnectingDialog>();

            if (guild != null)
            {
                UIManager.Instance.PushDialog<GuildInfoDialog>(guild);
            }
            else
            {
                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly,
                    "Error", "No data on this guild.", null, null);
            }
        });
    }
}
