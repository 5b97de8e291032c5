/*
 * Builds an editor menu whose buttons switch the build mode of the RTSBuildModeUX passed to Setup.
 * Setup fills the top-level panel with a Remove tool, one button per building prototype that
 * passes a filter, and a Nuke button. Clicking a building that has an upgrade target swaps to the
 * detail panel. That panel is rebuilt with a Back button plus one button per level along the
 * upgrade chain. Within a panel only one button is highlighted at a time, and Show and Hide switch
 * editing on and off.
 */
using System.Collections.Generic;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;
using UnityEngine.UI;

public class EditorOverlay : DialogBase
{
	public GameObject TopLevelScrollPanel;
	public GameObject DetailScrollPanel;
	public RectTransform TopLevelOptionsPanel;
	public RectTransform DetailOptionsPanel;

	public GameObject ButtonPrefab;

	public CanvasGroup HackCanvasGroup;

	/// <summary>
	/// Set by the cast in Setup and used by every click handler, Show, Hide and exit, so Setup must
	/// run before any of them.
	/// </summary>
	private EVVONEX.UX.RTS.RTSBuildModeUX mBuildModeUX;

	/// <summary>
	/// Detail panel width captured in Setup; SetupDetailButtons resets the panel to this width
	/// before each rebuild, so layout always starts from the same size.
	/// </summary>
	private float mStartingDetailWidth;

	public override void Setup( object setupData, System.Action callback )
	{
		// We're hackily hard-coding what we expect the setup data to be
		mBuildModeUX = (EVVONEX.UX.RTS.RTSBuildModeUX)setupData;

		SetupTopLevelButtons();

		TopLevelScrollPanel.SetActive( true );
		DetailScrollPanel.SetActive( false );

		mStartingDetailWidth = DetailOptionsPanel.rect.width;

		if( callback != null )
		{
			callback();
		}
	}

	private void SetupTopLevelButtons()
	{
		int buttonCount = 0;

		MenuButton menuTrashButton = CreateMenuButton( TopLevelOptionsPanel, "Trashcan_furniture_icon", "Remove" );
		menuTrashButton.GetComponent<Button>().onClick.AddListener( () =>
		{
			HighlightButton( menuTrashButton, TopLevelOptionsPanel );
			mBuildModeUX.SetBuildMode( "Editor_Trashcan" );
		} );
		buttonCount++;

		var allBuildings = RTSData.LoadedData.GetProtoInstances<ProtoBuilding>();
		foreach( ProtoBuilding building in allBuildings )
		{
			// Chest slots and foundations are always listed; any other building is skipped if
			// Stars is above 1 or if it has no card and no "expansion" family. Example: a Stars 2
			// foundation is listed, while a Stars 2 building of another family is not.
			if( ( building.Stars > 1 ||
			   ( building.AssociatedProtoCard == null && !building.Family.Contains( "expansion") ) ) && 
			   ( !building.Family.Contains("chest_slot") && !building.IsFoundation ) )
			{
				continue;
			}

			ProtoBuildingUx buildingUx = building.UxId.Proto as ProtoBuildingUx;

			MenuButton menuButton = CreateMenuButton( TopLevelOptionsPanel, buildingUx.IconName, building.Name );
			menuButton.GetComponent<Button>().onClick.AddListener( () =>
			{
				// A building with an upgrade target opens its chain in the detail panel instead of
				// highlighting here, but build mode is still set to it.
				if( building.UpgradeToId.IsNotNull )
				{
					// See if this building can be upgraded
					TopLevelScrollPanel.SetActive( false );
					DetailScrollPanel.SetActive( true );
					mBuildModeUX.SetBuildMode( building.Name );

					SetupDetailButtons( building.Id );

					// We setup buttons, 0 will be the exit out of that menu
					if( DetailOptionsPanel.childCount > 1 )
					{
						// Index 1 is the clicked building itself, because SetupDetailButtons adds
						// Back at index 0 and then walks the chain from this building.
						MenuButton defaultButton = DetailOptionsPanel.GetChild( 1 ).gameObject.GetComponent<MenuButton>();
						HighlightButton( defaultButton, DetailOptionsPanel );
					}
				}
				else
				{
					HighlightButton( menuButton, TopLevelOptionsPanel );
					mBuildModeUX.SetBuildMode( building.Name );
				}
			} );
			buttonCount++;
		}

		MenuButton nuke = CreateMenuButton( TopLevelOptionsPanel, "Icon_Nuke", "Nuke" );
		nuke.GetComponent<Button>().onClick.AddListener( () =>
		{
			EVVONEX.UX.RTS.RTSBuilderUXHelpers.NukeBuilderWorld();
		} );
		buttonCount++;
	}

	private void SetupDetailButtons( ProtoId buildingId  )
	{
		while( DetailOptionsPanel.childCount > 0 )
		{
			Transform childTransform = DetailOptionsPanel.GetChild( 0 );
			// Destroy is deferred to the end of the frame, so detaching first makes childCount
			// drop at once; otherwise this loop would never end.
			childTransform.SetParent( null );
			Destroy( childTransform.gameObject );
		}

		DetailOptionsPanel.SetInsetAndSizeFromParentEdge( RectTransform.Edge.Left, 0, mStartingDetailWidth );

		MenuButton menuButton = CreateMenuButton( DetailOptionsPanel, "Icon_Upgrade", "Back" );
		menuButton.GetComponent<Button>().onClick.AddListener( () =>
		{
			TopLevelScrollPanel.SetActive( true );
			DetailScrollPanel.SetActive( false );
			HighlightButton( null, TopLevelOptionsPanel );
			mBuildModeUX.SetBuildMode( null );
		} );

		ProtoBuilding building = buildingId.Proto as ProtoBuilding;

		List<ProtoId> seenIds = new List<ProtoId>();
		while( building != null )
		{
			ProtoBuildingUx buildingUx = building.UxId.Proto as ProtoBuildingUx;

			MenuButton buildingButton = CreateMenuButton( DetailOptionsPanel, buildingUx.IconName, building.Name + " Lvl " + building.Stars );

			// Copied because building is reassigned as the loop walks the chain; a lambda
			// capturing building itself would see its final value, null.
			ProtoId buildingId1 = building.Id;
			buildingButton.GetComponent<Button>().onClick.AddListener( () =>
			{
				HighlightButton( buildingButton, DetailOptionsPanel );
				mBuildModeUX.SetBuildMode( buildingId1.Name );
			} );
			
			seenIds.Add( buildingId1 );

			// Stops when the next target was already listed, so a chain that loops (A to B to A)
			// ends after B; it also ends when the target does not resolve to a ProtoBuilding.
			if( seenIds.Contains( building.UpgradeToId ) )
			{
				building = null;
			}
			else
			{
				building = building.UpgradeToId.Proto as ProtoBuilding;
			}
		}

		DetailOptionsPanel.GetComponent<AutoLayout>().LayoutChildren();
	}

	private MenuButton CreateMenuButton( RectTransform panel, string iconName, string title )
    {
        GameObject newButtonGO = Instantiate( ButtonPrefab );
		newButtonGO.GetComponent<RectTransform>().SetParent( panel );
        MenuButton menuButton = newButtonGO.GetComponent<MenuButton>();
        menuButton.Highlight.SetActive( false );
        menuButton.Icon.sprite = UIManager.GetHackSpriteByName( iconName );
        menuButton.Title.text = title;
		return menuButton;
    }

    private void HighlightButton( MenuButton highlightButton, RectTransform panel )
    {
        // Clears every child first, so at most one button per panel is lit, and null clears all of
        // them; every child must carry a MenuButton.
        for( int i = 0; i < panel.childCount; ++i )
        {
            Transform childTransform = panel.GetChild( i );
            MenuButton button = childTransform.gameObject.GetComponent<MenuButton>();

            button.Highlight.SetActive( false );
        }

		if( highlightButton != null )
		{
			highlightButton.Highlight.SetActive( true );
		}
    }

    public override void Cleanup()
	{
		
	}

	protected override void Update()
	{
		base.Update();
	}

	public override void Show()
	{
		base.Show();

		mBuildModeUX.SetEditing( true );
		HackCanvasGroup.blocksRaycasts = false;
	}

	public override void Hide()
	{
		mBuildModeUX.SetEditing( false );
		base.Hide();
	}

	public override void OnFocused()
	{
		base.OnFocused();
	}

	public override void OnExitButtonClicked()
	{
		// Build mode is cleared before base exit handling so no tool stays active once the overlay
		// closes.
		mBuildModeUX.SetBuildMode( null );
		base.OnExitButtonClicked();
	}
}
