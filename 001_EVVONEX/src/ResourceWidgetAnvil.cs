/*
 * Shows one game resource or stat, picked by ResourceType, as TextMeshPro text with an optional
 * sub-line and progress bar. RefreshData reads the current amount and, for capped resources, the
 * cap from Anvil.BuilderSim or Anvil.BattleSim. It passes them to an UpdateValue overload, which
 * either writes the number at once (force) or starts a LeanTween that rolls the shown number
 * toward the new one. UpdateTween and FinishTween redraw the text and fill as the tween runs and
 * ends. The fields mPreviousValue (number on screen), mTargetValue (where the roll is heading) and
 * mPreviousLimit (cap, or -1 when none was given) are shared by every path and decide how the text
 * is formatted. OnClick and OnClickConnections send taps to the shop, a message box, a food dialog
 * or a tooltip.
 */
using System;
using EVVONEX.Anvil;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class ResourceWidgetAnvil : MonoBehaviour
{
	/// <summary>
	/// RefreshData has no case for Iron, Builders, Dust or Favor, so widgets of those kinds keep
	/// whatever text they start with.
	/// </summary>
	public enum ResourceTypes
	{
		Gold,
		Wood,
		Stone,
		Iron,
		Gems,
		Builders,
		Dust,
		Food,
		Trophies,
		PlayerXP,
		Mana,
		Favor,
		StolenGold,
		StolenWood,
		Social,
		Ichor,
		Keys,
		Player,
		Connections,
		GodXP
	}

	/// <summary>
	/// When true, Start forces a first refresh and Update re-reads the sims every frame; when
	/// false, the widget only changes through direct calls to RefreshData or UpdateValue.
	/// </summary>
	public bool AutoUpdate = true;

	public TextMeshProUGUI ResourceValue;

	public TextMeshProUGUI ResourceSubValue;

	public ResourceWidgetAnvil.ResourceTypes ResourceType;

	/// <summary>
	/// The GodXP paths in Update and RefreshData run only while this is null or empty.
	/// </summary>
	public string God;

	public Slider ProgressBar;

	/// <summary>
	/// Only filled by AddGlowThreshhold here.
	/// </summary>
	public List<float> Glow_Threshholds = new List<float>();

	public Image GlowImage;

	public Image TickMarkPrefab;

	public Transform TickMarkParent;

	public Button AddMoreButton;

	private bool mAllowInteraction = true;

	/// <summary>
	/// Cap used for the "Max:" sub-line, the "value/cap" text and the bar fill; -1 means no cap has
	/// been set, and text is then the bare number.
	/// </summary>
	public float mPreviousLimit = -1f;

	/// <summary>
	/// Number currently on screen, moved frame by frame by UpdateTween; -1 until the first update.
	/// UpdatePlayerXP and UpdateGodXP reuse it as the last XP they saw.
	/// </summary>
	public float mPreviousValue = -1f;

	/// <summary>
	/// Tween duration in seconds passed to LeanTween.value; the Mana and stolen-loot cases set it
	/// to 0.2 before each update.
	/// </summary>
	public float mRollSpeed = 1f;

	/// <summary>
	/// Value the running tween is heading to; Update redraws text only while mPreviousValue differs
	/// from it.
	/// </summary>
	private float mTargetValue = -1f;

	private bool _showMax;

	private Mesh mProgressBarMesh;

	public bool AllowInteraction
	{
		get
		{
			return this.mAllowInteraction;
		}
		set
		{
			this.mAllowInteraction = value;
		}
	}

	private void Start()
	{
		// Turns on the "value/cap" display only for stolen-loot widgets, and only when a battle
		// sim exists and BuilderSim.GeneratedBattle is null.
		this._showMax = ((this.ResourceType == ResourceWidgetAnvil.ResourceTypes.StolenGold || this.ResourceType == ResourceWidgetAnvil.ResourceTypes.StolenWood) && Anvil.BattleSim != null && Anvil.BuilderSim.GeneratedBattle == null);
		if (this.AutoUpdate)
		{
			// A forced first refresh puts the real value on screen without a roll, so no tween
			// starts from the -1 initial value.
			this.RefreshData(true);
		}
	}

	public GameObject AddTickMark(float where)
	{
		Image image = UnityEngine.Object.Instantiate<Image>(this.TickMarkPrefab);
		image.gameObject.SetActive(true);
		// The x offset is a fraction of the parent's width; with where 0.25 and a width of 400 the
		// mark sits at x 100.
		image.transform.localPosition = new Vector3(where * this.TickMarkParent.transform.GetComponent<RectTransform>().rect.width, 0f, 0f);
		// Passing false keeps the local position set above, so the offset is measured from the new
		// parent.
		image.transform.SetParent(this.TickMarkParent, false);
		return image.gameObject;
	}

	public void AddGlowThreshhold(float where)
	{
		this.Glow_Threshholds.Add(where);
	}

	private void Update()
	{
		if (Anvil.BuilderSim == null)
		{
			return;
		}
		if (this.AutoUpdate)
		{
			// Passes false so a changed value rolls by tween instead of jumping.
			this.RefreshData(false);
			// Runs only while a roll is in progress; once FinishTween sets mPreviousValue to
			// mTargetValue this block is skipped.
			if (this.mPreviousValue != this.mTargetValue && this.ResourceValue != null)
			{
				if (this.mPreviousLimit != -1f)
				{
					this.ResourceValue.text = ((int)this.mPreviousValue).ToString();
					if (this.ResourceSubValue != null)
					{
						// A separate sub-label carries the cap, so the main label shows only the
						// value.
						this.ResourceSubValue.text = "Max: " + (int)this.mPreviousLimit;
					}
					else
					{
						this.ResourceValue.text = ((!this._showMax) ? ((int)this.mPreviousValue).ToString() : string.Format("{0}/{1}", (int)this.mPreviousValue, (int)this.mPreviousLimit));
					}
					if (this._showMax)
					{
						if (this.ResourceType == ResourceWidgetAnvil.ResourceTypes.StolenGold || this.ResourceType == ResourceWidgetAnvil.ResourceTypes.StolenWood)
						{
							// For stolen loot with _showMax, the label is replaced by the cap
							// alone; with 120 of 500 stolen it ends as "500", not "120/500".
							this.ResourceValue.text = ((int)this.mPreviousLimit).ToString();
						}
					}
				}
				else
				{
					switch (this.ResourceType)
					{
					case ResourceWidgetAnvil.ResourceTypes.PlayerXP:
						// XP widgets show the rank level rather than the raw XP number.
						this.ResourceValue.text = RTSData.LoadedData.GetPlayerRankForXp(Anvil.BuilderSim.PlayerXp).Level.ToString();
						break;
					case ResourceWidgetAnvil.ResourceTypes.GodXP:
						if (string.IsNullOrEmpty(this.God))
						{
							this.ResourceValue.text = Anvil.BuilderSim.GetCurrentGodLevel().ToString();
						}
						break;
					default:
						this.ResourceValue.text = ((!this._showMax) ? ((int)this.mPreviousValue).ToString() : string.Format("{0}/{1}", (int)this.mPreviousValue, (int)this.mPreviousLimit));
						if (this._showMax)
						{
							if (this.ResourceType == ResourceWidgetAnvil.ResourceTypes.StolenGold || this.ResourceType == ResourceWidgetAnvil.ResourceTypes.StolenWood)
							{
								this.ResourceValue.text = ((int)this.mPreviousLimit).ToString();
							}
						}
						break;
					}
				}
			}
		}
	}

			/// <summary>
			/// Reads the sim value for this widget's ResourceType and routes it to the matching
			/// update. Player and Connections write their text directly. Capped resources pass
			/// value and cap; uncapped ones pass only the value. Nothing happens while BuilderSim
			/// is null.
			/// </summary>
			public void RefreshData(bool force = false)
			{
				RTSBuilderSim builderSim = Anvil.BuilderSim;
				if (builderSim == null)
				{
					return;
				}
				RTSBattleSim battleSim = Anvil.BattleSim;
				switch (this.ResourceType)
				{
				// ResourceSubValue is used without a null check here, so Player widgets need both
				// labels assigned.
				case ResourceWidgetAnvil.ResourceTypes.Player:
					this.ResourceValue.text = Anvil.BuilderSim.Player.Name;
					if (GuildManagerUX.Instance.CurrentGuild != null)
					{
						this.ResourceSubValue.text = GuildManagerUX.Instance.CurrentGuild.Name;
					}
					else
					{
						this.ResourceSubValue.text = string.Empty;
					}
					break;
				case ResourceWidgetAnvil.ResourceTypes.Gems:
				{
					// Uncapped resource: the single-argument overload leaves mPreviousLimit as it
					// was.
					int value = builderSim.GetResourceAmount(RTSResource.gems).ToInt();
					this.UpdateValue(value, force);
					break;
				}
				case ResourceWidgetAnvil.ResourceTypes.Keys:
				{
					int value = builderSim.GetResourceAmount(RTSResource.keys).ToInt();
					this.UpdateValue(value, force);
					break;
				}
				case ResourceWidgetAnvil.ResourceTypes.Social:
				{
					int value = builderSim.GetResourceAmount(RTSResource.honor).ToInt();
					this.UpdateValue(value, force);
					break;
				}
				case ResourceWidgetAnvil.ResourceTypes.Ichor:
				{
					int value = builderSim.GetResourceAmount(RTSResource.ichor).ToInt();
					int newLimit = builderSim.GetResourceCap(RTSResource.ichor).ToInt();
					this.UpdateValue(value, newLimit, force);
					break;
				}
				case ResourceWidgetAnvil.ResourceTypes.Gold:
				{
					int value = builderSim.GetResourceAmount(RTSResource.gold).ToInt();
					int newLimit = builderSim.GetResourceCap(RTSResource.gold).ToInt();
					this.UpdateValue(value, newLimit, force);
					break;
				}
				case ResourceWidgetAnvil.ResourceTypes.Wood:
				{
					int value = builderSim.GetResourceAmount(RTSResource.wood).ToInt();
					int newLimit = builderSim.GetResourceCap(RTSResource.wood).ToInt();
					this.UpdateValue(value, newLimit, force);
					break;
				}
				case ResourceWidgetAnvil.ResourceTypes.Stone:
				{
					int value = builderSim.GetResourceAmount(RTSResource.stone).ToInt();
					int newLimit = builderSim.GetResourceCap(RTSResource.stone).ToInt();
					this.UpdateValue(value, newLimit, force);
					break;
				}
				case ResourceWidgetAnvil.ResourceTypes.Trophies:
				{
					int value = builderSim.GetResourceAmount(RTSResource.trophies).ToInt();
					this.UpdateValue(value, force);
					break;
				}
				case ResourceWidgetAnvil.ResourceTypes.PlayerXP:
					this.UpdatePlayerXP(builderSim);
					break;
				case ResourceWidgetAnvil.ResourceTypes.Food:
				{
					int value = builderSim.GetResourceAmount(RTSResource.food).ToInt();
					int newLimit = builderSim.GetResourceCap(RTSResource.food).ToInt();
					this.UpdateValue(value, newLimit, force);
					break;
				}
				case ResourceWidgetAnvil.ResourceTypes.Mana:
				{
					// Mana, StolenGold and StolenWood read battleSim and its GeneratedBattle
					// without null checks, so these kinds need a running battle.
					FixedPointNumber newValue = battleSim.mAttackingArmy.CurrentPowerPoints;
					FixedPointNumber newLimit = battleSim.mAttackingArmy.MaxPowerPoints;
					// A short roll keeps the mana count in step with fast battle changes.
					this.mRollSpeed = 0.2f;
					this.UpdateValue(newValue, newLimit, force);
					break;
				}
				case ResourceWidgetAnvil.ResourceTypes.StolenGold:
				{
					// The total gold on offer is used as the cap, and the amount taken so far is
					// used as the value.
					int totalGoldAwarded = battleSim.GeneratedBattle.TotalGoldAwarded;
					int newValue = battleSim.TotalGoldRewarded.ToInt();
					this.mRollSpeed = 0.2f;
					this.UpdateValue(newValue, totalGoldAwarded, force);
					break;
				}
				case ResourceWidgetAnvil.ResourceTypes.StolenWood:
				{
					int totalWoodAwarded = battleSim.GeneratedBattle.TotalWoodAwarded;
					int newValue = battleSim.TotalWoodRewarded.ToInt();
					this.mRollSpeed = 0.2f;
					this.UpdateValue(newValue, totalWoodAwarded, force);
					break;
				}
				case ResourceWidgetAnvil.ResourceTypes.Connections:
				{
					int connectionSlots = Anvil.BuilderSim.ConnectionSlots;
					// Shows followers over slots, for example "3/5", with no tween.
					this.ResourceValue.SetText(string.Format("{0}/{1}", FollowerManagerUX.Instance.TotalFollowers, connectionSlots));
					if (this.ProgressBar != null)
					{
						// The bar is held at zero for this kind rather than showing the follower
						// ratio.
						this.ProgressBar.value = 0f;
					}
					break;
				}
				case ResourceWidgetAnvil.ResourceTypes.GodXP:
					if (string.IsNullOrEmpty(this.God))
					{
						this.UpdateGodXP(Anvil.BuilderSim);
					}
					break;
				}
			}

	/// <summary>
	/// LeanTween onComplete handler: snaps the displayed value to the target, redraws the text in
	/// the same way as Update, sets the bar to the final ratio and hides the glow.
	/// </summary>
	private void FinishTween()
	{
		this.mPreviousValue = this.mTargetValue;
		if (this.mPreviousLimit != -1f)
		{
			this.ResourceValue.text = ((int)this.mPreviousValue).ToString();
			if (this.ResourceSubValue != null)
			{
				this.ResourceSubValue.text = "Max: " + (int)this.mPreviousLimit;
			}
			else
			{
				this.ResourceValue.text = ((!this._showMax) ? ((int)this.mPreviousValue).ToString() : string.Format("{0}/{1}", (int)this.mPreviousValue, (int)this.mPreviousLimit));
			}
			if (this._showMax)
			{
				if (this.ResourceType == ResourceWidgetAnvil.ResourceTypes.StolenGold || this.ResourceType == ResourceWidgetAnvil.ResourceTypes.StolenWood)
				{
					this.ResourceValue.text = ((int)this.mPreviousLimit).ToString();
				}
			}
			if (this.ProgressBar != null)
			{
				// For 250 of 1000 the bar fill is 0.25.
				this.ProgressBar.value = this.mPreviousValue / this.mPreviousLimit;
				if (this.GlowImage != null)
				{
					this.GlowImage.gameObject.SetActive(false);
				}
			}
		}
		else
		{
			this.ResourceValue.text = ((int)this.mPreviousValue).ToString();
		}
	}

	/// <summary>
	/// LeanTween per-frame handler; value is the interpolated number between the start and
	/// mTargetValue.
	/// </summary>
	private void UpdateTween(float value)
	{
		this.mPreviousValue = value;
		if (this.mPreviousLimit != -1f)
		{
			this.ResourceValue.text = ((int)this.mPreviousValue).ToString();
			if (this.ResourceSubValue != null)
			{
				this.ResourceSubValue.text = "Max: " + (int)this.mPreviousLimit;
			}
			else
			{
				this.ResourceValue.text = ((!this._showMax) ? ((int)this.mPreviousValue).ToString() : string.Format("{0}/{1}", (int)this.mPreviousValue, (int)this.mPreviousLimit));
			}
			if (this._showMax)
			{
				if (this.ResourceType == ResourceWidgetAnvil.ResourceTypes.StolenGold || this.ResourceType == ResourceWidgetAnvil.ResourceTypes.StolenWood)
				{
					this.ResourceValue.text = ((int)this.mPreviousLimit).ToString();
				}
			}
			if (this.ProgressBar != null)
			{
				float fill = this.mPreviousValue / this.mPreviousLimit;
				this.ProgressBar.value = fill;
				// The glow is switched on only while the roll is rising; a falling roll leaves it
				// as it was, and FinishTween hides it.
				if (this.GlowImage != null && this.mTargetValue > this.mPreviousValue)
				{
					this.GlowImage.gameObject.SetActive(true);
				}
			}
		}
		else
		{
			this.ResourceValue.text = ((int)this.mPreviousValue).ToString();
		}
	}

	/// <summary>
	/// Capped integer update. It acts when the value or cap changed, or when nothing has been shown
	/// yet (mPreviousValue -1). With force_ it writes text and fill at once; otherwise it starts a
	/// roll of mRollSpeed seconds from the number on screen.
	/// </summary>
	private void UpdateValue(int newValue, int newLimit, bool force_ = false)
	{
		if (newValue != this.mTargetValue || newLimit != this.mPreviousLimit || this.mPreviousValue == -1f)
		{
			if (force_)
			{
				this.mPreviousValue = newValue;
			}
			else
			{
				// Cancels any running roll on this object first, so two tweens never fight over
				// mPreviousValue.
				LeanTween.cancel(base.gameObject);
				LeanTween.value(base.gameObject, this.mPreviousValue, newValue, this.mRollSpeed).setOnUpdate(new Action<float>(this.UpdateTween)).onComplete = new Action(this.FinishTween);
			}
			// Target and cap are stored after the tween starts, and UpdateTween reads them on each
			// frame.
			this.mTargetValue = newValue;
			this.mPreviousLimit = newLimit;
			if (this.ResourceValue != null && force_ && this.mPreviousLimit != -1f)
			{
				this.ResourceValue.text = newValue.ToString();
				if (this.ResourceSubValue != null)
				{
					this.ResourceSubValue.text = "Max: " + this.mPreviousLimit;
				}
				else
				{
					if (this.ResourceType == ResourceWidgetAnvil.ResourceTypes.Mana)
					{
						// Mana widgets without a sub-label show only the current value, with no
						// cap.
						this.ResourceValue.text = ((int)this.mPreviousValue).ToString();
					}
					else if (this.mPreviousLimit != -1f)
					{
						this.ResourceValue.text = ((!this._showMax) ? ((int)this.mPreviousValue).ToString() : string.Format("{0}/{1}", (int)this.mPreviousValue, (int)this.mPreviousLimit));
					}
					if (this._showMax)
					{
						if (this.ResourceType == ResourceWidgetAnvil.ResourceTypes.StolenGold || this.ResourceType == ResourceWidgetAnvil.ResourceTypes.StolenWood)
						{
							this.ResourceValue.text = ((int)this.mPreviousLimit).ToString();
						}
					}
				}
			}
			if (this.ProgressBar != null && force_)
			{
				// Float division, so 30 of 120 gives a fill of 0.25 rather than integer 0.
				this.ProgressBar.value = (float)newValue / (float)newLimit;
			}
		}
	}

			/// <summary>
			/// Same flow as the capped int overload for FixedPointNumber inputs such as battle
			/// mana, with both values converted through ToFloat. The forced text path does not
			/// check mPreviousLimit against -1.
			/// </summary>
			public void UpdateValue(FixedPointNumber newValue, FixedPointNumber newLimit, bool force_ = false)
			{
				if (newValue.ToFloat() != this.mTargetValue || newLimit.ToFloat() != this.mPreviousLimit || this.mPreviousValue == -1f)
				{
					if (force_)
					{
						this.mPreviousValue = newValue.ToFloat();
					}
					else
					{
						LeanTween.cancel(base.gameObject);
						LeanTween.value(base.gameObject, this.mPreviousValue, newValue.ToFloat(), this.mRollSpeed).setOnUpdate(new Action<float>(this.UpdateTween)).onComplete = new Action(this.FinishTween);
					}
					this.mTargetValue = newValue.ToFloat();
					this.mPreviousLimit = newLimit.ToFloat();
					if (this.ResourceValue != null && force_)
					{
						this.ResourceValue.text = ((int)this.mPreviousValue).ToString();
						if (this.ResourceSubValue != null)
						{
							this.ResourceSubValue.text = "Max: " + (int)this.mPreviousLimit;
						}
						else
						{
							this.ResourceValue.text = ((!this._showMax) ? ((int)this.mPreviousValue).ToString() : string.Format("{0}/{1}", (int)this.mPreviousValue, (int)this.mPreviousLimit));
						}
						if (this._showMax)
						{
							if (this.ResourceType == ResourceWidgetAnvil.ResourceTypes.StolenGold || this.ResourceType == ResourceWidgetAnvil.ResourceTypes.StolenWood)
							{
								this.ResourceValue.text = ((int)this.mPreviousLimit).ToString();
							}
						}
					}
					if (this.ProgressBar != null && force_)
					{
						float value = newValue.ToFloat() / newLimit.ToFloat();
						this.ProgressBar.value = value;
					}
				}
			}

	/// <summary>
	/// Uncapped update. It compares only against mTargetValue, so a value change starts a new roll
	/// while an unchanged value leaves a running roll alone. It never touches mPreviousLimit or the
	/// progress bar, and a forced call still appends whatever mPreviousLimit holds after "Max:"
	/// when a sub-label exists.
	/// </summary>
	public void UpdateValue(int newValue, bool force_ = false)
	{
		if (newValue != this.mTargetValue || this.mTargetValue == -1f)
		{
			if (force_)
			{
				this.mPreviousValue = newValue;
			}
			else
			{
				LeanTween.cancel(base.gameObject);
				LeanTween.value(base.gameObject, this.mPreviousValue, newValue, this.mRollSpeed).setOnUpdate(new Action<float>(this.UpdateTween)).onComplete = new Action(this.FinishTween);
			}
			this.mTargetValue = newValue;
			if (this.ResourceValue != null && force_)
			{
				this.ResourceValue.text = newValue.ToString();
				if (this.ResourceSubValue != null)
				{
					this.ResourceSubValue.text = "Max: " + this.mPreviousLimit;
				}
				else
				{
					this.ResourceValue.text = ((!this._showMax) ? ((int)this.mPreviousValue).ToString() : string.Format("{0}/{1}", (int)this.mPreviousValue, (int)this.mPreviousLimit));
				}
				if (this._showMax)
				{
					if (this.ResourceType == ResourceWidgetAnvil.ResourceTypes.StolenGold || this.ResourceType == ResourceWidgetAnvil.ResourceTypes.StolenWood)
					{
						this.ResourceValue.text = ((int)this.mPreviousLimit).ToString();
					}
				}
			}
		}
	}

			/// <summary>
			/// Shows the player's rank level on the sub-label and progress toward the next rank on
			/// the bar. It returns early when XP has not changed since the last call, so per-frame
			/// calls from RefreshData cost little.
			/// </summary>
			public void UpdatePlayerXP(RTSBuilderSim sim)
			{
				if (sim == null)
				{
					return;
				}
				int playerXp = sim.PlayerXp;
				if (playerXp == this.mPreviousValue)
				{
					return;
				}
				this.mPreviousValue = playerXp;
				ProtoPlayerRank playerRankForXp = RTSData.LoadedData.GetPlayerRankForXp(playerXp);
				if (this.ResourceSubValue != null)
				{
					this.ResourceSubValue.text = string.Format("{0}", playerRankForXp.Level);
				}
				if (this.ProgressBar != null)
				{
					float value = 1f;
					ProtoPlayerRank nextPlayerRankForXp = RTSData.LoadedData.GetNextPlayerRankForXp(playerXp);
					if (nextPlayerRankForXp != null)
					{
						int xpIntoRank = playerXp - playerRankForXp.RequiredXp;
						int rankSize = nextPlayerRankForXp.RequiredXp - playerRankForXp.RequiredXp;
						// With the rank starting at 1000 XP, the next rank at 1500 and the player
						// at 1200, the fill is 200/500 = 0.4. At the top rank there is no next
						// rank, so the bar stays full at 1.
						value = (float)xpIntoRank / (float)rankSize;
					}
					this.ProgressBar.value = value;
				}
			}

			/// <summary>
			/// God XP version of UpdatePlayerXP. It skips unchanged XP, writes the god level to the
			/// sub-label, and fills the bar with current XP over the XP of the next god level.
			/// </summary>
			public void UpdateGodXP(RTSBuilderSim sim)
			{
				if (sim == null)
				{
					return;
				}
				int currentGodXP = Anvil.BuilderSim.GetCurrentGodXP();
				if (currentGodXP == this.mPreviousValue)
				{
					return;
				}
				this.mPreviousValue = currentGodXP;
				if (this.ResourceSubValue != null)
				{
					this.ResourceSubValue.text = string.Format("{0}", Anvil.BuilderSim.GetCurrentGodLevel());
				}
				if (this.ProgressBar != null)
				{
					float fill = 1f;
					int nextGodLevelXP = Anvil.BuilderSim.GetNextGodLevelXP();
					// With 300 XP and 1200 for the next level, the fill is 0.25.
					fill = (float)currentGodXP / (float)nextGodLevelXP;
					this.ProgressBar.value = fill;
				}
			}

	/// <summary>
	/// Handles taps on the widget. Gold, Wood and Food show a "Storage Full" box when the amount is
	/// at or above the cap; otherwise they open the shop. Gems opens the gem shop, and Social shows
	/// a tooltip. Every other enum member does nothing. The default case is reached only by an
	/// integer cast to ResourceTypes that names no member.
	/// </summary>
	public void OnClick()
	{
		switch (this.ResourceType)
		{
		case ResourceWidgetAnvil.ResourceTypes.Gold:
			if (Anvil.BuilderSim.GetResourceAmount(RTSResource.gold) >= Anvil.BuilderSim.GetResourceCap(RTSResource.gold))
			{
				UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Storage Full", "Increase your Player Rank to gain space for more resources.", null, null);
			}
			else
			{
				this.GoToShop(ProtoShopCategory.ResourcesCategory.Proto as ProtoShopCategory);
			}
			break;
		case ResourceWidgetAnvil.ResourceTypes.Wood:
			if (Anvil.BuilderSim.GetResourceAmount(RTSResource.wood) >= Anvil.BuilderSim.GetResourceCap(RTSResource.wood))
			{
				UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Storage Full", "Increase your Player Rank to gain space for more resources.", null, null);
			}
			else
			{
				this.GoToShop(ProtoShopCategory.ResourcesCategory.Proto as ProtoShopCategory);
			}
			break;
		case ResourceWidgetAnvil.ResourceTypes.Stone:
		case ResourceWidgetAnvil.ResourceTypes.Iron:
		case ResourceWidgetAnvil.ResourceTypes.Builders:
		case ResourceWidgetAnvil.ResourceTypes.Dust:
		case ResourceWidgetAnvil.ResourceTypes.Trophies:
		case ResourceWidgetAnvil.ResourceTypes.PlayerXP:
		case ResourceWidgetAnvil.ResourceTypes.Mana:
		case ResourceWidgetAnvil.ResourceTypes.Favor:
		case ResourceWidgetAnvil.ResourceTypes.StolenGold:
		case ResourceWidgetAnvil.ResourceTypes.StolenWood:
		case ResourceWidgetAnvil.ResourceTypes.Ichor:
		case ResourceWidgetAnvil.ResourceTypes.Keys:
		case ResourceWidgetAnvil.ResourceTypes.Player:
		case ResourceWidgetAnvil.ResourceTypes.Connections:
		case ResourceWidgetAnvil.ResourceTypes.GodXP:
			break;
		case ResourceWidgetAnvil.ResourceTypes.Gems:
			this.GoToShop(ProtoShopCategory.GemsCategory.Proto as ProtoShopCategory);
			break;
		case ResourceWidgetAnvil.ResourceTypes.Food:
			if (Anvil.BuilderSim.GetResourceAmount(RTSResource.food) >= Anvil.BuilderSim.GetResourceCap(RTSResource.food))
			{
				UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Storage Full", "Increase your Player Rank to gain space for more resources.", null, null);
			}
			else if (Anvil.ActiveUX as RTSBuildModeUX != null)
			{
				this.GoToShop(ProtoShopCategory.ResourcesCategory.Proto as ProtoShopCategory);
			}
			else
			{
				UIManager.Instance.PushDialog<FoodOfferDialog>(RTSResource.food, null);
			}
			break;
		case ResourceWidgetAnvil.ResourceTypes.Social:
		{
			// Tooltip text comes from the "social" entry of the ui_info_popups property bag. It is
			// shown only when the widget sits inside a DialogBase.
			ProtoPropertyBag popupTexts = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("ui_info_popups", false);
			DialogBase dialog = base.GetComponentInParent<DialogBase>();
			if (dialog != null)
			{
				dialog.ShowTooltip(base.gameObject, "Aether", popupTexts.GetString("social", null), false, TextAlignmentOptions.Center, false, null, false);
			}
			break;
		}
		default:
			throw new ArgumentOutOfRangeException();
		}
	}

	public void OnClickConnections()
	{
		ProtoPlayerRank playerRankForXp = RTSData.LoadedData.GetPlayerRankForXp(Anvil.BuilderSim.PlayerXp);
		// The limit is the rank's free slots plus its purchasable ones; with 3 + 2 and 5 slots
		// already owned, the message box shows instead of the shop.
		if (Anvil.BuilderSim.ConnectionSlots >= playerRankForXp.ConnectionSlots + playerRankForXp.PurchasableConnectionSlots)
		{
			UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Connections Full", "Increase your Player Rank to get more connection slots.", null, null);
		}
		else
		{
			this.GoToShop(ProtoShopCategory.SocialCategory.Proto as ProtoShopCategory);
		}
	}

	private void GoToShop(ProtoShopCategory category)
	{
		// If a shop is already on top, it is switched to the new category instead of pushing a
		// second shop dialog.
		if (UIManager.Instance.IsDialogOnTop<ShopDialog>())
		{
			UIManager.Instance.GetTopDialog<ShopDialog>().PopulateShop(category);
		}
		else
		{
			UIManager.Instance.PushDialog<ShopDialog>(new ShopDialog.SetupState
			{
				Category = category
			}, null);
		}
	}
}
