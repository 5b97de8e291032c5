/*
 * Builds one tab per visible shop category, sorted by priority, and fills a scrolling list with
 * the items of the selected category. Setup or SetupFromData decides the starting category.
 * SetupShop then creates the tabs and the scroll panel's row callback; the first Show fills the
 * list, and later tab selections call PopulateShop. Item lists are cached per category in _items,
 * which the row callback indexes through _currentCategory, so a category must be populated before
 * its rows are set up. Showing the shop turns on room ambient sounds and Cleanup turns them off.
 */
using System;
using System.Collections.Generic;
using EVVONEX;
using EVVONEX.Anvil;
using EVVONEX.Core;
using EVVONEX.Core.Localization;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Anvil = EVVONEX.Anvil;

/// <summary>
/// ShopDialog sets up the shop, with one tab per shop category.
/// </summary>
public class ShopDialog : DialogBase
{
    public BFScrollPanel ShopItemScrollPanel;
    public TextMeshProUGUI ShopTitle;
    public GameObject TabPrefab;
    public Transform TabPanel;
    public TextMeshProUGUI CategoryHintText;

    /// <summary>
    /// Item lists per category, filled lazily by PopulateShop and never cleared here.
    /// </summary>
    private Dictionary<ProtoShopCategory, List<ProtoShopItem>> _items = new Dictionary<ProtoShopCategory, List<ProtoShopItem>>();
    /// <summary>
    /// The tab button of each visible category, used by SwitchTab to move the selection highlight.
    /// </summary>
    private Dictionary<ProtoShopCategory, BFTabButton> _categoryTabs = new Dictionary<ProtoShopCategory, BFTabButton>();
    private List<RandomItemResult> currentRewards;

    public class SetupState
    {
        public bool ForFirstPlay;
        public ProtoShopCategory Category;
    }

    private SetupState _setupState;
    /// <summary>
    /// Starts null, so the first PopulateShop call with any non-null category passes its
    /// same-category check.
    /// </summary>
    private ProtoShopCategory _currentCategory;

    private bool _categoriesShown;

    public override void Setup(object setupData, Action callback)
    {
        if (setupData != null)
        {
            // A setup object that is not a SetupState throws an InvalidCastException from this
            // direct cast.
            _setupState = (SetupState)setupData;
        }
        else
        {
            _setupState = new SetupState();
        }

        SetupShop();

        if (callback != null)
            callback();
    }

    public override void SetupFromData(string type, string data, Action callback)
    {
        // The type string is looked up as a shop category; if none is found, Category stays null
        // and SetupShop picks the default.
        ProtoShopCategory category = RTSData.LoadedData.GetProtoObject<ProtoShopCategory>(type, false);
        _setupState = new SetupState();

        if (category != null)
        {
            _setupState.Category = category;
        }
        
        SetupShop();

        base.SetupFromData(type, data, callback);
    }

    private void SetupShop()
    {
        // If the user did not specify a category then show the specials category if the FTUE
        // is not complete, otherwise show the card pack shop.
        ProtoShopCategory category = _setupState.Category != null ? _setupState.Category
                                      : Anvil.Anvil.BuilderSim.QuestManager.IsFTUEComplete ? ProtoShopCategory.CardPacksCategory.Proto as ProtoShopCategory
                                      : ProtoShopCategory.SpecialsCategory.Proto as ProtoShopCategory;

        // Written back so Show populates the same category that the tab loop highlights.
        _setupState.Category = category;

        List<ProtoBase> categories = RTSData.LoadedData.GetProtoInstances<ProtoShopCategory>().CopyOrNew();
        // Sorted by ascending Priority, so lower values get their tabs first.
        categories.Sort((a, b) =>
            ((ProtoShopCategory)a).Priority.CompareTo(((ProtoShopCategory)b).Priority));

        for(int i = 0; i < categories.Count; i++)
        {
            ProtoShopCategory currentCategory = (ProtoShopCategory)categories[i];

            // Hidden categories get no tab and no entry in _categoryTabs.
            if (currentCategory.Hidden) 
                continue;

            GameObject tabObj = GameObject.Instantiate(TabPrefab);
            tabObj.transform.SetParent(TabPanel);
            tabObj.transform.localScale = Vector3.one;

            BFTabButton tabButton = tabObj.GetComponent<BFTabButton>();
            _categoryTabs.Add(currentCategory, tabButton);
            tabButton.Text.text = currentCategory.FriendlyName;

            if (category == currentCategory)
                tabButton.SetSelected(true);
            // currentCategory is declared inside the loop, so each tab's handler keeps its own
            // category.
            tabButton.TabSelected += () => { PopulateShop(currentCategory); };
        }

        ShopItemScrollPanel.SetupObjectFunction = (i, t) =>
        {
            ShopItem shopItem = t.GetComponent<ShopItem>();
            if (shopItem == null)
            {
                return;
            }

            // i is the row's position in the cached list of the current category and is also
            // passed on as the item's index for its fade delay.
            shopItem.Setup(_items[_currentCategory][i], i);
        };      
    }

    public void SwitchTab(ProtoShopCategory category)
    {        
        foreach (ProtoShopCategory key in _categoryTabs.Keys)
        {            
            _categoryTabs[key].SetSelected(key == category);
        }      
    }

    private void ResetItems()
    {
        foreach (GameObject child in ShopItemScrollPanel.GetChildren())
        {
            ShopItem shopItem = child.GetComponent<ShopItem>();
            if (shopItem != null)
            {
                shopItem.FadeIn.SetOut();
            }
        }
    }

    public override void Show()
    {        
        // Read before base.Show, which may update ShownBefore; the population below runs only on
        // the first show.
        bool shownBefore = ShownBefore;
        base.Show();

        if (shownBefore)
        {
            return;
        }

        if (_setupState.Category == null)
        {
            PopulateShop(ProtoShopCategory.CardPacksCategory.Proto as ProtoShopCategory);
        }
        else
        {
            PopulateShop(_setupState.Category);
        }

        for (int i = 0; i < TabPanel.childCount; i++)
        {
            TabPanel.GetChild(i).GetComponent<BFTabButton>().RefreshTabGroups();
        }

        EVVONEX.UX.RTS.RTSBaseModeUX.UseRoomAmbientSounds = true;
    }

    public override void Cleanup()
    {
        base.Cleanup();

        EVVONEX.UX.RTS.RTSBaseModeUX.UseRoomAmbientSounds = false;
    }

    public void PopulateShop(ProtoShopCategory category)
    {
        // Selecting the category already shown does nothing, so its list is not rebuilt or
        // re-animated.
        if (_currentCategory == category)
            return;

        _currentCategory = category;

        /// <remarks>
        /// GetShopItems() is relatively expensive to call in terms of releasing garbage. As such, we cache
        /// completed queries within this dialog in the _items dictionary to avoid unnecessary garbage collections.
        /// This is a safe optimization since _items is a static set that won't change throughout
        /// ShopDialog's lifespan (excluding player level up events).
        /// </remarks>
        List<ProtoShopItem> items = _items.GetOrCreate(
            category,
            () => ProtoShopItem.GetShopItems(
                category,
                Anvil.Anvil.BuilderSim.GetPlayerLevel(),
                Anvil.Anvil.BuilderSim));

        ShopItemScrollPanel.SetupObjects(items, null);
        ShopItemScrollPanel.gameObject.SetActive(true);

        CategoryHintText.text = category.FriendlyDesc;
    }

    public override void OnExitButtonClicked()
    {
        base.OnExitButtonClicked();
    }

    public override void OnFocused()
    {
        base.OnFocused();

        // Rows are refreshed on regaining focus, but only while the list is visible.
        if (ShopItemScrollPanel.gameObject.activeInHierarchy)
        {
            ShopItemScrollPanel.Refresh(false);
        }
    }
}
