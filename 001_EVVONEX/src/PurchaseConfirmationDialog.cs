/*
 * Shows a shop item's name, description and price, and on purchase builds a buy or gift command,
 * checks it against the builder sim, and then runs it. Setup must run first because it stores the
 * SetupData that OnClickPurchase reads. Some outcomes wait for a server response behind a
 * ConnectingDialog, and others show the result at once. PlayResult stamps the result and closes
 * the dialog after a delay. If a ChestRewardDialog is on the stack at that point, closing waits
 * until OnFocused runs again.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Server;
using EVVONEX.UX.RTS;
using EVVONEX.Core;
using EVVONEX.Core.Localization;
using EVVONEX.Core.Math;

/// <summary>The purpose of this class is: drives the purchase confirmation dialog.</summary>
public class PurchaseConfirmationDialog : DialogBaseWithListener
{
	/// <summary>The dialog title.</summary>
	public TextMeshProUGUI Title;
	/// <summary>The dialog description.</summary>
	public TextMeshProUGUI Description;
	/// <summary>The message to display after the purchase.</summary>
	public TextMeshProUGUI ResultMessage;
	/// <summary>The purchase button.</summary>
	public BFResourceButton PurchaseButton;
	/// <summary>The resources panel.</summary>
	public GameObject ResourcesPanel;
	/// <summary>The prefab for the resource items.</summary>
	public GameObject ResourceItemPrefab;
	/// <summary>The FX to play when the result is slammed.</summary>
	public GameObject ResultFX;
	/// <summary>The object for the result stamp.</summary>
	public BF3DSlam ResultSlam;

	/// <summary>The setup data for the dialog.</summary>
	private SetupData mData;
	/// <summary>Whether or not we're waiting for the card pack dialogs to show.</summary>
	private bool _waitingForCardPack;

	/// <summary>Data to setup the dialog with.</summary>
	public class SetupData
	{
		public ProtoShopItem shopItem;
		/// <summary>
		/// Shown on the purchase button as the price; the currency type comes from
		/// shopItem.CostResource instead.
		/// </summary>
		public FixedPointNumber cost;
	}

	/// <summary>Sets up the dialog.</summary>
	/// <param name="setupData">the SetupData to setup the dialog with</param><param name="callback">the callback for the setup</param>
	public override void Setup(object setupData, System.Action callback)
	{
		// setupData must be a SetupData; any other object leaves mData null, and the next line
		// then throws.
		mData = setupData as SetupData;
		Title.SetText(mData.shopItem.FriendlyName);
		Description.SetText(mData.shopItem.FriendlyDesc);
		PurchaseButton.Init("Purchase", mData.shopItem.CostResource.ResourceType, mData.cost);

		if (mData.shopItem.Type == ProtoShopItem.ProtoShopItemType.resource_percentage)
		{
			// The proto id's Name must exactly match an RTSResource member name, or Enum.Parse
			// throws.
			RTSResource resource = (RTSResource)System.Enum.Parse(typeof(RTSResource), mData.shopItem.ProtoId.Name);

			FixedPointNumber cap = Anvil.BuilderSim.GetResourceCap(resource);
			// Quantity is read as a percentage of the cap, e.g. Quantity 25 with cap 1000 gives 25
			// / 100 * 1000 = 250.
			FixedPointNumber amount = FixedPointNumber.Create((long)mData.shopItem.Quantity) / FixedPointNumber.OneHundred * cap;

			if (resource != RTSResource.food)
			{
				// Clamps to the room left under the cap, e.g. with 900 of 1000 already stored, 250
				// becomes 100.
				amount = FixedPointNumber.Min(amount, (cap - Anvil.BuilderSim.GetResourceAmount(resource)));
			}
			else
			{
				amount = FixedPointNumber.Min((cap - Anvil.BuilderSim.GetResourceAmount(resource)), amount);
			}

			// A single-entry list makes SetupContainer create exactly one CostText, for index 0.
			List<int> list = new List<int> { (int)amount };
			UIHelpers.SetupContainer<CostText>(ResourceItemPrefab, ResourcesPanel, list, delegate(CostText costText, int i)
			{
				costText.Setup(resource, list[i]);
			});
		}

		// Invoked synchronously once the fields and resource preview are filled in.
		if (callback != null) callback();
	}

	/// <summary>Called when the user clicks the purchase button.</summary>
	public void OnClickPurchase()
	{
		ProtoShopItem _shopItem = mData.shopItem;
		if (_shopItem != null)
		{
			if (_shopItem.IsInAppPurchase)
			{
				// In-app purchases skip the command checks below and are handed off entirely.
				Anvil.ExecuteIAPShopItemPurchase(_shopItem, null);
				return;
			}
			UserCommand cmd = null;
			bool isGift;

			if (_shopItem.Recipient == ProtoShopItem.ProtoShopRecipient.self)
			{
				isGift = false;
				// A self-purchase passes an empty string where the gift command passes a message.
				cmd = new PurchaseShopItemCommand(_shopItem.Id, string.Empty);
			}
			else
			{
				isGift = true;
				cmd = new PurchaseShopGiftCommand(_shopItem.Id, Anvil.BuilderSim.Player.Name + " bought a " + _shopItem.FriendlyName + " for you!", "Purchase_gift");
			}

			List<string> reasons = new List<string>();
			// On failure, CanExecute fills reasons, which the branches after this if-block use to
			// choose the error shown.
			if (cmd.CanExecute(Anvil.BuilderSim, reasons))
			{
				BFAudioManager.PlaySound("ui_button_buy");
				ProtoPlayerRank currentRank = RTSData.LoadedData.GetPlayerRankForXp(Anvil.BuilderSim.PlayerXp);
				// Warns when the purchase would reach or pass the rank's slot limit, e.g. limit 5
				// + 5 = 10, owning 8 and buying 5 gives 13, so the prompt says only 2 will be
				// received. Equality also prompts.
				if (_shopItem.Type == ProtoShopItem.ProtoShopItemType.connections && currentRank.ConnectionSlots + currentRank.PurchasableConnectionSlots <= Anvil.BuilderSim.ConnectionSlots + _shopItem.Quantity)
				{
					UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckAndX, "Are you sure?", "You will only receive " + ((currentRank.ConnectionSlots + currentRank.PurchasableConnectionSlots) - Anvil.BuilderSim.ConnectionSlots) + " connection slots as you already have " + Anvil.BuilderSim.ConnectionSlots + "/" + (currentRank.ConnectionSlots + currentRank.PurchasableConnectionSlots), "Purchase", "Cancel",
						delegate
						{
							// Runs only if the player confirms, and shows success without waiting
							// for any response.
							Anvil.UxManager.ProcessBuilderCommand(cmd);
							PlayResult("Purchase Successful!", true);
						}, null);
				}


				else if (isGift)
				{
					// Pushed before the command and popped in both the success and failure
					// callbacks, so it never stays up.
					UIManager.Instance.PushDialog<ConnectingDialog>();

					Anvil.UxManager.ProcessBuilderCommand(cmd, delegate(Response res)
					{
						UIManager.Instance.PopDialog<ConnectingDialog>();
						PlayResult("You Sent: " + _shopItem.FriendlyName, true);
					}, delegate(Response res)
					{
						UIManager.Instance.PopDialog<ConnectingDialog>();
						object error;

						// Only the server error "NoRecipients" gets its own text; any other error,
						// or none, shows the item name.
						if (res.JSONObject.TryGetValue("error", out error))
						{
							switch (error as string)
							{
								case "NoRecipients":
									UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Unable to send:", "No friends to send gifts to.", OnExitButtonClicked, OnExitButtonClicked);
									break;
								default:
									UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Unable to send:", _shopItem.FriendlyName + "", OnExitButtonClicked, OnExitButtonClicked);
									break;
							}
						}
						else
						{
							UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Unable to send:", _shopItem.FriendlyName + "", OnExitButtonClicked, OnExitButtonClicked);
						}
					});
				}
				else if (cmd.IsServerFirst)
				{
					UIManager.Instance.PushDialog<ConnectingDialog>();
					// Server-first commands report success only from the server callback.
					Anvil.UxManager.ProcessBuilderCommand(cmd, delegate(Response res)
					{
						UIManager.Instance.PopDialog<ConnectingDialog>();
						PlayResult("Purchase Successful! Enjoy!", true);
					}, delegate(Response res)
					{
						string errorMsg = "An error occurred";
						object error;

						if (res.JSONObject.TryGetValue("error", out error))
						{
							errorMsg = error as string;
						}

						UIManager.Instance.PopDialog<ConnectingDialog>();
						// Closing the message box also closes this dialog.
						UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Unable to complete purchase.", errorMsg, this.OnExitButtonClicked, this.OnExitButtonClicked);
					});
				}
				else
				{
					// Commands that are neither gifts nor server-first run with no callbacks, and
					// success is shown at once.
					Anvil.UxManager.ProcessBuilderCommand(cmd, null, null);
					PlayResult("Purchase Successful! Enjoy!", true);
				}
			}
			else if (reasons.Contains(_shopItem.CostResource.ResourceType.ToString()))
			{
				if (_shopItem.CostResource.ResourceType != RTSResource.honor)
				{
					BFAudioManager.PlaySound("ui_error");
					if (_shopItem.CostResource.ResourceType == RTSResource.gems)
					{
						UIManager.Instance.PushDialog<GemUseDialog>(new GemUseDialog.SetupData { type = GemUseDialog.GemUseCases.NeedGems, });
					}
					else
					{
						UIManager.Instance.PushDialog<GemUseDialog>(new GemUseDialog.SetupData
						{
							type = GemUseDialog.GemUseCases.NeedResources,
							ResourceType = _shopItem.CostResource.ResourceType,
							ResourcesNeeded = _shopItem.CostAmount - Anvil.BuilderSim.GetResourceAmount(_shopItem.CostResource.ResourceType),
							CommandToExecute = cmd,
							callback = delegate
							{
								// Chest purchases keep this dialog open after the GemUseDialog
								// callback.
								if (_shopItem.Type != ProtoShopItem.ProtoShopItemType.chest)
								{
									this.OnExitButtonClicked();
								}
							}
						});
					}
				}
				else//honor
				{
					BFAudioManager.PlaySound("ui_error");
					// The honor resource is presented to the player as Aether.
					UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Not Enough Aether", "Gain more Aether by completing special Quests.", OnExitButtonClicked, OnExitButtonClicked);
				}
			}
			else if (reasons.Count > 0)
			{
				BFAudioManager.PlaySound("ui_error");
				UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Error", reasons[0], OnExitButtonClicked, OnExitButtonClicked);
			}
		}
	}

	/// <summary>Plays the result of the purchase.</summary>
	/// <param name="message">the message to show</param><param name="success">whether the purchase was successful</param>
	private void PlayResult(string message, bool success)
	{
		// Unity's overloaded == is true for destroyed objects, so this skips a dialog torn down
		// before the server replied.
		if (this == null || gameObject == null || Fader == null) return;

		ResultMessage.SetText(message);
		Fader.Hide();

		LeanTween.delayedCall(0.3f, () =>
		{
			// Checked again because the dialog can be destroyed during the 0.3 second delay.
			if (this == null || gameObject == null || ResultSlam == null) return;

			if (success) ResultFX.SetActive(true);

			ResultSlam.Show();


			LeanTween.delayedCall(3.0f, () =>
			{
				// A reward dialog pushed during the purchase blocks the auto-close. The flag lets
				// OnFocused close this dialog once the reward dialog is gone.
				if (!UIManager.Instance.IsDialogOnStack<ChestRewardDialog>())
				{
					OnExitButtonClicked();
				}
				else
				{
					//Otherwise the most recent card pack is showing
					_waitingForCardPack = true;
				}
			});
		});
	}

	/// <summary>Called when the dialog is focused.</summary>
	/// <remarks>Only needed to automatically exit after card pack popups are closed.</remarks>
	public override void OnFocused()
	{
		if (_waitingForCardPack)
		{
			// Focus returns once the card pack dialogs above are popped, which completes the
			// deferred close.
			OnExitButtonClicked();
		}
		base.OnFocused();
	}
}
