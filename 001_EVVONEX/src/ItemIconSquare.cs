/*
 * Draws one square item slot: an icon or text label, a border, counts and stars for a card, a
 * resource or a unit. Setup first switches off the overlays it controls. It then fills the icon
 * from the card UX, or, when there is none, from a resource chosen by name. Last, it applies the
 * colours and labels for the requested SocketStates value. Fade separately tints FadeImage, which
 * the faded state switches on.
 */
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ItemIconSquare : MonoBehaviour
{

    public Image PlusImage;
    public Image ItemImage;
    public Text SocketTypeLabel;
    public Image BorderImage;
    public Image FadeImage;
    public Text ItemCounts;
    public Text QuantityLabel;
    public Image InUseImage;
    public Text CraftableText;
    public GameObject MaterialBackground;

    public RectTransform LevelPanel;
    public Text Level;
    public TextMeshProUGUI RewardCount;
    
    public RectTransform StarsPanel;
    public Image[] StarsOn;
    public Image[] StarsOff;
    
    

    public Color SocketedColor;
    public Color InformationalColor;
    public Color BlankColor;
    public Color SocketableReadyColor;
    public Color SocketableMissingColor;
    public Color LockedColor;
    public Color FadeColor;

    public enum SocketStates
    {
        blank,
        informational,
        recipe,
        socketable,
        socketed,
        locked,
        placed,
        reward,
        faded
    }

    [HideInInspector]
    public RTSCardInstanceData CardData;
    public ProtoCardUX cardUX;

    /// <summary>
    /// Overlays are switched off first so a reused square does not keep a previous state's plus
    /// sign, counts or in-use mark.
    /// </summary>
    public void Setup(SocketStates state, ProtoCardUX protoCardUX = null, string name = "", RTSCardInstanceData cardData = null, int needCount = 1, int haveCount = 0, bool isUnit = false)
    {
        CardData = cardData;
        cardUX = protoCardUX;
        PlusImage.gameObject.SetActive(false);
        ItemCounts.gameObject.SetActive(false);
        QuantityLabel.gameObject.SetActive(false);
        InUseImage.gameObject.SetActive(false);

        // The material background is shown when there is no card data or the card proto has
        // TagBits[3] set, but never for units.
        if (cardData == null || cardData.Proto.TagBits[3])
        {
            if (!isUnit)
            {
                MaterialBackground.SetActive(true);
            }
            else
            {
                MaterialBackground.SetActive(false);
            }
        }
        else
        {
            MaterialBackground.SetActive(false);
        }
        

        // Set the display state for a building card - regular materials have levels on them
        bool isBuildingCard = cardData != null;
        LevelPanel.gameObject.SetActive(false);
        StarsPanel.gameObject.SetActive(isBuildingCard);
        ItemCounts.gameObject.SetActive(false);
        CraftableText.color = Color.grey;

        // Any card data counts as a building card here. Stars fill from the left: with Stars 2 and
        // three slots, slots 0 and 1 are on and slot 2 is off. StarsOff needs at least as many
        // entries as StarsOn.
        if (isBuildingCard)
        {
            Level.text = cardData.Stars.ToString();
            
            for(int i = 0; i < StarsOn.Length; i++)
            {
            	bool starSet = i < cardData.Stars;
            	StarsOn[i].gameObject.SetActive(starSet);
            	StarsOff[i].gameObject.SetActive(!starSet);
            }
        }

        Sprite icon = protoCardUX != null ? UIManager.GetHackSpriteByName(protoCardUX.Icon) : null;
        // Without card UX, name selects a resource icon. The four listed names map straight to
        // their resources, and any other name is looked up as a ProtoResource. The name is then
        // cleared so no text label is shown.
        if (protoCardUX == null)
        {
            switch (name)
            {
                case "gold": icon = UIManager.GetHackSpriteByName(UIManager.GetResourceIconName(RTSResource.gold)); break;
                case "food": icon = UIManager.GetHackSpriteByName(UIManager.GetResourceIconName(RTSResource.food)); break;
                case "wood": icon = UIManager.GetHackSpriteByName(UIManager.GetResourceIconName(RTSResource.wood)); break;
                case "gems": icon = UIManager.GetHackSpriteByName(UIManager.GetResourceIconName(RTSResource.gems)); break;
                default: icon = UIManager.GetHackSpriteByName(UIManager.GetResourceIconName(RTSData.LoadedData.GetProtoObject<ProtoResource>(name).ResourceType)); break;
            }
            name = string.Empty;
        }
        // The icon and the text label are mutually exclusive; the label, with spaces turned into
        // line breaks, is shown only when no icon was found.
        ItemImage.gameObject.SetActive(icon != null);
        SocketTypeLabel.gameObject.SetActive(icon == null);
        if (icon != null)
        {
            ItemImage.sprite = icon;
        }
        SocketTypeLabel.text = name.Replace(' ', '\n');

        switch (state)
        {
            case SocketStates.blank:
                // Blank hides the whole square; Setup does not reactivate it afterwards.
                gameObject.SetActive(false);
                break;

            case SocketStates.informational:
                // The owned count is shown only for plain items, not for building cards or units.
                if (!isBuildingCard && !isUnit)
                {
                    ItemCounts.gameObject.SetActive(true);
                    ItemCounts.text = string.Format("{0}", haveCount);
                }
                BorderImage.color = InformationalColor;
                SocketTypeLabel.color = InformationalColor;
                break;

            case SocketStates.socketable:
                // haveCount 3 with needCount 3 gives "3/3", the plus sign and the ready colour;
                // haveCount 2 gives a red "2" in "2/3" and the missing colour.
                QuantityLabel.text = string.Format("{0}/{1}", haveCount, needCount);
                if (haveCount >= needCount)
                {
                    PlusImage.gameObject.SetActive(true);
                    BorderImage.color = SocketableReadyColor;
                    SocketTypeLabel.color = SocketableReadyColor;
                }
                else
                {
                    QuantityLabel.text = string.Format("<color=red>{0}</color>/{1}", haveCount, needCount);
                    BorderImage.color = SocketableMissingColor;
                    SocketTypeLabel.color = SocketableMissingColor;
                }
                QuantityLabel.gameObject.SetActive(true);
                break;

            case SocketStates.recipe:
                // Recipe shows have/need without a ready check and always uses the missing colour.
                QuantityLabel.text = string.Format("{0}/{1}", haveCount, needCount);
                QuantityLabel.gameObject.SetActive(true);
                BorderImage.color = SocketableMissingColor;
                SocketTypeLabel.color = SocketableMissingColor;
                break;

            case SocketStates.socketed:
                BorderImage.color = SocketedColor;
                SocketTypeLabel.color = SocketedColor;
                break;

            case SocketStates.reward:
                // The count is shown, as "x2" and so on, only when it is above one.
                ItemCounts.gameObject.SetActive(haveCount > 1);
                ItemCounts.text = string.Format("x{0}", haveCount);
                break;

            case SocketStates.placed:
                // Placed items show their count unless they are building cards, along with the
                // in-use image and the locked colours.
                if (!isBuildingCard)
                {
                    ItemCounts.gameObject.SetActive(true);
                    ItemCounts.text = string.Format("{0}", haveCount);
                }
                BorderImage.color = LockedColor;
                SocketTypeLabel.color = LockedColor;
                InUseImage.gameObject.SetActive(true);
                break;
            case SocketStates.locked:
                BorderImage.color = LockedColor;
                SocketTypeLabel.color = LockedColor;
                break;
            case SocketStates.faded:
                FadeImage.gameObject.SetActive(true);
                ItemCounts.gameObject.SetActive(false);
                break;
        }
        StarsPanel.gameObject.SetActive(false);
    }

    /// <summary>
    /// Sets FadeImage to FadeColor or fully transparent; it does not switch the image on or off.
    /// </summary>
    public void Fade(bool fade)
    {
        FadeImage.color = fade ? FadeColor : Color.clear;
    }
}
