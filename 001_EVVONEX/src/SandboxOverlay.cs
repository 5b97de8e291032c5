/// <summary>
///  Used by the sandbox mode to place objects
/// </summary>
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.Anvil;
using TMPro;

/// <summary>
/// Dialog panel for sandbox placement. Its top-level buttons set the build mode on the
/// RTSBuildModeUX passed to Setup, for removal, buildings, units and summon cards, and a further
/// button resets the world. Items with an upgrade chain switch to a detail panel that lists each
/// level. The detail panel is rebuilt from scratch on every open, so it holds only one chain at a
/// time.
/// </summary>
public class SandboxOverlay : DialogBase
{
	public GameObject TopLevelScrollPanel;
	public GameObject DetailScrollPanel;
	public RectTransform TopLevelOptionsPanel;
    public RectTransform TopLevelOptionsPanelUnits;
    public RectTransform TopLevelOptionsPanelSummons;
    public RectTransform DetailOptionsPanel;

	// Prefabs
	public GameObject ButtonPrefab;

    public CanvasGroup HackCanvasGroup;

    public int Count = 1;
    public bool Attacker = true;

	/// <summary>
	/// Set by Setup and read by the click handlers, Show, Hide, and the exit and remove handlers,
	/// so Setup must run before any of them.
	/// </summary>
	RTSBuildModeUX mBuildModeUX;

    public TextMeshProUGUI CountText;
    public Text Team;

    // Keep a record so the expansion animation works
    float mStartingDetailWidth;

	public override void Setup(object setupData, Action callback)
	{
		// This is a hard cast: anything other than an RTSBuildModeUX throws InvalidCastException
		// here, before any button is built.
		mBuildModeUX = (RTSBuildModeUX)setupData;

		SetupTopLevelButtons();

		TopLevelScrollPanel.SetActive(true);
		DetailScrollPanel.SetActive(false);

        // Captured once while the detail panel still has its starting layout; each detail setup
        // resets the panel to this width.
        mStartingDetailWidth = DetailOptionsPanel.rect.width;

		if (callback != null)
		{
			callback();
		}
	}

    public void ClickAddButton()
    {
        // Each click moves Count by one and rewrites the label, so the label matches the field
        // after every click.
        ++Count;
        CountText.text = Count.ToString(); ;
    }

    public void ClickSubtractButton()
    {
        --Count;
        CountText.text = Count.ToString();
    }

	/// <summary>
	/// Fills three panels. The remove button, base-level buildings and the reset button go to
	/// TopLevelOptionsPanel, units go to TopLevelOptionsPanelUnits and summon cards go to
	/// TopLevelOptionsPanelSummons.
	/// </summary>
	void SetupTopLevelButtons()
	{
		int buttonCount = 0;

        // Add Remove object button to top level options panel
        var menuTrashButton = CreateMenuButton(TopLevelOptionsPanel, "Trashcan_furniture_icon", "Remove");
        menuTrashButton.GetComponent<Button>().onClick.AddListener(() => {
            HighlightButton(menuTrashButton, TopLevelOptionsPanel);
            // The remove tool is selected through the same SetBuildMode name channel that is used
            // for placing protos.
            mBuildModeUX.SetBuildMode("Editor_Trashcan");
        });
        buttonCount++;

		// Add building buttons to top level options panel
		foreach (ProtoBase pBase in RTSData.LoadedData.GetProtoInstances<ProtoBuilding>())
		{
			ProtoBuilding p = (ProtoBuilding)pBase;
            // Only protos with Stars of at most 1 get a top-level button; higher levels are
            // reached through the detail list built from the base proto's upgrade chain.
            if (p.Stars > 1) continue;
            ProtoBuildingUx ux = (ProtoBuildingUx)p.UxId.Proto;
			MenuButton protoButton = CreateMenuButton(TopLevelOptionsPanel, ux.IconName, pBase.Name);
			// p and protoButton are declared inside the loop body, so each listener captures its
			// own proto and button.
			protoButton.GetComponent<Button>().onClick.AddListener(() => {

                // Items with an upgrade chain open the detail list; single-level items are
                // highlighted and selected for placement.
                if (p.UpgradeToId.IsNotNull)
                {
                

                    TopLevelScrollPanel.SetActive(false);
				    DetailScrollPanel.SetActive(true);

                    // The base proto is selected for placement right away, which is why the first
                    // level button is highlighted below to match.
                    mBuildModeUX.SetBuildMode(p.Name);
				    SetupDetailButtonsProtoBuilding(p.Id);

                    // HACK: Highlight the first detail button because we're going to automatically select it
                    // This has to be done after we call SetupDetailButtonsProtoBuilding because that function constructs the buttons
                    if (DetailOptionsPanel.childCount > 1)
                    {
                        // Child 0 is the Back button, created first by the detail setup, so child
                        // 1 is the first level of the chain. The guard above skips this when only
                        // Back exists.
                        MenuButton firstButton= DetailOptionsPanel.GetChild(1).gameObject.GetComponent<MenuButton>();
                        HighlightButton(firstButton, this.DetailOptionsPanel);
                    }
                }
                else
                {
                    // With no upgrade chain the item stays on the top-level panel and is
                    // highlighted there, and every other highlight in that panel is cleared.
                    HighlightButton(protoButton, TopLevelOptionsPanel);
                    mBuildModeUX.SetBuildMode(p.Name);
                }
			});
			buttonCount++;
		}

        // Add unit buttons to top level options panel
        foreach (ProtoBase pBase in RTSData.LoadedData.GetProtoInstances<ProtoUnit>())
        {
            ProtoUnit p = (ProtoUnit)pBase;
            if (p.Stars > 1) continue;
            // Units tagged as buildings are left out of the unit list.
            if (p.Tags[ProtoUnitTag.Building]) continue;
            ProtoUnitUx ux = (ProtoUnitUx)p.UxId.Proto;
            // A null UX proto stays null after the cast, so the unit is skipped instead of failing
            // on IconName.
            if (ux == null) continue;
            MenuButton protoButton = CreateMenuButton(TopLevelOptionsPanelUnits, ux.IconName, pBase.Name);
            protoButton.GetComponent<Button>().onClick.AddListener(() => {
                if (p.UpgradeToId.IsNotNull)
                {
                    TopLevelScrollPanel.SetActive(false);
                    DetailScrollPanel.SetActive(true);
                    
                    mBuildModeUX.SetBuildMode(p.Name);
                    SetupDetailButtonsProtoUnit(p.Id);

                    // HACK: Highlight the first detail button because we're going to automatically select it
                    // This has to be done after we call SetupDetailButtonsProtoUnit because that function constructs the buttons
                    if (DetailOptionsPanel.childCount > 1)
                    {
                        MenuButton firstButton = DetailOptionsPanel.GetChild(1).gameObject.GetComponent<MenuButton>();
                        HighlightButton(firstButton, this.DetailOptionsPanel);
                    }
                }
                else
                {
                    HighlightButton(protoButton, TopLevelOptionsPanelUnits);
                    mBuildModeUX.SetBuildMode(p.Name);
                }
            });
            buttonCount++;
        }

        // Add Combat Effect buttons to top level options panel
        foreach (ProtoBase pBase in RTSData.LoadedData.GetProtoInstances<ProtoCard>())
        {
            var c = (ProtoCard)pBase;
            // Both tag bits 1 and 2 must be set; a card missing either one is skipped.
            if (!c.TagBits[1] || !c.TagBits[2]) continue;
            // The level-1 unit decides whether the card has an upgrade chain; a card without a
            // level-1 unit gets no button.
            var u = c.TryGetUnitForLevel(1);
            if (u == null)
            {
                continue;
            }
            var ux = (ProtoCardUX)c.UxId.Proto;
            MenuButton protoButton = CreateMenuButton(TopLevelOptionsPanelSummons, ux.Icon, ((ProtoCardUX)c.UxId.Proto).FriendlyName);
            protoButton.GetComponent<Button>().onClick.AddListener(() => {
                if (u.UpgradeToId.IsNotNull)
                {
                    TopLevelScrollPanel.SetActive(false);
                    DetailScrollPanel.SetActive(true);

                    // Unlike the building and unit handlers, this branch sets no build mode when
                    // the detail list opens; placement follows a level button click.
                    SetupDetailButtonsProtoCard(c.Id);

                    // HACK: Highlight the first detail button because we're going to automatically select it
                    // This has to be done after we call SetupDetailButtonsProtoCard because that function constructs the buttons
                    if (DetailOptionsPanel.childCount > 1)
                    {
                        MenuButton firstButton = DetailOptionsPanel.GetChild(1).gameObject.GetComponent<MenuButton>();
                        HighlightButton(firstButton, this.DetailOptionsPanel);
                    }
                }
                else
                {
                    HighlightButton(protoButton, TopLevelOptionsPanelSummons);
                    // A single-level card places by the name of its level-1 ability, not by the
                    // unit's name.
                    mBuildModeUX.SetBuildMode(c.TryGetAbilityForLevel(1).Name);
                }
            });
            buttonCount++;
        }

        // This button only calls RTSBuilderUXHelpers.NukeBuilderWorld; it changes no highlight or
        // build mode.
        var nukeButton = CreateMenuButton(TopLevelOptionsPanel, "Icon_Nuke", "Nuke");
        nukeButton.GetComponent<Button>().onClick.AddListener(() =>
        {
            RTSBuilderUXHelpers.NukeBuilderWorld();
        });
        buttonCount++;
    }

    public void ClickTeamButton()
    {
        // Attacker starts true, so the first click shows Defender and each later click flips the
        // label again.
        Attacker = !Attacker;
        if (Attacker)
        {
            Team.text = "Attacker";
        }
        else
        {
            Team.text = "Defender";
        }
    }

    public void ClickBattleButton()
    {
        // The command is marked as a sandbox run before it is handed to
        // Anvil.UxManager.ProcessBuilderCommand.
        var cmdP = new DebugAttackSelfCommand();
        cmdP.SandboxMode = true;
        Anvil.UxManager.ProcessBuilderCommand(cmdP);
    }

	/// <summary>
	/// Shows the detail panel and replaces its contents with a Back button plus one button per
	/// level of the building's upgrade chain, then runs the layout.
	/// </summary>
	void SetupDetailButtonsProtoBuilding(ProtoId buildingId)
	{
		TopLevelScrollPanel.SetActive(false);
        TopLevelOptionsPanel.gameObject.SetActive(false);

		DetailScrollPanel.SetActive(true);
        DetailOptionsPanel.gameObject.SetActive(true);

        // Clear out existing children
        while (DetailOptionsPanel.childCount > 0)
        {
            Transform t = DetailOptionsPanel.GetChild(0);
            // Destroy only takes effect at the end of the frame, so the child is detached first.
            // Without SetParent(null), childCount would never drop and this loop would not end.
            t.SetParent(null);
            GameObject.Destroy(t.gameObject);
        }

		// Graphically expand the detail options panel
        DetailOptionsPanel.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0.0f, mStartingDetailWidth);

		// Back is always child 0, which the top-level handlers rely on when they highlight child
		// 1.
		MenuButton backButton = CreateMenuButton(DetailOptionsPanel, "Icon_Upgrade", "Back");
		backButton.GetComponent<Button>().onClick.AddListener(() => {
			TopLevelScrollPanel.SetActive(true);
			DetailScrollPanel.SetActive(false);

            TopLevelOptionsPanel.gameObject.SetActive(true);

			// Passing null clears every highlight in the panel, and a null build mode drops any
			// pending placement, so going back leaves nothing selected.
			HighlightButton(null, TopLevelOptionsPanel);
			mBuildModeUX.SetBuildMode(null);
		});

        // Add upgrades for selected building type
        var currentBuilding = (ProtoBuilding)buildingId.Proto;
        // Ids already listed. The walk stops when the next upgrade is one of them, so a cyclic
        // chain ends; for example, A upgrading to B and B back to A gives buttons A and B, then
        // stops.
        var listIterInclude = new List<ProtoId>();
        // The loop also ends when the next upgrade's proto casts to null, which is how the last
        // level of a chain stops it.
        while (currentBuilding != null)
        {
            ProtoBuildingUx ux = (ProtoBuildingUx)currentBuilding.UxId.Proto;
            // Labels join the name, " Lvl " and Stars; for example, a 2-star proto named Tower
            // shows "Tower Lvl 2".
            MenuButton protoButton = CreateMenuButton(DetailOptionsPanel, ux.IconName, currentBuilding.Name + " Lvl " + currentBuilding.Stars);
            // Copied to a local because currentBuilding keeps changing and is null once the loop
            // ends; capturing it directly would make every button use that final value.
            var protoId = currentBuilding.Id;
            protoButton.GetComponent<Button>().onClick.AddListener(() => {
                HighlightButton(protoButton, DetailOptionsPanel);
                mBuildModeUX.SetBuildMode(protoId.Name);
            });
            listIterInclude.Add(protoId);
            if (!listIterInclude.Contains(currentBuilding.UpgradeToId))
            {
                currentBuilding = (ProtoBuilding)currentBuilding.UpgradeToId.Proto;
            }
            else
            {
                currentBuilding = null;
            }
        }

        //Trigger the AutoLayout component
        DetailOptionsPanel.GetComponent<AutoLayout>().LayoutChildren();
	}

    /// <summary>
    /// Same rebuild as the building version, but it walks a ProtoUnit upgrade chain and switches
    /// panels after the layout instead of before. Its Back handler restores the units and summons
    /// panels and clears the highlight in the units panel.
    /// </summary>
    void SetupDetailButtonsProtoUnit(ProtoId buildingId)
    {
        // Clear out existing children
        while (DetailOptionsPanel.childCount > 0)
        {
            Transform t = DetailOptionsPanel.GetChild(0);
            t.SetParent(null);
            GameObject.Destroy(t.gameObject);
        }

        // Graphically expand the detail options panel
        DetailOptionsPanel.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0.0f, mStartingDetailWidth);

        MenuButton backButton = CreateMenuButton(DetailOptionsPanel, "Icon_Upgrade", "Back");
        backButton.GetComponent<Button>().onClick.AddListener(() => {
            TopLevelScrollPanel.SetActive(true);
            DetailScrollPanel.SetActive(false);
            TopLevelOptionsPanelUnits.gameObject.SetActive(true);
            TopLevelOptionsPanelSummons.gameObject.SetActive(true);

            HighlightButton(null, TopLevelOptionsPanelUnits);
            mBuildModeUX.SetBuildMode(null);
        });

        // Add upgrades for selected building type
        var currentBuilding = (ProtoUnit)buildingId.Proto;
        var listIterInclude = new List<ProtoId>();
        while (currentBuilding != null)
        {
            ProtoUnitUx ux = (ProtoUnitUx)currentBuilding.UxId.Proto;
            MenuButton protoButton = CreateMenuButton(DetailOptionsPanel, ux.IconName, currentBuilding.Name + " Lvl " + currentBuilding.Stars);
            // Copied per level for the same capture reason as in the building walk.
            var protoId = currentBuilding.Id;
            protoButton.GetComponent<Button>().onClick.AddListener(() => {
                HighlightButton(protoButton, DetailOptionsPanel);
                mBuildModeUX.SetBuildMode(protoId.Name);
            });
            listIterInclude.Add(protoId);
            if (!listIterInclude.Contains(currentBuilding.UpgradeToId))
            {
                currentBuilding = (ProtoUnit)currentBuilding.UpgradeToId.Proto;
            }
            else
            {
                currentBuilding = null;
            }
        }

        //Trigger the AutoLayout component
        DetailOptionsPanel.GetComponent<AutoLayout>().LayoutChildren();

        TopLevelScrollPanel.SetActive(false);
        TopLevelOptionsPanelUnits.gameObject.SetActive(false);

        DetailScrollPanel.SetActive(true);
        DetailOptionsPanel.gameObject.SetActive(true);
    }

    /// <summary>
    /// Lists levels by index instead of following an upgrade id, reading the unit and ability for
    /// each level from the card; each level button selects that level's ability by name.
    /// </summary>
    void SetupDetailButtonsProtoCard(ProtoId cardId)
    {
        // Clear out existing children
        while (DetailOptionsPanel.childCount > 0)
        {
            Transform t = DetailOptionsPanel.GetChild(0);
            t.SetParent(null);
            GameObject.Destroy(t.gameObject);
        }

        // Graphically expand the detail options panel
        DetailOptionsPanel.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0.0f, mStartingDetailWidth);

        MenuButton backButton = CreateMenuButton(DetailOptionsPanel, "Icon_Upgrade", "Back");
        backButton.GetComponent<Button>().onClick.AddListener(() => {
            TopLevelScrollPanel.SetActive(true);
            DetailScrollPanel.SetActive(false);
            TopLevelOptionsPanelSummons.gameObject.SetActive(true);
            TopLevelOptionsPanelUnits.gameObject.SetActive(true);

            HighlightButton(null, TopLevelOptionsPanelSummons);
            mBuildModeUX.SetBuildMode(null);
        });

        // Add upgrades for selected building type
        var currentBuilding = cardId.Proto as ProtoCard;
        var listIterInclude = new List<ProtoId>();
        // Starts at level 1 and runs through MaxStars, so a card with MaxStars 4 lists levels 1 to
        // 4.
        for (int i = 1; i <= currentBuilding.MaxStars; i++)
        {
             // unit.Id is read below, so each level from 1 to MaxStars needs a unit here.
             var unit = currentBuilding.TryGetUnitForLevel(i);
             // Fetched per iteration and captured by that iteration's listener, so the level 3
             // button places the level 3 ability.
             var ability = currentBuilding.TryGetAbilityForLevel(i);
             // All levels share the card's UX icon and friendly name; only the " Lvl " suffix
             // differs.
             ProtoCardUX ux = (ProtoCardUX)currentBuilding.UxId.Proto;
             MenuButton protoButton = CreateMenuButton(DetailOptionsPanel, ux.Icon, ux.FriendlyName + " Lvl " + i);
             var protoId = unit.Id;
             protoButton.GetComponent<Button>().onClick.AddListener(() =>
             {
                 HighlightButton(protoButton, DetailOptionsPanel);
                 mBuildModeUX.SetBuildMode(ability.Name);
             });
             listIterInclude.Add(protoId);
        }

        //Trigger the AutoLayout component
        DetailOptionsPanel.GetComponent<AutoLayout>().LayoutChildren();

        // Panels switch only after the buttons are built and laid out.
        TopLevelScrollPanel.SetActive(false);
        TopLevelOptionsPanelUnits.gameObject.SetActive(false);
        TopLevelOptionsPanelSummons.gameObject.SetActive(false);

        DetailScrollPanel.SetActive(true);
        DetailOptionsPanel.gameObject.SetActive(true);
    }

	/// <summary>
	/// Each button is an instance of ButtonPrefab parented under panel and starts unhighlighted.
	/// The prefab needs a RectTransform and a MenuButton with Highlight, Icon and Title set.
	/// </summary>
	MenuButton CreateMenuButton(RectTransform panel, string iconName, string title)
	{
        GameObject protoGO = GameObject.Instantiate(this.ButtonPrefab);
    
		RectTransform protoRTs = protoGO.GetComponent<RectTransform>();
        protoRTs.SetParent(panel);

		MenuButton proto = protoGO.GetComponent<MenuButton>();
		proto.Highlight.SetActive(false);
		// Sprites are looked up by name, both for proto icons and for the fixed icon names used in
		// this class.
		proto.Icon.sprite = UIManager.GetHackSpriteByName(iconName);
		proto.Title.text = title;

		return proto;
	}

	/// <summary>
	/// Turns off every highlight in the panel, then turns on the given button, so at most one is
	/// lit after each call; null only clears them. Each child needs a MenuButton component, as
	/// children made by CreateMenuButton have.
	/// </summary>
	void HighlightButton(MenuButton highlightButton, RectTransform panel)
	{
		for (int i = 0; i < panel.childCount; i++)
		{
			Transform t = panel.GetChild(i);
			MenuButton m = t.gameObject.GetComponent<MenuButton>();
			m.Highlight.SetActive(false);
		}

		if (highlightButton != null)
		{
			highlightButton.Highlight.SetActive(true);
		}
	}

	public override void Cleanup()
	{
        // Don't do cleanup, there are some callers that depend on
        // this dialog not cleaning up when it is hidden (SwitchView, for ex.)
    }

	protected override void Update()
	{
		base.Update();
	}

	public override void Show()
	{
		base.Show();

		// Editing stays enabled on the build mode UX while the overlay is shown; Hide turns it off
		// again.
		mBuildModeUX.SetEditing(true);

        // With raycast blocking off, pointer events pass through this canvas group to whatever
        // lies beneath it.
        this.HackCanvasGroup.blocksRaycasts = false;
	}

	public override void Hide()
	{
		// Editing is switched off before the base hide runs.
		mBuildModeUX.SetEditing(false);

		base.Hide();
	}

	public override void OnFocused()
	{
		base.OnFocused();
	}

	public override void OnExitButtonClicked()
	{
		// Clearing the build mode first means no placement stays armed after the dialog exits.
		mBuildModeUX.SetBuildMode(null);

		base.OnExitButtonClicked();
	}

	public void OnRemoveObjectButtonClicked()
	{
		// Returns without doing anything when no object is selected.
		RTSBuilderObjectUX obj = mBuildModeUX.mSelectedObject;

		if (obj == null)
		{
			return;
		}

		// Remove the BuildingUX and the BuilderObjectUX
		Anvil.UxManager.ProcessBuilderCommand(new DebugDeleteBuildingCommand(obj.SimID));
		// The selection is cleared after the delete command is sent, so the build mode UX no
		// longer holds the removed object.
		mBuildModeUX.SetSelectedObject(null);
	}
}
