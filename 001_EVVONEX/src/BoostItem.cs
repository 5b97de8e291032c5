/*
 * Shows one economic boost card, in one of two modes. The card overload shows the boost that is
 * running now, with its time left. The shop-item overload shows a purchasable entry, stores its
 * card and shop item, and staggers its fade-in. A click runs ClickCallback if one is set.
 * Otherwise it runs a purchase flow: a CanExecute check, then a confirmation box, then the command
 * is submitted and SelectCallback fires. When the check fails, a dialog offers gems for the
 * missing currency.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

public class BoostItem : MonoBehaviour
{
    public Image Image;

    public Image Resource;

    public TextMeshProUGUI EmptyText;
    public TextMeshProUGUI Name;
    public TextMeshProUGUI Description;
    public TextMeshProUGUI Length;
    public TextMeshProUGUI Amount;
    public TextMeshProUGUI TimeLeft;

    public GameObject InfoPanel;

    public CostText CostText;

    /// <summary>
    /// When set, this replaces the built-in purchase flow in OnClicked entirely.
    /// </summary>
    public System.Action ClickCallback { private get; set; }
    public System.Action SelectCallback { private get; set; }

    /// <summary>
    /// Only the shop-item Setup assigns these two properties, and ClickBoost depends on them. Until
    /// a shop-item Setup has run, a click that falls through to ClickBoost does nothing.
    /// </summary>
    private ProtoCard Proto { get; set; }
    private ProtoShopItem ProtoShopItem { get; set; }

    public BFFadeIn FadeIn;

    /// <summary>
    /// The shop item is optional and only supplies the cost label. The boost figures come from the
    /// card's level-1 proto.
    /// </summary>
    public void Setup(ProtoCard data, ProtoShopItem item = null)
    {
        Name.text = data.ProtoUx.FriendlyName;
        Image.sprite = UIManager.GetHackSpriteByName(((ProtoCardUX)data.UxId.Proto).Icon);

        if (Description != null)
        {
            Description.text = data.ProtoUx.FriendlyDesc;
        }

        if (item != null)
        {
            CostText.Setup(item.CostResource.ResourceType, item.CostAmount);
        }

        if (TimeLeft != null)
        {
            // Remaining time is the active boost command's real-time end minus the builder sim's
            // current time.
            TimeLeft.text = UIHelpers.ToTimeString(EVVONEX.Anvil.Anvil.BuilderSim.BoostCardConsumeCommand.RealTime - EVVONEX.Anvil.Anvil.BuilderSim.Now);
        }

        // Only the first entry of ResourcesToAffect gets an icon, so the list must not be empty.
        ProtoEconomicBoost proto = (ProtoEconomicBoost)data.GetProtoForLvl(1);

        if (Resource != null)
        {
            Resource.sprite = UIManager.GetHackSpriteByName(UIManager.GetResourceIconName(proto.ResourcesToAffect[0]));
        }

        if (Length != null)
        {
            Length.text = UIHelpers.SecondsToTimeString(proto.Duration.ToInt());
        }

        if (Amount != null)
        {
            // An Amount of 25, for example, displays as "+25%".
            Amount.text = string.Format("+{0}%", proto.Amount);
        }

        ToggleInfo(true);

        if (FadeIn != null)
        {
            FadeIn.Show(true);
        }
    }

    public void Setup(ProtoShopItem data, int index)
    {
        Name.text = data.FriendlyName;
        Image.sprite = UIManager.GetHackSpriteByName(data.IconName);

        if (CostText != null)
        {
            CostText.Setup(data.CostResource.ResourceType, data.CostAmount);
        }

        // The shop item's ProtoId must resolve to a card whose level-1 proto is an economic boost,
        // or the casts throw.
        Proto = (ProtoCard)data.ProtoId.Proto;

        ProtoShopItem = data;

        ProtoEconomicBoost proto = (ProtoEconomicBoost)Proto.GetProtoForLvl(1);

        if (Resource != null)
        {
            Resource.sprite = UIManager.GetHackSpriteByName(UIManager.GetResourceIconName(proto.ResourcesToAffect[0]));
        }

        if (Length != null)
        {
            Length.text = UIHelpers.SecondsToTimeString(proto.Duration.ToInt());
        }

        if (Amount != null)
        {
            Amount.text = string.Format("+{0}%", proto.Amount);
        }

        ToggleInfo(true);

        if (FadeIn != null && !FadeIn.Showing)
        {
            // Each row waits longer than the one before: index 0 waits 0.07 s and index 3 waits
            // 0.28 s. A row that is already showing keeps its state, so a reused row does not
            // replay the fade.
            FadeIn.Delay = (0.07f * (index + 1));
            FadeIn.Show(true);
        }
    }

    /// <summary>
    /// When on is true, the detail widgets show and EmptyText hides; false swaps them, giving the
    /// "no active boost" look.
    /// </summary>
    public void ToggleInfo(bool on)
    {
        Image.gameObject.SetActive(on);
        Name.gameObject.SetActive(on);

        if (InfoPanel != null)
        {
            InfoPanel.SetActive(on);
        }

        if (Description != null)
        {
            Description.gameObject.SetActive(on);
        }
        if (Length != null)
        {
            Length.gameObject.SetActive(on);
        }
        if (Amount != null)
        {
            Amount.gameObject.SetActive(on);
        }
        if (TimeLeft != null)
        {
            TimeLeft.gameObject.SetActive(on);
        }

        if (EmptyText != null)
        {
            EmptyText.gameObject.SetActive(!on);
        }
    }

    public void OnClicked()
    {
        if (ClickCallback != null)
        {
            ClickCallback();
        }
        else
        {
            ClickBoost();
        }
    }

    private void ClickBoost()
    {
        if (Proto == null)
        {
            return;
        }

        PurchaseBoostCardCommand cmd = new PurchaseBoostCardCommand(Proto.Id);

        List<string> errors = new List<string>();

        if (cmd.CanExecute(EVVONEX.Anvil.Anvil.BuilderSim, errors))
        {
            // Nothing is bought until the check button is pressed. The command is then processed
            // and SelectCallback lets the owner refresh.
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckAndX, string.Format("Purchase {0}", Proto.ProtoUx.FriendlyName), string.Format("{0}\n\nWould you like to purchase this?", Proto.ProtoUx.FriendlyDesc), () =>
            {
                EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(cmd, null);

                if (SelectCallback != null)
                {
                    SelectCallback();
                }
            }, null);
        }
        else
        {
            // The error strings are tested in the order gems, food, gold, wood, and the first
            // match picks the dialog. Any other error leaves the click without feedback.
            if (errors.Contains("gems"))
            {
                UIManager.Instance.PushDialog<GemUseDialog>(new GemUseDialog.SetupData() { type = GemUseDialog.GemUseCases.NeedGems });
            }
            else if (errors.Contains("food"))
            {
                // The shortfall is the cost minus the current stock, so a 500 food cost with 320
                // held asks for 180. The dialog's callback resubmits the same command with UseGems
                // set.
                UIManager.Instance.PushDialog<GemUseDialog>(new GemUseDialog.SetupData() { type = GemUseDialog.GemUseCases.NeedResources, ResourceType = RTSResource.food, ResourcesNeeded = ProtoShopItem.CostAmount - EVVONEX.Anvil.Anvil.BuilderSim.GetResourceAmount(RTSResource.food), callback = () =>
                {
                    cmd.UseGems = true;
                    EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(cmd, null);
                }});
            }
            else if (errors.Contains("gold"))
            {
                UIManager.Instance.PushDialog<GemUseDialog>(new GemUseDialog.SetupData() { type = GemUseDialog.GemUseCases.NeedResources, ResourceType = RTSResource.gold, ResourcesNeeded = ProtoShopItem.CostAmount - EVVONEX.Anvil.Anvil.BuilderSim.GetResourceAmount(RTSResource.gold), callback = () =>
                {
                    cmd.UseGems = true;
                    EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(cmd, null);
                }});
            }
            else if (errors.Contains("wood"))
            {
                UIManager.Instance.PushDialog<GemUseDialog>(new GemUseDialog.SetupData() { type = GemUseDialog.GemUseCases.NeedResources, ResourceType = RTSResource.wood, ResourcesNeeded = ProtoShopItem.CostAmount - EVVONEX.Anvil.Anvil.BuilderSim.GetResourceAmount(RTSResource.wood), callback = () =>
                {
                    cmd.UseGems = true;
                    EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(cmd, null);
                }});
            }
        }
    }
}
