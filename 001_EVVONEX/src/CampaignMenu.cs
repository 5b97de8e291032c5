/*
 * Builds the campaign selection dialog and launches battles from it. Setup creates a
 * CampaignButton for each campaign that is visible and allowed for the current god, and remembers
 * a campaign reported by IsUnlockedCampaign. It also configures the PvP button and its cost. On
 * the first Show, the scroll view glides to the remembered button and then plays its unlock
 * animation. OnFindMatchClick starts a PvP battle against a cached or freshly requested opponent
 * once the first-time flow is complete, and starts the tutorial PvE battle before that.
 */
using System;
using EVVONEX.Anvil;
using EVVONEX.Core.Localization;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Server;
using EVVONEX.UX.RTS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CampaignMenu : DialogBase
{
	public GameObject CampaignSlotPrefab;

	public Transform CampaignParent;

	public ScrollRect CampaignScrollRect;

	[Header("PvP")]
	public CampaignButton PvPButton;

	public Image PVPCostResourceImage;

	public TextMeshProUGUI PVPCostText;

	public BFButton PVPButton;

	private bool _pvpUnlocked;

	private RTSBuildModeUX mBuildMode;

	/// <summary>
	/// Set in Setup to the last visible campaign reported by IsUnlockedCampaign; Show uses it to
	/// scroll and animate.
	/// </summary>
	private CampaignButton _unlockedCampaignButton;

	public override void Setup(object setupData, Action callback)
	{
		mBuildMode = (RTSBuildModeUX)Anvil.ActiveUX;
		ProtoCampaign protoObject = null;
		var protoInstances = RTSData.LoadedData.GetProtoInstances<ProtoCampaign>();
		float fadeinOffset = 0.12f;
		for (int i = 0; i < protoInstances.Count; i++)
		{
			protoObject = (ProtoCampaign)protoInstances[i];

			bool visible = protoObject.visible;
			
			// A campaign tied to a god is hidden unless the player's current god has exactly that
			// name.
			if(!string.IsNullOrEmpty(protoObject.requiredGod) && Anvil.BuilderSim.GetCurrentGodName() != protoObject.requiredGod)
			{
				visible = false;
			}

			if (visible)
			{
				GameObject gameObject = UnityEngine.Object.Instantiate(CampaignSlotPrefab);
				gameObject.transform.SetParent(CampaignParent);
				CampaignButton component = gameObject.GetComponent<CampaignButton>();
				if (component != null)
				{
					// The prefix += staggers the fade-ins: the first visible slot gets 0.24, the
					// next 0.36, and so on.
					component.Setup(protoObject, fadeinOffset += 0.12f);
				}

				component.name = $"CampaignSlot_{i + 1}";

				if (Anvil.BuilderSim.IsUnlockedCampaign(protoObject))
				{
					_unlockedCampaignButton = component;
					// Records the celebration state for this campaign through a builder command,
					// but only when the command reports that it can execute.
					UpdateCampaignCelebrationCommand updateCampaignCelebrationCommand = new UpdateCampaignCelebrationCommand(protoObject.Id, 2); // 2 - shown
					if (updateCampaignCelebrationCommand.CanExecute(Anvil.BuilderSim, null))
					{
						Anvil.UxManager.ProcessBuilderCommand(updateCampaignCelebrationCommand);
					}
				}
			}
		}
		ProtoPropertyBag protoObject2 = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("player_rank_requirements");

		// PvP opens once the player level reaches pvp_rank_req. It is also treated as open while
		// the first-time flow is incomplete, which keeps the button interactable.
		if (Anvil.BuilderSim.GetPlayerLevel() >= protoObject2.GetInt("pvp_rank_req"))
		{
			_pvpUnlocked = true;
		}

		if (!Anvil.BuilderSim.QuestManager.IsFTUEComplete)
		{
			_pvpUnlocked = true;
		}
		

		if (!_pvpUnlocked)
		{
			PvPButton.lockedStuff.gameObject.SetActive(true);
			PVPCostText.gameObject.SetActive(false);
			PVPButton.interactable = false;
			PvPButton.ProgressLabel.text = $"LOCKED! Player Level {protoObject2.GetInt("pvp_rank_req")} Required";
		}

		ProtoPlayerRank playerRankForXp = RTSData.LoadedData.GetPlayerRankForXp(mBuildMode.mBuilderSim.PlayerXp);
		PVPCostResourceImage.sprite = UIManager.GetHackSpriteByName(UIManager.GetResourceIconName(playerRankForXp.AttackResource));
		PVPCostText.text = playerRankForXp.AttackCost.ToString();
		// The cost is white only when PvP is unlocked and the cost is strictly below the stock. A
		// cost of 100 with 100 held shows red.
		PVPCostText.color = _pvpUnlocked && playerRankForXp.AttackCost < Anvil.BuilderSim.GetResourceAmount(playerRankForXp.AttackResource)
			? Color.white
			: UIManager.Instance.RedButton;
		
		PvPButton.FadeIn.Show(false, 0.12f);
		// SetLocked hides the label when locked, and the next line reverses that. The label
		// therefore shows only when PvP is locked, carrying the level requirement text.
		PvPButton.SetLocked(!_pvpUnlocked);
		PvPButton.ProgressLabel.gameObject.SetActive(!_pvpUnlocked);
		
		callback?.Invoke();
	}

	private void ScrollToUnlockedCampaign()
	{
		// Tweens the horizontal scroll from its current position to the button's target x over one
		// second, then starts the button's unlock animation.
		LeanTween.value(CampaignScrollRect.gameObject, CampaignScrollRect.horizontalNormalizedPosition,
			CampaignScrollRect.GetTargetNormalizedPosition(_unlockedCampaignButton.GetComponent<RectTransform>()).x,
			1f).setEase(LeanTweenType.easeInOutCirc).setOnUpdate((float e) =>
		{
			CampaignScrollRect.horizontalNormalizedPosition = e;
		}).setOnComplete(() =>
		{
			_unlockedCampaignButton.AnimateUnlock();
		});
	}

	public void OnFindMatchClick(bool WarningCheck = true)
	{
		// Before the first-time flow is complete, the method skips the PvP path and starts the
		// scripted PvE battle on the FTUE map.
		if (Anvil.BuilderSim.QuestManager.IsFTUEComplete)
		{
			if (!_pvpUnlocked)
			{
				return;
			}

			// Without a session ID the click does nothing.
			if (string.IsNullOrEmpty(Anvil.Session.SessionID))
			{
				return;
			}

			UIManager.Instance.PushLoadScreenWithCallback(delegate
			{
				// A cached opponent is reused until AutomaticPVPRefreshTime plus BattleRefreshTime
				// has passed. A null node or an expired cache requests a new opponent from the
				// session.
				if (Anvil.BuilderSim.PopulatedPVPNode == null || Anvil.BuilderSim.AutomaticPVPRefreshTime + RTSData.ProtoGlobals.BattleRefreshTime < Anvil.BuilderSim.Now)
				{
					Anvil.Session.GetPVPOpponent(delegate(Response _)
					{
						// The success callback still checks the node; if it is null, the load
						// screen is closed and a message is shown instead of a battle.
						if (Anvil.BuilderSim.PopulatedPVPNode == null)
						{
							UIManager.Instance.PopLoadScreen();
							UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "No Opponents", "Unable to find new Opponent, please try again later");
						}
						else
						{
							UIManager.Instance.PopDialog<BuilderOverlay>();
							RTSPvpNodeData populatedPVPNode = Anvil.BuilderSim.PopulatedPVPNode;
							Anvil.UxManager.StartBattle(GeneratedBattle.CreatePvp(mBuildMode.mBuilderSim, populatedPVPNode, new OpponentBuilderData(populatedPVPNode.BuilderData), Anvil.BuilderSim.Army.Clone()));
						}
					}, delegate (Response _)
					{
						UIManager.Instance.PopLoadScreen();
						UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "No Opponents", "Unable to find new Opponent");
					});
				}
				else
				{
					UIManager.Instance.PopDialog<BuilderOverlay>();
					RTSPvpNodeData populatedPVPNode2 = Anvil.BuilderSim.PopulatedPVPNode;
					Anvil.UxManager.StartBattle(GeneratedBattle.CreatePvp(mBuildMode.mBuilderSim, populatedPVPNode2, new OpponentBuilderData(populatedPVPNode2.BuilderData), Anvil.BuilderSim.Army.Clone()));
				}
			}, "Loading Battle", 0.5f);
			return;
		}
		RTSBuilderSim builderSim = Anvil.BuilderSim;
		UIManager.Instance.PopDialog<BuilderOverlay>();
		ProtoMap protoObject = RTSData.LoadedData.GetProtoObject<ProtoMap>(builderSim.QuestManager.FTUEBattleMap);
		// The opponent is built from the map with two fresh Random instances, and the player's
		// army is passed as is, without Clone.
		GeneratedBattle battle = GeneratedBattle.CreatePve(builderSim, OpponentBuilderData.CreateFromSim(RTSBuilderSim.CreateBuilderFromMap(protoObject, new EVVONEX.Core.Random(), new EVVONEX.Core.Random())), builderSim.Army, builderSim.QuestManager.IsFTUEComplete);
		Anvil.UxManager.StartBattle(battle);
	}

	private void OnGetPVPOpponentFailure(EVVONEX.Session.Error error)
	{
		UIManager.Instance.PopLoadScreen();
		UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Failed Finding Opponent", "Couldn't find a valid opponent, try again later");
	}

    private bool initial = true;
	public override void Show()
	{
		// Captured before base.Show, so the scroll-and-unlock animation runs only when the dialog
		// was not shown before.
		bool alreadyShown = ShownBefore;
		base.Show();

        // Only the first Show closes the load screen.
        if (this.initial)
        {
            UIManager.Instance.PopLoadScreen();
            this.initial = false;
        }

        RTSBaseModeUX.UseRoomAmbientSounds = true;
		// Starts the ambient loop only when none is playing, so reopening the dialog does not
		// stack loops.
		if (RTSBaseModeUX.mRoomAmbientSound == null)
		{
			RTSBaseModeUX.mRoomAmbientSound = BFAudioManager.PlaySound("ambient_loop_odyssey");
		}

		if (!alreadyShown && _unlockedCampaignButton != null)
		{
			ScrollToUnlockedCampaign();
		}
	}

	public override void OnExitButtonClicked()
	{
		UIManager.Instance.PopDialog(this);
		// Turns the room ambience off and switches the music back to the builder state.
		RTSBaseModeUX.UseRoomAmbientSounds = false;
		RTSBaseModeUX.StartMusic(MusicState.Builder);
	}
}
