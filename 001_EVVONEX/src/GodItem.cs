/*
 * Fills one god entry with its portrait, background color, name, level, signature power card and
 * XP progress, all read from the builder sim. A click hands the god to the ChangeGodDialog on top
 * of the UI stack. The god is found by the stored id or, failing that, by the serialized name.
 */
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Anvil = EVVONEX.Anvil;

public class GodItem : MonoBehaviour
{
    public Image GodBG;
    public Image GodImage;
    public TextMeshProUGUI Name;
    public TextMeshProUGUI Level;
    public Slider GodXpSlider;
    public TextMeshProUGUI GodXp;

    public GodPowerCard GodPower;

    private ProtoId _protoGod;

    [SerializeField]
    private string godName;

    public void Setup(ProtoGod god)
    {
        GodImage.sprite = UIManager.GetHackSpriteByName(god.GodLargeIcon);
        GodBG.color = UIHelpers.HexToColor(god.GodBGColor);
        Name.text = god.GodFriendlyName;
        Level.text = string.Format("Lv {0}", Anvil.Anvil.BuilderSim.GodManager.GetGodLevel(god.Id));  
        _protoGod = god.Id;
        godName = god.Name;
        // GodPower is set up only when the player owns an instance of the signature card;
        // otherwise it keeps whatever it showed before.
        RTSCardInstanceData card = Anvil.Anvil.BuilderSim.CardManager.GetFirstInstanceofProtoID(god.SignatureGodBattleCardId);

        if (card != null)
        {
            GodPower.Setup(card);
        }

        GodManager godMgr = Anvil.Anvil.BuilderSim.GodManager;

        float currXP = godMgr.GetGodXP(god.Id);
        float xpNeeded = godMgr.GetNextLevelXP(god.Id);

        // Progress toward the next level: for example, 50 of 200 XP gives 0.25 and the text
        // "50/200".
        GodXpSlider.value = currXP / xpNeeded;
        GodXp.text = string.Format("{0}/{1}", currXP, xpNeeded);
    }

    public void OnClickSlot()
    {
        // The id from Setup takes precedence. godName is serialized, so it can be set without
        // Setup, and serves as a fallback lookup by name.
        if(_protoGod.IsNotNull)
        {
            ChangeGodDialog changeGodDialog = UIManager.Instance.GetTopDialog<ChangeGodDialog>();

            if (changeGodDialog != null)
            {
                changeGodDialog.SelectGodWithHack(_protoGod.Proto as ProtoGod);
            }
        }
        else if(!string.IsNullOrEmpty(godName))
        {
            var god = RTSData.LoadedData.GetProtoObject<ProtoGod>(godName);

            ChangeGodDialog changeGodDialog = UIManager.Instance.GetTopDialog<ChangeGodDialog>();

            if (changeGodDialog != null && god != null)
            {
                changeGodDialog.SelectGodWithHack(god);
            }
        }
    }
}
