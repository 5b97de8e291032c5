/*
 * Displays one leaderboard entry and reacts to taps on it. SetData casts its argument to
 * LeaderboardData, fills the labels and uses the blue background when the entry's BFID matches the
 * local player. OnClick then uses the stored data either to look up another player or to open a
 * share dialog for the player's own place.
 */
using UnityEngine;
using TMPro;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS.ProtoData;

public class LeaderboardCard : MonoBehaviour
{
    public class LeaderboardData
    {
        public string name;
        public int stat;
        public int level;
        public int place;
        public string patron;
        public string guildname;
        /// <summary>
        /// A value of -1 marks an entry with no player, and OnClick ignores such cards.
        /// </summary>
        public long playerBfid = -1;
        public long gid = -1;
    }

    public TextMeshProUGUI Name;
    public TextMeshProUGUI Stat;
    public TextMeshProUGUI Place;
    public TextMeshProUGUI Level;
    public TextMeshProUGUI GuildName;
    public UnityEngine.UI.Image Background;
    public Color RegularBG;
    public Color BlueBG;

    LeaderboardData _data;

    public void SetData(object leaderboardData)
    {
        _data = (LeaderboardData)leaderboardData;

        Name.text = _data.name;
        Stat.text = _data.stat.ToString();
        Place.text = _data.place.ToString();
        Level.text = _data.level.ToString();
        GuildName.text = _data.guildname;

        if (Background != null)
        {
            Background.color = (EVVONEX.Anvil.Anvil.BuilderSim.BFID == _data.playerBfid) ? BlueBG : RegularBG;
        }
    }

    public void OnClick()
    {
        if (_data == null || _data.playerBfid == -1)
            return;

        // For another player, a connecting dialog is shown and the profile lookup result goes to
        // UIHelpers.OpenActionMenu.
        if (_data.playerBfid != EVVONEX.Anvil.Anvil.Session.BFID)
        {
            UIManager.Instance.PushDialog<ConnectingDialog>();
            EVVONEX.Anvil.Anvil.Session.GetUserInfoByBFID(_data.playerBfid, UIHelpers.OpenActionMenu);
        }
        else
        {
            // Just share it
            UIManager.Instance.PushDialog<ShareDialog>(new ShareDialog.SetupData()
            {
                type = ShareDialog.ShareEventType.LeaderboardRank,
                number = _data.place
            });
        }
    }
}
