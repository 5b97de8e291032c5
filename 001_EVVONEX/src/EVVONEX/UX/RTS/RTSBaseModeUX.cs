/*
 * Serves as the shared Unity-side presentation layer for an RTS simulation: it mirrors simulation
 * objects as UX objects keyed by instance ID, preloads their assets, parents overlay indicators,
 * and drives music and effects. Init stores the UxManager and subscribes to the simulation's
 * OnSimEvent, after which PreloadAssets walks the simulation's instances and army to request
 * prefabs, materials and UX components through the asset caches, with completion callbacks filling
 * the prefab properties. HandleSimEvent only queues simulation events, and the placement helpers
 * test grid cells against every registered object's footprint. Music state lives in static fields
 * shared by all instances, and Update ticks timers, citizens, projectiles and the ambient loop
 * every frame. Cleanup tears down registered objects, indicators, timers and terrain, and drops
 * the event subscription.
 */
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using EVVONEX.Core.Math;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using UnityEngine.UI;
using Object = System.Object;
using Random = UnityEngine.Random;

namespace EVVONEX.UX.RTS
{
	public class RTSBaseModeUX : MonoBehaviour
	{
		/// <summary>
		/// Outcome of SetGridPosition: BadCall for a null object, InvalidPosition when the
		/// footprint would leave the map, and Obstructed for both occupied and disabled cells.
		/// </summary>
		public enum SetGridPositionResult
		{
			Success,
			BadCall,
			InvalidPosition,
			Obstructed,
		}

		public RTSBaseInput InputHandler;

		public delegate void UXEventHandler(RTSUXEvent uxEvent);
		public enum RTSUXEventType
		{
			MailUpdated,
            ConnectionsUpdated,
            GuildFeedUpdated,
            GuildInfoUpdated,
            GuildChanged,
            GuildRosterChanged,
            MainFeedUpdated,
            ChatUpdated,
        }

		/// <summary>
		/// Carries only the event type. Because it is a struct, each RaiseEvent call hands
		/// listeners their own copy.
		/// </summary>
		public struct RTSUXEvent
		{
			public RTSUXEventType Type;

			public RTSUXEvent(RTSUXEventType type)
			{
				Type = type;
			}
		}

		/// <summary>
		/// Multicast listener list invoked by RaiseEvent. It stays null until something subscribes,
		/// which is why RaiseEvent checks it.
		/// </summary>
		public UXEventHandler OnUxEvent;

		public RTSSimulation mSimulation;
		
		public bool mInitialized;
        
        [HideInInspector]
        public BuilderTerrain TerrainVisual;

		/// <summary>
		/// Maps a simulation InstanceID to its UX object. RegisterUXObject fills it,
		/// UnRegisterUXObject and ClearUnityObjects remove entries, and the lookup, search and
		/// grid-occupancy methods all scan it.
		/// </summary>
		public Dictionary<int, RTSBaseObjectUX> SimIDToUnityMap = new Dictionary<int, RTSBaseObjectUX>();

		public bool UXEnabled { get; set; } 

		public UxManager UxManager { get; private set; } 
		public QuestManagerUX QuestManager = new QuestManagerUX();

		public List<RTSBattleProjectileUx> Projectiles = new List<RTSBattleProjectileUx>();
		/// <summary>
		/// Scratch list rebuilt every Update. Projectiles cannot be removed from Projectiles while
		/// a foreach enumerates it, so completed ones are gathered here first.
		/// </summary>
		private List<RTSBattleProjectileUx> mCompletedProjectiles = new List<RTSBattleProjectileUx>();
		
		public UXTimerManager mTimers = new UXTimerManager();

		/// <summary>
		/// Static, so one room ambient loop is shared by every mode UX instance. Update starts and
		/// stops it according to UseRoomAmbientSounds.
		/// </summary>
		public static AudioObject mRoomAmbientSound; 

		public List<GameObject> rangeRings = new List<GameObject>();

		protected DialogBase mOverlayDialog;

		public DialogBase OverlayDialog { get { return mOverlayDialog; } }

		private List<BuildingIndicator> mBuildingIndicators = new List<BuildingIndicator>();
		private List<BuildingIsBuildingIndicator> mBuildingIsBuildingIndicators = new List<BuildingIsBuildingIndicator>();
		private List<HarvestableIndicator> mHarvestableIndicators = new List<HarvestableIndicator>();
		private List<HealthIndicator> mHealthIndicators = new List<HealthIndicator>();
		public List<HealthIndicator> HealthIndicators { get { return mHealthIndicators; } }
		private List<BuildingStarIndicator> mStarIndicators = new List<BuildingStarIndicator>();
		public List<BuildingStarIndicator> StarIndicators { get { return mStarIndicators; } }
		private List<CooldownWidget> mCooldownWidgets = new List<CooldownWidget>();

		public List<RTSCitizenUX> mCitizens = new List<RTSCitizenUX>();

		public string mEditorSelectedButton = null;

		public bool MusicPaused;
		protected bool PointerDown;
		protected float TimePointerDown;

		/// <summary>
		/// Filled by HandleSimEvent in arrival order. SetSimulation clears it when a different
		/// simulation is attached, so stale events from the old simulation are dropped.
		/// </summary>
		protected List<RTSSimEvent> mSimEventQueue = new List<RTSSimEvent>();

		/// <summary>
		/// Ignores the object itself apart from its null check: a non-null argument only makes the
		/// global UxManager refresh its battle sim emulation.
		/// </summary>
		public static void SetupUX(RTSBaseObjectUX buildingUX)
		{		
			if (buildingUX != null)
			{
				Anvil.Anvil.UxManager.RefreshBattleSimEmulation();
			}
		}

		/// <summary>
		/// Reads mSimulation directly, so it throws a NullReferenceException before a simulation is
		/// set. PreloadAssets therefore depends on Init having run.
		/// </summary>
		public ProtoMap ProtoMap { get { return mSimulation.Map; } }

		/// <summary>
		/// Must run before PreloadAssets, which needs both UxManager (for the asset caches) and the
		/// simulation (for ProtoMap, instances and army). The music map is prerolled last so a
		/// battle music choice exists before any StartMusic call.
		/// </summary>
		public void Init(UxManager manager, RTSSimulation sim)
		{
			UxManager = manager;
			SetSimulation(sim);
			mInitialized = true;

			// Preroll music map
			InitMusicStateMap();
		}

		/// <summary>
		/// Swaps the observed simulation. Passing the same simulation again only re-subscribes,
		/// while passing a different one first drops queued events and resets the UX, so that old
		/// objects and indicators do not outlive their simulation.
		/// </summary>
		protected virtual void SetSimulation(RTSSimulation sim)
		{
			if (mSimulation != null)
			{
				// Unsubscribing before the unconditional subscribe below keeps HandleSimEvent from
				// being attached twice when the same simulation is set again.
				mSimulation.OnSimEvent -= HandleSimEvent;
				if (mSimulation != sim)
				{
					mSimEventQueue.Clear();
					ResetUX();
				}
			}

			mSimulation = sim;

			if (mSimulation != null)
			{
				mSimulation.OnSimEvent += HandleSimEvent;
			}

			// Only builder and battle simulations get a demo track. Any other simulation type, or
			// null, leaves the music unchanged.
			if (sim is RTSBuilderSim)
			{
				PlayDemoMusic("music_demo_kingdom");
			}
			else if (sim is RTSBattleSim)
			{
				PlayDemoMusic("music_demo_battle");
			}
		}

		/// <summary>
		/// Returns without playing when the audio controller has no item with this name, so a
		/// missing track is skipped silently.
		/// </summary>
		private static void PlayDemoMusic(string musicName)
		{
			if (AudioController.GetAudioItem(musicName) == null)
			{
				return;
			}

			if (AudioController.GetGlobalVolume() == 0f)
			{
				// Start the track at a low volume, then restore the muted volume
				AudioController.SetGlobalVolume(0.1f);
				AudioController.PlayMusic(musicName);
				AudioController.SetGlobalVolume(0f);
			}
			else
			{
				AudioController.PlayMusic(musicName);
			}
		}

		public void RaiseEvent(RTSUXEventType type)
		{
			if (OnUxEvent != null)
			{
				OnUxEvent(new RTSUXEvent(type));
			}
		}

		//
		// Visual elements
		//

		public Dictionary<ProtoUxComponent, VisualUxComponent> VisualUxComponents { get; private set; }

		/// <summary>
		/// Acts only when the active UX is a build-mode UX. Enabling hides the camera, the
		/// terrain's first child and the light of the active UX's terrain. Disabling restores the
		/// camera, first child and light on this instance's own TerrainVisual.
		/// </summary>
		public void SetCardMode(bool enable, bool playMusic = true)
		{
			RTSBuildModeUX buildModeUx = Anvil.Anvil.ActiveUX as RTSBuildModeUX;
			if (buildModeUx == null)
			{
				return;
			}

			if (enable)
			{
				buildModeUx.TerrainVisual.ActiveCamera.enabled = false;
				GameObject terrain = buildModeUx.TerrainVisual.transform.GetChild(0).gameObject;
				GameObject directionalLight = Anvil.Anvil.ActiveUX.TerrainVisual.ActiveLight.transform.gameObject;
				terrain.SetActive(false);
				directionalLight.SetActive(false);
			}
			else
			{
				TerrainVisual.ActiveCamera.enabled = true;
				GameObject terrain = TerrainVisual.transform.GetChild(0).gameObject;
                Light directionalLight = TerrainVisual.ActiveLight;
                // The light is optional on the restore path. Without it only the camera and
                // terrain are re-enabled.
                if (directionalLight != null)
                {
                    GameObject terrainLight = directionalLight.transform.gameObject;

                    terrainLight.SetActive(true);
                }
                terrain.SetActive(true);
			}
		}

		/// <summary>
		/// Creates a fresh component dictionary before any request runs, because
		/// RequestUxComponentAssets reads and adds to it. Calling this again drops the previous
		/// dictionary without disposing its entries.
		/// </summary>
		public void PreloadAssets()
		{
			VisualUxComponents = new Dictionary<ProtoUxComponent, VisualUxComponent>();
			RequestsMiscRequiredAssets();
			RequestScenarioAssets();
			RequestArmyAssets();
		}

		/// <summary>
		/// Disposes every visual component and empties the dictionary. Nothing happens if
		/// PreloadAssets never ran, because the dictionary is still null then.
		/// </summary>
		private void DisposeVisualUxComponents()
		{
			if (VisualUxComponents == null)
			{
				return;
			}

			foreach (KeyValuePair<ProtoUxComponent, VisualUxComponent> item in VisualUxComponents)
			{
				item.Value.Dispose();
			}
			VisualUxComponents.Clear();
		}

		/// <summary>
		/// Requests the miscellaneous required assets.
		/// </summary>
		protected virtual void RequestsMiscRequiredAssets()
		{
			// The terrain grid prefab name comes from the simulation's map, so this needs the
			// simulation set first. The named UI prefabs each have a completion callback that
			// stores the loaded object in a matching property.
			RequestRequiredAsset(ProtoMap.TerrainGridPrefab, UxManager.DefaultAssetCache);
			RequestRequiredAsset(cFxBuildFlame01, UxManager.FXAssetCache);
			RequestRequiredAsset(cFxBuildFlame02, UxManager.FXAssetCache);
			RequestRequiredAsset("BlobShadow", UxManager.DefaultAssetCache, RequestBlobShadowComplete);
			RequestRequiredAsset("UI/FlyOff", UxManager.DefaultAssetCache, RequestFlyoffComplete);
			RequestRequiredAsset("UI/Models/BuildingRange", UxManager.DefaultAssetCache, RequestBuildingRangeComplete);
			RequestRequiredAsset("UI/BuilderOverlay/ToasterMessage", UxManager.DefaultAssetCache, RequestToasterMessageComplete);
			RequestRequiredAsset("UI/BuilderOverlay/HealthIndicator", UxManager.DefaultAssetCache, RequestHealthIndicatorComplete);
			RequestRequiredAsset("UI/BuilderOverlay/BuildingStarIndicator", UxManager.DefaultAssetCache, RequestStarIndicatorComplete);
			RequestRequiredAsset("UI/BattleOverlay/UnitSelectionPip", UxManager.DefaultAssetCache, RequestUnitSelectionPipComplete);
			RequestRequiredAsset("UI/Widgets/CooldownWidget", UxManager.DefaultAssetCache, RequestCooldownWidgetComplete);
		}

		/// <summary>
		/// Silently skips an empty name or a missing cache. This instance is passed to the cache
		/// together with the optional callback that receives the asset name and the loaded object.
		/// </summary>
		protected void RequestRequiredAsset(string name, Unity.AssetCache cache, Action<string, GameObject> finishedCallback = null)
		{
			if (string.IsNullOrEmpty(name) || cache == null)
			{
				return;
			}

			cache.LoadAsset(name, this, finishedCallback);
		}

		/// <summary>
		/// Generic form for non-GameObject assets such as materials, loaded from the FX or unit
		/// caches by the methods below.
		/// </summary>
		protected void RequestRequiredAsset<T>(string name, Unity.AssetCache cache, Action<string, T> finishedCallback = null) where T : class
		{
			if (string.IsNullOrEmpty(name) || cache == null)
			{
				return;
			}

			cache.LoadAsset(name, this, finishedCallback);
		}

		//
		// Assets
		//

		/// <summary>
		/// The assets that will be transferred in via sim.
		/// This is done so that each mode ux can know how to load assets in its own context, since the units belonging to another mode may not exist.
		/// eg, when load engineer, the battle modeux will tell the builder modeux to load the "soldier"  despite battleux not using it,
		/// since it is sure that any UX coming from the sim will load those assets in.
		/// </summary>
		protected virtual void RequestScenarioAssets()
		{
            // Each live simulation instance loads its max-level visuals only when its card's
            // sublevel equals the card's maximum sublevel.
            foreach (KeyValuePair<int, RTSSimObject> item in mSimulation.InstanceTable)
            {
				RequestRequiredAssets(item.Value.ProtoUnit, item.Value.RuntimeCardReference.Sublevel == item.Value.RuntimeCardReference.GetMaxSubLevel());
			}
		}

        /// <summary>
        /// The assets that will load from curr builder starting army.
        /// This is done so that each mode ux can know how to load assets in its own context, since the units belonging to another mode may not exist.
        /// eg, when load engineer, the battle modeux will tell the builder modeux to load the "soldier"  despite battleux not using it,
        /// since it is sure that any UX coming from the sim will load those assets in.
        /// </summary>
        protected virtual void RequestArmyAssets()
        {
            // The simulation must be either an RTSBuilderSim or an RTSBattleSim: a builder uses
            // its own army, any other type is cast to a battle sim and uses the attacking army,
            // and the cast throws for other types.
            RTSArmy army = (this.mSimulation is RTSBuilderSim) ? ((RTSBuilderSim)this.mSimulation).Army : ((RTSBattleSim)this.mSimulation).mAttackingArmy;
            foreach (BattleCardData battleCard in army.BattleAbilities)
            {
                // Empty ability slots appear as null entries and are skipped.
                if (battleCard == null)
                    continue;

				// A card with a spell loads ability assets. Otherwise it is treated as a unit card
				// and loads the assets for its unit proto.
				if (battleCard.Card.ProtoSpell != null)
				{
                    RequestRequiredAbilityAssets(battleCard.Card.ProtoSpell.Ability, battleCard.Card.ProtoSpell.AbilityUx, battleCard.Card.GetMaxSubLevel() == battleCard.Card.Sublevel);
				}
				else
				{
                    RequestRequiredAssets(battleCard.Card.ProtoUnit, battleCard.Card.GetMaxSubLevel() == battleCard.Card.Sublevel);
				}
            }
        }

        /// <summary>
        /// Chooses the max-level UX proto only when isMaxLevel is set and the unit defines one, and
        /// otherwise uses the normal UX id. The proto's runtime type then picks the building path
        /// or the unit path. A null unit, or a UX proto that is neither type, requests nothing.
        /// </summary>
        protected void RequestRequiredAssets(ProtoUnit unit, bool isMaxLevel)
        {
			if (unit == null)
			{
				return;
			}

			ProtoId protoId = ProtoId.Null;

			if (isMaxLevel) {
				if (unit.UxIdForMaxLevel.IsNotNull) {
					protoId = unit.UxIdForMaxLevel;
				} else {
					protoId = unit.UxId;
				}
			} else {
				protoId = unit.UxId;
			}

			ProtoBuildingUx bldgUx = protoId.Proto as ProtoBuildingUx;
			ProtoUnitUx unitUx = protoId.Proto as ProtoUnitUx;

			if (bldgUx != null)
			{
				// The building proto is resolved through the unit's BuildingProtoId, and the
				// building path re-checks that building's own max-level UX, which can replace the
				// bldgUx chosen here.
				RequestRequiredBuildingAssets((ProtoBuilding)unit.BuildingProtoId.Proto, bldgUx, isMaxLevel);
			}
			else if (unitUx != null)
			{
				RequestRequiredUnitAssets(unit, unitUx, isMaxLevel);
			}
        }

		private void RequestPlaceableUxComponentAssets(ProtoPlaceableUx ux)
		{
			// Null or empty component maps are a normal case and request nothing.
			if (ux == null || ux.UxComponents == null || ux.UxComponents.Count == 0)
			{
				return;
			}

			foreach (KeyValuePair<string, ProtoId> kv in ux.UxComponents) {
				RequestUxComponentAssets((ProtoUxComponent)kv.Value.Proto);
			}
		}

		/// <summary>
		/// Prefab values are loaded as GameObjects and material values as Materials, both from the
		/// FX cache. The dictionary keys are not used.
		/// </summary>
		private void RequestPlaceableFxAssets(ProtoPlaceableUx ux)
		{
			foreach (KeyValuePair<string, string> kv in ux.FxPrefabs) {
				RequestRequiredAsset(kv.Value, UxManager.FXAssetCache);
			}
			foreach (KeyValuePair<string, string> kv in ux.FxMaterials) {
				RequestRequiredAsset<Material>(kv.Value, UxManager.FXAssetCache);
			}
		}

		/// <summary>
		/// Deduplicates by proto, so a component shared by several units or buildings is created
		/// and asked for its assets only once per preload.
		/// </summary>
		protected virtual void RequestUxComponentAssets(ProtoUxComponent proto)
		{
			VisualUxComponent visual;
			if (VisualUxComponents.TryGetValue(proto, out visual))
			{
				return;
			}

			visual = new VisualUxComponent(proto);
			visual.RequestAssets();
			VisualUxComponents.Add(proto, visual);
		}

		/// <summary>
		/// If the level is maximum and the building defines a max-level UX, that proto replaces the
		/// one passed in. The visual then loads from the building cache, followed by the UX
		/// components and FX.
		/// </summary>
		protected virtual void RequestRequiredBuildingAssets(ProtoBuilding bldg, ProtoBuildingUx ux, bool isMaxLevel)
		{
			if (isMaxLevel) {
				if (bldg.UxIdForMaxLevel.IsNotNull) {
					ux = bldg.UxIdForMaxLevel.Proto as ProtoBuildingUx;
				}
			}
			RequestRequiredAsset(ux.VisualName, UxManager.BuildingAssetCache);
			RequestPlaceableUxComponentAssets(ux);
			RequestPlaceableFxAssets(ux);
		}

		/// <summary>
		/// Uses the same max-level substitution as the building path, then loads the visual from
		/// the unit cache, components, FX and the summon effect. RequestRequiredAsset ignores an
		/// empty SummonFx name.
		/// </summary>
		protected virtual void RequestRequiredUnitAssets(ProtoUnit unit, ProtoUnitUx ux, bool isMaxLevel, bool loadAlternateAssets = false)
		{
			if (isMaxLevel) {
				if (unit.UxIdForMaxLevel.IsNotNull) {
					ux = unit.UxIdForMaxLevel.Proto as ProtoUnitUx;
				}
			}

			RequestRequiredAsset(ux.VisualName, UxManager.UnitAssetCache);
			RequestPlaceableUxComponentAssets(ux);
			RequestPlaceableFxAssets(ux);
			RequestRequiredAsset(ux.SummonFx, UxManager.DefaultAssetCache);

			// The defense material is requested only when the caller opts in with
			// loadAlternateAssets and the UX names a material.
			if (loadAlternateAssets)
			{
				// Alternate asset loading for when this unit queues up
				if (!string.IsNullOrEmpty(ux.DefenseMaterial))
				{
					RequestRequiredAsset<Material>(ux.DefenseMaterial, UxManager.UnitAssetCache);
				}
			}
		}

		/// <summary>
		/// The base version requests nothing. Overrides decide which assets an ability and its UX
		/// need.
		/// </summary>
		protected virtual void RequestRequiredAbilityAssets(ProtoAbility ability, ProtoAbilityUx ux, bool isMaxLevel)
		{
		}

		/// <summary>
		/// Walks each effect of the ability. Effect types other than summon and meteor shower
		/// request nothing.
		/// </summary>
		protected virtual void RequestRequiredAbilityEffectAssets(ProtoAbility ability, bool isMaxLevel)
		{
			if (ability == null)
			{
				return;
			}

			foreach (ProtoAbilityEffect effect in ability.Effects)
			{
				switch (effect.Type)
				{
					case ProtoAbilityEffect.EffectType.Summon:
						// The summoned unit's UX is chosen here with the same max-level rule and
						// then passed on, so the unit path may apply that rule a second time.
						ProtoAbilitySummonEffect summon = (ProtoAbilitySummonEffect)effect;
						ProtoUnit summonUnit = summon.SummonedUnit;
						if (summonUnit != null)
						{
							ProtoUnitUx ux = null;
							if (isMaxLevel && summonUnit.UxIdForMaxLevel.IsNotNull)
							{
								ux = (ProtoUnitUx)summonUnit.UxIdForMaxLevel.Proto;
							}
							else
							{
								ux = (ProtoUnitUx)summonUnit.UxId.Proto;
							}

							RequestRequiredUnitAssets(summonUnit, ux, isMaxLevel);
						}
						break;
					// A meteor shower carries its own ability UX. It is forwarded to the ability
					// hook with a null ability, so overrides must accept a null ability.
					case ProtoAbilityEffect.EffectType.MeteorShower:
						ProtoAbilityMeteorShowerEffect meteor = (ProtoAbilityMeteorShowerEffect)effect;
						if (meteor != null)
						{
							if (meteor.MeteorUX.IsNotNull)
							{
								RequestRequiredAbilityAssets(null, (ProtoAbilityUx)meteor.MeteorUX.Proto, isMaxLevel);
							}
						}
						break;
				}

			}
			
		}
		//
		// BaseUX
        // 
        public GameObject TryGetPrefabFromAssetName(string assetName, bool forceLoad = false)
        {
			// Looks the prefab up only in the already-loaded caches. On a miss it reports a client
			// exception, and with forceLoad it also falls back to a synchronous Resources.Load,
			// which returns null if no such resource exists.
			if (string.IsNullOrEmpty(assetName))
			{
				return null;
			}

			GameObject prefab = UxManager.AssetCaches.GetAsset<GameObject>(assetName);
			
            if (prefab == null)
            {
                if (forceLoad)
                {
                    string message = string.Format("Force loading asset {0}. This needs to be preloaded instead", assetName);
                    Anvil.Anvil.Session.SendClientException("0", message);
                    prefab = Resources.Load<GameObject>(assetName);
                }
                else
                {
                    string message = string.Format("Failed to map an asset to its preloaded prefab: {0}", assetName);
                    Anvil.Anvil.Session.SendClientException("0", message);
                }

            }
            return prefab;
        }

		public const string cFxBuildFlame01 = "FX/Prefabs/Buildings/FX_Build_Flame_01";
		public const string cFxBuildFlame02 = "FX/Prefabs/Buildings/FX_Build_Flame_02";

		protected static AudioObject sCurrentMusic = null;
        protected static bool sMusicTrackPlaying = false;
		protected static MusicState sCurrentMusicState = MusicState.None;
        protected static bool sFirstBattleVictory = true;
        protected static bool sFirstBattleLoss = true;
        /// <summary>
        /// Holds -1 until InitMusicStateMap picks 1 or 2. After that StartMusic flips it between 1
        /// and 2 on every BattleStart.
        /// </summary>
        protected static int sBattleMusicChoice = -1;     // 1 or 2
		
		public GameObject BlobShadowPrefab { get; private set; }

		/// <summary>
		/// Every prefab callback below follows this pattern: a failed load asserts and leaves the
		/// property at its earlier value, which is null unless an earlier load succeeded.
		/// </summary>
		private void RequestBlobShadowComplete(string assetName, GameObject asset)
		{
			if (asset == null)
			{
				BFDebug.Assert("asset != null: {0} failed to load", assetName);
				return;
			}

			BlobShadowPrefab = asset;
		}

		public GameObject FlyoffPrefab { get; private set; }

		private void RequestFlyoffComplete(string assetName, GameObject asset)
		{
			if (asset == null)
			{
				BFDebug.Assert("asset != null: {0} failed to load", assetName);
				return;
			}

			FlyoffPrefab = asset;
		}

		public GameObject ToasterMessagePrefab { get; private set; }


		private void RequestToasterMessageComplete(string assetName, GameObject asset)
		{
			if (asset == null)
			{
				BFDebug.Assert("asset != null: {0} failed to load", assetName);
				return;
			}

			ToasterMessagePrefab = asset;
		}
		
        public GameObject HealthIndicatorPrefab { get; private set; }

		private void RequestHealthIndicatorComplete(string assetName, GameObject asset)
		{
			if (asset == null)
			{
				BFDebug.Assert("asset != null: {0} failed to load", assetName);
				return;
			}

            HealthIndicatorPrefab = asset;
		}

		public GameObject StarIndicatorPrefab { get; private set; }

		private void RequestStarIndicatorComplete(string assetName, GameObject asset)
		{
			if (asset == null)
			{
				BFDebug.Assert("asset != null: {0} failed to load", assetName);
				return;
			}

			StarIndicatorPrefab = asset;
		}

		public GameObject BuildingRangePrefab { get; private set; }

		private void RequestBuildingRangeComplete(string assetName, GameObject asset)
		{
			if (asset == null)
			{
				BFDebug.Assert("asset != null: {0} failed to load", assetName);
				return;
			}

			BuildingRangePrefab = asset;
		}

		public GameObject UnitSelectionPipPrefab { get; private set; }

		private void RequestUnitSelectionPipComplete(string assetName, GameObject asset)
		{
			if (asset == null)
			{
				BFDebug.Assert("asset != null: {0} failed to load", assetName);
				return;
			}

			UnitSelectionPipPrefab = asset;
		}
		
		public GameObject CooldownWidgetPrefab { get; private set; }

		private void RequestCooldownWidgetComplete(string assetName, GameObject asset)
		{
			if (asset == null)
			{
				BFDebug.Assert("asset != null: {0} failed to load", assetName);
				return;
			}

			CooldownWidgetPrefab = asset;
		}

        /// <summary>
        /// Destroys the GameObject behind each behaviour and then empties the list. Entries that
        /// are null or already destroyed are skipped, because Unity's overloaded null check treats
        /// destroyed objects as null.
        /// </summary>
        protected void DisposeBehaviors<T>(List<T> behaviors) where T : MonoBehaviour
        {
            if (behaviors == null)
            {
                return;
            }

            for (int i = 0; i < behaviors.Count; ++i)
            {
                T behavior = behaviors[i];
                if (behavior == null || behavior.gameObject == null)
                {
                    continue;
                }

                // Unity's Destroy is deferred until the end of the current frame, so the objects
                // still exist briefly after the list is cleared.
                Destroy(behavior.gameObject);
            }
            
            behaviors.Clear();
        }

        public void SetBuildMode(string protoName)
		{
			// Only records the proto name; nothing else is done with it here.
			mEditorSelectedButton = protoName;
		}
        
        //
        // UI Indicators
        //

        public virtual void AddBuildingIndicator(BuildingIndicator indicator)
		{
			// The indicator is always tracked, but it is parented only when an overlay exists:
			// under a builder overlay's BuildingIndicators panel, otherwise under the overlay's
			// root rect. Indicators added before any overlay exists are parented later by
			// SetOverlayDialog.
			mBuildingIndicators.Add(indicator);

			if (mOverlayDialog != null)
			{
				Transform indicatorParent = mOverlayDialog.GetComponent<RectTransform>();

				if (mOverlayDialog is BuilderOverlay)
				{
					indicatorParent = ((BuilderOverlay)mOverlayDialog).BuildingIndicators;
				}

				(indicator.GetComponent<RectTransform>()).SetParent(indicatorParent);
			}
		}

		public virtual void AddCooldownWidget(CooldownWidget widget)
		{
			// The widget is tracked regardless of the overlay, but it is parented only when the
			// overlay is a BattleOverlay. It is then moved to first sibling, which makes Unity UI
			// draw it behind later siblings.
			mCooldownWidgets.Add(widget);

			if (mOverlayDialog != null)
			{
                var indicatorParent = mOverlayDialog.GetComponent<RectTransform>();

				if (mOverlayDialog is BattleOverlay)
				{
					indicatorParent = mOverlayDialog.GetComponent<RectTransform>();
					(widget.GetComponent<RectTransform>()).SetParent(indicatorParent);
					(widget.GetComponent<RectTransform>()).SetAsFirstSibling();
				}
			}
		}

		public virtual void AddBuildingIsBuildingIndicator(BuildingIsBuildingIndicator indicator)
		{
			// Parented by the same rules as building indicators, including the reparenting in
			// SetOverlayDialog.
			mBuildingIsBuildingIndicators.Add(indicator);
			
			if (mOverlayDialog != null)
			{
				Transform indicatorParent = mOverlayDialog.GetComponent<RectTransform>();
				
				if (mOverlayDialog is BuilderOverlay)
				{
					indicatorParent = ((BuilderOverlay)mOverlayDialog).BuildingIndicators;
				}
				
				(indicator.GetComponent<RectTransform>()).SetParent(indicatorParent);
			}
		}
		
		public virtual void RemoveBuildingIsBuildingIndicator(BuildingIsBuildingIndicator indicator)
		{
			// Only stops tracking. The GameObject is not destroyed here, so the caller owns its
			// lifetime from then on.
			mBuildingIsBuildingIndicators.Remove(indicator);
		}

		public virtual void AddHarvestableIndicator(HarvestableIndicator indicator)
		{
			// Parented like building indicators when an overlay exists. SetOverlayDialog does not
			// reparent this list.
			mHarvestableIndicators.Add(indicator);
			
			if (mOverlayDialog != null)
			{
				Transform indicatorParent = mOverlayDialog.GetComponent<RectTransform>();
				
				if (mOverlayDialog is BuilderOverlay)
				{
					indicatorParent = ((BuilderOverlay)mOverlayDialog).BuildingIndicators;
				}
				
				(indicator.GetComponent<RectTransform>()).SetParent(indicatorParent);
			}
		}
		
		public virtual void RemoveHarvestableIndicator(HarvestableIndicator indicator)
		{
			// Removes tracking only, as with RemoveBuildingIsBuildingIndicator.
			mHarvestableIndicators.Remove(indicator);
		}

        public virtual void AddHealthIndicator(HealthIndicator indicator)
        {
            // Health indicators go directly under the overlay root as first sibling, so they draw
            // beneath other overlay content.
            mHealthIndicators.Add(indicator);

			if (mOverlayDialog != null)
			{
				RectTransform indicatorParent = indicator.GetComponent<RectTransform>();

				indicatorParent.SetParent(OverlayDialog.GetComponent<RectTransform>());

				indicatorParent.SetAsFirstSibling();
			}
        }
		public virtual void AddStarIndicator(BuildingStarIndicator indicator)
		{
			// Requires the overlay GameObject to carry a BattleOverlay component, because the star
			// panel is read from it.
			mStarIndicators.Add(indicator);
			
			if (mOverlayDialog != null)
			{
				RectTransform indicatorParent = indicator.GetComponent<RectTransform>();

				indicatorParent.SetParent(OverlayDialog.GetComponent<BattleOverlay>().StarIndicatorPanel);
				
				indicatorParent.SetAsFirstSibling();
			}
		}

		public virtual void SetOverlayDialog(DialogBase overlay)
		{
			// The overlay must not be null, since its RectTransform is read straight away. The
			// method reparents every tracked building, building-is-building, health, star and
			// cooldown entry to the new overlay, using the same panel rules as the Add methods.
			mOverlayDialog = overlay;

			RectTransform indicatorParent = mOverlayDialog.GetComponent<RectTransform>();
			
			if (mOverlayDialog is BuilderOverlay)
			{
				indicatorParent = ((BuilderOverlay)mOverlayDialog).BuildingIndicators;
			}
			
			foreach (BuildingIndicator b in mBuildingIndicators)
			{
				RectTransform rt = (b.GetComponent<RectTransform>());
				rt.SetParent(indicatorParent);
			}

			foreach (BuildingIsBuildingIndicator b in mBuildingIsBuildingIndicators)
			{
				RectTransform rt = (b.GetComponent<RectTransform>());
				rt.SetParent(indicatorParent);
			}

			foreach (HealthIndicator h in mHealthIndicators)
			{
				RectTransform rt = (h.GetComponent<RectTransform>());

				rt.SetParent(OverlayDialog.transform);

				rt.SetAsFirstSibling();
			}

			foreach (BuildingStarIndicator h in mStarIndicators)
			{
				RectTransform rt = (h.GetComponent<RectTransform>());
				
				rt.SetParent(OverlayDialog.GetComponent<BattleOverlay>().StarIndicatorPanel);
				
				rt.SetAsFirstSibling();
			}

			// Cooldown widgets move only when the new overlay is a BattleOverlay, and they go
			// under its CooldownIndicators panel. For any other overlay the widgets keep their
			// current parent.
			foreach (CooldownWidget h in mCooldownWidgets)
			{
				if (mOverlayDialog != null)
				{
					Transform cooldownWidgetParentPanel;
					var battleOverlay = (OverlayDialog as BattleOverlay);
					if (battleOverlay != null)
					{
						cooldownWidgetParentPanel = battleOverlay.CooldownIndicators.GetComponent<RectTransform>();
					}
					else
					{
						cooldownWidgetParentPanel = mOverlayDialog.GetComponent<RectTransform>();
					}

					if (mOverlayDialog is BattleOverlay)
					{
						RectTransform rt = h.GetComponent<RectTransform>();
						rt.SetParent(cooldownWidgetParentPanel);
						rt.SetAsFirstSibling();
					}
				}
			}
		}

		public void RegisterUXObject(RTSSimObject simObject, RTSBaseObjectUX uxSimObj)
		{
			// Overwrites any UX object already registered under the same InstanceID, then links
			// the object back to this mode UX.
			int instanceID = simObject.InstanceID;

			SimIDToUnityMap[instanceID] = uxSimObj;
			uxSimObj.SetUX(this);
		}

		public void UnRegisterUXObject(RTSBaseObjectUX uxSimObj)
		{
			// Only objects still linked to a sim object are removed. Clearing SimObject afterwards
			// makes a second call a no-op.
			if (uxSimObj.SimObject != null)
			{
				SimIDToUnityMap.Remove(uxSimObj.SimObject.InstanceID);
				uxSimObj.SimObject = null;
			}
		}

		/// <summary>
		/// The base version does not drain mSimEventQueue. Derived modes decide how queued events
		/// are processed.
		/// </summary>
		public virtual void FlushSimEvents()
		{

		}

		public RTSBaseObjectUX GetUxObjectByInstanceID(int id)
        {
            // -1 is treated as "no object" and returns null without a lookup. Unknown ids also
            // return null.
            if (id == -1)
                return null;

            RTSBaseObjectUX value = null;
			SimIDToUnityMap.TryGetValue(id, out value);
			return value;
		}

		public RTSBuilderObjectUX GetBuildingByInstanceID(int id)
		{
			// Returns null both for a missing id and for an object of another UX type.
			var baseUxObj = GetUxObjectByInstanceID(id);

			return baseUxObj as RTSBuilderObjectUX;
		}

		public RTSBattleObjectUX GetUnitByInstanceID(int id)
		{
			var baseUxObj = GetUxObjectByInstanceID(id);

			return baseUxObj as RTSBattleObjectUX;
		}

		public virtual void ShowDialog(Action<RTSBaseModeUX> callback)
		{
			// The base version has no dialog to show and invokes the callback immediately with
			// this instance.
			if (callback != null)
			{
				callback(this);
			}
		}

		public virtual void PopulateTerrain()
		{

		}

		public virtual void DrawRoads()
		{
		}

		public RTSBaseObjectUX FindNamedObjectUX(string name)
		{
			// Matches either the proto name or the visual GameObject's name. With several matches,
			// the result depends on dictionary enumeration order.
			foreach (RTSBaseObjectUX baseObjUX in SimIDToUnityMap.Values)
			{
				if (baseObjUX == null || baseObjUX.Proto == null)
					continue;

				if (baseObjUX.Proto.Name == name || baseObjUX.Visual.name == name)
				{
					return baseObjUX;
				}
			}
			return null;
		}
        
		public RTSBaseObjectUX FindFirstObjectUXByTag(int tag)
		{
			foreach (RTSBaseObjectUX baseObjUX in SimIDToUnityMap.Values)
			{
				if (baseObjUX == null || baseObjUX.ProtoUnit == null)
					continue;

				// The tag value is used directly as an index into the unit's Tags.
				if (baseObjUX.ProtoUnit.Tags[tag])
				{
					return baseObjUX;
				}
			}
			return null;
		}

		public List<RTSBaseObjectUX> FindBuildingsUXByTag(int tag)
		{
			var retval = new List<RTSBaseObjectUX>();
			// Unlike FindFirstObjectUXByTag, this collects every match and keeps only objects
			// flagged as buildings. It returns an empty list when nothing matches.
			foreach (var baseObjUX in SimIDToUnityMap)
			{
				if (baseObjUX.Value == null || baseObjUX.Value.ProtoUnit == null)
					continue;

				if (baseObjUX.Value.ProtoUnit.Tags[tag] && baseObjUX.Value.IsBuilding)
				{
					retval.Add(baseObjUX.Value);
				}
			}
			return retval;
		}
        
		public void HandleSimEvent(RTSSimEvent simEvent)
		{
			// Only queues the event. This keeps simulation callbacks from touching Unity objects
			// directly.
			mSimEventQueue.Add(simEvent);
		}

		public virtual void ResetUX()
		{
			Cleanup();
		}

		/// <summary>
		/// Tears down everything this mode created: citizens, the event subscription, projectiles,
		/// registered objects, the overlay link, timers, indicators, terrain and visual components.
		/// Health indicators are only untracked here, not destroyed.
		/// </summary>
		public virtual void Cleanup()
		{
			for (int i = 0; i < mCitizens.Count; i++)
			{
				mCitizens[i].CleanUp();
			}

			mCitizens.Clear();

			if (mSimulation != null)
			{
				// Unsubscribes from the simulation that is current at this point. When called from
				// SetSimulation, that is still the outgoing simulation.
				mSimulation.OnSimEvent -= HandleSimEvent;
			}

			for (int i = 0; i < Projectiles.Count; i++)
			{
				Projectiles[i].CleanUp();
			}
			Projectiles.Clear();

			// Runs before the overlay link is cleared. It also nulls the selection-pip and
			// cooldown-widget prefabs, so those two need a new preload before they can be used
			// again.
			ClearUnityObjects();

			mOverlayDialog = null;

			// Stop all registered timers
			mTimers.StopAll();
            
			this.DisposeBehaviors<BuildingIndicator>(mBuildingIndicators);
			this.DisposeBehaviors<BuildingIsBuildingIndicator>(mBuildingIsBuildingIndicators);
			this.DisposeBehaviors<HarvestableIndicator>(mHarvestableIndicators);

			mHealthIndicators.Clear();

			this.DisposeBehaviors<CooldownWidget>(mCooldownWidgets);

			if (TerrainVisual != null)
			{
				TerrainVisual.CleanUp();
				TerrainVisual = null;
			}

			DisposeVisualUxComponents();

			QuestMessage.ClearPendingQuestMessages();

			if (UIManager.FlyOffInstance != null)
			{
				UIManager.FlyOffInstance.Reset();
			}
		}

		static bool mUseRoomAmbientSounds = false;
		/// <summary>
		/// Switching the flag from off to on fades out the Ambient1 looping channel over one
		/// second. Update then starts the room loop on its next pass.
		/// </summary>
		public static bool UseRoomAmbientSounds
		{
			get
			{
				return mUseRoomAmbientSounds;
			}
			set
			{
				if (value && !mUseRoomAmbientSounds)
				{
					BFAudioManager.StopSoundOnLoopingChannel(BFAudioManager.LoopingChannels.Ambient1, 1.00f);
				}

				mUseRoomAmbientSounds = value;
			}
		}

		public static MusicState CurrentMusicState
		{
			get
			{
				return sCurrentMusicState;
			}
		}

		/// <summary>
		/// Random.Range with integers excludes the upper bound, so the first pick is 1 or 2. Later
		/// calls keep the existing choice.
		/// </summary>
		private static void InitMusicStateMap()
		{
			if (sBattleMusicChoice == -1)
			{
				sBattleMusicChoice = Random.Range(1, 3);
			}
		}

		/// <summary>
		/// Builder music paused when another state starts. It is kept here so that returning to
		/// Builder resumes the same track instead of restarting it.
		/// </summary>
		static AudioObject mBuilderMusic = null;
		/// <summary>
		/// Unless playSimultaniously is set, the current track is replaced. Builder music is paused
		/// and kept for later, and any other track is stopped. Stingers use a short state after
		/// their first play, a new clip's length schedules a music re-check on the active UX, and
		/// the state is recorded even when no sound name exists.
		/// </summary>
		public static void StartMusic(MusicState state, bool playSimultaniously = false)
		{
			// Dont get stuck without music
			sMusicTrackPlaying = true;

			if (sCurrentMusic != null && !playSimultaniously)
			{
				if (sCurrentMusicState == MusicState.Builder)
				{
					if (sCurrentMusic.isActiveAndEnabled)
					{
						mBuilderMusic = sCurrentMusic;
						sCurrentMusic.Pause(1.00f);
					}
					else
					{
						mBuilderMusic = null;
					}
				}
				else
				{
					BFAudioManager.StopSound(sCurrentMusic);
				}
				sCurrentMusic = null;
			}

			// Only the first loss and the first victory of the session use the full stinger state.
			// Later ones switch to the short states.
			if (state == MusicState.PostBattleLoss && !sFirstBattleLoss)
			{
				state = MusicState.PostBattleLossShort;
			}

			if (state == MusicState.PostBattleVictory && !sFirstBattleVictory)
			{
				state = MusicState.PostBattleVictoryShort;
			}

			if (state == MusicState.PostBattleLoss)
			{
				sFirstBattleLoss = false;
			}

			if (state == MusicState.PostBattleVictory)
			{
				sFirstBattleVictory = false;
			}
            
            // Toggle battle music set
            if (state == MusicState.BattleStart)
            {
                // Example: with a choice of 2, BattleStart flips it to 1, so the intro, loop and
                // outro all use the 01 tracks for this battle.
                sBattleMusicChoice = (sBattleMusicChoice == 1 ? 2 : 1);
            }
			
			// Resumes the stored builder track only if it is still paused. mBuilderMusic is
			// cleared either way, so the stored track is resumed at most once.
			if (state == MusicState.Builder && mBuilderMusic != null)
			{
				sCurrentMusic = mBuilderMusic;
				mBuilderMusic = null;

				if (sCurrentMusic != null && sCurrentMusic.IsPaused(true))
				{
					sCurrentMusic.Unpause(1.00f);
				}
			}
			else
			{
				string soundName = GetMusicForState(state);
				// An empty name from GetMusicForState means the state has no track. The previous
				// track has already been stopped, so silence follows.
				if (soundName != string.Empty)
				{
					if (playSimultaniously)
					{
						// A simultaneous sound is played without being tracked, so later pause,
						// stop or replace calls do not affect it.
						BFAudioManager.PlaySound(soundName);
					}
					else
					{
						sCurrentMusic = BFAudioManager.PlaySound(soundName);
						
						RTSBaseModeUX ux = Anvil.Anvil.ActiveUX;

						if (sCurrentMusic != null && ux != null)
						{
							// The timer uses the full clip length from the moment playback starts,
							// so UpdateMusicTimers runs when the track would end.
							float clipRemaining = sCurrentMusic.clipLength;

							ux.mTimers.DelayedCall(clipRemaining, delegate (UXTimer f) {
								// This function will check to see if anything needs changing when the current song ends
								ux.UpdateMusicTimers();
							});
						}
					}
				}
			}

			sCurrentMusicState = state;
		}

		public virtual void UpdateMusicTimers()
		{
		}

        public static bool IsMusicPlaying()
        {
            return sMusicTrackPlaying;
        }

		/// <summary>
		/// Maps each state to a sound name. Builder uses the current god's builder music when a
		/// builder sim exists, and falls back to the ambient track when there is no god or no
		/// builder sim. Battle states follow sBattleMusicChoice, and unmapped states return an
		/// empty string.
		/// </summary>
		public static string GetMusicForState(MusicState state)
		{
			switch (state)
			{
				case MusicState.Builder:
				{
					RTSBuilderSim bldrSim = Anvil.Anvil.BuilderSim;

					if (bldrSim != null)
					{
                        ProtoGod god = bldrSim.GetCurrentGod();
                        return god != null ? god.BuilderMusic : "music_ambient";
                    }
					else
					{
						return "music_ambient";
					}
				}
				case MusicState.ActiveBattle:
                    if (sBattleMusicChoice == 1)
                        return "music_battle_01_loop";
                    else
                        return "music_battle_02_loop";
				case MusicState.PostBattleVictory:
					return "music_stinger_win";
				// The short victory and loss states resolve to the same stinger names as the full
				// states.
				case MusicState.PostBattleVictoryShort:
					return "music_stinger_win";
				case MusicState.PostBattleLoss:
					return "music_stinger_lose";
				case MusicState.PostBattleLossShort:
					return "music_stinger_lose";
				case MusicState.BattleStart:
                    if (sBattleMusicChoice == 1)
                        return "music_battle_01_intro";
                    else
                        return "music_battle_02_intro";
                case MusicState.BattleStop:
                    if (sBattleMusicChoice == 1)
                        return "music_battle_01_outro";
                    else
                        return "music_battle_02_outro";
				// The tutorial track plays only when a builder sim exists and its quest manager
				// reports the tutorial flow incomplete. Otherwise the main theme plays.
				case MusicState.GameStart:
				{
					RTSBuilderSim bldrSim = Anvil.Anvil.BuilderSim;
					if ((bldrSim != null) && bldrSim.QuestManager.IsFTUEComplete == false)
					{
						return "music_ftue";
					}
					else
					{
						return "music_main_theme";
					}
				}
				case MusicState.Odyssey:
					return "music_odyssey";
				default:
					return string.Empty;
			}
		}

		public static void PauseMusic(float time)
		{
			// Does nothing when there is no tracked track or its component is inactive. The same
			// guard applies to UnpauseMusic.
			if (sCurrentMusic != null)
			{
				if (sCurrentMusic.isActiveAndEnabled)
					sCurrentMusic.Pause(time);
			}
		}

		public static bool FirstMusicEnded
		{
			get
			{
				// True for every state other than GameStart, including None before any music has
				// started.
				return (sCurrentMusicState != MusicState.GameStart);
			}
		}

		public static void UnpauseMusic(float time)
		{
			if (sCurrentMusic != null)
			{
				if (sCurrentMusic.isActiveAndEnabled)
					sCurrentMusic.Unpause(time);
			}
		}

		public static void StopMusic(float time)
		{
			// The playing flag is cleared even when nothing fades. A tracked track whose component
			// is inactive keeps its reference.
			sMusicTrackPlaying = false;
			if (sCurrentMusic != null)
			{
				if (sCurrentMusic.isActiveAndEnabled)
				{
					sCurrentMusic.FadeOut(time);
					sCurrentMusic = null;
				}
			}
		}

		protected virtual void ClearUnityObjects()
		{
            // Each object is cleaned up and unlinked from its sim object before the map is
            // cleared, so later UnRegisterUXObject calls on these objects do nothing.
            foreach (KeyValuePair<int, RTSBaseObjectUX> kv in SimIDToUnityMap)
            {
				RTSBaseObjectUX obj = kv.Value;
				obj.CleanUp();
				obj.SimObject = null; 
			}
			SimIDToUnityMap.Clear();

            UnitSelectionPipPrefab = null;
            CooldownWidgetPrefab = null;
		}

		public bool IsCellOccupied(Vec2i16 cellPos)
		{
			return IsCellOccupied(cellPos, null);
		}

		private bool IsCellOccupied(Vec2i16 cellPos, RTSBaseObjectUX ignoreBuilding)
		{
			// Objects that are moving, and the ignored object, do not count as occupying cells.
			foreach (RTSBaseObjectUX baseObjUX in SimIDToUnityMap.Values)
			{
				if (baseObjUX.Moving || baseObjUX == ignoreBuilding)
					continue;

                Vec2i16 objGridPosition;
				baseObjUX.GetGridPosition(out objGridPosition);
				Vec2i16 objFootprint = baseObjUX.Footprint;
				Vec2i16 objMax = objGridPosition + objFootprint;
                
				// Footprints cover half-open ranges. Example: an object at (3,4) with footprint
				// (2,2) covers x 3 to 4 and y 4 to 5, so cell (5,4) reports unoccupied.
				if (cellPos.x >= objGridPosition.x && cellPos.x < objMax.x && cellPos.y >= objGridPosition.y && cellPos.y < objMax.y)
					return true;
			}

			return false;
		}

		public bool IsCellRangeObstructed(Vec2i16 pos, Vec2i16 footprint, RTSBaseObjectUX ignoreBuilding = null)
		{
			// Scans the footprint row by row and returns on the first occupied cell. A zero or
			// negative footprint has no cells and reports false. Each cell test loops over every
			// registered object.
			Vec2i16 max = pos + footprint;
            Vec2i16 current = new Vec2i16();
            current.y = pos.y;
            
			while (current.y < max.y)
			{
				current.x = pos.x;
				while (current.x < max.x)
				{
					bool isOccupied = IsCellOccupied(current, ignoreBuilding);
					if (isOccupied)
						return true;
					current.x++;
				}
				current.y++;
			}

			return false;
		}

        public bool IsCellRangeDisabled(Vec2i16 pos, Vec2i16 footprint)
        {
            // Needs TerrainVisual to be set. It is null after Cleanup.
            return TerrainVisual.Grid.IsCellRangeDisabled(pos, footprint);
        }

		/// <summary>
		/// The Conditional attribute removes calls to these debug hooks from builds without
		/// UNITY_EDITOR.
		/// </summary>
		[Conditional("UNITY_EDITOR")]
		public virtual void VisualGridDebugBegin()
		{
			TerrainVisual.Grid.DisplayMode = MapGridDisplayMode.Debug;
		}

		[Conditional("UNITY_EDITOR")]
		public virtual void VisualGridDebugEnd()
		{

		}

		public SetGridPositionResult SetGridPosition(RTSBaseObjectUX objectUX, Vec2i16 pos, 
			bool moving = true, bool snapVisual = false)
		{
            // A null object is reported through an assert and returns BadCall, and nothing is
            // moved.
            if (objectUX == null)
            {
                BFDebug.Assert("SetGridPosition: null UX object");
                return SetGridPositionResult.BadCall;
            }

			SetGridPositionResult retval = SetGridPositionResult.Success;
            
			int footprintW = objectUX.Footprint.x;
			int footprintH = objectUX.Footprint.y;

			bool posValue = true;
            // Bounds check on the whole footprint. Example: with a grid width of 40, x = 38 and a
            // footprint width of 3 reach 41, which is past 40, so the result is InvalidPosition.
            if (pos.x < 0 || pos.y < 0 || pos.x + footprintW > ProtoMap.GridWidth || pos.y + footprintH > ProtoMap.GridHeight)
            {
                posValue = false;
				retval = SetGridPositionResult.InvalidPosition;
            }
			else
			{
                // The obstruction check runs before the disabled-cell check, and both failures
                // return Obstructed. The object itself is passed as ignoreBuilding, so the
                // obstruction scan does not count its own cells.
                if (posValue && IsCellRangeObstructed(pos, objectUX.Footprint, objectUX))
				{
                    posValue = false;
					retval = SetGridPositionResult.Obstructed;
				}
                else if (posValue && IsCellRangeDisabled(pos, objectUX.Footprint))
                {
                    posValue = false;
                    retval = SetGridPositionResult.Obstructed;
                }
			}

            // The object is moved even when the result is a failure. posValue tells it whether the
            // new spot is valid, for example so it can be drawn as a rejected placement.
            objectUX.SetGridPositionInternal(pos, moving, snapVisual, posValue);
			return retval;
		}

        /// <summary>
        /// Skips the bounds, obstruction and disabled-cell checks, and always snaps the visual as a
        /// non-moving placement. The caller's validPos is passed through unchanged and the result
        /// is always Success.
        /// </summary>
        public SetGridPositionResult SetGridPositionSansCellChecks(RTSBaseObjectUX objectUX, Vec2i16 pos, bool validPos)
        {
            if (objectUX == null)
            {
                BFDebug.Assert("SetGridPosition: null UX object");
                return SetGridPositionResult.BadCall;
            }
            
            objectUX.SetGridPositionInternal(pos, false, true, validPos);
            return SetGridPositionResult.Success;
        }

		public UnityEngine.GameObject PlayEffectOnAttachPoint(string prefabName_, string soundName_, UnityEngine.GameObject parent_, string attachNodeName_, Vector3 localOffset_, Quaternion localRot_, float radius = -1)
		{

			// Does not force-load: an asset that was never preloaded returns null here, and no
			// effect or sound plays.
			GameObject prefab = TryGetPrefabFromAssetName(prefabName_);
			if (prefab == null)
            {
				return null;
			}

			GameObject myFX = UnityEngine.Object.Instantiate(prefab);

			// The radius is applied only when positive and only to effects that carry an
			// FX_Radius_Ctrl. The default -1 keeps the prefab's own radius.
			if (radius > 0 && myFX.GetComponent<FX_Radius_Ctrl>() != null)
			{

				myFX.GetComponent<FX_Radius_Ctrl>().radius = radius;
			}

			//Find any child of parent named as attachNodeName_ if it's present and use as anchor otherwise use parent_ as default anchor. 
			GameObject Anchor = Utility.GetNamedChild(parent_, attachNodeName_);
			// Falls back to the parent itself when no child with the attach node name is found.
			if (Anchor == null)
			{
				Anchor = parent_;
			}

			myFX.transform.parent = Anchor.transform;
			myFX.transform.localPosition = localOffset_;
			myFX.transform.localRotation = localRot_;

			BFAudioManager.PlaySound(soundName_);
			return myFX;
		}

		public GameObject PlayEffectInWorld(string prefabName_, string soundName_, Vector3 pos_, float radius = -1, bool faceCam = true)
		{

			// Force-loads the prefab when it is missing from the caches, so world effects still
			// appear, at the cost of a synchronous load and a reported client exception.
			GameObject prefab = TryGetPrefabFromAssetName(prefabName_, forceLoad: true);
			if (prefab == null)
            {
				return null;
			}

			GameObject myFX = UnityEngine.Object.Instantiate(prefab);
			if (radius > 0 && myFX.GetComponent<FX_Radius_Ctrl>() != null)
			{
				myFX.GetComponent<FX_Radius_Ctrl>().radius = radius;
			}

			// Placed under the terrain's buildings parent, so pos_ is read in that parent's local
			// space.
			myFX.transform.parent = TerrainVisual.BuildingsParent.gameObject.transform;
			
			myFX.transform.localPosition = pos_;

			if (faceCam) {
				// Keeps only the y and w components of the camera rotation, so the effect turns
				// around the vertical axis with the camera instead of tilting with it.
				Quaternion lookRotation = TerrainVisual.ActiveCamera.transform.rotation;
				myFX.transform.localRotation = new Quaternion(0f, lookRotation.y, 0f, lookRotation.w);
			} else {
				myFX.transform.localRotation = Quaternion.identity;
			}
			BFAudioManager.PlaySound(soundName_);

			return myFX;
		}

		public void PlayEffectInWorld(string prefabName_, string soundName_, FVector2 pos_, float radius = -1, bool faceCam = true)
		{
			// Converts grid coordinates to the terrain's local space before calling the Vector3
			// overload. The spawned object is not returned to the caller.
			Vector3 vecPos = TerrainVisual.GridToLocalPosition(pos_.x.ToFloat(), pos_.y.ToFloat());

			GameObject myFX = PlayEffectInWorld(prefabName_, soundName_, vecPos, radius, faceCam);

			return;

		}

		public AudioObject mAmbientLoop = null;
		
		/// <summary>
		/// Static, so the 1.5 second music check is paced for all instances together, and it uses
		/// wall-clock time rather than game time.
		/// </summary>
		static DateTime mNextMusicUpdate = new DateTime(0);
		/// <summary>
		/// Order per frame: timers, music check, quests, static visual update, pointer-hold time,
		/// citizens, projectiles, then the ambient loop.
		/// </summary>
		protected virtual void Update()
		{
			// Handle any periodic timers
			mTimers.Update();

			// Music timer
			if (DateTime.Now > mNextMusicUpdate)
			{
				// The next check is set 1.5 seconds after the current time, not after the previous
				// deadline, so a long frame delays later checks.
				mNextMusicUpdate = DateTime.Now;
				mNextMusicUpdate = mNextMusicUpdate.AddSeconds(1.5);
				UpdateMusicTimers();
			}

			QuestManager.Update();

			RTSBaseObjectVisual.StaticUpdate();

			// Pointer hold time counts up only while the pointer is down. Resetting it is left to
			// the input handler.
			if (InputHandler.PointerDown)
			{
				InputHandler.TimePointerDown += Time.deltaTime;
			}

			// Iterates backwards so RemoveAt does not shift citizens that are still unvisited.
			for (int i = mCitizens.Count-1; i >= 0; i--)
			{
				RTSCitizenUX citizen = mCitizens[i];

				citizen.Update();
				if (citizen.IsFadedOut())
				{
					Destroy(citizen.Visual.gameObject);
					mCitizens.RemoveAt(i);
				}
			}

			mCompletedProjectiles.Clear();
			foreach (RTSBattleProjectileUx projectile in Projectiles)
			{
				projectile.Update();
				if (projectile.Complete)
				{
					mCompletedProjectiles.Add(projectile);
				}
			}

			foreach (RTSBattleProjectileUx projectile in mCompletedProjectiles)
			{
				// Removal and cleanup wait half a second, so a finished projectile stays in
				// Projectiles and keeps being updated until then.
				mTimers.DelayedCall(0.5f, t =>
				{
					Projectiles.Remove(projectile);
					projectile.CleanUp();
				});
			}

			//Kick off the ambient loop if it's not running
			if (UseRoomAmbientSounds)
			{
				// Starts the room loop only once; the stored reference keeps later frames from
				// starting it again.
				if (mRoomAmbientSound == null)
				{
					mRoomAmbientSound = BFAudioManager.PlaySound("ambient_loops_room");
				}
			}
			else if (mRoomAmbientSound != null)
			{
				BFAudioManager.StopSound(mRoomAmbientSound);
				mRoomAmbientSound = null;
			}
		}

		protected virtual void Awake()
		{

		}

		protected virtual void OnDestroy()
		{
		}

		public void SpawnItemDoober(Transform parent, EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId protoId, Transform dooberPanel, int amount = 1, string resource = "", Vector3 position = default(Vector3))
		{
            // A non-null card proto shows its card icon as an image-only fly-off on dooberPanel. A
            // null proto takes the resource branch, which parses the resource name instead.
            var cardProto = (EVVONEX.PELMEVEL.RTS.ProtoData.ProtoCard)protoId.Proto;
            if (cardProto != null)
            {
                var cardUxId = cardProto.UxId.Proto as EVVONEX.PELMEVEL.RTS.ProtoData.ProtoCardUX;
                if (cardUxId != null)
                {
                    var sprite = UIManager.GetHackSpriteByName(cardUxId.Icon);
                    if (sprite != null)
                    {
						// The start point is chosen in the same way in both branches: the given
						// position when parent is null, else the child named Health_Offset, else
						// the parent's own position.
						if (parent == null) {
							UIManager.FlyOffInstance.PushFlyOff(dooberPanel.gameObject, new FlyOff.FlyOffObject()
							{
								type = FlyOff.FlyOffType.imageonly,
								flySpeed = 2.5f,
								sizeOfFlyOff = 2.0f,
								DontDestroyWithParent = true,
								itemImage = sprite,
								worldLocation = position
							});
						}else if (parent.Find ("Health_Offset"))
                        {
                            UIManager.FlyOffInstance.PushFlyOff(dooberPanel.gameObject, new FlyOff.FlyOffObject()
                            {
                                type = FlyOff.FlyOffType.imageonly,
                                flySpeed = 2.5f,
                                sizeOfFlyOff = 2.0f,
                                DontDestroyWithParent = true,
                                itemImage = sprite,
                                worldLocation = parent.Find("Health_Offset").position
                            });
                        }
                        else
                        {
                            UIManager.FlyOffInstance.PushFlyOff(dooberPanel.gameObject, new FlyOff.FlyOffObject()
                            {
                                type = FlyOff.FlyOffType.imageonly,
                                flySpeed = 2.5f,
                                sizeOfFlyOff = 2.0f,
                                DontDestroyWithParent = true,
                                itemImage = sprite,
                                worldLocation = parent.position
                            });
                        }
                    }
                }
            }

            else
            {
                // Enum.Parse throws when the string does not name an RTSResource, and this
                // includes the default empty string.
                var resourceHack = (EVVONEX.PELMEVEL.RTS.RTSResource)System.Enum.Parse(typeof(EVVONEX.PELMEVEL.RTS.RTSResource), resource);
                var sprite = UIManager.GetHackSpriteByName(UIManager.GetResourceIconName(resourceHack));
                if (sprite != null)
                {
					if (parent == null) {
					// Resource fly-offs ignore the dooberPanel argument and use the overlay's
					// DooberPanel, so the overlay must be a BattleOverlay here. With amount 5, the
					// text reads "+ 5".
					UIManager.FlyOffInstance.PushFlyOff(((BattleOverlay)OverlayDialog).DooberPanel.gameObject, new FlyOff.FlyOffObject()
					{
						type = FlyOff.FlyOffType.textimage,
						flySpeed = 3.0f,
						sizeOfFlyOff = 2.0f,
						DontDestroyWithParent = true,
						itemImage = sprite,
						worldLocation = position,
						text = "+ " + amount
					});
					}
                    else if (parent.Find("Health_Offset"))
                    {
                        UIManager.FlyOffInstance.PushFlyOff(((BattleOverlay)OverlayDialog).DooberPanel.gameObject, new FlyOff.FlyOffObject()
                        {
                            type = FlyOff.FlyOffType.textimage,
                            flySpeed = 3.0f,
                            sizeOfFlyOff = 2.0f,
                            DontDestroyWithParent = true,
                            itemImage = sprite,
                            worldLocation = parent.Find("Health_Offset").position,
                            text = "+ " + amount
                        });
                    }
                    else
                    {
                        UIManager.FlyOffInstance.PushFlyOff(((BattleOverlay)OverlayDialog).DooberPanel.gameObject, new FlyOff.FlyOffObject()
                        {
                            type = FlyOff.FlyOffType.textimage,
                            flySpeed = 3.0f,
                            sizeOfFlyOff = 2.0f,
                            DontDestroyWithParent = true,
                            itemImage = sprite,
                            worldLocation = parent.position,
                            text = "+ " + amount
                        });
                    }
                }
            }
        }

        public void QuitToTitle(bool save = false)
        {
			if(this.UxManager != null)
			{
				// Without a UxManager, which is only set by Init, the call does nothing.
				this.UxManager.QuitToTitle(save); 
			}
        }

		public void CreateUXObjectFromPrefab<T>(ProtoId protoId, bool isMaxLevel, Action<T> callback) where T : RTSBaseObjectUX, new()
		{
			// Setup may finish later. The object is linked to this UX only inside the completion
			// callback, immediately before the caller's callback runs.
			T uxObject = new T();
			uxObject.Setup(protoId, isMaxLevel, this, () =>
			{
				uxObject.SetUX(this);
				callback(uxObject);
			});
		}

		public void CreateObjectFromSimObject<T>(RTSSimObject simObject, Action<T> callback) where T : RTSBaseObjectUX, new()
		{
			if (simObject == null)
			{
				return;
			}
			// The max-level flag comes from the sim object's card reference, and the sim object is
			// attached before the caller sees the UX object. A null simObject returns without ever
			// invoking the callback.
			CreateUXObjectFromPrefab<T>(simObject.Proto.Id, simObject.RuntimeCardReference.GetMaxSubLevel() == simObject.RuntimeCardReference.Sublevel, (T uxObject) =>
			{
				uxObject.SetSimObject(simObject);
				callback(uxObject);
			});
		}
	}
}
