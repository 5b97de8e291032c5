/*
 * Runs the on-screen layer for a battle scene: scouting an opponent, fighting, watching a replay,
 * an AI auto battle or sandbox play. Setup binds the overlay to the battle mode UX and its
 * simulation and picks a layout for the mode. Show then brings up the terrain, ambient sound and
 * camera. Update polls the simulation every frame for the start countdown, timer, destruction and
 * FPS, while HandleSimEvent reacts to simulation events by refreshing cards and flying stars and
 * chests. Scouting means UxManager holds a start-battle command; clearing it after a successful
 * start moves the overlay into battle mode.
 */
using UnityEngine;
using UnityEngine.UI;

using System;
using System.Collections.Generic;
using EVVONEX.Anvil;
using EVVONEX.Core;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.Core.Math;
using System.Diagnostics;
using System.Linq;
using System.Text;
using TMPro;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Server;
using EVVONEX.Core.Localization;
using UnityEngine.EventSystems;

/// <summary>
/// Pointer events on the overlay are forwarded as touches to the battle mode's input handler, so
/// camera and grid input work through the canvas. Most methods read mBattleMode and its sim without
/// a null check, so they rely on Setup having succeeded.
/// </summary>
public class BattleOverlay : DialogBaseWithListener, IPointerDownHandler, IPointerUpHandler, IDragHandler {
	/// <summary>
	/// Passed to Setup as its setupData. mBaseMode must be an RTSBattleModeUX with a sim and a
	/// GeneratedBattle; otherwise Setup asserts and skips the rest of its work.
	/// </summary>
	public class SetupState {
		public EVVONEX.UX.RTS.RTSBaseModeUX mBaseMode;
		public bool FadeIn;
	}
	public BFFader PanelFader;
	public GameObject Clouds;
	public TextMeshProUGUI AttackedByName;
	public BFButton AttackInProgressButton;
	[Header ("Sprites")]
	public GameObject ReplayBorder;
	public TextMeshProUGUI ReplayVsLabel;
	public BFButton BattleButton;
	public GameObject BattleLabel;
	public GameObject CooldownIndicators;
	public TextMeshProUGUI AvailableLootLabel;
	public CostText CostLabel;
	public TextMeshProUGUI Destruction;
	public Transform DooberPanel;
	public Image ExitButton;
	public TextMeshProUGUI ExitText;
	public PlayableCard Flare;
	public PlayableCard ConsumableCard;
	public GodPowerCard GodPower;
	public GodPowerCard GodPowerScouting;
	public Text FPSDisplay;
	public Transform CardPanelCenter;
	public BFButton InstaWinButton;
	public GameObject ManaContainer;
	public GameObject ManaRushFX;
	public GameObject ManaRushFX2;
	public BFSlider ManaRushSlider;
	public BFSlider EndingSoonSlider;
	public BFFader EndingSoonFader;
	public BF3DSlam EndingSoonSlam;
	public TextMeshProUGUI EndingSoonCounter;
	public TMP_ColorGradient Gold;
	public TMP_ColorGradient Red;
	public List<BFFader> ManaRushFaders;
	public GameObject ManaCountIcon;
	public GameObject ManaDooberPrefab;
	public ResourceWidgetAnvil ManaSlider;
	public GameObject MaterialDooberPrefab;
	public GameObject ScreenFx;
	[Range (0, 10)]
	public float TweenedMessageFadeTime = 4f;
	public Transform StarIndicatorPanel;
	/// <summary>
	/// Filled by SetOpponentBuildingAttackRanges with the attack-range objects of defender
	/// buildings, and switched on or off as a group by ClickShowScoutingReport.
	/// </summary>
	public List<GameObject> _buildingsRadius = new List<GameObject> ();
	/// <summary>
	/// Fan layout settings for DealCards. The vertical spread is yMaxMultiplier times half the card
	/// count using integer division, so 7 cards give 25 * 3 = 75.
	/// </summary>
	public float yMaxMultiplier = 25f;
	public float XSpread = 120f;
	public float angleIncrements = 7f;
	public LeanTweenType fanTween = LeanTweenType.easeOutBack;
	public float tweenTime = 0.75f;
	[Range (0, 10)]
	public float VictoryStarFlyTime = 1f;
	/// <summary>
	/// Animator parameter hashes computed once and set on the chest animator in SpawnCardFlyoff.
	/// </summary>
	private int cAnimTriggerBattleSummon = BFAnimatorUtils.StringToHash ("BattleSummon");
	private int cAnimTriggerReady = BFAnimatorUtils.StringToHash ("Ready");
	/// <summary>
	/// Last star flags seen in a BattleStarGained event. HandleSimEvent indexes this list with each
	/// new list's indices, so it must be at least as long as any incoming list. It starts with five
	/// entries and is then replaced by each event's list.
	/// </summary>
	private List<bool> StarsGained = new List<bool> () { false, false, false, false, false };
	public ContentSizeFitter FitterToDisable;
	EVVONEX.UX.RTS.RTSBattleModeUX mBattleMode;
	List<Transform> _cardsToSpread = new List<Transform> ();

	/// <summary>
	/// Card buttons keyed by hand slot index. They are kept across PopulatePowerButtons calls, so
	/// rebuilding the hand reuses each slot's object instead of making another.
	/// </summary>
	private readonly Dictionary<int, GameObject> _cards = new Dictionary<int, GameObject> ();
	/// <summary>
	/// Maps each on-screen card, including Flare but not the god power button, to the battle card
	/// data it casts. UpdateDeck, the click handlers and several sim events walk this map.
	/// </summary>
	private readonly Dictionary<PlayableCard, BattleCardData> _powerButtons = new Dictionary<PlayableCard, BattleCardData> ();
	/// <summary>
	/// Stays invalid until OnBattleEndingDueToIdleUnits stores the game time at which the idle-unit
	/// countdown ends; Update counts down to it.
	/// </summary>
	private TimeSpan mBattleEndTimeDueToIdleUnits = RTSSimulation.cInvalidGameTime;
	/// <summary>
	/// Change caches start at -1, or NegativeOne for mana, so the first real value always differs
	/// and the label is written.
	/// </summary>
	private int mLastUpateDestructionPercentage = -1;
	private FixedPointNumber mLastUpdateManaRemaining = FixedPointNumber.NegativeOne;
	public DateTime mLastBattleButtonUpdateTime = DateTime.MinValue;
	private int mLastUpdateTimeRemaining = -1;
	private int mLastUpdateTimeRemainingUntilIdleUnitsEnd = -1;
	private bool mReplayIsPlaying;
	/// <summary>
	/// Measures wall time between Update calls. It is not started before the first Stop, so the
	/// first sample is 0.
	/// </summary>
	private readonly Stopwatch mStopwatch = new Stopwatch ();
	private int mStars = 0;
	/// <summary>
	/// Ring of the last ten frame times in seconds. Update writes one slot per frame and rebuilds
	/// the FPS label each time the index wraps.
	/// </summary>
	private readonly float[] mDeltaTimeHistory = new float[10];
	private int mDeltaTimeIndex;
	private BuilderTerrain mTerrainVisual;
	private Animator mTimeRemainingAnimator;
	public TextMeshProUGUI OpponentName;
	public TextMeshProUGUI OpponentNameVisit;
	public TextMeshProUGUI OpponentRankVisit;
	public TextMeshProUGUI OpponentTrophies;
	public TextMeshProUGUI OpponentTrophiesLoss;
	public GameObject Pause;
	public GameObject Play;
	public GameObject PlayButton;
	public HorizontalLayoutGroup CardsPanelGroup;
	public HorizontalLayoutGroup MiniCardsPanelGroup;
	public GameObject MiniDeck;
	public GameObject PowerGrid;
	public GameObject PlayableCardPrefab;
	public GameObject RedBorder;
	public Animator RedBorderAnimator;
	public TextMeshProUGUI SpeedText;
	public GameObject SpeedButton;
	public TextMeshProUGUI ReplayKeyText;
	public GameObject ScoutingPanel;
	public TextMeshProUGUI ScoutingLabel;
	public TextMeshProUGUI TownStarsLabel;
	public GameObject BattlePanel;
	public GameObject VisitPanel;
	public GameObject FindNewOpponentButton;
	public CostText WoodCostFindNewOpponent;
	public CostText GoldCostFindNewOpponent;
	public Image Star;
	public Transform StarPanel;
	public TextMeshProUGUI TimeRemaining;
	public TextMeshProUGUI TweenedMessage;
	public TextMeshProUGUI SpellTitle;
	public TextMeshProUGUI SpellSubtitle;
	/// <summary>
	/// Seconds left before the battle starts by itself; set in SetupForScoutOrBattle and counted
	/// down in Update.
	/// </summary>
	public float TimeUntilBattleStart;
	/// <summary>
	/// Seconds until all queued star flights have finished. AddStar raises it and Update lowers it
	/// toward zero; while above zero, Update keeps refreshing the timer and destruction labels.
	/// </summary>
	public float UntilVictoryMessageFinished = 0;
	public TextMeshProUGUI VictoryMessageText;

	private SetupState _setupState;

	/// <summary>
	/// Set once StartBattle's command completes for a non-GW battle. It blocks repeat battle clicks
	/// and stops the auto-start countdown in Update.
	/// </summary>
	private bool _battleStarting;
	/// <summary>
	/// Makes ActivateEndingSoon run at most once per overlay, however many times the timer passes
	/// the 14-second mark.
	/// </summary>
	private bool _endingSoonShown;

	/// <summary>
	/// Shared with UxManager rather than held here; AddStartCommandCallback sets it to null when a
	/// scouted GW battle starts.
	/// </summary>
	private EVVONEX.PELMEVEL.RTS.UserCommand StartBattleCmd {
		get { return Anvil.UxManager.StartBattleCmd; }
	}

	/// <summary>
	/// Scouting is defined only by a pending start command, so every IsScouting check flips as soon
	/// as that command is cleared.
	/// </summary>
	public bool IsScouting {
		get { return StartBattleCmd != null; }
	}
	/// <summary>
	/// Null before Setup has bound a battle mode; otherwise the battle mode's input handler cast to
	/// the battle input type.
	/// </summary>
	public EVVONEX.UX.RTS.RTSBattleInput BattleInput {
		get { return mBattleMode != null ? (EVVONEX.UX.RTS.RTSBattleInput) mBattleMode.InputHandler : null; }
	}

	public void OnDrag (PointerEventData eventData) {
		if (mBattleMode != null) {
			mBattleMode.InputHandler.OnTouchMove (eventData.position);
		}
	}

	/// <summary>
	/// Tooltips are closed on every press and release, even when no battle mode is bound.
	/// </summary>
	public void OnPointerDown (PointerEventData eventData) {
		UIManager.Instance.HideTooltips ();
		if (mBattleMode != null) {
			// Forcibly tell the camera that this particular press should be processed. 
			// This allows us to camera control simultaneously with quest, since QuestMessage catches all our clicks.
			mBattleMode.TerrainVisual.ActiveCameraControl.AllowPressThisFrame ();

			mBattleMode.InputHandler.OnTouchDown (eventData.position);
		}
	}

	public void OnPointerUp (PointerEventData eventData) {
		UIManager.Instance.HideTooltips ();
		if (mBattleMode != null) {
			mBattleMode.InputHandler.OnTouchUp (eventData.position);
		}
	}

	/// <summary>
	/// Caches the red border's animator so SetTimeRemaining can drive it without looking it up each
	/// second.
	/// </summary>
	protected override void Awake () {
		base.Awake ();

		RedBorderAnimator = RedBorder.GetComponent<Animator> ();
	}

	/// <summary>
	/// The order matters. The sim is bound and labels are filled before base.Setup, then the mode
	/// branch sets panels, and the visibility lines after it override parts of what the branch
	/// chose based on scouting. Power buttons need the sim, so they are built last, except in
	/// sandbox mode.
	/// </summary>
	public override void Setup (object setupData, Action callback) {
		gameObject.transform.name = "BattleOverlayCanvas(Clone)";
		_setupState = setupData as SetupState;
		mBattleMode = _setupState.mBaseMode as EVVONEX.UX.RTS.RTSBattleModeUX;
		if (mBattleMode == null) {
			BFDebug.Assert ("Invalid SetupState: {0} is not a BattleModeUX", _setupState.mBaseMode);
		} else if (mBattleMode.mBattleSim == null || mBattleMode.mBattleSim.GeneratedBattle == null) {
			BFDebug.Assert ("Invalid SetupState: BattleModeUX doesn't have a BattleSim or the sim has no GeneratedBattle");
		} else {
			RTSBattleSim battleSim = mBattleMode.mBattleSim;
			SetSimulation (battleSim);
			if (IsScouting && battleSim.GeneratedBattle.IsPvp && !battleSim.GeneratedBattle.ForBuilderInspectionOnly) {
				SetupFindNewOpponentCost ();
			} else {
				FindNewOpponentButton.SetActive (false);
			}
			// Replays and live battles use separate speed tables; the current global time scale is
			// mapped to the matching entry so the label shows the speed already in effect.
			ProtoGameSpeeds speeds = battleSim.IsReplay ? RTSData.ProtoGlobals.Battle.ReplayGameSpeeds : RTSData.ProtoGlobals.Battle.GameSpeeds;
			var currentSpeed = speeds.FindSpeedOrDefault (Anvil.BaseTimeScale);
			SpeedText.text = currentSpeed.Value.DisplayName;
			// Lets the battle mode post its errors through the fading TweenedMessage label.
			mBattleMode.ShowErrorMessageCallback = OnBattleModeErrorMessage;
			TweenedMessage.text = string.Empty;
			mTerrainVisual = _setupState.mBaseMode.TerrainVisual;
			EndingSoonCounter.gameObject.SetActive (false);
			_setupState.mBaseMode.SetOverlayDialog (this);
			if (battleSim.GeneratedBattle.IsPvp) {
				SetupOpponentDataPvp (battleSim);
			} else {
				SetupOpponentDataPve (battleSim);
			}

			if (IsScouting) {
				ScoutingLabel.text = "Scouting";
			}

			SetupRewards ();
			Destruction.text = "0%";
			UpdateBattleButton ();

			base.Setup (setupData, callback);
			HideCitizens ();
			ReplayKeyText.gameObject.SetActive (false);

			if (battleSim.IsReplay) {
				SetupForReplay ();
			} else if (battleSim.GeneratedBattle.IsAIAutoBattle) {
				SetupForAIAutoBattle ();
			} else if (battleSim.SandboxMode) {
				SetupForSandboxMode ();
			} else {
				SetupForScoutOrBattle ();
			}
			// The exit button stays hidden until the FTUE quests are complete, whichever mode
			// branch ran.
			if (!Anvil.BuilderSim.QuestManager.IsFTUEComplete) {
				ExitButton.gameObject.SetActive (false);
			}
			mTimeRemainingAnimator = TimeRemaining.GetComponent<Animator> ();
			int maxDuration = battleSim.MaxDuration;
			SetTimeRemaining (maxDuration);
			if (!mBattleMode.mBattleSim.SandboxMode) {
				PopulatePowerButtons ();
			}
			// Scouting shows the mini deck and loot instead of mana, stars, timer and destruction.
			ManaContainer.SetActive (!IsScouting);
			MiniDeck.SetActive (IsScouting);
			StarPanel.gameObject.SetActive (!IsScouting);
			TimeRemaining.gameObject.transform.parent.gameObject.SetActive (!IsScouting);
			OpponentName.gameObject.SetActive (!IsScouting && battleSim.GeneratedBattle.IsPvp && !battleSim.IsReplay);
			SpellTitle.gameObject.SetActive (!IsScouting && !battleSim.IsReplay);
			SpellSubtitle.gameObject.SetActive (!IsScouting && !battleSim.IsReplay);
			ScoutingLabel.text = string.Format ("Scouting {0}", OpponentName.text);
			OpponentTrophies.gameObject.SetActive (battleSim.GeneratedBattle.IsPvp && IsScouting);
			OpponentTrophiesLoss.gameObject.SetActive (battleSim.GeneratedBattle.IsPvp && IsScouting);
			Destruction.gameObject.SetActive (!IsScouting);
			AvailableLootLabel.gameObject.SetActive (IsScouting);
			ReplayKeyText.gameObject.SetActive(false);
			if (battleSim.GeneratedBattle.IsPvp) {
				// The win and loss labels are fed with the attacker trophy delta for the arguments
				// One and Zero.
				OpponentTrophies.text = battleSim.GeneratedBattle.OpponentData.GetAttackerTrophyDelta(FixedPointNumber.One).ToString();
				OpponentTrophiesLoss.text = battleSim.GeneratedBattle.OpponentData.GetAttackerTrophyDelta(FixedPointNumber.Zero).ToString();
			}
			SetOpponentStars ();
			SetOpponentBuildingAttackRanges ();
		}
	}

	/// <summary>
	/// Fills in the find-new-opponent price. With no populated PvP node, or a node with at least
	/// one loss, the wood cost is shown as 0 and the gold cost is hidden. Otherwise both costs come
	/// from the player rank for the current XP.
	/// </summary>
	private void SetupFindNewOpponentCost () {
		FindNewOpponentButton.SetActive (true);
		ProtoPlayerRank data = RTSData.LoadedData.GetPlayerRankForXp (Anvil.BuilderSim.PlayerXp);
		RTSPvpNodeData pvpObject = Anvil.BuilderSim.PopulatedPVPNode;
		if (pvpObject == null || pvpObject.LossCount > 0) {
			WoodCostFindNewOpponent.Setup (RTSResource.Wood, 0, true);
			GoldCostFindNewOpponent.transform.parent.gameObject.SetActive (false);
		} else {
			GoldCostFindNewOpponent.transform.parent.gameObject.SetActive (true);
			WoodCostFindNewOpponent.Setup (RTSResource.Wood, data.WoodCostRefreshOpponent, true);
			GoldCostFindNewOpponent.Setup (RTSResource.Gold, data.GoldCostRefreshOpponent, true);
		}
	}

	/// <summary>
	/// Shows the opponent's user name on both the battle and visit labels, or "&lt;Missing&gt;"
	/// when there is no user. The insta-win button is shown only when the PlayerPrefs key
	/// InstaWinMode is nonzero.
	/// </summary>
	private void SetupOpponentDataPvp (RTSBattleSim battleSim) {
		if (battleSim.GeneratedBattle.OpponentData != null && battleSim.GeneratedBattle.OpponentData.User != null) {
			string userName = battleSim.GeneratedBattle.OpponentData.User.Name;
			this.OpponentNameVisit.text = userName;
			OpponentName.text = userName;
		} else {
			OpponentName.text = "<Missing>";
		}

		OpponentTrophies.text = battleSim.GeneratedBattle.OpponentData.GetAttackerTrophyDelta(FixedPointNumber.One).ToString();
		OpponentTrophiesLoss.text = battleSim.GeneratedBattle.OpponentData.GetAttackerTrophyDelta(FixedPointNumber.Zero).ToString();
		bool isInstaWinActive = (PlayerPrefs.GetInt("InstaWinMode", 0) != 0);
		InstaWinButton.gameObject.SetActive (isInstaWinActive);
	}

	/// <summary>
	/// For PvE the opponent name is the map's friendly name, and the trophy label is hidden.
	/// </summary>
	private void SetupOpponentDataPve (RTSBattleSim battleSim) {
		OpponentTrophies.gameObject.SetActive (false);
		if (battleSim.GeneratedBattle.OpponentData != null) {
				OpponentName.text = battleSim.GeneratedBattle.OpponentData.Map.FriendlyName;
			string godId = battleSim.GeneratedBattle.OpponentData.Map.GodName;
		} else {
			OpponentName.text = "<Missing>";
		}
		bool isInstaWinActive = (PlayerPrefs.GetInt("InstaWinMode", 0) != 0);
		InstaWinButton.gameObject.SetActive (isInstaWinActive);
		InstaWinButton.gameObject.SetActive (false);
	}

	/// <summary>
	/// Replay layout: speed control on, exit button recoloured to "End Replay", the play button
	/// wired to toggle playback, and a red-bordered "attacker vs defender" label.
	/// </summary>
	private void SetupForReplay () {
		InstaWinButton.gameObject.SetActive (false);
		ScoutingPanel.SetActive (false);
		SpeedButton.SetActive (true);

		VisitPanel.SetActive (false);
		BattlePanel.SetActive (true);
		PlayButton.SetActive (false);

		ExitButton.color = new Color (0.0352f, 0.4588f, 0.658f, 0.6f);
		ExitText.text = "End Replay";
		BFButton buttonScript = PlayButton.GetComponent<BFButton> ();
		buttonScript.onClick.AddListener (OnReplayPlayClick);
		Play.SetActive (true);
		Pause.SetActive (false);
		ReplayBorder.SetActive (true);

		var record = Anvil.BuilderSim.AttackRecordManager.CurrentReplayRecord;

		ReplayVsLabel.SetText (string.Format ("{0} vs {1}", record.AttackerInfo.Name, record.DefenderInfo.Name));
		ReplayVsLabel.gameObject.SetActive (true);
		// Playback starts by itself 7 seconds later. OnReplayPlayClick returns early if the
		// overlay has left the dialog stack by then.
		LeanTween.delayedCall (7f, OnReplayPlayClick);
	}

	/// <summary>
	/// An AI auto battle is only watched, so exit, cards, mana, stars and flare are all hidden and
	/// only the speed control stays.
	/// </summary>
	private void SetupForAIAutoBattle () {
		ExitButton.gameObject.SetActive (false);
		PowerGrid.SetActive (false);
		StarPanel.gameObject.SetActive (false);
		ManaContainer.SetActive (false);
		Flare.gameObject.SetActive (false);
		ScoutingPanel.SetActive (false);
		SpeedButton.SetActive (true);
		VisitPanel.SetActive (false);
		BattlePanel.SetActive (true);
	}

	/// <summary>
	/// Sandbox mode hides the same play controls as an AI auto battle but keeps the exit button.
	/// </summary>
	private void SetupForSandboxMode () {
		PowerGrid.SetActive (false);
		StarPanel.gameObject.SetActive (false);
		ManaContainer.SetActive (false);
		Flare.gameObject.SetActive (false);
		ScoutingPanel.SetActive (false);
		SpeedButton.SetActive (true);

		VisitPanel.SetActive (false);
		BattlePanel.SetActive (true);
	}

	/// <summary>
	/// Sets the start countdown from the globals. During FTUE it is zero, so Update starts the
	/// battle on its first eligible frame.
	/// </summary>
	private void SetupForScoutOrBattle() {
		if (Anvil.BuilderSim.QuestManager.IsFTUEComplete) {
			TimeUntilBattleStart = RTSData.ProtoGlobals.Battle.SecondsToAutoBattleStart.ToFloat();
		} else {
			TimeUntilBattleStart = 0;
		}
	}

	/// <summary>
	/// Total star value of the base: every non-wall building's card stars, plus the wall card's
	/// stars counted once. For example, buildings of 2, 1 and 3 stars and a 1-star wall card give
	/// 7.
	/// </summary>
	private void SetOpponentStars () {
		int townStars = 0;
		var opponent = mBattleMode.mBattleSim.GeneratedBattle.OpponentData;
		foreach (var building in opponent.Buildings) {
			if (!building.IsWall) {
				townStars += building.RuntimeCardReference.Stars;
			}
		}

		townStars += opponent.WallCard.Stars;

		TownStarsLabel.text = townStars.ToString ();
	}

	/// <summary>
	/// Rebuilds _buildingsRadius from the defender units that are buildings and have a visual. Each
	/// visual is switched to battle-mode range display before its range object is read, and a null
	/// range object is left out.
	/// </summary>
	private void SetOpponentBuildingAttackRanges () {
		_buildingsRadius.Clear ();

		var defenderUnits = mBattleMode.mBattleSim.DefenderUnits;
		foreach (var unit in defenderUnits) {
			if (!unit.IsBuilding) {
				continue;
			}
			var ux = mBattleMode.SimIDToUnityMap[unit.InstanceID];
			if (ux.Visual == null) {
				continue;
			}
			ux.Visual.SetBuildingRangeBattleMode ();
			if (ux.Visual.BuildingAttackRange == null) {
				continue;
			}
			_buildingsRadius.Add (ux.Visual.BuildingAttackRange);
		}
	}

	/// <summary>
	/// For each headquarters unit, deactivates visual children named citizen_1 to citizen_6.
	/// Missing children are skipped, and an HQ without a UX object only asserts.
	/// </summary>
	private void HideCitizens () {
		foreach (var r in mBattleMode.mBattleSim.ActiveUnits) {
			if (r.ProtoBuilding == null || !r.ProtoUnit.Tags[ProtoUnitTag.Headquarters]) {
				continue;
			}
			EVVONEX.UX.RTS.RTSBaseObjectUX mbb;
			if (!mBattleMode.SimIDToUnityMap.TryGetValue(r.InstanceID, out mbb)) {
				BFDebug.Assert("Failed to find UX for HQ: {0}", r);
				continue;
			}
			for (int i = 0; i < 6; i++) {
				string name = "citizen_" + (i + 1);
				var citGO = Utility.GetNamedChild(mbb.Visual.gameObject, name);
				if (citGO != null) {
					citGO.SetActive(false);
				}
			}
		}
	}

	/// <summary>
	/// Advances to the next entry in the speed table for the current mode, starting from the
	/// current global time scale, and applies its multiplier.
	/// </summary>
	public void ClickSpeedChange () {
		ProtoGameSpeeds speeds = mBattleMode.mBattleSim.IsReplay ? RTSData.ProtoGlobals.Battle.ReplayGameSpeeds : RTSData.ProtoGlobals.Battle.GameSpeeds;
		var speed = speeds.FindNextSpeedOrDefault (Anvil.BaseTimeScale);
		Anvil.BaseTimeScale = speed.Value.Multiplier;
		SpeedText.text = speed.Value.DisplayName;
	}
	
	/// <summary>
	/// Gathers reward items from every defender building that has a reward id. Setup calls it
	/// before the mode branch; it returns early when the battle data or the PvP opponent is
	/// missing.
	/// </summary>
	private void SetupRewards () {
		if (mBattleMode == null || mBattleMode.mBattleSim == null || mBattleMode.mBattleSim.GeneratedBattle == null) {
			return;
		}

		List<ProtoRandomItem> rewardTable = new List<ProtoRandomItem>();

		if (mBattleMode.mBattleSim.GeneratedBattle.IsPvp) {
			if (mBattleMode.mBattleSim.GeneratedBattle.OpponentData == null) {
				return;
			}

			foreach (var unit in mBattleMode.mBattleSim.Units) {
				if (unit != null && unit.IsBuilding && unit.Team == Team.Defender && unit.ProtoBuilding.BuildingRewardId.IsNotNull) {
					rewardTable.AddRange ((( ProtoRandomTable )unit.ProtoBuilding.BuildingRewardId.Proto).mItems);
				}
			}

		} else {
			List<ProtoId> rewardTableIds = new List<ProtoId>();
			for (int i = 0; i < mBattleMode.mBattleSim.GeneratedBattle.OpponentData.Map.RewardTableIds.Count; i++) {
				// For each map reward tier i, a tier already earned before this battle (i below
				// BestStarRatingBefore) takes the secondary table when one exists at that index,
				// and later tiers take the primary table. For example, with a best rating of 2 and
				// three tiers, tiers 0 and 1 use secondary tables and tier 2 uses the primary one.
				if (mBattleMode.mBattleSim.GeneratedBattle.BestStarRatingBefore <= i) {
					rewardTableIds.Add( mBattleMode.mBattleSim.GeneratedBattle.OpponentData.Map.RewardTableIds[i] );
				} else if (mBattleMode.mBattleSim.GeneratedBattle.OpponentData.Map.SecondaryRewardTableIds.Count > i){
					rewardTableIds.Add (mBattleMode.mBattleSim.GeneratedBattle.OpponentData.Map.SecondaryRewardTableIds[i]);
				}
			}
			if (mBattleMode.mBattleSim.GeneratedBattle.OpponentData != null &&
				mBattleMode.mBattleSim.GeneratedBattle.OpponentData.Map != null &&
				rewardTableIds != null) {

				foreach (var unit in mBattleMode.mBattleSim.Units) {
					if (unit != null && unit.IsBuilding && unit.Team == Team.Defender && unit.ProtoBuilding.BuildingRewardId.IsNotNull) {
						rewardTable.AddRange ((( ProtoRandomTable )unit.ProtoBuilding.BuildingRewardId.Proto).mItems);
					}
				}
			}
		}
	}

	/// <summary>
	/// Spawns one doober per mana point, placed in a row around screenPos with 40 * scale spacing.
	/// With manaAdded 3 and scale 1 the x offsets are -60, -20 and +20.
	/// </summary>
	public void SpawnManaDoobers (Vector3 screenPos, int manaAdded, float scale = 1) {
		for (int i = 0; i < manaAdded; i++) {
			GameObject doob = Instantiate (ManaDooberPrefab);
			doob.SetActive (true);

			// The icon's world position is read before reparenting; the doober flies to it later.
			Vector3 local_end = ManaCountIcon.transform.position;
			doob.transform.SetParent (gameObject.transform, false);
			doob.transform.localScale = Vector3.zero;

			RectTransform doobRect = doob.GetComponent<RectTransform> ();
			doobRect.position = new Vector3 (screenPos.x + -40 * scale * (manaAdded / 2f) + i * scale * 40, screenPos.y, screenPos.z);

			// Each doober stays invisible for 0.75 s, pops to 4x over 0.4 s and settles back to 1x
			// over 1 s. From 1.55 s it flies to the mana icon, where it is destroyed and the mana
			// sound plays.
			LeanTween.scale (doob.gameObject, new Vector3 (4, 4, 4), 0.4f).setEase (LeanTweenType.easeInQuart).setOnComplete (() => {
				LeanTween.scale (doob.gameObject, Vector3.one, 1).setEase (LeanTweenType.easeOutBack);
			}).setDelay(0.75f);

			LeanTween.move (doob, local_end, 1).setDelay (1.55f).setOnComplete (() => {
				Destroy (doob);
				// Play sound
				BFAudioManager.PlaySound("ui_mana_bar");
			}).setEase (LeanTweenType.easeInQuart);

			// Cancelling the icon's tweens on each pass leaves a single pulse, 2x at 2.5 s and
			// then back to 1x, however many doobers were spawned.
			LeanTween.cancel (ManaCountIcon);
			LeanTween.scale (ManaCountIcon, new Vector3 (2, 2, 2), 0.3f).setDelay(2.5f).setOnComplete (() => {
				LeanTween.cancel (ManaCountIcon);
				LeanTween.scale (ManaCountIcon, new Vector3 (1, 1, 1), 0.3f);
			});
		}
	}

	/// <summary>
	/// Spawns mana doobers from a building's on-screen position. Nothing is spawned when the player
	/// has no current god.
	/// </summary>
	public void SpawnManaDoobers (EVVONEX.UX.RTS.RTSBattleObjectUX building, int manaAdded) {
		if (Anvil.BuilderSim.GetCurrentGod () == null) {
			return;
		}

		for (int i = 0; i < manaAdded; i++) {
			GameObject doob = Instantiate (ManaDooberPrefab);
			doob.SetActive (true);
			doob.transform.SetParent (this.transform);


			// Get the world position of the player base, and offset it with the viewport pos of the portrait.
			Vector2 local_start = Anvil.ActiveUX.TerrainVisual.ActiveCamera.WorldToViewportPoint(building.GetVisualPosition());
			RectTransform parentRect = transform.GetComponent<RectTransform>();
			local_start.x *= parentRect.sizeDelta.x;
			local_start.y *= parentRect.sizeDelta.y;
			local_start.x -= parentRect.sizeDelta.x * parentRect.pivot.x;
			local_start.y -= parentRect.sizeDelta.y * parentRect.pivot.y;

			Vector3 local_end = ManaCountIcon.transform.position;

			RectTransform doobRect = doob.GetComponent<RectTransform> ();
			doobRect.anchoredPosition = new Vector3 (local_start.x + -40 * (manaAdded / 2f) + i * 40, local_start.y, 0);
			// z is forced to 0 so the doober stays on the canvas plane after the anchored position
			// is set.
			doobRect.localPosition = new Vector3 (doobRect.localPosition.x, doobRect.localPosition.y, 0);

			doob.transform.localScale = Vector3.zero;

			LeanTween.scale (doob.gameObject, new Vector3 (4, 4, 4), 0.4f).setEase (LeanTweenType.easeInQuart).setOnComplete (() => {
				LeanTween.scale (doob.gameObject, Vector3.one, 1).setEase (LeanTweenType.easeOutBack);
			}).setDelay(0.75f);

			LeanTween.move (doob, local_end, 1).setDelay (1.55f).setOnComplete (() => {
				Destroy (doob);
				// Play sound
				BFAudioManager.PlaySound("ui_mana_bar");
			}).setEase (LeanTweenType.easeInQuart);

			LeanTween.cancel (ManaCountIcon);
			LeanTween.scale (ManaCountIcon, new Vector3 (2, 2, 2), 0.3f).setDelay(2.5f).setOnComplete (() => {
				LeanTween.cancel (ManaCountIcon);
				LeanTween.scale (ManaCountIcon, new Vector3 (1, 1, 1), 0.3f);
			});
		}
	}

	/// <summary>
	/// Pushes an image fly-off from the building's Health_Offset child. The building visual must
	/// have that child, since its transform is read directly.
	/// </summary>
	public void SpawnMaterialDoober (EVVONEX.UX.RTS.RTSBattleObjectUX building) {
		UIManager.FlyOffInstance.PushFlyOff (DooberPanel.gameObject, new FlyOff.FlyOffObject {
			type = FlyOff.FlyOffType.textimage,
			flySpeed = 3,
			sizeOfFlyOff = 2,
			DontDestroyWithParent = true,
			itemImage = MaterialDooberPrefab.GetComponent<Image>().sprite,
			worldLocation = building.Visual.transform.Find("Health_Offset").transform.position,
			text = string.Empty
		});
	}

	/// <summary>
	/// Picks the chest for this star slot from the battle's UX chest list; a slot past the end of
	/// the list spawns nothing. Both chest and buckle prefabs are loaded, and the rest runs only
	/// after both requests finish.
	/// </summary>
	public void SpawnCardFlyoff(EVVONEX.UX.RTS.RTSBattleObjectUX building, int star) {

		ProtoChest chest = null;
		for (int i = 0; i < Anvil.BattleSim.GeneratedBattle.PossibleChestsToUseForUX.Count; i++) {
			if (star == i) {
				chest = Anvil.BattleSim.GeneratedBattle.PossibleChestsToUseForUX [ i ].Proto as ProtoChest;
			}
		}

		if (chest != null) {
			GameObject ChestObj = null;
			GameObject buckle = null;

			UxManager.DefaultAssetCache.LoadAsset<GameObject> (chest.Chest3DPrefabName, delegate (GameObject asset) {
				if (asset != null) {
					ChestObj = Instantiate (asset);
				}
			});

			UxManager.DefaultAssetCache.LoadAsset<GameObject> (chest.ChestBuckle3DPrefabName, delegate (GameObject asset) {
				if (asset != null) {
					buckle = Instantiate (asset);
				}
			});

			UxManager.DefaultAssetCache.WaitForAssetRequests (
				new string[] { chest.Chest3DPrefabName, chest.ChestBuckle3DPrefabName },
				delegate {
					// The buckle load may have failed too, but only a missing chest stops the
					// sequence.
					if (ChestObj == null) {
						return;
					}
					// The chest is attached under the building's "chest" child when it has one,
					// otherwise placed at the building's position, and then kept from sinking
					// below y = 0.
					Transform Level_Indicator = building.Visual.transform.Find ("chest");
					if (Level_Indicator != null) {
						ChestObj.transform.SetParent (Level_Indicator, false);
					} else {
						ChestObj.transform.position = building.Visual.transform.position;
					}

					if (ChestObj.transform.position.y < 0) {
						ChestObj.transform.position = new Vector3 (ChestObj.transform.position.x, 0, ChestObj.transform.position.z);
					}

					// The buckle goes under the chest's "shield" child when found, otherwise
					// directly under the chest.
					Transform buckle_Door = UIHelperExtensions.Find (ChestObj.transform, "shield", true).transform;
					if (buckle_Door != null) {
						buckle.transform.SetParent (buckle_Door, false);
					} else {
						buckle.transform.SetParent (ChestObj.transform);
					}

					Animator chestAnim = ChestObj.gameObject.GetComponentInChildren<Animator> ();
					if (chestAnim != null) {
						chestAnim.SetBool (cAnimTriggerBattleSummon, true);
						chestAnim.SetTrigger (cAnimTriggerReady);
					}
					ChestObj.gameObject.transform.localScale = Vector3.zero;

					// Grow the chest.
					LeanTween.scale (ChestObj.gameObject, new Vector3 (9, 9, 9), 2f).setEase (LeanTweenType.easeInOutBounce);

					LeanTween.rotateAround (ChestObj.gameObject, Vector3.up, 1500, 1.85f)
					.onComplete += () => {
						// Once it's done spinning, face camera.
						if (Anvil.ActiveUX.TerrainVisual.ActiveCamera != null) {
							Vector3 direction = Anvil.ActiveUX.TerrainVisual.ActiveCamera.transform.rotation.eulerAngles;
							LeanTween.rotate (ChestObj.gameObject, direction, 0.25f).setEase (LeanTweenType.easeInBack);
						}
					};

					// Move the chest forward.
					LeanTween.moveLocalZ (ChestObj.gameObject, ChestObj.transform.localPosition.z + 3, 1f);
					LeanTween.moveLocalX (ChestObj.gameObject, ChestObj.transform.localPosition.x + 3, 1f);

					// Have the chest float up, and then away from the camera.
					LeanTween.moveLocalY (ChestObj.gameObject, 15 + (5 * (1 * (star % 2 == 0 ? 1 : -1))), 2f).setEase (LeanTweenType.easeInOutQuad)
					.onComplete += () => {
						LeanTween.delayedCall (2.25f, () => {
							LeanTween.scale (ChestObj.gameObject, Vector3.zero, 0.5f).setEase (LeanTweenType.easeInOutBack)
							.onComplete += () => {
								Destroy (ChestObj.gameObject);
							};
						});
					};
				}
			);
		}
	}

	/// <summary>
	/// Spawns one material doober near the building with a random 0 to 49 pixel offset on each
	/// axis, scales it to 4x over 1 s and moves it to the prefab's own position over 3 s before
	/// destroying it.
	/// </summary>
	public void SpawnMaterialDooberVarient (EVVONEX.UX.RTS.RTSBattleObjectUX building) {
		GameObject doob = Instantiate (MaterialDooberPrefab);
		doob.gameObject.SetActive (true);
		doob.SetActive (true);
		doob.transform.SetParent (this.transform, false);
		Vector3 local_start = UIHelpers.PositionOffsetFromWorldObject (mTerrainVisual.ActiveCamera, building.Visual, transform, new Vector3 (UnityEngine.Random.Range (0, 50), UnityEngine.Random.Range (0, 50)));
		doob.GetComponent<RectTransform> ().position = local_start;

		LeanTween.scale (doob, new Vector3 (4, 4, 4), 1f);
		LeanTween.move (doob, MaterialDooberPrefab.transform.position, 3).setEase (LeanTweenType.easeInBack)
			.setOnComplete (() => {
				Destroy (doob);
			});
	}

	/// <summary>
	/// Shows a message at full alpha at once, then fades it out over TweenedMessageFadeTime. Used
	/// for battle mode errors, ability failures and "Battle Started!".
	/// </summary>
	private void OnBattleModeErrorMessage (string errorMsg) {
		TweenedMessage.text = errorMsg;
		TweenedMessage.CrossFadeAlpha (1f, 0f, false);
		TweenedMessage.CrossFadeAlpha (0f, TweenedMessageFadeTime, false);
	}

	/// <summary>
	/// Builder events are dropped because the overlay reacts only to battle simulation events.
	/// </summary>
	protected override void HandleSimEvent (RTSSimEvent simEvent) {
		if (simEvent is RTSBuilderSimEvent) {
			return;
		}
		switch (simEvent.Type) {
			// Every index whose flag differs from the previous list earns the next star slot. For
			// example, with old [T,F,F,F,F], new [T,F,T,F,F] and mStars 1, this calls AddStar(2,
			// 1) and a chest flyoff for slot 1, and mStars becomes 2.
			case RTSSimEventType.BattleStarGained: {
				List<bool> stars = ((BattleStarGainedEvent ) simEvent).StarList;
				for (int i = 0; i < stars.Count; i++) {
						if (StarsGained[i] != stars[i]) {
							AddStar (i, mStars++);
							SpawnCardFlyoff (mBattleMode.GetUxObjectByInstanceID( mBattleMode.LastBuildingDestroyed ) as EVVONEX.UX.RTS.RTSBattleObjectUX, mStars - 1);
						}
				}
				StarsGained = stars;
				break;
			}
			case RTSSimEventType.InvokeUserActivatedAbilityResult: {
				InvokeUserActivatedAbilityResponseEvent response = simEvent as InvokeUserActivatedAbilityResponseEvent;
				if (response.Result != InvokeUserActivatedAbilityResult.Success) {
					OnBattleModeErrorMessage ("Ability failed to activate");
				}
				break;
			}
			// A cooldown change can affect any ability, so the god power and every card are
			// refreshed.
			case RTSSimEventType.InvokeUserActivatedAbilityCooldownUpdated: {
				GodPower.RefreshCooldownStates();
				foreach (KeyValuePair<PlayableCard, BattleCardData> kv in _powerButtons) {
					PlayableCard c = kv.Key;
					c.RefreshCooldownStates ();
				}
				break;
			}
			// Refreshes only the first card whose power index matches the cast, plus the god
			// power.
			case RTSSimEventType.AbilityCast: {
				var data = simEvent as AbilityCastEvent;
				foreach (KeyValuePair<PlayableCard, BattleCardData> kv in _powerButtons) {
					PlayableCard powerCard = kv.Key;
					if (powerCard.PowerIndex == data.PowerCast) {
						powerCard.RefreshCooldownStates();
						break;
					}
				}
				GodPower.RefreshCooldownStates ();
				break;
			}
			case RTSSimEventType.ManaRushActivated: {
				ActivateManaRush ();
				break;
			} case RTSSimEventType.CreditsConsumed: {
				UpdateDeck ();
				break;
			} case RTSSimEventType.Attack: {
				AttackEvent e = ( AttackEvent ) simEvent;
				if ( e.Attacker.HasUnitId ) {
					// update the cooldowns for the battle abilities
					foreach ( KeyValuePair<PlayableCard, BattleCardData> kv in _powerButtons ) {
						RTSAbility ability = kv.Key.ActivatableAbility;
						if ( ability == e.Attacker.Ability ) {
							kv.Key.RefreshCooldownStates ();
						}
					}
				}
				break;
			}
			case RTSSimEventType.UnitSummonedInternal: {
				// Find the battle ability card for this group and set newly summoned unit as the card's active game object
				// but only if this new unit is at the unit limit
				SummonUnitEvent e = ( SummonUnitEvent ) simEvent;
				RTSUnitGroup group = Anvil.BattleSim.InstanceTable.GetUnitByInstanceID( e.InstanceId ).AssignedUnitGroup;
				if ( group != null ) {
					foreach ( KeyValuePair<PlayableCard, BattleCardData> kv in _powerButtons ) {
						RTSAbility ability = kv.Value.Ability;
						int limit = ability.ProtoCard.DeployLimit;
						// A deploy limit of 0 means no limit, so only limited cards whose group
						// has reached the limit are selected.
						if ( ability.mProtoAbility.Id == group.CastAbilityId && limit > 0 && group.UnitsActive >= limit ) {
							// Try to select the card so that the destruction grid shows up
							ClearAbilitySelection ();
							kv.Key.SetActiveGameObject ( group.Units[ 0 ] );
						}
					}
				}
				break;
			}
			// A dying attacker unit of a card's unit type may free a deploy slot, so the deck is
			// recounted once for each matching card.
			case RTSSimEventType.UnitDied: {
				// Update the remaining cast count since a unit died
				UnitDiedEvent e = ( UnitDiedEvent ) simEvent;
				RTSBattleObject battleObject = Anvil.BattleSim.InstanceTable.GetUnitByInstanceID( e.TargetId );
				if ( battleObject != null && battleObject.Team == Team.Attacker ) {
					foreach ( var kv in _powerButtons ) {
						PlayableCard card = kv.Key;
						ProtoUnit cardUnit = card.CardData != null ? card.CardData.GetAssociatedProtoUnit() : null;
						if ( cardUnit != null && cardUnit == battleObject.ProtoUnit ) {
							UpdateDeck ();
						}
					}
				}
				break;
			}
		}
	}

	/// <summary>
	/// Updates each card's casts-left badge, greyed state and flip. For a card limited to 3 with 2
	/// active groups, castUnitLeft is 1 and the badge shows "x1"; at 3 active groups the badge
	/// hides and the card is darkened and flipped. Unlimited cards get -1 and never show a badge.
	/// </summary>
	private void UpdateDeck () {
		if (IsScouting) {
			// No cast count for defenders
			return;
		}
		var sim = mBattleMode.mBattleSim;
		RTSArmy army = sim.mAttackingArmy;
		foreach ( KeyValuePair<PlayableCard, BattleCardData> kv in _powerButtons ) {
			// Update casts left for limited cards
			int powerIdx = kv.Key.PowerIndex;
			int deployLimit = kv.Value.Card.CardProto.DeployLimit;
			int castUnitLeft = deployLimit > 0 ? deployLimit - GetDeployCount( army.GetAbilityForIdx( powerIdx ).mProtoAbility ) : -1;
			if ( kv.Key.CastsLeft != null ) {
				if ( deployLimit > 0 && castUnitLeft > 0) {
					kv.Key.CastsLeft.text = string.Format ("x{0}", castUnitLeft);
					kv.Key.CastsLeft.gameObject.SetActive ( true );
					kv.Key.CastsLeft.transform.parent.gameObject.SetActive ( true );
				} else { 
					// Hide if the limit is zero or if it's not limited
					kv.Key.CastsLeft.text = string.Empty;
					kv.Key.CastsLeft.gameObject.SetActive ( false );
					kv.Key.CastsLeft.transform.parent.gameObject.SetActive ( false );
				}
			}

			// Gray out if can't cast, if deploy limit has been reached or if a disposable card has no durability left
			kv.Key.SetDarkened( !( army.CanPayAbilityCost(powerIdx) && ( deployLimit <= 0 || castUnitLeft > 0) ) || 
				(kv.Value.Card.CardProto.IsDisposable && !(kv.Value.DurabilityLost < kv.Value.StartOfBattleDurability)) );
			if ( deployLimit > 0 && castUnitLeft <= 0 ) {
				kv.Key.Flip ( true );
			} else {
                kv.Key.Flip ( false );
			}
		}

        // The god power button is left alone while the quest manager hides it.
        if ( Anvil.BuilderSim.QuestManager != null && Anvil.BuilderSim.QuestManager.IsButtonHidden(GodPower.name) ) {
            return;
        }
        GodPower.SetDarkened ( !army.CanPayAbilityCost( GodPower.PowerIndex ) );
	}

	/// <summary>
	/// Counts the groups cast from this ability that are not free and still have live units. A
	/// group whose units have all died no longer counts, so UpdateDeck gives that cast back.
	/// </summary>
	private int GetDeployCount ( ProtoAbility ability ) {
		int deployCount = 0;
		foreach ( RTSUnitGroup group in Anvil.BattleSim.UnitGroups ) {
			if ( !group.IsFree && group.UnitsActive > 0 && group.CastAbilityId == ability.Id ) {
				deployCount++;
			}
		}
		return deployCount;
	}
	
	/// <summary>
	/// Not shown during FTUE. The banner slides in and hides 3 s after it finishes showing, the
	/// mana faders appear, and the timer turns bold yellow.
	/// </summary>
	void ActivateManaRush () {
		if ( !Anvil.BuilderSim.QuestManager.IsFTUEComplete ) {
			return;
		}
		ManaRushSlider.Show(() => {
			LeanTween.delayedCall (3f, () => {
					ManaRushSlider.Hide ();
			});
		});
		foreach ( BFFader mana in ManaRushFaders ) {
			mana.Show (true);
		}

		TimeRemaining.color = Color.yellow;
		TimeRemaining.fontStyle = FontStyles.Bold;
	}

	/// <summary>
	/// Called once per overlay from SetTimeRemaining. The banner hides 2 s after showing, and the
	/// timer turns bold red, replacing any mana rush yellow.
	/// </summary>
	void ActivateEndingSoon () {
		EndingSoonSlider.Show(() => {
			LeanTween.delayedCall (2f, () => {
				EndingSoonSlider.Hide ();
			});
		});
		EndingSoonFader.Show (true);
		BFAudioManager.PlaySound ("ui_ending_soon");

		TimeRemaining.color = Color.red;
		TimeRemaining.fontStyle = FontStyles.Bold;
		_endingSoonShown = true;
	}

	/// <summary>
	/// Tears down the terrain visual and all card objects before base cleanup. It then cancels
	/// every LeanTween tween, not just this overlay's, and with false their completion callbacks
	/// don't run.
	/// </summary>
	public override void Cleanup () {
		mTimeRemainingAnimator = null;
		if (mTerrainVisual != null) {
			mTerrainVisual.CleanUp ();
			Destroy (mTerrainVisual.gameObject);
			mTerrainVisual = null;
		}

		foreach (PlayableCard card in _powerButtons.Keys) {
			Destroy(card.gameObject);
		}
		_powerButtons.Clear ();

		base.Cleanup ();

		LeanTween.cancelAll (false);
	}

	/// <summary>
	/// Last second for which the countdown sound played in SetTimeRemaining.
	/// </summary>
	private int LastEndingSoonTime = -1;
	/// <summary>
	/// Does nothing while the timer label is inactive or the value is unchanged. At or below
	/// CoolDownTimerTriggerBySeconds, each new second plays the countdown sound, and the EndingSoon
	/// animator flag is set only below 20 s. At 14 s or less the ending banner appears once; from
	/// 10 s a slammed counter shows, gold above 3 and red at 3 or less, and at 0 it hides.
	/// </summary>
	public void SetTimeRemaining (int seconds, bool secondsAdded = false) {
		if (!TimeRemaining.isActiveAndEnabled) {
			return;
		}

		if (seconds != mLastUpdateTimeRemaining) {
			mLastUpdateTimeRemaining = seconds;

			// The SecondsAdded trigger runs only when a caller reports that time was added and the
			// timer animator is active.
			if (secondsAdded && mTimeRemainingAnimator.isActiveAndEnabled) {
				mTimeRemainingAnimator.SetInteger("NewTime", seconds);
				mTimeRemainingAnimator.SetTrigger("SecondsAdded");
				if ( RedBorderAnimator.isActiveAndEnabled ) {
					RedBorderAnimator.SetInteger ( "NewTime", seconds );
					RedBorderAnimator.SetTrigger ( "SecondsAdded" );
				}
			}
			if (seconds > RTSData.LoadedData.BattleData.CoolDownTimerTriggerBySeconds) {
				if (mTimeRemainingAnimator.isActiveAndEnabled) {
					mTimeRemainingAnimator.SetBool ( "EndingSoon", false );
				}
				if ( RedBorderAnimator.isActiveAndEnabled ) {
					RedBorderAnimator.SetBool ( "EndingSoon", false );
				}
			} else {
				if (mTimeRemainingAnimator.isActiveAndEnabled) {
					if (seconds < 20) {	
						mTimeRemainingAnimator.SetBool ( "EndingSoon", true );
						if ( RedBorderAnimator.isActiveAndEnabled ) {
							RedBorderAnimator.SetBool ( "EndingSoon", true );
						}
					} else {
						mTimeRemainingAnimator.SetBool ( "EndingSoon", false );
						if ( RedBorderAnimator.isActiveAndEnabled ) {
							RedBorderAnimator.SetBool ( "EndingSoon", false );
						}
					}
				}
				if (LastEndingSoonTime != seconds) {
					BFAudioManager.PlaySound ( "ui_ending_soon_countdown" );
				}
				LastEndingSoonTime = seconds;
			}
			TimeRemaining.text = UIHelpers.GetTimeRemaining (seconds);
			if (seconds <= 14) {
				if (!_endingSoonShown) {
					ActivateEndingSoon();
				}
				if (seconds <= 0) {
					EndingSoonCounter.gameObject.SetActive ( false );
				} else if (seconds <= 10) {
					EndingSoonCounter.text = seconds.ToString ();
					EndingSoonCounter.gameObject.SetActive ( true);
				
					EndingSoonSlam.Show ( () => {
						LeanTween.delayedCall (0.3f, () => {
							EndingSoonSlam.Hide ();
						});
					});


					EndingSoonCounter.colorGradientPreset = seconds <= 3 ? Red : Gold;
				} 
			}
		}
	}

	/// <summary>
	/// The scouting report panel and the building attack ranges are toggled together, so the ranges
	/// always follow the panel.
	/// </summary>
	public void ClickShowScoutingReport () {
		StarIndicatorPanel.gameObject.SetActive ( !StarIndicatorPanel.gameObject.activeSelf );
		ToggleBuildingsRange ( StarIndicatorPanel.gameObject.activeSelf );
	}

	private void ToggleBuildingsRange ( bool on ) {
		foreach ( var b in _buildingsRadius ) {
			b.SetActive ( on );
		}
	}

	/// <summary>
	/// Guards on the sim because Update can run before Setup completes, then takes this frame's
	/// wall time sample before doing anything else.
	/// </summary>
	protected override void Update () {
		if (mBattleMode.mBattleSim == null) {
			return; // Always guard in Update since it can run when Setup hasn't completed
		}
		base.Update ();

		mStopwatch.Stop ();
		mDeltaTimeHistory[ mDeltaTimeIndex ] = mStopwatch.ElapsedMilliseconds / 1000f;
		mStopwatch.Reset ();
		mStopwatch.Start ();

		// The auto-start countdown runs only for a live, non-scouting battle that hasn't started
		// or ended, unless the PlayerPrefs key DontAutoStartBattle is nonzero. The seconds shown
		// are truncated, so 2.7 shows as 2.
		if (!Anvil.BattleSim.IsReplay && !IsScouting && !_battleStarting && PlayerPrefs.GetInt ("DontAutoStartBattle", 0) == 0 && !Anvil.BattleSim.mBattleRunning && !Anvil.BattleSim.SimEndReached) {
			// Start the battle after a delay
			if ( !SpellTitle.gameObject.activeInHierarchy ) {
				SpellTitle.gameObject.SetActive ( true );
				SpellSubtitle.gameObject.SetActive ( true );
			}
			TimeUntilBattleStart -= Time.deltaTime;

			SpellTitle.SetText ( "Battle Starts In" );
			SpellSubtitle.SetText ( UIHelpers.GetTimeRemaining ( ( int )TimeUntilBattleStart ) );
			if ( TimeUntilBattleStart <= 0 ) {
				// Begin battle
				SpellTitle.SetText ( string.Empty );
				SpellSubtitle.SetText ( string.Empty );
				OnBattleModeErrorMessage ( "Battle Started!" );
				Anvil.BattleSim.SimCommandBattleAutoStartCommand ();
			}

		}

		// Counts the star queue down toward zero, so stars raised in the same moment play one
		// after another.
		UntilVictoryMessageFinished -= Time.deltaTime;
		if (UntilVictoryMessageFinished < 0) {
			UntilVictoryMessageFinished = 0;
		}


		// Every ten frames, shows average FPS (10 / total) with worst and best frame rates, for
		// example "50.0 (50.0,50.0)" when every frame took 0.02 s. The shortest delta is clamped
		// to 1e-5 so a zero sample can't divide by zero. The label is empty unless PlayerPrefs
		// FPSShow is nonzero.
		mDeltaTimeIndex++;
		if (mDeltaTimeIndex >= mDeltaTimeHistory.Length) {
			mDeltaTimeIndex = 0;

			float total = 0;
			float longestDelta = mDeltaTimeHistory[ 0 ];
			float shortestDelta = mDeltaTimeHistory[ 0 ];
			for (int i = 0; i < mDeltaTimeHistory.Length; ++i) {
				total += mDeltaTimeHistory[ i ];
				shortestDelta = Mathf.Min ( shortestDelta, mDeltaTimeHistory[ i ] );
				longestDelta = Mathf.Max ( longestDelta, mDeltaTimeHistory[ i ] );
			}
			shortestDelta = Mathf.Max ( shortestDelta, 1e-5f );

			string fpsText = PlayerPrefs.GetInt( "FPSShow" ) == 0 ? string.Empty : string.Format ( "{0:F1} ({1:F1},{2:F1})", mDeltaTimeHistory.Length / total, 1 / longestDelta, 1 / shortestDelta );
			FPSDisplay.text = fpsText;
		}

		// The timer and destruction keep updating after the battle stops while star flights are
		// still queued.
		if ( mBattleMode.mBattleSim.mBattleRunning || UntilVictoryMessageFinished > 0 ) {
			int timeLeft = TimeUtils.IntSeconds ( mBattleMode.mBattleSim.BattleTimeRemaining );
			if ( mBattleMode.mBattleSim.BattleTimerEnabled ) {
				SetTimeRemaining ( timeLeft );
			} else {
				TimeRemaining.SetText ( string.Empty );
			}

			int currentDestructionP = 0;
			// Damage fraction to a whole percent, so 0.45 shows as "45%". A base with no initial
			// buildings stays at 0.
			if ( mBattleMode.mBattleSim.Summary.InitialBuildingCount > 0 ) {
				currentDestructionP = ( mBattleMode.mBattleSim.Summary.DamagePercent * FixedPointNumber.OneHundred ).ToInt();
			}
			if (mLastUpateDestructionPercentage != currentDestructionP) {
				mLastUpateDestructionPercentage = currentDestructionP;
				
				Destruction.text = currentDestructionP + "%";
			}

			if (mBattleMode.mBattleSim.mAttackingArmy.CurrentPowerPoints != mLastUpdateManaRemaining) {
				mLastUpdateManaRemaining = mBattleMode.mBattleSim.mAttackingArmy.CurrentPowerPoints;
			}

			// The idle-unit warning starts under 7 s and posts only when the whole-second value
			// drops, so each second is announced once. The cache resets to -1 when no countdown is
			// active.
			if ( mBattleEndTimeDueToIdleUnits.GameTimerIsValid() ) {
				timeLeft = TimeUtils.IntSeconds ( mBattleEndTimeDueToIdleUnits - mBattleMode.mBattleSim.CurrentGameTime );
				if ( timeLeft < 7 ) {
					if ( mLastUpdateTimeRemainingUntilIdleUnitsEnd == -1 || timeLeft < mLastUpdateTimeRemainingUntilIdleUnitsEnd ) {
						mLastUpdateTimeRemainingUntilIdleUnitsEnd = timeLeft;
						mBattleMode.ShowErrorMessage ( string.Format ( "Ending due to idle units in {0}s", timeLeft ) );
					}
				}
			} else {
				mLastUpdateTimeRemainingUntilIdleUnitsEnd = -1;
			}
		}

		// While scouting a GW node, the battle button is rebuilt whenever GuildWarManagerUX has
		// server data newer than the last rebuild, stamped with the builder sim clock.
		if ( IsScouting ) {
			if ( mBattleMode.mBattleSim.GeneratedBattle.IsGW && GuildWarManagerUX.Instance.ServerData.RecentUpdateTime > mLastBattleButtonUpdateTime ) {
				UpdateBattleButton ();
				mLastBattleButtonUpdateTime = Anvil.BuilderSim.Now;
			}
		}
	}

	/// <summary>
	/// Needs Setup to have bound mTerrainVisual and the sim. Initialises the terrain, starts the
	/// defending god's ambient loop, fires the uiBattleLoaded quest event and resets the timer to
	/// the battle's full length. The panel fader shows for scouting, replays, AI auto battles, or
	/// the SkipScouting pref when the player's BFID is -1.
	/// </summary>
	public override void Show () {
		base.Show ();
		this.StarIndicatorPanel.gameObject.SetActive ( false );
		mTerrainVisual.gameObject.SetActive( true );
		mTerrainVisual.Initialize ();
		ProtoGod defendingGod = mBattleMode.mBattleSim.GeneratedBattle.DefenderGod;
		BFAudioManager.PlaySoundOnLoopingChannel ( BFAudioManager.LoopingChannels.Ambient1, defendingGod.AmbientSound, 1, 0 );
		UIManager.Instance.DialogNameToPopLoadScreen = string.Empty;

		mBattleMode.QuestManager.FireEvent (new EventDescription ("uiBattleLoaded", string.Empty, string.Empty, string.Empty ));
		QuestMessage.ShowCurrentQuestMessaging(mBattleMode);

		if (IsScouting
			|| mBattleMode.mBattleSim.IsReplay
			|| mBattleMode.mBattleSim.GeneratedBattle.IsAIAutoBattle
			|| (PlayerPrefs.GetInt ("SkipScouting", 0) != 0 && Anvil.BuilderSim.Player.BFID == -1)) {
			PanelFader.Show (true);
		}
		Clouds.SetActive ( true );
		var hqBuilding = Anvil.ActiveUX.FindFirstObjectUXByTag (ProtoUnitTag.Headquarters);
		// When an HQ exists and any active FTUE quest carries a camera move, the pan and the load
		// screen pop are left to that quest; otherwise the camera pans to the HQ and the load
		// screen closes over 0.5 s.
		bool isUsingCameraFTUEHack = false; 
		// If we don't have it, don't bother replacing the stuff we will only use for this hack.
		if (hqBuilding != null // This was causing camera issues at random.
			&& !Anvil.BuilderSim.QuestManager.IsFTUEComplete
			&& Anvil.BuilderSim.QuestManager.GetFirstActiveFtueQuest () != null) {
			List<QuestInstance> q = new List<QuestInstance> ();
			Anvil.BuilderSim.QuestManager.GetActiveFtueQuests (ref q);
			foreach (QuestInstance i in q) {
				if (i.Proto.CameraMoveOnActivation != null) {
					isUsingCameraFTUEHack = true;
				}
			}

		}
		if (!isUsingCameraFTUEHack ) {
			Anvil.ActiveUX.TerrainVisual.ActiveCameraControl.PanToBuilding( hqBuilding, 0, false, false, 0.5f, 0.5f );
			UIManager.Instance.PopLoadScreen (0.5f);
		}
		int maxDuration = Anvil.BattleSim.MaxDuration;
		SetTimeRemaining (maxDuration);
	}

	/// <summary>
	/// The size fitter is disabled so layout doesn't undo the fan. SpreadOut computes each card's
	/// target, and each card then tweens from the first card's parent position and rotation to its
	/// own.
	/// </summary>
	public void DealCards () {
		FitterToDisable.enabled = false;
		UIHelpers.SpreadOut (_cardsToSpread, CardPanelCenter.position, XSpread, yMaxMultiplier * (_cardsToSpread.Count / 2), 0, angleIncrements);

		for (int i = 0; i < _cardsToSpread.Count; i++) {
			Vector3 start = _cardsToSpread[ 0 ].parent.gameObject.transform.position;
			Vector3 end = _cardsToSpread[ i ].position;
			Transform card = _cardsToSpread[ i ];
			Vector3 endRotation = _cardsToSpread[ i ].localEulerAngles;
			Vector3 startRotation = _cardsToSpread[ 0 ].localEulerAngles;
			// Z angles above 180 become negative so each card turns the short way; 350 becomes
			// -10, so the tween runs from -10 to +10 and not from 350 down to 10. The rebuilt
			// vectors keep only z.
			if (endRotation.z > 180) {
				endRotation = new Vector3(0, 0, endRotation.z - 360);
			}
			if (startRotation.z > 180) {
				startRotation = new Vector3(0, 0, startRotation.z - 360);
			}
			LeanTween.value (card.gameObject, delegate (Vector3 val) {
				card.position = val;
			}, start, end, tweenTime).setEase (fanTween);
			LeanTween.value (card.gameObject, delegate (Vector3 val) {
				card.localEulerAngles = val;
			}, startRotation, endRotation, tweenTime).setEase (fanTween);
		}
	}

	/// <summary>
	/// Restores normal speed so a chosen battle speed or replay pause doesn't carry over to other
	/// screens.
	/// </summary>
	public override void Hide () {
        base.Hide ();
		Anvil.BaseTimeScale = 1;
	}

	/// <summary>
	/// Deactivates every direct child of the overlay, then the named widgets and the battle mode's
	/// health indicators, and resets the time scale.
	/// </summary>
	public void HideStuffHack () {
		// Turns out the building canvas uses horrendously expensive layout/canvas calls.
		// Just hide it all rather than turning off the individual bits inside of it we don't need.
		for (int i = 0; i < this.gameObject.transform.childCount; i++) {
			var uiTransform = this.gameObject.transform.GetChild (i);
			uiTransform.gameObject.SetActive (false);
		}
		ManaSlider.gameObject.SetActive (false);
		ManaContainer.SetActive (false);
		Flare.gameObject.SetActive (false);
		PowerGrid.SetActive (false);
		StarPanel.gameObject.SetActive (false);
		UIManager.Instance.HideTooltips ();
		Anvil.BaseTimeScale = 1;
		foreach ( HealthIndicator b in mBattleMode.HealthIndicators ) {
			if ( b != null ) {
				b.gameObject.SetActive ( false );
			}
		}
	}

	/// <summary>
	/// On returning to the overlay while scouting outside sandbox mode, the hand is rebuilt from
	/// the possibly edited deck and the battle button is recomputed.
	/// </summary>
	public override void OnFocused () {
		base.OnFocused ();

		mTerrainVisual.CameraGroundTransform.SetActive ( true );
		if ( IsScouting && !mBattleMode.mBattleSim.SandboxMode ) {
			// We were scouting in the store, so we are dirty.
			PopulatePowerButtons ();
			ExitText.text = "Leave";
			UpdateBattleButton ();
		}
	}

	/// <summary>
	/// Outside scouting, leaving needs confirmation. The checks are repeated inside the callback
	/// because the battle may change while the box is open. A running live battle with time left is
	/// exited through the sim; a battle not yet started, or a replay, returns through a load
	/// screen. While scouting, leaving needs no confirmation and works only before the game has
	/// started.
	/// </summary>
	public override void OnExitButtonClicked () {
		if (StartBattleCmd == null) { // This leave button refers to leaving the battle, not the idle unit meter
			ProtoPropertyBag loadBag = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("ui_load_screen_text", false);
			string loadText = loadBag.GetString("text", null);

			UIManager.Instance.ShowMessageBox( MessageBox.ButtonState.CheckAndX, mBattleMode.mBattleSim.IsReplay ? "Leave replay?" : "Leave battle?", mBattleMode.mBattleSim.IsReplay ? "Are you sure you want to leave this replay?" : "Are you sure you want to leave this battle?", () => {
				if (StartBattleCmd == null && !mBattleMode.mBattleSim.SandboxMode && mBattleMode.mBattleSim.IsReplay == false && mBattleMode.mBattleSim.mBattleRunning && !mBattleMode.mBattleSim.SimEndReached
					&& mBattleMode.mBattleSim.BattleTimeRemaining.TotalSeconds > 0) {// If forcing to end soon, time could have already run out
					Anvil.BaseTimeScale = 1;

					if (!mBattleMode.mBattleSim.SimEndReached) {
						if (mBattleMode.mBattleSim.BattleTimeRemaining.TotalSeconds > 0) { // If forcing to end soon, time could have already run out
							mBattleMode.mBattleSim.SimCommandExitBattle ();
						}
					}
				}
				else if (mBattleMode.mBattleSim.GameHasStarted == false || mBattleMode.mBattleSim.IsReplay) {
					Anvil.BaseTimeScale = 1;
					UIManager.Instance.PushLoadScreenWithCallback (() => {
						UIManager.Instance.PopDialog<BattleOverlay> ();
						mBattleMode.mBattleSim.ReturnFromScouting ();
					}, loadText, 0.5f);
				}
			}, null);
		} else {
			if (!mBattleMode.mBattleSim.GameHasStarted) {
				ProtoPropertyBag loadBag = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("ui_load_screen_text", false);
				string loadText = loadBag.GetString("text", null);

				Anvil.BaseTimeScale = 1;
				UIManager.Instance.PushLoadScreenWithCallback (() => {
					UIManager.Instance.PopDialog<BattleOverlay> ();
					mBattleMode.mBattleSim.ReturnFromScouting ();
				}, loadText, 0.5f);
			}
		}
	}

	/// <summary>
	/// Joins the condition strings one per line, with a line break after each, the last one
	/// included.
	/// </summary>
	public static string GetStarConditionsText (List<ProtoMap.StarConditionData> conds) {
		StringBuilder sb = new StringBuilder();
		foreach (var data in conds) {
			sb.Append (GetStarConditionString (data));
			sb.AppendLine ();
		}
		return sb.ToString ();
	}

	/// <summary>
	/// Turns a star condition into display text. Destruction 50 gives "50% Destruction"; a
	/// completed Quick 60 gives "Quick Victory! Victory in less than 60s". Kill needs exactly one
	/// tag bit, read as the first set bit; anything else asserts and returns an empty string.
	/// Completed kill text gains "!", and unknown types give "get star".
	/// </summary>
	public static string GetStarConditionString (ProtoMap.StarConditionData data, bool completed = false) {
		string returnString = string.Empty;
		switch (data.Type) {
			case ProtoMap.StarConditionType.Destruction: {
					returnString = data.ParamNumeric + "% Destruction";
					break;
				}
			case ProtoMap.StarConditionType.Quick: {
					if (completed) {
						returnString += "Quick Victory! ";
					}
					returnString += "Victory in less than " + data.ParamNumeric + "s";
					break;
				}
			case ProtoMap.StarConditionType.Kill: {
					if (data.ParamBitVector.Cardinality != 1) {
						BFDebug.Assert("data.ParamBitVector.Cardinality == 1");
					} else {
						string verbPhrase = completed ? "Destroyed" : "Destroy";
						string numericOrAllConsumableVerbPhrase = completed ? "Killed" : "Kill";
						int tagB = data.ParamBitVector.NextBitIndex(-1);
						if (tagB == ProtoUnitTag.Building) {
							returnString = verbPhrase + " all Buildings";
						} else if (tagB == ProtoUnitTag.Wall) {
							returnString = verbPhrase + " all Walls";
						} else if (tagB == ProtoUnitTag.Defense) {
							returnString = numericOrAllConsumableVerbPhrase + " all Defense Units";
						} else if (tagB == ProtoUnitTag.Resource) {
							returnString = verbPhrase + " all Resource Buildings";
						} else if (tagB == ProtoUnitTag.Temple) {
							returnString = verbPhrase + " Temple";
						} else {
							returnString = "Kill all UNKNOWN";
						}
						if (completed) {
							returnString += "!";
						}
						break;
					}
					break;
				}
			default: {
					returnString = "get star";
					break;
				}
		}
		return returnString;
	}

	/// <summary>
	/// Replays and AI auto battles hide the battle button. A live battle shows the battle layout.
	/// While scouting the button is shown, except on a GW node that is missing, locked or not
	/// attackable by the player's team index.
	/// </summary>
	private void UpdateBattleButton () {
		AttackInProgressButton.gameObject.SetActive ( false );
		if (mBattleMode.mBattleSim.IsReplay) {
			BattleButton.gameObject.SetActive ( false );
		} else if (mBattleMode.mBattleSim.GeneratedBattle.IsAIAutoBattle) {
			BattleButton.gameObject.SetActive ( false );
		} else if (!IsScouting) {
			BattleButton.gameObject.SetActive ( false );
			ScoutingPanel.SetActive ( false );
			SpeedButton.SetActive ( true );
			VisitPanel.SetActive ( false );
			BattlePanel.SetActive ( true );
			ManaContainer.gameObject.SetActive ( true );
		} else {
			if ( mBattleMode.mBattleSim.GeneratedBattle.IsGW ) {
				RTSPlayer player = Anvil.BuilderSim.Player;
				GuildWarObject gw = GuildWarManagerUX.Instance.CurrentGuildWar;
				int myGWIndex = gw.GetTeamIndex ( player.GuildID );
				GuildWarNode node = gw.GetGuildWarNode ( mBattleMode.mBattleSim.GeneratedBattle.ProtoGWNodeId );
				bool attacked = node == null ? false : node.IsLocked(Anvil.BuilderSim.Now);
				if ( attacked ) {
					AttackInProgressButton.gameObject.SetActive ( true );
					// Shows the locking player's BFID at once and replaces it with their name when
					// the summary request returns.
					AttackedByName.text = "BFID " + node.LockedByBFID;
					GuildManagerUX.Instance.GetPlayerSummaryInfo ( node.LockedByBFID, delegate ( UserInfo info ) {
						AttackedByName.text = info.Name;
					} );
				}
				if ( node == null || !node.Attackable[ myGWIndex ] || attacked ) {
					BattleButton.gameObject.SetActive ( false );
					return;
				}
			} else {
				AttackInProgressButton.gameObject.SetActive ( false );
			}
			BattleButton.gameObject.SetActive ( true );
			AttackInProgressButton.gameObject.SetActive ( false );
			// change out the attack button based on the state of the battle
			if ( Anvil.BattleSim.GeneratedBattle.IsPvp && Anvil.BattleSim.GeneratedBattle.ForBuilderInspectionOnly ) {
				ScoutingPanel.SetActive ( false );
				SpeedButton.SetActive ( true );
				VisitPanel.SetActive ( true );
				BattlePanel.SetActive ( false );

			} else {
				ScoutingPanel.SetActive ( true );
				SpeedButton.SetActive ( false );
				VisitPanel.SetActive ( false );
				BattlePanel.SetActive ( true );
			}

			// look up battle cost
			Cost[] costs = StartBattleCmd.GetCosts ( Anvil.BuilderSim );
			if ( costs == null ) {
				CostLabel.gameObject.SetActive ( false );
				BattleLabel.transform.GetComponent<RectTransform> ().anchoredPosition = Vector3.zero;
			} else {
				BuilderResourceCost resourceCost = ( BuilderResourceCost ) costs[ 0 ];
				CostLabel.Setup ( resourceCost.Resource, resourceCost.Amount );
			}

			if ( !mBattleMode.mBattleSim.GeneratedBattle.IsPvp && !mBattleMode.mBattleSim.GeneratedBattle.IsGW ) {
				CostLabel.gameObject.SetActive ( true );
			}

		}
	}

	/// <summary>
	/// Builds the completed-condition message now but delays the flight by the current queue. With
	/// VictoryStarFlyTime 1 and an empty queue, two stars gained together fly at 0 s and 1.25 s. A
	/// visible exit button turns green as "End Battle" unless a replay is playing.
	/// </summary>
	private void AddStar (int starType, int index) {
		if ( ExitButton.gameObject.activeSelf && !mReplayIsPlaying ) {
			ExitButton.color = new Color ( 0f, 0.8039f, 0f, 0.8823f );
			ExitText.text = "End Battle";
		}
		var message = GetStarConditionString(mBattleMode.mBattleSim.Map.StarConditions[starType], true);

		LeanTween.delayedCall(UntilVictoryMessageFinished, () => {
			StarTween(index, message);
		});
		UntilVictoryMessageFinished += VictoryStarFlyTime + 0.25f;
	}

	/// <summary>
	/// When the command can run, a new opponent is requested behind a load screen. On success the
	/// overlay is replaced by a new PvP battle with a cloned army; no populated node or a failed
	/// request shows a message instead. When gold or wood is short, the gem dialog offers to cover
	/// it and then runs the same request; other failures do nothing.
	/// </summary>
	public void ClickFindNewOpponent () {
		FindPVPOpponentCommand cmd = new FindPVPOpponentCommand ();
		List<string> disabledResources = new List<string> ();
		if (cmd.CanExecute (Anvil.BuilderSim, disabledResources)) {
			UIManager.Instance.PushLoadScreenWithCallback (() => {
				Anvil.Session.GetPVPOpponent (a => {
					if (Anvil.BuilderSim.PopulatedPVPNode == null) {
						UIManager.Instance.PopLoadScreen (0.5f);
						UIManager.Instance.ShowMessageBox (MessageBox.ButtonState.CheckOnly, "No Opponents", "Unable to find new Opponent, please try again later", null, null);
						return;
					}
					UIManager.Instance.PopDialog<BattleOverlay> ();
					RTSPvpNodeData pvpObject = Anvil.BuilderSim.PopulatedPVPNode;
					var generatedBattle = GeneratedBattle.CreatePvp (Anvil.BuilderSim, pvpObject, new OpponentBuilderData (pvpObject.BuilderData), Anvil.BuilderSim.Army.Clone (), 0, true, false);
					Anvil.UxManager.StartBattle (generatedBattle, true, false);
				}, a => {
					UIManager.Instance.PopLoadScreen (0.5f);
					UIManager.Instance.ShowMessageBox (MessageBox.ButtonState.CheckOnly, "No Opponents", "Unable to find new Opponent", null, null);
				});
			}, "Finding new Opponent", 0.5f);
		} else if (disabledResources.Contains ("gold") || disabledResources.Contains ("wood")) {
			UIManager.Instance.PushDialog<GemUseDialog> (new GemUseDialog.SetupData () {
				type = GemUseDialog.GemUseCases.NeedResources,
				ResourceType = RTSResource.cMaxResources,
				Costs = cmd.GetCosts (Anvil.BuilderSim),
				GetResourceFirst = true,
				callback = () => {
					UIManager.Instance.PushLoadScreenWithCallback (() => {
						Anvil.Session.GetPVPOpponent (a => {
							if (Anvil.BuilderSim.PopulatedPVPNode == null) {
								UIManager.Instance.PopLoadScreen (0.5f);
								UIManager.Instance.ShowMessageBox (MessageBox.ButtonState.CheckOnly, "No Opponents", "Unable to find new Opponent, please try again later", null, null);
								return;
							}
							UIManager.Instance.PopDialog<BattleOverlay> ();
							RTSPvpNodeData pvpObject = Anvil.BuilderSim.PopulatedPVPNode;
							var generatedBattle = GeneratedBattle.CreatePvp (Anvil.BuilderSim, pvpObject, new OpponentBuilderData (pvpObject.BuilderData), Anvil.BuilderSim.Army.Clone (), 0, true, false);
							Anvil.UxManager.StartBattle (generatedBattle, true, false);
						}, a => {
							UIManager.Instance.PopLoadScreen (0.5f);
							UIManager.Instance.ShowMessageBox (MessageBox.ButtonState.CheckOnly, "No Opponents", "Unable to find new Opponent", null, null);
						});
					}, "Finding new Opponent", 0.5f);
				}
			});
		}
	}

	/// <summary>
	/// Flies the shared star sprite from its start point to star slot index. If a previous flight
	/// is still running, that slot (index - 1) gets its sprite at once and the old tween is
	/// cancelled, so index must be at least 1 then.
	/// </summary>
	private void StarTween(int index, string message) {
		// First enable the popup message as well as the star picture
		VictoryMessageText.gameObject.SetActive (true);
		VictoryMessageText.text = message;
		Star.gameObject.SetActive (true);
		Star.transform.localPosition = new Vector3 (-225.5f, 7f);

		if ( LeanTween.isTweening(Star.gameObject)) {
			// In case stars trigger back to back, we can cancel, advance the index and set up the next animation.
			StarPanel.transform.GetChild (index - 1).GetComponent<Image>().sprite = Star.sprite;
			Star.transform.localPosition = new Vector3 (-225.5f, 7f);
			LeanTween.cancel (Star.gameObject);
		}
		LeanTween.move (Star.gameObject, StarPanel.transform.GetChild (index).transform.position, VictoryStarFlyTime).setEase (LeanTweenType.easeInCirc).setOnComplete (() => {
			StarPanel.transform.GetChild (index).GetComponent<Image>().sprite = Star.sprite;
			// The star and message are hidden only if no newer flight has started since this one.
			if ( !LeanTween.isTweening(Star.gameObject)) {
				Star.gameObject.SetActive (false);
				VictoryMessageText.gameObject.SetActive (false);
			}
			Star.transform.localPosition = new Vector3 (-225.5f, 7f);
		}
		); // Must be less than star callback timer
	}

	/// <summary>
	/// Runs the start command through UxManager. A scouted GW command waits for the server result
	/// keyed by its mKey; any other command starts battle music, sets _battleStarting and refreshes
	/// the god power.
	/// </summary>
	private void StartBattle () {
		Anvil.UxManager.StartBattleCommand (StartBattleCmd, () => {
			if ( StartBattleCmd is StartScoutedGWBattleCommand ) {
				AddStartCommandCallback ( ( ( StartScoutedGWBattleCommand ) StartBattleCmd ).mKey );
			} else {
				this.mBattleMode.StartBattleMusic ();
				_battleStarting = true;
				GodPower.RefreshCooldownStates ();
			}
		});
	}

	/// <summary>
	/// Registers at most one callback per key. A missing or false lock_success shows "Someone else
	/// is already attacking". On success the start command is cleared, which ends scouting, so
	/// UpdateBattleButton afterwards takes the battle branch. Both outcomes start a guild poll.
	/// </summary>
	private void AddStartCommandCallback ( string key ) {
		if ( Anvil.Session.CommandResultCallbacks.ContainsKey ( key ) ) {
			return;
		}

		Anvil.Session.CommandResultCallbacks.Add ( key, ( obj ) => {
			var result = obj as Dictionary<string, object>;
			if ( result != null ) {
				object lock_success_obj;
				bool lock_success = false;
				if (result.TryGetValue ( "lock_success", out lock_success_obj ) ) {
					lock_success = (( bool )lock_success_obj);
				}

				if (!lock_success)
				{
					UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Failed to start Battle!",
					"Someone else is already attacking",
					null, null);
					GuildManagerUX.Instance.InitiatePoll();
				}
				else
				{
					GuildManagerUX.Instance.InitiatePoll();
					Anvil.UxManager.StartBattleCmd = null;
					ScoutingPanel.SetActive ( false );
					SpeedButton.SetActive ( true );
					StarPanel.gameObject.SetActive ( true );
					InstaWinButton.gameObject.SetActive ( false );
					
					mBattleMode.CitizensFlee ();
					
					EVVONEX.UX.RTS.RTSBaseModeUX.StartMusic ( EVVONEX.UX.RTS.MusicState.BattleStart, false );
					UpdateBattleButton ();
				}
			}
		}
		);
	}

	/// <summary>
	/// The star panel appears unless the battle is an AI auto battle; sandbox mode shows it either
	/// way.
	/// </summary>
	public void OnBattleStarted() {
		mBattleMode.OnBattleStart();
		if (!mBattleMode.mBattleSim.GeneratedBattle.IsAIAutoBattle || mBattleMode.mBattleSim.SandboxMode) {
			StarPanel.gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// Stores the game time when the idle-unit countdown ends; Update turns it into the warning
	/// messages.
	/// </summary>
	public void OnBattleEndingDueToIdleUnits ( TimeSpan countdownFinishTime ) {
		mBattleEndTimeDueToIdleUnits = countdownFinishTime;
	}

	/// <summary>
	/// Ignored once a start has gone through, so repeated clicks can't send a second start command.
	/// </summary>
	public void OnBattleClick () {
		if ( _battleStarting ) {
			return;
		}
		StartBattle ();
	}

	/// <summary>
	/// Kills every defender unit at once.
	/// </summary>
	public void OnInstaWinClick () {
		foreach (var unit in mBattleMode.mBattleSim.DefenderUnits) {
			unit.InstaKill();
		}
	}

	/// <summary>
	/// The hand must be built first, because UpdateDeck reads the cards that UpdateCardsInHand puts
	/// into _powerButtons.
	/// </summary>
	private void PopulatePowerButtons () {
		UpdateCardsInHand ();
		UpdateDeck ();
	}

	/// <summary>
	/// Reads the builder army's abilities while scouting, otherwise the sim's attacking army. A
	/// pinned god card goes to the god button and a flare card to Flare, each keeping its list
	/// index as power index. Other cards fill consecutive hand slots and are collected for
	/// DealCards.
	/// </summary>
	private void UpdateCardsInHand () {
		List<BattleCardData> buttons = IsScouting ? Anvil.BuilderSim.Army.BattleAbilities : mBattleMode.mBattleSim.mAttackingArmy.BattleAbilities;
		bool found = false;
		int cardsInHandIndex = 0;
		_cardsToSpread = new List<Transform> ();
		for (int i = 0; i < buttons.Count; i++) {
			BattleCardData data = buttons[ i ];
			if ( data.Card.CardProto.IsPinnedGodCard ) {
				GodPowerCard card = IsScouting ? GodPowerScouting : GodPower;
				BFButton buttonScript = card.GetComponent<BFButton>();
				// A copy of the loop variable, so each click handler keeps its own index rather
				// than the final value of i.
				int index = i;
				card.PowerIndex = index;
				if ( buttonScript != null ) {
					buttonScript.onClick.RemoveAllListeners();
					buttonScript.onClick.AddListener(() => {
						GodButtonClicked( index );
					});
				}
				card.SetupForGodPower( data );
				if ( !IsScouting ) {
					GodPower.RefreshCooldownStates ();
				}
			} else if ( data.Card.CardProto.IsFlareCard ) {

				BFButton buttonScript = Flare.GetComponent<BFButton>();
				int index = i;
				Flare.PowerIndex = index;
				if ( buttonScript != null ) {
					buttonScript.onClick.RemoveAllListeners();
					buttonScript.onClick.AddListener(() => {
						AbilityButtonClicked( index, Flare );
					});
				}
				if ( _powerButtons.ContainsKey( Flare ) ) {
					_powerButtons[ Flare ] = buttons[ i ];
				} else {
					_powerButtons.Add( Flare, buttons[i] );
				}
			} else {
				_cardsToSpread.Add (AddPower (cardsInHandIndex++, i, buttons[ i ], IsScouting));
			}
		}
		if ( IsScouting ) {
			// Scouting pads the hand with empty sockets up to NumberOfCardsInDeck + 1 slots, or 3
			// during FTUE. With 8 deck cards and 5 filled slots, slots 5 to 8 become sockets.
			int start = Anvil.BuilderSim.Army.NumberOfCardsInDeck + 1;

			if ( !Anvil.BuilderSim.QuestManager.IsFTUEComplete ) {
				start = 3;
			}
			for (int i = cardsInHandIndex; i < start; i++) {
				AddPower (i, -1, null, true);
			}
		}
		ConsumableCard.gameObject.SetActive ( found);
		if (!IsScouting) {
			// Side padding tightens from 36 to 5 when there are more than nine abilities, so they
			// fit on the panel.
			int padMaxVal = buttons.Count > 9 ? 5 : 36;
			CardsPanelGroup.padding = new RectOffset(padMaxVal, padMaxVal, 0, 56);
		}
	}

	/// <summary>
	/// Reuses the card object for this slot or creates one, shrinking its preferred width to 60%
	/// when scouting or 70% otherwise with the aspect kept, so 200x300 becomes 120x180 when
	/// scouting. A null ability leaves an empty socket. Returns the card panel transform that
	/// DealCards fans out.
	/// </summary>
	private Transform AddPower ( int buttonIdx, int powerIdx, BattleCardData ability, bool scouting ) {
		GameObject button;
		if (!_cards.TryGetValue(buttonIdx, out button)) {
			button = Instantiate (PlayableCardPrefab);
			button.SetActive (true);
			button.transform.SetParent (scouting ? MiniCardsPanelGroup.transform : CardsPanelGroup.transform, false);

			// Scale it down a tad.
			LayoutElement layout = button.GetComponent<LayoutElement>();
			float ratio = layout.preferredHeight / layout.preferredWidth;
			if (scouting) {
				layout.preferredWidth = layout.preferredWidth * 0.6f;
			} else {
				layout.preferredWidth = layout.preferredWidth * 0.7f;
			}
			layout.preferredHeight = layout.preferredWidth * ratio;

			_cards.Add (buttonIdx, button);
		}
		button.gameObject.SetActive (true);
		PlayableCard card = button.GetComponent<PlayableCard>();
		if (ability != null) {
			// Replays use a fresh instance built from the card; live battles use the player's
			// inventory instance.
			RTSCardInstanceData cardData = new RTSCardInstanceData (ability.Card);
			if ( !Anvil.BattleSim.IsReplay ) {
				cardData = Anvil.BuilderSim.CardManager.GetInstance( ability.CardInventoryIndex);
			}
			card.Setup ( ability.Card.CardProto, cardData, PlayableCard.Mode.Battle );

			card.PowerIndex = powerIdx;
			// Disposable cards hide their mana pip and cost.
			if ( ability.Card.CardProto.IsDisposable ) {
				card.ManaCostPip.SetActive ( false );
				card.Cost.gameObject.SetActive ( false );
			}
			BFButton buttonScript = button.GetComponentInChildren<BFButton>();
			if ( buttonScript != null ) {
				// Old listeners are removed so a reused card never fires the handler of the card
				// it showed before.
				buttonScript.onClick.RemoveAllListeners ();
				buttonScript.onClick.AddListener ( () => {
					AbilityButtonClicked ( powerIdx, card );
				} );
			}
			if ( _powerButtons.ContainsKey ( card ) ) {
				_powerButtons[ card ] = ability;
			} else {
				_powerButtons.Add ( card, ability );
			}
			if (!IsScouting) {
				card.RefreshCooldownStates();
			}
		} else {
			card.SetMode (PlayableCard.Mode.SocketOnly );
		}

		return card.CardPanel.transform;
	}

	/// <summary>
	/// Deselects through the battle mode, removes card, god and consumable highlights, unbumps
	/// Flare, clears the grid cell states and blanks the selected-card title.
	/// </summary>
	public void ClearAbilitySelection ( bool updateGrid = true ) {
		mBattleMode.SetSelectedCard ( -1, updateGrid );
		// Need to clear all highlighted cards
		foreach ( var kv in _powerButtons ) {
			if ( kv.Key != Flare ) {
				kv.Key.HighlightButton ( false );
			}
		}
		GodPower.HighlightButton ( false );
        Flare.Bump ( false );
		ConsumableCard.HighlightButton ( false );
		
		mBattleMode.TerrainVisual.Grid.ClearCellStates ();

		if (SpellTitle != null) {
			SpellTitle.text = string.Empty;
		}
		if (SpellSubtitle != null) {
			SpellSubtitle.text = string.Empty;
		}
	}

	/// <summary>
	/// Ignored in replays; while scouting it opens the deck editor. Clicking the selected card
	/// deselects it. Persistent abilities are cleared and left unselected. InvokeOnClick cards fire
	/// at once with no grid update; others are highlighted, or bumped for Flare, and show their
	/// name and hint.
	/// </summary>
	private void AbilityButtonClicked ( int buttonIdx, PlayableCard card ) {
		if (mBattleMode.mBattleSim.IsReplay) {
			return;
		}
		if (IsScouting) {
			OnClickEditDeck ();
			return;
		}
		int currentSelectedAbility = mBattleMode.SelectedCardIndex;

		if ( currentSelectedAbility != buttonIdx ) {
			ClearAbilitySelection ();
			BattleCardData data = _powerButtons[ card ];
			if ( data.Ability.Proto.IsPersistant ) {
				// Could get multiple callbacks
				return;
			}
			bool invokeOnClick = data.Ability.ProtoCard.InvokeOnClick;
			mBattleMode.SetSelectedCard ( buttonIdx, !invokeOnClick );
			if (invokeOnClick) {
				mBattleMode.InvokeSelectedCard ();
			}
			if ( !invokeOnClick ) {
				if ( card == Flare ) {
					card.Bump ( true );
				} else {
					card.HighlightButton ( true );
				}
				ProtoCardUX cardUX = ( ProtoCardUX ) data.Ability.ProtoCard.UxId.Proto;
				ShowSelectedCardText ( cardUX.FriendlyName, cardUX.FriendlyHint );
			}
		} else {
			ClearAbilitySelection ();
		}
		BFAudioManager.PlaySound("ui_button_default"); // play after in case invocation cases the battle to end (which plays a victory sound.)
	}

	/// <summary>
	/// Works like AbilityButtonClicked, but the ability data always comes from the first entry of
	/// the attacking army's abilities, not from the clicked index.
	/// </summary>
	private void GodButtonClicked (int buttonIdx) {
		if (mBattleMode.mBattleSim.IsReplay) {
			return;
		}
		if (IsScouting) {
			OnClickEditDeck ();
			return;
		}
		int currentSelectedAbility = mBattleMode.SelectedCardIndex;

		if (currentSelectedAbility != buttonIdx) {
			ClearAbilitySelection ();
			BattleCardData data = Anvil.BattleSim.AttackingArmy.BattleAbilities[0];
			if (data.Ability.Proto.IsPersistant) {
				// Could get multiple callbacks
				return;
			}
			bool invokeOnClick = data.Ability.ProtoCard.InvokeOnClick;
			mBattleMode.SetSelectedCard ( buttonIdx, !invokeOnClick );
			if (invokeOnClick) {
				mBattleMode.InvokeSelectedCard ();
			}
			if ( !invokeOnClick ) {
				GodPower.HighlightButton ( true);
				ProtoCardUX cardUX = ( ProtoCardUX ) data.Ability.ProtoCard.UxId.Proto;
				ShowSelectedCardText ( cardUX.FriendlyName, cardUX.FriendlyHint );
			}
		} else {
			ClearAbilitySelection ();
		}
		BFAudioManager.PlaySound ("ui_button_default"); // play after in case invocation cases the battle to end (which plays a victory sound.)
	}

	public void OnClickEditDeck () {
		UIManager.Instance.PushDialog<CardCollectionDialog> (new CardCollectionDialog.SetupData {
			Mode = CardCollectionDialog.Mode.EditDeck,
		});
	}

	/// <summary>
	/// Either label may be null; each one present is shown with its text.
	/// </summary>
	public void ShowSelectedCardText (string text, string hintText) {
		if (SpellTitle != null) {
			SpellTitle.gameObject.SetActive ( true );
			SpellTitle.text = text;
		}
		if (SpellSubtitle != null) {
			SpellSubtitle.gameObject.SetActive ( true );
			SpellSubtitle.text = hintText;
		}
	}

	/// <summary>
	/// The check covers the delayed auto-play from SetupForReplay firing after the overlay was
	/// popped. Each call flips between play and pause.
	/// </summary>
	private void OnReplayPlayClick () {
		if (!UIManager.Instance.IsDialogOnStack<BattleOverlay>()) {
			return;
		}
		RTSBattleSim battleSim = mBattleMode.mBattleSim;
		if (!battleSim.IsReplay) {
			BFDebug.Assert("Tried to use a replay control while not in a replay");
			return;
		}
		mReplayIsPlaying = !mReplayIsPlaying;
		PlayButton.SetActive ( true );
		if (mReplayIsPlaying) {
			OnReplayPlay ();
		} else {
			OnReplayPause ();
		}
	}

	/// <summary>
	/// Resuming resets the time scale to 1, so a speed chosen before pausing is not kept.
	/// </summary>
	private void OnReplayPlay () {
		Play.SetActive ( false );
		Pause.SetActive ( true );
		Anvil.ReplayIsPaused = false;
		Anvil.BaseTimeScale = 1f;
	}

	/// <summary>
	/// Pausing sets both the replay pause flag and a time scale of 0.
	/// </summary>
	private void OnReplayPause () {
		Play.SetActive ( true );
		Pause.SetActive ( false );
		Anvil.ReplayIsPaused = true;
		Anvil.BaseTimeScale = 0f;
	}
}
