/*
 * Shows the post-battle results screen, with the victory or defeat frame, stars, rolling resource
 * counters, the XP bar, trophies, card rewards and guild war points, and then handles the buttons
 * that leave the battle, replay or share it. Setup reads the battle data and fills the static
 * parts. OnFocused then either pushes a chest reward dialog first or calls PlayIn straight away.
 * PlayIn drives PlayRewards, which schedules tweens, rolls and timed sounds and chains into
 * AnimateXpBar and AnimateCollectedCards. The reward card list, the shared counter sound and the
 * flags below are shared across these steps.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using EVVONEX.Anvil;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using EVVONEX.UX.RTS;
using EVVONEX.Core.Localization;
using System.Diagnostics;

public class BattleResultsDialog : DialogBaseWorld {

	public BFFader ContentsFader;
	public BFFader ButtonsFader;
	public RectTransform BgRectTransform;

	public GameObject VictoryFrame;
	public GameObject DefeatFrame;

	public BF3DSlam VictorySlam;

	public TextMeshProUGUI CompletionTime;
	public Image[] VictoryStars;
	public TextRoll GoldAwarded;
	public TextRoll WoodAwarded;
	public TextRoll TrophiesAwarded;
	public TextRoll XPAwarded;
	public TextRoll DestructionPercent;
	public TextMeshProUGUI PlayerRank;
	public Slider XPProgressSlider;
	public GameObject NonGuildWarsPanel;
	public GameObject GuildWarsPanel;
	public TextMeshProUGUI GuildWarText;
	public HorizontalLayoutGroup CardRewardsRow1;
	public ContentSizeFitter CardRewardsRow1Fitter;
	public HorizontalLayoutGroup CardRewardsRow2;
	public TextMeshProUGUI NoRewardsText;
	public GameObject CardRewardPrefab;
	public BFButton ShareButton;
	public BFButton ThankButton;
	public BFButton ContinueButton;
	public TextMeshProUGUI ThankText;
	public PlayableCard FriendCard;

	AudioObject mXpRewardCounterAudioObject;
	/// <summary>
	/// One looping counter sound shared by the gold and wood rolls. Whichever scale-in finishes
	/// first creates it, and it is faded once both rolls are finished or in Cleanup.
	/// </summary>
	AudioObject mResourceRewardCounterAudioObject;

	/// <summary>
	/// Result of the battle, taken from Setup's data and read by every later step.
	/// </summary>
	BattleCompletedEvent _battleData;
	bool _playedMusic;
	/// <summary>
	/// Timers owned by this dialog. They are ticked in Update and used for the card stamp sounds.
	/// </summary>
	UXTimerManager mTimers = new UXTimerManager();

	/// <summary>
	/// Remembered so that OnResultDialogClicked can tell the builder the battle belonged to a guild
	/// war.
	/// </summary>
	bool _wasGW;
	/// <summary>
	/// Set once a chest reward dialog has been pushed, so the next focus plays the intro instead.
	/// </summary>
	bool _shownCards;
	/// <summary>
	/// Set by PlayRewards so that later focus events do not replay the intro.
	/// </summary>
	bool _animated;

	#region Rewards Display

	/// <summary>
	/// Card rewards gathered from the claimed loot. It is filled only while empty, so whichever of
	/// OnFocused or PlayRewards runs first fills it and the other does not add duplicates.
	/// </summary>
	List<RandomItemResult> _collectedCards = new List<RandomItemResult> ();

	#endregion

	/// <summary>
	/// Must run before Show and focus. It sets button availability, picks the victory or defeat
	/// frame (neither for a replay), hides the background until PlayIn expands it, and fills the
	/// guild war text, then calls the callback if one was given.
	/// </summary>
	public override void Setup(object setupData, System.Action callback)
	{
		_battleData = setupData as BattleCompletedEvent;
		_shownCards = false;

		GeneratedBattle gb = Anvil.BattleSim.GeneratedBattle;

		if (!Anvil.BuilderSim.QuestManager.IsFTUEComplete || Anvil.BattleSim.IsReplay)
			ShareButton.gameObject.SetActive (false);

		//only give thanks if it is a valid card
		RTSBattleSim battleSim = Anvil.BattleSim;
		// Thanking is offered only when the attacking army carried a friend card.
		if (battleSim.AttackingArmy.FriendCardRef.IsNotNull) { //valid card ref
			FriendCard.SetupForShared (Anvil.BattleSim.AttackingArmy.FriendCardRef,Anvil.BattleSim.AttackingArmy.FriendCardBFID);
			ThankButton.SetAvailable (true);
			RTSCardInstanceData rcid = new RTSCardInstanceData (Anvil.BattleSim.AttackingArmy.FriendCardRef);
		} else
			ThankButton.SetAvailable (false);

		if (!Anvil.BuilderSim.QuestManager.IsFTUEComplete) {
			ContinueButton.gameObject.SetActive (false);

		}
		VictoryFrame.SetActive (_battleData.Victorious && !Anvil.BattleSim.IsReplay);
		DefeatFrame.SetActive (!_battleData.Victorious && !Anvil.BattleSim.IsReplay);

		NoRewardsText.gameObject.SetActive (false);

		ShareButton.SetAvailable (Anvil.Session != null && Anvil.Session.SessionID != null);

		// Hidden here and turned back on by the first tween update in PlayIn, so it does not show
		// at full size first.
		BgRectTransform.gameObject.SetActive ( false );

		_wasGW = gb.IsGW;
		if (_wasGW) {
			NonGuildWarsPanel.SetActive (false);
			GuildWarsPanel.SetActive (true);

			GuildWarNode node = GuildWarManagerUX.Instance.CurrentGuildWar.Nodes [gb.ProtoGWNodeId];
			FixedPointNumber multiplier = FixedPointNumber.One;
			bool capturedNode = false;
			// Our side in the war: 0 if the first team is the current guild, otherwise 1. It
			// indexes the flag and team point arrays below.
			int index = GuildWarManagerUX.Instance.CurrentGuildWar.Teams[0].GID == GuildManagerUX.Instance.CurrentGuild.GID ? 0 : 1;


			// The multiplier changes only when exactly one of the two flags is placed. It uses the
			// positive effect if that flag is on our side and the negative one otherwise. With no
			// flags or both flags it stays at one.
			if (node.FlagPlaced [0] || node.FlagPlaced [1]) {
				//check if only one flag is placed.
				if (!node.FlagPlaced [0] || !node.FlagPlaced [1]) {
					//check if it is placed for my guild or against me.
					ProtoGuildWar protoGW = (ProtoGuildWar)GuildWarManagerUX.Instance.CurrentGuildWar.GuildWarProtoId.Proto;
					multiplier = node.FlagPlaced[index] ? protoGW.RallyFlagPositiveEffect : protoGW.RallyFlagNegativeEffect;
				}
			}

			// The node counts as conquered if our guild was its last conqueror or our team points
			// have reached the stars needed to capture it.
			if (node.LastConquerorGID == GuildManagerUX.Instance.CurrentGuild.GID || node.TeamPoints [index] >= ((ProtoGuildWar.ProtoGuildWarNode)node.ProtoID.Proto).StarsNeededToCapture) {
				capturedNode = true;
			}

			// Earned victory points times the flag multiplier, with one half added before
			// conversion to an int. For example, 3 points times 1.5 is 4.5, and adding one half
			// gives 5.0.
			GuildWarText.text = string.Format ("{0} Points towards guild node won.{1}", ((_battleData.BattleSummary.EarnedVictoryPoints * multiplier) + FixedPointNumber.OneHalf).ToInt () , (capturedNode? " Node conquered!" : string.Empty));
		}

		if (callback != null)
			callback ();
	}

	/// <summary>
	/// Sends the thank-you for the friend card. The button is disabled and relabelled only if the
	/// command can execute.
	/// </summary>
	public void ClickThank()
	{
		SendThankYouCommand sendThankCommand = new SendThankYouCommand(Anvil.BuilderSim.Army.FriendCardBFID);
		if (sendThankCommand.CanExecute(Anvil.BuilderSim, null)) {
			Anvil.UxManager.ProcessBuilderCommand(sendThankCommand);
			ThankButton.SetAvailable (false);
			ThankText.text = "Thanks Sent";
			RTSCardInstanceData rcid = new RTSCardInstanceData (Anvil.BattleSim.AttackingArmy.FriendCardRef);

		}
	}

	/// <summary>
	/// Grows the background height from 260 to 502 over half a second with an overshooting ease. It
	/// then fades in the contents and starts every reward animation.
	/// </summary>
	void PlayIn()
    {

        float width = BgRectTransform.sizeDelta.x;
		LeanTween.value(BgRectTransform.gameObject, (Vector2 v) =>
		{
			if (!BgRectTransform.gameObject.activeInHierarchy)
				BgRectTransform.gameObject.SetActive (true);
			BgRectTransform.sizeDelta = v;
		}, new Vector2(width,260.0f), new Vector2(width, 502.0f), 0.5f).setEase(LeanTweenType.easeOutBack);

		ContentsFader.Show (true);

		PlayRewards ();
	}

	void OnXpRewardRollComplete()
	{
		// Called by both the XP and destruction rolls, so the sound fades only after the second of
		// them reports finished.
		if (XPAwarded.Finished && DestructionPercent.Finished) // Both XP and Destruction Percent are tied to the same sound.
		{
			if (mXpRewardCounterAudioObject != null)
			{
				mXpRewardCounterAudioObject.FadeOut(0.5f);
			}
		}
	}

	void OnResourceRewardRollComplete()
	{
		// Called by both the gold and wood rolls, so the shared loop fades only once both are
		// finished.
		if (GoldAwarded.Finished && WoodAwarded.Finished) // Both Gold and Wood are tied to the same sound.
		{
			if (mResourceRewardCounterAudioObject != null)
			{
				mResourceRewardCounterAudioObject.FadeOut(0.5f);
			}
		}
	}

	/// <summary>
	/// Fills the results and schedules their animations. The stars, XP bar and XP roll run on
	/// victory only. The destruction, gold and wood rolls, trophies and cards run for both results.
	/// </summary>
	void PlayRewards()
	{
		_animated = true;
		GeneratedBattle generatedBattle = Anvil.BattleSim.GeneratedBattle;
		//calculate claimed resources
		RaidableResources claimedResources = RTSBuilderSim.CalculateClaimedResources (_battleData.GeneratedBattle, _battleData.BattleSummary);

		int xp = Anvil.BuilderSim.PlayerXp;
		ProtoPlayerRank currentRank = RTSData.LoadedData.GetPlayerRankForXp (xp);
		float rankValue = UIHelpers.GetRankSliderValue (Anvil.BuilderSim, Anvil.BuilderSim.PlayerXp);

		int newXp = (xp + _battleData.BattleSummary.XpEarned.ToInt ());
		ProtoPlayerRank newRank = RTSData.LoadedData.GetPlayerRankForXp (newXp);
		// A rank-up is detected by comparing the rank levels for the XP before and after this
		// battle's earned XP is added.
		bool isNewRank = newRank.Level > currentRank.Level;

		PlayerRank.text = "Lvl. " + currentRank.Level.ToString ();
        
        // On a rank-up the bar starts empty, and AnimateXpBar then fills it toward the new rank's
        // value.
        if (isNewRank) {
			rankValue = 0.0f;
		}//will animate later in animate xp bar
		XPProgressSlider.value = rankValue;// let's animate this later

        XPAwarded.ResourceValue.text = xp.ToString();


		if (_battleData.Victorious) {
			BFAudioManager.PlaySound (ProtoClientSounds.ui_rewards_banner_drop_victory);
			int numStars = _battleData.BattleSummary.EarnedVictoryPoints;
			VictorySlam.Show ();
			DebugUtils.Assert (numStars <= VictoryStars.Length);

			// Star i is stamped at 0.65 + 0.35 × i seconds. For three stars that is 0.65, 1.0 and
			// 1.35, and each stamp lasts 0.35 seconds, so consecutive stamps overlap.
			float delayStampBase = 0.65f; // Delay before first star is stampt
			float delayStar = 0.35f; // Delay between stamping each star. (Overlap with stampting itself)
			float stampTime = 0.35f; // Time stamping takes

			// Also bounded by the array length, so more earned points than star images cannot
			// index past the end.
			for (int i = 0; i < numStars && i < VictoryStars.Length; ++i) {
				Image victoryStar = VictoryStars [i];
				victoryStar.rectTransform.localScale = Vector3.zero;
				LeanTween.value (victoryStar.gameObject, (Vector3 v) => {
					if (!victoryStar.gameObject.activeInHierarchy) {
						victoryStar.gameObject.SetActive (true);
					}
					victoryStar.rectTransform.localScale = v;
				}, Vector3.zero, Vector3.one, stampTime).setDelay (delayStampBase + delayStar * i).setEase (LeanTweenType.easeOutBack);

				// Stamp Sound.
				Anvil.ActiveUX.mTimers.DelayedCall (delayStampBase + delayStar  * i, timer3 => 
				{
                    // Scheduled on the active UX's timers with the same delay as the star's scale
                    // tween, so the sound lands with the stamp.
                    BFAudioManager.PlaySound(ProtoClientSounds.ui_rewards_stamp_star);
                });
			}

			// Time left on the battle clock: the battle's full duration minus the time the fight
			// took. For example, 180 − 95 gives 85.
			int duration = generatedBattle.BattleDuration - _battleData.BattleSummary.Duration;
			CompletionTime.text = UIHelpers.GetTimeRemaining (duration);
			WoodAwarded.ResourceValue.text = string.Format ("+{0}", claimedResources.Wood);


			float newRankValue = UIHelpers.GetRankSliderValue (Anvil.BuilderSim, newXp);
			// Starts after one second, which matches the delayed XP roll below.
			AnimateXpBar (rankValue, newRankValue, 1.0f);

			XPAwarded.gameObject.SetActive ( false );
			LeanTween.delayedCall( 1.0f, () => {
				XPAwarded.gameObject.SetActive ( true );
				XPAwarded.StartRoll ( 0, (int)Mathf.Round( _battleData.BattleSummary.XpEarned.ToFloat() ), OnXpRewardRollComplete );
			} );

		} else {
			for (int i = 0; i < VictoryStars.Length; ++i) {
				VictoryStars [i].gameObject.SetActive (false);
			}
			ButtonsFader.Show (true);
			CompletionTime.text = "0:00";
			XPAwarded.gameObject.SetActive ( false );
			BFAudioManager.PlaySound (ProtoClientSounds.ui_rewards_banner_drop_defeat);
		}

		// Damage percent scaled by 100 and rolled from zero. It shares the XP completion callback,
		// and through it the XP sound.
		DestructionPercent.StartRoll ( 0, (_battleData.BattleSummary.DamagePercent * 100).ToInt(), OnXpRewardRollComplete );
        GoldAwarded.transform.localScale = Vector3.zero;
        // Gold scales in after 0.1 seconds and wood after 0.35. Each starts its roll only when its
        // scale-in ends.
        LeanTween.scale(GoldAwarded.transform.gameObject, Vector3.one, 0.25f).setDelay(0.1f).setEase(LeanTweenType.easeInOutBack).setOnComplete(() =>
        {
            if (mResourceRewardCounterAudioObject == null)
            {
                mResourceRewardCounterAudioObject = BFAudioManager.PlaySound(ProtoClientSounds.ui_rewards_counter_loop_xp);
            }
            GoldAwarded.StartRoll(0, Anvil.BattleSim.ResourcesStolenByAttacker.Gold.ToInt(), OnResourceRewardRollComplete);
        });

        WoodAwarded.transform.localScale = Vector3.zero;
        LeanTween.scale(WoodAwarded.transform.gameObject, Vector3.one, 0.25f).setDelay(0.35f).setEase(LeanTweenType.easeInOutBack).setOnComplete(() =>
        {
            if (mResourceRewardCounterAudioObject == null)
            {
                mResourceRewardCounterAudioObject = BFAudioManager.PlaySound(ProtoClientSounds.ui_rewards_counter_loop_xp);
            }
            WoodAwarded.StartRoll(0, Anvil.BattleSim.ResourcesStolenByAttacker.Wood.ToInt(), OnResourceRewardRollComplete);
        });

		SetupTrophies (_battleData.BattleSummary, generatedBattle.OpponentData);

		//show card rewards
		if (_collectedCards.Count == 0) {
			// Keeps only the card-type items from each claimed loot id that exists in the battle's
			// loot map.
			for (int n = 0; n < Anvil.BattleSim.ClaimedLootIds.Count; n++) {
				int lootId = Anvil.BattleSim.ClaimedLootIds [n];
				List<RandomItemResult> loot;
				if (_battleData.GeneratedBattle.LootMap.TryGetValue (lootId, out loot)) {
					for (int j = 0; j < loot.Count; j++) {
						if (loot [j].Type == ProtoRandomItem.ItemType.card)
							_collectedCards.Add (loot [j]);
					}
				}
			}
		}

		AddCollectedCards ();


		// Cards start slamming after 0.3 seconds per earned victory point, so they follow the star
		// stamps.
		LeanTween.delayedCall (_battleData.BattleSummary.EarnedVictoryPoints * 0.3f, AnimateCollectedCards);
	}
	/// <summary>
	/// Tweens the slider from start to end over one second after the given delay. On completion it
	/// applies pending XP, updates the level text and decides whether to stop or to run another
	/// pass.
	/// </summary>
	void AnimateXpBar(float start, float end, float delay)
	{
		LeanTween.value(XPProgressSlider.gameObject, (float f) => {
			XPProgressSlider.value = f;

		}, start, end, 1f).setDelay(delay).setEase (LeanTweenType.easeOutQuart).setOnComplete (() => {
			// Any XP still pending is consumed through a builder command before the rank is read
			// again.
			if (Anvil.BuilderSim.XPGained > 0) {

				//apply XP
				ConsumePlayerXPCommand cppExpCommand = new ConsumePlayerXPCommand();
				if (cppExpCommand.CanExecute(Anvil.BuilderSim, null)) {
					Anvil.UxManager.ProcessBuilderCommand(cppExpCommand);
				}

				//will the XP Drop for the next rank
				ProtoPlayerRank newRank = RTSData.LoadedData.GetPlayerRankForXp (Anvil.BuilderSim.PlayerXp);
				// If the rank for the current XP equals the next rank for that XP, the buttons are
				// shown and the chain ends here, leaving the level text unchanged.
				if (newRank == RTSData.LoadedData.GetNextPlayerRankForXp (Anvil.BuilderSim.PlayerXp)) {
					//show our reward buttons
					ButtonsFader.Show (true);
					return;
				}

				PlayerRank.text = "Lvl. " + newRank.Level;
			}

			//let's determine if we should stop or repeat
			if (XPProgressSlider.value == 1.0f) {
				//is there another Rank?
				ProtoPlayerRank next =  RTSData.LoadedData.GetNextPlayerRankForXp(Anvil.BuilderSim.PlayerXp);
				if (next == null) {
					ButtonsFader.Show (true);
				} else {
					float newRankValue = UIHelpers.GetRankSliderValue (Anvil.BuilderSim, Anvil.BuilderSim.PlayerXp);
					AnimateXpBar (0.0f, newRankValue, 0.0f);
				}
			} else {
				ButtonsFader.Show (true);
			}
		});

	}

	/// <summary>
	/// The trophy change comes from the opponent data and the damage percent. Positive values get a
	/// plus sign, while zero and negative values print as they are, for example +12, 0 or -8.
	/// </summary>
	void SetupTrophies( BattleSummary summary, OpponentBuilderData obd )
	{

		// A defender id of -1 means no defender, and then the trophy row is hidden.
		if ( summary.Defender.BFID != -1)
		{
			int delta = obd.GetAttackerTrophyDelta(_battleData.BattleSummary.DamagePercent);
			TrophiesAwarded.ResourceValue.text = ( delta > 0? "+" : string.Empty ) + delta;
		}
		else
		{
			TrophiesAwarded.transform.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Cancels all LeanTween tweens, not only this dialog's, and fades any counter sound still
	/// playing.
	/// </summary>
	public override void Cleanup()
	{
		base.Cleanup();

		LeanTween.cancelAll (false);

		if (mXpRewardCounterAudioObject != null)
		{
			mXpRewardCounterAudioObject.FadeOut(0.5f);
		}

		if (mResourceRewardCounterAudioObject != null)
		{
			mResourceRewardCounterAudioObject.FadeOut(0.5f);
		}
	}

	/// <summary>
	/// Shares the most recent attack record, and only if the record manager exists and still holds
	/// that record. The share button is disabled once the share dialog calls back.
	/// </summary>
	public void OnClickShareReplay()
	{
		AttackRecordManager arm = Anvil.BuilderSim.AttackRecordManager;
		if (arm != null && arm.AttackRecords.ContainsKey (arm.LastRecordCreated)) {
			UIManager.Instance.PushDialog<ShareDialog> (new ShareDialog.SetupData () {
				type = ShareDialog.ShareEventType.BattleShare,
				attackRecord = arm.AttackRecords [arm.LastRecordCreated],
				callback = () => {
					ShareButton.SetAvailable (false);
				}
			}, null);
		}
	}

	public override void Show()
	{
		base.Show ();
		// Hides parts of the battle overlay behind this dialog, or asserts if there is no active
		// UX or overlay.
		if (Anvil.ActiveUX != null && (BattleOverlay)Anvil.ActiveUX.OverlayDialog != null) {
			((BattleOverlay)Anvil.ActiveUX.OverlayDialog).HideStuffHack();
		} else
			BFDebug.Assert ("Active UX not a BattleUX or is Null");
	}

	/// <summary>
	/// The first focus collects the cards and either pushes the chest reward dialog or plays the
	/// intro. A later focus, after the chest dialog, plays the intro. After PlayRewards has run,
	/// focus does nothing more.
	/// </summary>
	public override void OnFocused() {
		base.OnFocused ();

		if (_animated)
			return;

			if ( _shownCards )
				PlayIn();
			else
			{
				RTSBuilderSim bs = Anvil.BuilderSim;

				if ( _collectedCards.Count == 0 )
				{
					for (int i = 0; i < Anvil.BattleSim.ClaimedLootIds.Count; i++) {
						int lootId = Anvil.BattleSim.ClaimedLootIds [i];
						List<RandomItemResult> loot;
						if (_battleData.GeneratedBattle.LootMap.TryGetValue (lootId, out loot)) {
							for (int j = 0; j < loot.Count; j++) {
								if (loot [j].Type == ProtoRandomItem.ItemType.card)
									_collectedCards.Add (loot [j]);
							}
						}
					}
				}

				if (_collectedCards.Count > 0) {
					// Find the ProtoChest to use for the UX.
					ProtoChest chestForUX = null;
					// Picks the chest at index EarnedVictoryPoints − 1, capped at the last entry.
					// For example, 2 points with 3 chests gives index 1. With 0 points no chest is
					// picked and the intro plays directly.
					for (int i = 0; i < _battleData.GeneratedBattle.PossibleChestsToUseForUX.Count; ++i)
					{
						if ( _battleData.BattleSummary.EarnedVictoryPoints > i)
						{
							chestForUX = _battleData.GeneratedBattle.PossibleChestsToUseForUX[i].Proto as ProtoChest;
						}
					}

					if ( chestForUX != null )
					{
						// A load screen is pushed ahead of the chest dialog. The stack check stops
						// a second chest dialog from being pushed.
						if (!UIManager.Instance.IsDialogOnStack<ChestRewardDialog>())
						{
							UIManager.Instance.PushLoadScreen( string.Empty, 0 );
							UIManager.Instance.PushDialog<ChestRewardDialog>(new ChestRewardDialog.SetupData() {NewRewards = _collectedCards, CurRewards = _collectedCards, Chest = chestForUX}, null);
						}
						_shownCards = true;
					} else
						PlayIn ();
				} else
					PlayIn ();

			}
	}

	/// <summary>
	/// Spreads the cards over two rows. The count below is ceil(cards / 4), at least 1, and a row
	/// switch happens once the current row holds cards ÷ that count. Any switch after the first
	/// still selects row 2. For example, 6 cards give 2 and 3, so there are three cards per row. 9
	/// cards give 3 and 3, so row 1 holds three cards and row 2 holds six.
	/// </summary>
	void AddCollectedCards()
	{
		//limit to 4 cards per row for now
		double maxCardsPerRow = System.Math.Ceiling(System.Math.Max (1, _collectedCards.Count / 4.0));
		double dividendCards = _collectedCards.Count / maxCardsPerRow;

		int row = 1;
		HorizontalLayoutGroup layout = row == 1 ? CardRewardsRow1 : CardRewardsRow2;

		//check if it is a single card
		CardRewardsRow1Fitter.enabled = (_collectedCards.Count == 1);

		// The second row is shown only when the count above is greater than one, which means five
		// or more cards.
		CardRewardsRow2.gameObject.SetActive ((maxCardsPerRow>1));

		CardRewardsRow1.padding = maxCardsPerRow>1? new RectOffset(35,35,0,0) : new RectOffset(0,0,0,0);
		CardRewardsRow2.padding = maxCardsPerRow>1? new RectOffset(35,35,0,0) : new RectOffset(0,0,0,0);

		//Force row 2 padding for fewer than 6 cards
		if (_collectedCards.Count < 6 )
		{
			CardRewardsRow2.padding = _collectedCards.Count < 5 ?  new RectOffset (143, 143, 0, 0) : new RectOffset (89, 89, 0, 0);
		}

		for (int i = 0; i < _collectedCards.Count; ++i) {
			ProtoCard card = _collectedCards [i].ProtoAsCard;

			GameObject cardGO = Instantiate<GameObject> (CardRewardPrefab);
			cardGO.transform.SetParent (layout.transform, false);
			cardGO.transform.localScale = Vector3.one;

			PlayableCard playable = cardGO.GetComponent<PlayableCard>();
			playable.Setup (card, null, PlayableCard.Mode.BattleReward);
			// The card panel is hidden here and revealed by the slam in AnimateCollectedCards.
			playable.CardPanel.gameObject.SetActive (false);

			if (layout.transform.childCount >= dividendCards) {
				row ++;
				layout = (row == 1) ? CardRewardsRow1 : CardRewardsRow2;

			}
		}
	}

	/// <summary>
	/// Walks every child row under the rows' shared parent and slams each card 0.25 seconds after
	/// the previous one, with a stamp sound timed to match on this dialog's timers.
	/// </summary>
	void AnimateCollectedCards()
	{
		float delay = 0;
		Transform row = CardRewardsRow1.transform.parent;

		for (int r = 0; r < row.childCount; r++) {
			Transform tranny = row.GetChild (r);
			for (int i = 0; i < tranny.childCount; ++i)
			{
				PlayableCard playable = tranny.GetChild(i).GetComponent<PlayableCard>();
				playable.Slam.Delay = delay += 0.25f;
				playable.Slam.Show();

                // Stamp Sound.
                mTimers.DelayedCall(delay, delegate(UXTimer timer3) 
                {
                    BFAudioManager.PlaySound(ProtoClientSounds.ui_rewards_stamp_card);
                });
			}
		}

		// With no collected cards, nothing was laid out in either row.
		NoRewardsText.gameObject.SetActive ((_collectedCards.Count == 0));
	}

	/// <summary>
	/// Ticks this dialog's timers each frame and starts the post-battle music once, on the first
	/// update, picking victory or loss music from the attacker's result.
	/// </summary>
	protected override void Update()
	{
		base.Update();
		mTimers.Update ();

		if (!_playedMusic)
		{
			if ( Anvil.BattleSim.Summary.IsAttackerVictorious )
			{
				_playedMusic = true;
				RTSBaseModeUX.StartMusic(MusicState.PostBattleVictory, true);
			}
			else
			{
				_playedMusic = true;
				RTSBaseModeUX.StartMusic(MusicState.PostBattleLoss, true);
			}
		}
	}

    /// <summary>
    /// Overrides the base handler with an empty body, so the exit button takes no action on this
    /// dialog.
    /// </summary>
    public override void OnExitButtonClicked()
    {
    }

    /// <summary>
    /// The stopwatch measures from the click until the load-screen callback runs, and that time is
    /// logged as the first leave-battle step. The callback hides this dialog, pops the battle
    /// overlay and returns to the builder, passing the guild war flag.
    /// </summary>
    public void OnResultDialogClicked()
    {
		Stopwatch stopwatchORDC = Stopwatch.StartNew();

		ProtoPropertyBag protoPropBag = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("ui_load_screen_text", false);
		string loadScreenText = protoPropBag.GetString("text", null);

		UIManager.Instance.PushLoadScreenWithCallback(() =>
		{
			Hide();
			UIManager.Instance.PopDialog<BattleOverlay>();

			Anvil.Session.ClientMetrics.LogMetric(EVVONEX.Core.TimedMetricTracker.LogLevels.Minimal, "LeaveBattle", stopwatchORDC.ElapsedMilliseconds, "Step1");

			Anvil.UxManager.ReturnToBuilderAfterBattle(false, _wasGW);

		}, loadScreenText);
    }

	public void OnHomeButtonClicked()
	{
		// Once the tutorial is complete, the load screen is popped later by ReturnAction when the
		// builder is reached, and that part is timed separately. Before that, this falls back to
		// the plain result flow.
		if (Anvil.BuilderSim.QuestManager.IsFTUEComplete)
		{
			ProtoPropertyBag protoPropBag = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("ui_load_screen_text", false);
			string loadScreenText = protoPropBag.GetString("text", null);

			UIManager.Instance.PushLoadScreenWithCallback(() =>
			{
				Hide();
				UIManager.Instance.PopDialog<BattleOverlay>();
				UIManager.Instance.DialogNameToPopLoadScreen = "BuilderOverlay";

				Anvil.UxManager.ReturnAction = () =>
				{
					Stopwatch stopwatchShl = Stopwatch.StartNew();
					UIManager.Instance.PopLoadScreen();
					Anvil.Session.ClientMetrics.LogMetric(EVVONEX.Core.TimedMetricTracker.LogLevels.Minimal, "LeaveBattle", stopwatchShl.ElapsedMilliseconds, "SocialHomeDialog");
				};

				Anvil.UxManager.ReturnToBuilderAfterBattle(false, false);

			}, loadScreenText);
		}
		else
		{
			OnResultDialogClicked();
		}
	}

    /// <summary>
    /// Only a PvE battle can be replayed, against the same map. For any other battle this returns
    /// without doing anything.
    /// </summary>
    public void OnReplayButtonClicked()
    {
        UserCommand battleCommand = null;

		RTSBattleModeUX battleUX = Anvil.ActiveUX as RTSBattleModeUX;

		if (battleUX.mBattleSim.GeneratedBattle.IsPvE)
			battleCommand = new StartPveBattleCommand (battleUX.mBattleSim.Map, null, null);
		else
			battleCommand = null;

        if (battleCommand == null)
        {
			return;
        }

        List<string> reasons = new List<string>();
		// The current guild war is set only for the CanExecute check and cleared in both outcomes.
		Anvil.BuilderSim.TransientGuildWarObject = GuildWarManagerUX.Instance.CurrentGuildWar;

        if ( battleCommand.CanExecute(Anvil.BuilderSim, reasons) )
        {
			Anvil.BuilderSim.TransientGuildWarObject = null;
					
            Anvil.UxManager.ProcessBuilderCommand(battleCommand);

            battleUX.StartBattleMusic();
        }
        else
        {
			Anvil.BuilderSim.TransientGuildWarObject = null;
			BFAudioManager.PlaySound(ProtoClientSounds.ui_error);
            // When food or gold is short, the gem dialog is offered with the command to run
            // afterward. The shortfall is cost minus the amount held (for example, 500 − 320 =
            // 180), but it is computed only for a scouted battle command and stays zero otherwise.
            if (reasons.Contains(RTSResource.food.ToString()))
            {
				FixedPointNumber foodNeeded = FixedPointNumber.Zero;

				if (battleCommand is StartScoutedBattleCommand)
				{
					foodNeeded = (battleCommand as StartScoutedBattleCommand).Cost.Amount - Anvil.BuilderSim.GetResourceAmount(RTSResource.food);
				}

                UIManager.Instance.PushDialog<GemUseDialog>(new GemUseDialog.SetupData() { type = GemUseDialog.GemUseCases.NeedResources, ResourceType = RTSResource.food, ResourcesNeeded = foodNeeded, GetResourceFirst = true, CommandToExecute = battleCommand, callback = () => {

                } }, null);
            }
            else if (reasons.Contains(RTSResource.gold.ToString()))
            {
				FixedPointNumber goldNeeded = FixedPointNumber.Zero;

				if (battleCommand is StartScoutedBattleCommand)
				{
					goldNeeded = (battleCommand as StartScoutedBattleCommand).Cost.Amount - Anvil.BuilderSim.GetResourceAmount(RTSResource.gold);
				}

				UIManager.Instance.PushDialog<GemUseDialog>(new GemUseDialog.SetupData() { type = GemUseDialog.GemUseCases.NeedResources, ResourceType = RTSResource.gold, ResourcesNeeded = goldNeeded, GetResourceFirst = true, CommandToExecute = battleCommand, callback = () => {

                } }, null);
            }
            else
            {
                // Any other failure shows the first reason in a message box.
                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, new LocalizedString("Can't Battle"), reasons[0], null);
            }
        }
    }

}
