/*
 * Fills one shop row from a ProtoShopItem and turns a click into either a direct in-app purchase
 * or a PurchaseConfirmationDialog. Resource refill items are priced and greyed from the player's
 * current storage. Both Setup and OnClick compute the fill percentage from amount and cap and take
 * the price from a PurchaseShopItemCommand. Setup must run first, since OnClick asserts and
 * returns when no item is stored.
 */
using System;
using EVVONEX;
using EVVONEX.Anvil;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Anvil = EVVONEX.Anvil;

/// <summary>
/// A single entry in the shop's item list.
/// </summary>
public class ShopItem : MonoBehaviour
{
    public TextMeshProUGUI Name;
    public Image ItemImage;
    public CostText CostTextField;
    public TextMeshProUGUI Quantity;
    public BFFadeIn FadeIn;

    private ProtoShopItem _shopItem;

    public void Setup(ProtoShopItem item, int index, bool skipAnimation = false)
    {
        _shopItem = item;
        ItemImage.sprite = UIManager.GetHackSpriteByName(item.IconName);
        ItemImage.color = Color.white;

        // Grey out resource refills when the storage is already filled to that amount
        if (_shopItem.Type == ProtoShopItem.ProtoShopItemType.resource_percentage)
        {
            RTSResource resourceType = ((ProtoResource)_shopItem.ProtoId.Proto).ResourceType;
            // This is the percentage of the cap currently held, compared with the item's Quantity
            // as a percent. For example, 600 of 1000 gives 60, so an item with Quantity 50 is
            // greyed and one with 75 is not.
            FixedPointNumber percentFull = Anvil.Anvil.BuilderSim.GetResourceAmount(resourceType) / Anvil.Anvil.BuilderSim.GetResourceCap(resourceType) * FixedPointNumber.OneHundred;
            if (percentFull >= _shopItem.Quantity)
            {
                ItemImage.color = Color.gray;
            }
        }

        if (item.IsInAppPurchase)
        {
            bfgProductInfo productInfo = Anvil.Anvil.GetInAppPurchaseProductInfo(item.InAppPurchaseProductID);
            string title = item.FriendlyName;
            // Fallback label of $0.00, kept when the store returns no price string.
            string price = string.Format("${0:0.00}", 0f);

            if (productInfo != null && !string.IsNullOrEmpty(productInfo.title))
            {
                title = productInfo.title;
            }

            if (productInfo != null && !string.IsNullOrEmpty(productInfo.priceString))
            {
                price = productInfo.priceString;
            }

            Name.text = title;
            CostTextField.SetupDollars(price);
        }
        else
        {
            Name.text = item.FriendlyName;

            if (item.CostType == ProtoShopItem.ProtoShopItemCostType.IAP)
            {
                // An item priced in real money without store info formats its CostAmount directly,
                // so 4.99 becomes $4.99.
                CostTextField.SetupDollars(string.Format("${0:0.00}", item.CostAmount.ToFloat()));
            }
            else if (item.Type != ProtoShopItem.ProtoShopItemType.resource_percentage)
            {
                CostTextField.Setup(item.CostResource.ResourceType, item.CostAmount);
            }
            else
            {
                // The refill price depends on current storage, so it is taken from the first cost
                // of a purchase command built for this item rather than from CostAmount.
                BuilderResourceCost cost = new PurchaseShopItemCommand(item.Id, string.Empty).GetCosts(Anvil.Anvil.BuilderSim)[0] as BuilderResourceCost;
                CostTextField.Setup(item.CostResource.ResourceType, cost.Amount);
            }
        }

        if (!skipAnimation)
        {
            // Rows fade in one after another: index 0 waits 0.07 and index 3 waits 0.28.
            FadeIn.Delay = 0.07f * (index + 1);
            FadeIn.Show(false, -1f);
        }
        else
        {
            FadeIn.Show(true, -1f);
        }
    }

    public void OnClick()
    {
        if (_shopItem == null)
        {
            BFDebug.Assert("_shopItem is null");
            return;
        }

        if (_shopItem.IsInAppPurchase)
        {
            // In-app items go straight to the store purchase, with no confirmation dialog or click
            // sound.
            Anvil.Anvil.ExecuteIAPShopItemPurchase(_shopItem, null);
            return;
        }

        if (_shopItem.Type == ProtoShopItem.ProtoShopItemType.resource_percentage)
        {
            RTSResource resourceType = ((ProtoResource)_shopItem.ProtoId.Proto).ResourceType;
            FixedPointNumber percentFull = Anvil.Anvil.BuilderSim.GetResourceAmount(resourceType) / Anvil.Anvil.BuilderSim.GetResourceCap(resourceType) * FixedPointNumber.OneHundred;
            // Same full-storage check as in Setup; a greyed refill plays the error sound and stops
            // here.
            if (percentFull >= _shopItem.Quantity)
            {
                BFAudioManager.PlaySound("ui_error");
                return;
            }

            BFAudioManager.PlaySound("ui_button_default");
        }
        else
        {
            BFAudioManager.PlaySound("ui_button_default");
        }

        FixedPointNumber costAmount = FixedPointNumber.Zero;
        if (_shopItem.Type != ProtoShopItem.ProtoShopItemType.resource_percentage)
        {
            costAmount = _shopItem.CostAmount;
        }
        else
        {
            BuilderResourceCost cost = new PurchaseShopItemCommand(_shopItem.Id, string.Empty).GetCosts(Anvil.Anvil.BuilderSim)[0] as BuilderResourceCost;
            costAmount = cost.Amount;
        }

        // A confirmation already on top is not pushed again, so repeated clicks open only one.
        if (!UIManager.Instance.IsDialogOnTop<PurchaseConfirmationDialog>())
        {
            PurchaseConfirmationDialog.SetupData setupData = new PurchaseConfirmationDialog.SetupData
            {
                shopItem = _shopItem,
                cost = costAmount
            };
            UIManager.Instance.PushDialog<PurchaseConfirmationDialog>(setupData);
        }
    }
}
