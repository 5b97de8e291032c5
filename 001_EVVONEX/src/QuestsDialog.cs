using UnityEngine;
using UnityEngine.UI;
using EVVONEX.Anvil;
using EVVONEX.Core.Localization;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.UX.RTS;
using System.Collections.Generic;

/// <summary>The purpose of this class is: to drive the quests dialog.</summary>
public class QuestsDialog : DialogBaseWithListener
{
	/// <summary>The quests panel.</summary>
	[Header("Quests")]
	public GameObject QuestsPanel;
	/// <summary>The quest scroll panel.</summary>
	public BFScrollPanel QuestScrollPanel;

	/// <summary>The quests to display.</summary>
	List<QuestInstance> _quests;

	/// <summary>Setup this Dialog.</summary>
	/// <param name="state">the state to setup the dialog with</param><param name="callback">the callback after dialog is setup</param>
	public override void Setup(System.Object state, System.Action callback)
	{
		base.Setup(state, callback);
	}

	/// <summary>Show this Dialog.</summary>
	public override void Show()
	{
		base.Show();
	}

	/// <summary>Cleanup this dialog before closing.</summary>
	public override void Cleanup()
	{
		base.Cleanup();
		//Turning off ambient sounds during quest dialogs
		RTSBaseModeUX.UseRoomAmbientSounds = false;
	}

	/// <summary>Called when the dialog is focused.</summary>
	public override void OnFocused()
	{
		base.OnFocused();
		// Quests are rebuilt on every focus, so the list is current after dialogs stacked above it
		// close.
		SetupQuests();
	}

	/// <summary>Called after a UXEvent is fired.</summary>
	/// <param name="uxEvent">the uxEvent that was fired</param>
	protected override void HandleUXEvent(RTSBaseModeUX.RTSUXEvent uxEvent)
	{
		base.HandleUXEvent(uxEvent);
	}

	/// <summary>Setup the quests.</summary>
	private void SetupQuests()
	{
		List<QuestInstance> activeQuests = new List<QuestInstance>();
		List<QuestInstance> claimableQuests = new List<QuestInstance>();

		Anvil.BuilderSim.QuestManager.GetActiveQuestsForViewer(ref activeQuests);
		Anvil.BuilderSim.QuestManager.GetClaimableQuestsForViewer(ref claimableQuests);

		_quests = new List<QuestInstance>(activeQuests.Count + claimableQuests.Count);
		// Claimable quests come first; each list keeps the order the quest manager returns.
		_quests.AddRange(claimableQuests); //want complete ones first
		_quests.AddRange(activeQuests);

		if (QuestScrollPanel.SetupObjectFunction == null)
		{
			// Assigned once; the delegate reads the _quests field, so later rebuilds see the new
			// list without rebinding.
			QuestScrollPanel.SetupObjectFunction = delegate(int i, Transform t)
			{
				QuestItem item = t.GetComponent<QuestItem>();

				if (item != null)
				{
					item.Setup(_quests[i], SetupQuests);
				}
			};
		}

		QuestScrollPanel.SetupObjects(_quests);
	}
}
