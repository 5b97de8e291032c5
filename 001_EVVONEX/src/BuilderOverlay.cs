/*
 * Runs the main town screen's UI on top of the build-mode UX. Setup takes the build mode from a
 * SetupState, binds its simulation and terrain, and registers this object as the mode's overlay.
 * Show and OnFocused then turn on the terrain, camera and ambient audio, and follow up on pending
 * quests, XP and campaign celebrations. Each Update samples frame time for the FPS readout,
 * refreshes the defense chest button and the HQ citizen models, reacts to zoom changes and handles
 * at most one suggested game feed. Sim events arrive through HandleSimEvent, and pointer input on
 * the background panel goes to the build mode's input handler.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Receives pointer down, up and drag events from Unity's event system so that touches on the
/// screen background can steer the terrain camera and build-mode input.
/// </summary>
public class BuilderOverlay : DialogBaseWithListener, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IPointerUpHandler, UnityEngine.EventSystems.IDragHandler
{
	public TextMeshProUGUI PlayerName;
	public TextMeshProUGUI GuildName;
	public RectTransform BuildingIndicators;
	public Transform XPSlider;
	public Transform CitizenPanel;
	public Transform TrophySlider;
	public Transform PlayerPanel;
	public Transform PlayerPanelDestination;
	public Transform DooberPanel;
	public Transform DebugButton;
	public GodButton PatronGod;
	public GameObject ConfirmCancelPrefab;
	/// <summary>
	/// Set to true by ShowBuildingConfirmCancel. While it is true, OnPlayerClick does not open the
	/// profile dialog.
	/// </summary>
	public bool ConfirmCancelOpen;
	public GameObject InputPanel;
	public Text FPSDisplay;
	public BFButton DesignButton;
	public Sprite EmptyGuild;
	public Sprite FilledGuild;
	public CanvasGroup ContentCanvasGroup;
	public GameObject DefenseChestButton;
	/// <summary>
	/// ToggleMenuButtons switches all of these on or off together, and SetCameraOverheadMode passes
	/// the inverse of its overhead flag, so they are hidden while placing buildings.
	/// </summary>
	public GameObject[] ButtonsToDisableWhenBuilding;
	public GameObject CloudCanvas;
	public GameObject CloudLoadingText;
	/// <summary>
	/// Holds the last value passed to SetCameraOverheadMode.
	/// </summary>
	public bool Overhead;

	/// <summary>
	/// Static, so it is shared by every overlay instance; the first Start of any instance clears
	/// it.
	/// </summary>
	private static bool sFirstLaunch = true;

    /// <summary>
    /// The payload Setup expects. mBaseMode must be an RTSBuildModeUX, or Setup asserts and returns
    /// before anything is bound.
    /// </summary>
    public class SetupState
    {
		public EVVONEX.UX.RTS.RTSBaseModeUX mBaseMode;
	}

	private Transform buildings;
	/// <summary>
	/// When this action fires. somewhere in the stack a god should be replaced.
	/// </summary>
	public static System.Action GodSwitchAction;

	public NotificationPip QuestsPip;
	public NotificationPip BuildPip;
	public BFButton GuildWarButton;
	public GameObject GuildWarButtonShadow;
	/// <summary>
	/// Measures the time between successive Update calls. It is not running until the first Update,
	/// so the first sample is 0.
	/// </summary>
	private Stopwatch mStopwatch = new Stopwatch();
	/// <summary>
	/// Ring of the last ten frame times in seconds, written at mDeltaTimeIndex. Update averages the
	/// ring each time the index wraps.
	/// </summary>
	private float[] mDeltaTimeHistory = new float[10];
	private BuilderTerrain mTerrainVisual;
	private EVVONEX.UX.RTS.RTSBuildModeUX mBuildMode;
	/// <summary>
	/// Stays true until the first fast-finish or idle event seen while the sim has an associated
	/// temple (AssociatedTemple != -1). That event moves the player panel once through UseGodPanel.
	/// </summary>
	private bool mNoGod = true;
	private BuildingTitleDisplay mBuildingTitleDisplay;
	/// <summary>
	/// The CitizenCount last applied to the HQ citizen models. It starts at -1 so that any
	/// non-negative count makes the first UpdateCitizenUX call refresh.
	/// </summary>
	protected int AvailableBuilders = -1;
	/// <summary>
	/// Setup sets this to true. While it is true, Show initializes the terrain and pans to the HQ,
	/// and OnFocused does its first-focus work and then clears it.
	/// </summary>
	public bool mFirstFocus = true;
	private int mDeltaTimeIndex;
	/// <summary>
	/// The number of citizen_N children looked up on the HQ visual, citizen_1 through citizen_6.
	/// </summary>
	public const int cMaxVisibleCitizens = 6;
	/// <summary>
	/// RankUp suggests are suppressed while the player level is at or below this. At -1, only a
	/// level of -1 or lower would suppress them.
	/// </summary>
	public int DebugLevelUpTo = -1;

	public Transform RightSide;
	public Transform LeftSide;

	public GameObject ScreenFX;
	public GameObject MaxZoomFx;
	public GameObject LetterBox;

	public BuilderTerrain TerrainVisual
	{
		get
		{
			return this.mTerrainVisual;
		}
	}

	public CameraControl mCameraCtrl;
	/// <summary>
	/// The zoom percent seen last frame. Update calls UpdateZoomPercentFx only when the camera's
	/// value differs from it.
	/// </summary>
	private float prevZoom;
	/// <summary>
	/// The current god's name, or "zeus" when the sim has none. It is matched against child names
	/// under MaxZoomFx and passed to the zoom fx.
	/// </summary>
	private string currentGod;
	/// <summary>
	/// Static count of Setup calls across all instances. The first Setup skips fetching pending
	/// attack records; every later one requests them.
	/// </summary>
	private static int gSetupCallCount;
	private GameObject FPSBackground;

	/// <summary>
	/// Binds the overlay to the build mode and prepares per-session state. It must run before Show,
	/// Update or OnFocused, since those read mBuildMode and the camera control.
	/// </summary>
	public override void Setup(object setupData, Action callback)
	{
		SetupState state = setupData as SetupState;
        mBuildMode = state.mBaseMode as EVVONEX.UX.RTS.RTSBuildModeUX;
		// A base mode that is not a build mode leaves mBuildMode null. OnFocused later detects
		// that case and pops this overlay.
		if (mBuildMode == null)
		{
            BFDebug.Assert("Invalid SetupState: {0} is not a BuildModeUX", state.mBaseMode);
			return;
		}

		// Update and OnGUI later cast mSimulation to RTSBuilderSim, so the build mode's sim is
		// handed to the base class here.
		SetSimulation(mBuildMode.mBuilderSim);
		mTerrainVisual = state.mBaseMode.TerrainVisual;
		UpdateGod();
        
        state.mBaseMode.SetOverlayDialog(this);
		InitializeBuildingTitleDisplay();

		// Runs only from the second Setup onward. On success a ProcessPendingAttackRecordsCommand
		// is queued; on a transport error nothing happens.
		if (gSetupCallCount > 0)
		{
			EVVONEX.Anvil.Anvil.Session.GetPendingAttackRecords(
				this.OnAttackRecordsSuccess, 
				this.OnAttackRecordsError);
		}
		

		UpdateCitizenUX();

		base.Setup(setupData, callback);

		// Re-arms the first-focus work, so every fresh Setup pans to the HQ again on the next Show
		// and OnFocused.
		mFirstFocus = true;
		gSetupCallCount++;

		// mCameraCtrl and prevZoom are assigned only when the mode has terrain, yet Update reads
		// mCameraCtrl.mZoomPercent every frame.
		if (mBuildMode.TerrainVisual != null)
		{
			mCameraCtrl = mBuildMode.TerrainVisual.ActiveCameraControl;
			prevZoom = mCameraCtrl.mZoomPercent;
		}		
	}

	/// <summary>
	/// Hands the fetched records to the sim as a builder command rather than applying them here.
	/// </summary>
	public void OnAttackRecordsSuccess()
	{
		EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(new EVVONEX.PELMEVEL.RTS.ProcessPendingAttackRecordsCommand());
	}

	/// <summary>
	/// Transport failures return quietly. Any other server error type is raised as an assert with
	/// the error text.
	/// </summary>
	public void OnAttackRecordsError(EVVONEX.Session.Error error)
	{
		if (error.ResponseError == EVVONEX.Server.Response.ErrorType.Transport)
		{
			return;
		}
		// If the server gave us an error we don't recognize, assert
        BFDebug.Assert(error.ToString());
	}

	public void OnQuestsClicked()
	{
		UIManager.Instance.PushDialog<QuestsDialog>();
	}

	/// <summary>
	/// The patron button shows the same favor/level tooltip as the XP slider.
	/// </summary>
	public void OnPatronClick()
	{
		OnXPClick();
	}

	/// <summary>
	/// Each call instantiates a new confirm/cancel widget under the overlay and marks
	/// ConfirmCancelOpen.
	/// </summary>
	public void ShowBuildingConfirmCancel(EVVONEX.UX.RTS.RTSBuilderObjectUX building, bool useGems = false)
	{
		GameObject confirmCancel = GameObject.Instantiate<GameObject>(ConfirmCancelPrefab);
		confirmCancel.SetActive(true);

		confirmCancel.GetComponent<RectTransform>().SetParent(gameObject.GetComponent<RectTransform>());
		// Sibling index 3 draws the widget above the overlay's first three children and below any
		// later ones, since UGUI draws later siblings on top.
		confirmCancel.transform.SetSiblingIndex(3);

		confirmCancel.GetComponent<ConfirmCancel>().SetBuilding(building, mTerrainVisual, useGems);
		ConfirmCancelOpen = true;
	}
	
	/// <summary>
	/// Creates the building title display from the build mode's prefab, at the same sibling depth
	/// as the confirm widget, and leaves it inactive until used.
	/// </summary>
	void InitializeBuildingTitleDisplay()
	{
		GameObject buildingTitle = GameObject.Instantiate<GameObject>(mBuildMode.BuildingTitleDisplayPrefab);
		buildingTitle.GetComponent<RectTransform>().SetParent(gameObject.GetComponent<RectTransform>());
		buildingTitle.transform.SetSiblingIndex(3);

		mBuildingTitleDisplay = buildingTitle.GetComponent<BuildingTitleDisplay> ();

		buildingTitle.SetActive(false);
	}

	/// <summary>
	/// Does nothing if the title display has not been created yet.
	/// </summary>
	public void SetBuildingTitleDisplaySubtext( string txt )
	{
		if( mBuildingTitleDisplay != null )
		{
			mBuildingTitleDisplay.SetSubtext(txt);
		}
	}

	/// <summary>
	/// Resets zoom and position, then sets heading and heading offset to zero.
	/// </summary>
	public void ResetCamera()
	{
		mBuildMode.TerrainVisual.ActiveCameraControl.ResetZoomAndPosition();
		mBuildMode.TerrainVisual.ActiveCameraControl.SetHeading(0.0f, 0.0f);
		mBuildMode.TerrainVisual.ActiveCameraControl.HeadingOffset = 0.0f;
	}


	/// <summary>
	/// Uses two thresholds so the max-zoom fx doesn't flicker. At 0.05 or less it is shown, at 0.2
	/// or more it is hidden, and in between it is left alone. For example, zooming 0.04 → 0.1 keeps
	/// it visible and 0.1 → 0.25 hides it. It only acts while the active UX is a build mode.
	/// </summary>
	public void UpdateZoomPercentFx()
	{
		var ux = EVVONEX.Anvil.Anvil.ActiveUX as EVVONEX.UX.RTS.RTSBuildModeUX;
		if (ux == null)
		{
			return;
		}
		if (mCameraCtrl.mZoomPercent <= 0.05f)
		{
			var fx = MaxZoomFx.GetComponent<FX_MaxZoom>();
			if (fx != null)
			{
				fx.ShowFx(currentGod);
			}
		}
		else if (mCameraCtrl.mZoomPercent >= 0.2f)
		{
			var fx = MaxZoomFx.GetComponent<FX_MaxZoom>();
			if (fx != null)
			{
				fx.HideAndDeactivate(currentGod);
			}
		}
	}


	/// <summary>
	/// Activates the MaxZoomFx child whose name equals the god name and deactivates every other
	/// child. The Find afterwards makes sure the matching child ends up active.
	/// </summary>
	public void UpdateGod()
	{
		var god = EVVONEX.Anvil.Anvil.BuilderSim.GetCurrentGod();
		currentGod = god != null ? god.Name : "zeus";

		// turn off any other god fx
		for (int i = 0; i < MaxZoomFx.transform.childCount; i++) 
		{
			var child = MaxZoomFx.transform.GetChild(i);
			if (child == null)
			{
				return;
			}

			if (child.name != currentGod)
			{
				child.gameObject.SetActive(false);
			}
			else
			{
				child.gameObject.SetActive(true);
			}
		}

		var fx = MaxZoomFx.transform.Find(currentGod);
		if (fx != null)
		{
			fx.gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// Overlay classes are expected to manage their own resource's lifetimes. Terrain is created by
	/// the overlay/mode pair so we destroy it here
	/// </summary>
	public override void Cleanup()
	{
		// Clearing the reference makes a second Cleanup skip the destroy.
		if (mTerrainVisual != null)
		{
			GameObject.Destroy(mTerrainVisual.gameObject);
			mTerrainVisual = null;
		}

		base.Cleanup();
	}
	protected override void Start()
	{
		base.Start();
		
		DesignButton.gameObject.SetActive(false);

		if (sFirstLaunch)
		{
			sFirstLaunch = false;
		}
	}

    public static bool sAmbientDebug = false;
	/// <summary>
	/// Debug readout, shown only when sAmbientDebug is set, of the time until the next ambient
	/// cooldown. It shows zero when the cooldown is already past or is DateTime.MaxValue. On a
	/// 1080-pixel-high screen the font is 1080*3/100 = 32 and the label rect is 21 high, drawn 40
	/// pixels down.
	/// </summary>
	private void OnGUI()
	{
		var width = Screen.width;
		var height = Screen.height;

		if (sAmbientDebug)
		{
			GUIStyle style = new GUIStyle();
			Rect rect = new Rect(width/2, 0, width, height * 2 / 100);
			style.alignment = TextAnchor.UpperLeft;
			style.fontSize = height * 3 / 100;
			style.normal.textColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
			EVVONEX.PELMEVEL.RTS.RTSBuilderSim sim = mSimulation as EVVONEX.PELMEVEL.RTS.RTSBuilderSim; 
			TimeSpan ts = TimeSpan.Zero;
			DateTime nextCD = sim.AmbientManager.NextCooldown(sim);
			if (nextCD > sim.Now && nextCD != DateTime.MaxValue)
			{
				ts = nextCD - sim.Now;
			}
			string text = "Next Ambient: " + ts;
			rect.y += 40;
			GUI.Label(rect, text, style);
		}
	}

    /// <summary>
    /// Pitches the camera to 30 for overhead or 0 otherwise, but only when the
    /// BuildingPlacementCameraActive preference is nonzero (default 1). The Overhead flag and the
    /// menu buttons update whatever the preference is.
    /// </summary>
    public void SetCameraOverheadMode(bool overhead)
    {
        if(PlayerPrefs.GetInt("BuildingPlacementCameraActive", 1) != 0)
        {
			mBuildMode.TerrainVisual.ActiveCameraControl.SetPitch(overhead ? 30f : 0f, 1f);
		}
		
		Overhead = overhead;
        ToggleMenuButtons(!overhead);
	}

	protected override void Update()
	{
		base.Update();
		
		// Frame time calc.
		mStopwatch.Stop();
		mDeltaTimeHistory[mDeltaTimeIndex] = mStopwatch.ElapsedMilliseconds / 1000.0f;
		mStopwatch.Reset();
		mStopwatch.Start();			
		
		// Only with the UsePrototypeBattle preference on (default 1). The chest button is shown
		// while the stored chest resource covers DefenseChestCost, and SetActive is called only
		// when the state actually changes.
		if (PlayerPrefs.GetInt("UsePrototypeBattle", 1) != 0)
		{
			bool hasChestResource = mBuildMode.mBuilderSim.GetResourceAmount(EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.ProtoGlobals.DefenseChestResource.ResourceType) >= 
				EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.ProtoGlobals.DefenseChestCost;
			if (hasChestResource && !DefenseChestButton.activeSelf)
			{
				DefenseChestButton.SetActive(true);
			}
			else if (!hasChestResource && DefenseChestButton.activeSelf)
			{
				DefenseChestButton.SetActive(false);
			}
		}

		// Every tenth frame the index wraps and the FPS is computed as 10 frames divided by their
		// summed time. For example, ten frames of 0.016 s sum to 0.16 and give (int)62.5 = 62.
		if (++mDeltaTimeIndex >= mDeltaTimeHistory.Length)
		{
			mDeltaTimeIndex = 0;

			float dt = 0;
			for (int i = 0; i < mDeltaTimeHistory.Length; ++i)
			{
				dt += mDeltaTimeHistory[i];
			}

            // The FPS text is always refreshed, but its background follows the FPSShow preference
            // (default off). The background is looked up by name until it is found, then cached.
            var showFPS = PlayerPrefs.GetInt("FPSShow", 0) != 0;
			string fps_displayString = String.Format( "{0}", (int)(10f / dt));
			FPSDisplay.text = fps_displayString;
			
			if(FPSBackground == null)
			{
				FPSBackground = Utility.GetNamedChild( this.gameObject, "FPSBackground" );
			}
			
			// show the background only when the FPS display is switched on
			if(FPSBackground!= null && FPSBackground.activeSelf != showFPS)
			{
				FPSBackground.SetActive( showFPS );
			}
		}

		// Called every frame, but it does real work only when CitizenCount differs from
		// AvailableBuilders.
		UpdateCitizenUX();

		if (prevZoom != mCameraCtrl.mZoomPercent)
		{
			prevZoom = mCameraCtrl.mZoomPercent;
			UpdateZoomPercentFx();
		}

		// fire details overlay only if there are no other active dialogs
		if ( UIManager.Instance.DialogStackCount <= 1
		    && UIManager.Instance.TitleDialog == null)
		{
			// Runs only when this overlay is the sole dialog and no title dialog is up.
			// DefenseRecordsReadyToView returns null when nothing is pending.
			var pendingTownAttackedMessages = mBuildMode.mBuilderSim.AttackRecordManager.DefenseRecordsReadyToView();

			if (pendingTownAttackedMessages != null)
			{
				ShowTownAttackedMessage(pendingTownAttackedMessages);
			}
		}

		// check for suggests every frame while the overlay is active
		if(UIManager.Instance.IsDialogOnTop<BuilderOverlay>() && ContentCanvasGroup.interactable)
		{
			// Handles only feeds[0] per frame and acknowledges it whether or not it was shown. A
			// queue of three suggests therefore drains over three frames. Suggests are shown only
			// after the FTUE is complete and only when the quest defines
			// SuggestGameFeedOnCompletion.
			var feeds = ((EVVONEX.PELMEVEL.RTS.RTSBuilderSim)mSimulation).QuestManager.mSuggestGameFeeds;
			if(feeds.Count > 0)
			{
				var quest = feeds[0].Proto as EVVONEX.PELMEVEL.RTS.ProtoData.ProtoQuest;
				if(quest != null && 
				   quest.SuggestGameFeedOnCompletion != null && 
				   // must wait for FTUE to complete before showing any suggests
				   ((EVVONEX.PELMEVEL.RTS.RTSBuilderSim)mSimulation).QuestManager.IsFTUEComplete)
				{
					// check for a rank up at this time because the sim completes the quest and triggers it on the same frame
					var rankUpQuest = quest.SuggestGameFeedOnCompletion.FeedType.Name == "RankUp";
					// A RankUp feed is skipped while the player level is at or below
					// DebugLevelUpTo.
					if(rankUpQuest && ((EVVONEX.PELMEVEL.RTS.RTSBuilderSim)mSimulation).GetPlayerLevel() <= DebugLevelUpTo)
					{
						// do not suggest the quest if the sim was on a debug level up and skipped to a future level
					}
					else
					{
						// With no prompt the feed is shared straight away with empty text.
						// Otherwise a ShareDialog collects the player's input.
						if (string.IsNullOrEmpty(quest.SuggestGameFeedOnCompletion.Prompt))
						{
							// Quick share the feed if no text is claimed
							FeedManagerUX.ShareFeedQuest(quest.SuggestGameFeedOnCompletion.ActionText, string.Empty);
						}
						else
						{
							// Now show the share popup for the player to fill in the blanks based on the quest text
							UIManager.Instance.PushDialog<ShareDialog>(
								new ShareDialog.SetupData() 
								{
									type = ShareDialog.ShareEventType.FeedQuest,
									prompt = quest.SuggestGameFeedOnCompletion.Prompt,
									action = quest.SuggestGameFeedOnCompletion.ActionText
								});
						}
					}
				}
				// whether we filed it or not, remove it from the queue
				var protoIds = new List<EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId>();
				// When the feed's proto is not a ProtoQuest, the feed's own ProtoId is
				// acknowledged instead.
				protoIds.Add(quest != null ? quest.Id : feeds[0]);
				// acknowledge so that we don't show it again
				EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(new EVVONEX.PELMEVEL.RTS.AcknowledgeSuggestGameFeedsCommand(protoIds));
			}
		}
	}

	/// <summary>
	/// Moves the player panel horizontally to the destination's x, keeping its own y and z.
	/// </summary>
	public void UseGodPanel()
	{
		PlayerPanel.transform.position = new Vector3(PlayerPanelDestination.transform.position.x, PlayerPanel.transform.position.y, PlayerPanel.transform.position.z);
	}
	
	/// <summary>
	/// Finds the first building tagged Headquarters by a linear scan, then its visual through
	/// SimIDToUnityMap. It enables citizen_1..citizen_k with k = min(CitizenCount, 6). For example,
	/// a count of 4 turns 1–4 on and 5–6 off. AvailableBuilders is updated even when no HQ visual
	/// is found, so the next attempt waits for a count change or force.
	/// </summary>
	public void UpdateCitizenUX(bool force = false)
	{
		EVVONEX.PELMEVEL.RTS.RTSBuilderSim sim = mBuildMode.mBuilderSim;
		if (force || EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.ProtoGlobals.CitizenCount != AvailableBuilders)
		{
			EVVONEX.PELMEVEL.RTS.RTSBuilderObject hq = null;
			for (int i = 0; i < sim.Buildings.Count; i++)
			{
				if (sim.Buildings[i].ProtoUnit.Tags[EVVONEX.PELMEVEL.RTS.ProtoData.ProtoUnitTag.Headquarters])
				{
					hq = sim.Buildings[i];
					break;
				}
			}

			EVVONEX.UX.RTS.RTSBaseObjectUX hqux = null;
			if (hq != null && mBuildMode.SimIDToUnityMap.TryGetValue(hq.InstanceID, out hqux))
			{
				var HqVisual = hqux.Visual;
				for (int i = 0; i < cMaxVisibleCitizens; i++)
				{
					GameObject citizen = Utility.GetNamedChild(HqVisual.gameObject, "citizen_" + (i + 1));
					if (citizen != null)
					{
						if (i < EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.ProtoGlobals.CitizenCount)
						{
							citizen.SetActive(true);
						}
						else
						{
							citizen.SetActive(false);
						}
					}
				}
			}
			
			AvailableBuilders = EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.ProtoGlobals.CitizenCount;
		}
	}

	protected override void HandleSimEvent(EVVONEX.PELMEVEL.RTS.RTSSimEvent simEvent)
	{
		switch (simEvent.Type)
		{
		// The drop position comes from the ambient spawn when ambientHandle is not -1; that spawn
		// is removed and road patches are regenerated. If the spawn is not found, the position
		// stays at the zero vector. Otherwise the crafting grid location is converted to world
		// space.
		case EVVONEX.PELMEVEL.RTS.RTSSimEvent.EventType.CraftFinished:
			{
				EVVONEX.PELMEVEL.RTS.RTSCraftSimEvent craft = simEvent as EVVONEX.PELMEVEL.RTS.RTSCraftSimEvent;
				EVVONEX.PELMEVEL.RTS.ProtoData.RandomItemResult item = craft.ProtoRandomItem1;
				Vector3 worldLocation = new Vector3();
				if (craft.ambientHandle != -1)
				{
					RoadPatchManagerUX.AmbientSpawn amb = TerrainVisual.RoadPatchManager.GetAmbientSpawnFromHandle(craft.ambientHandle);
					if (amb != null)
					{
						worldLocation = amb.GO.transform.position;
						TerrainVisual.RoadPatchManager.RemoveAmbientSpawn(amb.Handle, false);
						mBuildMode.GenerateRoadPatches();
					}
				}
				else
				{
					worldLocation = mBuildMode.TerrainVisual.GridToWorldPosition(craft.location.x.ToFloat(), craft.location.y.ToFloat());
				}

				// Resource items get a "+qty" text-and-icon fly-off starting at the drop's screen
				// point. Non-building, non-resource items spawn a doober at the grid position.
				// Building items get no visual here.
				if ( craft.ProtoRandomItem1.Type == EVVONEX.PELMEVEL.RTS.ProtoData.ProtoRandomItem.ItemType.resource)
				{
					string iconName = UIManager.GetResourceIconName(craft.ProtoRandomItem1.ProtoAsResource.ResourceType);
					// The fly-off travels one eighth of the screen height, for example 1080/8 =
					// 135 pixels.
					FlyOff.FlyOffObject flyOff = new FlyOff.FlyOffObject()
					{
						distanceToFly = Screen.height / 8,
						text = "+" + craft.ProtoRandomItem1.ItemQty,
						type = FlyOff.FlyOffType.textimage,
						itemImage = UIManager.GetHackSpriteByName(iconName),
						worldObject = null,
						worldLocation = worldLocation,
						StartingPos = UIHelpers.WorldToScreenPoint(mBuildMode.TerrainVisual.ActiveCamera, worldLocation),
						DontDestroyWithParent = true,
					};
					UIManager.FlyOffInstance.PushFlyOff(
						gameObject,
						flyOff);
				}
				else if (craft.ProtoRandomItem1.Type != EVVONEX.PELMEVEL.RTS.ProtoData.ProtoRandomItem.ItemType.building)
				{
					mBuildMode.SpawnItemDoober(null, item.ProtoId, DooberPanel, item.ItemQty, item.Value, mBuildMode.TerrainVisual.GridToWorldPosition(craft.location.x.ToFloat(), craft.location.y.ToFloat()));
				}
				// Every crafting completion refreshes the card pip cache.
				mBuildMode.mBuilderSim.CardManager.UpdateCardPipCache();
			}
			break;

		case EVVONEX.PELMEVEL.RTS.RTSSimEvent.EventType.BreakBuildingEnd:
			mBuildMode.mBuilderSim.CardManager.UpdateCardPipCache();
			break;
		case EVVONEX.PELMEVEL.RTS.RTSSimEvent.EventType.CraftProcessed:
			mBuildMode.mBuilderSim.CardManager.UpdateCardPipCache();
			break;
		case EVVONEX.PELMEVEL.RTS.RTSSimEvent.EventType.ProjectOnRight:
		case EVVONEX.PELMEVEL.RTS.RTSSimEvent.EventType.TaskCancelling:
			break;

		case EVVONEX.PELMEVEL.RTS.RTSSimEvent.EventType.CraftFastFinished:
			// The three fast-finish and idle events share the same one-time god panel move.
			if (mNoGod && mBuildMode.mBuilderSim.AssociatedTemple != -1)
			{
				UseGodPanel();
				mNoGod = false;
			}
			break;
		case EVVONEX.PELMEVEL.RTS.RTSSimEvent.EventType.UpgradeFastFinished:
			if (mNoGod && mBuildMode.mBuilderSim.AssociatedTemple != -1)
			{
				UseGodPanel();
				mNoGod = false;
			}
			break;
		case EVVONEX.PELMEVEL.RTS.RTSSimEvent.EventType.Idle:
			if (mNoGod && mBuildMode.mBuilderSim.AssociatedTemple != -1)
			{
				UseGodPanel();
				mNoGod = false;
			}
			break;
		// The pip cache is refreshed first. If the removed instance still resolves to a building
		// tagged Headquarters, the selection is cleared.
		case EVVONEX.PELMEVEL.RTS.RTSSimEvent.EventType.BuildingRemoved:
			EVVONEX.PELMEVEL.RTS.RTSBuilderSimUxEvent removed = simEvent as EVVONEX.PELMEVEL.RTS.RTSBuilderSimUxEvent;
			mBuildMode.mBuilderSim.CardManager.UpdateCardPipCache();
			EVVONEX.PELMEVEL.RTS.RTSBuilderObject reBuilding = mBuildMode.mBuilderSim.InstanceTable.GetBuildingByInstanceID(removed.InstanceID);
			if (reBuilding != null)
			{
				if (reBuilding.ProtoUnit.Tags[EVVONEX.PELMEVEL.RTS.ProtoData.ProtoUnitTag.Headquarters])
				{
					mBuildMode.SetSelectedObject(null, true, false, true);
				}
			}
			break;
		// Menu buttons come back when the event is an RTSBuilderSimEvent. Expansions are refreshed
		// only if the active UX is a build mode.
		case EVVONEX.PELMEVEL.RTS.RTSSimEvent.EventType.TransitionToMap:
			EVVONEX.PELMEVEL.RTS.RTSBuilderSimEvent toMap = simEvent as EVVONEX.PELMEVEL.RTS.RTSBuilderSimEvent;
			if (toMap != null)
			{
				ToggleMenuButtons(true);
			}
			var mode = EVVONEX.Anvil.Anvil.ActiveUX as EVVONEX.UX.RTS.RTSBuildModeUX;
			if (mode != null)
			{
				mode.UpdateExpansions();
			}
			break;
		}
	}

	/// <summary>
	/// Passes the first non-avenge record to SetTownOnFire. If every record is an avenge, nothing
	/// happens.
	/// </summary>
	private void ShowTownAttackedMessage(List<EVVONEX.PELMEVEL.RTS.AttackRecord> pendingTownAttackedMessages)
	{
		EVVONEX.PELMEVEL.RTS.AttackRecord attackRecord = null;
		foreach (EVVONEX.PELMEVEL.RTS.AttackRecord record in pendingTownAttackedMessages)
		{
			if (!record.IsAvenge)
			{
				// Show Defensive NWs only
				attackRecord = record;
				break;
			}
		}
		if (attackRecord != null)
		{
			mBuildMode.SetTownOnFire(attackRecord);
		}
	}

    /// <summary>
    /// Builds a battle summary from an attack record. A positive TrophyDelta is reported as wreaths
    /// lost, and zero or negative as wreaths won with the sign flipped; for example, -3 reads "You
    /// won 3 Laurel Wreath".
    /// </summary>
    public static void ShowAttackMessage(EVVONEX.PELMEVEL.RTS.AttackRecord record)
	{
		string message = record.NumStars > 0 ? "You successfully attacked\n" : "You failed to defeat\n";
		message += string.Format("{0}\nLevel: {1}\nLaurel Wreaths: {2}\nPatron god: {3}\n", record.DefenderInfo.Name, record.DefenderInfo.Level, record.DefenderInfo.Trophies, record.DefenderInfo.Patron);
		message += string.Format("You raided {0} gold\n", record.TotalResourcesStolen.Gold);
		if (record.TrophyDelta > 0)
		{
			message += string.Format("You lost {0} Laurel Wreath\n", record.TrophyDelta);
		}
		else
		{
			message += string.Format("You won {0} Laurel Wreath\n", -record.TrophyDelta);
		}

		message += string.Format("\nBattle lasted {0} seconds\nBattle started {1}\nStars {2}", record.Duration, record.StartTime, record.NumStars);
    }

	/// <summary>
	/// Activates the terrain and starts the initial guild, chat, mail and follower fetches. It
	/// consumes any queued GodSwitchAction and loops the current god's ambient sound, falling back
	/// to "zeus". It then points the terrain at the shared render-mode camera.
	/// </summary>
	public override void Show()
	{
		base.Show();

		mTerrainVisual.gameObject.SetActive(true);

		GuildManagerUX.Instance.InitialGetGuild();
		ChatManagerUX.Instance.InitialGetChat();
		MailManagerUX.Instance.InitialGetMail();
		FollowerManagerUX.Instance.InitialGetFollower();

		mBuildMode.SetCardMode(false, true);
		// Update playerName
		UpdatePlayerName();

		if (GodSwitchAction != null)
		{
			GodSwitchAction();
			GodSwitchAction = null;
		}

		var god = mBuildMode.mBuilderSim.GetCurrentGod();
		if (god == null)
		{
			god = EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.LoadedData.GetProtoObject<EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGod>("zeus", false);
		}
		BFAudioManager.PlaySoundOnLoopingChannel(BFAudioManager.LoopingChannels.Ambient1, god.AmbientSound);

		GuildWarButton.gameObject.SetActive(false);
		GuildWarButtonShadow.gameObject.SetActive(false);

		BFRenderMode.mCameraPrefabObj.gameObject.SetActive(true);
		UnityEngine.Camera cam = BFRenderMode.mCameraPrefabObj.GetComponentInChildren<UnityEngine.Camera>();
		mBuildMode.TerrainVisual.SwitchActiveCamera(cam);

		// On first focus the terrain is initialized and the camera pans to the HQ, centred at 0.5,
		// 0.5 with quad easing.
		if (mFirstFocus)
		{
			mTerrainVisual.Initialize();

			var HQ = HeadquartersUx;
			if (HQ != null)
			{
				TerrainVisual.ActiveCameraControl.PanToBuilding(HQ, 0, false, false, 0.5f, 0.5f, LeanTweenType.easeInOutQuad);
			}
		}

		BFAudioManager.PlaySoundOnLoopingChannel(BFAudioManager.LoopingChannels.Ambient1, god.AmbientSound);

		if (!mBuildMode.mBuilderSim.QuestManager.IsFTUEComplete &&
		    EVVONEX.UX.RTS.RTSBaseModeUX.CurrentMusicState != EVVONEX.UX.RTS.MusicState.GameStart &&
		    EVVONEX.UX.RTS.RTSBaseModeUX.CurrentMusicState != EVVONEX.UX.RTS.MusicState.Builder)
		{
			// this will catch folks coming back from battle with the FTUE visual
			// who were kicked out of the map ux before it was complete
			EVVONEX.UX.RTS.RTSBaseModeUX.StartMusic(EVVONEX.UX.RTS.MusicState.Builder);
		}

		// Runs after the camera, audio and music steps above.
		EVVONEX.Anvil.Anvil.UxManager.RefreshBattleSimEmulation();
	}

	/// <summary>
	/// Restores the content group to fully visible and interactive and cancels tweens on this
	/// object, so a later show does not start faded or blocked.
	/// </summary>
	public override void Hide()
	{
		ContentCanvasGroup.alpha = 1;
		ContentCanvasGroup.interactable = true;
		ContentCanvasGroup.blocksRaycasts = true;
		
		LeanTween.cancel(gameObject);
		base.Hide();
	}

	/// <summary>
	/// Returns null when the sim has no headquarters. Otherwise it returns the build mode's UX
	/// object for that instance ID.
	/// </summary>
	public EVVONEX.UX.RTS.RTSBuilderObjectUX HeadquartersUx
	{
		get
		{
			EVVONEX.PELMEVEL.RTS.RTSBuilderObject hq = mBuildMode.mBuilderSim.GetHeadquarters();
			if (hq != null)
			{
				var hqUX = mBuildMode.GetBuildingByInstanceID(hq.InstanceID);
				return hqUX;
			}
			return null;
		}
	}

	/// <summary>
	/// Shows every FX_ScreenFx under the letterbox, including inactive ones. Each one starts hiding
	/// after hideDelay over hideDuration, and the root is switched off at hideDelay + hideDuration.
	/// For example, 0.5, 2, 0.5 starts hiding at 2 s and deactivates at 2.5 s. The null check
	/// relies on Unity's == to skip effects destroyed meanwhile.
	/// </summary>
	public void ShowLetterbox(float showDuration, float hideDelay, float hideDuration)
	{
		LetterBox.SetActive(true);
		FX_ScreenFx[] letterboxes = LetterBox.GetComponentsInChildren<FX_ScreenFx>(true);
		for (int i = 0; i < letterboxes.Length; i++)
		{
			var letterbox = letterboxes[i];
			letterbox.gameObject.SetActive(true);
			letterbox.ShowFx(showDuration);

			LeanTween.delayedCall(hideDelay, (obj) =>
			{
				if (letterbox == null)
				{
					return;
				}

				letterbox.HideFx(hideDuration);
			});
		}

		LeanTween.delayedCall(hideDelay + hideDuration, obj =>
		{
			LetterBox.SetActive(false);
		});
	}

	/// <summary>
	/// Detaches the cloud canvas and keeps its world position. Because Unity destroys children with
	/// their parent, this lets the clouds outlive the overlay.
	/// </summary>
	public void UnparentClouds()
	{
		CloudCanvas.transform.SetParent(null, true);
	}

	/// <summary>
	/// Shows the clouds.
	/// </summary>
	/// <param name="god">God.</param>
	public void ShowClouds(string god = "zeus", 
	                       bool hideAfterDelay = false, 
	                       float delay = 1.0f)
	{
		// Looks up the cloud child named after the god.
		var cloud = CloudCanvas.transform.Find(god, true).gameObject;
		if (cloud == null)
		{
			return;
		}
		
		cloud.SetActive(true);
		FX_ScreenFx[] clouds = cloud.GetComponentsInChildren<FX_ScreenFx>();


		for (int i = 0; i < clouds.Length; i++)
		{
			var cloudfx = clouds[i];
			// With hideAfterDelay, each effect is set and then faded out over 1 second after
			// delay. Otherwise each effect fades in, and the camera FOV is tweened from current to
			// maximum over 1.75 s with quart easing.
			if (hideAfterDelay)
			{
				cloudfx.SetFx();

				LeanTween.delayedCall(delay, (obj) =>
							  {
					if (cloudfx == null)
					{
						return;
					}

					cloudfx.HideFx(1);
				});
			}
			else
			{
				cloudfx.ShowFx(1);

				LeanTween.value(mBuildMode.TerrainVisual.ActiveCameraControl.gameObject, 
					(fov) =>
					{
						// The tween lives on the camera control's object and can outlast the build
						// mode, so each step checks the chain before writing.
						if (mBuildMode == null || 
						    mBuildMode.TerrainVisual == null ||
						    mBuildMode.TerrainVisual.ActiveCameraControl == null)
						{
							return;
						}

						// The zoom percent is copied into mLastZoomPercent before the FOV changes
						// on each tween step.
						mBuildMode.TerrainVisual.ActiveCameraControl.mLastZoomPercent = mBuildMode.TerrainVisual.ActiveCameraControl.mZoomPercent;
						mBuildMode.TerrainVisual.ActiveCameraControl.CurrentFOV = fov;
						mBuildMode.TerrainVisual.ActiveCameraControl.SetFOV(fov, false);
					}, 
					mBuildMode.TerrainVisual.ActiveCameraControl.CurrentFOV,
					mBuildMode.TerrainVisual.ActiveCameraControl.MaximumFOV,
					1.75f).setEase(LeanTweenType.easeInOutQuart);
			}
		}
	}
	
	/// <summary>
	/// Runs each time the overlay regains focus. The debug button follows the ShowDebugButton
	/// preference.
	/// </summary>
	public override void OnFocused()
	{
        if (DebugButton != null)
        {
            DebugButton.gameObject.SetActive(PlayerPrefs.GetInt("ShowDebugButton", 0) != 0);
        }

		// Without a build mode the overlay pops itself and shuts down builder emulation before
		// doing anything else.
		if (mBuildMode == null)
		{
			// something has gone terribly wrong
			// might have been aggressive GC with the Build ux setup action
			UIManager.Instance.PopDialog(this);//pop overlay off  we have no base mode
			//Time to power down the BuilderSim since something is gone with our
			//builder ux.
			EVVONEX.Anvil.Anvil.UxManager.DeactivateBuilderEmulation(null);
			return;
		}

		mBuildMode.SetCardMode(false, true);

		// ToArray takes a snapshot, so handlers that change the sim's event list do not disturb
		// the loop.
		var uncaughtEvents = mBuildMode.mBuilderSim.UncaughtQuestEvents.ToArray();
		for (int i = 0; i < uncaughtEvents.Length; i++)
		{
			mBuildMode.HandleBuilderSimEvent(uncaughtEvents[i]);
		}

		QuestMessage.ShowCurrentQuestMessaging(mBuildMode);

		// The first focus pans to the HQ. Only when the FTUE is complete does it also fire the
		// back-from-pre-battle FTUE trigger, refresh the god fx and clear ReturningFromBattle.
		// Later focuses re-enable input on the content group instead.
		if (mFirstFocus)
		{
			var HQ = HeadquartersUx;
			if (HQ != null)
			{
				TerrainVisual.ActiveCameraControl.PanToBuilding(HQ, 0, false, false, 0.5f, 0.5f, LeanTweenType.easeInOutQuad);
			}

			if (mBuildMode.mBuilderSim.QuestManager.IsFTUEComplete)
			{
				FTUEManager.Instance.Trigger(FTUEManager.RequestType.atBuilderOverlayBackFromPreBattleScreen);
				
				UpdateGod();

				EVVONEX.Anvil.Anvil.UxManager.ReturningFromBattle = false;
			}

			mFirstFocus = false;
		}
		else
		{
			ContentCanvasGroup.interactable = true;
			ContentCanvasGroup.blocksRaycasts = true;
			EVVONEX.Anvil.Anvil.UxManager.ReturningFromBattle = false;
		}

		// In sandbox mode both side panels are hidden and one SandboxOverlay is pushed if none is
		// on the stack.
		if (EVVONEX.Session.RTSSession.SandboxMode)
		{
			LeftSide.gameObject.SetActive(false);
			RightSide.gameObject.SetActive(false);
			if (!UIManager.Instance.IsDialogOnStack<SandboxOverlay>())
				UIManager.Instance.PushDialog<SandboxOverlay>(mBuildMode);
		}

		// The load screen is removed only when no return action is pending.
		if (EVVONEX.Anvil.Anvil.UxManager.ReturnAction == null)
		{
			UIManager.Instance.PopLoadScreen();
		}

		base.OnFocused();
		
		// Pending player and god XP is consumed only while this overlay is on top with no return
		// action, and only if each command's CanExecute allows it.
		if (UIManager.Instance.IsDialogOnTop<BuilderOverlay>() &&
		    EVVONEX.Anvil.Anvil.UxManager.ReturnAction == null)
		{
			if (mBuildMode.mBuilderSim.XPGained > 0)
			{
				var xpCommand = new EVVONEX.PELMEVEL.RTS.ConsumePlayerXPCommand();
				if (xpCommand.CanExecute(mBuildMode.mBuilderSim))
				{
					EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(xpCommand);
				}
			}

			if (mBuildMode.mBuilderSim.GodXPGained > 0)
			{
				var xpCommand = new EVVONEX.PELMEVEL.RTS.ConsumeGodXPCommand();
				if (xpCommand.CanExecute(mBuildMode.mBuilderSim))
				{
					EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(xpCommand);
				}
			}
		}

		// The quest pip shows the number of claimable quests and is hidden at zero. The build pip
		// follows CanPlaceBuilding.
		List<EVVONEX.PELMEVEL.RTS.QuestInstance> visibleWaitingToClaimQuests = new List<EVVONEX.PELMEVEL.RTS.QuestInstance>();
		EVVONEX.Anvil.Anvil.BuilderSim.QuestManager.GetClaimableQuestsForViewer(ref visibleWaitingToClaimQuests);

		QuestsPip.gameObject.SetActive(visibleWaitingToClaimQuests.Count > 0);
		QuestsPip.Text.SetText(visibleWaitingToClaimQuests.Count.ToString());

		BuildPip.gameObject.SetActive(mBuildMode.CanPlaceBuilding);

		// don't show campaigns while the village quests are still active
		if(EVVONEX.Anvil.Anvil.BuilderSim.QuestManager.IsFTUEComplete)
		{
			CheckUnlockedCampaignProgress();
		}
	}

	/// <summary>
	/// Walks a copy of the campaign keys, because the command below can change the dictionary. The
	/// first campaign whose progress is 0 gets an unlock dialog and its progress is set to 1, then
	/// the method returns, so at most one celebration is shown per focus.
	/// </summary>
	private void CheckUnlockedCampaignProgress()
	{
		// go through every campaign we know about. then click & replace if 0
		foreach (var progress in new List<EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId>(EVVONEX.Anvil.Anvil.BuilderSim.CampaignUnlockCelebrationProgress.Keys))
		{
			var campaign = progress.Proto as EVVONEX.PELMEVEL.RTS.ProtoData.ProtoCampaign;
			if (campaign != null && EVVONEX.Anvil.Anvil.BuilderSim.CampaignUnlockCelebrationProgress[campaign.Id] == 0)
			{
				// hey its 0, can't trust dictionary.containskey()
				var setupState = new CampaignUnlockDialog.SetupState()
				{
					ProtoCampaign = campaign,
				};
				UIManager.Instance.PushDialog<CampaignUnlockDialog>(setupState);

				var updateCelebrationCommand = new EVVONEX.PELMEVEL.RTS.UpdateCampaignCelebrationCommand(campaign.Id, 1);
				if (updateCelebrationCommand.CanExecute(EVVONEX.Anvil.Anvil.BuilderSim))
				{
					EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(updateCelebrationCommand);
				}

				return;
			}
		}
	}

	/// <summary>
	/// The guild label is emptied and hidden when the player has no guild.
	/// </summary>
	public void UpdatePlayerName()
	{
		PlayerName.text = EVVONEX.Anvil.Anvil.Session.Sim.Player.Name;
		GuildName.text = GuildManagerUX.Instance.CurrentGuild != null ? GuildManagerUX.Instance.CurrentGuild.Name : string.Empty;
		GuildName.gameObject.SetActive(GuildManagerUX.Instance.CurrentGuild != null);
	}

	public void ClickSocial()
	{
		UIManager.Instance.PushDialog<SocialDialog>();
	}

	/// <summary>
	/// Overhead mode also hides the menu buttons. Then the card placement overlay opens and
	/// building foundations are shown.
	/// </summary>
	public void EnterBuildMode()
	{
		SetCameraOverheadMode(true);
		UIManager.Instance.PushDialog<PlaceCardOverlay>();
		mBuildMode.SetFoundationVisibility(true);
	}

	/// <summary>
	/// Editor mode opens the codex placement dialog. Otherwise build mode is entered unless a
	/// PlaceCardOverlay is already stacked. The click sound plays in every case.
	/// </summary>
	public void OnBuildClick()
	{
		if (EVVONEX.PELMEVEL.RTS.RTSBuilderSim.EditorMode)
		{
			UIManager.Instance.PushDialog<CodexPlaceBuildingDialogReplacement>();
		}
		else
		{
			if (!UIManager.Instance.IsDialogOnStack<PlaceCardOverlay>())
			{
				EnterBuildMode();
			}
		}

		BFAudioManager.PlaySound("ui_button_build");
	}

	public void OnGoldClick()
	{
		var setupData = new ShopDialog.SetupState()
		{
			Category = EVVONEX.PELMEVEL.RTS.ProtoData.ProtoShopCategory.ResourcesCategory.Proto as EVVONEX.PELMEVEL.RTS.ProtoData.ProtoShopCategory
		};
		
		UIManager.Instance.PushDialog<ShopDialog>(setupData);		
	}
	
	/// <summary>
	/// Shows favor earned since the current level and the span to the next level. For example, with
	/// a level minimum of 100 XP, a next rank at 250 and 180 XP, the tooltip reads "Favor: 80 /
	/// 150". At the top rank the span is 0.
	/// </summary>
	public void OnXPClick()
	{
		int currentLevel = EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.LoadedData.GetPlayerRankForXp(mBuildMode.mBuilderSim.PlayerXp).Level;
		int minXp = EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.LoadedData.GetMinXpForPlayerLevel(currentLevel);
		int xpSinceLastLevelUp = mBuildMode.mBuilderSim.PlayerXp - minXp;
		var nextRank = EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.LoadedData.GetNextPlayerRankForXp(mBuildMode.mBuilderSim.PlayerXp);
		int xpNeededForNextLevelUp = nextRank != null
			? nextRank.RequiredXp - minXp
			: 0;

		var popupTextProps = EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.LoadedData.GetProtoObject<EVVONEX.PELMEVEL.RTS.ProtoData.ProtoPropertyBag>("ui_info_popups", false);
		string xpString = "Level: " + currentLevel + "\nFavor: " + xpSinceLastLevelUp + " / " + xpNeededForNextLevelUp + "\n" + popupTextProps.GetString("level");
		ShowTooltip(XPSlider.gameObject, "Favor", xpString, false);
	}

	/// <summary>
	/// Does nothing when food is at or above its cap, so the shop opens only when food can still be
	/// added.
	/// </summary>
	public void OnFoodClick()
	{
		if (EVVONEX.Anvil.Anvil.BuilderSim.GetResourceAmount(EVVONEX.PELMEVEL.RTS.RTSResource.food) >=
		    EVVONEX.Anvil.Anvil.BuilderSim.GetResourceCap(EVVONEX.PELMEVEL.RTS.RTSResource.food)) // if full then don't show store
		{
			return;
		}

		var setupData = new ShopDialog.SetupState()
		{
			Category =EVVONEX.PELMEVEL.RTS.ProtoData.ProtoShopCategory.ResourcesCategory.Proto as EVVONEX.PELMEVEL.RTS.ProtoData.ProtoShopCategory
		};
		
		UIManager.Instance.PushDialog<ShopDialog>(setupData);
	}
	
	public void OnWoodClick()
	{
		var setupData = new ShopDialog.SetupState()
		{
			Category = EVVONEX.PELMEVEL.RTS.ProtoData.ProtoShopCategory.ResourcesCategory.Proto as EVVONEX.PELMEVEL.RTS.ProtoData.ProtoShopCategory
		};
		
		UIManager.Instance.PushDialog<ShopDialog>(setupData);
	}
	
	public void OnLaurelClick()
	{
		var popupTextProps = EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.LoadedData.GetProtoObject<EVVONEX.PELMEVEL.RTS.ProtoData.ProtoPropertyBag>("ui_info_popups", false);
		ShowTooltip(TrophySlider.gameObject, "Trophies", popupTextProps.GetString("laurels"), false);
	}

	public void OnCitizensClick()
	{
		var popupTextProps = EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.LoadedData.GetProtoObject<EVVONEX.PELMEVEL.RTS.ProtoData.ProtoPropertyBag>("ui_info_popups", false);
		ShowTooltip(CitizenPanel.gameObject, "Minions", popupTextProps.GetString("citizens"), false);
	}

	/// <summary>
	/// Toggles the leaderboard: it pops it if already stacked, otherwise pushes it.
	/// </summary>
	public void OnLeaderboardClick()
	{
		if (UIManager.Instance.IsDialogOnStack<LeaderboardDialog>())
		{
			UIManager.Instance.PopDialog<LeaderboardDialog>();
		}
		else
		{
			UIManager.Instance.PushDialog<LeaderboardDialog>();
		}
	}
	
	public void OnPandoraClick()
	{
		// activate the pandora dialog
		if (UIManager.Instance.IsDialogOnStack<ShopDialog>())
        {
            UIManager.Instance.PopDialog<ShopDialog>();
        }
        else
        {
			UIManager.Instance.PushDialog<ShopDialog>();
        }
	}
	
	public void OnGuildClick()
	{
		UIManager.Instance.PushDialog<SocialDialog>(
			new SocialDialog.SetupState()
			{
				Tab = SocialDialog.Tab.Guild
			});
	}
	
	/// <summary>
	/// If guild data has not loaded yet, or the guild is in a war (GWID &gt;= 0) that the war
	/// manager has not updated yet, a poll starts with this method as its callback. A war in the
	/// Transition state also triggers a poll. A player with no guild gets a message box.
	/// </summary>
	public void OnGuildWarClick()
	{
		if (GuildManagerUX.Instance.InitialDone == false ||
		    (GuildManagerUX.Instance.CurrentGuild != null && 
		    	GuildManagerUX.Instance.CurrentGuild.WarInfo.GWID >= 0 &&
		    	GuildWarManagerUX.Instance.UpdateTimeCount == 0))
		{
			GuildWarManagerUX.Instance.InitiatePoll(true, OnGuildWarClick);
			return;
		}

		if (GuildWarManagerUX.Instance.CurrentGuildWar != null && 
		    GuildWarManagerUX.Instance.ServerData != null && 
		    GuildWarManagerUX.Instance.ServerData.GetCurrentState(mBuildMode.mBuilderSim.Now) == EVVONEX.PELMEVEL.RTS.GuildWarObject.GWStates.Active)
		{
		}

		if (GuildWarManagerUX.Instance.CurrentGuildWar != null && 
		    GuildWarManagerUX.Instance.ServerData != null && 
		    GuildWarManagerUX.Instance.ServerData.GetCurrentState(mBuildMode.mBuilderSim.Now) == EVVONEX.PELMEVEL.RTS.GuildWarObject.GWStates.Transition)
		{
			GuildWarManagerUX.Instance.InitiatePoll(true, OnGuildWarClick);
		}
		else if (GuildManagerUX.Instance.CurrentGuild == null)
		{
			UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "No Guild", "Join a guild to fight in a guild war");
			return;
		}
	}

	/// <summary>
	/// Sets every listed button to the given state. The guild war button and its shadow are hidden
	/// whatever the value.
	/// </summary>
	public void ToggleMenuButtons(bool active)
	{
		for (int i = 0; i < ButtonsToDisableWhenBuilding.Length; i++)
		{
			ButtonsToDisableWhenBuilding[i].SetActive(active);
		}
		int maxQuests;
		int activeQuests;
		mBuildMode.mBuilderSim.QuestManager.GetVisualQuestCounts(out maxQuests, out activeQuests);

		GuildWarButton.gameObject.SetActive(false);
		GuildWarButtonShadow.gameObject.SetActive(false);
	}

	bool battleClicked;		
	/// <summary>
	/// Opens the campaign menu unless battleClicked is set.
	/// </summary>
	public void OnBattleClick()
	{
		if (battleClicked)
		{
			return;
		}
		UIManager.Instance.PushDialog<CampaignMenu>();
	}	
	
	/// <summary>
	/// Asks for confirmation; only the "Yes" action quits the application.
	/// </summary>
	public override void OnExitButtonClicked()
	{
		UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckAndX, "Exit Game", "Are you sure you want to quit?", "Yes", "No", () => 
			                                  {
				UnityEngine.Application.Quit();
			}, null);
	}

	/// <summary>
	/// Toggles the editor overlay and the build mode's editor mode together, with matching open and
	/// close sounds.
	/// </summary>
	public void OnEditorClick()
	{
		if (UIManager.Instance.IsDialogOnStack<EditorOverlay>())
		{
			UIManager.Instance.PopDialog<EditorOverlay>();
			mBuildMode.SetEditorMode(false);
			BFAudioManager.PlaySound("ui_button_close");
		}
		else
		{
			UIManager.Instance.PushDialog<EditorOverlay>(mBuildMode);
			mBuildMode.SetEditorMode(true);
			BFAudioManager.PlaySound("ui_button_open");
		}
	}
	
	public void OnDebugButton()
	{
	}

	/// <summary>
	/// Only with UsePrototypeBattle on. It toggles the card collection, and on open logs the time
	/// from the click to the push callback as a metric.
	/// </summary>
	public void OnCodexClick()
	{
		if (PlayerPrefs.GetInt("UsePrototypeBattle", 1) != 0)
		{
			if (UIManager.Instance.IsDialogOnStack<CardCollectionDialog>())
			{
				UIManager.Instance.PopDialog<CardCollectionDialog>();
			}
			else
			{
				Stopwatch sw = Stopwatch.StartNew();
				UIManager.Instance.PushDialog<CardCollectionDialog>(null, 
					(ccd) => { EVVONEX.Anvil.Anvil.Session.ClientMetrics.LogMetric(EVVONEX.Core.TimedMetricTracker.LogLevels.Minimal, "CardCollectionDialog", sw.ElapsedMilliseconds); });
				
			}			
		}		
	}
	
	/// <summary>
	/// Same toggle as OnCodexClick, without the timing metric.
	/// </summary>
	public void OnFuseClick()
	{
		if (PlayerPrefs.GetInt("UsePrototypeBattle", 1) != 0)
		{
			if (UIManager.Instance.IsDialogOnStack<CardCollectionDialog>())
			{
				UIManager.Instance.PopDialog<CardCollectionDialog>();
			}
			else
			{
				UIManager.Instance.PushDialog<CardCollectionDialog>();
			}			
		}		
	}

	// user input is turned off by the player info move
	// so we will have to devise a duration based check for 
	// double tap/touch prevention
    public void OnPlayerClick()
    {
        // Clearing InputEnabled before the push makes a second tap return early until input is
        // enabled again.
        if (InputEnabled == false)
        {
            return;
        }

        if (ConfirmCancelOpen == false)
        {
            InputEnabled = false;
            UIManager.Instance.PushDialog<SocialDialog>(
                    new SocialDialog.SetupState()
                    {
                        Tab = SocialDialog.Tab.Profile,
                    });
        }
    }

	/// <summary>
	/// Only presses that land on the background InputPanel reach the terrain. The camera is allowed
	/// to take the press this frame before the touch-down goes to the build mode.
	/// </summary>
	public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
	{
		if (mBuildMode != null)
		{
			// Test if input comes from screen background
			if (eventData.pointerPressRaycast.gameObject == InputPanel)
			{
				mBuildMode.TerrainVisual.ActiveCamera.GetComponent<CameraControl>().AllowPressThisFrame();

				mBuildMode.InputHandler.OnTouchDown(eventData.position);
			}
		}
	}
	
	/// <summary>
	/// The touch-up is forwarded wherever it lands, and each release fires a "uiClick" quest event
	/// for the overlay.
	/// </summary>
	public void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
	{
		if (mBuildMode != null)
		{
			mBuildMode.InputHandler.OnTouchUp(eventData.position);
		}

		mBuildMode.QuestManager.FireEvent(new EVVONEX.PELMEVEL.RTS.EventDescription("uiClick", "BuilderOverlayCanvas", "Overlay", "success"));
	}

	/// <summary>
	/// Drag positions are forwarded as touch moves while a build mode exists.
	/// </summary>
	public void OnDrag(UnityEngine.EventSystems.PointerEventData eventData)
	{
		if (mBuildMode != null)
		{
			mBuildMode.InputHandler.OnTouchMove(eventData.position);
		}
	}

	/// <summary>
	/// Loads the widget prefab asynchronously and parents the instance under the overlay.
	/// worldPositionStays is false, so the instance keeps its local layout values.
	/// </summary>
	public void StartInternetConnectivityWidget()
	{
		UxManager.DefaultAssetCache.LoadAsset<GameObject>("UI/Widgets/InternetConnectivityWidget", this, (asset) =>
		                                                       {
			// use the prefab to create an instance
			var widgetInstance = GameObject.Instantiate<GameObject>(asset);
			// prepare for anchoring updates
			widgetInstance.GetComponent<RectTransform>().SetParent(GetComponent<RectTransform>(), false);
		});
	}
}
