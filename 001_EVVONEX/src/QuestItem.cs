using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System.Linq;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using EVVONEX.Core;
using EVVONEX.Core.Localization;

/// <summary>The purpose of this class is: setup of individual quest items.</summary>
public class QuestItem : MonoBehaviour
{
	/// <summary>The quest title.</summary>
	public TextMeshProUGUI Name;
	/// <summary>The quest description.</summary>
	public TextMeshProUGUI Description;
	/// <summary>The quest amount text.</summary>
	public TextMeshProUGUI Amount;
	/// <summary>The quest go/claim button.</summary>
	public BFButton Button;
	/// <summary>The quest go/claim button label.</summary>
	public TextMeshProUGUI ButtonLabel;
	/// <summary>The panel for the rewards.</summary>
	public GameObject RewardsPanel;
	/// <summary>The quest item image.</summary>
	public Image Image;
	/// <summary>The quest background.</summary>
	public Image BG;
	/// <summary>The normal color of the background.</summary>
	public Color NormalColor;
	/// <summary>The color of the background if the quest is claimable.</summary>
	public Color ClaimableColor;
	/// <summary>The prefab used for the rewards.</summary>
	public GameObject CostTextPrefab;

	/// <summary>The quest instance.</summary>
	private QuestInstance _questInstance;
	/// <summary>The rewards to show.</summary>
	private List<RandomItemResult> _rewards;
	/// <summary>The callback to call after claiming quest reward.</summary>
	private System.Action _claimCallback;

	/// <summary>Setup the quest item.</summary>
	/// <param name="quest">the quest to setup the item with</param><param name="claimCallback">the callback after claiming the quest reward</param>
	public void Setup(QuestInstance quest, System.Action claimCallback)
	{
		_questInstance = quest;
		// SetupData reads _questInstance, so it must be assigned first.
		SetupData();
		_claimCallback = claimCallback;

		//HACK: Force the QuestItem in an expanded state, for a better direct child of the SizeFitter, in 2017.2
		// See Unity Bug Case 925749 https://issuetracker.unity3d.com/issues/two-recttransforms-change-their-height-every-frame-after-enabling-a-component-that-uses-recttransforms
		LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
	}

	/// <summary>Sets up the quest item data.</summary>
	private void SetupData()
	{
		QuestDetails questDetails = _questInstance.Proto.QuestDetails;
		if (questDetails != null)
		{
			Name.text = questDetails.Title;
			if (questDetails.QuestGiverImage != null)
			{
				Image.sprite = UIManager.GetHackSpriteByName(questDetails.QuestGiverImage);
			}

			Description.text = questDetails.Description;
		}

		if (_questInstance.Proto.CountersToBeCompleted.Count > 0)
		{
			string label0, label1;
			int amount0, amount1;
			// Only the first completion counter drives the progress text, as done/required, for
			// example "3/5".
			_questInstance.GetCounterInfo(_questInstance.Proto.CountersToBeCompleted[0], out label0, out label1, out amount0, out amount1);

			Amount.text = string.Format("{0}/{1}", amount0, amount1);
			// Rewards are listed only for quests with at least one counter.
			BG.color = (_questInstance.IsComplete(Anvil.BuilderSim) == true ? ClaimableColor : NormalColor);

			_rewards = _questInstance.RewardsToGrantOnCompletion;
			if (_rewards != null && _rewards.Count > 0)
			{
				SetupRewards();
			}
		}

		ButtonLabel.text = (_questInstance.IsComplete(Anvil.BuilderSim) ? "Claim" : "Travel");

		// The button shows when the quest is claimable, or when it has a ShowMe target to travel
		// to.
		Button.gameObject.SetActive(_questInstance.IsComplete(Anvil.BuilderSim) == true || _questInstance.Proto.QuestShowMe != null);
	}

	/// <summary>Setup the quest rewards.</summary>
	private void SetupRewards()
	{
		UIHelpers.SetupContainer<CostText>(CostTextPrefab, RewardsPanel, _rewards, delegate(CostText costText, int i)
		{
			RandomItemResult reward = _rewards[i];
			//Amount
			costText.Text.text = reward.ItemQty.ToString();

			// The quest's reward table icon is used for every row when set; each reward's own icon
			// is looked up only when it is empty or "na".
			ProtoRandomTable randomTable = (ProtoRandomTable)_questInstance.Proto.RewardsToGrantOnCompletionId.Proto;
			string iconName = randomTable.Icon;

			//RandomTable from Quest doesn't have an Icon defined, check other places
			if (string.IsNullOrEmpty(iconName) || iconName == "na")
			{
				switch (reward.Type)
				{
					case ProtoRandomItem.ItemType.table:
						iconName = ((ProtoRandomTable)reward.ProtoId.Proto).Icon;
						break;
					case ProtoRandomItem.ItemType.card:
						iconName = ((ProtoCardUX)((ProtoCard)reward.ProtoId.Proto).UxId.Proto).Icon;
						break;
					case ProtoRandomItem.ItemType.resource:
						{
							// A resource reward with a null proto id keeps the table's empty or
							// "na" icon name.
							if (reward.ProtoId.IsNotNull)
							{
								iconName = UIManager.GetResourceIconName(reward.ProtoAsResource.ResourceType);
							}
						}
						break;
				}
			}

			costText.ResourceImage.sprite = UIManager.GetHackSpriteByName(iconName);
		});
	}

	/// <summary>Called when the quest is clicked.</summary>
	public void OnClicked()
	{
		RTSBuilderSim builderSim = Anvil.BuilderSim;
		if (_questInstance.IsComplete(builderSim))
		{
			//Claim the rewards
			ClaimQuestRewardCommand command = new ClaimQuestRewardCommand(_questInstance.Proto.Id);
			if (command.CanExecute(Anvil.BuilderSim))
			{
				BFAudioManager.PlaySound("ui_button_claim_quest_reward");
				//Check to see if we got a CardPack
				bool isCardPack = false;
				if (_questInstance.RewardsToGrantOnCompletion != null)
				{
					foreach (RandomItemResult result in _questInstance.RewardsToGrantOnCompletion)
					{
						// One card among the rewards is enough to show the chest reward dialog.
						if (result.Type == ProtoRandomItem.ItemType.card)
						{
							isCardPack = true;
							break;
						}
					}
				}
				//if its a card pack, show the reward dialog
				if (isCardPack == true)
				{
					ChestRewardDialog.SetupData setupData = new ChestRewardDialog.SetupData
					{
						NewRewards = _questInstance.RewardsToGrantOnCompletion,
						CurRewards = _questInstance.RewardsToGrantOnCompletion,
					};
					// The reward dialog is pushed before the command runs, so it shows the rewards
					// as listed before claiming.
					UIManager.Instance.PushDialog<ChestRewardDialog>(setupData);
				}
				Anvil.UxManager.ProcessBuilderCommand(command);

				// The callback is QuestsDialog.SetupQuests, which rebuilds the list so the claimed
				// quest moves or disappears.
				if (_claimCallback != null) _claimCallback();
			}
		}
		else
		{
			Anvil.ActiveUX.QuestManager.ShowMeButton(_questInstance.Proto);
			BFAudioManager.PlaySound("ui_button_open");
		}
	}
}
