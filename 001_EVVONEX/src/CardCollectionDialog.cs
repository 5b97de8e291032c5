/*
 * Runs the card collection screen: a scrolling list of cards filled from
 * Anvil.BuilderSim.CardManager, plus side panels for card details, fusion and promotion, deck
 * editing and selling. Five bool flags, together with CurrentCardCategory and InOtherCategory,
 * decide what PopulateCards lists: the instances of one card type, fusion materials, favorites,
 * best cards, or the top-level list of card types with unowned ones grayed out. The toggle methods
 * change these flags, swap button visibility, resize the scroll panel, and end by calling
 * PopulateCards, so the list follows every state change. Setup builds the sort buttons and stores
 * the SetupData; the first Show positions the sliders, populates after a short delay and opens the
 * panel the requested mode asks for. Clicks on list entries go through ClickCard, which hands them
 * to selling, card info, fusion or the deck editor, depending on which mode is active.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using EVVONEX;
using EVVONEX.Anvil;
using EVVONEX.UX.RTS;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using HelperExtensions = EVVONEX.Core.HelperExtensions;

/// <summary>
/// Receives sim events through HandleSimEvent and drag notifications through OnDragStarted and
/// OnDragEnded. Most public fields are used directly, with no null checks. Fusion and EditDeck are
/// the exceptions: when they are null, they are created from their prefabs on first use.
/// </summary>
public class CardCollectionDialog : DialogBaseWithListener
{
    /// <summary>
    /// Requested mode carried in SetupData. Show acts on Fusion, EditDeck and Info, and
    /// OnExitButtonClicked checks Info and EditDeck. Collection and Selling are not referenced
    /// anywhere in this class.
    /// </summary>
    public enum Mode
    {
        Collection,
        Info,
        EditDeck,
        Fusion,
        Selling
    }

    /// <summary>
    /// Setup stores this as _setupData. A non-null value changes how the dialog closes:
    /// OnSuccessfulDeckSave pops the whole dialog, and with Mode.Info or Mode.EditDeck the exit
    /// button closes the dialog instead of stepping back one panel.
    /// </summary>
    public sealed class SetupData
    {
        public RTSCardInstanceData Card; // which card is projected, if any
        public Mode Mode; // what mode should be entered for this populate
        public UIHelpers.Sort SortingMode; // which sort mode should be defaulted to
        public Action callback; // passed on to the deck editor
    }

    // Base
    public RectTransform AllContainer;
    /// <summary>
    /// Hidden while the card info panel, the deck editor or sell mode is open, and shown again when
    /// they close.
    /// </summary>
    public BFFader CollectionTitleCanvasGroup;
    public GameObject BattleDeckPanel;
    /// <summary>
    /// Each populate method gives this panel a new SetupObjectFunction closure over its own sorted
    /// list, then calls SetupObjects. Refresh(false) is used where only the per-card visuals need
    /// updating.
    /// </summary>
    public BFCardScrollPanel CardScrollPanel;
    /// <summary>
    /// Shows the "+N" total of the selected cards' sell values, written by RefreshSell.
    /// </summary>
    public TextMeshProUGUI SellValueText;
    /// <summary>
    /// SellButton and SellConfirmButton swap visibility when sell mode is entered or cancelled.
    /// </summary>
    public GameObject SellButton;
    public GameObject SellConfirmButton;

    // Sort
    [Header("Sorting")]
    public GameObject SortItem;

    /// <summary>
    /// ToggleSortShowing swaps the alpha of this group and SortCanvasGroup, so only one of the two
    /// is visible at a time.
    /// </summary>
    public CanvasGroup SortPulldownCanvasGroup;
    public CanvasGroup SortCanvasGroup;
    /// <summary>
    /// Its OffsetPos depends on SortSlider's height, so it is recalculated after each rebuild of
    /// the sort buttons.
    /// </summary>
    public BFRelativeSlider SortDropdownSlider;
    /// <summary>
    /// ShowPos and HidePos are computed from the layout on the first Show.
    /// </summary>
    public BFSlider SortSlider;

    // Card Info
    [Header("CardInfo")]
    public PlayableCard SelectedCard;

    public TextMeshProUGUI CardName;
    public Transform CardTagContainer;
    public TextMeshProUGUI CardTag;
    public TextMeshProUGUI CardDescription;
    public Transform StatsContainer;
    public GameObject StatsObject;
    /// <summary>
    /// Its rect width is used to shrink the scroll panel and to offset the sort slider, so those
    /// layouts depend on this panel's size.
    /// </summary>
    public BFRelativeSlider CardInfoSlider;

    /// <summary>
    /// Hidden while the fusion panel is shown, and shown again when fusion closes.
    /// </summary>
    public BFFader CardInfoFader;
    /// <summary>
    /// ClickDetails and ClickGoToBigDetails swap this fader with BigCardInfoPanelFader.
    /// </summary>
    public BFFader CardInfoPanelFader;
    public GameObject SkillsPanel;
    public GameObject SkillSlider;
    /// <summary>
    /// SetupCardInfo sets this to the current XP fraction, or to 1 at max level; XPSliderProjected
    /// is reset to 0 each time.
    /// </summary>
    public Slider XPSliderCurrent;
    public Slider XPSliderProjected;
    /// <summary>
    /// The same text object is handed to the Fusion instance, so both write to one label.
    /// </summary>
    public TextMeshProUGUI SublevelToLevelText;
    public BFButton StarUpButton;
    public TextMeshProUGUI StarUpButtonText;
    public BFButton LevelUpButton;

    // Big stuff
    [Header("BigInfo")]
    public BFFader BigCardInfo;

    public PlayableCard BigSelectedCard;
    public TextMeshProUGUI BigCardName;
    public Transform BigCardTagContainer;
    public TextMeshProUGUI BigCardTag;
    public TextMeshProUGUI FavoriteButtonText;
    public BFButton BigCardDetailsButton;
    public Transform BigStatsContainer;
    public GameObject BigStatsObject;
    public BFFader BigCardInfoPanelFader;
    /// <summary>
    /// SetupCardInfo hides this button for xp-tagged or disposable cards, matching the check in
    /// ClickShare.
    /// </summary>
    public GameObject ShareButton;
    public TextMeshProUGUI RarityText;

    // Fusion
    [Header("Fusion")]
    public CardImprove Fusion;

    /// <summary>
    /// Instantiated at most once by InitialSetupImproveCard, then kept in Fusion.
    /// </summary>
    public GameObject FusionPrefab;
    public BFFader FusionFader;
    /// <summary>
    /// Shown in place of the card list when PopulateCardsForFusion finds no usable materials.
    /// </summary>
    public TextMeshProUGUI StarUpHintText;

    // Edit Deck
    [Header("Edit Deck")] 
    public EditDeck EditDeck;
    public GameObject EditDeckPrefab;
    /// <summary>
    /// Replaced by the slider component on the EditDeck instance created from EditDeckPrefab.
    /// </summary>
    public BFRelativeSlider EditDeckSlider;
    public GameObject EditDeckButton;

    // Categorization Assets
    public Sprite FavoriteFrameImage;
    /// <summary>
    /// Frame sprites for the "Favorites" and "Best" entries that PopulateCards adds while the deck
    /// is being edited.
    /// </summary>
    public Sprite BestCardsFrameImage;

    // Other
    public TextMeshProUGUI SorterText;

    // Data

    private UIHelpers.Sort mSortIndex;
    /// <summary>
    /// The card whose details are open. Entries are compared to it by reference to decide glow and
    /// bump. SelectCard on this same card closes the panel, and closing the info panel sets it back
    /// to null.
    /// </summary>
    private RTSCardInstanceData _selectedCardInstance;

    /// <summary>
    /// When not Null, PopulateCards lists the owned instances of this card type instead of the
    /// top-level list, unless fusion is showing.
    /// </summary>
    public ProtoId CurrentCardCategory = ProtoId.Null;
    /// <summary>
    /// Holds "favorites", "best" or String.Empty; PopulateCards compares it against these exact
    /// strings to route to the matching list.
    /// </summary>
    private string InOtherCategory = String.Empty;
    /// <summary>
    /// The five flags below record which overlays are open. PopulateCards and ClickCard read them
    /// to pick the list and the click behaviour.
    /// </summary>
    private bool _sortShowing;
    private bool _cardInfoShowing;
    private bool _fusionShowing;
    private bool _editDeckShowing;
    private bool _sellingShowing;
    /// <summary>
    /// Keyed by the index of each skill in the filtered skill list; SetupCardInfo clears it before
    /// refilling, so keys never collide.
    /// </summary>
    public Dictionary<int, SkillXPSlider> SkillXPSliders = new Dictionary<int, SkillXPSlider>();
    public List<ProtoCard> CurrentLocked = new List<ProtoCard>();
    /// <summary>
    /// Inventory indices of cards picked for sale. The list is cleared on entering sell mode, after
    /// confirming and on cancel.
    /// </summary>
    public List<int> _cardsToSell = new List<int>();
    private CardCollectionDialog.SetupData _setupData;


    // Set to keep track of which cards the player has opened without having opened another card
    // Used to avoid a bug where spamming rapidly clicking a card would stall the game
    private HashSet<ProtoId> ClickedCardCategories = new HashSet<ProtoId>();

    /// <summary>
    /// The setter also writes the label, so every assignment of the sort keeps SorterText in step.
    /// </summary>
    public UIHelpers.Sort SortIndex
    {
        get { return mSortIndex; }
        set
        {
            mSortIndex = value;
            SorterText.text = mSortIndex.ToString();
        }
    }

    /// <summary>
    /// A setupData of another type leaves _setupData null through the as-cast, and the dialog then
    /// behaves as if opened with no data. One sort button is cloned per UIHelpers.SortFunctions
    /// entry as a sibling of SortItem; SetupInstancesSort and SetupCategorySorts later reuse those
    /// children.
    /// </summary>
    public override void Setup(object setupData, Action callback)
    {
        _setupData = setupData as CardCollectionDialog.SetupData;
        SetSimulation(Anvil.BuilderSim);
        if (_setupData != null) 
        {
            SortIndex = _setupData.SortingMode;
        }
        // Setup sorts
        foreach (KeyValuePair<UIHelpers.Sort, UIHelpers.SortFunctionDef> kvp in UIHelpers.SortFunctions)
        {
            GameObject clone = Instantiate(SortItem);
            clone.transform.SetParent(SortItem.transform.parent);
            clone.transform.localScale = Vector3.one;
            clone.GetComponent<TextMeshProUGUI>().text = kvp.Key.ToString();
            // Copied into a local so each button's closure applies its own sort key.
            UIHelpers.Sort index = kvp.Key;
            clone.GetComponent<BFButton>().onClick.AddListener(() =>
            {
                // A click while the dropdown is closed only opens it. A click while it is open
                // applies that sort, repopulates and closes the dropdown.
                if (_sortShowing)
                {
                    SortIndex = index;
                    PopulateCurrentTab();
                    ToggleSortShowing();
                }
                else
                {
                    ToggleSortShowing();
                }
            });
        }

        // Only the template is hidden; the clones stay active under the same parent.
        SortItem.SetActive(false);
        SortPulldownCanvasGroup.alpha = 0f;
        SorterText.text = SortIndex.ToString();
        // Dropping a card on the info card selects it with stayOpen true, so dropping the card
        // that is already selected keeps the panel open instead of closing it.
        SelectedCard.RegisterDropTarget(delegate(GameObject obj)
        {
            PlayableCard card = obj.GetComponent<PlayableCard>();
            if (card != null)
            {
                card.transform.localScale = new Vector3(1.2f, 1.2f, 1.2f);
                SelectCard(card.CardData, true);
            }
        });

        if (callback != null)
            callback();
    }

    /// <summary>
    /// Runs its body only while EditDeck is null, so the editor is created and subscribed once. Its
    /// CardsUpdated event feeds RefreshCards.
    /// </summary>
    private void InitialSetupEditDeck()
    {
        // Setup edit deck
        if(EditDeck == null)
        {
            EditDeck = Instantiate(EditDeckPrefab).GetComponent<EditDeck>();
            EditDeck.transform.SetParent(transform, false);
            EditDeck.gameObject.SetActive(true);
            EditDeck.transform.localScale = Vector3.one;
            EditDeckSlider = EditDeck.GetComponent<BFRelativeSlider>();
            EditDeck.CardsUpdated += RefreshCards;
            RectTransform ed = EditDeck.GetComponent<RectTransform>();
            // Offsets the slider by the editor's width minus 15; for example, a width of 400 gives
            // an OffsetPos of (-385, 0).
            EditDeckSlider.OffsetPos = new Vector2(-ed.rect.width + 15f, 0);
            // Taking the card info slider's sibling index moves the editor just before it in the
            // hierarchy, so UGUI draws the editor underneath the card info panel.
            EditDeck.transform.SetSiblingIndex(CardInfoSlider.transform.GetSiblingIndex());
        }
    }

    /// <summary>
    /// Creates the fusion panel once, while Fusion is null, and wires its events, its shared label
    /// and its back reference to this dialog.
    /// </summary>
    private void InitialSetupImproveCard()
    {
        // Setup improve card
        if (Fusion == null)
        {
            CardImprove fusion = Instantiate(FusionPrefab).GetComponent<CardImprove>();
            Fusion = fusion;
            // Parented under CardInfoSlider, so the fusion panel slides in and out with the card
            // info panel.
            Fusion.transform.SetParent(CardInfoSlider.transform, false);
            Fusion.gameObject.SetActive(true);
            FusionFader = fusion.GetComponent<BFFader>();
            Fusion.SublevelToLevelText = SublevelToLevelText;
            Fusion.CardsUpdated += RefreshCards;
            Fusion.Collection = this;
            // The cancel button closes fusion through OnPowerUpCancel, which does nothing if
            // fusion is already closed.
            Fusion.CancelButton.onClick.AddListener( () => { OnPowerUpCancel(); } );
        }   
    }
    
    // Collection
    private void ToggleSortShowing()
    {
        // Each call flips _sortShowing. Opening shows the dropdown and its pulldown group; closing
        // reverses both alpha values.
        BFAudioManager.PlaySound("ui_button_banner");
        if (_sortShowing)
        {
            SortDropdownSlider.Hide();
            SortPulldownCanvasGroup.alpha = 0f;
            SortCanvasGroup.alpha = 1f;
        }
        else
        {
            SortDropdownSlider.Show();
            SortCanvasGroup.alpha = 0f;
            SortPulldownCanvasGroup.alpha = 1f;
        }
        _sortShowing = !_sortShowing;
    }

    /// <summary>
    /// The type and data arguments are not read; only the simulation is set and the callback run.
    /// </summary>
    public override void SetupFromData(string type, string data, Action callback)
    {
        SetSimulation(Anvil.BuilderSim);

        if (callback != null)
            callback();
    }

    /// <summary>
    /// Refreshes the sort label first, then rebuilds the list through the usual PopulateCards
    /// routing.
    /// </summary>
    private void PopulateCurrentTab()
    {
        SorterText.text = SortIndex.ToString();
        PopulateCards();
    }

    #region PopulateCardsHelpers

    /// <summary>
    /// Builds the material list for the open Fusion panel. For a star-up on a max-level card, it
    /// gathers unlocked copies of the same card type plus xp-tagged cards; each call is given the
    /// list from the one before. For a star-up below max level, nothing is gathered, so the hint
    /// shows. For leveling, the list holds xp-tagged cards with positive XP value that are not
    /// star-up material.
    /// </summary>
    public void PopulateCardsForFusion()
    {
        List<RTSCardInstanceData> cards = new List<RTSCardInstanceData>();
        // We only load star up materials if the card we selected is a starup one
        if (Fusion.ForStarUp)
        {
            if (_selectedCardInstance.IsMaxLevel())
            {
                cards = Anvil.BuilderSim.CardManager.GetUnlockedCardsWithProtoId(_selectedCardInstance.CardId, cards);
                cards = Anvil.BuilderSim.CardManager.GetUnlockedCardsWithTag(ProtoCard.Tags.xp, cards);
                // If any of these cards don't match the rarity, remove them
                for (int i = cards.Count - 1; i >= 0; i--)
                {
                    // A candidate is removed if it is the selected card itself, or if it has a
                    // different star count or rarity. It is also removed if it is neither star-up
                    // material nor the same card type. When the selected card has max stars, a
                    // candidate must also be max level and of the same type. Example: for a 3-star
                    // max-level card, a same-type 3-star copy of the same rarity stays, and a
                    // 2-star material goes.
                    if (cards[i].mInventoryIdx == _selectedCardInstance.mInventoryIdx
                        || (_selectedCardInstance.IsMaxStars() && !cards[i].IsMaxLevel())
                        || (cards[i].Stars != _selectedCardInstance.Stars
                            || (!cards[i].Proto.IsStarUpMaterial
                                && cards[i].Proto != _selectedCardInstance.Proto
                                || !cards[i].Proto.Rarity.Equals(_selectedCardInstance.Proto.Rarity))
                            || (_selectedCardInstance.IsMaxStars() && cards[i].Proto != _selectedCardInstance.Proto)))
                    {
                        cards.RemoveAt(i);
                    }
                }
            }
        }
        else
        {
            
            cards = Anvil.BuilderSim.CardManager.GetUnlockedCardsWithTag(ProtoCard.Tags.xp, null);
            // Star up cards may not be fed
            for (int i = cards.Count - 1; i >= 0; i--)
            {
                // Star-up materials and cards worth no XP (mXPValue 0 or below) cannot be fed.
                if(cards[i].Proto.IsStarUpMaterial || cards[i].Proto.mXPValue <= 0)
                    cards.RemoveAt(i);
            }
        }

        // With no materials, the list container is hidden, the hint is shown, and the method
        // returns before CardScrollPanel is touched.
        if (cards.Count == 0)
        {
            AllContainer.gameObject.SetActive(false);
            StarUpHintText.gameObject.SetActive(true);
            return;
        }
        else
        {
            StarUpHintText.gameObject.SetActive(false);
            AllContainer.gameObject.SetActive(true);
        }

        List<ProtoId> battles = new List<ProtoId>();
        var battleCards = RTSData.LoadedData.GetProtoInstances<ProtoGod>();
        for (int i = 0; i < battleCards.Count; i++)
        {
            if(((ProtoGod)battleCards[i]).SignatureGodBattleCardId.IsNotNull)
                battles.Add(((ProtoGod)battleCards[i]).SignatureGodBattleCardId);
        }

        // Rebuilds the sort buttons for the instance sorts, because this list holds instances
        // rather than card types.
        SetupInstancesSort();

        // SortIndex must be a key of UIHelpers.SortFunctions, since the comparer looks it up on
        // every comparison.
        cards.Sort((a, b) => UIHelpers.SortFunctions[SortIndex](a, b));

        if (CardScrollPanel != null)
        {
            CardScrollPanel.SetupObjectFunction = delegate(int index, Transform child)
            {
                RTSCardInstanceData card = cards[index];
                PlayableCard playableCard = child.GetComponent<PlayableCard>();
                if (card != null)
                {
                    playableCard.Setup(card.Proto, card, PlayableCard.Mode.Normal);
                }

                // In this list, selection and glow follow Fusion.CardSelected, which marks chosen
                // materials rather than the inspected card.
                playableCard.SetSelected(Fusion != null && Fusion.CardSelected(playableCard));
                playableCard.SetGlowing(Fusion != null && Fusion.CardSelected(playableCard));
                playableCard.Bump(card == _selectedCardInstance);
                // The check mark shows only in sell mode, for cards whose inventory index is in
                // _cardsToSell.
                playableCard.CheckImage.SetActive(_sellingShowing && _cardsToSell.Contains(playableCard.CardData.mInventoryIdx));

                SetupCardForCollection(playableCard);
            };

            CardScrollPanel.SetupObjects(cards, null);
        }

        // Runs after SetupObjects; a container left with no children is hidden.
        if (AllContainer.childCount < 1)
            AllContainer.gameObject.SetActive(false);
    }

    /// <summary>
    /// Lists every unlocked playable card that is favorited, sorted by the current instance sort.
    /// </summary>
    public void PopulateCardsForFavorites()
    {
        List<RTSCardInstanceData> cards = new List<RTSCardInstanceData>();
        cards = Anvil.BuilderSim.CardManager.GetAllUnlockedPlayableCards(cards);
        AllContainer.gameObject.SetActive(true);

        List<ProtoId> battles = new List<ProtoId>();
        var battleCards = RTSData.LoadedData.GetProtoInstances<ProtoGod>();
        for (int i = 0; i < battleCards.Count; i++)
        {
            if (((ProtoGod)battleCards[i]).SignatureGodBattleCardId.IsNotNull)
                battles.Add(((ProtoGod)battleCards[i]).SignatureGodBattleCardId);
        }

        bool scroll = CurrentCardCategory == ProtoId.Null;
        // Setting this makes later PopulateCards calls route back here.
        InOtherCategory = "favorites";
        SetupInstancesSort();

        // Remove unfavorited
        for (int i = cards.Count - 1; i >= 0; i--)
        {
            if (!cards[i].Favorited)
                cards.RemoveAt(i);
        }

        cards.Sort((a, b) => UIHelpers.SortFunctions[SortIndex](a, b));

        // When no category is open and no selling or deck editing is going on, the first card is
        // selected and the method returns without setting up CardScrollPanel; SelectCard takes
        // over from there.
        if (scroll && cards.Count > 0 && !_sellingShowing && !_editDeckShowing)
        {
            SelectCard(cards[0], false);
            return;
        }

        if (CardScrollPanel != null)
        {
            CardScrollPanel.SetupObjectFunction = delegate(int index, Transform child)
            {
                RTSCardInstanceData card = cards[index];
                PlayableCard playableCard = child.GetComponent<PlayableCard>();
                if (card != null)
                {
                    playableCard.Setup(card.Proto, card, PlayableCard.Mode.Normal);
                }

                playableCard.SetSelected(Fusion != null && Fusion.CardSelected(playableCard));
                playableCard.Name.gameObject.SetActive(card == _selectedCardInstance || (Fusion != null && Fusion.CardSelected(playableCard)));
                playableCard.SetGlowing(card == _selectedCardInstance, null, _cardInfoShowing);
                playableCard.Bump(card == _selectedCardInstance);
                playableCard.CheckImage.SetActive(_sellingShowing && _cardsToSell.Contains(playableCard.CardData.mInventoryIdx));

                SetupCardForCollection(playableCard);
            };

            CardScrollPanel.SetupObjects(cards, null);
        }

        if (AllContainer.childCount < 1)
            AllContainer.gameObject.SetActive(false);
    }

    /// <summary>
    /// Same flow as PopulateCardsForFavorites, but the list comes from
    /// GetAllBestUnlockedPlayableCards and nothing is filtered out afterwards.
    /// </summary>
    public void PopulateCardsForBest()
    {
        List<RTSCardInstanceData> cards = new List<RTSCardInstanceData>();
        cards = Anvil.BuilderSim.CardManager.GetAllBestUnlockedPlayableCards(cards);
        AllContainer.gameObject.SetActive(true);

        List<ProtoId> battles = new List<ProtoId>();
        var battleCards = RTSData.LoadedData.GetProtoInstances<ProtoGod>();
        for (int i = 0; i < battleCards.Count; i++)
        {
            if (((ProtoGod)battleCards[i]).SignatureGodBattleCardId.IsNotNull)
                battles.Add(((ProtoGod)battleCards[i]).SignatureGodBattleCardId);
        }

        bool scroll = CurrentCardCategory == ProtoId.Null;
        InOtherCategory = "best";
        SetupInstancesSort();

        cards.Sort((a, b) => UIHelpers.SortFunctions[SortIndex](a, b));

        if (scroll && cards.Count > 0 && !_sellingShowing && !_editDeckShowing)
        {
            SelectCard(cards[0], false);
            return;
        }

        if (CardScrollPanel != null)
        {
            CardScrollPanel.SetupObjectFunction = delegate(int index, Transform child)
            {
                RTSCardInstanceData card = cards[index];
                PlayableCard playableCard = child.GetComponent<PlayableCard>();
                if (card != null)
                {
                    playableCard.Setup(card.Proto, card, PlayableCard.Mode.Normal);
                }

                playableCard.SetSelected(Fusion != null && Fusion.CardSelected(playableCard));
                playableCard.Name.gameObject.SetActive(card == _selectedCardInstance || (Fusion != null && Fusion.CardSelected(playableCard)));
                playableCard.SetGlowing(card == _selectedCardInstance, null, _cardInfoShowing);
                playableCard.Bump(card == _selectedCardInstance);
                playableCard.CheckImage.SetActive(_sellingShowing && _cardsToSell.Contains(playableCard.CardData.mInventoryIdx));

                SetupCardForCollection(playableCard);
            };

            CardScrollPanel.SetupObjects(cards, null);
        }

        if (AllContainer.childCount < 1)
            AllContainer.gameObject.SetActive(false);
    }

    #endregion

    /// <summary>
    /// The routing order matters. An open category wins unless fusion is showing, then fusion
    /// materials, then favorites or best. Only when none applies is the top-level list of card
    /// types built. A non-empty InOtherCategory with any other value falls through to the top-level
    /// list.
    /// </summary>
    public void PopulateCards()
    {
        if (CurrentCardCategory != ProtoId.Null && !_fusionShowing)
        {
            OnClickOpenCardCategory(CurrentCardCategory.Proto as ProtoCard);
            return;
        }
        else if (_fusionShowing)
        {
            PopulateCardsForFusion();
            return;
        }
        else if (!HelperExtensions.IsNullOrEmpty(InOtherCategory))
        {
            if (InOtherCategory.Equals("favorites"))
            {
                PopulateCardsForFavorites();
                return;
            }
            else if (InOtherCategory.Equals("best"))
            {
                PopulateCardsForBest();
                return;
            }
        }
        
        // The top-level list holds card types, so the category sort buttons replace the instance
        // ones.
        SetupCategorySorts();

        AllContainer.gameObject.SetActive(true);

        List<ProtoCard> cards = new List<ProtoCard>();
        // Each call receives the list from the call before, so xp, building, spell and playable
        // unit cards end up in one list.
        cards = Anvil.BuilderSim.CardManager.GetAllCardsWithTag(ProtoCard.Tags.xp, cards);
        cards = Anvil.BuilderSim.CardManager.GetAllCardsWithTag(ProtoCard.Tags.building, cards);
        cards = Anvil.BuilderSim.CardManager.GetAllCardsWithTag(ProtoCard.Tags.spell, cards);
        cards = Anvil.BuilderSim.CardManager.GetAllPlayableCardsWithTag(ProtoCard.Tags.unit, cards);

        // Remove the battle ones as well as the base cards
        List<ProtoId> battles = new List<ProtoId>();
        // Collects the SignatureGodBattleCardId of each ProtoGod that has one; those ids are
        // dropped from the list below.
        var battleCards = RTSData.LoadedData.GetProtoInstances<ProtoGod>();
        for (int i = 0; i < battleCards.Count; i++)
        {
            if (((ProtoGod)battleCards[i]).SignatureGodBattleCardId.IsNotNull)
                battles.Add(((ProtoGod)battleCards[i]).SignatureGodBattleCardId);
        }

        // The loop runs backwards so that RemoveAt does not shift entries that are still to be
        // checked. The else-if chain removes each card at most once.
        for (int i = cards.Count - 1; i >= 0; i--)
        {
            // Cards whose level-1 form is a building in a family containing "temple" are left out
            // of the collection.
            if (cards[i].GetProtoForLvl(1) is ProtoBuilding && (cards[i].GetProtoForLvl(1) as ProtoBuilding).Family.Contains("temple"))
                cards.RemoveAt(i);
            else if (cards[i].ProtoUx.mHidden)
                cards.RemoveAt(i);
            else if (cards[i].BaseCardId.IsNotNull)
                cards.RemoveAt(i);
            else if (battles.Contains(cards[i].Id))
                cards.RemoveAt(i);
            else if (cards[i].IsFlareCard)
                cards.RemoveAt(i);
            else if (_fusionShowing)
            {
                if (Fusion != null && (!cards[i].IsXpCard || cards[i].IsStarUpMaterial))
                    cards.RemoveAt(i);
            }
            else if (_editDeckShowing && !cards[i].TagBits[ProtoCard.ProtoCardTagBits.Battle_Pos])
                cards.RemoveAt(i);
        }

        // First pass puts owned card types before unowned ones. For example, if a has an instance
        // and b has none, the comparer returns -1 and a comes first; two owned or two unowned
        // types compare as 0.
        cards.Sort((a, b) =>
        {
            RTSCardInstanceData _a = Anvil.BuilderSim.CardManager.GetFirstInstanceofProtoID(a.Id);
            RTSCardInstanceData _b = Anvil.BuilderSim.CardManager.GetFirstInstanceofProtoID(b.Id);
            if (_a == null && _b != null)
            {
                return 1;
            }

            if (_b == null && _a != null)
            {
                return -1;
            }
            return 0;
        });

        cards.Sort((a, b) => UIHelpers.SortFunctionsCategories[SortIndex](a, b));

        // From here on the list mixes ProtoCard entries with string entries, and the setup
        // function checks the type of each one.
        var allObjects = new List<object>(cards.ToArray());

        // add spellbook entries ?
        if (_editDeckShowing && Anvil.BuilderSim.QuestManager.IsFTUEComplete)
        {
            // Inserting "Best" and then "Favorites" at index 0 leaves Favorites first and Best
            // second. This happens only while the deck is being edited and the FTUE is complete.
            allObjects.Insert(0, "Best");
            allObjects.Insert(0, "Favorites");
        }

        if (CardScrollPanel != null)
        {
            CardScrollPanel.SetupObjectFunction = delegate(int index, Transform child)
            {
                object card = allObjects[index];
                var protoCard = card as ProtoCard;
                PlayableCard playableCard = child.GetComponent<PlayableCard>();
                if (protoCard != null)
                {
                    if (protoCard != null)
                    {
                        playableCard.Setup(protoCard, null, PlayableCard.Mode.Normal);
                    }

                    playableCard.SetSelected(false);
                    // A card set up from a type alone glows only if it carries instance data equal
                    // to the selected instance.
                    playableCard.SetGlowing(playableCard.CardData!=null && playableCard.CardData == _selectedCardInstance, null, _cardInfoShowing);
                    playableCard.Bump(playableCard.CardData != null && playableCard.CardData == _selectedCardInstance);

                    // Types with no owned instance, counting promoted versions, are drawn with the
                    // grayscale material and a (0.6, 0.6, 0.6) tint. The owned branch resets every
                    // property the gray branch changes, so a child drawn gray earlier does not
                    // keep those values.
                    if (Anvil.BuilderSim.CardManager.GetFirstInstanceofProtoIDOrPromotedVersions(protoCard.Id) == null)
                    {
                        playableCard.FadeImage.gameObject.SetActive(true);
                        
                        playableCard.ItemImage.material = UIManager.Instance.UiGrayscaleMaterial2DRect;
                        playableCard.CardFrame.material = UIManager.Instance.UiGrayscaleMaterial2DRect;
                        playableCard.RarityBadge.material = UIManager.Instance.UiGrayscaleMaterial2DRect;
                        playableCard.ManaCostPip.GetComponent<Image>().material = UIManager.Instance.UiGrayscaleMaterial2DRect;
                        playableCard.Cost.color = playableCard.Name.color = playableCard.ManaCostPip.GetComponent<Image>().color = playableCard.RarityBadge.color = playableCard.CardFrame.color =  new Color(0.6f, 0.6f, 0.6f);

                    }
                    else
                    {
                        
                        playableCard.FadeImage.gameObject.SetActive(false);
                        playableCard.ItemImage.material = null;
                        playableCard.CardFrame.material = null;
                        playableCard.RarityBadge.material = null;
                        playableCard.ManaCostPip.GetComponent<Image>().material = null;
                        playableCard.CardFrame.color = Color.white;
                        playableCard.RarityBadge.color = Color.white;
                        playableCard.ManaCostPip.GetComponent<Image>().color = Color.white;
                        playableCard.Name.color = Color.white;
                        playableCard.Cost.color = Color.white;
                    }

                    playableCard.Name.gameObject.SetActive(true);
                    SetupCardForCollection(playableCard);
                }
                else
                {
                    string string1 = card as string;
                    if (string1 != null)
                    {
                        // String entries get the same reset as owned cards before their frame
                        // sprite is swapped.
                        playableCard.FadeImage.gameObject.SetActive(false);
                        playableCard.ItemImage.material = null;
                        playableCard.CardFrame.material = null;
                        playableCard.RarityBadge.material = null;
                        playableCard.ManaCostPip.GetComponent<Image>().material = null;
                        playableCard.CardFrame.color = Color.white;
                        playableCard.RarityBadge.color = Color.white;
                        playableCard.ManaCostPip.GetComponent<Image>().color = Color.white;
                        playableCard.Name.color = Color.white;
                        playableCard.Cost.color = Color.white;
                        switch (string1)
                        {
                            case "Favorites":
                                // The mode set here is what ClickCard checks to open Favorites or
                                // Best instead of treating the entry as a card.
                                playableCard.SetMode(PlayableCard.Mode.FavoriteCategory);
                                playableCard.CardFrame.sprite = FavoriteFrameImage;
                                break;
                            case "Best":
                                playableCard.SetMode(PlayableCard.Mode.BestCategory);
                                playableCard.CardFrame.sprite = BestCardsFrameImage;
                                break;
                        }
                    }
                }
            };

            CardScrollPanel.SetupObjects(allObjects, null);
        }

        if (AllContainer.childCount < 1)
            AllContainer.gameObject.SetActive(false);
    }

    /// <summary>
    /// Lists the owned instances of one card type. If there are none, it falls back to the
    /// top-level list and scrolls to that type. Entering from the top level resets the sort and
    /// selects the first instance unless selling or editing the deck.
    /// </summary>
    public void OnClickOpenCardCategory(ProtoCard card)
    {
        // During the FTUE a category cannot be opened again while it is still being opened.
        // Nested calls for the same category return immediately.
        if (!Anvil.BuilderSim.QuestManager.IsFTUEComplete)
        {
            if (ClickedCardCategories.Contains(card.Id))
            {
                return;
            }
            else
            {
                ClickedCardCategories.Add(card.Id);
            }
        }
        List<RTSCardInstanceData> cards = new List<RTSCardInstanceData>();
        cards = Anvil.BuilderSim.CardManager.GetAllInstancesOfProtoID(card.Id);
        
        // If we don't have any cards of that category, reset to default
        if (cards.Count == 0)
        {
            // The category must be cleared before PopulateCards, or PopulateCards would route
            // straight back into this method.
            CurrentCardCategory = ProtoId.Null;
            SortIndex = UIHelpers.Sort.Default;
            PopulateCards();
            CardScrollPanel.ScrollToItem(card);
            // The guard entry is removed on both exits so that the same category can be opened
            // again later.
            ClickedCardCategories.Remove(card.Id);
            return;
        }
        AllContainer.gameObject.SetActive(true);

        List<ProtoId> battles = new List<ProtoId>();
        var battleCards = RTSData.LoadedData.GetProtoInstances<ProtoGod>();
        for (int i = 0; i < battleCards.Count; i++)
        {
            if (((ProtoGod)battleCards[i]).SignatureGodBattleCardId.IsNotNull)
                battles.Add(((ProtoGod)battleCards[i]).SignatureGodBattleCardId);
        }

        // True only when coming from the top level. When PopulateCards reopens the current
        // category, scroll is false, so the chosen sort and the selection are kept.
        bool scroll = CurrentCardCategory == ProtoId.Null;

        if (scroll)
            SortIndex = UIHelpers.Sort.Default;
        
        CurrentCardCategory = card.Id;

        SetupInstancesSort();

        cards.Sort((a, b) => UIHelpers.SortFunctions[SortIndex](a, b));

        if (scroll && cards.Count > 0 && !_sellingShowing && !_editDeckShowing)
        {
            // SelectCard can reach PopulateCards through ToggleCardInfoShowing, which comes back
            // here with CurrentCardCategory already set. The nested pass then has scroll false and
            // does not select again. Unlike the favorites list, this method carries on to set up
            // the panel.
            SelectCard(cards[0], false);
        }

        if (CardScrollPanel != null)
        {
            CardScrollPanel.SetupObjectFunction = delegate (int index, Transform child) {
                RTSCardInstanceData instance = cards[index];
                PlayableCard playableCard = child.GetComponent<PlayableCard>();
                if (instance != null)
                {
                    playableCard.Setup(instance.Proto, instance, PlayableCard.Mode.Normal);
                }
                playableCard.SetSelected(Fusion != null && Fusion.CardSelected(playableCard));
                playableCard.Name.gameObject.SetActive(instance == _selectedCardInstance || (Fusion != null && Fusion.CardSelected(playableCard)));
                playableCard.SetGlowing(instance == _selectedCardInstance, null, _cardInfoShowing);
                playableCard.Bump(instance == _selectedCardInstance);
                playableCard.CheckImage.SetActive(_sellingShowing && _cardsToSell.Contains(playableCard.CardData.mInventoryIdx));

                SetupCardForCollection(playableCard);
            };

            CardScrollPanel.SetupObjects(cards, null);
        }

        if (AllContainer.childCount < 1)
            AllContainer.gameObject.SetActive(false);
        ClickedCardCategories.Remove(card.Id);
    }

    /// <summary>
    /// Sell mode starts with an empty selection. The title, sell button and edit-deck button are
    /// hidden, and RefreshSell shows "+0".
    /// </summary>
    public void ClickEnterSellMode()
    {
        _sellingShowing = true;
        CollectionTitleCanvasGroup.Hide(false);
        _cardsToSell.Clear();
        SellConfirmButton.SetActive(true);
        SellButton.SetActive(false);
        EditDeckButton.SetActive(false);
        RefreshSell();
    }
    /// <summary>
    /// The command is sent only for a non-empty selection and only if CanExecute allows it. The
    /// selection is cleared either way, and the list is rebuilt.
    /// </summary>
    public void ClickSellConfirm()
    {
        if (_cardsToSell.Count > 0)
        {
            SellCardsCommand cmd = new SellCardsCommand(_cardsToSell);
            if (cmd.CanExecute(Anvil.BuilderSim))
                Anvil.UxManager.ProcessBuilderCommand(cmd);
        }

        _cardsToSell.Clear();
        RefreshSell();
        PopulateCards();
    }

    /// <summary>
    /// Closes fusion only if it is open, so a stray cancel event does nothing.
    /// </summary>
    public void OnPowerUpCancel()
    {
        if (_fusionShowing)
        {
            ToggleFusionShowing();
            BFAudioManager.PlaySound("ui_slide_out");
        }
    }

    /// <summary>
    /// Undoes ClickEnterSellMode and refreshes the visuals without rebuilding the list, which
    /// clears the check marks.
    /// </summary>
    public void SellCancel()
    {
        SellConfirmButton.SetActive(false);
        SellButton.SetActive(true);
        EditDeckButton.SetActive(true);
        _cardsToSell.Clear();
        _sellingShowing = false;
        CollectionTitleCanvasGroup.Show();
        RefreshCards(false);
    }

    /// <summary>
    /// Each press backs out of one layer, checked in this order: card info, fusion, open category,
    /// favorites or best, deck editing, selling. Only when none is open does the dialog exit.
    /// </summary>
    public override void OnExitButtonClicked()
    {
        if (_cardInfoShowing)
        {
            // If we were opened through CardInfo, just exit the dialog
            if (_setupData != null && _setupData.Mode == Mode.Info)
            {
                Exit();
                return;
            }

            // Else hide the card info panel
            ToggleCardInfoShowing(true);
            BFAudioManager.PlaySound("ui_slide_out");
            return;
        }
        if (_fusionShowing)
        {
            ToggleFusionShowing();
            BFAudioManager.PlaySound("ui_slide_out");
            return;
        }
        if (CurrentCardCategory != ProtoId.Null)
        {
            // The category is read before it is cleared so the rebuilt top-level list can scroll
            // back to it.
            ProtoCard previousCategory = CurrentCardCategory.Proto as ProtoCard;
            CurrentCardCategory = ProtoId.Null;
            SortIndex = UIHelpers.Sort.Default;
            if (_fusionShowing)
            {
                ToggleFusionShowing();
            }
            if (_cardInfoShowing)
            {
                ToggleCardInfoShowing(true);
            }
            PopulateCards();
            CardScrollPanel.ScrollToItem(previousCategory);
            BFAudioManager.PlaySound("ui_button_close");
            return;
        }
        if (!HelperExtensions.IsNullOrEmpty(InOtherCategory))
        {
            InOtherCategory = String.Empty;
            SortIndex = UIHelpers.Sort.Default;
            PopulateCards();
            BFAudioManager.PlaySound("ui_button_close");
            return;
        }
        // When the dialog was opened in EditDeck mode, this branch is skipped, and the press falls
        // through to exiting the dialog.
        if (_editDeckShowing && !(_setupData != null && _setupData.Mode == Mode.EditDeck))
        {
            // A true result means the editor handled the press itself, so the editor stays open.
            if (EditDeck.BackOutFromShared())
            {
                BFAudioManager.PlaySound("ui_button_close");
                return;
            }
            ToggleEditDeckShowing();
            return;
        }
        if (_sellingShowing)
        {
            SellCancel();
            return;
        }
        BFAudioManager.PlaySound("ui_button_close");
        Exit();
    }

    /// <summary>
    /// If the deck editor refuses to close, the exit is abandoned. Otherwise the dialog is popped
    /// and the ground is turned back on. The overlay comes back only when no other
    /// CardCollectionDialog or WorldMapDialog is still on the stack.
    /// </summary>
    public void Exit()
    {
        if (_editDeckShowing && EditDeck != null)
        {
            if (!EditDeck.Close(false))
            {
                return;
            }
        }
        UIManager.Instance.PopDialog(this);
        // Reactivate the ground
        Anvil.ActiveUX.TerrainVisual.CameraGroundTransform.SetActive(true);
        // Close resource pane if card collection is completely exited
        if (!UIManager.Instance.IsDialogOnStack<CardCollectionDialog>() && !UIManager.Instance.IsDialogOnStack<WorldMapDialog>())
        {
            Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(true);
        }
    }


    #region EventHandlers

    /// <summary>
    /// Events of type 44 are cast to RTSCardFusionSimEvent. When the before and after values
    /// differ, an UpgradingDialog is pushed. The battle emulation is refreshed either way, and an
    /// open fusion panel is closed.
    /// </summary>
    protected override void HandleSimEvent(RTSSimEvent simEvent)
    {
        switch (simEvent.Type)
        {
            case 44:
                var ev = simEvent as RTSCardFusionSimEvent;
                RTSBuilderSim sim = Anvil.BuilderSim;
                
                // Open upgrade dialog if we have a level up here
                if (ev.Before != ev.After)
                {
                    // Set before the push so the load screen is tied to the dialog about to open.
                    UIManager.Instance.DialogNameToPopLoadScreen = "UpgradingDialog";
                    UIManager.Instance.PushDialog<UpgradingDialog>(new UpgradingDialog.SetupData { Before = ev.Before, After = ev.After });
                }
                
                // Refresh the card visuals
                Anvil.UxManager.RefreshBattleSimEmulation();
                
                if (_fusionShowing)
                {
                    ToggleFusionShowing();
                }
                break;
        }
    }

    #endregion


    #region Unity

    /// <summary>
    /// Hides the overlay and the camera ground for as long as the dialog is up. The first-time work
    /// below runs once, because ShownBefore is read before base.Show().
    /// </summary>
    public override void Show()
    {
        Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(false);
        bool show = ShownBefore;
        base.Show();
        Anvil.ActiveUX.TerrainVisual.CameraGroundTransform.SetActive(false);

        if (!show)
        {
            // Deferred by Time.deltaTime seconds through LeanTween, so the list is built a moment
            // after the dialog appears.
            LeanTween.delayedCall(Time.deltaTime, new Action(() =>
            {
                PopulateCurrentTab();
            }));
            RectTransform cardInfoRT = CardInfoSlider.GetComponent<RectTransform>();
            RectTransform rt = SortSlider.GetComponent<RectTransform>();
            // Example: a sort slider 500 high gives an OffsetPos of (0, -330).
            SortDropdownSlider.OffsetPos = new Vector2(0,-rt.rect.height + 170);
            SortSlider.ShowPos = (Vector3)rt.anchoredPosition;
            // The hidden position is left of the shown one by the card info width minus 30. For
            // example, with x at 0 and a width of 600, HidePos.x is -570.
            SortSlider.HidePos = new Vector3(rt.anchoredPosition.x - (cardInfoRT.rect.width - 30),
                SortSlider.ShowPos.y, 0);
            CardInfoSlider.OffsetPos = new Vector2(-cardInfoRT.rect.width + 15, 0);

            if (_setupData != null)
            {
                // Fusion mode only selects the card, which opens the card info panel; the fusion
                // panel itself is not opened here.
                if (_setupData.Card != null && _setupData.Mode == Mode.Fusion)
                {
                    SelectCard(_setupData.Card, false);
                }
                else if (_setupData.Mode == Mode.EditDeck)
                {
                    ToggleEditDeckShowing();
                }
                else if (_setupData.Card != null && _setupData.Mode == Mode.Info)
                {
                    SelectCard(_setupData.Card, false);
                }
            }

            ScrollRect horizontalScrollRect = BattleDeckPanel.transform.parent.GetComponent<ScrollRect>();
            // Fires the horizontal scroll's listeners once with (1, 1), as if the deck panel had
            // been scrolled.
            horizontalScrollRect.onValueChanged.Invoke(Vector2.one);
        }

        // Set while the dialog is shown and cleared again in Cleanup.
        RTSBaseModeUX.UseRoomAmbientSounds = true;
    }

    public override void Cleanup()
    {
        base.Cleanup();
        RTSBaseModeUX.UseRoomAmbientSounds = false;
    }

    // is called when it comes back into focus (for example, when returning from card matches dialog or battle dialog)
    public override void OnFocused()
    {
        base.OnFocused();
        // Returning from another dialog hides the overlay again and closes any load screen it left
        // open.
        Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(false);

        // Close load screen if it is open from other dialogs
        UIManager.Instance.PopLoadScreen(0.5f);

        // If we went back from improve and fusion happened while fusion was open, close it
        if (_fusionShowing && Fusion.FusionHappened)
        {
            // Fusion that completed elsewhere leaves a stale panel, so it is closed.
            ToggleFusionShowing();
        }

        if (_editDeckShowing)
        {
            // The deck editor is set up again with no callback, whatever _setupData held.
            EditDeck.Setup(null);
        }
        if (_cardInfoShowing)
        {
            // Card details are redrawn from the info card's data, which may have changed while the
            // dialog was out of focus.
            SetupCardInfo(SelectedCard.CardData);
        }
        CardScrollPanel.Refresh(false);
    }
    #endregion

    #region HelperMethods
    /// <summary>
    /// Also subscribed to the CardsUpdated events of EditDeck and Fusion. With true it rebuilds the
    /// list and redraws the info card; with false it only refreshes the visuals.
    /// </summary>
    private void RefreshCards(bool populate)
    {
        if (populate)
        {
            PopulateCards();
            SelectedCard.Setup(SelectedCard.CardData, PlayableCard.Mode.Normal);
        }
        else
        {
            CardScrollPanel.Refresh(false);
        }
    }

    /// <summary>
    /// Sums the sell value of each selected inventory index that CardManager still resolves; an
    /// index that resolves to null adds nothing. Example: values 10 and 25 display "+35".
    /// </summary>
    public void RefreshSell()
    {
        int sellValue = 0;
        for (int i = 0; i < _cardsToSell.Count; i++)
        {
            RTSCardInstanceData card = Anvil.BuilderSim.CardManager.GetInstance(_cardsToSell[i]);
            if (card != null)
            {
                sellValue += card.SellValue;
            }
        }
        SellValueText.text = String.Format("+{0}", sellValue);
        RefreshCards(false);
    }

    /// <summary>
    /// PopulateCards reaches the favorites list only when no category is open and fusion is closed.
    /// </summary>
    public void ClickFavorites()
    {
        InOtherCategory = "favorites";
        SortIndex = UIHelpers.Sort.Default;
        PopulateCards();
    }

    public void ClickBest()
    {
        InOtherCategory = "best";
        SortIndex = UIHelpers.Sort.Default;
        PopulateCards();
    }

    /// <summary>
    /// Category entries are checked first. Then a card type with no instance and no shared card
    /// opens its category. Other clicks go, in priority order, to selling, card info, fusion, the
    /// deck editor, or selecting the card.
    /// </summary>
    public void ClickCard(PlayableCard card)
    {
        if (card.CurrentMode == PlayableCard.Mode.FavoriteCategory)
        {
            ClickFavorites();
            return;
        }
        else if (card.CurrentMode == PlayableCard.Mode.BestCategory)
        {
            ClickBest();
            return;
        }

        RTSCardInstanceData cardInstance = card.CardData;
        
        // Open category if it is a category
        if(cardInstance == null && card.CardProto != null && card.SharedCard.IsNull)
        {
            SortIndex = UIHelpers.Sort.Default;
            OnClickOpenCardCategory(card.CardProto);
        }
        else if (_sellingShowing)
        {
            // A second click on a selected card takes it out of the sale.
            if (_cardsToSell.Contains(cardInstance.mInventoryIdx))
            {
                _cardsToSell.Remove(cardInstance.mInventoryIdx);
            }
            else
            {
                // A card can be added only if it has no associated instance (-1), is not in the
                // battle deck, and its type allows selling. A card in the deck or associated
                // elsewhere gets the "in use" message; any other refusal gets the general one.
                if (cardInstance.mAssociatedInstanceId == -1
                     && !Anvil.BuilderSim.Army.BattleDeck.Contains(cardInstance.mInventoryIdx)
                     && cardInstance.Proto.CanSell)
                {
                    _cardsToSell.Add(cardInstance.mInventoryIdx);
                }
                else if (Anvil.BuilderSim.Army.BattleDeck.Contains(cardInstance.mInventoryIdx)
                         || cardInstance.mAssociatedInstanceId != -1)
                {
                    UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Can't sell", "Card is currently in use and cannot be sold");
                }
                else
                {
                    UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Can't sell", "Card cannot be sold");
                }
            }
            // Runs after every sell click, even one that only showed a message, so the total and
            // check marks stay current.
            RefreshSell();
        }
        else if (_cardInfoShowing)
        {
            BFAudioManager.PlaySound("ui_button_card");
            SelectCard(cardInstance);
        }
        else if (_fusionShowing)
        {
            Fusion.ClickCard(card);
        }
        else if (_editDeckShowing && EditDeck != null)
        {
            EditDeck.OnClickCard(card);
        }
        else
        {
            BFAudioManager.PlaySound("ui_slide_in");
            BFAudioManager.PlaySound("ui_button_card");
            SelectCard(cardInstance);
            // At the top level the list holds card types, so it scrolls to the type; inside a
            // category it scrolls to the instance.
            if (CurrentCardCategory == ProtoId.Null)
            {
                CardScrollPanel.ScrollToItem(cardInstance.Proto);
            }
            else
            {
                CardScrollPanel.ScrollToItem(cardInstance);
            }
        }
    }

    #region CardInfo

    /// <summary>
    /// Switches back from the big details panel to the small one.
    /// </summary>
    public void ClickDetails()
    {
        BigCardInfoPanelFader.Hide();
        CardInfoPanelFader.Show();
    }

    public void ClickGoToBigDetails()
    {
        // Cant toggle the slider in here right now, as we are confined between the small stuff
        if (_fusionShowing)
            return;

        BigCardInfoPanelFader.Show();
        CardInfoPanelFader.Hide();
    }

    #endregion

    /// <summary>
    /// Without stayOpen, picking the card that is already selected closes the panel. Otherwise the
    /// details are filled in. If the panel is open, only the visuals refresh; if it is closed, the
    /// panel opens, which also rebuilds the list.
    /// </summary>
    public void SelectCard(RTSCardInstanceData cardInstanceData, bool stayOpen = false)
    {
        if (!stayOpen)
        {
            if (cardInstanceData == _selectedCardInstance)
            {
                ToggleCardInfoShowing(true);
                return;
            }
        }
        
        _selectedCardInstance = cardInstanceData;
        SetupCardInfo(cardInstanceData);
        if (_cardInfoShowing)
            RefreshCards(false);
        else
            ToggleCardInfoShowing();

        // Reset improve button availability
        LevelUpButton.SetAvailable(!_selectedCardInstance.Proto.IsDisposable && !_selectedCardInstance.IsMaxLevel());
        StarUpButtonText.text = _selectedCardInstance.IsMaxStars() ? "Evolve" : "Promote";
    }

    /// <summary>
    /// Passing false while the panel is already open does nothing, so closing needs exit true.
    /// Closing clears the selection, category and sort. Opening shrinks the list to make room. Both
    /// paths end with PopulateCards and a scroll to the selected card or the previous category.
    /// </summary>
    public void ToggleCardInfoShowing(bool exit=false)
    {
        // exit = true is used when deselecting a card
        if (_sortShowing)
            ToggleSortShowing();
        if (_cardInfoShowing && !exit)
            return;

        RectTransform rt = transform.GetComponent<RectTransform>();
        RectTransform scrollRt = CardScrollPanel.GetComponent<RectTransform>();

        ProtoId prevCategory = ProtoId.Null;
        if (_cardInfoShowing)
        {
            // The collection layout comes back only if neither the deck editor nor a fusion target
            // is holding the side area.
            if (!_editDeckShowing && (Fusion == null || Fusion.CardData == null))
            {
                CollectionTitleCanvasGroup.Show();
                SortSlider.Show();
                scrollRt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, rt.rect.width);
            }
            if (Fusion != null && Fusion.CardData != null)
            {
                ToggleFusionShowing();
            }
            else
            {
                CardInfoSlider.Hide();
                ClickDetails();
            }
            _selectedCardInstance = null;
            _cardInfoShowing = false;
            prevCategory = CurrentCardCategory;
            EditDeckButton.gameObject.SetActive(true);
            CurrentCardCategory = ProtoId.Null;
            SortIndex = UIHelpers.Sort.Default;
            // By this point _cardInfoShowing has just been cleared, so the sell button comes back
            // when neither the deck editor nor fusion is open.
            if (!_cardInfoShowing && !_editDeckShowing && !_fusionShowing)
            {
                SellButton.SetActive(true);
            }
        }
        else
        {
            RectTransform cardInfoRT = CardInfoSlider.GetComponent<RectTransform>();
            if (!_editDeckShowing && !_fusionShowing)
            {
                CollectionTitleCanvasGroup.Hide(false);
                SortSlider.Hide();
                // The list gives up the info panel's width less 30. For example, a 1920-wide
                // dialog with a 600-wide panel leaves 1350.
                scrollRt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, rt.rect.width - cardInfoRT.rect.width + 30);
            }
            CardInfoSlider.Show();

            // Opening while fusion shows closes fusion instead; ToggleFusionShowing itself sets
            // _cardInfoShowing to true.
            if (_fusionShowing)
            {
                ToggleFusionShowing();
            }
            else
            {
                _cardInfoShowing = true;
            }
            SellButton.SetActive(false);
            EditDeckButton.gameObject.SetActive(false);
        }
        PopulateCards();
        if(_cardInfoShowing && _selectedCardInstance != null)
            CardScrollPanel.ScrollToItem(_selectedCardInstance);
        else if (prevCategory.IsNotNull)
            CardScrollPanel.ScrollToItem(prevCategory.Proto as ProtoCard);
    }
    /// <summary>
    /// Shows a skill tooltip only in build mode and only for a stat carrying a skill, a skill level
    /// and a card reference. Example: a card at 2 stars and a level needing 4 gets "(unlocks at 4
    /// stars)" appended.
    /// </summary>
    public void OnCardInfoStatClick(GameObject stat)
    {
        var uxBM = Anvil.ActiveUX as RTSBuildModeUX;
        if (uxBM == null)
        {
            return;
        }

        var statInfo = stat.GetComponent<UnitInfoStatObject>();
        if (statInfo == null)
        {
            return;
        }

        ProtoSkill skill = statInfo.Skill;
        ProtoSkillLevel skillLevel = statInfo.SkillLevel;
        RuntimeCardReference cardReference = statInfo.cardRef;

        if (skill == null || skillLevel == null || cardReference.IsNull)
        {
            return;
        }
        
        string text = statInfo.SkillLevel.Description;
        if (cardReference.Stars < skillLevel.RequiredStars)
        {
            text += "\n(unlocks at " + skillLevel.RequiredStars + " stars)";
        }

        uxBM.BuilderOverlay.ShowTooltip(stat, skill.Description, text, false);
    }

    /// <summary>
    /// Fills the small and the big info panels from one card instance: names, tags, stats, favorite
    /// label, improve buttons, skills and XP. It is called again after favoriting, sharing, fusion
    /// and refocus.
    /// </summary>
    public void SetupCardInfo(RTSCardInstanceData cardInstanceData)
    {
        ProtoCardUX ux = (ProtoCardUX)cardInstanceData.Proto.UxId.Proto;
        CardName.text = BigCardName.text = ux?.FriendlyName;
        CardDescription.text = ux.FriendlyDesc;
        SelectedCard.Setup(cardInstanceData, PlayableCard.Mode.Normal);
        BigSelectedCard.Setup(cardInstanceData, PlayableCard.Mode.Normal);
        RarityText.SetText(cardInstanceData.Proto.Rarity.Name);
        
        // Players may not share xp cards or spells, set share button in all cases to be safe
        if (cardInstanceData.Proto.TagBits[(int)ProtoCard.Tags.xp] || cardInstanceData.Proto.IsDisposable)
        {
            ShareButton.SetActive(false);
        }
        else
        {
            ShareButton.SetActive(true);
        }

        // Setup tags
        CardTagContainer.gameObject.SetActive(ux.CardTags.Count > 0 && !ux.CardTags[0].IsNull);
        // The last child of each tag container is never used as a slot. Children before it are
        // reused in order, and new clones are inserted just before it. For example, a container
        // holding one child gets clones at index 0, then 1.
        for (int i = 0; i < ux.CardTags.Count; i++)
        {
            TextMeshProUGUI cloneText = null; 
            if (CardTagContainer.childCount - 1 > i)
            {
                cloneText = CardTagContainer.GetChild(i).GetComponent<TextMeshProUGUI>();
            }
            else
            {
                TextMeshProUGUI clone = Instantiate(CardTag);
                clone.transform.SetParent(CardTagContainer, false);
                cloneText = clone.GetComponent<TextMeshProUGUI>();
                cloneText.transform.SetSiblingIndex(CardTagContainer.childCount - 2);
            }
            ProtoTagUX tagUX = ux.CardTags[i].Proto as ProtoTagUX;
            cloneText.text = tagUX.FriendlyName;
            cloneText.AddTooltip(tagUX.FriendlyName, tagUX.FriendlyDesc);
            cloneText.gameObject.SetActive(true);
            cloneText = null;

            if (BigCardTagContainer.childCount - 1 > i)
            {
                cloneText = BigCardTagContainer.GetChild(i).GetComponent<TextMeshProUGUI>();
            }
            else
            {
                TextMeshProUGUI clone = Instantiate(BigCardTag);
                clone.transform.SetParent(BigCardTagContainer, false);
                cloneText = clone.GetComponent<TextMeshProUGUI>();
                cloneText.transform.SetSiblingIndex(BigCardTagContainer.childCount - 2);
            }
            tagUX = ux.CardTags[i].Proto as ProtoTagUX;
            cloneText.text = tagUX.FriendlyName;
            cloneText.AddTooltip(tagUX.FriendlyName, tagUX.FriendlyDesc);
            cloneText.gameObject.SetActive(true);
        }

        // Hide unused tags
        for (int i = ux.CardTags.Count; i < (CardTagContainer.childCount - 1); i++)
        {
            // Slots beyond the tag count are hidden, stopping before the last child.
            CardTagContainer.GetChild(i).gameObject.SetActive(false);
        }
        CardTagContainer.gameObject.SetActive(ux.CardTags.Count > 0 && !ux.CardTags[0].IsNull);

        for (int i = ux.CardTags.Count; i < (BigCardTagContainer.childCount - 1); i++)
        {
            BigCardTagContainer.GetChild(i).gameObject.SetActive(false);
        }
        BigCardTagContainer.gameObject.SetActive(ux.CardTags.Count > 0 && !ux.CardTags[0].IsNull);


        RuntimeCardReference refs = new RuntimeCardReference(cardInstanceData);

        // Spell cards and unit cards use different stat layouts; any other card hides the small
        // stats container.
        if (refs.ProtoSpell != null)
        {
            UIHelpers.SetupStatsForSpellCardUpgrade(refs, StatsContainer, StatsObject, RuntimeCardReference.Null);
            StatsContainer.gameObject.SetActive(true);
        }
        else if (refs.ProtoUnit != null)
        {
            UIHelpers.SetupStatsForCardUpgrade(refs, StatsContainer, StatsObject, RuntimeCardReference.Null);
            StatsContainer.gameObject.SetActive(true);
        }
        else
        {
            StatsContainer.gameObject.SetActive(false);
        }
        
        if (refs.ProtoSpell != null)
        {
            // The big panel uses the same helpers with extra arguments, including a final 2.
            UIHelpers.SetupStatsForSpellCardUpgrade(refs, BigStatsContainer, BigStatsObject, RuntimeCardReference.Null,
                null, false, 2);

        }
        else if (refs.ProtoUnit != null)
        {
            UIHelpers.SetupStatsForCardUpgrade(refs, BigStatsContainer, BigStatsObject, RuntimeCardReference.Null,
                false, null, false, 2);
        
        }
        else
        {
            BigStatsContainer.gameObject.SetActive(false);
        }
        
        
        RTSCardInstanceData cardData = SelectedCard.CardData;

        // The label reads "Unfavorite" when the card is favorited and "Favorite" otherwise,
        // whether or not it is Unfusable.
        if (cardData.Unfusable)
        {
            FavoriteButtonText.text = cardData.Favorited ? "Unfavorite" : "Favorite";

        }
        else
        {
            if (cardData.Favorited)
                FavoriteButtonText.text = "Unfavorite";
            else
                FavoriteButtonText.text = "Favorite";
        }

        // Decides the button colors. A max-level, non-disposable card also looks at copies of its
        // own type, and a candidate counts toward upgrading if it is material or the same type,
        // with equal stars and rarity. Otherwise any xp card with positive XP value counts as
        // food.
        bool hasCardsToFeed = false;
        bool hasCardsToUpgrade = false;
        List<RTSCardInstanceData> cardsToConsider = Anvil.BuilderSim.CardManager.GetUnlockedCardsWithTag(ProtoCard.Tags.xp, null);
        if (!_selectedCardInstance.Proto.IsDisposable && _selectedCardInstance.IsMaxLevel())
        {
            cardsToConsider = Anvil.BuilderSim.CardManager.GetUnlockedCardsWithProtoId(_selectedCardInstance.Proto.Id, cardsToConsider);
        }
        for (int i = 0; i < cardsToConsider.Count; i++)
        {
            if (!_selectedCardInstance.Proto.IsDisposable && _selectedCardInstance.IsMaxLevel())
            {
                if (cardsToConsider[i].Proto.IsStarUpMaterial || cardsToConsider[i].Proto == _selectedCardInstance.Proto)
                {
                    if (cardsToConsider[i].Stars == _selectedCardInstance.Stars && cardsToConsider[i].Proto.Rarity.Equals(_selectedCardInstance.Proto.Rarity))
                    {
                        hasCardsToUpgrade = true;
                    }
                }
            }
            else if(cardsToConsider[i].Proto.mXPValue > 0)
                hasCardsToFeed = true;
        }
        
        // Green means materials are available and orange means none are; availability is set
        // separately below.
        if(hasCardsToFeed)
            LevelUpButton.image.color = UIManager.Instance.GreenButton;
        else
           LevelUpButton.image.color = UIManager.Instance.OrangeButton;


        if (hasCardsToUpgrade)
            StarUpButton.image.color = UIManager.Instance.GreenButton;
        else
            StarUpButton.image.color = UIManager.Instance.OrangeButton;

        LevelUpButton.SetAvailable(!_selectedCardInstance.Proto.IsDisposable && !_selectedCardInstance.IsMaxLevel());
        // Star-up stays available at max stars when the card type has an UpgradeToId, and the
        // label then reads "Evolve".
        StarUpButton.SetAvailable(!_selectedCardInstance.Proto.IsDisposable && (!_selectedCardInstance.IsMaxStars() || _selectedCardInstance.Proto.UpgradeToId.IsNotNull));
        StarUpButtonText.text = _selectedCardInstance.IsMaxStars() ? "Evolve" : "Promote";
        // Setup skill sliders
        SkillXPSliders.Clear();
        var skills = HelperExtensions.CopyOrNew(cardData.Proto.Skills);

        // Skills marked IsNotShown are dropped, so slider index i refers to the filtered list.
        for (var i = skills.Count - 1; i >= 0; i--)
        {
            if (((ProtoSkill) skills[i].Proto).IsNotShown)
                skills.RemoveAt(i);
        }

        UIHelpers.SetupContainer(SkillSlider, SkillsPanel, skills, delegate(SkillXPSlider skillSlider, int i)
        {
            var skill = skills[i].Proto as ProtoSkill;
            // Each slider shows the skill level for the card's current star count.
            skillSlider.Setup(skill, skill.GetSkillLevel(cardData.Stars), cardData.Stars);
            SkillXPSliders.Add(i, skillSlider);
        });

        // Setup xp :)
        if (cardData.IsMaxLevel())
        {
            // At max level the bar is full and the text replaces the "current/next" XP figure.
            XPSliderCurrent.value = 1;
            SublevelToLevelText.text = "Max Level";
            XPSliderProjected.value = 0;
        }
        else
        {
            XPSliderCurrent.value = cardData.GetCurrentXPPercent();
            XPSliderProjected.value = 0;
            SublevelToLevelText.text = string.Format("{0}/{1}", cardData.GetCurrentXP(), cardData.GetNextLevelXP());
        }

        SelectedCard.Pop(0f);
    }

    /// <summary>
    /// Unfavoriting a fusable card first asks for confirmation, because it can then be used as
    /// fusion material. Favoriting, or changing an Unfusable card, runs the command at once. Both
    /// paths redraw the details and the list.
    /// </summary>
    public void ClickFavorite()
    {
        RTSCardInstanceData card = SelectedCard.CardData;

        FavoriteCardCommand cmd = new FavoriteCardCommand(card.mInventoryIdx);
        if(cmd.CanExecute(Anvil.BuilderSim))
        {
            if (!card.Unfusable && card.Favorited)
            {
                BFAudioManager.PlaySound("ui_error");
                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckAndX, "Remove from Favorites?", "Cards not marked as a Favorite can be used as Fusion Material.", "Remove", "Cancel", () =>
                {
                    Anvil.UxManager.ProcessBuilderCommand(cmd);
                    SetupCardInfo(SelectedCard.CardData);
                    CardScrollPanel.Refresh(false);
                });

                return;
            }

            Anvil.UxManager.ProcessBuilderCommand(cmd);
            SetupCardInfo(SelectedCard.CardData);
            CardScrollPanel.Refresh(false);
        }
    }

    /// <summary>
    /// The same xp and disposable check as the hidden share button, so the command is never built
    /// for those cards.
    /// </summary>
    public void ClickShare()
    {
        // Players may only share combat cards
        if (SelectedCard.CardData.Proto.TagBits[(int)ProtoCard.Tags.xp] || SelectedCard.CardData.Proto.IsDisposable)
        {
            return;
        }

        RTSCardInstanceData card = SelectedCard.CardData;

        SetSharedCardCommand cmd = new SetSharedCardCommand(card);
        if (cmd.CanExecute(Anvil.BuilderSim))
        {
            Anvil.UxManager.ProcessBuilderCommand(cmd);
            SetupCardInfo(SelectedCard.CardData);
            CardScrollPanel.Refresh(false);
        }
    }

    /// <summary>
    /// Shows "Maxed out" for disposable cards and for max-star cards with no UpgradeToId. Otherwise
    /// it opens fusion in star-up mode (true).
    /// </summary>
    public void ClickStarUp()
    {
        // Check max star in sim, for xp cards, display a message 
        if (SelectedCard.CardData.Proto.IsDisposable || (SelectedCard.CardData.IsMaxStars() && SelectedCard.CardData.Proto.UpgradeToId.IsNull))
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Maxed out",
                "This card is upgraded to its fullest and cannot be upgraded any further");
            return;
        }

        InitialSetupImproveCard();
        Fusion.Setup(SelectedCard.CardData, true);
        ToggleFusionShowing();

        // ToggleFusionShowing sets _cardInfoShowing to true. Clearing it here lets ClickCard pass
        // clicks to Fusion, since the card info branch is checked first.
        _cardInfoShowing = false;
    }

    /// <summary>
    /// Same flow as ClickStarUp, with fusion set up for leveling (false) and blocked at max level.
    /// </summary>
    public void ClickLevelUp()
    {
        if (SelectedCard.CardData.IsMaxLevel() || SelectedCard.CardData.Proto.IsDisposable)
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Maxed out",
                "This card is upgraded to its fullest and cannot be upgraded any further");
            return;
        }

        InitialSetupImproveCard();
        Fusion.Setup(SelectedCard.CardData, false);
        ToggleFusionShowing();

        _cardInfoShowing = false;
    }

    /// <summary>
    /// Points the sort buttons at the category sorts. Children after the template are reused in
    /// order, and a clone is instantiated only when none is left.
    /// </summary>
    public void SetupCategorySorts()
    {
        int cur = 0;
        foreach (KeyValuePair<UIHelpers.Sort, UIHelpers.SortFunctionCardCategoriesDef> kvp in UIHelpers.SortFunctionsCategories)
        {
            GameObject clone = null;
            if (SortItem.transform.parent.childCount > cur + 1)
            {
                // Pre-incrementing moves to the child after the template and counts it as reused.
                clone = SortItem.transform.parent.GetChild(++cur).gameObject;
            }
            else
            {
                clone = Instantiate(SortItem);
            }
            clone.SetActive(true);
            clone.transform.SetParent(SortItem.transform.parent);
            clone.transform.localScale = Vector3.one;
            clone.GetComponent<TextMeshProUGUI>().text = kvp.Key.ToString();
            UIHelpers.Sort index = kvp.Key;
            // Old listeners are removed first so repeated calls don't stack handlers on reused
            // buttons.
            clone.GetComponent<BFButton>().onClick.RemoveAllListeners();
            clone.GetComponent<BFButton>().onClick.AddListener(() =>
            {
                if (_sortShowing)
                {
                    SortIndex = index;
                    PopulateCurrentTab();
                    ToggleSortShowing();
                }
                else
                {
                    ToggleSortShowing();
                }
            });
        }

        // Skips past the template and the reused clones, and every child from that index on is
        // hidden. cur only counts reused clones, not new ones. For example, with the template at
        // child 0 and four clones, two category sorts give cur = 2, then 3, so children 3 onward
        // are hidden.
        cur += 1;
        for (; cur < SortItem.transform.parent.childCount; cur++)
        {
            SortItem.transform.parent.GetChild(cur).gameObject.SetActive(false);
        }

        // The layout is rebuilt before its height is read, so the dropdown offset reflects the new
        // number of buttons.
        LayoutRebuilder.ForceRebuildLayoutImmediate(SortSlider.GetComponent<RectTransform>());
        SortDropdownSlider.OffsetPos = new Vector2(0,-SortSlider.GetComponent<RectTransform>().rect.height + 170);
    }

    /// <summary>
    /// Same reuse scheme as SetupCategorySorts, but for the instance sorts in
    /// UIHelpers.SortFunctions.
    /// </summary>
    public void SetupInstancesSort()
    {
        int cur = 0;
        foreach (KeyValuePair<UIHelpers.Sort, UIHelpers.SortFunctionDef> kvp in UIHelpers.SortFunctions)
        {
            GameObject clone = null;
            if (SortItem.transform.parent.childCount > cur + 1)
            {
                clone = SortItem.transform.parent.GetChild(++cur).gameObject;
            }
            else clone = Instantiate(SortItem);

            clone.gameObject.SetActive(true);
            clone.transform.SetParent(SortItem.transform.parent);
            clone.GetComponent<TextMeshProUGUI>().text = kvp.Key.ToString();
            UIHelpers.Sort index = kvp.Key;
            clone.GetComponent<BFButton>().onClick.RemoveAllListeners();
            clone.GetComponent<BFButton>().onClick.AddListener(() =>
            {
                if (_sortShowing)
                {
                    SortIndex = index;
                    PopulateCurrentTab();
                    ToggleSortShowing();
                }
                else
                {
                    ToggleSortShowing();
                }
            });
        }

        // Same hiding rule as the category sorts. For example, three reused clones give cur = 4,
        // so children 4 onward are hidden.
        cur++;
        for (; cur < SortItem.transform.parent.childCount; cur++)
        {
            SortItem.transform.parent.GetChild(cur).gameObject.SetActive(false);
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(SortSlider.GetComponent<RectTransform>());
        SortDropdownSlider.OffsetPos = new Vector2(0, -SortSlider.GetComponent<RectTransform>().rect.height + 170);
    }

    // Fusion
    private void ToggleFusionShowing()
    {
        if (_sortShowing)
            ToggleSortShowing();

        if (_fusionShowing)
        {
            Fusion.Hide();
            FusionFader.Hide();
            EditDeckButton.SetActive(true);
            CardInfoFader.Show();
            SortIndex = UIHelpers.Sort.Default;
            // A fusion target that is the info card is cleared, so closing the info panel later
            // won't reopen fusion.
            if (Fusion.CardData == SelectedCard.CardData)
                Fusion.CardData = null;
            SetupCardInfo(SelectedCard.CardData);
            StarUpHintText.gameObject.SetActive(false);
        }
        else
        {
            FusionFader.Show();
            CardInfoFader.Hide();
            EditDeckButton.SetActive(false);
            SortIndex = UIHelpers.Sort.Default;
            SetupCardInfo(Fusion.CardData ?? SelectedCard.CardData);
        }

        _fusionShowing = !_fusionShowing;
        _cardInfoShowing = true;
        PopulateCards();
    }

    // Edit Deck
    private void ToggleEditDeckShowing()
    {
        if (_sortShowing)
            ToggleSortShowing();
        RectTransform rt = transform.GetComponent<RectTransform>();
        RectTransform scrollRt = CardScrollPanel.GetComponent<RectTransform>();

        if (_editDeckShowing)
        {
            if (!HelperExtensions.IsNullOrEmpty(InOtherCategory))
            {
                InOtherCategory = String.Empty;
            }
            if (EditDeck != null)
            {
                if (!EditDeck.Close(true))
                {
                    return;
                }
            }
            BFAudioManager.PlaySound("ui_slide_out");
            CollectionTitleCanvasGroup.Show();
            EditDeckSlider.Hide();
            SortSlider.Show();
            
            EditDeckButton.SetActive(true);
            SellButton.SetActive(true);

            scrollRt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, rt.rect.width);
            if (!_cardInfoShowing && !_editDeckShowing && !_fusionShowing)
            {
                SellButton.SetActive(true);
            }
        }
        else
        {
            if (_cardInfoShowing)
            {
                ToggleCardInfoShowing(true);
            }
            BFAudioManager.PlaySound("ui_slide_in");
            InitialSetupEditDeck();
            CollectionTitleCanvasGroup.Hide(false);
            SortSlider.Hide();
            SellButton.SetActive(false);
            EditDeckButton.SetActive(false);
            RectTransform editRt = EditDeckSlider.GetComponent<RectTransform>();
            scrollRt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, rt.rect.width - editRt.rect.width + 30);
            EditDeckSlider.Show();
            if (_setupData != null)
            {
                EditDeck.Setup(_setupData.callback);
            }
            else
            {
                EditDeck.Setup(null);
            }
        }

        // The flag flips before PopulateCards, because the Battle_Pos filter and the Favorites and
        // Best entries depend on its new value.
        _editDeckShowing = !_editDeckShowing;
        PopulateCards();
    }

    /// <summary>
    /// With SetupData present, a save closes the whole dialog. Without it, only the editor panel
    /// slides away, the layout is restored, and the flag flips.
    /// </summary>
    public void OnSuccessfulDeckSave()
    {
        RectTransform rt = transform.GetComponent<RectTransform>();
        RectTransform scrollRt = CardScrollPanel.GetComponent<RectTransform>();

        if (_setupData != null)
        {
            UIManager.Instance.PopDialog(this);
            // Close resource pane if card collection is completely exited
            if (!UIManager.Instance.IsDialogOnStack<CardCollectionDialog>() 
                && !UIManager.Instance.IsDialogOnStack<WorldMapDialog>())
            {
                Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(true);
            }
        }
        else
        {
            CollectionTitleCanvasGroup.Show();
            EditDeckSlider.Hide();
            SortSlider.Show();

            scrollRt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, rt.rect.width);
            _editDeckShowing = !_editDeckShowing;
            PopulateCards();
        }
    }

    /// <summary>
    /// Runs after the other per-card settings in each setup function, so it decides the final state
    /// of InUsePanel and of the name label.
    /// </summary>
    public void SetupCardForCollection(PlayableCard card)
    {
        card.InUsePanel.SetActive(false);
        card.Name.gameObject.SetActive(true);
    }


    #endregion

    #region Card Drag

    /// <summary>
    /// During fusion the info card glows while a drag is in progress, which marks it as the drop
    /// target.
    /// </summary>
    protected override void OnDragStarted()
    {
        base.OnDragStarted();
        if(_fusionShowing)
            SelectedCard.SetGlowing(true);
    }

    protected override void OnDragEnded()
    {
        base.OnDragEnded();
        // The glow is removed when the drag ends, whether or not anything was dropped.
        if (_fusionShowing)
            SelectedCard.SetGlowing(false);
    }

    #endregion

}
