/*
 * Lists the boosts on sale in a scroll panel and shows the active boost in CurrentBoostItem. Setup
 * fetches the items for the player's level, installs the row builder and fills the top card. Show
 * then builds the rows from _boostItems, so Setup must come first. A purchase made from a row
 * calls Refresh again, followed by the top card's fade-in.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using System;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;

public class BoostsDialog : DialogBase
{
    public BFScrollPanel BoostsScrollPanel;
    public BoostItem CurrentBoostItem;

    private List<ProtoShopItem> _boostItems;

    public override void Setup(object state, Action callback)
    {
        _boostItems = ProtoShopItem.GetShopItems(ProtoShopCategory.BoostCategory.Proto as ProtoShopCategory, EVVONEX.Anvil.Anvil.BuilderSim.GetPlayerLevel(), EVVONEX.Anvil.Anvil.BuilderSim);

        BoostsScrollPanel.SetupObjectFunction = (int i, Transform t) =>
        {
            BoostItem button = t.GetComponent<BoostItem>();
            if (button != null)
            {
                button.Setup(_boostItems[i], i);
                button.SelectCallback = () =>
                {
                    Refresh();
                    CurrentBoostItem.FadeIn.Show(true);
                };
            }
        };

        Refresh();

        base.Setup(state, callback);
    }

    /// <summary>
    /// With no instance of the sim's boost card, the top card switches to its empty state but still
    /// fades in.
    /// </summary>
    void Refresh()
    {
        RTSCardManager mangager = EVVONEX.Anvil.Anvil.BuilderSim.CardManager;
        RTSCardInstanceData instance = mangager.GetInstance(EVVONEX.Anvil.Anvil.BuilderSim.BoostCard);
        if (instance == null)
        {
            CurrentBoostItem.ToggleInfo(false);
            CurrentBoostItem.FadeIn.Show(true);
        }
        else
        {
            CurrentBoostItem.Setup(instance.Proto);
        }
    }

    public override void Show()
    {
        base.Show();

        BoostsScrollPanel.SetupObjects(_boostItems);
    }
}
