/*
 * Lists the building cards the player can place, grouped into tabs by foundation size. Both setup
 * entry points rebuild the tab lists through PopulatePlaceableCards, hide the count markers and
 * then run the callback; SetupFromData also selects the tab named by its data string.
 * PopulatePlaceableCards filters the building cards and sorts each tab so that cards with room
 * left under their build limit come first. It hands each list to PopulateContainer, which reuses,
 * removes or creates button children to match the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using EVVONEX.Anvil;

public class CodexPlaceBuildingDialogReplacement : DialogBase
{
    /// <summary>
    /// Tab order matters: SetupFromData selects the tab at the parsed value, and numTabs
    /// sizes the sorted lists.
    /// </summary>
    protected enum CodexTabs
    {
        Tiny,
        Economy,
        Medium,
        Defense,
        Huge,
        Temple,
        numTabs
    }

    #region Publicly_set_in_Editor
    public TabControl TabController;
    public GameObject BuildingButtonPrefab;
    public List<RectTransform> Containers;
    public List<RectTransform> CountMarkers;
    public Text NumberOfBuilders;
    public int AvailToBuild = 0;
    #endregion

    #region Not_publicly_set

    protected List<int> mNumAvailableSpots;
    protected List<int> mNumAvailableCards;


    #endregion
    public override void Setup(object setupData, Action callback)
	{
        PopulatePlaceableCards();

        // Hide count markers initially
        for (int i = 0; i < CountMarkers.Count; ++i)
        {
            if (CountMarkers[i] != null)
            {
                CountMarkers[i].gameObject.SetActive(false);
            }
        }

        if (callback != null)
        {
            callback();
        }
		
    }

    /// <summary>
    /// data must be the exact name of a CodexTabs member. Enum.Parse throws for any other string,
    /// before a tab is selected or the callback runs.
    /// </summary>
    public override void SetupFromData(string type, string data, Action callback)
    {


        PopulatePlaceableCards();

        // Hide count markers initially
        for (int i = 0; i < CountMarkers.Count; ++i)
        {
            if (CountMarkers[i] != null)
            {
                CountMarkers[i].gameObject.SetActive(false);
            }
        }

        var codexTabEnum = (CodexTabs)Enum.Parse(typeof(CodexTabs), data);
        // The tab index equals the enum value, so "Tiny" selects tab 0 and "Economy" selects
        // tab 1.
        TabController.SelectTab((int)codexTabEnum);

        if (callback != null)
        {
            callback();
        }
    }

    /// <summary>
    /// Rebuilds every tab from the current simulation on each call, so the dialog reflects the
    /// player's current cards, buildings and god.
    /// </summary>
    private void PopulatePlaceableCards()
    {
        // Holds one zero per cap tag.
        mNumAvailableCards = new List<int>();
        for (int i = 0; i < ProtoBuilding.CapTags.Length; ++i)
        {
            mNumAvailableCards.Add(0);
        }

        List<ProtoCard> buildingCards = Anvil.BuilderSim.CardManager.GetAllCardsWithTag(ProtoCard.Tags.building);
        // Get all cards that are game items and have an associated building

        // Add to the appropriate list
        List<List<ProtoCard>> sortedPlaceableCards = new List<List<ProtoCard>>();
        for (int listIdx = 0; listIdx < (int)CodexTabs.numTabs; ++listIdx)
        {
            sortedPlaceableCards.Add(new List<ProtoCard>());
        }

        // Stays null when no god is current, which excludes every god tower in the loop below.
        ProtoId godTower = ProtoId.Null;
        if (Anvil.BuilderSim.GetCurrentGod() != null)
        {
            godTower = Anvil.BuilderSim.GetCurrentGod().GodTowerId;
        }

        for (int buildLoop = 0; buildLoop < buildingCards.Count; ++buildLoop)
        {
            ProtoBuilding buildForCard = buildingCards[buildLoop].GetProtoForLvl(1) as ProtoBuilding;
            if (buildForCard == null)
            {
                continue;
            }

            // The cap type value indexes the tab lists directly, so it must be below numTabs.
            ProtoBuilding.CapType capType = ProtoBuilding.GetCapTypeFromString(buildForCard.FoundationName);
            List<ProtoCard> sortedList = sortedPlaceableCards[(int) capType];
            // Only one-star buildings whose card UX is not hidden are listed.
            if (buildForCard.Stars == 1 && !((ProtoCardUX)buildingCards[buildLoop].UxId.Proto).mHidden)
            {
                // A card whose family contains "god tower" is kept only if it is the current god's
                // tower.
                if (buildForCard.Family.Contains("god tower"))
                {
                    if (!godTower.IsNotNull)
                    {
                        continue;
                    }
                    else if (!buildingCards[buildLoop].Id.Equals(godTower))
                    {
                        continue;
                    }
                }
                RTSCardInstanceData card = Anvil.BuilderSim.CardManager.GetFirstInstanceofProtoID(buildingCards[buildLoop].Id);
                // A temple is listed only while no instance of the card exists or its first
                // instance has mAssociatedInstanceId -1; cards of every other family pass this
                // check.
                if (!buildForCard.Family.Contains("temple") || 
                    (buildForCard.Family.Contains("temple") && (card == null || card.mAssociatedInstanceId == -1)))
                {
                    sortedList.Add(buildingCards[buildLoop]);
                }
            }
        }

        // Containers[i] is paired with tab list i, so Containers must not have more entries than
        // numTabs. A null container leaves its list unsorted and not shown.
        for (int i = 0; i < Containers.Count; i++)
        {
            if (Containers[i] == null)
            {
                continue;
            }

            // Each card's remaining capacity is the limit for the player's level minus the
            // buildings already counted against that limit id; a card without a limit id counts as
            // 0. Cards with capacity above zero come first, and ties are ordered by mSortOrder.
            // For example, a limit of 3 with 3 built gives 0, so that card sorts after a card with
            // 1 left.
            sortedPlaceableCards[i].Sort((a, b) =>
            {
                ProtoCardUX aux = (ProtoCardUX)a.UxId.Proto;
                int playeLevel = Anvil.BuilderSim.GetPlayerLevel();
                int aLimit = 0;
                ProtoBuilding aBuilding = (ProtoBuilding)a.GetProtoForLvl(1);
                ProtoId aLimitID = aBuilding.BuildLimitId;
                if (aLimitID.IsNotNull)
                {
                    ProtoBuildLimits limits = (ProtoBuildLimits)aLimitID.Proto;
                    if (limits != null)
                    {
                        aLimit = limits.BuildingLimitForLevel(playeLevel);
                    }
                    aLimit -= Anvil.BuilderSim.GetBuildingsOfLimitId(aLimitID).Count;
                }

                ProtoCardUX bux = (ProtoCardUX)b.UxId.Proto;
                int bLimit = 0;
                ProtoBuilding bBuilding = (ProtoBuilding)b.GetProtoForLvl(1);
                ProtoId bLimitID = bBuilding.BuildLimitId;
                if (bLimitID.IsNotNull)
                {
                    ProtoBuildLimits limits = (ProtoBuildLimits)bLimitID.Proto;
                    if (limits != null)
                    {
                        bLimit = limits.BuildingLimitForLevel(playeLevel);
                    }
                    bLimit -= Anvil.BuilderSim.GetBuildingsOfLimitId(bLimitID).Count;
                }

                if (aLimit > 0 && bLimit > 0)
                {
                    return aux.mSortOrder.CompareTo(bux.mSortOrder);
                }

                if (aLimit > 0 && bLimit <= 0)
                {
                    return -1;
                }

                if (aLimit <= 0 && bLimit > 0)
                {
                    return 1;
                }

                return aux.mSortOrder.CompareTo(bux.mSortOrder);
            });
            PopulateContainer(Containers[i], sortedPlaceableCards[i]);
        }
    }

    /// <summary>
    /// The label in the marker's first child is always set to "!", not to the value; the marker is
    /// shown only when value is positive.
    /// </summary>
    private void SetCountMarker(RectTransform countMarker, int value)
    {
        if (countMarker == null)
        {
            return;
        }

        Text label = countMarker.GetChild(0).GetComponent<Text>();
        if (label != null)
        {
            label.text = "!";
        }
        countMarker.gameObject.SetActive(value > 0);
    }

    private void PopulateContainer(RectTransform container, List<ProtoCard> cards)
    {
        int numButtons = cards.Count;
        GameObject buttonPrefab = BuildingButtonPrefab;

        // Surplus buttons are removed from the end. Detaching comes before Destroy because Destroy
        // takes effect later in the frame: without SetParent(null), childCount would not drop and
        // this loop would not end.
        while (container.childCount > numButtons)
        {
            Transform child = container.GetChild(numButtons);
            child.SetParent(null);
            Destroy(child.gameObject);
        }

        // Adds only the missing buttons; with 2 children and 5 cards, buttons at indices 2 to 4
        // are created.
        for (int i = container.childCount; i < numButtons; ++i)
        {
            GameObject button = Instantiate(buttonPrefab);
            RectTransform rectTransform = button.GetComponent<RectTransform>();
            rectTransform.SetParent(container, false);
        }

        for (int i = 0; i < numButtons; ++i)
        {
            GameObject button = container.GetChild(i).gameObject;
            ProtoCard card = cards[i];
            ProtoBuilding building = card.GetProtoForLvl(1) as ProtoBuilding;

            button.name = "button_" + card.Name;

            BuilderButton builderButton = button.GetComponent<BuilderButton>();
            
            BuilderButton.SocketStates state;
            state = BuilderButton.SocketStates.informational;
            // Every button is set up in the informational state for level 1 of its building card.
            builderButton.Setup(state, card, (ProtoCardUX)(card.UxId.Proto), ((ProtoCardUX)(card.UxId.Proto)).FriendlyName, building, 1, 0);
        }
    }
    
    public override void OnExitButtonClicked()
    {
        BFAudioManager.PlaySound("ui_button_close");
        base.OnExitButtonClicked();
    }

    public override void Show()
    {
        base.Show();
        UIManager.Instance.PopLoadScreen(0.5f);
    }

    public override void OnFocused()
    {
        base.OnFocused();
    }
}
