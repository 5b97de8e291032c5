/*
 * Plans an automatic level-up of one card toward its maximum XP from the player's unlocked XP
 * cards and lets the player carry it out as a fuse. Setup groups usable XP cards by value, fills
 * the need greedily from the largest value down, may add one card that covers the rest, and may
 * swap the whole pick for a single card that wastes less. It stores the chosen inventory indices,
 * an over-tolerance flag and the leftover need for AutolevelClicked, which runs the
 * FuseCardCommand, offers a GemUseDialog when resources are short, or first asks the player to
 * accept wasted XP.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Anvil;
using EVVONEX.Core.Localization;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class QuickLevelDialog : DialogBase
{
	public TextMeshProUGUI Name;

	public TextMeshProUGUI XPGainedText;

	public TextMeshProUGUI XPExcessText;

	public PlayableCard CardToImprove;

	public CostText CostToImprove;

	/// <summary>
	/// Set by Setup from its state; AutolevelClicked returns early when it is null.
	/// </summary>
	private RTSCardInstanceData CardData;

	/// <summary>
	/// Inventory indices of the XP cards Setup chose, passed to FuseCardCommand as the cards to
	/// consume.
	/// </summary>
	private List<int> _listToConsume = new List<int>();

	/// <summary>
	/// True when the final pick overshoots by more than the allowed excess; AutolevelClicked then
	/// asks for confirmation before fusing.
	/// </summary>
	private bool _overTolerance;

	/// <summary>
	/// Setup's final remaining need, negative on overshoot, so the confirmation shows its negation
	/// as wasted XP.
	/// </summary>
	private int _wastedXP;

	public override void Setup(object state, Action callback)
	{
		CardData = state as RTSCardInstanceData;
		// xpNeeded is the XP still needed. It goes negative when the chosen cards overshoot, and its
		// negative is the excess.
		int xpNeeded = CardData.XPToMaxLevel - CardData.Xp;
		// Allowed overshoot as a share of the need, computed in fixed point; for example a need of
		// 200 at 10 percent allows 20.
		int allowedExcess = (xpNeeded * (RTSData.ProtoGlobals.PercentOverageAutoLevel / FixedPointNumber.OneHundred)).ToInt();
		List<RTSCardInstanceData> xpCards = new List<RTSCardInstanceData>();
		List<int> xpValues = new List<int>();
		List<int> xpValueCounts = new List<int>();
		xpCards = Anvil.BuilderSim.CardManager.GetUnlockedCardsWithTag(ProtoCard.Tags.xp, xpCards);
		// Star-up materials and cards worth no XP are never chosen; iterating backwards keeps
		// RemoveAt from skipping elements.
		for (int i = xpCards.Count - 1; i >= 0; i--)
		{
			if (xpCards[i].Proto.IsStarUpMaterial || xpCards[i].Proto.mXPValue <= 0)
			{
				xpCards.RemoveAt(i);
			}
		}
		// Ascending order puts equal values next to each other, which the grouping below relies
		// on.
		xpCards.Sort((RTSCardInstanceData a, RTSCardInstanceData b) => a.Proto.mXPValue.CompareTo(b.Proto.mXPValue));
		int runCount = 0;
		// xpValues gets the distinct XP values and xpValueCounts gets how many cards have each, at the
		// same index. For example, values 10, 10, 25 give [10, 25] and [2, 1].
		for (int i = 0; i < xpCards.Count; i++)
		{
			if (xpValues.Contains(xpCards[i].Proto.mXPValue))
			{
				runCount++;
				continue;
			}
			if (runCount != 0)
			{
				xpValueCounts.Add(runCount);
			}
			xpValues.Add(xpCards[i].Proto.mXPValue);
			runCount = 1;
		}
		// The last value's count is only added here, after the loop; with no cards both lists stay
		// empty.
		if (xpValueCounts.Count < xpValues.Count)
		{
			xpValueCounts.Add(runCount);
		}
		Dictionary<int, int> xpToUse = new Dictionary<int, int>();
		// Each call takes one available card of the largest value at or under the need. Example:
		// need 60 with values [10, 25] and counts [2, 1] takes 25, 10, 10 and stops with 15 left.
		while (SelectLargestXPIndexUnderAmount(xpValues, xpValueCounts, ref xpNeeded, ref xpToUse) != -1)
		{
		}
		// SelectSmallestXPIndexOverAmount returns -1 once the need is zero or below, so this loop
		// adds at most one overshooting card; in the example 25 is used up and 10 is too small, so
		// 15 stays unmet.
		if (xpNeeded > 0)
		{
			while (SelectSmallestXPIndexOverAmount(xpValues, xpValueCounts, ref xpNeeded, ref xpToUse) != -1)
			{
			}
		}
		// Fallback when the pick is short or wastes too much: try one card that alone covers the
		// whole need, measured with GetCurrentXP.
		if (xpNeeded > 0 || xpNeeded * -1 > allowedExcess)
		{
			if (xpNeeded * -1 > allowedExcess)
			{
				_overTolerance = true;
			}
			int AmountNeeded = CardData.XPToMaxLevel - CardData.GetCurrentXP();
			Dictionary<int, int> singleCardXpToUse = new Dictionary<int, int>();
			if (SelectSmallestXPIndexOverAmount(xpValues, xpValueCounts, ref AmountNeeded, ref singleCardXpToUse) != -1)
			{
				// A single card within tolerance always replaces the pick; one still over
				// tolerance replaces it only if its excess is smaller.
				if (AmountNeeded * -1 > allowedExcess)
				{
					if (AmountNeeded * -1 < xpNeeded * -1)
					{
						xpToUse = singleCardXpToUse;
						xpNeeded = AmountNeeded;
					}
				}
				else
				{
					_overTolerance = false;
					xpToUse = singleCardXpToUse;
					xpNeeded = AmountNeeded;
				}
			}
		}
		// Turns per-value counts back into inventory indices, taking the first matching cards in
		// ascending order and dropping a value once its count reaches zero.
		for (int j = 0; j < xpCards.Count; j++)
		{
			if (xpToUse.ContainsKey(xpCards[j].Proto.mXPValue))
			{
				_listToConsume.Add(xpCards[j].mInventoryIdx);
				xpToUse[xpCards[j].Proto.mXPValue]--;
				if (xpToUse[xpCards[j].Proto.mXPValue] == 0)
				{
					xpToUse.Remove(xpCards[j].Proto.mXPValue);
				}
			}
		}
		// When the need is unmet the gain is only what the chosen cards cover, 60 - 15 = 45 in the
		// example; otherwise it is the full remaining need and the overshoot shows as excess.
		int amount = ((xpNeeded > 0) ? (CardData.XPToMaxLevel - xpNeeded - CardData.Xp) : (CardData.XPToMaxLevel - CardData.Xp));
		XPGainedText.text = $"+{amount} XP";
		XPExcessText.text = ((xpNeeded >= 0) ? string.Empty : $"{-1 * xpNeeded} Excess");
		Name.text = CardData.ProtoUX.FriendlyName;
		FuseCardCommand fuseCardCommand = new FuseCardCommand(CardData.mInventoryIdx, _listToConsume, isStarUp: false);
		// Only the first cost is shown, read as a BuilderResourceCost.
		Cost[] costs = fuseCardCommand.GetCosts(Anvil.BuilderSim);
		if (costs != null && costs.Length > 0)
		{
			BuilderResourceCost resourceCost = costs[0] as BuilderResourceCost;
			CostToImprove.Setup(resourceCost.Resource, resourceCost.Amount);
		}
		// Preview of the card at the sublevel its XP curve gives for the current XP plus the gain.
		RuntimeCardReference preview = new RuntimeCardReference(CardData.Proto.Id, CardData.Stars, RTSCardInstanceData.GetSublevel((CardData.GetAssociatedProto() as IProtoAssociatedWithCard).XPCurve, CardData.Xp + amount));
		CardToImprove.SetupForInfo(preview.CardProto, preview);
		_wastedXP = xpNeeded;
		base.Setup(state, callback);
	}

	public void AutolevelClicked()
	{
		// Nothing happens without card data or when the card is already at its top sublevel.
		if (CardData == null || CardData.GetSublevel() == CardData.GetMaxSubLevel())
		{
			return;
		}
		if (_listToConsume.Count > 0)
		{
			if (!_overTolerance)
			{
				FuseCardCommand command = new FuseCardCommand(CardData.mInventoryIdx, _listToConsume, isStarUp: false);
				List<string> failureReasons = new List<string>();
				// The command runs only when CanExecute passes; if RequirementsMet still holds, a
				// GemUseDialog is pushed with the command and a callback that closes this dialog
				// and refreshes the card view.
				if (command.CanExecute(Anvil.BuilderSim, failureReasons))
				{
					// This dialog closes before the command is processed, then the top
					// CardCollectionDialog, if any, is refreshed with the card.
					OnExitButtonClicked();
					Anvil.UxManager.ProcessBuilderCommand(command, null, null);
					CardCollectionDialog topDialog = UIManager.Instance.GetTopDialog<CardCollectionDialog>();
					if (topDialog != null)
					{
						topDialog.SetupCardInfo(CardData);
					}
				}
				else if (command.RequirementsMet(Anvil.BuilderSim, null))
				{
					UIManager.Instance.PushDialog<GemUseDialog>(new GemUseDialog.SetupData
					{
						type = GemUseDialog.GemUseCases.NeedResources,
						CommandToExecute = command,
						GetResourceFirst = true,
						ResourceType = RTSResource.cMaxResources,
						callback = delegate
						{
							OnExitButtonClicked();
							CardCollectionDialog topDialog = UIManager.Instance.GetTopDialog<CardCollectionDialog>();
							if (topDialog != null)
							{
								topDialog.SetupCardInfo(CardData);
							}
						}
					}, null);
				}
			}
			else
			{
				// Over tolerance, the same fuse flow runs only after the player accepts wasting
				// the excess XP.
				UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckAndX, "Are you sure?", $"Doing this is going to waste {-1 * _wastedXP} XP, Continue?", "Yes", "Cancel", delegate
				{
					FuseCardCommand command = new FuseCardCommand(CardData.mInventoryIdx, _listToConsume, isStarUp: false);
					List<string> failureReasons = new List<string>();
					if (command.CanExecute(Anvil.BuilderSim, failureReasons))
					{
						OnExitButtonClicked();
						Anvil.UxManager.ProcessBuilderCommand(command, null, null);
						CardCollectionDialog topDialog = UIManager.Instance.GetTopDialog<CardCollectionDialog>();
						if (topDialog != null)
						{
							topDialog.SetupCardInfo(CardData);
						}
					}
					else if (command.RequirementsMet(Anvil.BuilderSim, null))
					{
						UIManager.Instance.PushDialog<GemUseDialog>(new GemUseDialog.SetupData
						{
							type = GemUseDialog.GemUseCases.NeedResources,
							CommandToExecute = command,
							GetResourceFirst = true,
							ResourceType = RTSResource.cMaxResources,
							callback = delegate
							{
								OnExitButtonClicked();
								CardCollectionDialog topDialog = UIManager.Instance.GetTopDialog<CardCollectionDialog>();
								if (topDialog != null)
								{
									topDialog.SetupCardInfo(CardData);
								}
							}
						}, null);
					}
				}, null);
			}
		}
		else
		{
			// Reached when Setup picked no cards to consume.
			UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "No XP Cards", "Can't autolevel as you have no XP cards, battle to find more!", null, null);
		}
	}

	/// <summary>
	/// Takes one card of the smallest available value at or above the need, subtracts it and
	/// returns its index; returns -1 when the need is already met or none qualifies. A value is
	/// available while its count exceeds the number already taken in xpToUse.
	/// </summary>
	public int SelectSmallestXPIndexOverAmount(List<int> Amounts, List<int> Counts, ref int AmountNeeded, ref Dictionary<int, int> xpToUse)
	{
		for (int i = 0; i < Amounts.Count; i++)
		{
			if (AmountNeeded <= 0)
			{
				return -1;
			}
			if (Amounts[i] >= AmountNeeded && (!xpToUse.ContainsKey(Amounts[i]) || Counts[i] - xpToUse[Amounts[i]] > 0))
			{
				if (xpToUse.ContainsKey(Amounts[i]))
				{
					xpToUse[Amounts[i]]++;
				}
				else
				{
					xpToUse.Add(Amounts[i], 1);
				}
				AmountNeeded -= Amounts[i];
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Scans from the largest value down for one at or under the need; since every value is
	/// positive, a need of zero or below matches nothing and it returns -1.
	/// </summary>
	public int SelectLargestXPIndexUnderAmount(List<int> Amounts, List<int> Counts, ref int AmountNeeded, ref Dictionary<int, int> xpToUse)
	{
		for (int i = Amounts.Count - 1; i >= 0; i--)
		{
			if (Amounts[i] <= AmountNeeded && (!xpToUse.ContainsKey(Amounts[i]) || Counts[i] - xpToUse[Amounts[i]] > 0))
			{
				if (xpToUse.ContainsKey(Amounts[i]))
				{
					xpToUse[Amounts[i]]++;
				}
				else
				{
					xpToUse.Add(Amounts[i], 1);
				}
				AmountNeeded -= Amounts[i];
				return i;
			}
		}
		return -1;
	}

	public override void OnExitButtonClicked()
	{
		base.OnExitButtonClicked();
	}
}
