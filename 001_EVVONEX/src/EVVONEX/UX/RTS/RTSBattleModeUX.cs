/*
 * Presents a running battle simulation. It requests the FX and unit assets a battle needs and
 * creates and places visuals for simulation objects. Each frame it drains the simulation's event
 * queue into handlers that animate units, spawn projectiles and ground effects, and play sounds.
 * Player clicks end in ObjectClicked or GroundClicked, and InvokeSelectedCard casts without a tap;
 * each checks the selected card's cooldown, mana and durability before issuing a cast command. The
 * current and last ModeType set the grid display, and entering a mode rebuilds wall pieces and
 * roads. On completion the battle is ended through a builder command and the player is sent to
 * results, a dialog or the builder.
 */
using System;
using System.Collections.Generic;
using System.Text;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using UnityEngine;

namespace EVVONEX.UX.RTS
{
	/// <summary>
	/// Battle-specific mode UX. mBattleSim holds the same simulation the base class was given, cast
	/// to RTSBattleSim in SetSimulation and cleared in Cleanup. Most members dereference it without
	/// a check, so they assume a battle sim is set between those two calls.
	/// </summary>
	public sealed class RTSBattleModeUX : RTSBaseModeUX
	{
		/// <summary>
		/// Interaction modes. Scout and SpawnUnit show the deploy grid and every other mode shows
		/// the attack grid (see UpdateVisualGridForMode).
		/// </summary>
		public enum ModeType
		{
			Default = 0,
			SpawnUnit = 1,
			Scout = 2,
			SelectTargetForAbility = 3,
		}

		/// <summary>
		/// Forwards to the static flag on RTSBattleSim, so it applies to every battle sim at once.
		/// When true, the click and invoke paths skip their cooldown, cost and durability
		/// pre-checks and GroundClicked ignores the deploy limit. A cast still needs
		/// CanPayAbilityCost to pass before the command is issued.
		/// </summary>
		public static bool InfiniteMana
		{
			get { return RTSBattleSim.InfiniteMana; }
			set { RTSBattleSim.InfiniteMana = value; }
		}

		/// <summary>
		/// Persisted in PlayerPrefs as an int under a fixed key. Any stored value above 0 reads as
		/// true, and the setter writes 1 or 0.
		/// </summary>
		public static bool EnableDebugDamageBuffVisuals
		{
			get { return PlayerPrefs.GetInt("EnableDebugDamageBuffVisuals", 0) > 0; }
			set { PlayerPrefs.SetInt("EnableDebugDamageBuffVisuals", value ? 1 : 0); }
		}


		public RTSBattleSim mBattleSim;
		/// <summary>
		/// Single reused instance of TargetingIndicatorPrefab, created on the first ground flare by
		/// SpawnTargetingIndicator and destroyed in Cleanup.
		/// </summary>
		private GameObject mFlareTargetIndicator;
		private GameObject mFirstTargetIndicator;
		/// <summary>
		/// Mode to return to on Back. EnterMode stores the current mode here before switching, so
		/// only one level of history exists.
		/// </summary>
		private ModeType mLastMode;
		private ModeType mMode;
		public GameObject CardObj;
		public int LastBuildingDestroyed = -1;
		/// <summary>
		/// Receives user-facing error text from ShowErrorMessage; while it is null, errors are
		/// dropped.
		/// </summary>
		public Action<string> ShowErrorMessageCallback;

		/// <summary>
		/// Seconds after a victory before the camera gathers survivors for victory mode.
		/// </summary>
		private const float cVictoryCameraDelay = 1f;
		/// <summary>
		/// Base delay in seconds before the victory dialog, added to
		/// BattleOverlay.UntilVictoryMessageFinished so the cheer and victory message play first.
		/// </summary>
		private const float cDialogDelay = 3f;
		/// <summary>
		/// Seconds between an AI auto battle completing and the load screen that returns to the
		/// builder.
		/// </summary>
		private const float cAIBattleDialogDelay = 0.5f;
		/// <summary>
		/// Zero delay for the non-scouting defeat dialog, which is still routed through
		/// mTimers.DelayedCall.
		/// </summary>
		private const float cDialogDelayLoss = 0f;

		/// <summary>
		/// -1 means no card is selected; otherwise it is an index into
		/// mAttackingArmy.BattleAbilities.
		/// </summary>
		private int mSelectedCard = -1;


		public int SelectedCardIndex
		{
			get { return mSelectedCard; }
		}

		/// <summary>
		/// Uses an as-cast, so this is null whenever OverlayDialog is absent or is some other
		/// dialog type.
		/// </summary>
		public BattleOverlay BattleOverlay
		{
			get { return OverlayDialog as BattleOverlay; }
		}

		public ModeType Mode
		{
			get { return mMode; }
		}

		/// <summary>
		/// Installs a battle input handler that points back at this instance and starts with
		/// UXEnabled false. Update later reads InputHandler, so this must run before the first
		/// frame.
		/// </summary>
		private void Start()
		{
			RTSBattleInput battleInput = new RTSBattleInput();
			battleInput.BattleModeUX = this;
			InputHandler = battleInput;
			UXEnabled = false;
		}

		/// <summary>
		/// Extends the base unit asset request so that every ability listed on the unit also has
		/// its FX requested.
		/// </summary>
		protected override void RequestRequiredUnitAssets(ProtoUnit unit, ProtoUnitUx ux, bool isMaxLevel, bool loadAlternateAssets = false)
		{
			base.RequestRequiredUnitAssets(unit, ux, isMaxLevel, loadAlternateAssets);

			RequestRequiredUnitAbilityAssets(unit, isMaxLevel);
		}

		/// <summary>
		/// Skips ability ids that do not resolve to a ProtoAbility and abilities whose UxId is
		/// null. The rest go through RequestRequiredAbilityAssets with the same max-level flag.
		/// </summary>
		private void RequestRequiredUnitAbilityAssets(ProtoUnit unit, bool isMaxLevel)
		{
			foreach (ProtoId abilityID in unit.AbilityIds)
			{
				ProtoAbility ability = abilityID.Proto as ProtoAbility;
				if (ability == null || ability.UxId.IsNull)
				{
					continue;
				}

				ProtoAbilityUx abilityUX = (ProtoAbilityUx)ability.UxId.Proto;

				RequestRequiredAbilityAssets(ability, abilityUX, isMaxLevel);
			}
		}

		/// <summary>
		/// After the base request, adds the projectile FX, the three ground-effect grades, the
		/// spell-tower cast and projectile FX and the buff FX to the FX cache requests, then the
		/// ability's effect assets.
		/// </summary>
		protected override void RequestRequiredAbilityAssets(ProtoAbility ability, ProtoAbilityUx ux, bool isMaxLevel)
		{
			base.RequestRequiredAbilityAssets(ability, ux, isMaxLevel);
			RequestRequiredAsset(ux.ProjectileFx, UxManager.FXAssetCache);
			RequestRequiredAsset(ux.GroundEffectAttackNormal, UxManager.FXAssetCache);
			RequestRequiredAsset(ux.GroundEffectAttackPlus, UxManager.FXAssetCache);
			RequestRequiredAsset(ux.GroundEffectAttackMinus, UxManager.FXAssetCache);
			RequestRequiredAsset(ux.SpellTowerCastFx, UxManager.FXAssetCache);
			RequestRequiredAsset(ux.SpellTowerProjectileFx, UxManager.FXAssetCache);
			RequestRequiredAsset(ux.BuffFx, UxManager.FXAssetCache);
			RequestRequiredAbilityEffectAssets(ability, isMaxLevel);
		}

		/// <summary>
		/// Buildings also get their destruction and melee-hit FX. The building also pulls in the
		/// abilities of the unit proto it is backed by through UnitProtoId, so towers get their
		/// attack FX.
		/// </summary>
		protected override void RequestRequiredBuildingAssets(ProtoBuilding bldg, ProtoBuildingUx ux, bool isMaxLevel)
		{
			base.RequestRequiredBuildingAssets(bldg, ux, isMaxLevel);
			RequestRequiredAsset(ux.DestructionFx, UxManager.FXAssetCache);
			RequestRequiredAsset(ux.MeleeDamageFx, UxManager.FXAssetCache);

			RequestRequiredUnitAbilityAssets((ProtoUnit)bldg.UnitProtoId.Proto, isMaxLevel);
		}

		/// <summary>
		/// Explosion FX prefab paths, preloaded into the FX cache by RequestsMiscRequiredAssets.
		/// </summary>
		public const string cFxExplosionSmall = "FX/Prefabs/Buildings/FX_Explosion_Small_01";
		public const string cFxExplosionMid = "FX/Prefabs/Buildings/FX_Explosion_Mid_01";
		public const string cFxExplosionLarge = "FX/Prefabs/Buildings/FX_Explosion_Large_01";

		/// <summary>
		/// The three explosions are only cached. The four requests with completion callbacks also
		/// store the loaded prefab in a property so later code can instantiate it directly.
		/// </summary>
		protected override void RequestsMiscRequiredAssets()
		{
			base.RequestsMiscRequiredAssets();
			RequestRequiredAsset(cFxExplosionSmall, UxManager.FXAssetCache);
			RequestRequiredAsset(cFxExplosionMid, UxManager.FXAssetCache);
			RequestRequiredAsset(cFxExplosionLarge, UxManager.FXAssetCache);
			RequestRequiredAsset("FX/Prefabs/FX_Flare_Target_01", UxManager.FXAssetCache, RequestTargetingIndicatorComplete);
			RequestRequiredAsset("FX/Prefabs/FX_Flare_Deploy_01", UxManager.FXAssetCache, RequestFirstTargetIndicatorComplete);
			RequestRequiredAsset("FX/Prefabs/Loot/FX_Stolen_Coins_01", UxManager.FXAssetCache, RequestStolenCoinsDooberPrefabComplete);
			RequestRequiredAsset("FX/Prefabs/Loot/FX_Wood_01", UxManager.FXAssetCache, RequestStolenWoodsDooberPrefabComplete);
		}

		/// <summary>
		/// Per-scenario requests. For each building in the battle, this loads the ground and
		/// projectile FX of its tower's dynamic spell, if it has one, and the visuals of the unit
		/// its spawner creates.
		/// </summary>
		protected override void RequestScenarioAssets()
		{
			base.RequestScenarioAssets();
			foreach (var unit in mBattleSim.ActiveUnits)
			{
				if (unit.IsBuilding)
				{
					if (unit.TowerDynamicSpell.IsNotNull)
					{
						ProtoAbilityUx ux = (ProtoAbilityUx)unit.TowerDynamicSpell.Spell.Ability.UxId.Proto;

						RequestRequiredAsset(ux.ProjectileFx, UxManager.FXAssetCache);
						RequestRequiredAsset(ux.GroundEffectAttackNormal, UxManager.FXAssetCache);
						RequestRequiredAsset(ux.GroundEffectAttackPlus, UxManager.FXAssetCache);
						RequestRequiredAsset(ux.GroundEffectAttackMinus, UxManager.FXAssetCache);

					}

					if (unit.HasUnitSpawner)
					{

						ProtoUnit protoUnit = unit.UnitSpawner.RuntimeCardReference.ProtoUnit;
						// A spawner whose card is at its max sublevel uses the max-level visual
						// when the unit defines one; otherwise the regular UX id is used. Both
						// branches pass isMaxLevel as true.
						if (unit.UnitSpawner.RuntimeCardReference.GetMaxSubLevel() == unit.UnitSpawner.RuntimeCardReference.Sublevel
								&& protoUnit.UxIdForMaxLevel.IsNotNull)
						{
							RequestRequiredUnitAssets(protoUnit, protoUnit.UxIdForMaxLevel.Proto as ProtoUnitUx, true);
						}
						else
						{
							RequestRequiredUnitAssets(protoUnit, protoUnit.UxId.Proto as ProtoUnitUx, true);
						}
					}
				}
			}
		}

		public GameObject OverlayCanvasPrefab { get; private set; }

		/// <summary>
		/// The completion callbacks below all follow one pattern. A null asset asserts with the
		/// asset name and leaves the property unchanged; otherwise the prefab is stored for later
		/// instantiation.
		/// </summary>
		private void RequestOverlayCanvasComplete(string assetName, GameObject asset)
		{
			if (asset == null)
			{
				BFDebug.Assert("asset != null: {0} failed to load".Fmt(assetName));
				return;
			}
			OverlayCanvasPrefab = asset;
		}

		public GameObject TargetingIndicatorPrefab { get; private set; }

		/// <summary>
		/// The stored prefab is instantiated by SpawnTargetingIndicator when a ground flare
		/// arrives.
		/// </summary>
		private void RequestTargetingIndicatorComplete(string assetName, GameObject asset)
		{
			if (asset == null)
			{
				BFDebug.Assert("asset != null: {0} failed to load".Fmt(assetName));
				return;
			}
			TargetingIndicatorPrefab = asset;
		}

		public GameObject FirstTargetIndicatorPrefab { get; private set; }

		private void RequestFirstTargetIndicatorComplete(string assetName, GameObject asset)
		{
			if (asset == null)
			{
				BFDebug.Assert("asset != null: {0} failed to load".Fmt(assetName));
				return;
			}

			FirstTargetIndicatorPrefab = asset;
		}

		public GameObject StolenCoinsDooberPrefab { get; private set; }

		/// <summary>
		/// Instantiated by HandleResourcesStolenEvent when gold is stolen.
		/// </summary>
		private void RequestStolenCoinsDooberPrefabComplete(string assetName, GameObject asset)
		{
			if (asset == null)
			{
				BFDebug.Assert("asset != null: {0} failed to load".Fmt(assetName));
				return;
			}

			StolenCoinsDooberPrefab = asset;
		}

		public GameObject StolenWoodsDooberPrefab { get; private set; }

		/// <summary>
		/// Instantiated by HandleResourcesStolenEvent when wood is stolen.
		/// </summary>
		private void RequestStolenWoodsDooberPrefabComplete(string assetName, GameObject asset)
		{
			if (asset == null)
			{
				BFDebug.Assert("asset != null: {0} failed to load".Fmt(assetName));
				return;
			}

			StolenWoodsDooberPrefab = asset;
		}


		/// <summary>
		/// mBattleSim is assigned before the base call, so any override the base invokes already
		/// sees it. A sim that is not an RTSBattleSim, or a null sim, leaves mBattleSim null.
		/// </summary>
		protected override void SetSimulation(RTSSimulation sim)
		{
			mBattleSim = sim as RTSBattleSim;
			base.SetSimulation(sim);
			if (sim == null)
			{
				return;
			}
		}

		/// <summary>
		/// The camera is reset only when the builder sim has no generated battle. The base
		/// ShowDialog, and with it the callback, runs only after the BattleOverlay has opened; the
		/// versus dialog, if present, then plays out.
		/// </summary>
		public override void ShowDialog(Action<RTSBaseModeUX> callback)
		{
			if (EVVONEX.Anvil.Anvil.BuilderSim.GeneratedBattle == null)
			{
				TerrainVisual.ActiveCameraControl.ResetZoomAndPosition();
			}
			UIManager.Instance.GoToDialog<BattleOverlay>(new BattleOverlay.SetupState { mBaseMode = this },
			(BattleOverlay dialog) => { 
				base.ShowDialog(callback);

				if (UIManager.VersusDialog != null)
					UIManager.VersusDialog.PlayOut();
			});

		}


		void SpawnCitizens()
		{
		}

		/// <summary>
		/// Tells every tracked citizen to flee; EnterSpawnUnitMode calls this when deployment
		/// starts.
		/// </summary>
		public void CitizensFlee()
		{
			foreach (var citizen in mCitizens)
			{
				citizen.Flee();
			}
		}


		/// <summary>
		/// Creates visuals for every active unit during setup without using the preload pool, then
		/// spawns citizens.
		/// </summary>
		public override void PopulateTerrain()
		{
			foreach (var simObject in mBattleSim.ActiveUnits)
			{
				PlaceSimObject(simObject);
			}

			SpawnCitizens();
		}

		/// <summary>
		/// The guard stops the intro from restarting once battle music has begun. The first
		/// StartMusic plays the intro, and the second queues the looping battle state behind it.
		/// </summary>
		public void StartBattleMusic()
		{
			// Did we already play the battle start intro?
			if (CurrentMusicState != MusicState.BattleStart && CurrentMusicState != MusicState.ActiveBattle)
			{
				StartMusic(MusicState.BattleStart, !mBattleSim.GeneratedBattle.IsAIAutoBattle);

				// Second call to StartMusic will queue up its state music
				StartMusic(MusicState.ActiveBattle);
			}
		}

		/// <summary>
		/// FTUE battles start no music here unless they are also AI auto battles.
		/// </summary>
		public void OnBattleStart()
		{
			if (!mBattleSim.GeneratedBattle.IsFTUEBattle || mBattleSim.GeneratedBattle.IsAIAutoBattle)
			{
				StartBattleMusic();
			}
		}

		public override void UpdateMusicTimers()
		{
			base.UpdateMusicTimers();
		}

		/// <summary>
		/// Refuses, with a warning, a second visual for an instance id that is already mapped. With
		/// tryToUsePool (used for summons), a hidden preloaded visual for the same proto is rebound
		/// to the new sim object and shown. Otherwise a new visual is created asynchronously, and
		/// for gatehouses the four corner pieces are shown according to the GatehouseCorners bit
		/// flags.
		/// </summary>
		private void PlaceSimObject(RTSBattleObject simObject, bool tryToUsePool = false)
		{
			if (SimIDToUnityMap.ContainsKey(simObject.InstanceID))
			{
				Debug.LogWarningFormat("Attempted to create a second UX Object for a Sim Object: {0}! Skipped.", simObject);
				return;
			}

			// Try to find a stored UX unit in our pool
			List<RTSBattleObjectUX> preloadedUxObjs; 
			if (tryToUsePool && mPreloadedUnits.TryGetValue(simObject.ProtoUnit, out preloadedUxObjs) && preloadedUxObjs.Count > 0)
			{
				// The pooled visual was deactivated in PreloadUxForUnit, so it is placed and
				// snapped to its position before being shown again.
				RTSBattleObjectUX ux = preloadedUxObjs.PopLast();
				ux.SetSimObject(simObject);
				PlaceUx(ux);
				ux.Visual.gameObject.SetActive(true);
				return;
			}

			this.CreateObjectFromSimObject<RTSBattleObjectUX>(simObject, (RTSBattleObjectUX ux) =>
			{
				PlaceUx(ux);
				if (simObject.ProtoUnit.Tags[ProtoUnitTag.GateHouse])
				{
					var wallUX = ux.Visual.gameObject.GetComponent<GatehouseUX>();
					if (wallUX != null)
					{
						wallUX.SetVisibility((simObject.GatehouseCorners & RTSSimObject.cGatehouseNE) != 0
						, (simObject.GatehouseCorners & RTSSimObject.cGatehouseNW) != 0
						, (simObject.GatehouseCorners & RTSSimObject.cGatehouseSE) != 0
						, (simObject.GatehouseCorners & RTSSimObject.cGatehouseSW) != 0);
					}

				}
			});
		}

		/// <summary>
		/// Shared placement step. Expansion blockers get an ExpansionVisualController, and the
		/// visual is registered in SimIDToUnityMap and moved to its sim position. Summon effects
		/// play only when the battle is already running, so units placed during setup appear
		/// without them.
		/// </summary>
		private void PlaceUx(RTSBattleObjectUX ux)
		{
			RTSSimObject simObject = ux.SimObject;
			if (simObject.IsExpansionBlocker)
			{
				var expansionVisual = ux.Visual.gameObject.AddComponent<ExpansionVisualController>();
				expansionVisual.ObjectUX = ux;
				expansionVisual.PostCreate();
			}

			RegisterUXObject(simObject, ux);
			ux.UpdateGridPositionForCreation();
			ux.SetToSimPosition();
			if (mBattleSim.IsBattleRunning)
			{
				ux.PlaySummonEffects();
			}


		}

		/// <summary>
		/// Gets or creates the pool list for the proto. One visual is created per call, hidden, and
		/// appended when its load completes. count only sets the capacity of a newly created list.
		/// </summary>
		private void PreloadUxForUnit(ProtoUnit protoUnit, bool isMaxLevel, int count = 1)
		{
			List<RTSBattleObjectUX> preloadedUxObjs;
			if (!mPreloadedUnits.TryGetValue(protoUnit, out preloadedUxObjs))
			{
				preloadedUxObjs = new List<RTSBattleObjectUX>(count);
				mPreloadedUnits.Add(protoUnit, preloadedUxObjs);
			}
			this.CreateUXObjectFromPrefab<RTSBattleObjectUX>(protoUnit.Id, isMaxLevel, (RTSBattleObjectUX ux) =>
			{
				ux.Visual.gameObject.SetActive(false);
				preloadedUxObjs.Add(ux);
			});
		}

		/// <summary>
		/// Selecting a different index updates the deployment preview for that ability when
		/// updateGrid is set; -1 or an out-of-range index clears the landing cells and deployment
		/// instead. Passing the already-selected index deselects it without touching the grid.
		/// Example: with 2 selected, a call with 2 gives -1; calling with 2 again gives 2 and
		/// refreshes the grid.
		/// </summary>
		public void SetSelectedCard(int index, bool updateGrid = true)
		{
			if (index != mSelectedCard)
			{
				mSelectedCard = index;
				BattleCardData abilityData = null;
				// The bounds check keeps out-of-range indices from indexing the list, but such an
				// index still becomes mSelectedCard.
				if (index != -1 && index < mBattleSim.mAttackingArmy.BattleAbilities.Count)
				{
					abilityData = mBattleSim.mAttackingArmy.BattleAbilities[index];
				}
				if (abilityData != null && updateGrid)
				{
					TerrainVisual.DeploymentUX.UpdateDeployment(abilityData.Ability.mProtoAbility);
				}
				else
				if (updateGrid)
				{
					TerrainVisual.Grid.BuildLandingCellStates(ProtoId.Null);
					TerrainVisual.DeploymentUX.ClearDeployment();
				}
			}
			else
			{
				mSelectedCard = -1;
			}
		}

		/// <summary>
		/// Options for SpawnProjectile. PlayGroundEffect is the inverse of DontPlayGroundEffect, so
		/// a default-initialized struct plays the ground effect.
		/// </summary>
		public struct SpawnProjectileParams
		{
			public string PrefabName;
			public string AttachName;
			public GameObject AttachGO;
			public FixedPointNumber ArcHeight;
			public DamageValueGrading DamageGrade;
			public bool FromSpellTower;
			public bool TrackTarget;
			public bool DontPlayGroundEffect;
			public bool PlayGroundEffect { get { return !DontPlayGroundEffect; } }
		}

		/// <summary>
		/// Spawns the visual for one projectile. The impact sound and ground effect are scheduled
		/// for when hitTime arrives. The projectile is then built asynchronously, with a flight
		/// duration equal to the time left until hitTime. The method returns early when the
		/// attacker has no visual or is not a battle object.
		/// </summary>
		public void SpawnProjectile(BattleEventInstigatorData instigator, GameObject targetObj, Vector3 targetPos, TimeSpan hitTime, SpawnProjectileParams args)
		{
			var attacker = GetUnitByInstanceID(instigator.UnitId);
			RTSAbility sourceAbility = instigator.Ability;
			if (attacker == null || attacker.Visual == null)
			{
				return;
			}
			// Terrain, timers and the projectile list come from the attacker's own battle UX. The
			// game time used for delays comes from this instance's sim.
			RTSBattleModeUX activeUX = attacker.ParentBattleUX;

			RTSBattleObject attackerBattleObject = attacker.SimObject as RTSBattleObject;
			if (attackerBattleObject == null)
			{
				return;
			}

			// GROUND EFFECT ON IMPACT!
			ProtoAbilityUx abilityUx = instigator.ProtoAbilityUx;
			// This will happen after a small delay so that it looks like it the effect starts when the projectile connects with a unit
			if (abilityUx != null && args.PlayGroundEffect)
			{
				Vector3 targetWorldPos;
				Vector3 targetGridPos;
				if (targetObj != null)
				{
					// "Planted" ability -- attach to the target object
					targetWorldPos = targetObj.transform.position;
					targetGridPos = activeUX.TerrainVisual.WorldToGridPosition(targetWorldPos);
				}
				else
				{
					// Ground Target 
					targetWorldPos = targetPos;
					targetGridPos = activeUX.TerrainVisual.WorldToGridPosition(targetWorldPos);
					// A ground target below the grid plane is clamped to height 0. A planted
					// target keeps its height.
					if (targetGridPos.y < 0)
						targetGridPos.y = 0;
				}

				if (abilityUx != null && !string.IsNullOrEmpty(abilityUx.SoundFx))
				{
					// The delay is the number of seconds from now until impact. Example: hitTime
					// 12.5 s with current time 12.0 s gives 0.5 s.
					float delay = (float)(hitTime - mBattleSim.CurrentGameTime).TotalSeconds;
					activeUX.mTimers.DelayedCall(delay, delegate(UXTimer t)
					{
						// distance from listener is computed in UnityPlaySound
						BFAudioManager.PlayCompositeSound(abilityUx.SoundFx, targetWorldPos);
					});
				}

				// -1 means no radius and is passed on unchanged. A positive sim radius is scaled
				// into world units. Example: radius 2 with a scale of 0.5 gives 1.0.
				float radius = -1;
				if (sourceAbility.RootEffect.Radius > FixedPointNumber.Zero)
				{
					radius = sourceAbility.RootEffect.Radius.ToFloat();
					radius *= TerrainVisual.Grid.SimUnitsToWorldUnitsScale1D;
				}

				string groundFxName = abilityUx.GetGroundEffect(args.DamageGrade);
				if (!string.IsNullOrEmpty(groundFxName))
				{
					float delay = (float)(hitTime - mBattleSim.CurrentGameTime).TotalSeconds;
					activeUX.mTimers.DelayedCall(delay, delegate(UXTimer t)
					{
						if (activeUX != null && activeUX.TerrainVisual != null)
						{
							// Uses the grid position captured when this method ran, not where the
							// target is at impact.
							Vector3 pos = new Vector3(targetGridPos.x, targetGridPos.y, targetGridPos.z);
							activeUX.PlayEffectInWorld(groundFxName, string.Empty, pos, radius);
						}
					});
				}
			}

			// done handling ground effect

			UxManager.FXAssetCache.LoadAsset<GameObject>(args.PrefabName, this, delegate(GameObject asset)
			{
				// Runs when the prefab load completes, which may be after this method has
				// returned. A failed load asserts and spawns no projectile, but the sound and
				// ground effect already scheduled above still fire.
				if (asset == null)
				{
					BFDebug.Assert("Failed to load: {0}".Fmt(args.PrefabName));
					return;
				}

				GameObject newGO = GameObject.Instantiate(asset);

				// Kept inactive while the visual component and transforms are set up, and
				// activated only at the end.
				newGO.SetActive(false);

				// Still need to add a Visual Component. Should this be more general? or somehow the same component as the regular stuff?
				// I don't want to attach to any other object since that object could go away....
				RTSBaseObjectVisual v = newGO.GetComponent<RTSBaseObjectVisual>();
				if (v == null)
				{
					v = newGO.AddComponent<RTSBaseObjectVisual>();
				}

				RTSBattleProjectileUx newProj = new RTSBattleProjectileUx();
				newProj.mSimulation = this.mBattleSim;
				// The flight time equals the time left until impact, so the projectile reaches its
				// end point when the sim applies the hit.
				newProj.Duration = (float)(hitTime - mBattleSim.CurrentGameTime).TotalSeconds;
				newProj.TimeLeft = newProj.Duration;

				newProj.SetVisual(v);
				newProj.SetParent(activeUX.TerrainVisual.EffectsParent);
				newProj.Visual.gameObject.name = "bullet";
				newProj.Visual.transform.position = attacker.Visual.transform.position;
				newProj.Visual.transform.rotation = attacker.Visual.transform.rotation;
				// The start point defaults to the attacker's root. An explicit AttachGO overrides
				// it; otherwise a child named AttachName is used if one is found.
				newProj.TargetOffset = UnityEngine.Vector3.zero;
				// Attach to a named spot on the object if specified
				if (args.AttachGO != null)
				{
					newProj.Visual.transform.position = args.AttachGO.transform.position;
					newProj.Visual.transform.rotation = args.AttachGO.transform.rotation;
				}
				else if (!string.IsNullOrEmpty(args.AttachName))
				{
					GameObject parent = Utility.GetNamedChild(attacker.Visual.gameObject, args.AttachName);
					if (parent != null)
					{
						newProj.Visual.transform.position = parent.transform.position;
						newProj.Visual.transform.rotation = parent.transform.rotation;
					}
				}
				// A start point below ground is lifted to height 0 before being recorded as
				// StartPos.
				if (newProj.Visual.transform.position.y < 0)
				{
					newProj.Visual.transform.position = new UnityEngine.Vector3(newProj.Visual.transform.position.x, 0, newProj.Visual.transform.position.z);
				}
				newProj.StartPos = newProj.Visual.transform.position;
				if (targetObj != null)
				{
					newProj.TargetGO = targetObj;
					newProj.TrackTarget = args.TrackTarget;
					newProj.EndPos = targetObj.transform.position;

					// Aims at a child named chest when one exists. Otherwise it aims at the centre
					// of a BoxCollider, and with neither it keeps a zero offset on the target's
					// origin.
					GameObject targetAttach = Utility.GetNamedChild(targetObj, "chest");
					if (targetAttach != null)
					{
						newProj.TargetOffset = targetAttach.transform.position - targetObj.transform.position;
					}
					else
					{
						BoxCollider collider = targetObj.GetComponent<BoxCollider>();
						if (collider != null)
						{
							Bounds colBounds = collider.bounds;
							newProj.TargetOffset = colBounds.center - targetObj.transform.position;
						}
					}

					// For beam-style FX, the line renderer is stretched from StartPos to
					// targetPos, not to the target object's current position.
					LineRenderer lineRenderer = newProj.Visual.transform.GetComponentInChildren<LineRenderer>();

					if (lineRenderer != null)
					{
						lineRenderer.positionCount = 2;
						lineRenderer.SetPosition(0, newProj.StartPos);
						lineRenderer.SetPosition(1, targetPos);
					}
				}
				else
				{
					newProj.EndPos = targetPos;
				}

				// The arc height scales with the flight distance. Example: 10 world units apart
				// with ArcHeight 0.2 gives a peak of 2 units.
				float dist = (newProj.EndPos - newProj.StartPos).magnitude;
				newProj.ArcHeight = dist * args.ArcHeight.ToFloat();
				v.UXObject = newProj;
				newGO.SetActive(true);
				activeUX.Projectiles.Add(newProj);

			});
		}

		/// <summary>
		/// Plays only the Normal-grade ground effect of the instigating ability, immediately and
		/// without a projectile. It does nothing when the attacker has no visual, the ability has
		/// no UX, or no ground effect is set. Unlike SpawnProjectile, the height is always forced
		/// to 0.
		/// </summary>
		public void SpawnGroundFX(BattleEventInstigatorData instigator, GameObject targetObj, Vector3 targetPos, string prefabName)
		{
			RTSBattleObjectUX attacker = GetUnitByInstanceID(instigator.UnitId);
			if (attacker == null || attacker.Visual == null)
			{
				return;
			}
			RTSAbility sourceAbility = instigator.Ability;

			ProtoAbilityUx abilityUx = instigator.ProtoAbilityUx;
			if (abilityUx == null)
			{
				return;
			}
			string groundFxName = abilityUx.GetGroundEffect(DamageValueGrading.Normal);
			if (string.IsNullOrEmpty(groundFxName))
			{
				return;
			}

			Vector3 targetWorldPos;
			Vector3 targetGridPos;
			if (targetObj != null)
			{
				// "Planted" ability -- attach to the target object
				targetWorldPos = targetObj.transform.position;
				targetGridPos = TerrainVisual.WorldToGridPosition(targetWorldPos);
			}
			else
			{
				// Ground Target 
				targetWorldPos = targetPos;
				targetGridPos = TerrainVisual.WorldToGridPosition(targetWorldPos);
				targetGridPos.y = 0;
			}

			float radius = -1;
			if (sourceAbility.RootEffect.Radius > FixedPointNumber.Zero)
			{
				radius = sourceAbility.RootEffect.Radius.ToFloat();
				radius *= TerrainVisual.Grid.SimUnitsToWorldUnitsScale1D;
			}

			Vector3 pos = new Vector3(targetGridPos.x, 0, targetGridPos.z);
			PlayEffectInWorld(groundFxName, string.Empty, pos, radius);
		}

		/// <summary>
		/// Leaves camera victory mode before the base cleanup. It then drops the sim reference,
		/// destroys both indicator instances and resets the shared static music flag.
		/// </summary>
		public override void Cleanup()
		{
			if (TerrainVisual != null && TerrainVisual.ActiveCameraControl != null)
			{
				TerrainVisual.ActiveCameraControl.ExitVictoryMode();
			}

			base.Cleanup();

			mBattleSim = null;
			if (mFlareTargetIndicator != null)
			{
				Destroy(mFlareTargetIndicator);
				mFlareTargetIndicator = null;
			}

			if (mFirstTargetIndicator != null)
			{
				Destroy(mFirstTargetIndicator);
				mFirstTargetIndicator = null;
			}

			RTSBaseModeUX.sMusicTrackPlaying = false;
		}

		/// <summary>
		/// Menus are reset first, which returns to the previous mode, and then the base reset runs.
		/// </summary>
		public override void ResetUX()
		{
			ResetMenus();
			base.ResetUX();
		}

		/// <summary>
		/// Runs each frame. After the base update, a press held longer than 0.3 s on a touched
		/// object counts as a hold click, and PointerDown is cleared so it fires only once. Sim
		/// events are then flushed and every UX object updated.
		/// </summary>
		protected override void Update()
		{
			base.Update();

			// Check for trigger hold for mobile device
			if (InputHandler.PointerDown)
			{
				if (InputHandler.TimePointerDown > 0.3f)
				{
					RTSBattleInput inputHandler = InputHandler as RTSBattleInput;
					if (inputHandler != null && inputHandler.mCurrentTouchObject != null && inputHandler.CanClick)
					{
						ObjectClicked(inputHandler.mCurrentTouchObject, Vector3.zero, true);
						// force no raycast hit;
						InputHandler.PointerDown = false;
					}
				}
			}

			FlushSimEvents();
			UpdateUXObjects();
		}


		/// <summary>
		/// Does nothing before a battle sim is set or after Cleanup. Parked per-unit events are
		/// retried first. The queue is then copied and cleared before dispatch, so events a handler
		/// enqueues wait for the next flush instead of changing the list being iterated.
		/// </summary>
		public override void FlushSimEvents()
		{
			if (mBattleSim == null)
			{
				return;
			}
			UpdateDelayedUxEvents();
			if (mSimEventQueue.Count > 0)
			{
				// clear the queue before handling the events -- handling an event may cause new events to occur 
				var simEvents = new List<RTSSimEvent>(mSimEventQueue);
				mSimEventQueue.Clear();
				foreach (var simEvent in simEvents)
				{
					HandleBattleSimUxEvent(simEvent);
				}
			}
		}

		/// <summary>
		/// Updates every registered visual and runs its cleanup when it sets ShouldRunCleanUp. The
		/// cast assumes every entry in the map is an RTSBattleObjectUX.
		/// </summary>
		private void UpdateUXObjects()
		{
			foreach (var uxComponentPair in SimIDToUnityMap)
			{
				RTSBattleObjectUX uxComponent = (RTSBattleObjectUX)uxComponentPair.Value;
				uxComponent.Update();

				if (uxComponent.ShouldRunCleanUp)
				{
					uxComponent.CleanUp();
				}
			}
		}

		/// <summary>
		/// Swaps an object's visual in place. An unknown instance id asserts and returns. When no
		/// UX id is requested and the card is at max level with a max-level visual defined, that
		/// visual is chosen; otherwise the requested id is used.
		/// </summary>
		void ChangeVisualForSimObj(int instanceId, ProtoId newProtoUxId)
		{
			if (!SimIDToUnityMap.ContainsKey(instanceId))
			{
				BFDebug.Assert("UX lookup failed in ChangeVisualForSimObj");
				return;
			}

			RTSBaseObjectUX uxObj = SimIDToUnityMap[instanceId];
			ProtoUnitUx protoUnitUx = null;
			// When no UX id is requested, a max-level card falls back to its max-level visual if
			// one exists.
			if (newProtoUxId.IsNull && uxObj.SimObject.RuntimeCardReference.IsMaxLevel() && uxObj.ProtoUnit.UxIdForMaxLevel.IsNotNull)
			{
				protoUnitUx = uxObj.ProtoUnit.UxIdForMaxLevel.Proto as ProtoUnitUx;
			}
			else
			{
				protoUnitUx = newProtoUxId.Proto as ProtoUnitUx;
			}

			if (uxObj != null && protoUnitUx != null)
			{
				// After the load, the old health indicator and visual are destroyed and a new
				// instance is created. Animator, parent, position and sound set are then rebound,
				// and InitialAnimParamsSet is cleared for the new animator.
				UxManager.UnitAssetCache.LoadAsset<GameObject>(protoUnitUx.VisualName, this, delegate(GameObject asset)
					{
						if (asset == null)
						{
							BFDebug.Assert(protoUnitUx.VisualName + " failed to load");
							return;
						}
						HealthIndicator indicator = uxObj.HealthIndicator;
						if (indicator != null)
						{
							Destroy(indicator.gameObject);
						}
						Destroy(uxObj.Visual.gameObject);
						GameObject newGO = GameObject.Instantiate(asset);
						uxObj.InitializeVisual(newGO);
						uxObj.InitializeAnimator(uxObj.Visual.gameObject);

						uxObj.SetParent(TerrainVisual.BuildingsParent);
						uxObj.SetToSimPosition();

						uxObj.ProtoSoundSet = protoUnitUx.Sounds;

						RTSBattleObjectUX testObj = uxObj as RTSBattleObjectUX;
						if (testObj != null)
						{
							testObj.InitialAnimParamsSet = false;
						}
					});
			}
		}

		/// <summary>
		/// Per-wall result of the neighbour analysis, grouped by prefab name so each prefab is
		/// loaded once.
		/// </summary>
		private struct SpawnWallData
		{
			public float rotation;
			public RTSBaseObjectUX obj;
			public bool North;
			public bool East;
			public bool South;
			public bool West;
			public int NorthWall;
			public int EastWall;
			public int SouthWall;
			public int WestWall;
		}

		/// <summary>
		/// Chooses a prefab and rotation for each non-gate wall from its four orthogonal wall
		/// neighbours. It then loads each distinct prefab once and replaces the visuals of all
		/// walls that use it. EnterMode calls this on every mode change.
		/// </summary>
		void UpdateWallPieces()
		{
			var wallPrefabsToSpawn = new Dictionary<string, List<SpawnWallData>>();

			var simObjects = mBattleSim.Units;
			MapGrid grid = mBattleSim.Grid;

			for (int i = 0; i < simObjects.Count; ++i)
			{
				var obj = simObjects[i];

				if (obj == null || !obj.IsWall
						|| !SimIDToUnityMap.ContainsKey(obj.InstanceID))
				{
					continue;
				}

				// Any wall whose building proto name contains "gate" is skipped and keeps its own
				// visual.
				if (obj.ProtoBuilding.Name.Contains("gate"))
				{
					continue;
				}

				bool hasNorth = false;
				bool hasEast = false;
				bool hasWest = false;
				bool hasSouth = false;

				int north = -1;
				int east = -1;
				int west = -1;
				int south = -1;

				int neighborCount = 0;

				Vec2i16 startPos = obj.Position.ToVec2i16();
				Vec2i16 footprint = obj.ProtoBuilding.Footprint;

				// A neighbour counts only if the footprint-sized area one footprint away holds
				// exactly one object, that object is a wall, and it sits exactly at that offset.
				// Example: a 1x1 wall at (10,20) checks (10,21) for north, (9,20) for west,
				// (11,20) for east and (10,19) for south.
				List<RTSSimObject> objects = grid.GetObjectInCellsFromFootprint(startPos.x, startPos.y + footprint.y, footprint.ToFVector2());
				if (objects.Count == 1 && objects[0].IsWall)
				{
					if (objects[0].Position.x == obj.Position.x && objects[0].Position.y.ToInt() == startPos.y + footprint.y)
					{
						hasNorth = true;
						north = objects[0].InstanceID;
						neighborCount++;
					}
				}

				objects = grid.GetObjectInCellsFromFootprint(startPos.x - footprint.x, startPos.y, footprint.ToFVector2());
				if (objects.Count == 1 && objects[0].IsWall)
				{
					if (objects[0].Position.x == startPos.x - footprint.x && objects[0].Position.y.ToInt() == startPos.y)
					{
						hasWest = true;
						west = objects[0].InstanceID;
						neighborCount++;
					}
				}

				objects = grid.GetObjectInCellsFromFootprint(startPos.x + footprint.x, startPos.y, footprint.ToFVector2());
				if (objects.Count == 1 && objects[0].IsWall)
				{
					if (objects[0].Position.x == startPos.x + footprint.x && objects[0].Position.y.ToInt() == startPos.y)
					{
						hasEast = true;
						east = objects[0].InstanceID;
						neighborCount++;
					}
				}

				objects = grid.GetObjectInCellsFromFootprint(startPos.x, startPos.y - footprint.y, footprint.ToFVector2());
				if (objects.Count == 1 && objects[0].IsWall)
				{
					if (objects[0].Position.x == startPos.x && objects[0].Position.y.ToInt() == startPos.y - footprint.y)
					{
						hasSouth = true;
						south = objects[0].InstanceID;
						neighborCount++;
					}
				}

				string prefabName = string.Empty;
				RTSBaseObjectUX uxObj = SimIDToUnityMap[obj.InstanceID];

				bool hasObstacle = false;
				int wallRotation = 0;
				// Straight runs repeat with a period of ExpansionSpacing + WallSpacing. A centre
				// piece goes where the shifted coordinate is a multiple of the period, a post goes
				// halfway between, and plain walls fill the rest.
				int averageSpacing = RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing;
				int averageSpacingLessHalf = averageSpacing / 2;
				if (hasNorth && hasSouth && !hasEast && !hasWest)
				{
					// North-south run, rotated 90 degrees. Example with a period of 6: y 9 gives
					// (9-3)%6 = 0, a centre piece; y 12 gives 3, a post; y 10 gives 1, a plain
					// wall.
					int diff = (obj.Position.y.ToInt() + (-3)) % averageSpacing;

					if (diff == 0)
					{
						prefabName = uxObj.ProtoBuildingUx.WallCenterPrefab;
						hasObstacle = true;
					}
					else
					if (diff == averageSpacingLessHalf)
					{
						prefabName = uxObj.ProtoBuildingUx.WallPostPrefab;
					}
					else
					{
						prefabName = uxObj.ProtoBuildingUx.WallPrefab;
					}
					wallRotation = 90;
				}
				else
				if (hasEast && hasWest && !hasNorth && !hasSouth)
				{
					// East-west run with no rotation. The same pattern applies to x shifted by 2;
					// with a period of 6, x 4 gives 0, a centre piece.
					int diff = (obj.Position.x.ToInt() + 2) % averageSpacing; // the 2 seemed correct for some instances, but isn't correct all the time

					if (diff == 0)
					{
						prefabName = uxObj.ProtoBuildingUx.WallCenterPrefab;
						hasObstacle = true;
					}
					else
					if (diff == averageSpacingLessHalf)
					{
						prefabName = uxObj.ProtoBuildingUx.WallPostPrefab;
					}
					else
					{
						prefabName = uxObj.ProtoBuildingUx.WallPrefab;
					}
					wallRotation = 0;
				}
				else
				{
					prefabName = uxObj.ProtoBuildingUx.WallCenterPrefab;
					hasObstacle = true;
				}

				List<SpawnWallData> data;
				if (wallPrefabsToSpawn.ContainsKey(prefabName))
				{
					data = wallPrefabsToSpawn[prefabName];
				}
				else
				{
					data = new List<SpawnWallData>();
					wallPrefabsToSpawn.Add(prefabName, data);
				}

				SpawnWallData newWallData = new SpawnWallData();
				newWallData.rotation = wallRotation;
				newWallData.obj = uxObj;
				// Only centre pieces get per-side visibility flags. On a piece rotated 90 degrees
				// the flags are remapped a quarter turn, so the model's north shows the world west
				// neighbour, its west the south one, and so on.
				if (hasObstacle)
				{
					if (wallRotation == 90)
					{
						newWallData.North = hasWest;
						newWallData.West = hasSouth;
						newWallData.South = hasEast;
						newWallData.East = hasNorth;
					}
					else
					{
						newWallData.North = hasNorth;
						newWallData.West = hasWest;
						newWallData.South = hasSouth;
						newWallData.East = hasEast;
					}
				}

				// Neighbour ids, -1 when a side has none, are stored for every wall so
				// UpdateDestroyeWalls can find them when the wall dies.
				newWallData.NorthWall = north;
				newWallData.WestWall = west;
				newWallData.SouthWall = south;
				newWallData.EastWall = east;

				data.Add(newWallData);
			}

			foreach (KeyValuePair<string, List<SpawnWallData>> pair in wallPrefabsToSpawn)
			{
				// pair is the foreach variable, so each load callback captures its own prefab name
				// and wall list.
				UxManager.BuildingAssetCache.LoadAsset<GameObject>(pair.Key, this, delegate(GameObject asset)
				{
					if (asset == null)
					{
						BFDebug.Assert(pair.Key + " failed to load");
						return;
					}
					foreach (var spawnWallData in pair.Value)
					{
						RTSBattleObjectUX uxObj = spawnWallData.obj as RTSBattleObjectUX;
						Destroy(uxObj.Visual.gameObject);
						GameObject newGO = GameObject.Instantiate(asset);
						uxObj.InitializeVisual(newGO);
						uxObj.InitializeAnimator(newGO);

						uxObj.SetParent(TerrainVisual.BuildingsParent);
						uxObj.SetToSimPosition();

						uxObj.WallNeighborEast = spawnWallData.EastWall;
						uxObj.WallNeighborNorth = spawnWallData.NorthWall;
						uxObj.WallNeighborWest = spawnWallData.WestWall;
						uxObj.WallNeighborSouth = spawnWallData.SouthWall;


						uxObj.Visual.transform.rotation = Quaternion.Euler(0, spawnWallData.rotation, 0);

						// Visibility is applied only when at least one side flag is set, which
						// happens only for centre pieces that have a neighbour.
						if (spawnWallData.North || spawnWallData.East || spawnWallData.South || spawnWallData.West)
						{
							WallSegmentUX wall = uxObj.Visual.gameObject.GetComponent<WallSegmentUX>();
							if (wall != null)
							{
								// SetVisibility takes the flags in North, West, South, East order.
								wall.SetVisibility(spawnWallData.North, spawnWallData.West, spawnWallData.South, spawnWallData.East);
							}
						}
					}
				});
			}
		}

		/// <summary>
		/// When a wall dies, each recorded neighbour shows its destroyed piece on the side named by
		/// its direction from the dead wall; for example, the east neighbour shows EastDestroyed.
		/// Neighbour ids are read with the indexer, so each must still be in SimIDToUnityMap.
		/// </summary>
		public void UpdateDestroyeWalls(RTSBattleObjectUX battleObjectUX)
		{
			RTSBattleObjectUX neighbor = null;
			if (battleObjectUX.WallNeighborEast != -1)
			{

				neighbor = SimIDToUnityMap[battleObjectUX.WallNeighborEast] as RTSBattleObjectUX;
				if (neighbor != null && neighbor.Visual != null)
				{
					WallSegmentUX wall = neighbor.Visual.gameObject.GetComponent<WallSegmentUX>();
					if (wall != null)
					{
						if (wall.EastDestroyed != null)
							wall.EastDestroyed.gameObject.SetActive(true);
					}
				}
			}
			if (battleObjectUX.WallNeighborWest != -1)
			{

				neighbor = SimIDToUnityMap[battleObjectUX.WallNeighborWest] as RTSBattleObjectUX;
				if (neighbor != null && neighbor.Visual != null)
				{
					WallSegmentUX wall = neighbor.Visual.gameObject.GetComponent<WallSegmentUX>();
					if (wall != null)
					{
						if (wall.WestDestroyed != null)
							wall.WestDestroyed.gameObject.SetActive(true);
					}
				}
			}
			if (battleObjectUX.WallNeighborNorth != -1)
			{

				neighbor = SimIDToUnityMap[battleObjectUX.WallNeighborNorth] as RTSBattleObjectUX;
				if (neighbor != null && neighbor.Visual != null)
				{
					WallSegmentUX wall = neighbor.Visual.gameObject.GetComponent<WallSegmentUX>();
					if (wall != null)
					{
						if (wall.NorthDestroyed != null)
							wall.NorthDestroyed.gameObject.SetActive(true);
					}
				}
			}
			if (battleObjectUX.WallNeighborSouth != -1)
			{

				neighbor = SimIDToUnityMap[battleObjectUX.WallNeighborSouth] as RTSBattleObjectUX;
				if (neighbor != null && neighbor.Visual != null)
				{
					WallSegmentUX wall = neighbor.Visual.gameObject.GetComponent<WallSegmentUX>();
					if (wall != null)
					{
						if (wall.SouthDestroyed != null)
							wall.SouthDestroyed.gameObject.SetActive(true);
					}
				}
			}
		}

		#region Events from Sim

		/// <summary>
		/// True only while parked events are being replayed; attempts to park a new event during
		/// that time are refused.
		/// </summary>
		bool mUpdatingDelayedUxEvents = false;
		/// <summary>
		/// Events parked by unit instance id until that unit's visual exists. The dictionary is
		/// created on first use.
		/// </summary>
		Dictionary<int, List<RTSSimEvent>> mDelayedUnitUxEvents;
		List<int> mDelayedUnitUxEventsToRemove;
		/// <summary>
		/// Hidden visuals per unit proto. PreloadUxForUnit fills it, and PlaceSimObject takes from
		/// it for summons.
		/// </summary>
		private Dictionary<ProtoUnit, List<RTSBattleObjectUX>> mPreloadedUnits = new Dictionary<ProtoUnit, List<RTSBattleObjectUX>>();
		/// <summary>
		/// Squared distance of 64, that is 8 units, separating near and away taps for the tutorial
		/// events in AI auto battles.
		/// </summary>
		const int FtueDistSqToTapNearTarget = 4 * 4 * 4;

		void UpdateDelayedUxEvents()
		{
			mUpdatingDelayedUxEvents = true;
			UpdateDelayedUnitUxEvents();
			mUpdatingDelayedUxEvents = false;
		}

		/// <summary>
		/// The guard keeps handlers that run during a replay from adding to the dictionary while it
		/// is being enumerated.
		/// </summary>
		void AddDelayedUnitUxEvent(int unitId, RTSSimEvent e)
		{
			if (mUpdatingDelayedUxEvents)
			{
				BFDebug.Assert("Trying to add a delayed ux event ({0}) for unit #{1} inside the delayed ux events update. Ignoring".Fmt(unitId, e));
				return;
			}

			if (mDelayedUnitUxEvents == null)
			{
				mDelayedUnitUxEvents = new Dictionary<int, List<RTSSimEvent>>();
			}
			List<RTSSimEvent> events;
			if (!mDelayedUnitUxEvents.TryGetValue(unitId, out events))
			{
				events = new List<RTSSimEvent>();
				mDelayedUnitUxEvents.Add(unitId, events);
			}
			events.Add(e);
		}

		/// <summary>
		/// For each parked unit whose visual now exists, replays its events in arrival order and
		/// marks the entry for removal. Entries are removed only after the loop because a
		/// dictionary cannot change during foreach. Units still without a visual keep their events
		/// until a later frame.
		/// </summary>
		void UpdateDelayedUnitUxEvents()
		{
			if (mDelayedUnitUxEvents == null)
			{
				return;
			}
			if (mDelayedUnitUxEventsToRemove == null)
			{
				mDelayedUnitUxEventsToRemove = new List<int>();
			}
			foreach (var delayedEvent in mDelayedUnitUxEvents)
			{
				RTSBattleObjectUX unit = GetUnitByInstanceID(delayedEvent.Key);
				if (unit == null)
				{
					continue;
				}
				mDelayedUnitUxEventsToRemove.Add(delayedEvent.Key);
				List<RTSSimEvent> events = delayedEvent.Value;
				for (int i = 0; i < events.Count; ++i)
				{
					HandleBattleSimUxEvent(events[i]);
				}
			}
			// remove
			if (mDelayedUnitUxEventsToRemove.Count > 0)
			{
				for (int i = 0; i < mDelayedUnitUxEventsToRemove.Count; ++i)
				{
					mDelayedUnitUxEvents.Remove(mDelayedUnitUxEventsToRemove[i]);
				}
				mDelayedUnitUxEventsToRemove.Clear();
			}
		}

		/// <summary>
		/// Dispatches on the event's Type cast to BattleEvent. Builder events are ignored, and
		/// types with no case are dropped. Each case casts to the event class that its type
		/// implies.
		/// </summary>
		void HandleBattleSimUxEvent(RTSSimEvent uxEvent)
		{
			if (uxEvent is RTSBuilderSimEvent)
			{
				return;
			}
			switch ((BattleEvent)uxEvent.Type)
			{
				case BattleEvent.Summon:
					HandleSimSummonUnitEvent((SummonUnitEvent)uxEvent);
					break;
				case BattleEvent.Die:
					HandleSimDieEvent((UnitDiedEvent)uxEvent);
					break;
				case BattleEvent.ArmyChanged:
					HandleSimArmyChangedEvent((ArmyChangedEvent)uxEvent);
					break;
				case BattleEvent.ManaChange:
					HandleSimManaChangeEvent((BattleManaChangeEvent)uxEvent);
					break;
				case BattleEvent.UxChange:
					UxChangedEvent ue = (UxChangedEvent)uxEvent;
					// Started swaps to the requested visual. Finished restores the normal visual,
					// or the max-level one when the card is at its max sublevel and defines it.
					if (ue.Kind == UxChangedEvent.EventKind.Started)
					{
						ChangeVisualForSimObj(ue.TargetId, ue.NewUxId);
					}
					else if (ue.Kind == UxChangedEvent.EventKind.Finished)
					{
						RTSSimObject unitHit = mBattleSim.InstanceTable.GetSimObjectByInstanceID(ue.TargetId);
						if (unitHit.RuntimeCardReference.GetMaxSubLevel() == unitHit.RuntimeCardReference.Sublevel)
						{
							if (unitHit.ProtoUnit.UxIdForMaxLevel.IsNotNull)
							{
								ChangeVisualForSimObj(ue.TargetId, unitHit.ProtoUnit.UxIdForMaxLevel);
							}
							else
							{
								ChangeVisualForSimObj(ue.TargetId, unitHit.ProtoUnit.UxId);
							}
						}
						else
						{
							ChangeVisualForSimObj(ue.TargetId, unitHit.ProtoUnit.UxId);
						}
					}
					break;
				case BattleEvent.DamageOverTime:
					HandleSimDamageOverTimeEvent((DamageOverTimeEvent)uxEvent);
					break;
				case BattleEvent.TemporaryUnitStatChange:
					HandleSimTemporaryUnitStatChangeEvent((TemporaryUnitStatChangeEvent)uxEvent);
					break;
				case BattleEvent.StunnedUnit:
					HandleSimStunnedUnitEvent((StunnedUnitEvent)uxEvent);
					break;
				case BattleEvent.Attack:
					HandleSimAttackEvent((AttackEvent)uxEvent);
					break;
				case BattleEvent.BattleStarted:
					HandleSimBattleStartedEvent((BattleStartedEvent)uxEvent);
					break;
				case BattleEvent.FlaredUnitResponse:
					HandleSimFlaredUnitResponseEvent((FlaredUnitResponseEvent)uxEvent);
					break;
				case BattleEvent.TauntUnitResponse:
					HandleSimTauntUnitResponseEvent((TauntUnitResponseEvent)uxEvent);
					break;
				case BattleEvent.Charm:
					HandleCharmEvent((CharmEvent)uxEvent);
					break;
				case BattleEvent.Taunt:
					HandleTauntEvent((TauntEvent)uxEvent);
					break;
				case BattleEvent.HealOverTime:
					HandleHealOverTimeEvent((HealOverTimeEvent)uxEvent);
					break;
				case BattleEvent.ChainLightning:
					HandleChainLightningEvent((ChainLightningEvent)uxEvent);
					break;
				case BattleEvent.BattleCompleted:
					HandleSimBattleCompletedEvent((BattleCompletedEvent)uxEvent);
					break;
				case BattleEvent.BattleEndingDueToIdleUnits:
					HandleSimBattleEndingDueToIdleUnitsEvent((BattleEndingDueToIdleUnitsEvent)uxEvent);
					break;
				case BattleEvent.HealthRegen:
					HandleSimHealthRegenEvent((ModifyHealthEvent)uxEvent);
					break;
				case BattleEvent.DamageDone:
					HandleSimDamageDoneEvent((ModifyHealthEvent)uxEvent);
					break;
				case BattleEvent.PlayEffectInWorld:
					PlayEffectInWorldEvent peiwe = (PlayEffectInWorldEvent)uxEvent;
					// With a ground effect, it plays together with the ability's sound and its
					// radius scaled to world units. Without one, only the sound plays, at the
					// target converted to world space.
					if (!string.IsNullOrEmpty(peiwe.AbilityUx.GroundEffectAttackNormal))
					{
						float radius = peiwe.Ability.RootEffect.Radius.ToFloat();
						radius *= TerrainVisual.SimUnitsToWorldUnitsScale1D;
						PlayEffectInWorld(peiwe.AbilityUx.GroundEffectAttackNormal, peiwe.AbilityUx.SoundFx, peiwe.TargetPos, radius);
					}
					else if (!string.IsNullOrEmpty(peiwe.AbilityUx.SoundFx))
					{
						Vector3 pos = TerrainVisual.GridToWorldPosition(peiwe.TargetPos);
						BFAudioManager.PlaySound(peiwe.AbilityUx.SoundFx, pos);
					}
					break;
				case BattleEvent.CastAbilityInvalid:
					HandleSimCastAbilityInvalidEvent((CastAbilityInvalidEvent)uxEvent);
					break;
				case BattleEvent.DeployLocationInvalid:
					HandleSimDeployLocationInvalid((DeployLocationInvalidEvent)uxEvent);
					break;
				case BattleEvent.SpawnFlare:
					HandleSimSpawnFlareEvent((SpawnFlareEvent)uxEvent);
					break;
				case BattleEvent.ResourcesStolen:
					HandleResourcesStolenEvent((ResourcesStolenEvent)uxEvent);
					break;
				case BattleEvent.RewardItemsReleased:
					HandleRewardItemReleasedEvent((RewardItemsReleasedEvent)uxEvent);
					break;
				case BattleEvent.AIStateChange:
					HandleSimUnitAIStateChangeEvent((UnitAIStateChangeEvent)uxEvent);
					break;
				case BattleEvent.UnitMove:
					HandleSimUnitMoveEvent((UnitMoveEvent)uxEvent);
					break;
				case BattleEvent.AbilityParametersModded:
					HandleSimAbilityParametersModdedEvent((BattleAbilityParametersModdedEvent)uxEvent);
					break;
				case BattleEvent.SelfDestruct:
					HandleSimUnitSelfDestructEvent((UnitSelfDestructEvent)uxEvent);
					break;
				case BattleEvent.UnitPropertyChanged:
					HandleSimUnitPropertyChangedEvent((UnitPropertyChangedEvent) uxEvent);
					break;
			}
		}

		/// <summary>
		/// Summoned units are placed from the preload pool when possible. Buildings and unknown
		/// instance ids are ignored here.
		/// </summary>
		void HandleSimSummonUnitEvent(SummonUnitEvent e)
		{
			RTSBattleObject battleObject = mBattleSim.InstanceTable.GetUnitByInstanceID(e.InstanceId);
			if (battleObject == null)
			{
				return;
			}
			if (battleObject.IsBuilding)
			{
				return;
			}
			PlaceSimObject(battleObject, true);
		}

		/// <summary>
		/// Records the killing instigator and plays the death, with chain-lightning and stoned
		/// variants. A non-wall building with mana value then spawns that many mana doobers,
		/// truncated to an int, and a wall opens the destroyed sides of its neighbours.
		/// </summary>
		void HandleSimDieEvent(UnitDiedEvent e)
		{
			RTSBattleObjectUX unitHit = GetUnitByInstanceID(e.TargetId);
			if (unitHit != null)
			{
				unitHit.LastAttackInstigator = e.Instigator;
				RTSAbility e_ability = e.Instigator.Ability;
				bool isChainLightning = e_ability != null && e_ability.RootEffect.Proto.Type == ProtoAbilityEffect.EffectType.ChainLightning;
				unitHit.PlayDeath(isChainLightning, e.Stoned);
				if (unitHit.IsBuilding)
				{
					if (!unitHit.Unit.IsWall && unitHit.ProtoBuilding.ManaValue > FixedPointNumber.Zero)
					{
						BattleOverlay.SpawnManaDoobers(unitHit, (int)unitHit.ProtoBuilding.ManaValue);
					}
					if (unitHit.Unit.IsWall)
						this.UpdateDestroyeWalls(unitHit);
				}
			}
		}

		void HandleSimArmyChangedEvent(ArmyChangedEvent e)
		{
		}

		void HandleSimManaChangeEvent(BattleManaChangeEvent e)
		{
		}

		/// <summary>
		/// The only handler that parks events: if the visual does not exist yet, the event is
		/// replayed once it does. A team 0 unit's first move-to-target or attack state plays its
		/// first-target effect, once per unit.
		/// </summary>
		void HandleSimUnitAIStateChangeEvent(UnitAIStateChangeEvent e)
		{
			RTSBattleObjectUX unit = GetUnitByInstanceID(e.UnitId);
			if (unit == null)
			{
				AddDelayedUnitUxEvent(e.UnitId, e);
				return;
			}
			if (e.Team == 0 && !unit.HasShownFirstTargetEffect)
			{
				if (e.NewState == RTSBattleObject.AIStateType.MovingToTarget || e.NewState == RTSBattleObject.AIStateType.Attacking)
				{
					unit.PlayShowFirstTargetEffect(e);
				}
			}
		}

		void HandleSimUnitMoveEvent(UnitMoveEvent e)
		{
			RTSBattleObjectUX unit = GetUnitByInstanceID(e.UnitId);
			if (unit == null)
			{
				return;
			}
			unit.HandleSimMovement(e.Movement);
		}

		/// <summary>
		/// Toggles the ability's DOT animator bool on start and finish. This applies only to units,
		/// not buildings, whose animator defines that parameter.
		/// </summary>
		void HandleSimDamageOverTimeEvent(DamageOverTimeEvent e)
		{
			RTSBattleObjectUX unit = GetUnitByInstanceID(e.TargetId);
			if (unit == null)
			{
				return;
			}
			// get the attack effect of the attack to find the fx name
			ProtoAbility protoAbility = e.Instigator.ProtoAbility;
			if (protoAbility == null)
			{
				return;
			}
			ProtoAbilityUx abilityUx = (ProtoAbilityUx)protoAbility.UxId.Proto;
			if (abilityUx == null)
			{
				return;
			}

			if(string.IsNullOrEmpty(abilityUx.DOTTrigger))
			{
				return;
			}

			int dotTrigger = BFAnimatorUtils.StringToHash(abilityUx.DOTTrigger);
			if (unit.HasAnimParameter(dotTrigger) && unit.IsUnit)
			{
				switch (e.Kind)
				{
					case DamageOverTimeEvent.EventKind.Started:
						unit.SetAnimBool(dotTrigger, true);
						break;
					case DamageOverTimeEvent.EventKind.Finished:
						unit.SetAnimBool(dotTrigger, false);
						break;
				}

			}
		}

		/// <summary>
		/// Handles three kinds of stun. Knockbacks are either throws or plain knockbacks. A
		/// finisher victim's animation is synced to its attacker. Other stuns play buff FX and set
		/// the stun bool. Thrown and finisher victims are linked to the attacker through
		/// AnimSyncPartner and taken off sim control.
		/// </summary>
		void HandleSimStunnedUnitEvent(StunnedUnitEvent e)
		{
			RTSBattleObjectUX unitStunned = GetUnitByInstanceID(e.TargetId);
			RTSBattleObjectUX stunningUnit = GetUnitByInstanceID(e.Instigator.UnitId);
			if (unitStunned == null)
			{
				return;
			}
			RTSBattleObject battleObject = unitStunned.Unit;

			if (e.IsKnockback)
			{
				if (e.IsThrowUnit)
				{
					if (stunningUnit != null)
					{
						stunningUnit.AnimSyncPartner = unitStunned;
						unitStunned.NotControlledBySim = true;
						unitStunned.AnimSyncPartner = stunningUnit;

						unitStunned.PendingThrowEndTime = e.FinalTick;

						unitStunned.KnockbackEndPos = e.EndPos;
						if (e.IsCyclone)
						{
							// A cyclone victim spins for 3 s around the partner's attach0 child,
							// or around its root when that child is absent, and flails if its
							// animator has the trigger. A non-cyclone throw sets CycloneTimeLeft
							// to float.MinValue.
							unitStunned.CycloneTimeLeft = 3f;
							GameObject anchor = Utility.GetNamedChild(unitStunned.AnimSyncPartner.Visual.gameObject, "attach0");
							if (anchor != null)
							{
								unitStunned.AnimSyncGO = anchor;
							}
							else
							{
								unitStunned.AnimSyncGO = unitStunned.AnimSyncPartner.Visual.gameObject;
							}

							int flail = BFAnimatorUtils.StringToHash("Flail");
							if (unitStunned.HasAnimParameter(flail, AnimatorControllerParameterType.Trigger))
							{
								unitStunned.SetAnimTrigger(BFAnimatorUtils.StringToHash("Flail"));
							}
						}
						else
						{
							unitStunned.CycloneTimeLeft = float.MinValue;
						}

					}
				}
				else if (stunningUnit != null && stunningUnit.Unit != null && stunningUnit.Unit.IsElemental)
				{
					// The knockback lasts for the sim time remaining until FinalTick.
					unitStunned.StartKnockback(e.FinalTick - mSimulation.CurrentGameTime, false);
				}
				else
				{
					unitStunned.StartKnockback(e.FinalTick - mSimulation.CurrentGameTime, false);
				}
			}
			else if (e.IsFinisherVictim)
			{
				if (stunningUnit != null)
				{
					stunningUnit.AnimSyncPartner = unitStunned;
					unitStunned.NotControlledBySim = true;
					unitStunned.AnimSyncPartner = stunningUnit;
				}
			}
			else
			{
				if (battleObject.ProtoUnit.CanAttack) // if not, not worth worrying about since can't be seen anyway
				{
					// handle attaching the attack effect to the unit if present
					string fxName = null;
					string attachName = string.Empty;
					if (battleObject.StunSourceAbility != null)
					{
						ProtoAbilityUx abilityUx = (ProtoAbilityUx)battleObject.StunSourceAbility.UxId.Proto;
						fxName = abilityUx.BuffFx;
						attachName = abilityUx.BuffFxAttach;
					}

					if (e.IsStart || e.IsExtended)
					{
						if (e.IsFlinch)
						{
							unitStunned.Flinch();
						}
						else
						{
							if (!string.IsNullOrEmpty(fxName))
							{
								unitStunned.PlayFx(fxName, attachName, new Vector3(0, 2, 0));
							}
							// begin flinching!
							unitStunned.SetAnimBool(RTSBattleObjectUX.cAnimIdStun, true);
						}
					}
					else if (e.IsEnd)
					{
						if (unitStunned.IsKnockbackInProgress)
						{
							unitStunned.StopKnockback();
						}
						if (!string.IsNullOrEmpty(fxName))
						{
							// EndFx takes the last path segment of the FX name; for example,
							// "FX/Prefabs/Stun_01" becomes "Stun_01".
							string[] split = fxName.Split('/');
							fxName = split[split.Length - 1];
							unitStunned.EndFx(fxName);
						}
						// done, stop flinching!
						unitStunned.SetAnimBool(RTSBattleObjectUX.cAnimIdStun, false);
					}
				}
			}
		}

		/// <summary>
		/// Units only. On start it plays the ability's buff FX and sets its DOT bool if the
		/// animator defines it. On finish it ends the FX by the last path segment and clears the
		/// bool. Events with no instigating ability do nothing.
		/// </summary>
		void HandleSimTemporaryUnitStatChangeEvent(TemporaryUnitStatChangeEvent e)
		{
			RTSBattleObjectUX unit = GetUnitByInstanceID(e.TargetId);
			if (unit == null)
			{
				return;
			}

			// Get the effect of the source ability
			if (unit.IsUnit)
			{
				// set the sickness/buff/defensebuff
				switch (e.Kind)
				{
					case TemporaryUnitStatChangeEvent.EventKind.Started:
						if (e.Instigator.Ability == null)
						{
							break;
						}
						ProtoAbilityUx abilityUx = (ProtoAbilityUx)e.Instigator.ProtoAbility.UxId.Proto;
						string fxName = abilityUx.BuffFx;
						string attachName = abilityUx.BuffFxAttach;
						unit.PlayFx(fxName, attachName, new Vector3(0, 2, 0));
						int hash = BFAnimatorUtils.StringToHash(abilityUx.DOTTrigger);
						if (unit.HasAnimParameter(hash))
						{
							// begin flinching!
							unit.SetAnimBool(hash, true);
						}
						break;
					case TemporaryUnitStatChangeEvent.EventKind.Finished:
						if (e.Instigator.Ability == null)
						{
							break;
						}
						ProtoAbilityUx abilityUx2 = (ProtoAbilityUx)e.Instigator.ProtoAbility.UxId.Proto;
						string[] split = abilityUx2.BuffFx.Split('/');
						string effectName = split[split.Length - 1];
						unit.EndFx(effectName);
						int hash2 = BFAnimatorUtils.StringToHash(abilityUx2.DOTTrigger);
						if (unit.HasAnimParameter(hash2))
						{
							// done flinching!
							unit.SetAnimBool(hash2, false);
						}
						break;
				}
			}
		}

		/// <summary>
		/// An attack is shown only when both the attacker and the target have visuals; the
		/// attacker's UX plays it.
		/// </summary>
		void HandleSimAttackEvent(AttackEvent e)
		{
			RTSBattleObjectUX unit = GetUnitByInstanceID(e.Attacker.UnitId);
			if (unit == null)
			{
				return;
			}
			RTSBattleObjectUX target = GetUnitByInstanceID(e.TargetId);
			if (target == null)
			{
				return;
			}
			unit.Attack(e, target);
		}

		/// <summary>
		/// The flared and taunted triggers fire only when the animator is active and defines that
		/// trigger.
		/// </summary>
		void HandleSimFlaredUnitResponseEvent(FlaredUnitResponseEvent e)
		{
			RTSBattleObjectUX responder = GetUnitByInstanceID(e.ResponderInstanceID);
			if (responder == null)
			{
				return;
			}
			if (responder.AnimatorIsActiveAndEnabled && responder.AnimatorHasFlared)
			{
				responder.SetAnimTrigger(RTSBattleObjectUX.cAnimIdFlared);
			}
		}

		void HandleSimTauntUnitResponseEvent(TauntUnitResponseEvent e)
		{
			RTSBattleObjectUX responder = GetUnitByInstanceID(e.ResponderInstanceID);
			if (responder == null)
			{
				return;
			}
			if (responder.AnimatorIsActiveAndEnabled && responder.AnimatorHasTaunted)
			{
				responder.SetAnimTrigger(RTSBattleObjectUX.cAnimIdTaunted);
			}
		}

		/// <summary>
		/// Charm, taunt and heal-over-time share one pattern. The ability's DOT bool is set to the
		/// event's on/off state when the animator is active and defines the parameter.
		/// </summary>
		void HandleCharmEvent(CharmEvent e)
		{
			RTSBattleObjectUX requestedUnit = GetUnitByInstanceID(e.TargetID);
			if (requestedUnit == null)
			{
				return;
			}
			ProtoAbilityUx ability = (ProtoAbilityUx)e.ProtoAbilityUX.Proto;
			if (ability == null)
			{
				return;
			}

			if (requestedUnit.AnimatorIsActiveAndEnabled)
			{
				int param = BFAnimatorUtils.StringToHash(ability.DOTTrigger);
				if (requestedUnit.HasAnimParameter(param))
				{
					requestedUnit.SetAnimBool(param, e.Charmed);
				}
			}
		}

		void HandleTauntEvent(TauntEvent e)
		{
			RTSBattleObjectUX requestedUnit = GetUnitByInstanceID(e.TargetID);
			if (requestedUnit == null)
			{
				return;
			}
			ProtoAbilityUx ability = (ProtoAbilityUx)e.ProtoAbilityUX.Proto;
			if (ability == null)
			{
				return;
			}

			if (requestedUnit.AnimatorIsActiveAndEnabled)
			{
				int param = BFAnimatorUtils.StringToHash(ability.DOTTrigger);
				if (requestedUnit.HasAnimParameter(param))
				{
					requestedUnit.SetAnimBool(param, e.Taunt);
				}
			}
		}

		void HandleHealOverTimeEvent(HealOverTimeEvent e)
		{
			RTSBattleObjectUX requestedUnit = GetUnitByInstanceID(e.TargetID);
			if (requestedUnit == null)
			{
				return;
			}
			ProtoAbilityUx ability = (ProtoAbilityUx)e.ProtoAbilityUX.Proto;
			if (ability == null)
			{
				return;
			}

			if (requestedUnit.AnimatorIsActiveAndEnabled)
			{
				int param = BFAnimatorUtils.StringToHash(ability.DOTTrigger);
				if (requestedUnit.HasAnimParameter(param))
				{
					requestedUnit.SetAnimBool(param, e.Healing);
				}
			}

		}

		/// <summary>
		/// Shows a chain-lightning bounce as a projectile. Flight time is the world distance
		/// between the source and target visuals divided by the projectile speed; for example, 12
		/// units at speed 24 gives 0.5 s. The projectile aims at a random hotspot on the target and
		/// plays no ground effect.
		/// </summary>
		void HandleChainLightningEvent(ChainLightningEvent e)
		{
			RTSBattleObjectUX sourceUnit = GetUnitByInstanceID(e.SourceID);
			RTSBattleObjectUX targetUnit = GetUnitByInstanceID(e.TargetID);

			if (e.Instigator.Ability == null)
				return;

			ProtoAbilityUx abilityUx = (ProtoAbilityUx)e.Instigator.ProtoAbility.UxId.Proto;

			if (targetUnit == null || targetUnit.Visual == null || abilityUx == null || sourceUnit == null || sourceUnit.Visual == null || mSimulation == null)
			{
				return;
			}

			float projectileTimeInSecs = (targetUnit.Visual.transform.position - sourceUnit.Visual.transform.position).magnitude / e.ProjectileSpeed.ToFloat();
			var newTime = TimeSpan.FromSeconds(projectileTimeInSecs) + mSimulation.CurrentGameTime;

			RTSBattleObjectUX source = GetUnitByInstanceID(e.Instigator.UnitId);
			if (source != null)
			{
				var args = new SpawnProjectileParams
				{
					PrefabName = abilityUx.ProjectileFx,
					ArcHeight = abilityUx.ProjectileArc,
					TrackTarget = abilityUx.ProjectileTrackTarget,
					DontPlayGroundEffect = true
				};

				GameObject attachGo = targetUnit.GetLocalRandomHotSpotGameObject();

				SpawnProjectile(e.Instigator, attachGo, attachGo.transform.position, newTime, args);
			}
		}

		void HandleSimBattleStartedEvent(BattleStartedEvent e)
		{
			BattleOverlay overlay = BattleOverlay;
			overlay.OnBattleStarted();
		}

		/// <summary>
		/// Ends the battle when the builder has a generated battle, then picks where to go.
		/// Scouting leaves according to the battle kind. AI auto battles stop the music and return
		/// to the builder behind a load screen after 0.5 s. All other battles stop the music and
		/// show results.
		/// </summary>
		void HandleSimBattleCompletedEvent(BattleCompletedEvent e)
		{
			bool isPvp = mBattleSim.GeneratedBattle.IsPvp;
			bool isGW = mBattleSim.GeneratedBattle.IsGW;
			bool isPVE = !isPvp && !isGW;

			if (EVVONEX.Anvil.Anvil.BuilderSim.GeneratedBattle != null)
			{
				EndBattle(e);
			}


			// Let the end Command receipt tell us when to go to the results
			if (e.Scouting)
			{
				UIManager.Instance.PopDialog<BattleOverlay>();

				if (mBattleSim.SandboxMode)
				{
					EVVONEX.Anvil.Anvil.UxManager.ReturnToBuilderAfterBattle(false, false, null);
				}
				else if (isPVE)
				{
					EVVONEX.Anvil.Anvil.UxManager.ReturnToBuilderAfterBattle(true, false, (ProtoCampaign)mBattleSim.Map.CampaignId.Proto);
				}
				else if (isGW)
				{
					EVVONEX.Anvil.Anvil.UxManager.ReturnToBuilderAfterBattle(false, true, null);
				}
				else if (!e.ReturnToBuilder)
				{
					// For PvP only, to stay on the PvP state after scouting a player.
					EVVONEX.Anvil.Anvil.UxManager.PrepForNewPvpOpponent();
					// PvP scouting that does not return to the builder stays in PvP. Any pending
					// user command is run, followed by a command that removes the PvP battle.
					if(EVVONEX.Anvil.Anvil.UxManager.PendingUserCommand != null)
					{
						EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(EVVONEX.Anvil.Anvil.UxManager.PendingUserCommand);
						EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(new RemovePVPBattleCommand());
					}
				}
				else
				{
					EVVONEX.Anvil.Anvil.UxManager.ReturnToBuilderAfterBattle(false, false, null);
				}
			}
			// ai auto battle always exits out
			else if (mBattleSim.GeneratedBattle.IsAIAutoBattle)
			{
				RTSBaseModeUX.StartMusic(MusicState.BattleStop, false);
				mTimers.DelayedCall(cAIBattleDialogDelay, delegate (UXTimer t)
				{
					UIManager.Instance.PushLoadScreenWithCallback(delegate ()
					{
						UIManager.Instance.PopDialog<BattleOverlay>();
						EVVONEX.Anvil.Anvil.UxManager.ReturnToBuilderAfterBattle(false, false, null);
					});
				});
			}
			// everyone else goes to results screen
			else
			{
				RTSBaseModeUX.StartMusic(MusicState.BattleStop, false);

				ShowBattleResults(e);
			}
		}

		/// <summary>
		/// At countdown start the overlay gets the finish time. At end or cancel it gets
		/// cInvalidGameTime instead.
		/// </summary>
		void HandleSimBattleEndingDueToIdleUnitsEvent(BattleEndingDueToIdleUnitsEvent e)
		{
			switch (e.State)
			{
				case BattleEndingDueToIdleUnitsEvent.Lifecycle.CountdownStart:
					{
						BattleOverlay.OnBattleEndingDueToIdleUnits(e.CountdownFinishTime);
						break;
					}
				case BattleEndingDueToIdleUnitsEvent.Lifecycle.End:
				case BattleEndingDueToIdleUnitsEvent.Lifecycle.Canceled:
					{
						BattleOverlay.OnBattleEndingDueToIdleUnits(RTSSimulation.cInvalidGameTime);
						break;
					}
				default:
					{
						break;
					}
			}
		}


		void HandleSimHealthRegenEvent(ModifyHealthEvent e)
		{
		}

		/// <summary>
		/// Plays the ability's damage trigger if the target's animator defines it and a hit trigger
		/// on non-buildings. It also plays an impact sound chosen by the attacker's impact type and
		/// a pain sound for units. A crit-hit trigger plays when the damage was critical and the
		/// animator supports it.
		/// </summary>
		void HandleSimDamageDoneEvent(ModifyHealthEvent e)
		{
			RTSBattleObjectUX attacker = GetUnitByInstanceID(e.Instigator.UnitId);
			RTSBattleObjectUX target = GetUnitByInstanceID(e.TargetId);
			if (target == null)
			{
				return;
			}

			// play hit animation
			string damageTrigger = null;
			if (e != null && e.Instigator.Ability != null)
			{
				if (e.Instigator.ProtoAbility.UxId.IsNotNull)
				{
					damageTrigger = ((ProtoAbilityUx)e.Instigator.ProtoAbility.UxId.Proto).DamageTrigger;
				}
			}

			if (!string.IsNullOrEmpty(damageTrigger))
			{
				int param = BFAnimatorUtils.StringToHash(damageTrigger);
				if (target.HasAnimParameter(param))
				{
					target.SetAnimTrigger(param);
				}
			}

			if (!target.IsBuilding)
			{
				target.SetAnimTrigger(RTSBattleObjectUX.cAnimIdHit);
			}

			// play impact sound
			if (attacker != null && target != null && attacker.ProtoSoundSet != null && target.ProtoSoundSet != null)
			{
				var impacts = target.ProtoSoundSet.GetImpactSound(attacker.ProtoSoundSet.ImpactType);
				BFAudioManager.PlayCompositeSound(impacts, target.Visual.gameObject.transform);
			}

			//play pain sound
			RTSBattleObject unit = target.Unit;
			if (!unit.IsBuilding)
			{
				ProtoUnitUx ux = (ProtoUnitUx)unit.ProtoUnit.UxId.Proto;
				// The pain sound follows the unit's transform when the sound set exists. Otherwise
				// it falls back to the unit's grid position converted to world space.
				if (ux != null)
				{
					//play off the unit
					if (target != null && ux.Sounds != null)
					{
						BFAudioManager.PlayCompositeSound(ux.Sounds.Pain, target.Visual.gameObject.transform);
					}
					else
					{
						//play it at this unit's position.
						FVector2 gridPos = unit.Position;
						Vector3 worldPosition = TerrainVisual.GridToWorldPosition(gridPos.x.ToFloat(), gridPos.y.ToFloat());
						if (ux.Sounds != null)
						{
							BFAudioManager.PlayCompositeSound(ux.Sounds.Pain, worldPosition);
						}
					}
				}
			}

			if (e.Damage.IsCrit && target.AnimatorHasCritHit)
			{
				target.SetAnimTrigger(RTSBattleObjectUX.cAnimIdCritHit);
			}
		}

		/// <summary>
		/// Maps each failure reason to a player message and always plays the error sound. For
		/// invalid targets, the message lists the relation names for the set bits in the ability's
		/// restriction flags; for example, two set bits give two names joined by a comma.
		/// </summary>
		void HandleSimCastAbilityInvalidEvent(CastAbilityInvalidEvent e)
		{
			ProtoAbility ability = e.Ability;
			switch (e.CanInvokeResult)
			{
				case AbilityCanInvokeResult.Failure:
					{
						// General error message to indicate something unexpected occurred
						ShowErrorMessage("ASSERT: Failed to cast ability");
						break;
					}
				case AbilityCanInvokeResult.OnCooldown:
					{
						ShowErrorMessage("Card not ready");
						break;
					}
				case AbilityCanInvokeResult.OutsideMap:
					{
						ShowErrorMessage("Select an area within the map");
						break;
					}
				case AbilityCanInvokeResult.InvalidTarget:
					{
						StringBuilder restrictions = new StringBuilder("Ability limited to: ");
						bool first = true;
						foreach (int r in ability.UserAbilityTargetRestrictionFlags.SetBitIndices)
						{
							RelationType relation = (RelationType)r;
							if (!first) restrictions.Append(", ");
							restrictions.Append(relation.ToString());
							first = false;
						}
						ShowErrorMessage(restrictions.ToString());
						break;
					}
				case AbilityCanInvokeResult.InvalidArea:
					{
						StringBuilder message = new StringBuilder("Invalid Location");
						ShowErrorMessage(message.ToString());
						break;
					}
				case AbilityCanInvokeResult.InvalidAreaIsProtected:
					{
						ShowErrorMessage("Area is protected from spells");
						break;
					}
				default:
					{
						ShowErrorMessage("Unreachable: {0}".Fmt(e.CanInvokeResult));
						break;
					}
			}
			BFAudioManager.PlaySound("ui_error");
		}

		/// <summary>
		/// A unit id that does not resolve reports an internal error without playing the error
		/// sound.
		/// </summary>
		void HandleSimDeployLocationInvalid(DeployLocationInvalidEvent e)
		{
			ProtoUnit unit = (ProtoUnit)e.UnitId.Proto;
			if (unit == null)
			{
				ShowErrorMessage("Invalid location - Internal error");
				return;
			}
			ShowErrorMessage("Can't deploy here.");
			BFAudioManager.PlaySound("ui_error");
		}

		/// <summary>
		/// A TargetId of -1 means a ground flare and shows the targeting indicator; otherwise the
		/// targeted object's animator gets its trigger. Then the living team 0 unit closest to the
		/// flare by squared distance plays its flare sound.
		/// </summary>
		void HandleSimSpawnFlareEvent(SpawnFlareEvent e)
		{
			if (e.TargetId == -1)
			{
				SpawnTargetingIndicator(TerrainVisual.GridToLocalPosition(e.Location.x.ToFloat(), e.Location.y.ToFloat()));
			}
			else
			{
				RTSBattleObjectUX requestedUnit = SimIDToUnityMap[e.TargetId] as RTSBattleObjectUX;
				if (requestedUnit != null)
				{
					if (requestedUnit.AnimatorHasFlaredTarget)
					{
						requestedUnit.SetAnimTrigger(RTSBattleObjectUX.cAnimIdFlaredTarget);
					}
				}
			}

			// flare a builder
			RTSBattleObjectUX builder = null;

			// play the flare sound for the closest living attacker
			FixedPointNumber sqDist = FixedPointNumber.MaxValue;
			foreach (var ux in SimIDToUnityMap)
			{
				RTSBattleObjectUX simUnit = (RTSBattleObjectUX)ux.Value;

				RTSBattleObject unit = simUnit.Unit;
				if (unit == null || unit.Team != 0 || unit.IsDead)
				{
					continue;
				}

				FixedPointNumber dist2 = (e.Location - unit.Position).SqrMagnitude();
				if (dist2 < sqDist)
				{
					sqDist = dist2;
					builder = simUnit;
				}
			}

			if (builder != null && builder.ProtoSoundSet != null)
			{
				BFAudioManager.PlayCompositeSound(builder.ProtoSoundSet.Flare, builder.Visual.gameObject.transform);
			}
		}

		/// <summary>
		/// Loot FX are rate-limited per victim: after one plays, the next waits
		/// SecondsPerLootEffect. Coins and wood each spawn as children of the victim's visual at
		/// its visual position, and only coins play a sound.
		/// </summary>
		void HandleResourcesStolenEvent(ResourcesStolenEvent e)
		{
			RTSBaseObjectUX victim;
			SimIDToUnityMap.TryGetValue(e.InstanceId, out victim);
			if (victim != null)
			{

				if (mBattleSim.CurrentGameTime < victim.NextLootEffect)
				{
					return;
				}

				victim.NextLootEffect = mBattleSim.CurrentGameTime + RTSData.ProtoGlobals.Battle.SecondsPerLootEffect;

				// spawn the flying coins
				if (e.GoldStolen > 0)
				{
					GameObject coinsFX = GameObject.Instantiate(StolenCoinsDooberPrefab);

					if (coinsFX != null)
					{
						coinsFX.transform.parent = victim.Visual.transform;
						coinsFX.transform.position = victim.GetVisualPosition();
						BFAudioManager.PlaySound("ui_gold_fountain");
					}
				}
				if (e.WoodStolen > 0)
				{
					GameObject woodFX = GameObject.Instantiate(StolenWoodsDooberPrefab);

					if (woodFX != null)
					{
						woodFX.transform.parent = victim.Visual.transform;
						woodFX.transform.position = victim.GetVisualPosition();
					}

				}
			}
		}

		/// <summary>
		/// Spawns an item doober at the releasing object's visual, passing the overlay's doober
		/// panel and the item's quantity and value.
		/// </summary>
		private void HandleRewardItemReleasedEvent(RewardItemsReleasedEvent e)
		{
			RTSBaseObjectUX unit;
			SimIDToUnityMap.TryGetValue(e.TargetId, out unit);
			if (unit != null)
			{
				SpawnItemDoober(unit.Visual.transform, e.Item.ProtoId, BattleOverlay.DooberPanel, e.Item.ItemQty, e.Item.Value, default(Vector3));
			}

		}

		/// <summary>
		/// Sets the electric-charge bool on add and clears it on remove, only when the animator
		/// defines it.
		/// </summary>
		private void HandleSimAbilityParametersModdedEvent(BattleAbilityParametersModdedEvent e)
		{
			// For now, we just care about electroshocked
			RTSBattleObjectUX unit = GetUnitByInstanceID(e.TargetId);
			if (unit == null)
			{
				return;
			}
			if (!unit.AnimatorHasElectricCharge)
			{
				return;
			}
			if (e.Added)
			{
				unit.SetAnimBool(RTSBaseObjectUX.cAnimIdElectricCharge, true);
			}
			else if (e.Removed)
			{
				unit.SetAnimBool(RTSBaseObjectUX.cAnimIdElectricCharge, false);
			}
		}

		private void HandleSimUnitSelfDestructEvent(UnitSelfDestructEvent e)
		{
			RTSBattleObjectUX unit = GetUnitByInstanceID(e.TargetId);
			if (unit == null)
			{
				return;
			}

			unit.HandleSimUnitSelfDestructEvent(e);
		}

		private void HandleSimUnitPropertyChangedEvent(UnitPropertyChangedEvent e)
		{
			RTSBattleObjectUX unit = GetUnitByInstanceID(e.UnitId);
			if (unit == null)
			{
				return;
			}

			unit.HandleSimUnitPropertyChangedEvent(e);
		}
		#endregion

		#region Support
		/// <summary>
		/// Messages are dropped during replays, when they are empty, or when no callback is set.
		/// </summary>
		public void ShowErrorMessage(string message)
		{
			if (ShowErrorMessageCallback != null && !mBattleSim.IsReplay && !string.IsNullOrEmpty(message))
			{
				ShowErrorMessageCallback(message);
			}
		}
		#endregion

		#region Battle UI

		/// <summary>
		/// ResetMenus and Cancel both come down to Back.
		/// </summary>
		private void ResetMenus()
		{
			Cancel();
		}

		public void Cancel()
		{
			Back();
		}

		/// <summary>
		/// Restores the previous mode but leaves mLastMode unchanged, so a second Back stays in
		/// that same mode.
		/// </summary>
		public void Back()
		{
			mMode = mLastMode;
			UpdateVisualGridForMode(Mode);
		}

		/// <summary>
		/// Entering the current mode does nothing. Otherwise the old mode is kept for Back, the
		/// grid display is updated and wall pieces are rebuilt. When a road patch manager exists,
		/// roads are regenerated from all building units.
		/// </summary>
		public void EnterMode(ModeType mode)
		{
			if (Mode != mode)
			{
				if (mLastMode != ModeType.Default)
				{
					// Shouldn't allow this to occur
					Debug.LogFormat("Entering a new mode ({0}) before the backing out of an existing mode ({1}) , state will be lost ({2})", mode, mMode, mLastMode);
				}
				mLastMode = mMode;
				mMode = mode;
				UpdateVisualGridForMode(mMode);
				UpdateWallPieces();
				if(this.TerrainVisual != null)
				{
					RoadPatchManagerUX roadPatchManager = TerrainVisual.RoadPatchManager;
					if (roadPatchManager != null)
					{
						roadPatchManager.Setup(this);

						var sobjs = new List<RTSSimObject>();
						for(int i = 0; i < mBattleSim.Units.Count; ++i)
						{
							if(mBattleSim.Units[i] != null && mBattleSim.Units[i].IsBuilding)
								sobjs.Add(mBattleSim.Units[i]);
						}
						roadPatchManager.Generate( sobjs, true);
					}
				}

			}
		}

		/// <summary>
		/// Does nothing when there is no battle sim.
		/// </summary>
		public void UpdateVisualGridForMode(ModeType mode)
		{
			if (mBattleSim == null)
			{
				return;
			}

			switch (mode)
			{
				case ModeType.Scout: // intentional fall through
				case ModeType.SpawnUnit:
					TerrainVisual.Grid.DisplayMode = MapGridDisplayMode.BattleDeploy;
					break;
				default:
					TerrainVisual.Grid.DisplayMode = MapGridDisplayMode.BattleAttack;
					break;
			}
		}

		public override void VisualGridDebugEnd()
		{
			UpdateVisualGridForMode(mMode);
		}

		#endregion

		#region Battle End, Results, and Navigation Away
		/// <summary>
		/// Replays never end the battle, and scouting passes no replay. Guild-war battles are ended
		/// only when not scouting. Every other battle kind ends through EndBattleCommand with the
		/// sandbox flag.
		/// </summary>
		private void EndBattle(BattleCompletedEvent e)
		{
			if (mBattleSim.IsReplay)
			{
				return;
			}

			BattleSimReplay replay = (e.Scouting == true) ? null : EVVONEX.Anvil.Anvil.BattleReplay;

			// This is the only place we end the battle
			if (mBattleSim.GeneratedBattle.IsGW)
			{
				if (!e.Scouting)
				{
					UxManager.ProcessBuilderCommand(GuildWarEndBattleCommand.ForBattleComplete(e, mBattleSim, replay));
				}
			}
			else
			{ // battle end command is used for everything else -- sandbox, campaign, and versus
				UxManager.ProcessBuilderCommand(EndBattleCommand.ForBattleComplete(e, mBattleSim, replay, mBattleSim.SandboxMode));
			}
		}

		/// <summary>
		/// Closes any message box on top first. A victory shows its dialog after cDialogDelay plus
		/// the overlay's victory message time. A defeat shows it after cDialogDelayLoss, or at once
		/// when scouting. Replays show ReplayFinishedDialog instead.
		/// </summary>
		private void ShowBattleResults(BattleCompletedEvent bce)
		{
			if (UIManager.Instance.IsDialogOnTop<MessageBox>())
				UIManager.Instance.PopDialog<MessageBox>();
			if (bce.Victorious)
			{
				// Every living team 0 unit does a battle cry, and the cheer depends on their
				// count: 12 or more, 5 to 11, 2 to 4, or exactly 1. For example, 7 survivors play
				// cheer_03 and none play no cheer.
				int numUnitsVictorious = 0;
				foreach (KeyValuePair<int, RTSBaseObjectUX> ux in (this.SimIDToUnityMap))
				{
					RTSBattleObjectUX simUnit = (RTSBattleObjectUX)(ux.Value);
					if (simUnit != null)
					{
						RTSBattleObject unit = simUnit.Unit;
						if (unit != null && unit.Team == 0 && !unit.IsDead)
						{
							simUnit.DoBattleCry = true;
							numUnitsVictorious++;
						}
					}
				}

				//play the cheer depending on how many are alive.
				if (numUnitsVictorious >= 12)
				{
					BFAudioManager.PlaySound("cheer_04");
				}
				else
				if (numUnitsVictorious >= 5)
				{
					BFAudioManager.PlaySound("cheer_03");
				}
				else
				if (numUnitsVictorious >= 2)
				{
					BFAudioManager.PlaySound("cheer_02");
				}
				else
				if (numUnitsVictorious == 1)
				{
					BFAudioManager.PlaySound("cheer_01");
				}

				//delay the victory a bit longer so that the victory cheer can play first.

				BattleOverlay.HideStuffHack();
				mTimers.DelayedCall(cDialogDelay + BattleOverlay.UntilVictoryMessageFinished,
				delegate (UXTimer t)
				{
					if (EVVONEX.Anvil.Anvil.BattleSim.IsReplay)
						UIManager.Instance.PushDialog<ReplayFinishedDialog>(bce);
					else
						UIManager.Instance.PushDialog<VictoryDefeatDialog>(bce);
				}
				);
			}
			else
			{
				//failure is instant.
				if (!bce.Scouting)
				{
					mTimers.DelayedCall( cDialogDelayLoss,
						delegate (UXTimer t)
						{
							BattleOverlay.HideStuffHack();
							if (EVVONEX.Anvil.Anvil.BattleSim.IsReplay)
								UIManager.Instance.PushDialog<ReplayFinishedDialog>(bce);
							else
								UIManager.Instance.PushDialog<VictoryDefeatDialog>(bce);
						}
					);
				}
				else//scouting failure goes to failure dialog immediately.
				{
					BattleOverlay.HideStuffHack();
					if (EVVONEX.Anvil.Anvil.BattleSim.IsReplay)
						UIManager.Instance.PushDialog<ReplayFinishedDialog>(bce);
					else
						UIManager.Instance.PushDialog<VictoryDefeatDialog>(bce);
				}
			}

			// Living team 0 flying units that have a visual get a new RTSFlyerUX.
			foreach (var simObject in mBattleSim.Units)
			{
				if (simObject != null && simObject.Team == 0 && !simObject.IsDead)
				{
					if (simObject.ProtoUnit.Tags[ProtoUnitTag.Flying])
					{
						if (SimIDToUnityMap.ContainsKey(simObject.InstanceID))
						{
							RTSBattleObjectUX unit = SimIDToUnityMap[simObject.InstanceID] as RTSBattleObjectUX;
							if (unit != null && unit.Visual)
							{
								unit.FlyerUX = new RTSFlyerUX();
							}
						}
					}
				}
			}

			TerrainVisual.Grid.ClearCellStates();
			if (TerrainVisual.DeploymentUX != null)
			{
				TerrainVisual.DeploymentUX.ClearDeployment();
			}

			if (bce.Victorious)
			{
				// After the camera delay, one living team 0 unit per distinct proto is gathered
				// for the victory camera, and cell states are cleared again.
				mTimers.DelayedCall(cVictoryCameraDelay, delegate (UXTimer f)
				{
					HashSet<ProtoUnit> uniqueUnits = new HashSet<ProtoUnit>();
					List<RTSBaseObjectUX> unitsToVictoryParade = new List<RTSBaseObjectUX>();
					foreach (var simObject in mBattleSim.Units)
					{
						if (simObject != null && simObject.Team == 0 && !simObject.IsDead && !uniqueUnits.Contains(simObject.ProtoUnit))
						{
							RTSBattleObjectUX unitUxObj = SimIDToUnityMap[simObject.InstanceID] as RTSBattleObjectUX;
							if (unitUxObj != null)
							{
								unitsToVictoryParade.Add(unitUxObj);
								uniqueUnits.Add(simObject.ProtoUnit);
							}
						}
					}
					if (unitsToVictoryParade.Count > 0)
					{
						TerrainVisual.ActiveCameraControl.EnterVictoryMode(unitsToVictoryParade);
					}
					TerrainVisual.Grid.ClearCellStates();
				});
			}
		}
		#endregion

		/// <summary>
		/// Returns false for replays and true otherwise.
		/// </summary>
		public bool ProcessClick(Ray ray)
		{
			if (mBattleSim.IsReplay)
			{
				return false;
			}
			switch (mMode)
			{
				case ModeType.SelectTargetForAbility:

					break;
				default:
					break;
			}
			return true;
		}

		/// <summary>
		/// Scout mode also relabels the overlay's exit button.
		/// </summary>
		public void EnterScoutMode()
		{
			EnterMode(ModeType.Scout);
			if (OverlayDialog != null)
			{
				BattleOverlay battleOverlay = (BattleOverlay)OverlayDialog;
				battleOverlay.ExitText.text = "Leave";
			}
		}

		public void EnterSpawnUnitMode()
		{
			EnterMode(ModeType.SpawnUnit);
			CitizensFlee();
		}

		/// <summary>
		/// Ignored after the sim ends or during replays. Once the FTUE is complete, a hold on a
		/// building with no card selected opens the card inspector. Otherwise clicks on decorations
		/// pass to the ground. With a card selected, the ability is cast at the clicked cell,
		/// keeping the object as target only if the army allows it.
		/// </summary>
		public void ObjectClicked(RTSBattleObjectUX unitUX, Vector3 groundPosition, bool isHold = false)
		{
			if (mBattleSim.SimEndReached || mBattleSim.IsReplay)
			{
				return;
			}

			// Hold on a card -- show the card details
			if (EVVONEX.Anvil.Anvil.BuilderSim.QuestManager.IsFTUEComplete && unitUX.IsBuilding && isHold && SelectedCardIndex == -1 && !UIManager.Instance.IsDialogOnStack<InspectCardDialog>())
			{
				if (unitUX.Visual != null)
				{
					unitUX.Visual.TryAndSetBuildingRange();
				}

				RTSBattleObject unit = unitUX.Unit;
				UIManager.Instance.PushDialog<InspectCardDialog>(
					new InspectCardDialog.SetupState
					{
							CardReference = unit.RuntimeCardReference,
							CardProto = unit.RuntimeCardReference.CardProto,
							SourceObj = unitUX.Visual.gameObject,
							SourceCamera = TerrainVisual.ActiveCamera
					});
			}
			else
			{
				if (unitUX.IsBuilding && unitUX.SimObject.IsDecoration)
				{
					// trees can't be clicked on
					GroundClicked(groundPosition);
					return;
				}
				if (SelectedCardIndex != -1)
				{
					BattleCardData battleCard = null;
					battleCard = mBattleSim.mAttackingArmy.BattleAbilities[SelectedCardIndex];

					// Without infinite mana, any of cooldown, unaffordable cost or spent
					// disposable durability blocks the cast. Example: a disposable card with
					// StartOfBattleDurability 3 and DurabilityLost 3 is blocked.
					if (!RTSBattleSim.InfiniteMana)
					{
						if (battleCard.Ability.IsAbilityOnCooldown(mBattleSim.CurrentGameTime)
								|| !battleCard.Ability.CanPayAbilityCost(mBattleSim.mAttackingArmy.CurrentPowerPoints)
								|| (battleCard.Ability.ProtoCard.IsDisposable && (battleCard.StartOfBattleDurability <= battleCard.DurabilityLost)))
						{
							Debug.LogFormat("Can't use ability {0} yet", battleCard.Ability.mProtoAbility.Name);
							return;
						}
					}

					if (RTSBattleSim.InfiniteMana || mBattleSim.mAttackingArmy.CanUseAbility(SelectedCardIndex, mBattleSim.CurrentGameTime))
					{
						Vec2i16 targetPosition;
						TerrainVisual.WorldToGridPosition(groundPosition, out targetPosition);

						RTSEffectArgs args = RTSEffectArgs.Empty;

						args.Trigger = ProtoAbility.AbilityTrigger.Activate;
						args.TargetPosition = targetPosition;

						args.SetSourceAbility(battleCard.Ability);
						args.TargetId = unitUX.SimID;

						// A target the army cannot use is cleared to -1, leaving only the
						// position.
						if (!mBattleSim.mAttackingArmy.CanUseAbilityOnTarget(SelectedCardIndex, mBattleSim.InstanceTable.GetUnitByInstanceID(args.TargetId), mBattleSim))
						{
							args.TargetId = -1;
						}

						// if we don't have enough mana, don't let them continue with the ability.
						if (battleCard.Ability.CanPayAbilityCost(mBattleSim.mAttackingArmy.CurrentPowerPoints))
						{
							// The cast command is issued before CanInvoke is checked. CanInvoke
							// only decides whether a pinned god card clears the selection and
							// PlayCardUx runs.
							mBattleSim.SimCommandCastAbility(args);

							if (battleCard.CanInvoke(mBattleSim, args).Equals(AbilityCanInvokeResult.Success))
							{
								if (battleCard.Card.CardProto.IsPinnedGodCard)
								{
									BattleOverlay.ClearAbilitySelection(true);
								}

								PlayCardUx(args);
							}
						}
					}
					else
					{
						Debug.LogFormat("Can't use ability {0} yet", battleCard.Ability.mProtoAbility.Name);
					}
				}
			}
		}

		public void PlayCardUx(RTSEffectArgs args)
		{
		}

		/// <summary>
		/// Shows a debug marker when health is always shown. The tap is then ignored after the sim
		/// ends, during replays or while scouting. In AI auto battles the tap only fires tutorial
		/// events based on distance to the nearest attacker. Otherwise the selected card is cast at
		/// a nearby valid target or the tapped cell, respecting its deploy limit.
		/// </summary>
		public void GroundClicked(Vector3 position)
		{
			if (HealthIndicator.AlwaysShowHealth)
			{
				UIManager.FlyOffInstance.PushFlyOff(UIManager.Instance.GetTopDialog<BattleOverlay>().gameObject, new FlyOff.FlyOffObject()
				{
						text = ".",
						sizeOfFlyOff = 2f,
						color = Color.blue,
						type = FlyOff.FlyOffType.textonly,
						worldLocation = position + new Vector3(-10f, 0f, 0f),
						worldObject = null,
						DontDestroyWithParent = true,
						overlayItem = false,
						fontType = FlyOff.FontType.body
				}
				);
			}

			if (mBattleSim.SimEndReached || mBattleSim.IsReplay)
			{
				return;
			}

			// verify the ability can be played and you have enough mana.
			BattleOverlay overlay2 = BattleOverlay;
			if (overlay2.IsScouting)
			{
				return;
			}
			if (mBattleSim.GeneratedBattle.IsAIAutoBattle)
			{
				Vec2i16 targetPosition;
				TerrainVisual.WorldToGridPosition(position, out targetPosition);
				FVector2 targetPos = targetPosition.ToFVector2();
				FixedPointNumber minDist = FixedPointNumber.MaxValue;
				foreach (var unit in mBattleSim.AttackerUnits)
				{
					var dist = (unit.Position - targetPos).SqrMagnitude();
					if (dist < minDist)
					{
						minDist = dist;
					}
				}
				// Example: the nearest attacker 6 units away gives 36, under 64, a near tap; 9
				// units away gives 81, an away tap. With no attackers, minDist stays MaxValue and
				// no event fires.
				if (minDist.ToInt() < FtueDistSqToTapNearTarget)
				{
					EventDescription ed = new EventDescription("tapGroundNearTarget", string.Empty, string.Empty, string.Empty);
					EVVONEX.Anvil.Anvil.ActiveUX.QuestManager.FireEvent(ed);
				}
				else if (minDist != FixedPointNumber.MaxValue)
				{
					// we failed to be close enough to the combat
					EventDescription ed = new EventDescription("tapGroundAwayFromTarget", string.Empty, string.Empty, string.Empty);
					EVVONEX.Anvil.Anvil.ActiveUX.QuestManager.FireEvent(ed);
				}
				// the battle will handle playing the spell for us in the eval code
				return;
			}
			if (SelectedCardIndex != -1)
			{
				BattleCardData battleCard = null;
				battleCard = mBattleSim.mAttackingArmy.BattleAbilities[SelectedCardIndex];
				if (!RTSBattleSim.InfiniteMana)
				{
					if (battleCard.Ability.IsAbilityOnCooldown(mBattleSim.CurrentGameTime)
							|| !battleCard.Ability.CanPayAbilityCost(mBattleSim.mAttackingArmy.CurrentPowerPoints)
							|| (battleCard.Ability.ProtoCard.IsDisposable && (battleCard.StartOfBattleDurability <= battleCard.DurabilityLost)))
					{
						BFAudioManager.PlaySound("ui_error");
						if (HealthIndicator.AlwaysShowHealth)
						{
							UIManager.FlyOffInstance.PushFlyOff(UIManager.Instance.GetTopDialog<BattleOverlay>().gameObject, new FlyOff.FlyOffObject()
							{
									text = "can't",
									sizeOfFlyOff = 2f,
									color = Color.red,
									type = FlyOff.FlyOffType.textonly,
									worldLocation = position,
									worldObject = null,
									DontDestroyWithParent = true,
									overlayItem = false,
									fontType = FlyOff.FontType.body
							}
							);
						}
						return;
					}
				}

				Vec2i16 targetPosition;
				TerrainVisual.WorldToGridPosition(position, out targetPosition);

				RTSEffectArgs args = RTSEffectArgs.Empty;
				args.Trigger = ProtoAbility.AbilityTrigger.Activate;
				args.TargetPosition = targetPosition;
				args.SetSourceAbility(battleCard.Ability);

				RTSBattleObject foundTarget = mBattleSim.mAttackingArmy.FindNearbyAbilityTarget(battleCard.Ability, args.TargetPosition.ToFVector2(), mBattleSim);
				if (foundTarget != null)
				{
					args.TargetId = foundTarget.InstanceID;
					args.TargetPosition = foundTarget.Position.ToVec2i16();
				}
				else
				{
					args.TargetId = -1;
				}

				// if we don't have enough mana, don't let them continue with the ability.
				if (battleCard.Ability.CanPayAbilityCost(mBattleSim.mAttackingArmy.CurrentPowerPoints))
				{
					// check if we have room on the field to play this card.
					int unitsAlive = 0;
					// Counts non-free groups with live units that were cast from this card's
					// ability. A DeployLimit of -1 means unlimited. Example: a limit of 2 with 2
					// such groups blocks the cast.
					foreach (RTSUnitGroup group in mBattleSim.UnitGroups)
					{
						if (group.IsFree)
						{
							continue;
						}
						if (group.UnitsActive == 0)
						{
							continue;
						}
						if (group.CastAbilityId == battleCard.Ability.mProtoAbility.Id)
						{
							unitsAlive++;
						}
					}

					if (RTSBattleSim.InfiniteMana || battleCard.Ability.ProtoCard.DeployLimit == -1 || unitsAlive < battleCard.Ability.ProtoCard.DeployLimit)
					{
						// Moves the target position to the closest deployable position before the
						// cast command is issued.
						battleCard.Ability.mProtoAbility.FindClosestDeployPos(mBattleSim, ref args.TargetPosition);
						mBattleSim.SimCommandCastAbility(args);

						if (battleCard.CanInvoke(mBattleSim, args).Equals(AbilityCanInvokeResult.Success))
						{
							if (battleCard.Card.CardProto.IsPinnedGodCard)
							{
								BattleOverlay.ClearAbilitySelection(true);
							}

							PlayCardUx(args);
						}
					}
				}
			}
		}

		/// <summary>
		/// Casts the selected card without a tap. It searches for a target from grid origin (0,0)
		/// and adjusts the deploy position. For fill-mana cards it spawns mana doobers from the
		/// consumable card slot, then issues the cast.
		/// </summary>
		public void InvokeSelectedCard()
		{
			if (SelectedCardIndex != -1)
			{
				BattleCardData battleCard = null;
				battleCard = mBattleSim.mAttackingArmy.BattleAbilities[SelectedCardIndex];

				if (!RTSBattleSim.InfiniteMana)
				{
					if (battleCard.Ability.IsAbilityOnCooldown(mBattleSim.CurrentGameTime)
							|| !battleCard.Ability.CanPayAbilityCost(mBattleSim.mAttackingArmy.CurrentPowerPoints)
							|| (battleCard.Ability.ProtoCard.IsDisposable && (battleCard.StartOfBattleDurability <= battleCard.DurabilityLost)))
					{
						Debug.LogFormat("Can't use ability {0} yet", battleCard.Ability.mProtoAbility.Name);
						return;
					}
				}

				RTSEffectArgs args = RTSEffectArgs.Empty;
				args.Trigger = ProtoAbility.AbilityTrigger.Activate;
				args.TargetPosition = Vec2i16.Zero;
				args.SetSourceAbility(battleCard.Ability);

				RTSBattleObject foundTarget = mBattleSim.mAttackingArmy.FindNearbyAbilityTarget(mBattleSim.mAttackingArmy.GetAbilityForIdx(SelectedCardIndex, true), args.TargetPosition.ToFVector2(), mBattleSim);
				if (foundTarget != null)
				{
					args.TargetId = foundTarget.InstanceID;
					args.TargetPosition = foundTarget.Position.ToVec2i16();
				}
				else
				{
					args.TargetId = -1;
				}

				// if we don't have enough mana, don't let them continue with the ability.
				if (battleCard.Ability.CanPayAbilityCost(mBattleSim.mAttackingArmy.CurrentPowerPoints))
				{
					battleCard.Ability.mProtoAbility.FindClosestDeployPos(mBattleSim, ref args.TargetPosition);

					if (battleCard.Ability.Proto.RootEffect != null && battleCard.Ability.Proto.RootEffect.Type == ProtoAbilityEffect.EffectType.FillMana)
					{
						FillManaEffect fillManaEffect = battleCard.Ability.RootEffect as FillManaEffect;
						if (fillManaEffect != null)
						{
							var outGoing = BattleOverlay.ConsumableCard.transform.position;
							BattleOverlay.SpawnManaDoobers(outGoing, fillManaEffect.GetPointsToAdd(mBattleSim).ToInt(), 0.1f);
						}
					}
					mBattleSim.SimCommandCastAbility(args);
				}

			}
		}

		/// <summary>
		/// Reuses one indicator instance. On later flares it is switched inactive and active again
		/// before moving, so it is re-enabled at the new local position.
		/// </summary>
		private void SpawnTargetingIndicator(Vector3 localPos)
		{
			if (mFlareTargetIndicator == null)
			{
				mFlareTargetIndicator = GameObject.Instantiate(TargetingIndicatorPrefab);
				mFlareTargetIndicator.transform.SetParent(TerrainVisual.BuildingsParent.transform, false);
			}
			else
			{
				mFlareTargetIndicator.SetActive(false);
				mFlareTargetIndicator.SetActive(true);
			}
			mFlareTargetIndicator.transform.localPosition = localPos;
		}
	}
}
