using UnityEngine;
using UnityEngine.UI;
using TMPro;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using EVVONEX.Server;
using EVVONEX.Core;
using UnityEngine.Events;
using EVVONEX.Core.Localization;

/// <summary>The purpose of this class is: drives the screen to share your accomplishments after leveling up.</summary>
public class ShareDialog : DialogBase
{
	public enum ShareEventType
	{
		TownCenterUpgrade,
		TempleUpgrade,
		BuildingUpgrade,
		UnitUpgrade,
		UnitUnlock,
		GodUnlock,
		BattleShare,
		LeaderboardRank,
		PlayerRankUp,
		FeedQuest
	}

	/// <summary>A struct containing data regarding the share dialog.</summary>
	public struct SetupData
	{
		public ShareEventType type;
		public RTSBuilderObject building;
		public AttackRecord attackRecord;
		public ProtoId protoUnitCardId;
		public int number;
		public string action;
		public string prompt;
		public System.Action callback;
	}

	/// <summary>The user's input, for the story, if given.</summary>
	public TMP_InputField TextInput;
	/// <summary>The Title for the reward card.</summary>
	public TextMeshProUGUI Title;
	/// <summary>The Image for the reward card.</summary>
	public Image Image;

	/// <summary>Whether or not we need to reactivate the overlay, once this dialog closes.</summary>
	bool _needToReactivateBuilderOverlay = false;

	/// <summary>The setup data to use.</summary>
	SetupData _setup;

	/// <summary>Sets up the Dialog before it is shown or focused.</summary>
	/// <param name="setupData">the SetupData to setup with</param><param name="callback">the callback after setup is complete</param>
	public override void Setup(object setupData, System.Action callback)
	{
		// Unboxing throws if setupData is null or not a ShareDialog.SetupData.
		_setup = (SetupData)setupData;

		switch (_setup.type)
		{
			case ShareEventType.TownCenterUpgrade:
				Title.text = ((ProtoCardUX)_setup.building.RuntimeCardReference.CardProto.UxId.Proto).FriendlyName + " Reached Level " + _setup.building.ProtoBuilding.Stars;
				break;
			case ShareEventType.PlayerRankUp:
				Title.text = "You are now player rank " + RTSData.LoadedData.GetPlayerRankForXp(Anvil.BuilderSim.PlayerXp).Level;
				break;
			case ShareEventType.BattleShare:
				Title.text = "Share Replay?";
				Image.sprite = UIManager.GetHackSpriteByName("HeadToTown");
				TextInput.gameObject.SetActive(false);
				break;
			case ShareEventType.LeaderboardRank:
				Title.text = "You are rank " + _setup.number + " on the leaderboard";
				Image.sprite = UIManager.GetHackSpriteByName("BuildIcon_Barracks");
				break;
			case ShareEventType.BuildingUpgrade:
				Title.text = ((ProtoCardUX)_setup.building.RuntimeCardReference.CardProto.UxId.Proto).FriendlyName + " Reached Level " + _setup.building.ProtoBuilding.Stars;
				break;
			case ShareEventType.UnitUpgrade:
				// Assumes the player owns an instance of this card; null here throws on the next
				// line.
				RTSCardInstanceData instance = Anvil.BuilderSim.CardManager.GetFirstInstanceofProtoID(_setup.protoUnitCardId);
				Title.text = instance.ProtoUX.FriendlyName + " Reached Level " + instance.Stars;

				ProtoCardUX ux = instance.ProtoUX;
				if (ux != null)
				{
					Sprite s = null;
					// The training icon is preferred, falling back to the general icon when it is
					// empty.
					s = UIManager.GetHackSpriteByName(!string.IsNullOrEmpty(ux.TrainingIcon) ? ux.TrainingIcon : ux.Icon);
					Image.sprite = s;
					Image.gameObject.SetActive(true);
				}
				break;
			case ShareEventType.UnitUnlock:
				RTSCardInstanceData unitData = Anvil.BuilderSim.CardManager.GetFirstInstanceofProtoID(_setup.protoUnitCardId);
				Title.text = ((ProtoCardUX)((ProtoCard)_setup.protoUnitCardId.Proto).UxId.Proto).FriendlyName + " Unlocked";

				ProtoCardUX unitUX = unitData.ProtoUX;
				if (unitUX != null)
				{
					Sprite s = null;
					s = UIManager.GetHackSpriteByName(!string.IsNullOrEmpty(unitUX.TrainingIcon) ? unitUX.TrainingIcon : unitUX.Icon);
					Image.sprite = s;
					Image.gameObject.SetActive(true);
				}
				break;
			case ShareEventType.FeedQuest:
				Title.text = _setup.prompt;
				break;
		}

		// The image frame is hidden when no case assigned a sprite, unless the prefab already
		// supplies one.
		Image.transform.parent.gameObject.SetActive(Image.sprite != null);

		if (callback != null) callback();
	}

	/// <summary>Called when the player clicks the share button.</summary>
	public void OnClickShare()
	{
		switch (_setup.type)
		{
			case ShareEventType.LeaderboardRank:
				FeedManagerUX.ShareLeaderboardRank(_setup.number, TextInput.text);
				break;
			case ShareEventType.PlayerRankUp:
				FeedManagerUX.ShareRankUp(RTSData.LoadedData.GetPlayerRankForXp(Anvil.BuilderSim.PlayerXp).Level, TextInput.text);
				break;
			case ShareEventType.BattleShare:
				FeedManagerUX.ShareBattleResults(Anvil.BuilderSim, _setup.attackRecord.RecordId, TextInput.text);
				break;
			case ShareEventType.TownCenterUpgrade:
				FeedManagerUX.ShareBuildingUpgrade(Anvil.BuilderSim, _setup.building, TextInput.text);
				break;
			case ShareEventType.BuildingUpgrade:
				FeedManagerUX.ShareBuildingUpgrade(Anvil.BuilderSim, _setup.building, TextInput.text);
				break;
			case ShareEventType.UnitUpgrade:
				FeedManagerUX.ShareUnitUpgrade(Anvil.BuilderSim, _setup.protoUnitCardId, TextInput.text);
				break;
			case ShareEventType.UnitUnlock:
				FeedManagerUX.ShareUnitUpgrade(Anvil.BuilderSim, _setup.protoUnitCardId, TextInput.text);
				break;
			case ShareEventType.FeedQuest:
				FeedManagerUX.ShareFeedQuest(_setup.action, TextInput.text);
				break;
		}

		// The dialog closes before the caller's callback, so the callback runs with this dialog
		// already dismissed.
		OnExitButtonClicked();
		if (_setup.callback != null) _setup.callback();
	}

	/// <summary>Cleanup prior to closing.</summary>
	public override void Cleanup()
	{
		base.Cleanup();
		// Cancels every LeanTween tween in the scene, not only this dialog's.
		LeanTween.cancelAll(false);
	}

	/// <summary>Hide this Dialog instead of waiting for Exit to complete.</summary>
	public override void Hide()
	{
		if (_needToReactivateBuilderOverlay)
		{
			Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(true);
		}

		base.Hide();
	}

	/// <summary>Called when the dialog is focused.</summary>
	public override void OnFocused()
	{
		base.OnFocused();

		// The builder overlay is hidden only when visible and active, and the flag makes Hide
		// restore only what this dialog turned off.
		if (Anvil.ActiveUX.OverlayDialog.GetComponent<CanvasGroup>().alpha != 0 &&
			Anvil.ActiveUX.OverlayDialog.gameObject.activeInHierarchy == true)
		{
			Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(false);
			_needToReactivateBuilderOverlay = true;
		}
	}
}
