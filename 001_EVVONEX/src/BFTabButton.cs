/*
 * Makes a button act as one tab in a group. Clicking it selects it and deselects every other tab
 * under the same parent, unless the quest manager disables this button for its parent dialog.
 * Selection swaps the sprite, toggles the arrow and the tab's panel, and raises TabSelected only
 * when the tab goes from unselected to selected. The group is gathered in Awake and can be rebuilt
 * with RefreshTabGroups, while SetAmount drives a count badge.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class BFTabButton : BFButton
{
    #region members
    public Sprite DefaultSprite;
    public Sprite SelectedSprite;
    public GameObject SelectedArrow;
    public GameObject TabPanel;
    public TextMeshProUGUI PipAmount;

    public Action TabSelected;

    public TextMeshProUGUI Text;

    private Image _image;
    private bool _selected;
    /// <summary>
    /// Tabs found among all of the parent's descendants, this one included; by Unity's default,
    /// inactive tabs are left out.
    /// </summary>
    private BFTabButton[] _tabGroup;
    #endregion

    protected override void Awake()
    {
        _image = GetComponent<Image>();
        if (transform.parent != null)
        {
            _tabGroup = transform.parent.GetComponentsInChildren<BFTabButton>();
        }
    }

    /// <summary>
    /// Call after tabs are added or activated, since the group gathered in Awake misses them.
    /// </summary>
    public void RefreshTabGroups()
    {
        if (transform.parent != null)
        {
            _tabGroup = transform.parent.GetComponentsInChildren<BFTabButton>();
        }
    }

    public override void OnPointerClick(PointerEventData eventData)
    {
        bool disableButton = false;
        if (EVVONEX.Anvil.Anvil.BuilderSim != null && EVVONEX.Anvil.Anvil.BuilderSim.QuestManager != null)
        {
            disableButton = EVVONEX.Anvil.Anvil.BuilderSim.QuestManager.IsButtonDisabled(GetParentDialogName(), name);
        }

        if (!disableButton)
        {
            if (!_selected)
            {
                SetSelected(true);

                if (_tabGroup != null)
                {
                    for (int i = 0; i < _tabGroup.Length; i++)
                    {
                        if (_tabGroup[i] != this)
                        {
                            _tabGroup[i].SetSelected(false);
                        }
                    }
                }
            }
        }

        // Base click handling runs even when the button is disabled or the tab was already
        // selected.
        base.OnPointerClick(eventData);
    }

    public void SetSelected(bool selected)
    {
        if (_image != null)
        {
            _image.sprite = selected ? SelectedSprite : DefaultSprite;
        }

        if (SelectedArrow != null)
        {
            SelectedArrow.SetActive(selected);
        }

        if (TabPanel != null)
        {
            TabPanel.SetActive(selected);
        }

        // Checked before _selected is updated, so a repeated SetSelected(true) does not raise
        // TabSelected again.
        if (selected && !_selected && TabSelected != null)
        {
            TabSelected();
        }

        _selected = selected;
    }

    public void SetAmount(int amount)
    {
        // only show the number if the amount is greater than 0
        if (amount > 0)
        {
            PipAmount.text = amount.ToString();
        }

        // hide the amount parent UI if the amount is 0
        PipAmount.transform.parent.gameObject.SetActive(amount > 0);
    }
}
