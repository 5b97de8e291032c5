/*
 * Fills an info popup's body and title for one of six stats and places it over a scene object.
 * SetType reads body text from the "ui_info_popups" property bag and sets a fixed English title.
 * SetObject then moves the popup to a transform's position and activates it.
 */
using UnityEngine;
using EVVONEX.PELMEVEL.RTS.ProtoData;

public class InfoPop : MonoBehaviour {

    public enum InfoPopType { gold, food, level, citizens, laurels, god }
    public enum InfoPopSide { left, middle, right }

    public InfoPopType Type;
    public UnityEngine.UI.Text InfoPopText;
    public UnityEngine.UI.Text InfoPopTitleText;

    void Start() {

    }

    // Update is called once per frame
    void Update() {

    }

    public void SetType(InfoPopType type) {
        ProtoPropertyBag infoPopData = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("ui_info_popups");
        switch (type) {
            case InfoPopType.gold:
                InfoPopText.text = infoPopData.GetString("gold");
                InfoPopTitleText.text = "Gold";
                break;
            case InfoPopType.food:
                InfoPopText.text = infoPopData.GetString("food");
                InfoPopTitleText.text = "Food";
                break;
            case InfoPopType.level:
                // When a next rank exists, the XP line shows progress toward its RequiredXp. For
                // example, 150 XP at level 3 with 200 needed gives "Level: 3\nXP: 150 / 200\n"
                // followed by the bag's level text. At the top rank only the raw XP is shown.
                if (RTSData.LoadedData.GetNextPlayerRankForXp(EVVONEX.Anvil.Anvil.BuilderSim.PlayerXp) != null) {
                    InfoPopText.text = "Level: " + RTSData.LoadedData.GetPlayerRankForXp(EVVONEX.Anvil.Anvil.BuilderSim.PlayerXp).Level + "\nXP: " + EVVONEX.Anvil.Anvil.BuilderSim.PlayerXp + " / " + RTSData.LoadedData.GetNextPlayerRankForXp(EVVONEX.Anvil.Anvil.BuilderSim.PlayerXp).RequiredXp + "\n" + infoPopData.GetString("level");
                } else {
                    InfoPopText.text = "Level: " + RTSData.LoadedData.GetPlayerRankForXp(EVVONEX.Anvil.Anvil.BuilderSim.PlayerXp).Level + "\nXP: " + EVVONEX.Anvil.Anvil.BuilderSim.PlayerXp + "\n" + infoPopData.GetString("level");
                }
                InfoPopTitleText.text = "XP";
                break;
            case InfoPopType.citizens:
                InfoPopText.text = infoPopData.GetString("citizens");
                InfoPopTitleText.text = "Citizens";
                break;
            case InfoPopType.laurels:
                InfoPopText.text = infoPopData.GetString("laurels");
                InfoPopTitleText.text = "Laurels";
                break;
            case InfoPopType.god:
                // The god case leaves the title text as it was and capitalizes only the first
                // letter of the current god's name, so that name must be non-empty.
                string godName = EVVONEX.Anvil.Anvil.BuilderSim.GetCurrentGodName();
                InfoPopText.text = char.ToUpper(godName[0]) + godName.Substring(1) + infoPopData.GetString("god");
                break;
            default:
                break;
        }
    }

    public void SetObject(Transform obj, InfoPopSide side = InfoPopSide.middle) {
        // A null transform leaves the popup's position and active state unchanged.
        if (obj != null) {
            transform.position = obj.position;
            gameObject.SetActive(true);
        }
    }

    void Hide() {
        gameObject.SetActive(false);
    }
}
