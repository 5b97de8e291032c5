/*
 * Drives the on-screen side of one builder-mode building. Setup loads or instantiates its visual,
 * attaches a resource indicator with a click handler, and picks a random repair speed.
 * SetSimObject then links the sim building, card index and any sandbox troop visual. After that,
 * per-frame Update and UpdateDamageStage keep fire effects, the "is building" indicator and worker
 * citizens in step with the sim state. HandleSimEvent turns builder sim events into proto
 * refreshes, visual swaps, coin effects, sounds and fly-off text. ParentBuilderUX is set by Setup
 * or SetUX and used by nearly every other method. CleanUp tears everything down and clears
 * ParentBuilderUX, after which Update returns at once.
 */
using EVVONEX;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using static FlyOff;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace EVVONEX.UX.RTS
{
    public sealed class RTSBuilderObjectUX : RTSBaseObjectUX
    {
        /// <summary>
        /// Animator name hashes computed once at class load, so later lookups need not hash the
        /// strings again.
        /// </summary>
        public static readonly int cAnimIdDead = BFAnimatorUtils.StringToHash("Dead");

        public static readonly int cAnimIdDeath = BFAnimatorUtils.StringToHash("Death");

        /// <summary>
        /// The owning build mode, cast from the base mode passed to Setup or SetUX. It is null when
        /// that mode is not an RTSBuildModeUX, and CleanUp sets it to null so that Update stops
        /// running.
        /// </summary>
        public RTSBuildModeUX ParentBuilderUX { get; private set; }

        /// <summary>
        /// Sim-side building, cast from the sim object in SetSimObject. It is null before that call
        /// and after CleanUp, and AssignCitizens returns at once while it is null.
        /// </summary>
        public EVVONEX.PELMEVEL.RTS.RTSBuilderObject Building { get; private set; }

        /// <summary>
        /// Visual position recorded on each sim-to-visual position sync, together with
        /// mLastSimPosition below.
        /// </summary>
        public Vector3 mLastPos = Vector3.zero;

        public FVector2 mLastSimPosition = FVector2.Zero;

        public bool mIsCorpse;

        /// <summary>
        /// Exists only for producers, unit trainers and temple, blacksmith or garrison families.
        /// Update calls its PublicUpdate each frame and CleanUp destroys it.
        /// </summary>
        private BuildingIndicator mResourceIndicator;

        /// <summary>
        /// Shown while the building is busy. It is created and destroyed through the request flags
        /// handled in Update, and CleanUp also destroys it.
        /// </summary>
        private BuildingIsBuildingIndicator mBuildingIsBuildingIndicator;

        public ProtoId CardId = ProtoId.Null;

        public int WallsPrefabHash = -1;

        /// <summary>
        /// Inventory index of the card tied to this building; it stays -1 when SetSimObject finds
        /// no card for the building.
        /// </summary>
        public int CardIdx = -1;

        /// <summary>
        /// Whether fire effects are currently shown. UpdateDamageStage spawns or removes effects
        /// only when this flips, not on every frame.
        /// </summary>
        private bool mDamageVisible;

        /// <summary>
        /// Looping fire sound. It is started once when damage first becomes visible and faded out
        /// by RemoveDamageEffects.
        /// </summary>
        private AudioObject mFireAudio;

        /// <summary>
        /// Fraction of damage healed per second. Setup sets it to 1 over a random value in 1..10,
        /// so it lies between 0.1 and 1.0; a draw of 4 gives 0.25 per second, which heals full
        /// damage 1.0 in 4 seconds.
        /// </summary>
        private float mRepairSpeed;

        /// <summary>
        /// Runs the base stage update, then spawns fire effects when damage goes from zero to
        /// nonzero and removes them when it returns to zero. While damaged, it trims the flames to
        /// fit the current damage and heals the damage over time.
        /// </summary>
        protected override void UpdateDamageStage()
        {
            base.UpdateDamageStage();

            // Any nonzero damage counts as visible.
            var newVisible = this.mDamagePct != FixedPointNumber.Zero;
            if (this.mDamageVisible != newVisible)
            {
                this.mDamageVisible = newVisible;
                if (this.mDamageVisible)
                {
                    // Flames go under the child nodes named fxnode_0 up to fxnode_(n-1), where n
                    // is damage times 4. For damage 0.75 that gives 3 flames, at nodes 0, 1 and 2;
                    // nodes the visual lacks are skipped.
                    this.PlayPanicSound();

                    GameObject fire = null;
                    var i = 0;

                    while (i < (this.mDamagePct * 4).ToInt())
                    {
                        var node = this.Visual.gameObject.GetNamedChild("fxnode_" + i);
                        if (node != null)
                        {
                            var gridPos = this.ParentBuilderUX.TerrainVisual.WorldToGridPosition(node.transform.position);
                            fire = this.ParentBuilderUX.PlayEffectInWorld("FX/Prefabs/Buildings/FX_Build_Flame_02", String.Empty, gridPos, -1);
                            // Parenting each flame to its node makes the flame follow the building
                            // visual and lets it be destroyed along with the list entry.
                            fire.transform.parent = node.transform;
                            this.mDamageEffects.Add(fire);
                        }
                        i++;
                    }
                    // The guard keeps a single fire loop playing even if damage turns visible
                    // again before the old sound was cleared.
                    if (this.mFireAudio == null)
                    {
                        this.mFireAudio = BFAudioManager.PlaySound("impact_fire_loop", this.Visual.gameObject.transform);
                    }
                }
                else
                {
                    // Damage is back to zero, so the panic sound stops and every flame and the
                    // fire loop are removed.
                    this.StopPanicSound();
                    this.RemoveDamageEffects();
                }
            }

            if (newVisible)
            {
                var pct = (float)this.mDamagePct;
                // The flame cap is damage times 5, cut to an int. Spawning at 0.75 leaves 3 flames
                // against a cap of 3, so none go; once healing brings damage to 0.5 the cap drops
                // to 2 and the newest flame is destroyed.
                var numEffects = (int)(5 * pct);

                while (numEffects < this.mDamageEffects.Count)
                {
                    UnityEngine.Object.Destroy(this.mDamageEffects[this.mDamageEffects.Count - 1].gameObject);
                    this.mDamageEffects.RemoveAt(this.mDamageEffects.Count - 1);
                }
                // Healing pauses while more than one dialog is stacked or a title dialog is open.
                if ((UIManager.Instance.DialogStackCount <= 1) && (UIManager.Instance.TitleDialog == null))
                {
                    // Multiplying by the frame time makes the heal rate per second rather than per
                    // frame.
                    var delta = FixedPointNumber.Create(this.mRepairSpeed * Time.deltaTime);

                    this.mDamagePct -= delta;
                    // The clamp keeps damage from going negative and lets it land on exactly zero,
                    // which the checks below and the next call depend on.
                    if (this.mDamagePct < FixedPointNumber.Zero)
                    {
                        this.mDamagePct = FixedPointNumber.Zero;
                    }

                    // When fully repaired, workers go back to the pool; the next call sees
                    // newVisible false and removes the flames.
                    if (this.mDamagePct == FixedPointNumber.Zero)
                    {
                        this.UnassignCitizens();
                    }
                }
            }
        }

        /// <summary>
        /// Fades the fire loop over one second and destroys every flame. It does nothing once both
        /// are cleared, so both CleanUp and the damage reset path can call it.
        /// </summary>
        private void RemoveDamageEffects()
        {
            if (this.mFireAudio != null)
            {
                this.mFireAudio.FadeOut(1.0f);
                this.mFireAudio =null;
            }
            if ((this.mDamageEffects != null) && (this.mDamageEffects.Count > 0))
            {
                foreach (var fire in this.mDamageEffects)
                {
                    UnityEngine.Object.Destroy(fire.gameObject);
                }
                this.mDamageEffects.Clear();
            }
        }

        /// <summary>
        /// Sets up this object from a proto: it picks the asset name and loads the asset
        /// asynchronously. Building the visual, the indicator, the foundation hiding, the repair
        /// speed and the callback all happen only when the load completes. If the load fails, the
        /// callback is never invoked.
        /// </summary>
        public override void Setup(ProtoId protoId, bool isMaxLevel, RTSBaseModeUX buildMode, Action callback)
        {
            base.Setup(protoId, isMaxLevel, buildMode, callback);

            // Assigned before the load starts so that the load callback and the button handlers
            // can reach the build mode.
            ParentBuilderUX = buildMode as RTSBuildModeUX;

            if (isMaxLevel)
            {
                // The UX proto is swapped only when the building proto defines a max-level UX id.
                if (this.ProtoBuilding.UxIdForMaxLevel.IsNotNull)
                {
                    this.mProtoUX = this.ProtoBuilding.UxIdForMaxLevel.Proto as ProtoPlaceableUx;
                }
            }

            var assetName = this.mProtoUX.VisualName;

            // Walls use the wall prefab instead of the visual name, which overrides any max-level
            // visual chosen above.
            if ((this.Proto as ProtoBuilding).IsWall)
            {
                assetName = ((ProtoBuildingUx)this.mProtoUX).WallPrefab; 
            }

            // A temple that quest state says should not be visible loads a fixed asset. This check
            // runs last, so it wins over both the wall and the max-level choice.
            if (this.ProtoUnit.Tags[ProtoUnitTag.Temple] && ParentBuilderUX.mBuilderSim.QuestManager.ShouldTempleBeVisible() == false) 
            {
                 assetName = "Buildings/Temple_Zeus_Dmg_01";
            }

            UxManager.BuildingAssetCache.LoadAsset<GameObject>(assetName, this, (asset) =>
            {
                // A failed load is reported through an assert, and the method returns without
                // building a visual or calling the callback.
                if (asset == null)
                {
                    BFDebug.Assert(assetName + " failed to load");
                    return;
                }
                var obj = UnityEngine.Object.Instantiate(asset);

                // The visual is set first, then the animator from the same instance, then its
                // parent.
                this.InitializeVisual(obj);
                this.InitializeAnimator(obj);
                this.SetDefaultParent();
                
                if (this.ProtoBuilding.IsProducer || this.ProtoBuilding.CanTrainUnits || this.ProtoBuilding.Family.Contains("temple") || this.ProtoBuilding.Family.Contains("blacksmith") || this.ProtoBuilding.Family.Contains("garrison"))
                {
                    var go = UnityEngine.Object.Instantiate(ParentBuilderUX.BuildingIndicatorPrefab);
                    
                    var ind = go.GetComponent<BuildingIndicator>();
                    ind.SetBuilding(this, base.BaseModeUX.TerrainVisual);
                    
                    base.BaseModeUX.AddBuildingIndicator(ind);
                    this.mResourceIndicator = ind;

                    // Only the first matching branch adds a handler, so a producer always gets
                    // collect even if its family would match later checks. Trainers or blacksmiths
                    // whose family matches none of the names get no click handler at all.
                    var button = this.mResourceIndicator.gameObject.GetComponentInChildren<BFButton>();
                    if (button != null)
                    {
                        if (this.ProtoBuilding.IsProducer)
                        {
                            button.onClick.AddListener(() =>
                            {
                                // Clicking to collect is ignored while the overlay is in overhead
                                // mode.
                                if (this.ParentBuilderUX.BuilderOverlay.Overhead == false)
                                {
                                    this.Collect();
                                }
                            });
                        }
                        else if (this.ProtoBuilding.Family.Contains("myth_barracks"))
                        {
                            button.onClick.AddListener(() =>
                            {
                                this.ParentBuilderUX.SetSelectedObject(this);
                            });
                        }
                        else if (this.ProtoBuilding.Family.Contains("barracks"))
                        {
                            button.onClick.AddListener(() =>
                            {
                                this.ParentBuilderUX.SetSelectedObject(this);
                            });
                        }
                        else if (this.ProtoBuilding.Family.Contains("temple"))
                        {
                            button.onClick.AddListener(() =>
                            {
                                this.ParentBuilderUX.SetSelectedObject(this);
                            });
                            
                        }
                        else if (this.ProtoBuilding.Family.Contains("garrison"))
                        {
                            button.onClick.AddListener(() =>
                            {
                                this.ParentBuilderUX.SetSelectedObject(this);
                            });
                        }
                    }
                }
                
                // Foundations are hidden in normal play unless the overlay is in overhead mode; in
                // editor mode they stay visible.
                if (this.ProtoBuilding.IsFoundation && !ParentBuilderUX.EditorMode)
                {
                    if ((ParentBuilderUX == null) ||
                        (ParentBuilderUX.BuilderOverlay == null) ||
                        (ParentBuilderUX.BuilderOverlay.Overhead == false))
                    {
                        this.Visual.gameObject.SetActive(false);
                    }
                }  

                // Repair speed is drawn per building, so damaged buildings heal at different
                // rates.
                mRepairSpeed = 1f / UnityEngine.Random.Range(1f, 10f);

                if (callback != null)
                {
                    callback();
                }
            });
        }

        /// <summary>
        /// Synchronous variant that uses a caller-supplied prefab. It does no max-level, wall or
        /// temple asset choice and takes no callback, but otherwise does the same steps as the
        /// async completion.
        /// </summary>
        public void Setup(ProtoId protoId, bool isMaxLevel, UnityEngine.GameObject visualPrefab, RTSBaseModeUX buildMode)
        {
            base.Setup(protoId, isMaxLevel, buildMode, null);

            ParentBuilderUX = buildMode as RTSBuildModeUX;

            var obj = UnityEngine.Object.Instantiate(visualPrefab);

            this.InitializeVisual(obj);
            this.InitializeAnimator(obj);
            this.SetDefaultParent();
            
            if (this.ProtoBuilding.IsProducer || this.ProtoBuilding.CanTrainUnits || this.ProtoBuilding.Family.Contains("temple") || this.ProtoBuilding.Family.Contains("blacksmith") || this.ProtoBuilding.Family.Contains("garrison"))
            {
                var go = UnityEngine.Object.Instantiate(ParentBuilderUX.BuildingIndicatorPrefab);
                
                var ind = go.GetComponent<BuildingIndicator>();
                ind.SetBuilding(this, base.BaseModeUX.TerrainVisual);
                
                base.BaseModeUX.AddBuildingIndicator(ind);
                this.mResourceIndicator = ind;

                var button = this.mResourceIndicator.gameObject.GetComponentInChildren<BFButton>();
                if (button != null)
                {
                    if (this.ProtoBuilding.IsProducer)
                    {
                        button.onClick.AddListener(() =>
                        {
                            if (this.ParentBuilderUX.BuilderOverlay.Overhead == false)
                            {
                                this.Collect();
                            }
                        });
                    }
                    else if (this.ProtoBuilding.Family.Contains("myth_barracks"))
                    {
                        button.onClick.AddListener(() =>
                        {
                            this.ParentBuilderUX.SetSelectedObject(this);
                        });
                    }
                    else if (this.ProtoBuilding.Family.Contains("barracks"))
                    {
                        button.onClick.AddListener(() =>
                        {
                            this.ParentBuilderUX.SetSelectedObject(this);
                        });
                    }
                    else if (this.ProtoBuilding.Family.Contains("temple"))
                    {
                        button.onClick.AddListener(() =>
                        {
                            this.ParentBuilderUX.SetSelectedObject(this);
                        });
                        
                    }
                    else if (this.ProtoBuilding.Family.Contains("garrison"))
                    {
                        button.onClick.AddListener(() =>
                        {
                            this.ParentBuilderUX.SetSelectedObject(this);
                        });
                    }
                }
            }

            if (this.ProtoBuilding.IsFoundation && !ParentBuilderUX.EditorMode)
            {
                if ((ParentBuilderUX == null) ||
                    (ParentBuilderUX.BuilderOverlay == null) ||
                    (ParentBuilderUX.BuilderOverlay.Overhead == false))
                {
                    this.Visual.gameObject.SetActive(false);
                }
            }

            mRepairSpeed = 1f / UnityEngine.Random.Range(1f, 10f);
        }

        /// <summary>
        /// Links the sim building, records the card inventory index, asks for a busy indicator if
        /// needed, and for sandbox buildings shows the unit count and a troop visual.
        /// </summary>
        public override void SetSimObject(RTSSimObject simObject)
        {
            base.SetSimObject(simObject);

            Building = SimObject as EVVONEX.PELMEVEL.RTS.RTSBuilderObject;

            RTSCardInstanceData card;
            // TryGetValue leaves card null when there is no entry, so CardIdx keeps its previous
            // value (-1 by default).
            this.ParentBuilderUX.mBuilderSim.CardManager.CardInventory.TryGetValue(Building.AssociatedCardIdx, out card);

            if (card != null)
            {
                CardIdx = card.mInventoryIdx;
            }

            // Only the flag is set here; the indicator itself is created on the next Update.
            if (Building.IsBusy)
            {
                mCreateBuildingIsBuildingIndicator = true;
            }

            var builderObject = simObject as RTSBuilderObject;

            // Sandbox buildings show their unit count on a TextMeshPro child and get a troop
            // visual spawned on top of them.
            if (builderObject != null && builderObject.SandboxUnitProto != ProtoId.Null)
            {
                var countText = Visual.gameObject.GetComponentInChildren<TextMeshPro>();
                if (countText != null)
                {
                    countText.SetText(builderObject.SandboxUnitCount.ToString());
                }

                // The troop UX arrives through a callback. It is placed at the building, the count
                // text is moved to the troop's health offset, and the troop is parented under the
                // building visual.
                BaseModeUX.CreateUXObjectFromPrefab<RTSBuilderTroopUX>(builderObject.SandboxUnitProto, builderObject.RuntimeCardReference.IsMaxLevel(), (obj) =>
                {
                    obj.DoWander = false;
                    obj.Visual.transform.position = Visual.gameObject.transform.position;
                    var isAttacker = builderObject.Team == EVVONEX.PELMEVEL.RTS.Team.Attacker;

                    if (countText != null)
                    {
                        countText.gameObject.transform.position = global::HealthIndicator.GetHealthOffsetTransform(obj).position;
                    }

                    // Attackers face 0 degrees around Y and all other teams face 180 degrees.
                    obj.Visual.transform.rotation = Quaternion.Euler(0, isAttacker ? 0 : 180, 0);
                    obj.SetParent(this.Visual.gameObject);
                });
            }
        }

        /// <summary>
        /// Citizens working at this building. AssignCitizens takes them out of the mode's available
        /// pool and UnassignCitizens puts them back.
        /// </summary>
        private List<RTSCitizenUX> mWorkerCitizens = new List<RTSCitizenUX>();

        private List<GameObject> mDamageEffects = new List<GameObject>();

        /// <summary>
        /// Current damage, healed toward zero by UpdateDamageStage. Its size sets how many flame
        /// nodes are used (times 4) and how many flames are kept (times 5).
        /// </summary>
        public FixedPointNumber mDamagePct = FixedPointNumber.Zero;

        /// <summary>
        /// Takes up to CitizenCount of the nearest available citizens and starts them working here.
        /// It returns early when the pool runs out.
        /// </summary>
        public void AssignCitizens(int attemptsLeft = 10)
        {
            if (Building == null)
            {
                return;
            }

            var numNeeded = RTSData.ProtoGlobals.CitizenCount;

            // Squared distances are enough because only the order matters.
            var citizen_distances = new Dictionary<RTSCitizenUX, float>();

            foreach (var citizen in ParentBuilderUX.mAvailableCitizens)
            {
                if (citizen != null && citizen.Visual != null)
                {
                    citizen_distances[citizen] = (this.Visual.transform.position - citizen.Visual.transform.position).sqrMagnitude;
                }
            }

            // Sorts the shared pool in place, nearest first. Citizens with no recorded distance
            // (null, or without a visual) compare equal to every other citizen, so their place in
            // the order is not fixed.
            ParentBuilderUX.mAvailableCitizens.Sort((a,b)=>
            {
                if (!citizen_distances.ContainsKey(a) || !citizen_distances.ContainsKey(b))
                {
                    return 0;
                }

                var d1 = citizen_distances[a];
                var d2 = citizen_distances[b];
                if (d1 < d2)
                {
                    return -1;
                }
                if (d1 > d2)
                {
                    return 1;
                }
                return 0;
            });

            // Each pass takes the front of the sorted pool. With CitizenCount 3 and two citizens
            // available, both are taken and the third pass returns.
            for (int i = 0; i < numNeeded; i++)
            {
                if (ParentBuilderUX.mAvailableCitizens.Count <= 0)
                {
                    return;
                }
    
                if (ParentBuilderUX.mAvailableCitizens.Count > 0)
                {
                    var cit = ParentBuilderUX.mAvailableCitizens[0];
                    
                    ParentBuilderUX.mAvailableCitizens.RemoveAt(0);
                    BFDebug.Assert(cit != null);
                    if (cit != null)
                    {
                        mWorkerCitizens.Add(cit);
                        var span = (System.DateTime.Now - ParentBuilderUX.BuildModeStartTime).TotalSeconds;
                        // The last argument is true only for the first worker, only after more
                        // than 2.5 seconds in build mode, and only while the building is
                        // undamaged.
                        cit.StartWork(this, i, (i == 0) && (span > 2.5) && (this.mDamagePct == FixedPointNumber.Zero));
                    }
                }
                else break;
            }
        }

        /// <summary>
        /// Stops each worker and appends it back to the available pool; null entries are dropped
        /// when the list is cleared.
        /// </summary>
        public void UnassignCitizens()
        {
            foreach (var citizen in mWorkerCitizens)
            {
                if (citizen != null)
                {
                    citizen.StopWork();
                    ParentBuilderUX.mAvailableCitizens.Add(citizen);
                }
            }
            mWorkerCitizens.Clear();
        }

        public override void SetUX(RTSBaseModeUX ux)
        {
            base.SetUX(ux);

            ParentBuilderUX = ux as RTSBuildModeUX;
        }

        /// <summary>
        /// Removes effects and indicators and releases workers before clearing the links.
        /// UnassignCitizens needs ParentBuilderUX, so the order matters.
        /// </summary>
        public override void CleanUp()
        {
            this.RemoveDamageEffects();

            if (this.mResourceIndicator != null)
            {
                UnityEngine.Object.Destroy(this.mResourceIndicator.gameObject);
                this.mResourceIndicator = null;
            }
            if (this.mBuildingIsBuildingIndicator != null)
            {
                UnityEngine.Object.Destroy(this.mBuildingIsBuildingIndicator.gameObject);
                this.mBuildingIsBuildingIndicator = null;
            }
            if (this.mWorkerCitizens.Count != 0)
            {
                this.UnassignCitizens();

                mDestroyBuildingIsBuildingIndicator = true;
            }
            Building = null;
            ParentBuilderUX = null;

            base.CleanUp();
        }

        /// <summary>
        /// Reacts to builder sim events for this building; types not listed are ignored.
        /// </summary>
        public void HandleSimEvent(RTSSimEvent evt)
        {
            var builderEvt = evt as RTSBuilderSimEvent;
            var type = (RTSBuilderEvents.BuilderEvents)evt.Type;

            switch (type)
            {
                // Temple and socket changes re-read the proto from the sim object so that the UX
                // proto tracks the sim.
                case RTSBuilderEvents.BuilderEvents.TempleChanged:
                    this.Proto = this.SimObject.Proto;
                    break;

                case RTSBuilderEvents.BuilderEvents.TempleChangeStarted:
                    this.Proto = this.SimObject.Proto;
                    break;
                    
                case RTSBuilderEvents.BuilderEvents.BuildingSocketChange:
                
                    this.Proto = this.SimObject.Proto;
                    break;
                    
                // A card upgrade rebuilds the visual only once it reaches max level and a
                // max-level UX exists; UpdateVisual asks the build mode to swap this object.
                case RTSBuilderEvents.BuilderEvents.CardUpgraded:
                    if (this.SimObject != null)
                    {
                        if (this.SimObject.RuntimeCardReference.IsMaxLevel())
                        {
                            if (this.ProtoBuilding.UxIdForMaxLevel.IsNotNull)
                            {
                                this.UpdateVisual();
                            }
                        }
                    }
                    break;

                case RTSBuilderEvents.BuilderEvents.ResourcesCollected:
                    // Oracles and gold producers get a coin effect sized by Value1: above 1000
                    // uses Coins1, 501 to 1000 uses Coins2, and anything else uses Coins3. A value
                    // of 750 picks Coins2.
                    if (Building.ProtoBuilding.Family.Contains("oracle") || ((Building.ProtoBuilding.ResourceType == ProtoBuilding.ProductionType.resource) && (((ProtoResource)Building.ProtoBuilding.ResourceId.Proto).ResourceType == RTSResource.gold)))
                    {
                        GameObject chest;

                        if (builderEvt.Value1 > 1000)
                        {
                            chest = ParentBuilderUX.Coins1Prefab;
                        }
                        else if (builderEvt.Value1 > 500)
                        {
                            chest = ParentBuilderUX.Coins2Prefab;
                        }
                        else
                        {
                            chest = ParentBuilderUX.Coins3Prefab;
                        }

                        GameObject effect = GameObject.Instantiate(chest);

                        if (effect != null)
                        {
                            effect.transform.parent = ParentBuilderUX.TerrainVisual.BuildingsParent.transform;
                            effect.transform.position = Visual.transform.position;
                        }

                        // The coin sounds play 0.25 seconds later; other buildings only play the
                        // claim sound, and they play it at once.
                        ParentBuilderUX.mTimers.DelayedCall(0.25f, (timer) =>
                        {
                            BFAudioManager.PlaySound("ui_gold_fountain");
                            BFAudioManager.PlaySound("ui_claim_resources");
                        });
                    }
                    else
                    {
                        BFAudioManager.PlaySound("ui_claim_resources");
                    }

                    // A random citizen plays a harvest sound that matches the resource name; any
                    // name other than gold, wood or food plays none.
                    if (ParentBuilderUX.mCitizens.Count > 0)
                    {
                        var cit = ParentBuilderUX.mCitizens[UnityEngine.Random.Range(0, ParentBuilderUX.mCitizens.Count)];
                        if (cit != null)
                        {
                            if (Building.ProtoBuilding.ResourceId.Name == "gold")
                            {
                                BFAudioManager.PlayCompositeSound(cit.ProtoSoundSet.HarvestGold);
                            }
                            else if (Building.ProtoBuilding.ResourceId.Name == "wood")
                            {
                                BFAudioManager.PlayCompositeSound(cit.ProtoSoundSet.HarvestWood);
                            }
                            else if (Building.ProtoBuilding.ResourceId.Name == "food")
                            {
                                BFAudioManager.PlayCompositeSound(cit.ProtoSoundSet.HarvestFood);
                            }
                        }
                    }
                    
                    var val = builderEvt.Value1;
                    var bonus = builderEvt.Value2;
                    // Resource collectors fly off "+value" with their resource icon, and temples
                    // fly off "+value" with the honor icon.
                    if (Building.IsResourceCollector && Building.ProtoBuilding.ResourceType == ProtoBuilding.ProductionType.resource)
                    {
                        UIManager.FlyOffInstance.PushFlyOff(ParentBuilderUX.OverlayDialog.gameObject, new FlyOffObject()
                        {
                            distanceToFly = Screen.height / 8,
                            text = "+" + val.ToString(),
                            type = FlyOffType.textimage,
                            itemImage = UIManager.GetHackSpriteByName(UIManager.GetResourceIconName(((ProtoResource)Building.ProtoBuilding.ResourceId.Proto).ResourceType)),
                            worldObject = this,
                        });
                    }
                    else if (Building.ProtoBuilding.Family.Contains("temple"))
                    {
                        UIManager.FlyOffInstance.PushFlyOff(ParentBuilderUX.OverlayDialog.gameObject, new FlyOffObject()
                            {
                            distanceToFly = Screen.height / 8,
                            text = "+" + val.ToString(),
                            type = FlyOffType.textimage,
                            itemImage = UIManager.GetHackSpriteByName(UIManager.GetResourceIconName(RTSResource.honor)),
                            worldObject = this
                        });
                    }
                    
                    // The favor line appears one second later, with a further 0.7-second fly-off
                    // delay. ToString supplies the minus sign, so a bonus of -3 reads "Favor
                    // Penalty: -3". A bonus of zero shows nothing.
                    if (bonus > 0)
                    {
                        LeanTween.delayedCall(1.0f, (obj)=>
                        {
                            UIManager.FlyOffInstance.PushFlyOff(ParentBuilderUX.OverlayDialog.gameObject, new FlyOffObject()
                            {
                                distanceToFly = Screen.height / 8,
                                text = "Favor Bonus: +" + bonus.ToString(),
                                worldObject = this,
                                delay = 0.7f
                            });
                        });
                    }
                    else if (bonus < 0)
                    {
                        LeanTween.delayedCall(1.0f, (obj) =>
                        {
                            UIManager.FlyOffInstance.PushFlyOff(ParentBuilderUX.OverlayDialog.gameObject, new FlyOffObject()
                            {
                            distanceToFly = Screen.height / 8,
                            text = "Favor Penalty: " + bonus.ToString(),
                            worldObject = this,
                                delay = 0.7f
                        });
                        });
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Returns true only when a collect command was dispatched. Non-player modes and a missing
        /// building return false with no feedback; other failures show a fly-off and the error
        /// sound.
        /// </summary>
        public bool Collect()
        {
            if (ParentBuilderUX.PlayerOwned == false)
            {
                return false;
            }

            if (this.Building == null)
            {
                BFDebug.Assert("building == null... how??");
                return false;
            }

            var didCollect = false;

            var sim = ParentBuilderUX.mBuilderSim;
            var cmd = new CollectResourceCommand(this.Building.InstanceID);

            if (cmd.CanExecute(sim, null))
            {
                ParentBuilderUX.UxManager.ProcessBuilderCommand(cmd);
                didCollect = true;
            }
            else if (Building.CurrentProduction >= FixedPointNumber.One)
            {
                UIManager.FlyOffInstance.PushFlyOff(base.BaseModeUX.OverlayDialog.gameObject, new FlyOffObject()
                {
                    text = "Storage Full!\nIncrease Player Rank for more!",
                    distanceToFly = 80.0f,
                    color = Color.white,
                    type = FlyOffType.textonly,
                    worldObject = this
                });

                BFAudioManager.PlaySound("ui_error");
            }
            else
            {
                UIManager.FlyOffInstance.PushFlyOff(base.BaseModeUX.OverlayDialog.gameObject, new FlyOffObject()
                {
                    text = "No Resources to Collect",
                    distanceToFly = 80.0f,
                    color = Color.red,
                    type = FlyOffType.textonly,
                    worldObject = this
                });

                BFAudioManager.PlaySound("ui_error");
            }

            return didCollect;
        }

        /// <summary>
        /// True when a completed building has enough stored output to signal. Construction sites,
        /// clearable objects and buildings without a sim return false.
        /// </summary>
        public bool CheckAboveGuitarPickThreshhold()
        {
            if (this.SimObject == null)
            {
                return false;
            }
            
            if (this.SimObject.ProtoBuilding == null)
            {
                return false;
            }
            
            var builderObj = (RTSBuilderObject)this.SimObject;
            if (builderObj.IsUnderConstruction)
            {
                return false;
            }

            if (builderObj.IsClearable)
            {
                return false;
            }

            if (builderObj.BuilderSim == null)
            {
                return false;
            }

            if (this.ProtoBuilding.ResourceType == ProtoBuilding.ProductionType.resource)
            {
                // Resource producers must hold more than a tenth of capacity; with capacity 500,
                // production must exceed 50.
                if ((this.ProtoBuilding.IsProducer) && (builderObj.CurrentProduction > (builderObj.ProductionCapacity * FixedPointNumber.OneTenth)))
                {
                    return true;
                }
            }
            else if (this.ProtoBuilding.ResourceType == ProtoBuilding.ProductionType.table || this.ProtoBuilding.ResourceType == ProtoBuilding.ProductionType.card)
            {
                if ((this.ProtoBuilding.IsProducer) && (builderObj.CurrentProduction >= FixedPointNumber.TenThousand))
                {
                    return true;
                }
            }
            else if (this.ProtoBuilding.Family.Contains("temple"))
            {
                if (builderObj.CanCollectResource(false))
                {
                    return true;
                }
            }

            return false;
        }

        private void UpdateVisual()
        {
            ParentBuilderUX.ChangeBuilderUXObject(this);
        }

        /// <summary>
        /// The base update runs first, so the values recorded here are the freshly synced
        /// positions.
        /// </summary>
        protected override void UpdateVisualPositionFromSimPosition()
        {
            base.UpdateVisualPositionFromSimPosition();

            this.mLastPos = this.mVisualPosition;
            this.mLastSimPosition = this.SimObject.Position;
        }

        public override void SetVisualPosition(Vector3 position)
        {
            base.SetVisualPosition(position);
        }

        /// <summary>
        /// Request to destroy the busy indicator, handled once at the start of the next Update.
        /// </summary>
        private bool mDestroyBuildingIsBuildingIndicator;

        /// <summary>
        /// Clears the flag before acting, and unregisters the indicator from the mode before
        /// destroying it. It does nothing when no indicator exists.
        /// </summary>
        private void DestroyBuildingIsBuildingIndicator()
        {
            if (!mDestroyBuildingIsBuildingIndicator)
            {
                return;
            }

            mDestroyBuildingIsBuildingIndicator = false;

            if (mBuildingIsBuildingIndicator != null)
            {
                base.BaseModeUX.RemoveBuildingIsBuildingIndicator(mBuildingIsBuildingIndicator);
                UnityEngine.Object.Destroy(mBuildingIsBuildingIndicator.gameObject);
                mBuildingIsBuildingIndicator = null;
            }
        }

        /// <summary>
        /// Request to create the busy indicator; it is set by SetSimObject and Update.
        /// </summary>
        private bool mCreateBuildingIsBuildingIndicator;

        /// <summary>
        /// Clears the flag, instantiates the prefab, binds it to this building and registers it
        /// with the mode.
        /// </summary>
        private void CreateBuildingIsBuildingIndicator()
        {
            if (!mCreateBuildingIsBuildingIndicator)
            {
                return;
            }

            mCreateBuildingIsBuildingIndicator = false;

            var go = UnityEngine.Object.Instantiate(ParentBuilderUX.BuildingIsBuildingIndicatorPrefab);
            var ind = go.GetComponent<BuildingIsBuildingIndicator>();
            ind.SetBuilding(this, base.BaseModeUX.TerrainVisual);
            base.BaseModeUX.AddBuildingIsBuildingIndicator(ind);
            mBuildingIsBuildingIndicator = ind;
        }

        public override void Update()
        {
            // Skipped before a build mode is attached and after CleanUp.
            if (ParentBuilderUX == null)
            {
                return;
            }

            base.Update();

            // Destroy runs before create, so requests set later in this frame take effect on the
            // next frame.
            DestroyBuildingIsBuildingIndicator();

            CreateBuildingIsBuildingIndicator();

            if (mResourceIndicator != null)
            {
                mResourceIndicator.PublicUpdate();
            }


            if (SimObject != null && Building != null && Visual != null)
            {
                // Constructing, clearing, upgrading and repairing ask for the indicator when none
                // exists. Any other task asks for removal if workers are assigned or an indicator
                // is present.
                if (Building.Task == RTSBuildingTask.Constructing ||
                    Building.Task == RTSBuildingTask.Clearing ||
                    Building.Task == RTSBuildingTask.UpgradingBuilding ||
                    Building.Task == RTSBuildingTask.Repairing)
                {
                    if (mBuildingIsBuildingIndicator == null)
                    {
                        mCreateBuildingIsBuildingIndicator = true;
                    }
                }
                else if (mWorkerCitizens.Count != 0)
                {
                    mDestroyBuildingIsBuildingIndicator = true;
                }
                else if (mBuildingIsBuildingIndicator != null)
                {
                    mDestroyBuildingIsBuildingIndicator = true;
                }
            }
        }
    }
}
