/*
 * Drives the card-improvement panel of a card collection dialog, where a target card is levelled
 * up or promoted by fusing other owned cards into it. Setup fixes the target and mode, clears the
 * selection and refreshes the panel. ClickCard then toggles material cards, and each change
 * recomputes costs, projected XP, the new level and stat previews in SetupFusionStats. ExecuteFuse
 * checks the fuse command, routes failures to a message or a gem dialog, and asks for confirmation
 * before DoFuse runs the command. Both paths report changes through CardsUpdated.
 */
using System;
using EVVONEX.Anvil;
using EVVONEX.Core;
using EVVONEX.Core.Localization;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class CardImprove : MonoBehaviour
{
	public CardCollectionDialog Collection;
	public TMPro.TextMeshProUGUI ExperienceGained;
	public TMPro.TextMeshProUGUI SublevelToLevelText;
	public TMPro.TextMeshProUGUI ExperienceLost;
	public BFResourceButton PowerupButton;
	public BFResourceButton StarupButton;
	public BFButton CancelButton;
	public CostText SocialStarUpCostText;
	public GameObject UpgradeStatObject;
	/// <summary>
	/// Inventory index of the card being improved; -1 means no target, which relaxes the material
	/// checks in CanUseCardAsMaterial and ClickCard.
	/// </summary>
	private int _currentCardIdx = -1;
	/// <summary>
	/// Inventory indices of the chosen material cards; entries equal to -1 are skipped everywhere
	/// the list is read.
	/// </summary>
	private List<int> _selectedCards = new List<int>();
	public bool FusionHappened;
	/// <summary>
	/// Holds the sublevel before and after in fusion mode and the star count before and after in
	/// star-up mode.
	/// </summary>
	private int CardToImproveLevelBefore;
	private int CardToImproveLevelAfter;
	public RTSCardInstanceData CardData;
	public bool ForStarUp;
	/// <summary>
	/// Raised with true after a fusion has run and with false after a selection refresh; it is
	/// invoked without a null check, so it must be assigned before Setup or any card click.
	/// </summary>
	public Action<bool> CardsUpdated;
	private void SetStatsSublevels(RTSCardInstanceData card, int sublevelFrom, int sublevelTo)
	{
		RuntimeCardReference fromCard = new RuntimeCardReference(card.CardId, card.Stars, sublevelFrom);
		RuntimeCardReference toCard = new RuntimeCardReference(card.CardId, card.Stars, sublevelTo);
		UIHelpers.SetupStatsForCardUpgrade(fromCard, Collection.StatsContainer, UpgradeStatObject, toCard, false);
	}

	private void SetupStarStats(RTSCardInstanceData card, int from, int to)
	{
		// The preview starts from the current card at its highest sublevel, since promoting is
		// compared against a fully levelled card.
		RuntimeCardReference fromCard = new RuntimeCardReference(card.CardId, from, card.GetMaxSubLevel());
		RuntimeCardReference toCard = RuntimeCardReference.Null;
		// At max stars with an upgrade target, the preview shows the upgraded card at its minimum
		// stars and sublevel 1 instead of another star of the same card.
		if (card.IsMaxStars() && card.Proto.UpgradeToId.IsNotNull)
		{
			ProtoCard protoCard = card.Proto.UpgradeToId.Proto as ProtoCard;
			toCard = new RuntimeCardReference(card.Proto.UpgradeToId, protoCard.MinStars, 1);
		}
		else
		{
			toCard = new RuntimeCardReference(card.CardId, to, 1);
		}
		UIHelpers.SetupStatsForCardUpgrade(fromCard, Collection.StatsContainer, UpgradeStatObject, toCard, false);
	}

	public bool CanUseCardAsMaterial(RTSCardInstanceData cardData)
	{
		// The instance, pinned, battle-deck, favourite and unfusable checks apply only once a
		// target card is set.
		if (_currentCardIdx != -1)
		{
			if (cardData.mAssociatedInstanceId != -1)
			{
				return false;
			}
			if (cardData.Proto.IsPinnedGodCard)
			{
				return false;
			}
			if (Anvil.BuilderSim.Army.BattleDeck.Contains(cardData.mInventoryIdx))
			{
				return false;
			}
			if (cardData.Favorited)
			{
				return false;
			}
			if (cardData.Unfusable)
			{
				return false;
			}
		}
		// Cards tied to a building whose family contains "temple" and the target card itself are
		// refused whether or not a target is set.
		if (cardData.GetAssociatedProtoBuilding() != null && cardData.GetAssociatedProtoBuilding().Family.Contains("temple"))
		{
			return false;
		}
		if (_currentCardIdx == cardData.mInventoryIdx)
		{
			return false;
		}
		return true;
	}

	public void ClickCard(PlayableCard card)
	{
		RTSCardInstanceData cardData = card.CardData;
		if (cardData == null)
		{
			return;
		}
		// These early returns are silent, unlike the refusals below, which play the error sound.
		if (_currentCardIdx != -1)
		{
			if (cardData.mAssociatedInstanceId != -1)
			{
				return;
			}
			if (cardData.Proto.IsPinnedGodCard)
			{
				return;
			}
			if (Anvil.BuilderSim.Army.BattleDeck.Contains(cardData.mInventoryIdx))
			{
				return;
			}
		}
		if (_selectedCards.Contains(card.CardData.mInventoryIdx))
		{
			_selectedCards.Remove(card.CardData.mInventoryIdx);
			card.SetSelected(false);
			RefreshCards();
			BFAudioManager.PlaySound("ui_button_default");
		}
		else
		{
			if (_currentCardIdx == card.CardData.mInventoryIdx)
			{
				BFAudioManager.PlaySound("ui_error");
				return;
			}
			if (!CanUseCardAsMaterial(card.CardData))
			{
				BFAudioManager.PlaySound("ui_error");
				return;
			}
			// Below max level any number of materials can be stacked; at max level the selection
			// keeps a single slot and a new pick overwrites the first entry.
			if (!CardData.IsMaxLevel())
			{
				if (!_selectedCards.Contains(card.CardData.mInventoryIdx))
				{
					_selectedCards.Add(card.CardData.mInventoryIdx);
				}
			}
			else if (_selectedCards.Count > 0)
			{
				_selectedCards[0] = card.CardData.mInventoryIdx;
			}
			else
			{
				_selectedCards.Add(card.CardData.mInventoryIdx);
			}
			BFAudioManager.PlaySound("ui_button_card");
			card.SetSelected(true);
			RefreshCards();
		}
	}

	private bool LastCardWarningCheck(bool isFusion, bool useGems = false)
	{
		// Counts how many copies of each proto are being used as material, so that they can be
		// compared with how many the player owns.
		Dictionary<ProtoId, int> pickCounts = new Dictionary<ProtoId, int>();
		for (int i = 0; i < _selectedCards.Count; i++)
		{
			if (_selectedCards[i] != -1)
			{
				RTSCardInstanceData instance = Anvil.BuilderSim.CardManager.GetInstance(_selectedCards[i]);
				if (pickCounts.ContainsKey(instance.Proto.Id))
				{
					pickCounts.Increment(instance.Proto.Id, 1);
				}
				else
				{
					pickCounts.Add(instance.Proto.Id, 1);
				}
			}
		}
		using (Dictionary<ProtoId, int>.Enumerator enumerator = pickCounts.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				// No warning is needed when more than one copy is owned and some remain after
				// fusing. Example: 3 owned and 3 picked leaves 0, so the warning is shown; 3 owned
				// and 2 picked leaves 1, so it is skipped.
				if (Anvil.BuilderSim.CardManager.GetCountOfCardsOfProtoId(enumerator.Current.Key) != 1 && Anvil.BuilderSim.CardManager.GetCountOfCardsOfProtoId(enumerator.Current.Key) - pickCounts[enumerator.Current.Key] > 0)
				{
					continue;
				}
				if (((ProtoCard)enumerator.Current.Key.Proto).TagBits[6])
				{
					continue;
				}
				// Only the first proto that needs a warning opens the two-step confirmation. The
				// final Yes calls DoFuse directly without running the check again.
				UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckAndX, (LocalizedString)"Are you sure?", (LocalizedString)"You're about to fuse the last card of a type in your collection. Are you sure?", (LocalizedString)"Yes", (LocalizedString)"Cancel", delegate
				{
					UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckAndX, (LocalizedString)"Are you really sure?", (LocalizedString)"If you fuse this card away you won't be able to use it anymore.", (LocalizedString)"Yes", (LocalizedString)"Cancel", delegate
					{
						DoFuse(isFusion, useGems);
					}, null);
				}, null);
				return false;
			}
		}
		return true;
	}

	public void Start()
	{
		PowerupButton.ButtonSound = BFButton.ButtonTypes.Open;
		StarupButton.ButtonSound = BFButton.ButtonTypes.Open;
	}

	public void ExecuteFuse(bool isFusion)
	{
		// The third argument is the star-up flag, so it is the opposite of isFusion.
		FuseCardCommand fuseCardCommand = new FuseCardCommand(_currentCardIdx, GetFusingCardIds(), !isFusion);
		List<string> error = new List<string>();
		BFAudioManager.PlaySound("ui_button_buy");
		if (fuseCardCommand.CanExecute(Anvil.BuilderSim, error))
		{
			// At max level, levelling up first asks for confirmation, because the XP can only go
			// to skills.
			if (isFusion && CardData.IsMaxLevel())
			{
				UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckAndX, (LocalizedString)"Are you sure?", (LocalizedString)"This card is already max level, but it may be able to level up one of it's skills.", (LocalizedString)"Continue", (LocalizedString)"Cancel", delegate
				{
					if (LastCardWarningCheck(isFusion))
					{
						DoFuse(isFusion);
					}
				}, null);
			}
			else if (LastCardWarningCheck(isFusion))
			{
				DoFuse(isFusion);
			}
			return;
		}
		if (error.Contains("honor"))
		{
			BuilderResourceCost builderResourceCost = null;
			Cost[] costs = fuseCardCommand.GetCosts(Anvil.BuilderSim);
			// When the command returns more than one cost, the second one is used for this
			// message.
			if (costs.Length > 1)
			{
				builderResourceCost = (costs[1] as BuilderResourceCost);
			}
			else
			{
				builderResourceCost = (costs[0] as BuilderResourceCost);
			}
			UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)"Missing Resources", (LocalizedString)$"You need {builderResourceCost.Amount} more Aether to Star Up this Card.", null, null);
			return;
		}
		if (error.Contains("gold") || error.Contains("wood"))
		{
			// The gem dialog is given only the shortfall. Example: a cost of 500 with 320 held
			// asks for 180. Its callback runs the warning check again and then fuses with gems
			// through a freshly built command.
			BuilderResourceCost builderResourceCost = (BuilderResourceCost)fuseCardCommand.GetCosts(Anvil.BuilderSim)[0];
			fuseCardCommand.UseGems = true;
			UIManager.Instance.PushDialog<GemUseDialog>(new GemUseDialog.SetupData
			{
				type = GemUseDialog.GemUseCases.NeedResources,
				ResourceType = builderResourceCost.Resource,
				ResourcesNeeded = builderResourceCost.Amount - Anvil.BuilderSim.GetResourceAmount(builderResourceCost.Resource),
				callback = delegate
				{
					if (LastCardWarningCheck(isFusion, useGems: true))
					{
						DoFuse(isFusion, useGems: true);
					}
				}
			}, null);
		}
		else
		{
			string title = "Unable to Promote";
			if (isFusion)
			{
				title = "Unable to Level Up";
			}
			// The max-stars title overrides the mode title; only the first error string is shown.
			if (CardData.IsMaxStars())
			{
				title = "Unable to Evolve";
			}
			UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)title, (LocalizedString)error[0], null, null);
		}
	}

	private void DoFuse(bool isFusion, bool useGems = false)
	{
		// The command is rebuilt and checked again because confirmations and dialogs can run after
		// the selection or resources have changed; if the check fails, nothing happens.
		FuseCardCommand fuseCardCommand = new FuseCardCommand(_currentCardIdx, GetFusingCardIds(), !isFusion);
		List<string> error = new List<string>();
		fuseCardCommand.UseGems = useGems;
		if (fuseCardCommand.CanExecute(Anvil.BuilderSim, error))
		{
			Anvil.UxManager.ProcessBuilderCommand(fuseCardCommand, null, null);
			FusionHappened = true;
			// The collection is notified before the card info is refreshed, and the quest event
			// uses the card as it is after fusion.
			CardsUpdated(true);
			Collection.SetupCardInfo(Collection.SelectedCard.CardData);
			Anvil.ActiveUX.QuestManager.FireEvent(new EventDescription("cardLevelUp", Collection.SelectedCard.CardData.Proto.Name, string.Empty, string.Empty));
		}
	}

	private void SetupFusionStats()
	{
		RTSCardInstanceData instance = Anvil.BuilderSim.CardManager.GetInstance(_currentCardIdx);
		FuseCardCommand levelUpCommand = new FuseCardCommand(_currentCardIdx, GetFusingCardIds(), isStarUp: false);
		if (levelUpCommand.GetCosts(Anvil.BuilderSim) != null)
		{
			BuilderResourceCost levelUpCost = levelUpCommand.GetCosts(Anvil.BuilderSim)[0] as BuilderResourceCost;
			PowerupButton.Init("Level Up", levelUpCost.Resource, levelUpCost.Amount);
		}
		FuseCardCommand starUpCommand = new FuseCardCommand(_currentCardIdx, GetFusingCardIds(), isStarUp: true);
		if (starUpCommand.GetCosts(Anvil.BuilderSim) != null)
		{
			Cost[] costs = starUpCommand.GetCosts(Anvil.BuilderSim);
			BuilderResourceCost starUpCost = costs[0] as BuilderResourceCost;
			StarupButton.Init("Promote", starUpCost.Resource, starUpCost.Amount);
			// A card at max level and max stars turns the promote button into Evolve with the
			// promote hint.
			if (instance.IsMaxLevel() && instance.IsMaxStars())
			{
				StarupButton.Init("Evolve", starUpCost.Resource, starUpCost.Amount);
				Collection.StarUpHintText.text = RTSData.ProtoGlobals.PromoteHintText;
			}
			else
			{
				Collection.StarUpHintText.text = RTSData.ProtoGlobals.StarUpHintText;
			}
			// A second cost greater than zero is shown separately as wood; otherwise that label is
			// hidden.
			if (costs.Length > 1)
			{
				starUpCost = (costs[1] as BuilderResourceCost);
				if (starUpCost.Amount > FixedPointNumber.Zero)
				{
					SocialStarUpCostText.Setup(RTSResource.Wood, starUpCost.Amount);
					SocialStarUpCostText.gameObject.SetActive(value: true);
				}
				else
				{
					SocialStarUpCostText.gameObject.SetActive(value: false);
				}
			}
			else
			{
				SocialStarUpCostText.gameObject.SetActive(value: false);
			}
		}
		int gainedXp = 0;
		bool hasMaterial = false;
		for (int i = 0; i < _selectedCards.Count; i++)
		{
			if (_selectedCards[i] == -1)
			{
				continue;
			}
			RTSCardInstanceData material = Anvil.BuilderSim.CardManager.GetInstance(_selectedCards[i]);
			if (material != null)
			{
				FixedPointNumber materialXp = FixedPointNumber.Zero;
				// For cards with tag bit 6 set, the proto's fixed XP value is used. Other cards
				// interpolate between the base and max grant of their star level by sublevel
				// progress. Example: base 10, max 30, sublevel 3 of 5 gives (30-10)*(2/4)+10 = 20.
				if (material.Proto.TagBits[6])
				{
					materialXp = FixedPointNumber.Create(material.Proto.mXPValue);
				}
				else
				{
					ProtoStarLevel starLevel = RTSData.ProtoGlobals.GetStarLevel(material.Stars);
					materialXp = (starLevel.MaxXPGrant - starLevel.BaseXPGrant) * FixedPointNumber.Create((material.GetSublevel() - 1f) / (material.GetMaxSubLevel() - 1f)) + starLevel.BaseXPGrant;
				}
				// Copies of the target's own proto are multiplied by the same-card bonus before
				// being truncated to an int.
				if (material.Proto == CardData.Proto)
				{
					materialXp *= RTSData.ProtoGlobals.SameCardXPBonus;
				}
				gainedXp += materialXp.ToInt();
				hasMaterial = true;
			}
		}
		PowerupButton.SetValid(hasMaterial);
		// Promotion also needs room to grow: either stars below the proto maximum or an upgrade
		// target.
		StarupButton.SetValid(hasMaterial && (instance.Stars < instance.Proto.MaxStars || instance.Proto.UpgradeToId.IsNotNull));
		// Cumulative XP at the start of the current sublevel, 0 on sublevel 1. Taken from the XP at
		// its end it gives sublevelSize, so the projected bar and percentage show progress within
		// that sublevel.
		int sublevelStartXp = ((instance.GetSublevel() > 1) ? instance.Proto.GetXPRequiredForNextSublevelCumulative(instance.Stars, instance.GetSublevel() - 1) : 0);
		int xPRequiredForNextSublevelCumulative = instance.Proto.GetXPRequiredForNextSublevelCumulative(instance.Stars, instance.GetSublevel());
		int sublevelSize = xPRequiredForNextSublevelCumulative - sublevelStartXp;
		int xpIntoSublevel = instance.Xp - sublevelStartXp;
		int projectedXpIntoSublevel = xpIntoSublevel + gainedXp;
		Collection.XPSliderProjected.value = (instance.IsMaxLevel() ? 0f : ((float)projectedXpIntoSublevel / (float)sublevelSize));
		Collection.XPSliderProjected.fillRect.gameObject.SetActive(Collection.XPSliderProjected.value > 0f);
		ExperienceGained.text = $"+{(int)((float)projectedXpIntoSublevel / (float)sublevelSize * 100f)}%";
		// Skill projected bars are reset to zero for every shown skill; hidden skills are left
		// untouched.
		for (int j = 0; j < CardData.Proto.Skills.Count; j++)
		{
			if (((ProtoSkill)CardData.Proto.Skills[j].Proto).IsNotShown)
			{
				continue;
			}
			Collection.SkillXPSliders[j].ProjectedXPSlider.value = 0f;
		}
		int projectedXp = instance.Xp + gainedXp;
		int xPToMaxLevel = instance.XPToMaxLevel;
		// The projected sublevel comes from the associated proto's XP curve and is clamped to the
		// card's maximum, with 1 used when XPToMaxLevel is not positive.
		int sublevel = ((xPToMaxLevel > 0) ? RTSCardInstanceData.GetSublevel(((IProtoAssociatedWithCard)CardData.GetAssociatedProto()).XPCurve, projectedXp) : 1);
		sublevel = Math.Min(sublevel, instance.GetMaxSubLevel());
		CardToImproveLevelAfter = sublevel;
		CardToImproveLevelBefore = CardData.GetSublevel();
		ExperienceGained.text = ((gainedXp > 0) ? $"XP +{gainedXp}" : string.Empty);
		if (sublevel == instance.GetMaxSubLevel())
		{
			// Reports XP beyond the max-level threshold. Example: Xp 900 plus 300 gained against
			// 1000 gives Excess: 200.
			int excessXp = Math.Abs(instance.Xp + gainedXp - xPToMaxLevel);
			ExperienceLost.text = ((excessXp > 0) ? $"Excess: {excessXp}" : string.Empty);
		}
		else
		{
			ExperienceLost.text = string.Empty;
		}
		// A max-level card that can still gain stars switches the panel to the star-up view here.
		if (instance.IsMaxLevel() && !instance.IsMaxStars())
		{
			SublevelToLevelText.text = string.Empty;
			SetupForStars();
		}
		else if (sublevel == instance.GetMaxSubLevel())
		{
			SublevelToLevelText.text = "New Level: Max";
		}
		else if (sublevel != instance.GetSublevel())
		{
			SublevelToLevelText.text = $"New Level: {sublevel}";
		}
		else
		{
			SublevelToLevelText.text = $"{gainedXp + instance.GetCurrentXP()}/{instance.GetNextLevelXP()}";
		}
		// Stats preview sublevel changes until max sublevel, then star changes: one more star when
		// materials are selected, otherwise the current star count on both sides.
		if (instance.GetSublevel() != instance.GetMaxSubLevel())
		{
			SetStatsSublevels(instance, instance.GetSublevel(), sublevel);
		}
		else if (_selectedCards.Count > 0)
		{
			SetupStarStats(instance, instance.Stars, instance.Stars + 1);
		}
		else
		{
			SetupStarStats(instance, instance.Stars, instance.Stars);
		}
		ExperienceGained.text = $"XP +{gainedXp}";
		if (sublevel == instance.GetMaxSubLevel())
		{
			int excessXp = Math.Abs(instance.Xp + gainedXp - xPToMaxLevel);
			ExperienceLost.text = $"Excess: {excessXp}";
		}
		else
		{
			ExperienceLost.text = string.Empty;
		}
		// Star-up mode shows no XP figures, so both labels are cleared after everything above.
		if (ForStarUp)
		{
			ExperienceLost.text = string.Empty;
			ExperienceGained.text = string.Empty;
		}
	}

	private List<int> GetFusingCardIds()
	{
		// Returns a new list holding only the real indices, which is what every FuseCardCommand
		// here is built from.
		List<int> fusingIds = new List<int>();
		for (int i = 0; i < _selectedCards.Count; i++)
		{
			if (_selectedCards[i] != -1)
			{
				fusingIds.Add(_selectedCards[i]);
			}
		}
		return fusingIds;
	}

	private void RefreshCards()
	{
		SetupFusionStats();
		CardsUpdated(obj: false);
	}

	public void Setup(RTSCardInstanceData card, bool forStarUp)
	{
		// A null card reuses the target from the previous Setup.
		if (card == null)
		{
			card = CardData;
		}
		_selectedCards.Clear();
		_currentCardIdx = card.mInventoryIdx;
		CardData = card;
		ForStarUp = forStarUp;
		if (forStarUp)
		{
			PowerupButton.gameObject.SetActive(value: false);
			StarupButton.gameObject.SetActive(value: true);
		}
		else
		{
			PowerupButton.gameObject.SetActive(value: true);
			StarupButton.gameObject.SetActive(value: false);
		}
		// The panel is refreshed before FusionHappened is reset, so it stays false until a fusion
		// actually runs.
		RefreshCards();
		FusionHappened = false;
		bool isMaxLevel = card.IsMaxLevel();
		bool isMaxStars = card.IsMaxStars();
		// Star-up is offered only at max level, and only if stars remain or an upgrade target
		// exists.
		StarupButton.SetAvailable(isMaxLevel && (!isMaxStars || card.Proto.UpgradeToId.IsNotNull), null);
		if (forStarUp)
		{
			SetupForStars();
		}
		else
		{
			SetupForFusion();
		}
	}

	private void SetupForStars()
	{
		RTSCardInstanceData instance = Anvil.BuilderSim.CardManager.GetInstance(_currentCardIdx);
		CardToImproveLevelBefore = instance.Stars;
		CardToImproveLevelAfter = instance.Stars + 1;
		// The selected card's star display is reset to the current star count before the preview.
		Collection.SelectedCard.SetStars(CardToImproveLevelBefore, 0);
		SublevelToLevelText.text = $"New Stars: {instance.Stars + 1}";
		SetupStarStats(instance, CardToImproveLevelBefore, CardToImproveLevelAfter);
		StarupButton.gameObject.SetActive(value: true);
		PowerupButton.gameObject.SetActive(value: false);
		FuseCardCommand fuseCardCommand = new FuseCardCommand(_currentCardIdx, GetFusingCardIds(), isStarUp: true);
		// Validity comes from the command's requirements rather than from the material count used
		// in SetupFusionStats.
		StarupButton.SetValid(fuseCardCommand.RequirementsMet(Anvil.BuilderSim, null));
		if (CardData.IsMaxLevel() && CardData.IsMaxStars())
		{
			Collection.StarUpHintText.text = RTSData.ProtoGlobals.PromoteHintText;
		}
		else
		{
			Collection.StarUpHintText.text = RTSData.ProtoGlobals.StarUpHintText;
		}
	}

	private void SetupForFusion()
	{
		StarupButton.gameObject.SetActive(value: false);
		PowerupButton.gameObject.SetActive(value: true);
		Collection.StarUpHintText.text = RTSData.ProtoGlobals.LevelUpHintText;
	}

	public void Hide()
	{
		// Only the selection is cleared; the target index and CardData stay until the next Setup.
		_selectedCards.Clear();
	}

	public bool CardSelected(PlayableCard card)
	{
		return _selectedCards.Contains(card.CardData.mInventoryIdx);
	}
}
