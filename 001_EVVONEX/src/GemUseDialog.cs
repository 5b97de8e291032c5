/*
 * Offers the player a gem payment instead of waiting or gathering missing resources, then runs the
 * purchase and a follow-up command. Setup unboxes a SetupData, picks texts and a gem price for its
 * case and shows that price through CostText. Update keeps repricing the god-switch case while its
 * timer runs. OnClickUseGemsButton checks the matching command. In the resource and friend cases
 * it stores the remaining work in OnCloseAction before exiting. A gems-related failure goes
 * through SwapPanel to the not-enough-gems view, from which OnClickGoToShop leads to the shop.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Core.Localization;
using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using UnityEngine;
using Anvil = EVVONEX.Anvil;

public class GemUseDialog : DialogBaseWithListener
{
    public enum GemUseCases // ORDER MATTERS
    {
        NeedResources,
        SwitchGod,
        NeedGems,
        RefreshFriend
    }

    /// <summary>
    /// Arguments for Setup, passed boxed as object. The dialog keeps its own copy in Data, so a
    /// later change such as SwapPanel setting type affects only this dialog.
    /// </summary>
    public struct SetupData
    {
        /// <summary>
        /// Selects the branch in Setup, OnClickUseGemsButton and Update. SwapPanel may later change
        /// it to NeedGems.
        /// </summary>
        public GemUseDialog.GemUseCases type;
        /// <summary>
        /// Resource to top up. cMaxResources stands for several resources, priced from
        /// CommandToExecute's costs or, when that is null, from Costs.
        /// </summary>
        public RTSResource ResourceType;
        public FixedPointNumber ResourcesNeeded;
        /// <summary>
        /// Command run after a successful purchase. In RefreshFriend its costs are also the price
        /// shown, so it must be non-null there.
        /// </summary>
        public UserCommand CommandToExecute;
        /// <summary>
        /// Invoked at the end of a purchase path. It is skipped when the follow-up command fails
        /// its re-check.
        /// </summary>
        public Action callback;
        public Cost[] Costs;
        /// <summary>
        /// In the resource cases, when true the purchase command itself is processed before the
        /// follow-up command; when false only the follow-up command is processed.
        /// </summary>
        public bool GetResourceFirst;
        public int value;
        public bool valueTwo;
    }

    public TextMeshProUGUI ActionText;
    public TextMeshProUGUI DescriptionText;

    public CostText CostText;

    /// <summary>
    /// Exactly one of these two panels is visible: Setup shows UseGemsPanel, or only
    /// NotEnoughGemsPanel for NeedGems, and SwapPanel flips both.
    /// </summary>
    public Transform UseGemsPanel;
    public Transform NotEnoughGemsPanel;

    /// <summary>
    /// Its parent object is hidden when the purchase cannot complete because of resource caps.
    /// </summary>
    public BFButton Button;

    /// <summary>
    /// Gem price computed by Setup and again each frame by Update, and shown through CostText.
    /// </summary>
    private int mGemsNeeded;
    private SetupData Data;

    /// <summary>
    /// Fills texts and price for Data.type, then invokes callback once. The over-cap return inside
    /// the multi-cost loop invokes it itself before leaving. Unboxing throws if setupData is not a
    /// SetupData.
    /// </summary>
    public override void Setup(object setupData, Action callback)
    {
        Data = (SetupData)setupData;
        mGemsNeeded = 0;

        // Only read by the food branch of the multi-resource pricing below.
        ProtoPropertyBag gemRates = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("gem_conversion_rates");

        // Resets visibility that a previous Setup may have changed, so each case starts from the
        // use-gems view with the button shown.
        Button.transform.parent.gameObject.SetActive(true);
        UseGemsPanel.gameObject.SetActive(true);
        NotEnoughGemsPanel.gameObject.SetActive(false);
        switch (Data.type)
        {
            case GemUseCases.SwitchGod:
                ActionText.text = "Finish Task?";
                DescriptionText.text = "Use Gems to switch immediately?";

                // Once the switch is already allowed no gems are charged and mGemsNeeded stays 0.
                if (Anvil.Anvil.BuilderSim.NextAllowedTempleSwitch > Anvil.Anvil.BuilderSim.Now)
                {
                    // Clamped at zero. For example, a switch allowed 90 seconds from now prices 90
                    // seconds through GetPremiumCostForTime.
                    FixedPointNumber secondsRemaining = FixedPointNumber.Max(
                        TimeUtils.ToFixedPointNumber(Anvil.Anvil.BuilderSim.NextAllowedTempleSwitch - Anvil.Anvil.BuilderSim.Now),
                        FixedPointNumber.Zero);

                    mGemsNeeded += Anvil.Anvil.BuilderSim.GetPremiumCostForTime(secondsRemaining).ToInt();
                }

                CostText.Setup(RTSResource.gems, mGemsNeeded);
                Button.ButtonSound = BFButton.ButtonTypes.Other;
                Button.ButtonSoundOverride = "ui_deduct_gold";

                break;

            case GemUseCases.NeedResources:

                // For a single resource, the held amount plus the shortfall must fit under the
                // cap. With a cap of 1000, 800 held and 300 needed, 1100 exceeds 1000, so the
                // dialog only explains and hides the button. cMaxResources is no real resource and
                // is checked per cost in the loop below instead.
                if (Data.ResourceType != RTSResource.cMaxResources &&
                    Anvil.Anvil.BuilderSim.GetResourceAmount(Data.ResourceType) + Data.ResourcesNeeded > Anvil.Anvil.BuilderSim.GetResourceCap(Data.ResourceType))
                {
                    ActionText.text = "Unable to Complete";
                    DescriptionText.text = "Resource limits aren't high enough. Increase your Player Rank to expand your resource limits.";
                    Button.transform.parent.gameObject.SetActive(false);
                }
                else
                {
                    ActionText.text = "Not Enough Resources";

                    if (Data.ResourceType == RTSResource.food)
                    {
                        DescriptionText.text = "Get the missing resources?";
                    }
                    else
                    {
                        DescriptionText.text = "Use Gems to fill the missing resources?";
                    }

                    // Each resource has its own price rule. A type matched by none of these leaves
                    // the price at 0.
                    if (Data.ResourceType == RTSResource.minerals || Data.ResourceType == RTSResource.wood)
                    {
                        mGemsNeeded = Anvil.Anvil.BuilderSim.GetPremiumCostForGold(Data.ResourcesNeeded).ToInt();
                    }
                    else if (Data.ResourceType == RTSResource.food)
                    {
                        // Food is priced as one flat refill, defaulting to 1 gem when the data has
                        // no cost. This matches the full-cap purchase made on click.
                        ProtoPropertyBag refillCost = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("food_refill_cost");
                        mGemsNeeded = refillCost.GetInt("cost", 1);
                    }
                    else if (Data.ResourceType == RTSResource.keys)
                    {
                        mGemsNeeded = Anvil.Anvil.BuilderSim.GetPremiumCostForKeys(Data.ResourcesNeeded).ToInt();
                    }
                    else if (Data.ResourceType == RTSResource.cMaxResources)
                    {
                        // Costs come from the command when there is one, evaluated against the
                        // current sim; otherwise the given list is used.
                        Cost[] costs = null;
                        if (Data.CommandToExecute != null)
                        {
                            costs = Data.CommandToExecute.GetCosts(Anvil.Anvil.BuilderSim);
                        }
                        else
                        {
                            costs = Data.Costs;
                        }

                        mGemsNeeded = 0;
                        for (int idx = 0; idx < costs.Length; ++idx)
                        {
                            // Entries that are not BuilderResourceCost are skipped and add
                            // nothing.
                            var theCost = costs[idx] as BuilderResourceCost;
                            if (theCost != null)
                            {
                                // A single cost above its resource cap can never be met even from
                                // empty, so the dialog stops here. It calls callback itself
                                // because the final call below is skipped.
                                if(theCost.Amount > Anvil.Anvil.BuilderSim.GetResourceCap(theCost.Resource))
                                {
                                    ActionText.text = "Unable to Complete";
                                    DescriptionText.text = "Resource limits aren't high enough. Increase your Player Rank to expand your resource limits.";
                                    Button.transform.parent.gameObject.SetActive(false);

                                    if(callback != null)
                                    {
                                        callback();
                                    }

                                    return;
                                }
                                // Only the shortfall, required minus held, is priced, so a
                                // resource already held in full adds nothing.
                                if (theCost.Resource == RTSResource.minerals || theCost.Resource == RTSResource.wood)
                                {
                                    if(theCost.Amount - Anvil.Anvil.BuilderSim.GetResourceAmount(theCost.Resource) > FixedPointNumber.Zero)
                                    {
                                        mGemsNeeded += Anvil.Anvil.BuilderSim.GetPremiumCostForGold(theCost.Amount - Anvil.Anvil.BuilderSim.GetResourceAmount(theCost.Resource)).ToInt();
                                    }
                                }
                                else if (theCost.Resource == RTSResource.food && theCost.Amount - Anvil.Anvil.BuilderSim.GetResourceAmount(theCost.Resource) > FixedPointNumber.Zero)
                                {
                                    // For example, a 200 food shortfall at 100 food per gem gives
                                    // 200 / 100 + 1 = 3 gems.
                                    mGemsNeeded += ((theCost.Amount - Anvil.Anvil.BuilderSim.GetResourceAmount(theCost.Resource)) / gemRates.GetInt("food_per_gem") + 1).ToInt();
                                }
                                else if (theCost.Resource == RTSResource.keys && theCost.Amount - Anvil.Anvil.BuilderSim.GetResourceAmount(theCost.Resource) > FixedPointNumber.Zero)
                                {
                                    mGemsNeeded += Anvil.Anvil.BuilderSim.GetPremiumCostForKeys(theCost.Amount - Anvil.Anvil.BuilderSim.GetResourceAmount(theCost.Resource)).ToInt();
                                }
                            }
                        }
                    }

                    CostText.Setup(RTSResource.gems, mGemsNeeded);
                }
                
                break;

            case GemUseCases.NeedGems:

                // No price is computed here; only the not-enough-gems panel is visible.
                UseGemsPanel.gameObject.SetActive(false);
                NotEnoughGemsPanel.gameObject.SetActive(true);
                
                break;

            case GemUseCases.RefreshFriend:
                // Each cost amount is added directly as a gem count with no conversion rate. The
                // labels and CostText are refreshed for each counted cost.
                var friendCosts = Data.CommandToExecute.GetCosts(Anvil.Anvil.BuilderSim);
                mGemsNeeded = 0;
                for (int idx = 0; idx < friendCosts.Length; ++idx)
                {
                    var theCost = friendCosts[idx] as BuilderResourceCost;
                    if (theCost != null)
                    {
                        mGemsNeeded += theCost.Amount.ToInt();
                        ActionText.text = "Refresh friend?";
                        DescriptionText.text = "Refresh this friend so you can use their shared card again?";
                        CostText.Setup(RTSResource.gems, mGemsNeeded);
                    }
                }
                break;
        }

        // Reached in every case except the over-cap return above.
        if (callback != null)
        {
            callback();
        }
    }

    /// <summary>
    /// Does nothing once this dialog is no longer on the UI stack. Repeated calls, such as Update
    /// on later frames or a message box confirming after the dialog closed, are ignored.
    /// </summary>
    public override void OnExitButtonClicked()
    {
        if (UIManager.Instance.IsDialogOnStack<GemUseDialog>() == false)
        {
            return;
        }

        base.OnExitButtonClicked();
    }

    /// <summary>
    /// The first call sets type to NeedGems and flips both panels, while a call already in NeedGems
    /// closes the dialog. After the switch Update stops repricing, and OnClickUseGemsButton has no
    /// case for NeedGems.
    /// </summary>
    public void SwapPanel()
    {
        if (Data.type == GemUseCases.NeedGems)
        {
            OnExitButtonClicked();
        }
        else
        {
            Data.type = GemUseCases.NeedGems;
            UseGemsPanel.gameObject.SetActive(!UseGemsPanel.gameObject.activeSelf);
            NotEnoughGemsPanel.gameObject.SetActive(!NotEnoughGemsPanel.gameObject.activeSelf);
        }
    }

    /// <summary>
    /// Works in two steps. From any other case it only shows the not-enough-gems panel; from
    /// NeedGems it closes this dialog and leads to the shop's gems tab.
    /// </summary>
    public void OnClickGoToShop()
    {
        if (Data.type != GemUseCases.NeedGems)
        {
            SwapPanel();
        }
        else
        {
            // Navigation is stored in OnCloseAction before the dialog is popped. A shop already
            // lower on the stack is reused by popping back to it; otherwise a new one is pushed on
            // the gems category.
            OnCloseAction = () =>
            {
                if (UIManager.Instance.IsDialogOnStack<ShopDialog>())
                {
                    var shopper = UIManager.Instance.PopToDialog<ShopDialog>();
                    shopper.SwitchTab(ProtoShopCategory.GemsCategory.Proto as ProtoShopCategory);
                }
                else
                {
                    UIManager.Instance.PushDialog<ShopDialog>(new ShopDialog.SetupState()
                    {
                        Category = ProtoShopCategory.GemsCategory.Proto as ProtoShopCategory
                    });
                }
            };

            UIManager.Instance.PopDialog(this);
        }
    }

    /// <summary>
    /// Runs the purchase for Data.type. A failed check whose errors name the gems resource leads to
    /// the not-enough-gems panel, and so does any failed check for the temple switch.
    /// </summary>
    public void OnClickUseGemsButton()
    {
        switch (Data.type)
        {
            case GemUseCases.SwitchGod:
                // The acceleration targets the headquarters building.
                AccelerateTempleSwitchCommand switchCmd = new AccelerateTempleSwitchCommand();
                switchCmd.BuildingId = Anvil.Anvil.BuilderSim.GetHeadquarters().InstanceID;

                // With null passed there is no error list, so any failure leads to SwapPanel
                // below.
                if (switchCmd.CanExecute(Anvil.Anvil.BuilderSim, null))
                {
                    // Unlike the other cases this runs immediately, and the dialog exits before
                    // the follow-up command is tried.
                    Anvil.Anvil.UxManager.ProcessBuilderCommand(switchCmd);

                    OnExitButtonClicked();

                    List<string> errors = new List<string>();

                    if (Data.CommandToExecute != null)
                    {
                        if (Data.CommandToExecute.CanExecute(Anvil.Anvil.BuilderSim, errors))
                        {
                            Anvil.Anvil.UxManager.ProcessBuilderCommand(Data.CommandToExecute);
                        }
                        else
                        {
                            UIManager.Instance.ShowMessageBox(
                                MessageBox.ButtonState.CheckOnly,
                                "Unable to complete with gems",
                                errors[0],
                                OnExitButtonClicked);
                        }
                    }

                    if (Data.callback != null)
                    {
                        Data.callback();
                    }
                }
                else
                {
                    SwapPanel();
                }
                break;

            case GemUseCases.RefreshFriend:
                var cmdn = Data.CommandToExecute;
                var errors1 = new List<string>();
                // The dialog proceeds unless the failure lists the gems resource by name. A
                // failure for other reasons still closes the dialog and defers to the close
                // action.
                if (cmdn.CanExecute(Anvil.Anvil.BuilderSim, errors1) || 
                    !errors1.Contains(RTSResource.gems.ToString()))
                {
                    // Stored as OnCloseAction. It reads the Data field through this when it runs,
                    // not when it is created.
                    OnCloseAction = () =>
                    {
                        // cmdn and CommandToExecute are the same object here, so with
                        // GetResourceFirst set the command is processed only here.
                        if (Data.GetResourceFirst)
                        {
                            Anvil.Anvil.UxManager.ProcessBuilderCommand(cmdn);
                        }

                        // A failed re-check shows the first error and returns, so callback is not
                        // invoked.
                        if (Data.CommandToExecute != null && !Data.GetResourceFirst)
                        {
                            if (Data.CommandToExecute.CanExecute(Anvil.Anvil.BuilderSim, errors1))
                            {
                                Anvil.Anvil.UxManager.ProcessBuilderCommand(Data.CommandToExecute);
                                OnExitButtonClicked();
                            }
                            else
                            {
                                UIManager.Instance.ShowMessageBox(
                                    MessageBox.ButtonState.CheckOnly,
                                    "Unable to complete with gems",
                                    errors1[0],
                                    OnExitButtonClicked);
                                return;
                            }
                        }

                        if (Data.callback != null)
                        {
                            Data.callback();
                        }
                    };

                    OnExitButtonClicked();
                }
                else if (errors1.Contains(RTSResource.gems.ToString()))
                {
                    SwapPanel();
                }
                break;

            case GemUseCases.NeedResources:

                // The title changes before any check, so it changes even when the click ends in
                // SwapPanel.
                ActionText.text = "Buy Resources?";

                if (Data.ResourceType == RTSResource.cMaxResources)
                {
                    Cost[] costs = null;
                    if (Data.CommandToExecute != null)
                    {
                        costs = Data.CommandToExecute.GetCosts(Anvil.Anvil.BuilderSim);
                    }
                    else
                    {
                        costs = Data.Costs;
                    }

                    // Parallel lists in which a resource id and its shortfall share an index.
                    // Resources already covered are left out.
                    var resourceArray = new List<int>();
                    var amountArray = new List<FixedPointNumber>();

                    for (int idx = 0; idx < costs.Length; ++idx)
                    {
                        var theCost = costs[idx] as BuilderResourceCost;
                        if (theCost != null)
                        {
                            FixedPointNumber resourceAmount = Anvil.Anvil.BuilderSim.GetResourceAmount(theCost.Resource);
                            if (theCost.Amount - resourceAmount > FixedPointNumber.Zero)
                            {
                                resourceArray.Add((int)theCost.Resource);
                                amountArray.Add(theCost.Amount - resourceAmount);
                            }
                        }
                    }

                    var cmd = new BuyMultipleResourcesCommand(resourceArray, amountArray);

                    var errors = new List<string>();
                    // Same acceptance rule as RefreshFriend: only a gems-related failure swaps
                    // panels.
                    if (cmd.CanExecute(Anvil.Anvil.BuilderSim, errors) ||
                        !errors.Contains(RTSResource.gems.ToString()))
                    {
                        OnCloseAction = () =>
                        {
                            // The purchase is processed only with GetResourceFirst. Unlike
                            // RefreshFriend, CommandToExecute is then processed in either case if
                            // it passes its check.
                            if (Data.GetResourceFirst)
                            {
                                Anvil.Anvil.UxManager.ProcessBuilderCommand(cmd);
                            }

                            if (Data.CommandToExecute != null)
                            {
                                if (Data.CommandToExecute.CanExecute(Anvil.Anvil.BuilderSim, errors))
                                {
                                    Anvil.Anvil.UxManager.ProcessBuilderCommand(Data.CommandToExecute);
                                    OnExitButtonClicked();
                                }
                                else
                                {
                                    UIManager.Instance.ShowMessageBox(
                                        MessageBox.ButtonState.CheckOnly,
                                        "Unable to complete with gems",
                                        errors[0],
                                        OnExitButtonClicked);
                                    return;
                                }
                            }

                            if (Data.callback != null)
                            {
                                Data.callback();
                            }
                        };

                        OnExitButtonClicked();
                    }
                    else if (errors.Contains(RTSResource.gems.ToString()))
                    {
                        SwapPanel();
                    }
                }
                else
                {
                    // Food asks for the full food cap rather than the shortfall, matching the flat
                    // refill price from Setup. Other resources buy exactly ResourcesNeeded.
                    BuyResourcesCommand cmd = null;

                    if (Data.ResourceType == RTSResource.food)
                    {
                        cmd = new BuyResourcesCommand(
                            Data.ResourceType,
                            Anvil.Anvil.BuilderSim.GetResourceCap(RTSResource.food));
                    }
                    else
                    {
                        cmd = new BuyResourcesCommand(Data.ResourceType, Data.ResourcesNeeded);
                    }

                    var errors = new List<string>();
                    if (cmd.CanExecute(Anvil.Anvil.BuilderSim, errors) ||
                        !errors.Contains(RTSResource.gems.ToString()))
                    {
                        // Same close sequence as the multi-resource case, applied to the
                        // single-resource command.
                        OnCloseAction = () =>
                        {
                            if (Data.GetResourceFirst)
                            {
                                Anvil.Anvil.UxManager.ProcessBuilderCommand(cmd);
                            }

                            if (Data.CommandToExecute != null)
                            {
                                if (Data.CommandToExecute.CanExecute(Anvil.Anvil.BuilderSim, errors))
                                {
                                    Anvil.Anvil.UxManager.ProcessBuilderCommand(Data.CommandToExecute);
                                    OnExitButtonClicked();
                                }
                                else
                                {
                                    UIManager.Instance.ShowMessageBox(
                                        MessageBox.ButtonState.CheckOnly,
                                        "Unable to complete with gems",
                                        errors[0],
                                        OnExitButtonClicked);
                                    return;
                                }
                            }

                            if (Data.callback != null)
                            {
                                Data.callback();
                            }
                        };

                        OnExitButtonClicked();
                    }
                    else if (errors.Contains(RTSResource.gems.ToString()))
                    {
                        SwapPanel();
                    }
                }

                break;
        }
    }

    public override void Cleanup()
    {
        base.Cleanup();
    }

    /// <summary>
    /// While the god-switch case is active, reprices every frame so the shown cost falls as the
    /// wait runs down. The dialog exits once nothing is left to pay, and OnExitButtonClicked's
    /// stack check ignores the calls on later frames.
    /// </summary>
    protected override void Update()
    {
        // Reset each frame so the sum below starts from zero. Other cases leave it at 0.
        mGemsNeeded = 0;

        switch (Data.type)
        {
            case GemUseCases.SwitchGod:

                ActionText.text = "Finish Task?";
                DescriptionText.text = "Use gems to switch God immediately?";

                if (Anvil.Anvil.BuilderSim.NextAllowedTempleSwitch > Anvil.Anvil.BuilderSim.Now)
                {
                    FixedPointNumber secondsRemaining = FixedPointNumber.Max(
                        TimeUtils.ToFixedPointNumber(Anvil.Anvil.BuilderSim.NextAllowedTempleSwitch - Anvil.Anvil.BuilderSim.Now),
                        FixedPointNumber.Zero);

                    mGemsNeeded += Anvil.Anvil.BuilderSim.GetPremiumCostForTime(secondsRemaining).ToInt();
                }

                CostText.Setup(RTSResource.gems, mGemsNeeded);

                Button.ButtonSound = BFButton.ButtonTypes.Other;
                Button.ButtonSoundOverride = "ui_deduct_gold";

                // A zero price means the switch is allowed now or the remaining time costs
                // nothing, so there is nothing to confirm.
                if(mGemsNeeded <= 0)
                {
                    OnExitButtonClicked();
                }

                break;
        }

        base.Update();
    }
}
