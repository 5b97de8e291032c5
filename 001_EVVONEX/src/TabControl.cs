/*
 * Switches between tabs, where one index links an unselected header button, a selected header and
 * a panel. Clicking the unselected header at index i selects tab i and then calls OnTabSelected.
 * Selecting a tab shows panel i and selected header i and hides unselected header i, and does the
 * reverse for every other index. Start applies the stored index, which is zero unless set earlier,
 * so the first state on screen matches it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[AddComponentMenu("UI/Effects/TabControl")]
public class TabControl : UIBehaviour
{
    [SerializeField] public List<Button> UnselectedTabHeaders;
    [SerializeField] public List<Button> SelectedTabHeaders;
    [SerializeField] public List<RectTransform> TabPanels;

    protected int mCurrentTabIndex;

    [HideInInspector]
    public Action<int> OnTabSelected;

    public int CurrentTabIndex
    {
        get { return mCurrentTabIndex; }
    }

    protected override void Awake()
    {
        base.Awake();

        for (var i = 0; i < UnselectedTabHeaders.Count; i++)
        {
            // Each listener captures its own copy of the index. The for-loop variable is shared
            // across iterations, so without this copy every listener would see the final count.
            var currentTabIndex = i; 
            if (UnselectedTabHeaders[i] != null)
            {
                UnselectedTabHeaders[i].onClick.AddListener(() =>
                {
                    SelectTab(currentTabIndex);
                    // OnTabSelected fires only for header clicks, not for SelectTab calls made
                    // from code or Start.
                    if (OnTabSelected != null)
                    {
                        OnTabSelected(currentTabIndex);
                    }
                });
            }
        }
    }

    protected override void Start()
    {
        base.Start();

        SelectTab(mCurrentTabIndex);
    }

    /// <summary>
    /// The index is not range-checked. An index outside every list hides all panels and selected
    /// headers and shows all unselected headers. The lists may differ in length, and null entries
    /// are skipped.
    /// </summary>
    public void SelectTab(int tabIndex)
    {
        mCurrentTabIndex = tabIndex;
        for (var i = 0; i < TabPanels.Count; i++)
        {
            if (TabPanels[i] != null)
            {
                TabPanels[i].gameObject.SetActive(i == mCurrentTabIndex);
            }
        }

        for (var i = 0; i < UnselectedTabHeaders.Count; i++)
        {
            if (UnselectedTabHeaders[i] != null)
            {
                UnselectedTabHeaders[i].gameObject.SetActive(i != mCurrentTabIndex);
            }
        } 
        
        for (var i = 0; i < SelectedTabHeaders.Count; i++)
        {
            if (SelectedTabHeaders[i] != null)
            {
                SelectedTabHeaders[i].gameObject.SetActive(i == mCurrentTabIndex);
            }
        }
    }
}
