/*
 * Shows a card's name, icon, description, stars and stats, either for an owned card instance or
 * for a card prototype offered for research. Setup stores the SetupData and fills the header from
 * the instance when there is one, and from the prototype otherwise. It then switches to the
 * info-only layout when asked, builds stats and runs the callback. SetAssociatedCard writes the
 * instance's proto back into the setup, so later steps can read setup.protoCard on either path.
 */
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System;
using EVVONEX.Anvil;

public class ItemViewDialog : DialogBaseWithListener
{
    /// <summary>
    /// Payload passed as setupData: data selects the instance path, protoCard the research path,
    /// and isInfoOnly the info layout.
    /// </summary>
    public sealed class SetupData
    {
        public RTSCardInstanceData data;
        public bool isInfoOnly;
        public RTSBuilderObjectUX upgradeBuilding;
        public RTSBuilderObjectUX buildingUX;
        public List<RTSBuilderObjectUX> upgradeWallSegments;
        public ProtoCard protoCard;
    }

    public RectTransform MaterialPanel;

    public Image ItemImage;    
    public Image UnitImage;
    public TextMeshProUGUI ItemName;
    public GameObject UnitOnlyPanel;
    public GameObject ItemMaterialPrefab;
    public GameObject DebugMaterialAddButton;

    public GameObject InfoPanel;
    public GameObject UpgradePanel;
    public Text TipText;
    public TextMeshProUGUI XPText;
    public TextMeshProUGUI HPText;
    public TextMeshProUGUI LevelText;
    public TextMeshProUGUI StorageText;
    public Text UpgradeLimitingText;
    public Text ItemDescription;
    public TextMeshProUGUI LevelTextInfo;
    public Transform StatPanelInfo;
    public Text Shards;
    public CostText UpgradeCost;
    public CostText UpgradeCostOther;
    public CostText UpgradeCitizenCost;
    public TextMeshProUGUI UpgradeTime;
    public GameObject StatTextPrefab;
    public GameObject LockedPanel;
	public Text NumberOfBuilders;
	public BFButton UpgradeButton;
    public BFButton PromoteButton;
    public TextMeshProUGUI ActionText;

    private Sprite mSprite;

    public List<GameObject> Stars;

    [HideInInspector]
    public RTSCardInstanceData mAssociatedCard;

    SetupData setup;
    public GameObject IchorSlider;
    public GameObject GemSlider;
    public GameObject GoldSlider;
    public GameObject FoodSlider;


    public override void Setup(object setupData, System.Action callback)
    {
        SetSimulation(Anvil.BuilderSim);
        // setupData must be a SetupData, because the explicit cast throws for any other type.
        // setup is assigned before the header is filled because SetAssociatedCard writes into it
        // and SetInfoOnly reads it.
        setup = (SetupData)setupData;
        if (setup.data != null)
        {
            SetAssociatedCard(setup.data);
        }
        else
        {
            SetAssociatedProto(setup.protoCard);
        }
        if (setup.isInfoOnly)
        {
            SetInfoOnly();
            SetStats(false);
        }
		else
		{
			SetStats();
		}
		
        if (callback != null)
        {
            callback();
        }

        if(setup.buildingUX != null && setup.buildingUX.ProtoBuilding != null)
        {
        }
    }

    public override void Cleanup()
    {
        base.Cleanup();
    }

    public void SetAssociatedCard(RTSCardInstanceData data)
    {
        // Set the card
        mAssociatedCard = data;
        setup.protoCard = data.Proto;
        ItemName.text = data.ProtoUX.FriendlyName;
        ItemDescription.text = data.ProtoUX.FriendlyDesc;
        mSprite = UIManager.GetHackSpriteByName(data.ProtoUX.Icon);
        ItemImage.sprite = mSprite;

        // One fewer star object is shown than the card's star count: with Stars 3, Stars[0] and
        // Stars[1] are on and the rest are off.
        for (int i = 0; i < Stars.Count; i++)
        {
            if (i < data.Stars - 1)
            {
                Stars[i].SetActive(true);
            }
            else
            {
                Stars[i].SetActive(false);
            }
        }

        ActionText.text = "UPGRADE";
    }

    public void SetAssociatedProto(ProtoCard proto)
    {
        // Returns without touching the labels when there is no proto or no UX id, so the texts
        // keep whatever they held before.
        if (proto == null || proto.UxId == ProtoId.Null)
        {
            return;
        }
        ProtoCardUX cardUX = proto.UxId.Proto as ProtoCardUX;
        ItemName.text = "Research " + cardUX.FriendlyName + "?";
        ItemDescription.text = cardUX.FriendlyDesc;
        mSprite = UIManager.GetHackSpriteByName(cardUX.Icon);
        ItemImage.sprite = mSprite;

        ActionText.text = "RESEARCH";
    }
    
    public override void OnExitButtonClicked()
    {
        // Closes only while an ItemViewDialog is on the dialog stack; otherwise the click does
        // nothing.
        if (UIManager.Instance.IsDialogOnStack<ItemViewDialog>())
        {
            base.OnExitButtonClicked();
        }
    }

    public void SetInfoOnly()
    {
        UpgradePanel.SetActive(false);
        InfoPanel.SetActive(true);
        XPText.gameObject.SetActive(false);

        // Replaces the "Research ...?" heading from the prototype path with the plain friendly
        // name.
        if (mAssociatedCard != null)
        {
            ItemName.text = mAssociatedCard.ProtoUX.FriendlyName;
        }
        else
        {
            ItemName.text = ((ProtoCardUX)setup.protoCard.UxId.Proto).FriendlyName;
        }

        IchorSlider.SetActive(false);
        GemSlider.SetActive(false);
        GoldSlider.SetActive(false);
        FoodSlider.SetActive(false);
    }

    public void SetStats(bool Upgrade = true)
    {
        // Stats are built only for a card instance; on the prototype path StatPanelInfo is left as
        // it is. RuntimeCardReference.Null is passed as the second reference.
        if (mAssociatedCard != null)
        {
            RuntimeCardReference newReference = new RuntimeCardReference(mAssociatedCard);
            UIHelpers.SetupStatsForCardUpgrade(newReference, StatPanelInfo, StatTextPrefab, RuntimeCardReference.Null);
        }
    }

    public override void Hide()
    {
        base.Hide();
    }

    public override void OnFocused()
    {
        base.OnFocused();
    }
}
