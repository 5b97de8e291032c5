/*
 * A build-mode dialog where the player browses building categories, picks a card to place, manages
 * interior walls and clears expansion plots. Show or Setup builds the category list. Choosing a
 * category calls SetupBuildingCards, which swaps in a card list sorted by SortIndex. OnClickCard
 * then selects a card, sockets a wall card, or pans to an already placed building. mCurrentLimit,
 * SelectedCard, SelectedBuilding and _buildMode.EditWalls are shared state that decides which view
 * each method rebuilds, and OnExitButtonClicked walks back through those views before closing.
 * Setup assigns _buildMode, which most later methods read.
 */
using EVVONEX.Anvil;
using EVVONEX.Core;
using EVVONEX.Core.Localization;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;
using System.Collections.Generic;
using System.Linq;
using EVVONEX.UX.RTS;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class PlaceCardOverlay : DialogBase
{
    public TextMeshProUGUI CardTitle;
    public TextMeshProUGUI CardDescription;
    /// <summary>
    /// Gold and wood labels for the next interior wall purchase, filled by UpdateWallCountText.
    /// </summary>
    public CostText WallGoldCost;
    public CostText WallWoodCost;
    public Transform PurchaseWallButton;
    public TextMeshProUGUI SubWallCountText;

    /// <summary>
    /// Card highlighted for placement. Only OnClickCard sets it, for a non-wall card that passes
    /// the limit checks, and it is cleared whenever the card list is rebuilt or scrolled.
    /// </summary>
    public PlayableCard SelectedCard { get; private set; }
    /// <summary>
    /// Expansion plot picked through ClickExpansion; it stays non-null while the clear-expansion
    /// panel is up, and CancelExpansion resets it.
    /// </summary>
    public RTSBuilderObjectUX SelectedBuilding;

    public List<GameObject> ObjectsToDisableWhenClosing;

    /// <summary>
    /// Set when the close sequence starts, so further exit clicks during the hide animation do
    /// nothing.
    /// </summary>
    bool _exiting = false;

    public BFRelativeSlider SortSliderOut;
    public GameObject SortItem;
    public CanvasGroup SortPulldownCanvasGroup;
    public CanvasGroup SortCanvasGroup;
    public BFSlider SortSlider;
    public TextMeshProUGUI SorterText;
    /// <summary>
    /// Key into UIHelpers.SortFunctionsBuildings that orders the card list; only the sort pulldown
    /// buttons built in Setup change it.
    /// </summary>
    UIHelpers.Sort SortIndex;
    bool _sortShowing = false;
    public BFSlider ResourcesPanel;
    public bool ShowRanges;
    public BFSlider ClearButton;
    public GameObject ClearWallButton;
    public Slider WallSlider;
    public CostText GoldCostExpansion;
    public CostText WoodCostExpansion;
    public BFSlider MainPanel;
    public BFSlider CardDrawer;
    public BFScrollPanel CardScrollPanel;
    public BFScrollPanel CategoryScrollPanel;
    public TextMeshProUGUI CategoryText;
    public TextMeshProUGUI PlacedText;
    public TextMeshProUGUI LimitText;
    /// <summary>
    /// Category whose cards are shown. Null means the category list is shown instead, and
    /// RefreshCards, Show and OnExitButtonClicked test this to decide which view to build.
    /// </summary>
    public ProtoBuildLimits mCurrentLimit;
    /// <summary>
    /// Backing list for the card scroll panel; its setup lambda indexes into this list, so it must
    /// match what was passed to SetupObjects.
    /// </summary>
    List<RTSCardInstanceData> _cards = null;
    RTSBuildModeUX _buildMode;

    public override void Setup(object setupData, Action callback)
    {
        // The callback runs before any of the panel setup below.
        if (callback != null)
            callback();

        // Any scroll of the card panel drops the selection, so a card has to be tapped again after
        // scrolling.
        CardScrollPanel.ActionToPerformOnUpdateScroll = () => { SelectedCard = null; };

        _buildMode = Anvil.ActiveUX as RTSBuildModeUX;
        if (_buildMode != null)
        {
            _buildMode.EditWalls = false;
        }
        UpdateWallCountText();

        // Until the quest manager reports FTUE complete, the dialog opens straight onto the
        // "tower_limit" category and no sort entries are created.
        if (!_buildMode.mBuilderSim.QuestManager.IsFTUEComplete)
        {
            ProtoBuildLimits dLimit = RTSData.LoadedData.GetProtoObject<ProtoBuildLimits>("tower_limit", false);
            SetupBuildingCards(dLimit);
        }
        else
        {
            foreach (KeyValuePair<UIHelpers.Sort, UIHelpers.SortFunctionDef> kvp in UIHelpers.SortFunctionsBuildings)
            {
                // Each pulldown entry is a clone of the SortItem template, placed beside it and
                // labelled with the enum name.
                GameObject go = Instantiate(SortItem);
                go.transform.SetParent(SortItem.transform.parent);
                go.GetComponent<TextMeshProUGUI>().text = (kvp.Key).ToString();
                // Copied into a local so each listener captures its own sort key.
                UIHelpers.Sort index = kvp.Key;
                go.GetComponent<BFButton>().onClick.AddListener(() =>
                {
                    // A click while the pulldown is closed only opens it. While it is open, the
                    // click applies the sort, rebuilds the cards for mCurrentLimit (or the
                    // category list if that is null), and closes the pulldown.
                    if (_sortShowing && _buildMode.mBuilderSim.QuestManager.IsFTUEComplete)
                    {
                        SortIndex = index;
                        SetupBuildingCards();
                        ToggleSortShowing();
                    }
                    else
                    {
                        ToggleSortShowing();
                    }
                });
            }
        }
    }

    /// <summary>
    /// Swaps the collapsed sort label and the pulldown by canvas alpha, plays the same two sounds
    /// in both directions, then flips _sortShowing.
    /// </summary>
    void ToggleSortShowing()
    {
        if (_sortShowing)
        {
            SortSliderOut.Hide();
            SortPulldownCanvasGroup.alpha = 0;
            SortCanvasGroup.alpha = 1;
            BFAudioManager.PlaySound("ui_button_default");
            BFAudioManager.PlaySound("ui_button_banner");

        }
        else
        {
            SortSliderOut.Show();
            SortCanvasGroup.alpha = 0;
            SortPulldownCanvasGroup.alpha = 1;
            BFAudioManager.PlaySound("ui_button_default");
            BFAudioManager.PlaySound("ui_button_banner");


        }
        _sortShowing = !_sortShowing;
    }

    /// <summary>
    /// Shows remaining walls over purchased walls. For example, 5 purchased and 2 used gives "3/5"
    /// and a slider value of 0.6.
    /// </summary>
    public void UpdateWallCountText()
    {
        RTSBuilderSim sim = Anvil.BuilderSim;
        if (sim == null) return;

        int used = sim.NumUsedInteriorWalls;

        string text = (sim.NumInteriorWallsPurchased - used) + "/" + sim.NumInteriorWallsPurchased;
        SubWallCountText.text = text;
        // The float cast avoids integer division, which would turn 3/5 into 0.
        WallSlider.value = (float)(sim.NumInteriorWallsPurchased - used) / sim.NumInteriorWallsPurchased;

        int purchased = sim.NumInteriorWallsPurchased;

        // The cost tables are indexed by the purchased count, so with 5 bought, index 5 gives the
        // price of the sixth wall.
        WallGoldCost.Setup(RTSResource.gold, RTSData.ProtoGlobals.InteriorWallGoldCost[purchased]);
        WallWoodCost.Setup(RTSResource.wood, RTSData.ProtoGlobals.InteriorWallWoodCost[purchased]);
    }

    public void CloseOnClickBuilding()
    {
        MainPanel.Hide();
        CardDrawer.Hide(null, 0.1f);
    }

    public void Open()
    {
        // The panels come back only while this dialog is topmost, so they stay hidden under any
        // dialog pushed above it.
        if (!UIManager.Instance.IsDialogOnTop<PlaceCardOverlay>())
            return;
        MainPanel.Show();
        CardDrawer.Show();
    }

    /// <summary>
    /// Builds the category view from every non-hidden ProtoBuildLimits that has at least one
    /// placeable building card, clears mCurrentLimit, and swaps the visible scroll panel.
    /// </summary>
    private void SetupBuildingCategories()
    {
        CardTitle.gameObject.SetActive(false);
        CardDescription.gameObject.SetActive(false);

        List<ProtoBuildLimits> objs = new List<ProtoBuildLimits>();
        SorterText.text = SortIndex.ToString();
        foreach (ProtoBuildLimits limit in RTSData.LoadedData.GetProtoInstances<ProtoBuildLimits>())
        {
            // The card query runs for every category, including hidden ones, before Hidden is
            // checked.
            List<RTSCardInstanceData> cardsForGroup = Anvil.BuilderSim.CardManager.GetSortedPlaceableBuildings(true, limit, true);
            if (!limit.Hidden && cardsForGroup.Count > 0)
            {
                objs.Add(limit);
            }
        }

        CategoryScrollPanel.SetupObjectFunction = (i, child) =>
        {
            ProtoBuildLimits limit = objs[i];
            if (limit != null)
            {
                child.GetComponent<BuildingCategoryButton>().Setup(limit);
                child.name = "BuildingCategoryButton" + i;
            }
        };

        // Clearing the category first makes RefreshCategoryText hide the category and placed
        // labels.
        mCurrentLimit = null;
        RefreshCategoryText();

        // The panel receives a copy of the filtered list, while the setup lambda reads the
        // original objs.
        CategoryScrollPanel.SetupObjects(new List<ProtoBuildLimits>(objs));
        SortSlider.Hide();

        CardScrollPanel.gameObject.SetActive(false);
        CategoryScrollPanel.gameObject.SetActive(true);
    }

    /// <summary>
    /// Category and placed labels are visible only while a category is open. With a limit of 3 and
    /// 3 placed, the text is "&lt;color=red&gt;Placed: 3 of 3"; with 1 placed it is "Placed: 1 of
    /// 3".
    /// </summary>
    private void RefreshCategoryText()
    {
        CategoryText.gameObject.SetActive(mCurrentLimit != null);
        PlacedText.gameObject.SetActive(mCurrentLimit != null);

        if (mCurrentLimit != null)
        {
            int playerLevel = Anvil.BuilderSim.CardManager.mSimulation.GetPlayerLevel();
            int limit = mCurrentLimit.BuildingLimitForLevel(playerLevel);
            int numBuildings = Anvil.BuilderSim.GetNumBuildingsOfCategory(mCurrentLimit.Id);

            CategoryText.text = mCurrentLimit.FriendlyName;
            // Overrides the activation above, so the placed count is hidden while editing walls.
            PlacedText.gameObject.SetActive(!_buildMode.EditWalls);
            PlacedText.SetText(string.Format("{0}Placed: {1} of {2}", limit - numBuildings <= 0 ? "<color=red>" : string.Empty, numBuildings, limit));
        }
    }

    /// <summary>
    /// Shows the cards of a category, falling back to mCurrentLimit. When both are null,
    /// RefreshCards runs instead, and because mCurrentLimit is null it rebuilds the category list.
    /// RemoveWall supplies a filtered cardsList, and OnClickCard passes back _cards.
    /// </summary>
    public void SetupBuildingCards(ProtoBuildLimits limit = null, List<RTSCardInstanceData> cardsList = null)
    {
        if (limit == null)
        {
            limit = mCurrentLimit;
        }
        if (limit == null)
        {
            RefreshCards();
            return;
        }

        RTSBuilderSim sim = Anvil.BuilderSim;

        _cards = cardsList ?? sim.CardManager.GetSortedPlaceableBuildings(true, limit, true);
        SorterText.text = SortIndex.ToString();

        // Sorts in place, so a caller-supplied list is reordered too.
        _cards.Sort((a, b) =>
        {
            return UIHelpers.SortFunctionsBuildings[SortIndex](a, b);
        });


        // The setup lambda below runs each time the panel sets up a child, including later
        // refreshes, so its highlight test reflects whatever SelectedCard is at that moment.
        SelectedCard = null;
        CardScrollPanel.SetupObjectFunction = (i, child) =>
        {
            RTSCardInstanceData cardData = _cards[i];
            PlayableCard card = child.GetComponent<PlayableCard>();
            if (cardData != null)
            {
                card.Setup(cardData.Proto, cardData, PlayableCard.Mode.Normal);
                // mAssociatedInstanceId of -1 marks a card with no linked world object; any other
                // value is the sim ID that OnClickCard uses to find the placed building.
                bool placed = cardData.mAssociatedInstanceId != -1;

                card.Name.SetText(placed ? "In Use" : string.Empty);
                card.Name.gameObject.SetActive(true);

                // Placed wall cards get Pop(0) on top of the yellow glow that every placed card
                // gets.
                if (card.CardData.GetAssociatedProtoBuilding().IsWall && placed)
                    card.Pop(0);

                card.HighlightButton(SelectedCard != null && SelectedCard.CardData == card.CardData);

                if (placed)
                {
                    card.SetGlowing(placed, Color.yellow);
                }
                else
                {
                    card.SetGlowing(false, null);
                }
                card.CardGlow.GetComponent<Animator>().enabled = false;
            }
            // Runs for every child, even when its card data is null.
            SetupCardForPlaceCardOverlay(card);
        };

        CardScrollPanel.SetupObjects(_cards);

        // Stored after the panel is built so that RefreshCategoryText at the end reports the new
        // category.
        mCurrentLimit = limit;
        CategoryScrollPanel.gameObject.SetActive(false);
        CardScrollPanel.gameObject.SetActive(true);
        // The category named "Walls" switches into wall editing; any other category shows the sort
        // slider only once FTUE is complete.
        if ( limit.FriendlyName == "Walls" )
        {
            ShowWallInfo();
        }
        else if (sim.QuestManager.IsFTUEComplete)
        {
            SortSlider.Show();
        }
        RefreshCategoryText();
    }

    /// <summary>
    /// Hides the in-use panel and makes sure the card has a CanvasGroup that ignores parent groups,
    /// adding one if it is missing.
    /// </summary>
    void SetupCardForPlaceCardOverlay(PlayableCard card)
    {
        card.InUsePanel.SetActive(false);
        CanvasGroup cg = card.GetComponent<CanvasGroup>();
        if (cg == null) cg = card.gameObject.AddComponent<CanvasGroup>();
        cg.ignoreParentGroups = true;
    }

    /// <summary>
    /// Tries to buy one interior wall. CanExecute fills the error list: a "gold" or "wood" error
    /// opens the gem dialog with the command queued, and any other error shows its first message. A
    /// failure with an empty list only refreshes the count.
    /// </summary>
    public void OnClickPurchaseWall()
    {
        RTSBuilderSim sim = Anvil.BuilderSim;

        if (sim == null) return;
        PurchaseInternalWallCommand cmd = new PurchaseInternalWallCommand(sim);
        List<string> errors = new List<string>();
        if (cmd.CanExecute(sim, errors))
        {
            Anvil.UxManager.ProcessBuilderCommand(cmd);
            BFAudioManager.PlaySound("ui_button_buy");
        }
        else if (errors.Count > 0)
        {
            BFAudioManager.PlaySound("ui_error");
            if (errors.Contains("gold") || errors.Contains("wood"))
            {
                GemUseDialog.SetupData data = new GemUseDialog.SetupData
                {
                    type = GemUseDialog.GemUseCases.NeedResources,
                    ResourceType = RTSResource.cMaxResources,
                    CommandToExecute = cmd,
                    GetResourceFirst = true,
                    callback = () => { UpdateWallCountText(); }
                };

                UIManager.Instance.PushDialog<GemUseDialog>(data);
            }
            else {
                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Limit Reached", errors[0]);
            }
        }

        // Reached on success and failure alike, after the null check.
        UpdateWallCountText();
    }

    public void OnClickCard(PlayableCard card)
    {
        // Check if god card is exclusive to current god.
        CardTitle.gameObject.SetActive(false);
        CardDescription.gameObject.SetActive(false);
        // Any non-zero value of this preference turns on the bypass.
        bool ignoreGodRestrict = PlayerPrefs.GetInt("IgnoreGodRestrictions", 0) == 0 ? false : true;
        // A card with no data and index -1 counts as locked.
        if (card.CardData == null && card.CardIndex == -1)
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Card Locked", "Play more to unlock this card");
            return;
        }
        if (!ignoreGodRestrict && card.CardProto.IsGodExclusive && !card.CardProto.GodExclusiveTo.Equals(Anvil.BuilderSim.GetCurrentGodName()))
        {
            ProtoGod god = RTSData.LoadedData.GetProtoObject<ProtoGod>(card.CardProto.GodExclusiveTo, false);
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, string.Format("{0} Exclusive", god.GodFriendlyName), string.Format("{0} must be patron god to use.", god.GodFriendlyName), null, null);

            return;
        }

        // Looked up before the branches, but used only to pan to an already placed non-wall
        // building.
        RTSBaseObjectUX ux = Anvil.ActiveUX.SimIDToUnityMap.GetOrDefault(card.CardData.mAssociatedInstanceId);
        // Wall cards never become SelectedCard. Clicking the wall already associated does nothing;
        // otherwise the wall is socketed and the cards are rebuilt from the same _cards list,
        // sorted again.
        if (card.CardData.GetAssociatedProtoBuilding().IsWall)
        {
            RTSBuilderSim sim = Anvil.BuilderSim;
            if (Anvil.BuilderSim.AssociatedWall == card.CardData.mInventoryIdx)
            {
            }
            else
            {
                SocketWallCardCommand cmd = new SocketWallCardCommand(card.CardData.mInventoryIdx);
                if (cmd.CanExecute(sim))
                {
                    Anvil.UxManager.ProcessBuilderCommand(cmd);
                    SetupBuildingCards(mCurrentLimit, _cards);
                }
            }
        }
        else
        {
            // For other cards, clicking the selected card again deselects it and blanks the texts,
            // while clicking a placed card pans the camera instead of selecting it.
            if (SelectedCard != null)
                SelectedCard.HighlightButton(false);
            if (SelectedCard == card)
            {
                SelectedCard = null;
                CardTitle.SetText(string.Empty);
                CardDescription.SetText(string.Empty);
            }
            else
            {
                if (card.CardData.mAssociatedInstanceId != -1)
                {
                    SelectedCard = null;
                    Anvil.ActiveUX.TerrainVisual.ActiveCameraControl.PanToBuilding(ux, 0.5f);
                }
                else
                {

                    // The debug flag skips both limit checks.
                    bool ignoreRequirements = Anvil.BuilderSim.GetDebugPlayerFlag(RTSBuilderSim.DebugFlags.IgnoreBuildingRequirements);
                    if (!ignoreRequirements)
                    {
                        // Check if hitting a max building constraint.
                        int playerLevel = Anvil.BuilderSim.CardManager.mSimulation.GetPlayerLevel();
                        // Two limits apply, each scaled by player level: the count of placed
                        // buildings in the card's category, and the count of the card's own proto.
                        // With a limit of 4 and 4 placed, the click is refused with an error
                        // sound, and because the old highlight was already removed, nothing stays
                        // selected.
                        ProtoBuildLimits category = card.CardProto.Category.Proto as ProtoBuildLimits;
                        if (category != null)
                        {
                            int limit = category.BuildingLimitForLevel(playerLevel);
                            int numPlaced = Anvil.BuilderSim.GetNumBuildingsOfCategory(card.CardProto.Category);

                            if (numPlaced >= limit)
                            {
                                SelectedCard = null;
                                BFAudioManager.PlaySound("ui_error");
                                return;
                            }
                        }

                        ProtoBuildLimits useLimit = card.CardProto.UseLimit.Proto as ProtoBuildLimits;
                        if (useLimit != null)
                        {
                            int limit = useLimit.BuildingLimitForLevel(playerLevel);
                            int numPlaced = Anvil.BuilderSim.GetNumBuildingsOfProto(card.CardProto);

                            if (numPlaced >= limit)
                            {
                                SelectedCard = null;
                                BFAudioManager.PlaySound("ui_error");
                                return;
                            }
                        }
                    }

                    SelectedCard = card;
                    SelectedCard.HighlightButton(true);
                    ProtoCardUX cardUx = (ProtoCardUX)card.CardProto.UxId.Proto;
                    CardTitle.gameObject.SetActive(true);
                    CardDescription.gameObject.SetActive(true);
                    CardTitle.SetText(cardUx.FriendlyName);
                    CardDescription.SetText(cardUx.FriendlyDesc);
                    BFAudioManager.PlaySound("ui_button_card");
                }
            }
        }
    }

    /// <summary>
    /// With no category open, the category list is rebuilt; otherwise only the existing card panel
    /// is refreshed, and _cards is not queried again.
    /// </summary>
    private void RefreshCards()
    {
        if (mCurrentLimit == null)
        {
            SetupBuildingCategories();
        }
        else
        {
            CardScrollPanel.Refresh(false);
        }

        RefreshCategoryText();
    }

    /// <summary>
    /// Opens the clear-expansion panel for a plot, and clicking the same plot again closes it.
    /// </summary>
    public void ClickExpansion(RTSBuilderObjectUX building)
    {
        if(building == SelectedBuilding)
        {
            //close the panel
            CancelExpansion();
            return;
        }

        // SelectedCard is never a wall card, so passing it back to OnClickCard takes the toggle
        // path that deselects it.
        if (SelectedCard != null)
            OnClickCard(SelectedCard);

        SortSlider.Hide();
        ResourcesPanel.Show();
        PurchaseWallButton.gameObject.SetActive(false);
        ClearWallButton.gameObject.SetActive(false);
        SelectedBuilding = building;
        // Prices come from the expansion tier proto linked to the building's sim object.
        ProtoExpansionPriceTier expansionTier = (ProtoExpansionPriceTier)((RTSBuilderObject)SelectedBuilding.SimObject).ExpansionTier.Proto;
        GoldCostExpansion.Setup(RTSResource.gold, expansionTier.GoldCost, true);
        WoodCostExpansion.Setup(RTSResource.wood, expansionTier.WoodCost, true);
        MainPanel.Hide();
        CardDrawer.Hide(null, 0.1f);
        ClearButton.Show();
    }

    /// <summary>
    /// Closes the expansion panel. The resources panel stays up while editing walls, because wall
    /// editing also uses it. The sort slider returns only if the card list is showing and FTUE is
    /// complete.
    /// </summary>
    public void CancelExpansion(bool showPanels = true)
    {
        ClearButton.Hide();

        if( ! ((RTSBuildModeUX)Anvil.ActiveUX).EditWalls )
        {
            ResourcesPanel.Hide();
        }

        if (showPanels)
        {
            MainPanel.Show();
            CardDrawer.Show();
            if (CardScrollPanel.gameObject.activeInHierarchy && Anvil.BuilderSim.QuestManager.IsFTUEComplete)
            {
                SortSlider.Show();
            }
        }
        SelectedBuilding = null;
    }

    /// <summary>
    /// The result of CanExecute is ignored, and the error list decides the path. A missing gold or
    /// wood resource opens the gem dialog with the command queued. An HQ upgrade error produces no
    /// message box, and any other error shows its first message.
    /// </summary>
    public void ClickExpansionUnlock()
    {
        if (SelectedBuilding == null)
            return;

        ClearExpansionCommand clearBuilding = new ClearExpansionCommand(SelectedBuilding.SimID);
        List<string> errors = new List<string>();
        clearBuilding.CanExecute(Anvil.BuilderSim, errors);

        if (errors.Count == 0)
        {
            Anvil.UxManager.ProcessBuilderCommand(clearBuilding);
            CancelExpansion();
        }
        else if (errors.Contains(RTSResource.gold.ToString()) || errors.Contains(RTSResource.wood.ToString()))
        {
            GemUseDialog.SetupData data = new GemUseDialog.SetupData
            {
                type = GemUseDialog.GemUseCases.NeedResources,
                ResourceType = RTSResource.cMaxResources,
                GetResourceFirst = true,
                CommandToExecute = clearBuilding,
                callback = () => { CancelExpansion(); }
            };
            UIManager.Instance.PushDialog<GemUseDialog>(data);
            return;
        }
        else if(!errors.Contains(UIHelpers.GetHQUpgradeLine()))
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Unable to complete action!", errors[0]);
        }
    }

    /// <summary>
    /// Enters wall editing: the clear button shows, the selection and foundations are hidden, and
    /// the purchase button appears. Interior walls are redrawn only when a wall card is associated
    /// (AssociatedWall is not -1).
    /// </summary>
    void ShowWallInfo()
    {
        //Show Wall Info UX
        RTSBuildModeUX ux = _buildMode;
        _buildMode.EditWalls = true;

        if (ux != null)
        {
            ClearWallButton.SetActive(true);
            ux.SetSelectedObject(null, false, false);
            SortSlider.Hide();
            ux.SetFoundationVisibility(false);
            PurchaseWallButton.gameObject.SetActive(true);
            if (Anvil.BuilderSim.AssociatedWall != -1)
            {
                ux.TerrainVisual.DeploymentUX.UpdateInteriorWalls(ux.mBuilderSim);
            }
            ResourcesPanel.Show();
        }

        UpdateWallCountText();
    }

    /// <summary>
    /// Steps back one level per click. An open expansion panel only clears the selection. In wall
    /// editing, with a category open it returns to the category list and leaves wall mode, and
    /// without one it re-enters ShowWallInfo. An open category returns to the list once FTUE is
    /// complete. Only otherwise does the dialog close.
    /// </summary>
    public override void OnExitButtonClicked()
    {
        if (_exiting)
            return;

        if (ClearButton.Showing)
        {
            ((RTSBuildModeUX)Anvil.ActiveUX).SetSelectedObject(null, false, false);
            return;
        }

        if (_buildMode.EditWalls)
        {
            if (mCurrentLimit != null)
            {
                _buildMode.TerrainVisual.DeploymentUX.ClearDeployment();
                SetupBuildingCategories();
                ResourcesPanel.Hide();
                ClearWallButton.gameObject.SetActive(false);
                _buildMode.EditWalls = false;
                mCurrentLimit = null;
                _buildMode.SetFoundationVisibility(true);
            }
            else
            {
                ShowWallInfo();
            }
            return;
        }

        if (mCurrentLimit != null && Anvil.BuilderSim.QuestManager.IsFTUEComplete)
        {
            SetupBuildingCategories();
            return;
        }

        // Close sequence. The base exit handler runs from the hide callback of MainPanel, so it
        // waits for that animation.
        _exiting = true;

        _buildMode.TerrainVisual.Grid.ClearCellColors();
        _buildMode.SetSelectedObject(null, false, false);
        _buildMode.BuilderOverlay.SetCameraOverheadMode(false);
        _buildMode.SetFoundationVisibility(false);
        CardDrawer.Hide(null, 0.1f);
        MainPanel.Hide(() =>
        {
            base.OnExitButtonClicked();
        });

        for (int i = 0; i < ObjectsToDisableWhenClosing.Count; ++i)
        {
            ObjectsToDisableWhenClosing[i].SetActive(false);
        }

        if (_buildMode != null)
        {
            _buildMode.EditWalls = false;
            _buildMode.TerrainVisual.DeploymentUX.ClearDeployment();
        }

        // The PVP state update is sent on close only when the command reports it can execute.
        UpdatePVPStateCommand cmd = new UpdatePVPStateCommand();
        if (cmd.CanExecute(_buildMode.mBuilderSim))
        {
            Anvil.UxManager.ProcessBuilderCommand(cmd);
        }
    }

    /// <summary>
    /// Opens the "wall_limit" cards that have no linked world object. Passing the filtered list
    /// makes SetupBuildingCards show only those cards.
    /// </summary>
    public void RemoveWall()
    {
        ProtoBuildLimits limit = RTSData.LoadedData.GetProtoObject<ProtoBuildLimits>("wall_limit", false);
        List<RTSCardInstanceData> cards = Anvil.BuilderSim.CardManager.GetSortedPlaceableBuildings(true, limit, true);

        //Filter out cards not available
        for (int i = cards.Count - 1; i >= 0; i--)
        {
            if (cards[i].mAssociatedInstanceId != -1)
                cards.RemoveAt(i);
        }

        if (cards.Count > 0)
        {
            SetupBuildingCards(limit, cards);
            CardDrawer.Show();
            MainPanel.Show();
            _buildMode.TerrainVisual.DeploymentUX.ClearDeployment();
            _buildMode.SetFoundationVisibility(false);
        }
        else
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "All Walls Cards Placed", "All Wall cards are currently placed");
        }

    }

    /// <summary>
    /// Clears the interior walls when the command allows it, then refreshes the count and the next
    /// wall's cost.
    /// </summary>
    public void ClickWallClear()
    {
        ClearInternalWallsCommand cmd = new ClearInternalWallsCommand();
        if(cmd.CanExecute(Anvil.BuilderSim))
        {
            Anvil.UxManager.ProcessBuilderCommand(cmd);
            UpdateWallCountText();
        }
    }

    public override void Show()
    {
        MainPanel.Show();
        CardDrawer.Show();
        SortPulldownCanvasGroup.alpha = 0;
        base.Show();
        RectTransform boundingRect = SortSliderOut.GetComponent<RectTransform>();

        // Positions the pulldown by its own height, so a 500-unit-high rect gets a y offset of
        // -330.
        SortSliderOut.OffsetPos = new Vector2(0, -boundingRect.rect.height + 170);
        // The category list is rebuilt only when no category is open, so reopening keeps the last
        // category.
        if (mCurrentLimit == null)
        {
            SetupBuildingCategories();
        }
    }

    /// <summary>
    /// Refreshes the cards and labels when the dialog regains focus, for example after a dialog
    /// pushed on top of it closes.
    /// </summary>
    public override void OnFocused()
    {
        base.OnFocused();
        RefreshCards();
    }
}
