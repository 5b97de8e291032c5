/*
 * Presents one battle object, a unit or a building, in the RTS battle view. Setup loads and
 * instantiates its visual. SetSimObject binds the simulation object and picks its cooldown bar,
 * material and animator start parameters. Update runs each frame and turns simulation state
 * (order, target, hitpoints, death) into rotation, turret aim, animator parameters, cooldown bar
 * values and smoothed movement. Event handlers (HandleSimMovement, Attack, PlayDeath, property and
 * self-destruct events) store state such as mSimMovePosition, mDesiredOrientation,
 * LastAttackInstigator and mCachedTarget; Update, SpawnProjectile and SpawnGroundFX read it later,
 * and effects wait on the mode's UX timers until the simulation's launch or hit times. Knockback
 * and anim-sync take position control from the simulation through NotControlledBySim, and CleanUp
 * clears ParentBattleUX and Unit, so later Updates return early.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;

using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Util;
using EVVONEX.UX.RTS;
using EVVONEX.Core.Collections;

namespace EVVONEX.UX.RTS
{
    /// <summary>
    /// Extends the base object UX with battle-only behaviour: knockback, paired animations, turret
    /// aiming, damage stages, cooldown bars and attack effects. Many members assume both Visual and
    /// Unit are set, so they are only meaningful between asset load plus SetSimObject and CleanUp.
    /// </summary>
    public sealed class RTSBattleObjectUX : RTSBaseObjectUX
    {
        /// <summary>
        /// Each member's ordinal is used as the bit index into mAnimParamFlags, so the enum needs
        /// no explicit values and its order has no effect outside this class.
        /// </summary>
        private enum AnimParamFlags
        {
            HasTurnDirection,
            HasTargetDirection,
            HasSpeed,
            HasDead,
            HasBurned,
            HasFlared,
            HasTaunted,
            HasShielded,
            HasStone,
            HasFlinch,
            HasCritHit,
            HasDamagePlus,
            HasDamageMinus,
            HasAttackPlus,
            HasAttackMinus,
            HasAttackNormal,
            HasFlaredTarget,
        };

        /// <summary>
        /// Moves from None to Airborne in StartKnockback, to OnGround when the landing timer fires,
        /// and back to None in StopKnockback. Any value other than None makes DoSuppressFadeOut
        /// true and stops PlayDeath from firing the death trigger directly.
        /// </summary>
        public enum KnockbackStateEnum
        {
            None,
            Airborne,
            OnGround,
        };

        /// <summary>
        /// Cached results of HasAnimParameter, filled once in InitializeAnimatorParameterChecks, so
        /// per-frame code can test a bit instead of querying the animator controller every time.
        /// </summary>
        private BitVector64 mAnimParamFlags = new BitVector64();

        /// <summary>
        /// Update writes the TurnDirection float only when this is true, so a controller without
        /// that parameter is simply skipped.
        /// </summary>
        public bool AnimatorHasTurnDirection
        {
            get { return mAnimParamFlags[(int)AnimParamFlags.HasTurnDirection]; }
            private set { mAnimParamFlags[(int)AnimParamFlags.HasTurnDirection] = value; }
        }

        public bool AnimatorHasTargetDirection
        {
            get { return mAnimParamFlags[(int)AnimParamFlags.HasTargetDirection]; }
            private set { mAnimParamFlags[(int)AnimParamFlags.HasTargetDirection] = value; }
        }

        public bool AnimatorHasSpeed
        {
            get { return mAnimParamFlags[(int)AnimParamFlags.HasSpeed]; }
            private set { mAnimParamFlags[(int)AnimParamFlags.HasSpeed] = value; }
        }

        public bool AnimatorHasDead
        {
            get { return mAnimParamFlags[(int)AnimParamFlags.HasDead]; }
            private set { mAnimParamFlags[(int)AnimParamFlags.HasDead] = value; }
        }

        public bool AnimatorHasBurned
        {
            get { return mAnimParamFlags[(int)AnimParamFlags.HasBurned]; }
            private set { mAnimParamFlags[(int)AnimParamFlags.HasBurned] = value; }
        }

        public bool AnimatorHasFlared
        {
            get { return mAnimParamFlags[(int)AnimParamFlags.HasFlared]; }
            private set { mAnimParamFlags[(int)AnimParamFlags.HasFlared] = value; }
        }

        public bool AnimatorHasFlaredTarget
        {
            get { return mAnimParamFlags[(int)AnimParamFlags.HasFlaredTarget]; }
            private set { mAnimParamFlags[(int)AnimParamFlags.HasFlaredTarget] = value; }
        }

        public bool AnimatorHasTaunted
        {
            get { return mAnimParamFlags[(int)AnimParamFlags.HasTaunted]; }
            private set { mAnimParamFlags[(int)AnimParamFlags.HasTaunted] = value; }
        }

        public bool AnimatorHasShielded
        {
            get { return mAnimParamFlags[(int)AnimParamFlags.HasShielded]; }
            private set { mAnimParamFlags[(int)AnimParamFlags.HasShielded] = value; }
        }

        public bool AnimatorHasStone
        {
            get { return mAnimParamFlags[(int)AnimParamFlags.HasStone]; }
            private set { mAnimParamFlags[(int)AnimParamFlags.HasStone] = value; }
        }

        public bool AnimatorHasFlinch
        {
            get { return mAnimParamFlags[(int)AnimParamFlags.HasFlinch]; }
            private set { mAnimParamFlags[(int)AnimParamFlags.HasFlinch] = value; }
        }

        public bool AnimatorHasCritHit
        {
            get { return mAnimParamFlags[(int)AnimParamFlags.HasCritHit]; }
            private set { mAnimParamFlags[(int)AnimParamFlags.HasCritHit] = value; }
        }

        public bool AnimatorHasDamagePlus
        {
            get { return mAnimParamFlags[(int)AnimParamFlags.HasDamagePlus]; }
            private set { mAnimParamFlags[(int)AnimParamFlags.HasDamagePlus] = value; }
        }

        public bool AnimatorHasDamageMinus
        {
            get { return mAnimParamFlags[(int)AnimParamFlags.HasDamageMinus]; }
            private set { mAnimParamFlags[(int)AnimParamFlags.HasDamageMinus] = value; }
        }

        public bool AnimatorHasAttackPlus
        {
            get { return mAnimParamFlags[(int)AnimParamFlags.HasAttackPlus]; }
            private set { mAnimParamFlags[(int)AnimParamFlags.HasAttackPlus] = value; }
        }

        public bool AnimatorHasAttackMinus
        {
            get { return mAnimParamFlags[(int)AnimParamFlags.HasAttackMinus]; }
            private set { mAnimParamFlags[(int)AnimParamFlags.HasAttackMinus] = value; }
        }

        public bool AnimatorHasAttackNormal
        {
            get { return mAnimParamFlags[(int)AnimParamFlags.HasAttackNormal]; }
            private set { mAnimParamFlags[(int)AnimParamFlags.HasAttackNormal] = value; }
        }

        /// <summary>
        /// Base checks run first, then each cached flag is set once. If the animator or its
        /// controller changes later, these flags keep their old values until this method runs
        /// again.
        /// </summary>
        protected override void InitializeAnimatorParameterChecks()
        {
            base.InitializeAnimatorParameterChecks();
            AnimatorHasTurnDirection   = HasAnimParameter( cAnimIdTurnDirection );
            AnimatorHasTargetDirection = HasAnimParameter( cAnimIdTargetDirection );
            AnimatorHasSpeed           = HasAnimParameter( cAnimIdSpeed );
            AnimatorHasDead            = HasAnimParameter( cAnimIdDead );
            AnimatorHasFlared          = HasAnimParameter( cAnimIdFlared );
            AnimatorHasTaunted         = HasAnimParameter( cAnimIdTaunted );
            AnimatorHasShielded        = HasAnimParameter( cAnimIdShielded );
            AnimatorHasFlinch          = HasAnimParameter( cAnimIdFlinch );
            AnimatorHasCritHit         = HasAnimParameter( cAnimIdCritHit );
            AnimatorHasDamagePlus      = HasAnimParameter( cAnimIdDamagePlus );
            AnimatorHasDamageMinus     = HasAnimParameter( cAnimIdDamageMinus );
            AnimatorHasFlaredTarget    = HasAnimParameter( cAnimIdFlaredTarget );
            AnimatorHasAttackPlus      = HasAnimParameter( cAnimIdAttackPlus );
            AnimatorHasAttackMinus     = HasAnimParameter( cAnimIdAttackMinus );
            AnimatorHasAttackNormal    = HasAnimParameter( cAnimIdAttackNormal );
        }

        // Static, pre-hashed animator parameters
        public static readonly int cAnimIdStun          = BFAnimatorUtils.StringToHash( "Stun" );
        public static readonly int cAnimIdHit           = BFAnimatorUtils.StringToHash( "Hit" );
        public static readonly int cAnimIdDead          = BFAnimatorUtils.StringToHash( "Dead" );
        public static readonly int cAnimIdDeath         = BFAnimatorUtils.StringToHash( "Death" );
        public static readonly int cAnimIdLightningDeath = BFAnimatorUtils.StringToHash( "LightningDeath" );
        public static readonly int cAnimIdVictory       = BFAnimatorUtils.StringToHash( "Victory" );
        public static readonly int cAnimIdCritHit       = BFAnimatorUtils.StringToHash( "CritHit" );
        public static readonly int cAnimIdFlinch        = BFAnimatorUtils.StringToHash( "Flinch" );
        public static readonly int cAnimIdFlaredTarget  = BFAnimatorUtils.StringToHash( "FlaredTarget" );
        public static readonly int cAnimIdSpeed         = BFAnimatorUtils.StringToHash( "Speed" );
        public static readonly int cAnimIdFlared        = BFAnimatorUtils.StringToHash( "Flared" );
        public static readonly int cAnimIdTaunted       = BFAnimatorUtils.StringToHash( "Taunted" );
        public static readonly int cAnimIdShielded      = BFAnimatorUtils.StringToHash( "Shielded" );
        /// <summary>
        /// The field is named StoneDeath but hashes the parameter "Stone"; PlayDeath uses it as the
        /// death trigger when a stone death is requested and the controller has that parameter.
        /// </summary>
        public static readonly int cAnimIdStoneDeath    = BFAnimatorUtils.StringToHash( "Stone" );
        public static readonly int cAnimIdTargetDistance= BFAnimatorUtils.StringToHash( "TargetDistance" );
        public static readonly int cAnimIdTurnDirection = BFAnimatorUtils.StringToHash( "TurnDirection" );
        public static readonly int cAnimIdTargetDirection= BFAnimatorUtils.StringToHash( "TargetDirection" );
        public static readonly int cAnimIdKnockback_Start = BFAnimatorUtils.StringToHash( "Knockback_Start" );
        public static readonly int cAnimIdKnockback_End   = BFAnimatorUtils.StringToHash( "Knockback_End" );
        public static readonly int cAnimIdKnockback_Land  = BFAnimatorUtils.StringToHash( "Knockback_Land" );
        public static readonly int cAnimIdDamagePlus      = BFAnimatorUtils.StringToHash( "DamagePlus" );
        /// <summary>
        /// The string, not the field name, must match the controller parameter; here the hashed
        /// names are "DamageMin" and, below, "AttackMin".
        /// </summary>
        public static readonly int cAnimIdDamageMinus     = BFAnimatorUtils.StringToHash( "DamageMin" );
        public static readonly int cAnimIdAttackPlus      = BFAnimatorUtils.StringToHash( "AttackPlus" );
        public static readonly int cAnimIdAttackMinus     = BFAnimatorUtils.StringToHash( "AttackMin" );
        public static readonly int cAnimIdAttackNormal    = BFAnimatorUtils.StringToHash( "AttackNormal" );

        /// <summary>
        /// Effects started by PlayFx. Entries are found by a substring match of their GameObject
        /// name against the requested path, and Unity-destroyed entries compare equal to null, so
        /// every loop over this list checks for null first.
        /// </summary>
        private List<GameObject> mActiveFx = new List<GameObject>();

        private const bool cEnableSelectionPips = false;
        /// <summary>
        /// When null, ShowSelectionPip and both tween loops return at once. The active state of the
        /// pip's parent is what counts as shown.
        /// </summary>
        private GameObject mSelectionPip = null;
        private Vector3    mSelectionPipInitialScale;
        private Color      mSelectionPipInitialColor;

        private AudioObject mFireAudio;
        /// <summary>
        /// Target whose hot spot is stored in mCachedTargetHotSpotLocalPosition. Attack picks a new
        /// hot spot only when the target changes, so repeated attacks on one target keep hitting
        /// the same point.
        /// </summary>
        private RTSBattleObjectUX mCachedTarget = null;
        /// <summary>
        /// Later code turns this into a world position with the cached target's own transform.
        /// Vector3.zero means no hot spot was found, and callers then fall back to the target's
        /// visual position.
        /// </summary>
        private Vector3 mCachedTargetHotSpotLocalPosition;

        /// <summary>
        /// The other object in a paired animation. While it is set, Flinch does nothing, fade-out
        /// is suppressed, and UpdateOrientation may be told to face the partner's knockback end
        /// position.
        /// </summary>
        public RTSBattleObjectUX AnimSyncPartner;
        /// <summary>
        /// While set, Update copies this object's world position and rotation onto Visual every
        /// frame, instead of the sim-driven movement smoothing.
        /// </summary>
        public GameObject AnimSyncGO;
        /// <summary>
        /// Grid-space landing point for StartKnockback; when null the unit lands on its current
        /// simulation position.
        /// </summary>
        public FVector2? KnockbackEndPos = null;
  
        /// <summary>
        /// Seconds a cyclone victim spends orbiting; Update divides CycloneTimeLeft by it to get a
        /// 0..1 progress value.
        /// </summary>
        public const float CycloneVictimDuration = 3;
        public const float CycloneWidth = 3; // how much in Y orbiting
        public const float CycloneRotationSpeed = 5; // how many rotations per second

        public RTSFlyerUX FlyerUX = null;

        /// <summary>
        /// Simulation game time at which a pending throw ends; the knockback started after a
        /// cyclone or a partner's death lasts from the current game time until then.
        /// </summary>
        public TimeSpan PendingThrowEndTime = TimeSpan.Zero;
        /// <summary>
        /// float.MinValue means no cyclone is running; Update checks for exactly this value before
        /// it applies the orbit offset.
        /// </summary>
        public float CycloneTimeLeft = float.MinValue;

        public int WallNeighborNorth = -1;
        public int WallNeighborEast = -1;
        public int WallNeighborSouth = -1;
        public int WallNeighborWest = -1;

        private GameObject mTurret;
        private GameObject mTurretPitch;
        /// <summary>
        /// Smoothed turn value sent to the animator. It chases AnimPropTurnDirectionTarget in
        /// Update; on turret buildings it is replaced by the turret's remaining yaw gap.
        /// </summary>
        private float AnimPropTurnDirection;
        /// <summary>
        /// Holds the most extreme turn angle reported so far in the current direction, until the
        /// smoothed value catches up with it.
        /// </summary>
        private float AnimPropTurnDirectionTarget;
        /// <summary>
        /// Smoothed yaw of the turret relative to the body, in degrees; it chases
        /// mDirectionToTarget and is also sent as the TargetDirection animator float.
        /// </summary>
        private float AnimPropDirectionToTarget;
        private float AnimPropPitchToTarget;
        public Material defenseMat;
        private KnockbackStateEnum KnockbackState;
        private float mPitchToTarget;
        /// <summary>
        /// Movement smoothing state set by HandleSimMovement: the local-space goal, the speed in
        /// world units per second, and whether Update should still move toward the goal.
        /// </summary>
        private Vector3 mSimMovePosition;
        private float mSimMoveSpeed;
        private bool mSimMoving;
        /// <summary>
        /// Time.time deadline for requesting cleanup after death. 0 means nothing is scheduled, and
        /// -1 means cleanup has already been requested, so the positive check in Update cannot fire
        /// again.
        /// </summary>
        private float mDeathCleanupTime;
        /// <summary>
        /// Target yaw relative to the body's yaw, in degrees. It keeps its last value when there is
        /// no target or the target's UX can't be found, and starts at 180.
        /// </summary>
        private float mDirectionToTarget = 180f;
        /// <summary>
        /// Heading taken from the last movement event. UpdateOrientation uses it when the unit has
        /// an order and no explicit look vector is given.
        /// </summary>
        private Quaternion mDesiredOrientation = Quaternion.identity;


        public RTSBattleObjectUX():base()
        {
        }

        /// <summary>
        /// Ordinals are bit indices into the BitVector32 mFlags.
        /// </summary>
        private enum Flags
        {
            DoBattleCry,
            InitialAnimParamsSet,
            HasShownFirstTargetEffect,
            NotControlledBySim,
            InitialOrientationSet,
            ShouldRunCleanUp,
            InitialTurretRotationPop,
            KilledByStone,
        };

        BitVector32 mFlags = new BitVector32();

        /// <summary>
        /// Once set, a turret yaw gap above 45 degrees is no longer snapped; it turns smoothly like
        /// any other change.
        /// </summary>
        public bool InitialTurretRotationPop
        {
            get { return mFlags[(int)Flags.InitialTurretRotationPop]; }
            set { mFlags[(int)Flags.InitialTurretRotationPop] = value; }
        }
        /// <summary>
        /// Set only by PlayDeath when a stone death animation is available; it keeps
        /// DoSuppressFadeOut true from then on.
        /// </summary>
        public bool KilledByStone
        {
            get { return mFlags[(int)Flags.KilledByStone]; }
            set { mFlags[(int)Flags.KilledByStone] = value; }
        }

        // If true, play battle cry when in idle state on next update
        public bool DoBattleCry
        {
            get { return mFlags[(int)Flags.DoBattleCry]; }
            set { mFlags[(int)Flags.DoBattleCry] = value; }
        }
        
        /// <summary>
        /// One-shot flag. The first Update with an active animator after FTUE is done sets it, and
        /// at that point attacker units snap to face the first Myth-tagged building.
        /// </summary>
        public bool InitialAnimParamsSet
        {
            get { return mFlags[(int)Flags.InitialAnimParamsSet]; }
            set { mFlags[(int)Flags.InitialAnimParamsSet] = value; }
        }

        // If false, will instantly rotate the unit to face the target during a change in facing.
        public bool InitialOrientationSet
        {
            get { return mFlags[(int)Flags.InitialOrientationSet]; }
            set { mFlags[(int)Flags.InitialOrientationSet] = value; }
        }

        // If true, CleanUp will be called next tick.
        public bool ShouldRunCleanUp
        {
            get { return mFlags[(int)Flags.ShouldRunCleanUp]; }
            private set { mFlags[(int)Flags.ShouldRunCleanUp] = value; }
        }

        /// <summary>
        /// In Update a dead object adds each frame's delta time to mDeathCleanupTime while this is
        /// true, so the deadline moves forward as fast as Time.time and is not reached until the
        /// condition clears.
        /// </summary>
        public bool DoSuppressFadeOut //Suppress CleanUp so the battle cut scene can bring us back later.
        {
            get { return ( KnockbackState != KnockbackStateEnum.None || AnimSyncPartner != null || (ProtoUnitUx != null && ProtoUnitUx.SuppressFadeOut ) || KilledByStone ); }
        }

        // If true, will not position visuals directly based on the simulation; instead, relying on external animations to move them.
        public bool NotControlledBySim
        {
            get { return mFlags[(int)Flags.NotControlledBySim]; }
            set { mFlags[(int)Flags.NotControlledBySim] = value; }
        }

        public bool ControlledBySim
        {
            get { return !NotControlledBySim; }
        }

        /// <summary>
        /// Latch used by PlayShowFirstTargetEffect so the effect logic runs only once per object
        /// unless the latch is cleared again.
        /// </summary>
        public bool HasShownFirstTargetEffect
        {
            get { return mFlags[(int)Flags.HasShownFirstTargetEffect]; }
            private set { mFlags[(int)Flags.HasShownFirstTargetEffect] = value; }
        }

        /// <summary>
        /// Set by SetUX through an 'as' cast, so it is null when the owning mode is not an
        /// RTSBattleModeUX; CleanUp also sets it to null.
        /// </summary>
        public RTSBattleModeUX ParentBattleUX { get; private set; }
        /// <summary>
        /// Set in SetSimObject by casting SimObject; null before that and after CleanUp, which is
        /// why Update checks it first.
        /// </summary>
        public RTSBattleObject Unit { get; private set; }
        /// <summary>
        /// Damage band of a building from 0 (full health) to 3, kept by UpdateDamageStage; units
        /// always stay at 0.
        /// </summary>
        public int DamageStage { get; private set; }
        public GameObject SelectionPip { get { return mSelectionPip; } }

        //
        //
        // RTSBaseUnitUX
        //
        //
        public override void Setup( ProtoId protoId, bool isMaxLevel, RTSBaseModeUX baseMode, Action callback )
        {
            // The base class runs first; the code below depends on the protos it sets, such as
            // ProtoBuilding, ProtoUnit and mProtoUX. Loading is asynchronous: the caller's
            // callback runs only after the asset has been instantiated and initialised, and never
            // runs if the asset fails to load.
            base.Setup( protoId, isMaxLevel, baseMode, callback );

            if (ProtoBuilding != null)
            {
                if (isMaxLevel)
                {
                    // At max level, mProtoUX is replaced only when a max-level UX id exists;
                    // otherwise the base-level UX stays in use.
                    if ( ProtoBuilding.UxIdForMaxLevel.IsNotNull )
                    {
                        mProtoUX = ((ProtoBuilding)Proto).UxIdForMaxLevel.Proto as ProtoPlaceableUx;
                    }
                }

                // Order inside the load callback: the visual is set before the animator is
                // initialised, then it is parented, and hot spots are read from the new instance.
                // Only the building path initialises hot spots here.
                Action<GameObject> cb = ( asset) =>
                {
                    if ( asset == null )
                    {
                        BFDebug.Assert( mProtoUX.VisualName + " failed to load" );
                        return;
                    }

                    GameObject go = GameObject.Instantiate( asset );

                    InitializeVisual( go );
                    InitializeAnimator( go );
                    SetDefaultParent();
                    InitializeHotSpots(go);   
                                        
                    // Decorations, expansion blockers, walls and foundations get neither a health
                    // nor a star indicator.
                    if( !ProtoBuilding.IsDecoration &&
                        !ProtoBuilding.IsExpansionBlocker &&
                        !ProtoBuilding.IsWall &&
                        !ProtoBuilding.IsFoundation )
                    {
                        AddHealthIndicator();
                        AddStarIndicator();
                    }

                    if ( callback != null )
                    {
                        callback();
                    }
                };
                // Buildings load from the building asset cache, units from the unit cache, keyed
                // by the chosen UX's VisualName.
                UxManager.BuildingAssetCache.LoadAsset<GameObject>( mProtoUX.VisualName, this, cb );
            }
            else
            {
                if ( isMaxLevel )
                {
                    if ( ProtoUnit.UxIdForMaxLevel.IsNotNull )
                    {
                        mProtoUX = ((ProtoUnit)Proto).UxIdForMaxLevel.Proto as ProtoPlaceableUx;
                    }
                }

                Action<GameObject> cb = ( asset ) =>
                {
                    if ( asset == null )
                    {
                        BFDebug.Assert( mProtoUX.VisualName + " failed to load" );
                        return;
                    }

                    GameObject go = GameObject.Instantiate(asset);

                    InitializeVisual( go );
                    InitializeAnimator( go );
                    SetDefaultParent();

                    // Units get a health indicator only when the base mode's simulation is an
                    // RTSBattleSim.
                    RTSBattleSim battleSim =  BaseModeUX.mSimulation as RTSBattleSim;
                    if ( battleSim != null )
                    {
       
                        AddHealthIndicator();
                        if (ProtoBuilding != null)
                        {
                            AddStarIndicator();
                        }
                    }

                    if ( callback != null )
                    {
                        callback();
                    }
                };
                UxManager.UnitAssetCache.LoadAsset<GameObject>( mProtoUX.VisualName, this, cb);
            }
        }

        public override void SetVisual( RTSBaseObjectVisual visual )
        {
            // The base class assigns Visual; if it is null there is nothing to search for child
            // objects.
            base.SetVisual( visual );

            if ( Visual == null )
            {
                return;
            }

            // The "turret" child is looked up only for building UXs that rotate their turret. The
            // "pitch" child is looked up for every visual; both can be null, and Update checks
            // them before use.
            if ( ProtoBuildingUx != null && ProtoBuildingUx.RotateTurret )
            {
                mTurret = Visual.gameObject.GetNamedChild("turret");
            }

            mTurretPitch = Visual.gameObject.GetNamedChild("pitch");
        }

        public override void SetUX( RTSBaseModeUX ux )
        {
            // The cast leaves ParentBattleUX null for non-battle modes, and most battle-specific
            // methods here then return early or skip work.
            base.SetUX( ux );
            ParentBattleUX = ux as RTSBattleModeUX;
        }

        public override void SetSimObject( RTSSimObject simObject )
        {
            // Unit must be assigned before SetupCooldownBarForNewUnit, which reads spawner and
            // ability data from it; cooldown bar creation also needs Visual to exist.
            base.SetSimObject( simObject );

            Unit = SimObject as RTSBattleObject;
            SetupCooldownBarForNewUnit();

            // Attacker health bars are recolored to a fixed color; defender bars keep the prefab
            // color.
            if ( mHealthIndicator != null && Unit.Team == Team.Attacker )
            {
                mHealthIndicator.HeathBarImage.color = new Color(0.0f, 0.545f, 1.0f);
            }
            if ( !Unit.IsBuilding && Unit.Team == Team.Defender )
            {
                // Defender units get a defense material. A material already set on defenseMat is
                // kept. Otherwise it is loaded from the max-level UX when the card is at its max
                // sublevel and such a UX exists, else from the base UX.
                defenseMat = (Unit.RuntimeCardReference.GetMaxSubLevel() == Unit.RuntimeCardReference.Sublevel &&
                    Unit.ProtoUnit.UxIdForMaxLevel.IsNotNull) 
                        ? (defenseMat ?? UxManager.AssetCaches.GetAsset<Material>((ProtoUnit.UxIdForMaxLevel.Proto as ProtoUnitUx).DefenseMaterial))
                        : (defenseMat ?? UxManager.AssetCaches.GetAsset<Material>((ProtoUnit.UxId.Proto as ProtoUnitUx).DefenseMaterial));

                if (defenseMat != null)
                {
                    Visual.SetDiffuseMaterial(defenseMat);
                }
            }

            // Every branch sets Ready. Garrison is added for defenders, except for Myth-tagged
            // units when cutscenes are not skipped and the battle is not an AI auto battle; in
            // that case only Ready is set.
            RTSBattleSim battleSim = BattleModeUX.mBattleSim;
            if( ProtoUnit != null && ProtoUnit.Tags[ ProtoUnitTag.Myth ] && !Anvil.Anvil.BuilderSim.GetDebugPlayerFlag(RTSBuilderSim.DebugFlags.SkipBattleCutscenes) )
            { 
                if ( battleSim == null || battleSim.GeneratedBattle.IsAIAutoBattle == false )
                {
                    if( Unit.Team == Team.Defender )
                    {
                        AnimStartParams = new BFAnimStart.ParamData().AddBoolean( "Ready", true );
                    }
                    else // attacker
                    {
                        AnimStartParams = new BFAnimStart.ParamData().AddBoolean( "Ready", true );
                    }
                }
                else
                {
                    if( Unit.Team == Team.Defender )
                    {
                        AnimStartParams = new BFAnimStart.ParamData().AddBoolean( "Garrison", true ).AddBoolean( "Ready", true );
                    }
                    else // attacker
                    {
                        AnimStartParams = new BFAnimStart.ParamData().AddBoolean( "Ready", true );
                    }
                }
            }
            else
            {
                if( Unit.Team == Team.Defender )
                {
                    AnimStartParams = new BFAnimStart.ParamData().AddBoolean( "Garrison", true ).AddBoolean( "Ready", true );
                }
                else // attacker
                {
                    AnimStartParams = new BFAnimStart.ParamData().AddBoolean( "Ready", true );
                }
            }


            // Adds to the params object chosen above, so this must run after every branch has
            // assigned AnimStartParams.
            if( !Anvil.Anvil.BuilderSim.QuestManager.IsFTUEComplete )
            {
                AnimStartParams.AddBoolean( "FTUE", true );
            }
        }

        //
        //
        // Flashing selection pips
        //
        //
        void StartScaleTween()
        {
            // The tween repeats itself through onComplete and stops once the pip is gone or its
            // parent is hidden. The target scale is recomputed each 0.75 s cycle from the camera
            // zoom as initial × 2 × (2 − zoom): zoom 1 gives 2×, zoom 0.5 gives 3×.
            if ( mSelectionPip == null || !mSelectionPip.transform.parent.gameObject.activeSelf )
            {
                return;
            }

            float zoom = BaseModeUX.TerrainVisual.ActiveCameraControl.GetCurrentZoom();
            
            LeanTween.scale( mSelectionPip.GetComponent<RectTransform>(), mSelectionPipInitialScale * ( 2.0f * (1.0f + (1.0f - zoom ) ) ), 0.75f ).onComplete += StartScaleTween;
        }

        /// <summary>
        /// Each cycle resets the color to its initial value, waits 0.5 s, then fades alpha to 0
        /// over 0.75 s with ease-out, so the pip blinks every 1.25 s until it is hidden.
        /// </summary>
        void StartColorTween()
        {
            if ( mSelectionPip == null || !mSelectionPip.transform.parent.gameObject.activeSelf )
            {
                return;
            }

            mSelectionPip.GetComponent<Image>().color = mSelectionPipInitialColor;

            Color selectionPipFadeTo = mSelectionPipInitialColor;
            selectionPipFadeTo.a = 0.0f;
            LeanTween.color( mSelectionPip.GetComponent<RectTransform>(), selectionPipFadeTo, 0.75f ).setEase( LeanTweenType.easeOutQuad ).setDelay( 0.5f ).onComplete += StartColorTween;
        }

        /// <summary>
        /// Does nothing when the requested state matches the current one, so a second show call
        /// cannot start a second pair of tween loops.
        /// </summary>
        public void ShowSelectionPip( bool newState_ )
        {
            if ( mSelectionPip == null || mSelectionPip.transform.parent.gameObject.activeSelf == newState_ )
            {
                return;
            }
            
            if( newState_ )
            {
                mSelectionPip.transform.parent.gameObject.SetActive( true );

                // Tween this sucker.
                StartScaleTween();
                // Both loops start only after the parent is activated, because each loop stops as
                // soon as it sees the parent inactive.
                StartColorTween();
            }
            else
            {
                // The parent is deactivated before the tweens are cancelled, so any onComplete
                // still running stops by itself. Scale and color are then restored, so the next
                // show starts from the initial look.
                mSelectionPip.transform.parent.gameObject.SetActive( false );

                LeanTween.cancel( mSelectionPip.gameObject );
                mSelectionPip.GetComponent<RectTransform>().localScale = mSelectionPipInitialScale;
                mSelectionPip.GetComponent<Image>().color = mSelectionPipInitialColor;
            }
        }

        /// <summary>
        /// A flinch is skipped while a paired animation is running, so it cannot interrupt the
        /// synced pose.
        /// </summary>
        public void Flinch()
        {
            if ( AnimatorIsActiveAndEnabled && AnimatorHasFlinch && AnimSyncPartner == null )
            {
                SetAnimTrigger( cAnimIdFlinch );
            }
        }

        /// <summary>
        /// Sets Airborne and plays the start state. It then tweens Visual to the landing point: x
        /// and z move linearly over posTime = distance / 50, while y rises for half that time and
        /// falls for the other half. Example: distance 10 gives posTime 0.2 s and a peak 1.4 + 10 ×
        /// 0.2 = 3.4 above the start height. NotControlledBySim stays true until the landing timer,
        /// so Update does not pull the visual back to the simulated position mid-flight.
        /// </summary>
        public void StartKnockback(TimeSpan duration, bool isThrow = false)
        {
            SetAnimState(cAnimIdKnockback_Start, 0.0f);
            KnockbackState = KnockbackStateEnum.Airborne;

            if ( Visual != null )
            {
                Vector3 originalPos = Visual.transform.localPosition;
                FVector2 endPos = KnockbackEndPos ?? Unit.Position;
                Vector3 targetPos = BaseModeUX.TerrainVisual.GridToLocalPosition(endPos.x.ToFloat(), endPos.y.ToFloat());

                float distance = (targetPos - originalPos).magnitude;
                float posTime = (distance / 50);
                float halfPosTime = posTime * 0.5f;
                LeanTween.moveLocalX(Visual.gameObject, targetPos.x, posTime).setEase(LeanTweenType.linear);
                LeanTween.moveLocalZ(Visual.gameObject, targetPos.z, posTime).setEase(LeanTweenType.linear);
                float yPeak = 1.4f + (distance * 0.2f);
                LeanTween.moveLocalY( Visual.gameObject, originalPos.y + yPeak, halfPosTime ).setEase( LeanTweenType.easeOutSine );

                NotControlledBySim = true;
                ParentBattleUX.mTimers.DelayedCall(halfPosTime, ( UXTimer t ) => 
                    {
                        LeanTween.moveLocalY( Visual.gameObject, targetPos.y, halfPosTime ).setEase( LeanTweenType.easeInSine );
                    } );
				
				// Land Function
                ParentBattleUX.mTimers.DelayedCall(posTime, ( UXTimer t ) => 
                    {
                        NotControlledBySim = false;
                        KnockbackState = KnockbackStateEnum.OnGround;
                        SetAnimTrigger(cAnimIdKnockback_Land);
                    } );
            }
            // Units that will die when the stun ends stay in knockback, which keeps fade-out
            // suppressed and stops PlayDeath from firing the trigger. Otherwise StopKnockback is
            // scheduled KnockbackGetupTime before the stun ends, clamped at 0: a 2 s stun with a
            // 0.5 s get-up stops at 1.5 s.
            if(Unit!=null && Unit.WillDieWhenStunEnds() == false)
            {
                float getUpTime = RTSData.ProtoGlobals.Battle.KnockbackGetupTime.ToFloat();
                float earlyStopTime = (float)duration.TotalSeconds - getUpTime;
                if(earlyStopTime < 0)
                {
                    earlyStopTime = 0;
                }
                BaseModeUX.mTimers.DelayedCall(earlyStopTime, ( UXTimer f ) => 
                         {
                             if(IsKnockbackInProgress)
                             {
                                 StopKnockback();
                             }
                         });
            }
        }

        public bool IsKnockbackInProgress { get { return KnockbackState != KnockbackStateEnum.None; } }

        /// <summary>
        /// Fires the end trigger and returns the state to None, which lets PlayDeath fire the death
        /// trigger directly again and drops this term from DoSuppressFadeOut. It does not touch
        /// NotControlledBySim.
        /// </summary>
        public void StopKnockback()
        {
            SetAnimTrigger(cAnimIdKnockback_End);
            KnockbackState = KnockbackStateEnum.None;
        }
        
        // Rotates the GO to face target.
        // Returns the degree turned this update.
        protected override float UpdateOrientation( float turnSpeedScalar, Vector3? lookatObj )
        {
            // Returns the signed yaw gap in degrees, −180..180 from Mathf.DeltaAngle, measured
            // before this frame's turn is applied. Buildings, units whose UX disables battle
            // rotation, and objects without a visual return 0. With no current order the unit
            // faces its simulated Facing; otherwise it faces lookatObj if given, else
            // mDesiredOrientation.
            if (IsBuilding) { return 0f; }
            
            ProtoUnitUx ux = Unit.ProtoUnit.UxId.Proto as ProtoUnitUx;
            if (ux != null && ux.DisableBattleRotation) { return 0f; }

            if ( Visual == null )
            {
                return 0.0f;
            }

            Vector3 lookAt;
            if( Unit.CurrentOrder == null)
            {
                lookAt  = Unit.Facing.ToVector3_XZ();
            }
            else
            {
                lookAt = lookatObj ?? mDesiredOrientation * Vector3.forward;
            }

            // Build desired rotation to look at the feetPos of the target.
            Quaternion at = Quaternion.LookRotation( lookAt );

            // Early out if attacker == target's position.
            if ( lookAt.sqrMagnitude < 0.00001f )
            {
                // A near-zero look vector has no heading, so no rotation is applied and 0 is
                // reported.
                return 0f;
            }
            float goalRoatationDegrees = at.eulerAngles.y;
            float angleTurned = Mathf.DeltaAngle(Visual.transform.rotation.eulerAngles.y, goalRoatationDegrees);
            // Three rotation modes. While RotationBlockTime is nonzero the heading is interpolated
            // from RotationTurnBeginHeading, with t = 1 − block / begin; for example begin 0.4 and
            // block 0.1 give t = 0.75. After the first orientation it turns at up to 360 ×
            // turnSpeedScalar degrees per second. The very first call snaps straight to the goal.
            if( RotationBlockTime != 0.0f )
            {
                if( RotationTurnBeginTime != 0.0f )             
                {
                    float t = 1.0f - RotationBlockTime / RotationTurnBeginTime;
                    float lerpedrotation = Mathf.LerpAngle( RotationTurnBeginHeading, goalRoatationDegrees, t );
                    Visual.transform.rotation = Quaternion.Euler( 0.0f, lerpedrotation, 0.0f );
                }
                else
                {      
                    // Early out: we're in a cluster mode, but this battle object has no tweens. Do nothing.
                }
            }
            else if( InitialOrientationSet )
            {
                Visual.transform.rotation = Quaternion.RotateTowards( Visual.transform.rotation, at, Time.deltaTime*360.0f*turnSpeedScalar );
            }
            else
            {
                Visual.transform.rotation = at;
                InitialOrientationSet = true;
            }
            return angleTurned;
        }

        public override void Update()
        {
            // Unit is null before SetSimObject and after CleanUp; every later step dereferences
            // it.
            base.Update();

            if ( Unit == null )
            {
                return;
            }

            RTSBattleSim battleSim = ParentBattleUX.mBattleSim;
            
            // Runs once, and only after FTUE is complete. It snaps attackers to face the first
            // Myth-tagged building, using world positions, before the per-frame orientation logic
            // takes over.
            if (    !InitialAnimParamsSet &&
                    AnimatorIsActiveAndEnabled &&
                    Anvil.Anvil.BuilderSim.QuestManager.IsFTUEComplete )
            {
                if ( Unit.Team == Team.Attacker )
                {
                    RTSBattleObject myth = battleSim.InstanceTable.GetFirstBuildingByTag( ProtoUnitTag.Myth ) as RTSBattleObject;
                    if ( myth != null)
                    {
                        BuilderTerrain grid = ParentBattleUX.TerrainVisual;
                        Vector3 lookAt;
                        lookAt = grid.GridToWorldPosition( myth.CenterPoint.x.ToFloat(), myth.CenterPoint.y.ToFloat() );
                        Visual.transform.rotation = Quaternion.LookRotation( lookAt - Visual.transform.position );
                    }
                }

                InitialAnimParamsSet = true;
            }

            String newState = String.Empty;
            bool newTrigger = false;
            bool checkDead = false;

            //Check if the unit is moving.
            bool isMoving = Unit.CurrentOrder != null && !Unit.CurrentOrder.IsFinished;
            // A flyer's UX handles its own motion, so the orientation, turret and animator
            // direction work below runs only for non-flyers under simulation control.
            if ( FlyerUX != null )
            {
                FlyerUX.Update( this, ParentBattleUX );
            }
            else if ( ControlledBySim )
            {
                // The proto's rotation speed scalar applies only while moving; standing units turn
                // at the base rate.
                float rotationSpeedScalar = (ProtoUnitUx == null || !isMoving) ? 1.0f : ProtoUnitUx.RotationSpeedScalar.ToFloat();

                // When the anim-sync partner has a knockback end position, this unit faces it
                // instead of its usual heading.
                Vector3? selfToAnimSyncPartner = null;
                if( AnimSyncPartner != null && AnimSyncPartner.KnockbackEndPos != null )
                {
                    selfToAnimSyncPartner = AnimSyncPartner.KnockbackEndPos.Value.ToVector3_XZ() - SimObject.Position.ToVector3_XZ();
                }
                float newAngle = 0.0f;
                newAngle =  UpdateOrientation( rotationSpeedScalar, selfToAnimSyncPartner );
                if( newAngle > 180.0f )
                {
                    newAngle -= 360.0f;
                }

                // The target keeps the most extreme angle in the current direction: a negative
                // angle replaces it if it is smaller, a positive one if it is larger, so a change
                // of sign replaces it at once and a zero angle never does. Example: successive
                // gaps of 30 and then 20 leave the target at 30.
                if ( newAngle < 0.0f )
                {
                    if( newAngle < AnimPropTurnDirectionTarget )
                    {
                        AnimPropTurnDirectionTarget = newAngle;
                    }
                }
                else if ( newAngle > 0.0f )
                {
                    if( newAngle > AnimPropTurnDirectionTarget )
                    {
                        AnimPropTurnDirectionTarget = newAngle;
                    }
                }


                float kTowardTime = 200.0f;

                // During a rotation block the animator value snaps to the target. Otherwise it
                // moves at 200 degrees per second, about 3.3 degrees per frame at 60 fps. Once it
                // is within 1 degree, the target is reset to this frame's gap, so the held extreme
                // is released.
                if( RotationBlockTime != 0.0f )
                {
                    AnimPropTurnDirection = AnimPropTurnDirectionTarget;
                }
                else
                {
                    AnimPropTurnDirection = Mathf.MoveTowards( AnimPropTurnDirection, AnimPropTurnDirectionTarget, kTowardTime*Time.deltaTime );
                    if( Mathf.Abs( Mathf.DeltaAngle( AnimPropTurnDirection, AnimPropTurnDirectionTarget )) < 1.0f )
                    {
                        // close enough...
                        AnimPropTurnDirectionTarget = newAngle;
                    }
                }

                // things to do every Update that could be done in battle cluster ticks.

                if ( Unit.Target != null)
                {
                    // The relative yaw is updated only when the target's UX exists and is not at
                    // exactly the same position, since a zero vector has no look rotation.
                    RTSBaseObjectUX obj = ParentBattleUX.GetUxObjectByInstanceID(Unit.Target.InstanceID);
                    if (obj != null && obj.Visual.transform.position - Visual.transform.position != Vector3.zero)
                    {
                        mDirectionToTarget = Quaternion.LookRotation(obj.Visual.transform.position - Visual.transform.position).eulerAngles.y - Visual.transform.rotation.eulerAngles.y;
                    }
                }

                // Differences of two eulerAngles.y values fall in −360..360; this folds values
                // above 180 into the negative range before the smoothing below.
                if ( mDirectionToTarget > 180)
                {
                    mDirectionToTarget -= 360;
                }

                // Despite its name, this is the yaw gap between the smoothed turret angle and the
                // target. The first gap over 45 degrees snaps the turret at once and sets
                // InitialTurretRotationPop; after that the turret turns at 50 degrees per second
                // (200 / 4).
                float pitch = Mathf.Abs(Mathf.DeltaAngle(AnimPropDirectionToTarget, mDirectionToTarget));
                bool quickJump = pitch > 45f && !InitialTurretRotationPop;

                if (quickJump)
                {
                    AnimPropDirectionToTarget = mDirectionToTarget;
                    InitialTurretRotationPop = true;
                }
                else
                {
                    AnimPropDirectionToTarget = Mathf.MoveTowardsAngle(AnimPropDirectionToTarget, mDirectionToTarget, kTowardTime/4.0f * Time.deltaTime);
                }

                // For rotating turrets the turret child gets the smoothed yaw, and TurnDirection
                // is replaced with the turret's remaining gap, so the animator sees turret lag
                // instead of body turning.
                if ( ProtoBuildingUx != null && ProtoBuildingUx.RotateTurret )
                {
                    if ( mTurret != null )
                    {
                        mTurret.transform.localRotation = Quaternion.Euler( 0.0f, AnimPropDirectionToTarget, 0.0f );
                        AnimPropTurnDirection = Mathf.DeltaAngle(AnimPropDirectionToTarget, mDirectionToTarget);
                    }
                    if( mTurretPitch != null )
                    {
                        // find the Xrotation as well
                        if( Unit.Target != null )
                        {
                            RTSBaseObjectUX targ = ParentBattleUX.GetUxObjectByInstanceID(Unit.Target.InstanceID);
                            if( targ != null )
                            {
                                // Pitch is the difference between the look rotation's x angle from
                                // the pitch node to the target and the turret's x rotation; it is
                                // smoothed at the same 50 degrees per second unless this frame
                                // snapped.
                                mPitchToTarget =  Quaternion.LookRotation( targ.Visual.transform.position - mTurretPitch.gameObject.transform.position ).eulerAngles.x - mTurret.gameObject.transform.rotation.eulerAngles.x;
                            }
                        }


                        if (quickJump)
                        {
                            AnimPropPitchToTarget = mPitchToTarget;
                        }
                        else
                        {
                            AnimPropPitchToTarget = Mathf.MoveTowards(AnimPropPitchToTarget, mPitchToTarget, kTowardTime/4.0f * Time.deltaTime);
                        }
                        mTurretPitch.transform.localRotation = Quaternion.Euler( AnimPropPitchToTarget, 0.0f, 0.0f );
                    }
                }
                
                
                // Parameters are written only if the controller has them, using the flags cached
                // at initialisation.
                if ( AnimatorIsActiveAndEnabled )
                {
                    if ( AnimatorHasTurnDirection )
                    {
                        SetAnimFloat( cAnimIdTurnDirection, AnimPropTurnDirection );
                    }

                    if ( AnimatorHasTargetDirection )
                    { 
                        SetAnimFloat( cAnimIdTargetDirection, AnimPropDirectionToTarget );
                    }
                }
            }
            
            // Runs every frame, dead or alive; for buildings it may start fire effects or panic
            // sounds.
            UpdateDamageStage();

            if ( !Unit.IsDead )
            {
                UpdateCooldownBar(battleSim);

                // A battle cry plays idle_01 with trigger and dead-check, then fires Victory after
                // a random 0–1 s delay, so units flagged together do not all fire on the same
                // frame. The flag clears at once, making this one-shot.
                if ( DoBattleCry )
                {
                    newState   = "idle_01";
                    newTrigger = checkDead = true;

                    BaseModeUX.mTimers.DelayedCall( UnityEngine.Random.Range( 0.0f, 1.0f ), ( f ) => { SetAnimTrigger( cAnimIdVictory ); } );

                    DoBattleCry = false;
                }
                else if (isMoving)
                {
                    newState = "run_01";
                    checkDead = true;
                }
                else
                {
                    newState = "idle_01";
                }

                // The animator speed is the unit's SpeedMod stat times 1 for Myth or Hero units
                // and times 2 for others: a SpeedMod of 1.2 gives 1.2 or 2.4. Standing units get
                // 0.
                if ( AnimatorHasSpeed )
                {
                    if (isMoving)
                    {
                        FixedPointNumber factor;
                        if (ProtoUnit.Tags[ProtoUnitTag.Myth] || ProtoUnit.Tags[ProtoUnitTag.Hero])
                        {
                            factor = FixedPointNumber.One;
                        }
                        else
                        {
                            factor = FixedPointNumber.Two;
                        }
                        var speedMod = Unit.StatModifiers.GetValue(Unit, UnitStatType.SpeedMod);
                        SetAnimFloat( cAnimIdSpeed, (speedMod * factor).ToFloat() );
                    }
                    else
                    {
                        SetAnimFloat( cAnimIdSpeed, 0 );
                    }
                }

                // TargetDistance is written under the TargetDirection check, in simulation units
                // between unit and target positions.
                if ( AnimatorHasTargetDirection )
                {
                    var target = Unit.Target;
                    if (target != null)
                    {
                        var distance = (Unit.Target.Position - Unit.Position).Magnitude();
                        SetAnimFloat( cAnimIdTargetDistance, distance.ToFloat() );
                    }
                }
            }
            else if ( Unit.IsDead )
            {
                // Passing null detaches the dead unit's cooldown bar from its world position.
                if( CooldownBar != null )
                {
                    CooldownBar.SetWorldPosition( null );
                }

                if ( DoSuppressFadeOut )
                { 
                    mDeathCleanupTime += Time.deltaTime;
                }

                // When the deadline passes, cleanup is requested once, the time is set to −1 so
                // this cannot fire again, and the rest of the frame is skipped.
                if ( mDeathCleanupTime > 0.0f && Time.time >= mDeathCleanupTime )
                {
                    ShouldRunCleanUp    = true;
                    mDeathCleanupTime   = -1.0f;
                    return;
                }
                else if ( AnimatorIsActiveAndEnabled && AnimatorHasSpeed )
                {
                    SetAnimFloat(cAnimIdSpeed, 0);
                }
            }

            if (CanPlayAnims)
            {
                // Legacy animation playback needs a non-empty state and a visual; dead units set
                // no state above, so nothing is played for them here.
                if ( newState != String.Empty && Visual != null )
                {
                    PlayAnim( newState, newTrigger, checkDead );
                }
            }
            
            // While synced, the visual copies the sync object's world rotation and position; the
            // cyclone offset below is added to that position first.
            if ( AnimSyncGO != null )
            {
                Vector3 newPos = AnimSyncGO.transform.position;

                Visual.transform.rotation = AnimSyncGO.transform.rotation;

                if ( CycloneTimeLeft != float.MinValue )
                {
                    // Progress runs from 0 to 1 over CycloneVictimDuration. The victim is lifted
                    // toward the partner's "attach1" height (5 units if that child is missing) and
                    // orbits with radius CycloneWidth in the x–y plane at angle progress × π ×
                    // CycloneRotationSpeed. Example: with 1.5 s left, progress is 0.5 and the
                    // angle is 2.5π.
                    float cycloneScalar = 1.0f - CycloneTimeLeft / CycloneVictimDuration;
                    GameObject victimAttachPoint = AnimSyncPartner.Visual.gameObject.GetNamedChild("attach1");
                    float pickupAttachPoint;
                    if(victimAttachPoint != null)
                    {
                        pickupAttachPoint = victimAttachPoint.transform.position.y - newPos.y;
                    } else {
                        pickupAttachPoint = 5.0f;
                    }
                    newPos.y += pickupAttachPoint * cycloneScalar;
                    newPos.x += Mathf.Cos( cycloneScalar * Mathf.PI * CycloneRotationSpeed  ) * CycloneWidth;
                    newPos.y += Mathf.Sin( cycloneScalar * Mathf.PI * CycloneRotationSpeed  ) * CycloneWidth;

                    CycloneTimeLeft -= Time.deltaTime;

                    // When the cyclone time runs out, the throw knockback starts for the game time
                    // left until PendingThrowEndTime, and the sync references are released, so
                    // later frames use the normal movement path.
                    if ( CycloneTimeLeft < 0.0f )
                    {
                        CycloneTimeLeft = float.MinValue;

                        StartKnockback(PendingThrowEndTime - battleSim.CurrentGameTime, isThrow : true );

                        AnimSyncPartner = null;
                        AnimSyncGO = null;
                        AnimSyncPartner = null;
                    }
                }

                Visual.transform.position = newPos;

            }
            else if( ControlledBySim && mSimMoving && Visual != null )
            {
                // Moves toward the last simulated goal at the movement event's speed, for example
                // 4 units/s is about 0.067 per frame at 60 fps, and stops once it lands exactly on
                // the goal.
                Visual.transform.localPosition = Vector3.MoveTowards( Visual.transform.localPosition, mSimMovePosition, mSimMoveSpeed * Time.deltaTime );
                if( Visual.transform.localPosition == mSimMovePosition )
                {
                    mSimMoving = false;
                }
            }
        }

        void SetupCooldownBarForNewUnit()
        {
            // Spawners with a positive respawn cooldown get a bar out of respawnCD that starts at
            // respawnCD − initialDelay, or full when there is no initial delay. For example, a 10
            // s cooldown with a 3 s initial delay starts at 7 of 10.
            if ( Unit.HasUnitSpawner )
            {
                if( Unit.UnitSpawner.RespawnCooldown > TimeSpan.Zero )
                {
                    CreateCooldownBar();

                    float initialDelay = (float)Unit.UnitSpawner.InitialSpawnDelay.TotalSeconds;
                    float respawnCD = (float)Unit.UnitSpawner.RespawnCooldown.TotalSeconds;
                    if( initialDelay == 0 )
                    {
                        CooldownBar.RefreshData( respawnCD, respawnCD );
                    }
                    else
                    {
                        CooldownBar.RefreshData( respawnCD - initialDelay, respawnCD );
                    }
                    CooldownBar.SetIcon( null );
                    CooldownBar.gameObject.SetActive( true );
                }
            }
            else
            {
                TimeSpan totalCD = TimeSpan.Zero;
                ProtoAbility protoAbility = null;
                // Figure out if we need to apply a cooldown bar for the tower spells.
                if (Unit.AIType == UnitAIType.Tower)
                {
                    // Only Tower AI units can get a spell cooldown bar, taken from their primary
                    // ability.
                    protoAbility = Unit.ProtoUnit.PrimaryAbility;  
                    if (protoAbility != null)
                    {
                        totalCD = protoAbility.GetCooldown(Unit.ProtoUnit).ToTimeSpan();
                    }
                }

                // Only start showing the cooldown bar if certain cooldown values are met.
                if( totalCD > RTSData.ProtoGlobals.Battle.SecondsToStartShowingCooldownWidget.ToTimeSpan() && protoAbility != null )
                {
                    // The bar appears only for abilities whose UX does not opt out and whose
                    // cooldown exceeds SecondsToStartShowingCooldownWidget. A positive initial
                    // cast delay on the dynamic spell offsets the start value, as with spawners.
                    var abilityUx = (ProtoAbilityUx)protoAbility.UxId.Proto;
                    if(!abilityUx.IgnoreCooldownBar)
                    {
                        CreateCooldownBar();

                        if ( Unit.TowerDynamicSpell.Spell != null && Unit.TowerDynamicSpell.Spell.Ability.SpellUsage.InitialCastDelay.TotalSeconds > 0)
                        {
                            CooldownBar.RefreshData( (float)totalCD.TotalSeconds - (float)Unit.TowerDynamicSpell.Spell.Ability.SpellUsage.InitialCastDelay.TotalSeconds, (float)totalCD.TotalSeconds );
                        }
                        else
                        {
                            CooldownBar.RefreshData( (float)totalCD.TotalSeconds, (float)totalCD.TotalSeconds );
                        }

                        CooldownBar.SetIcon( null );
                        // Reads the first ability, so a tower reaching this point is expected to
                        // have at least one. The 3D icon loads only when the visual has a "socket"
                        // child.
                        RTSAbility spell = Unit.Abilities[0];
                        var ux = spell.AbilityUx;
                        if(ux != null && !String.IsNullOrEmpty( ux.IconId3d ) && Visual.transform.Find("socket") != null )
                        {
                            UxManager.DefaultAssetCache.LoadAsset<GameObject>(ux.IconId3d, this, SetupSpell3d);
                        }

                        CooldownBar.gameObject.SetActive( true );

                    }

                }
            }
        }

        void CreateCooldownBar()
        {
            // Idempotent: spawner, tower and self-destruct setup can all call it and share one
            // bar. It needs Visual for the world anchor and the object name.
            if (CooldownBar != null) {return;} //Must have already created it

            GameObject go = GameObject.Instantiate( BaseModeUX.CooldownWidgetPrefab );
            CooldownBar = go.GetComponent<CooldownWidget>();
            BaseModeUX.AddCooldownWidget( CooldownBar );
            CooldownBar.SetWorldPosition( Visual );
            go.name = Visual.name + " CooldownBar";
        }

        void SetupCooldownBarForSelfDestruct()
        {
            // The bar is reset to the full time remaining until SelfDestructTime, for example 4 s
            // left gives 4 of 4.
            CreateCooldownBar();
            CooldownBar.gameObject.SetActive( true );
            float seconds = (float)(Unit.SelfDestructTime - Unit.mSimulation.CurrentGameTime).TotalSeconds;
            CooldownBar.RefreshData( seconds, seconds );
        }

        void UpdateCooldownBar( RTSBattleSim battleSim )
        {
            if( CooldownBar == null )
            {
                return;
            }

            // Turns a hidden bar back on once the battle is running; the spawner branch below may
            // hide it again this same frame.
            if ( !CooldownBar.gameObject.activeSelf && battleSim.IsBattleRunning)
                {CooldownBar.gameObject.SetActive( true );}

            // Priority order: self-destruct first, then spawner, then tower spell, so a
            // self-destructing spawner shows the countdown.
            if( Unit.IsSelfDestructing )
            {
                UpdateCooldownBarForSelfDestruction( battleSim );
            }
            else if ( Unit.HasUnitSpawner )
            {
                UpdateCooldownBarForUnitSpawner( battleSim );
            }
            else if (Unit.TowerDynamicSpell.IsNotNull)
            {
                UpdateCooldownBarForTowerSpell( battleSim );
            }
        }

        void UpdateCooldownBarForSelfDestruction( RTSBattleSim battleSim )
        {
            
            if( !battleSim.IsBattleRunning )
                { return; }
            // Once the unit has died by self-destruction the bar is hidden; until then it shows
            // the seconds left before SelfDestructTime.
            if ( Unit.IsDeadBySelfDestruction )
            {
                CooldownBar.gameObject.SetActive( false );
            }
            else
            {
                float seconds = (float)(Unit.SelfDestructTime - battleSim.CurrentGameTime).TotalSeconds;
                CooldownBar.UpdateValue( seconds, false );
            }

        }

        /// <summary>
        /// The bar is hidden while the spawner is inactive or the battle is not running. Its value
        /// is the limit minus the Seconds component of the time until the next spawn, so with a
        /// limit of 10 and 4 s left it shows 6. After the initial spawn delay the limit is the
        /// bar's previous limit; before it, the respawn cooldown.
        /// </summary>
        void UpdateCooldownBarForUnitSpawner( RTSBattleSim battleSim )
        {
            if(Unit.UnitSpawner.IsActive && battleSim.IsBattleRunning)
            {
                if(Unit.UnitSpawner.NextSpawnTime > battleSim.CurrentGameTime)
                {
                    if(battleSim.CurrentGameTime > Unit.UnitSpawner.InitialSpawnDelay)
                    {
                        CooldownBar.UpdateValue(CooldownBar.mPreviousLimit - (Unit.UnitSpawner.NextSpawnTime - battleSim.CurrentGameTime).Seconds, (float)Unit.UnitSpawner.RespawnCooldown.TotalSeconds, false );
                    }
                    else
                    {
                        CooldownBar.UpdateValue((float)Unit.UnitSpawner.RespawnCooldown.TotalSeconds -  (Unit.UnitSpawner.NextSpawnTime - battleSim.CurrentGameTime).Seconds, false );
                    }
                }
            }
            else
            {
                CooldownBar.gameObject.SetActive( false );
            }
        }

        void UpdateCooldownBarForTowerSpell(RTSBattleSim battleSim)
        {
            // Needs a valid last-attack time. A last-attack time of exactly 0 means the tower has
            // never fired; if the spell has an initial cast delay, the bar starts at
            // RecastCooldown − InitialCastDelay plus the time elapsed. Example: recast 10, delay
            // 4, 1 s elapsed shows 7. After that it shows seconds since the last attack.
            if ( battleSim.IsBattleRunning && Unit.mLastAttackTime.GameTimerIsValid())
            {
                var spell = Unit.TowerDynamicSpell.Spell;
                if ( Unit.mLastAttackTime.TotalSeconds == 0 && spell != null && spell.Ability.SpellUsage.InitialCastDelay.TotalSeconds > 0)
                {
                    // It's the first time that the spell tower has ever been queried. 
                    float timePassed = (battleSim.CurrentGameTime - Unit.mLastAttackTime).Seconds;
                    timePassed += (int)((float)(spell.Ability.SpellUsage.RecastCooldown.TotalSeconds) - (float)(spell.Ability.SpellUsage.InitialCastDelay.TotalSeconds));
                    CooldownBar.UpdateValue( timePassed, false );
                }
                else if ( Unit.mLastAttackTime.TotalSeconds > 0)
                {
                    CooldownBar.UpdateValue( (battleSim.CurrentGameTime - Unit.mLastAttackTime).Seconds, false );
                }
            }
        }

        public void HandleSimMovement( UnitMovementData movement )
        {
            // The grid position plus half the footprint gives the footprint centre. An Altitude
            // other than −1 replaces the ground height, and the speed is scaled from simulation
            // units to world units for Update's MoveTowards.
            Vector3 newObjPosition = BaseModeUX.TerrainVisual.GridToLocalPosition( movement.NewPosition.ToVector2() + ProtoUnit.Footprint.ToVector2() * 0.5f );
            if (ProtoUnitUx.Altitude != FixedPointNumber.NegativeOne )
            {
                newObjPosition.y = ProtoUnitUx.Altitude.ToFloat();
            }
            mSimMovePosition = newObjPosition;
            mSimMoveSpeed = movement.Speed.ToFloat() * BaseModeUX.TerrainVisual.SimUnitsToWorldUnitsScale1D;
            mSimMoving = true;
            // While the path continues, the unit faces its next point; when the path finishes, is
            // cancelled or is re-routed to a moving target, it keeps its current heading.
            if ( !movement.FinishedPath && !movement.CanceledMovement && !movement.UpdatedPathToMovingTarget )
            {
                mDesiredOrientation = Quaternion.LookRotation(newObjPosition - Visual.gameObject.transform.localPosition, Vector3.up);
            } else {
                mDesiredOrientation = Visual.transform.rotation;
            }
        }
      
        public void HandleSimUnitSelfDestructEvent( UnitSelfDestructEvent e )
        {
            if ( e.IsStart )
            {
                SetupCooldownBarForSelfDestruct();
            }
        }

        /// <summary>
        /// Only the spell-protection property is handled, and it drives the Shielded animator bool.
        /// If the event says neither true nor false, the bool is left as it is.
        /// </summary>
        public void HandleSimUnitPropertyChangedEvent( UnitPropertyChangedEvent e )
        {
            switch ( e.Property )
            {
                case UnitSetPropertyType.IsProtectedFromSpellsByAbilityCaster:
                {
                    if ( e.PropertyIsTrue )
                    {
                        SetAnimBool( cAnimIdShielded, true );
                    }
                    else if ( e.PropertyIsFalse )
                    {
                        SetAnimBool( cAnimIdShielded, false );
                    }
                }
                break;

                default:
                    break;
            }

        }

        public void Attack( AttackEvent e, RTSBattleObjectUX targetUXObj)
        {
            // A null attacker or a non-battle mode ends the call quietly; a missing ability proto
            // or ability UX is reported with an assert and then ignored.
            if ( e.Attacker.IsNull || ParentBattleUX == null)
            {
                return;
            }

            var ability = e.Attacker.Ability;
            var abilityProto = ability != null ? ability.Proto : null;

            if ( abilityProto == null )
            {
                BFDebug.Assert( "Trying to play an Attack on {0} with a null instigator ability. count={1}", this, Unit.Abilities.Count );
                return;
            }

            var abilityUx = (ProtoAbilityUx)abilityProto.UxId.Proto;

            if ( abilityUx == null )
            {
                BFDebug.Assert("Trying to play an invalid ability ({0}) on {1}. count={2}", abilityProto.Name, this, Unit.Abilities.Count);
                return;
            }
            
            // Try to load damage range indicator for effect
            DamageValueGrading estimatedDmgGrade = e.EstimatedDamagePercentage.Grade; 
            // −1 means no area indicator. Otherwise the root effect's radius is converted from
            // simulation to world units and passed to effects.
            float mainEffectRadius = -1.0f;
            if ( ability != null )
            {
                var baseEffect = ability.RootEffect;
                if ( baseEffect != null && baseEffect.Radius > FixedPointNumber.Zero )
                {
                    mainEffectRadius = baseEffect.Radius.ToFloat();
                    mainEffectRadius *= ParentBattleUX.TerrainVisual.Grid.SimUnitsToWorldUnitsScale1D;
                }
            }

            TimeSpan currentTime = ParentBattleUX.mSimulation.CurrentGameTime;

            // Stores the hit time, instigator and target id for SpawnProjectile and SpawnGroundFX,
            // which read them later instead of taking the attack event.
            mProjectileHitTime = e.BulletHitTime;
            LastAttackInstigator = e.Attacker;
            LastAttackTarget = targetUXObj.SimID;

            if (CanPlayAnims)
            {
                String newState = "attack_01";
                PlayAnim( newState, true, true, true );
            }
            
            if ( AnimatorIsActiveAndEnabled )
            {
                var abilityAttackAnimStateList = abilityUx.AnimStates;

                // Explicit anim states win. Without them, a random trigger from the UX list is
                // fired, and an empty entry falls back to "AttackSpecial". The damage grade then
                // adds one more trigger if the controller has it.
                if ( abilityAttackAnimStateList.Count > 0 )
                {
                    String selectedAnim = abilityAttackAnimStateList[UnityEngine.Random.Range( 0, abilityAttackAnimStateList.Count )];
                    SetAnimState( selectedAnim, 0.0f );
                }
                else
                {
                    // Without anim states, a random attack variation is picked from the anim triggers.
                    var abilityAttackAnimTriggerList = abilityUx.AnimTrigger;

                    if ( abilityAttackAnimTriggerList.Count > 0 )
                    {
                        String selectedAnim = abilityAttackAnimTriggerList[UnityEngine.Random.Range( 0, abilityAttackAnimTriggerList.Count )];
                        if ( String.IsNullOrEmpty(selectedAnim) )
                        {
                            selectedAnim = "AttackSpecial";
                        }
                        SetAnimTrigger( selectedAnim );
                    }
                }

                switch ( estimatedDmgGrade )
                {
                    case DamageValueGrading.Good:
                    {
                        if ( AnimatorHasAttackPlus)
                        {
                            SetAnimTrigger( cAnimIdAttackPlus );
                        }
                    }
                    break;

                    case DamageValueGrading.Normal:
                    {
                        if ( AnimatorHasAttackNormal)
                        {
                            SetAnimTrigger( cAnimIdAttackNormal );
                        }
                    }
                    break;

                    case DamageValueGrading.Bad:
                    {
                        if ( AnimatorHasAttackMinus)
                        {
                            SetAnimTrigger( cAnimIdAttackMinus );
                        }
                    }
                    break;
                }
            }

            if(ProtoSoundSet != null)
            {
                BFAudioManager.PlayCompositeSound( ProtoSoundSet.AttackInstant, Visual.transform, false );
            }

            Vector3 endPoint = targetUXObj.GetVisualPosition();

            // The hot spot is chosen only when the target changes: the closest one for melee (zero
            // projectile speed), a random one for ranged attacks. It is cached only when non-zero,
            // so a failed lookup is tried again on the next attack.
            if( mCachedTarget != targetUXObj )
            {
                HotSpotHeight heightToUse = HotSpotHeight.Any;
                if( ProtoUnitUx != null)
                {
                    heightToUse = ProtoUnitUx.TargetHotSpot;
                }

                Vector3 hotSpotIn_this_LocalSpace = Vector3.zero;
                
                if(abilityProto.ProjectileSpeed.IsZero)
                {
                    hotSpotIn_this_LocalSpace =  targetUXObj.GetClosestLocalHotSpot( heightToUse, Visual.transform );
                }
                else
                {
                    hotSpotIn_this_LocalSpace =  targetUXObj.GetLocalRandomHotSpot( heightToUse, Visual.transform );
                }
                
                if( hotSpotIn_this_LocalSpace != Vector3.zero )
                {
                    mCachedTarget = targetUXObj;
                    mCachedTargetHotSpotLocalPosition = hotSpotIn_this_LocalSpace;
                }
            }
            
            float fxdelay = (float) (( e.BulletHitTime - currentTime ).TotalSeconds);
            // The effect delay is the time until the simulated hit, clamped at 0 so a hit that is
            // already due plays at once.
            fxdelay = Math.Max( 0, fxdelay );

            // Only play sountFx here for melee. For bullet-base attack, we will play sound fx right after projectile is spawned.
            if( abilityProto.ProjectileSpeed.IsZero )
            {
                // Melee sound is delayed to the hit time and skipped if the sim object is gone by
                // then; ranged attacks leave sound to projectile spawning.
                if( !string.IsNullOrEmpty( abilityUx.SoundFx ) )
                {
                    ParentBattleUX.mTimers.DelayedCall( fxdelay, ( UXTimer t) =>
                                {
                                    if( SimObject == null )
                                    {
                                        return;
                                    }
                                    BFAudioManager.PlayCompositeSound( abilityUx.SoundFx, Visual.transform);
                                });
                }
            }

            string groundFxName = abilityUx.GetGroundEffect( estimatedDmgGrade );

            // Ground effects play only for melee. They use the cached hot spot converted to grid
            // space, or the target's position at height 0; abilities centred on the source use the
            // attacker's own position instead.
            if ( !string.IsNullOrEmpty( groundFxName ) && abilityProto.ProjectileSpeed.IsZero )
            {
                Vector3 pos;
                if( mCachedTarget == targetUXObj && mCachedTargetHotSpotLocalPosition != Vector3.zero)
                {
                    pos = mCachedTarget.Visual.transform.TransformPoint( mCachedTargetHotSpotLocalPosition );
                    pos = ParentBattleUX.TerrainVisual.WorldToGridPosition(pos);
                }
                else
                {
                    pos = ParentBattleUX.TerrainVisual.WorldToGridPosition(endPoint);
                    pos.y = 0;
                }

                if (abilityProto != null && abilityProto.CenterAroundSource)
                {
                    pos = ParentBattleUX.TerrainVisual.WorldToGridPosition(GetVisualPosition());
                    pos.y = 0;
                }

                ParentBattleUX.mTimers.DelayedCall(fxdelay, (UXTimer t) =>
                {
                    if (SimObject == null || ParentBattleUX == null || ParentBattleUX.TerrainVisual == null)
                    {
                        return;
                    }
                    ParentBattleUX.PlayEffectInWorld(groundFxName, String.Empty, pos, mainEffectRadius);
                });
            }

            if( abilityProto.ProjectileSpeed.IsZero )
            {
                // Building melee damage effects are placed at the cached hot spot, or at the
                // attacker's position clamped into the target's footprint box. Example: a target
                // at x = 10 with footprint 4 gives [8, 12], and an attacker at x = 5 is placed at
                // 8.
                if( targetUXObj.ProtoBuildingUx != null && targetUXObj.ProtoBuildingUx.MeleeDamageFx != null )
                {
                    String meleeDamageFxName  = targetUXObj.ProtoBuildingUx.MeleeDamageFx;
                    Vector3 pos = Visual.transform.localPosition;
                    if( mCachedTargetHotSpotLocalPosition != Vector3.zero )
                    {
                        if( mCachedTarget != null && mCachedTarget.Visual != null )
                        {
                            pos = mCachedTarget.Visual.transform.TransformPoint(mCachedTargetHotSpotLocalPosition);
                            pos = ParentBattleUX.TerrainVisual.WorldToGridPosition(pos);
                        }
                    }
                    else
                    {
                        float xMin = targetUXObj.Visual.transform.localPosition.x - targetUXObj.Footprint.x * 0.5f;
                        float xMax = targetUXObj.Visual.transform.localPosition.x + targetUXObj.Footprint.x * 0.5f;
                        float zMin = targetUXObj.Visual.transform.localPosition.z - targetUXObj.Footprint.y * 0.5f;
                        float zMax = targetUXObj.Visual.transform.localPosition.z + targetUXObj.Footprint.y * 0.5f;
                        if (pos.x < xMin)
                        {
                            pos.x = xMin;
                        }
                        else if (pos.x > xMax)
                        {
                            pos.x = xMax;
                        }
                        if (pos.z < zMin)
                        {
                            pos.z = zMin;
                        }
                        else if (pos.z > zMax)
                        {
                            pos.z = zMax;
                        }
                    }
                    ParentBattleUX.mTimers.DelayedCall( fxdelay, ( UXTimer t) =>
                                {
                                    if( SimObject == null || ParentBattleUX == null || ParentBattleUX.TerrainVisual == null )
                                    { return; }
                                    if( targetUXObj == null || targetUXObj.Visual == null )
                                        {   return; }
                                    // The target decides at hit time whether another effect may
                                    // play, which caps melee damage effects on it to five per
                                    // second.
                                    if( targetUXObj.DamageEffectAdded() == true )
                                    {
                                        ParentBattleUX.PlayEffectInWorld( meleeDamageFxName, String.Empty, pos, mainEffectRadius );
                                    }
                                });
                }
            }

            // Are we a spell tower shooting this spell?.
            if (Unit.TowerDynamicSpell.IsNotNull)
            {
                // Spell towers also play a cast effect at launch point 0 when their ability UX
                // defines one.
                if (!String.IsNullOrEmpty(abilityUx.SpellTowerCastFx))
                {
                    String attachPoint = abilityUx.GetProjectileLaunchPoint(0);
                    ParentBattleUX.PlayEffectOnAttachPoint(abilityUx.SpellTowerCastFx, string.Empty, Visual.gameObject, attachPoint, Vector3.zero, Quaternion.identity, mainEffectRadius);
                }
            }

            // Projectiles are spawned here only for abilities without a projectile animation, and
            // for spell towers, which use the tower projectile effect. The delay runs to the
            // simulated launch time, and a gatehouse may swap in its launch point closest to the
            // end point.
            if ( abilityUx.NoProjectileAnim || Unit.TowerDynamicSpell.IsNotNull  )
            {
                string projectileName = (Unit.TowerDynamicSpell.IsNotNull) ? abilityUx.SpellTowerProjectileFx : abilityUx.ProjectileFx;
                if ( !string.IsNullOrEmpty( projectileName ) )
                {
                    float fxDelay = (float)( (e.BulletLaunchTime - currentTime).TotalSeconds );
                    bool fromSpellTower = Unit.TowerDynamicSpell.IsNotNull;

                    ParentBattleUX.mTimers.DelayedCall( fxDelay, ( UXTimer t ) =>
                    {
                        if( SimObject == null )
                            { return; }

                        String attachPoint = abilityUx.GetProjectileLaunchPoint( 0 );
                        RTSBattleModeUX.SpawnProjectileParams o = new RTSBattleModeUX.SpawnProjectileParams
                        {
                            PrefabName = projectileName,
                            AttachName = attachPoint,
                            ArcHeight = abilityUx.ProjectileArc,
                            DamageGrade = estimatedDmgGrade,
                            FromSpellTower = fromSpellTower,
                            TrackTarget = abilityUx.ProjectileTrackTarget
                        };

                        if (Unit.IsGatehouse)
                        {
                            GatehouseUX gatehouse = Visual.gameObject.GetComponent<GatehouseUX>();
                            if (gatehouse != null)
                            {
                                o.AttachGO = gatehouse.GetClosestLaunchPoint(endPoint);
                            }
                        }

                        ParentBattleUX.SpawnProjectile(
                            e.Attacker,
                            targetUXObj.Visual.gameObject,
                            endPoint,
                            e.BulletHitTime,
                            o
                        );

                    } );
                }
            }
        }

        /// <summary>
        /// Spawns projectile number projectileNumber for the attack stored by Attack. It quietly
        /// returns if that attack's target UX, ability proto or projectile effect is missing.
        /// </summary>
        public void SpawnProjectile( int projectileNumber )
        {
            if ( ParentBattleUX == null || Unit == null )
            {
                return;
            }

            RTSBattleObjectUX target = ParentBattleUX.GetUnitByInstanceID(LastAttackTarget);
            if ( target == null )
            {
                return;
            }

            ProtoAbility proto = null;
            if ( LastAttackInstigator.Ability != null )
            {
                proto = LastAttackInstigator.Ability.Proto;
            }
            if ( proto == null )
            {
                return;
            }

            ProtoAbilityUx al = proto.UxId.Proto as ProtoAbilityUx;
            String projectileName = al.ProjectileFx;
            if( String.IsNullOrEmpty( projectileName ) )
            {
                return;
            }

            GameObject targetVisualGO = target.Visual.gameObject;
            Vector3 endPoint;
            // Ground-targeted abilities aim at the unit's ground target with no target object.
            // Otherwise a cached hot spot on the same target gives a fixed end point, and the
            // target object is dropped from the call.
            if( proto.TargetGround )
            {
                targetVisualGO = null;
                target = null;
                endPoint = ParentBattleUX.TerrainVisual.GridToWorldPosition( Unit.TargetGroundPosition.x.ToFloat(), Unit.TargetGroundPosition.y.ToFloat() );
            }
            else
            {
                endPoint = target.GetVisualPosition();
                if( target != null && mCachedTarget == target )
                {
                    if( mCachedTargetHotSpotLocalPosition != Vector3.zero)
                    {
                        targetVisualGO = null;
                        endPoint = mCachedTarget.Visual.transform.TransformPoint(mCachedTargetHotSpotLocalPosition);
                    }
                }
            }

            // Note that , we do a lazy deal by incrementing hitDelay proj-number-times.
            TimeSpan projHitTime = mProjectileHitTime;
            // Each projectile hits later than the first by HitDelay × projectileNumber: with a 100
            // ms delay, projectile 2 lands 200 ms after the stored hit time.
            RTSDamageUnitEffect e = LastAttackInstigator.AbilityEffect as RTSDamageUnitEffect;
            if ( e != null )
            {
                TimeSpan timeSpanToAdd = new TimeSpan( e.HitDelay.Ticks * projectileNumber );
                projHitTime += timeSpanToAdd;
            }
            
            String attachPoint = al.GetProjectileLaunchPoint(projectileNumber);
            RTSBattleModeUX.SpawnProjectileParams o = new RTSBattleModeUX.SpawnProjectileParams
            {
                PrefabName = projectileName,
                AttachName = attachPoint,
                ArcHeight = al.ProjectileArc,
                TrackTarget = al.ProjectileTrackTarget,
            };

            ParentBattleUX.SpawnProjectile( LastAttackInstigator, targetVisualGO,
                                        endPoint, projHitTime, o );
        }

        /// <summary>
        /// Same target resolution as SpawnProjectile, but it uses the unit's current target, or
        /// itself if it has none, and spawns the ability's projectile effect as a ground effect.
        /// </summary>
        public void SpawnGroundFX( int projectileNumber )
        {
            if ( ParentBattleUX == null || Unit == null )
            {
                return;
            }

            if ( LastAttackInstigator.Ability == null )
            {
                return;
            }

            ProtoAbility proto = LastAttackInstigator.Ability.Proto;
            if ( proto == null )
            {
                return;
            }

            ProtoAbilityUx al = LastAttackInstigator.ProtoAbilityUx;
            String projectileName = al.ProjectileFx;
            if( String.IsNullOrEmpty( projectileName ) )
            {
                return;
            }

            RTSBattleObjectUX target;
            if ( Unit.Target != null)
            {
                target = ParentBattleUX.GetUnitByInstanceID(Unit.Target.InstanceID);
            } else {
                target = ParentBattleUX.GetUnitByInstanceID(Unit.InstanceID);
            }
            GameObject targetVisualGO = target.Visual.gameObject;
            Vector3 endPoint;
            if( proto.TargetGround )
            {
                targetVisualGO = null;
                target = null;
                endPoint = ParentBattleUX.TerrainVisual.GridToWorldPosition( Unit.TargetGroundPosition.x.ToFloat(), Unit.TargetGroundPosition.y.ToFloat() );
            }
            else
            {
                endPoint = target.GetVisualPosition();
                if( target != null && mCachedTarget == target )
                {
                    if( mCachedTargetHotSpotLocalPosition != Vector3.zero)
                    {
                        targetVisualGO = null;
                        endPoint = mCachedTarget.Visual.transform.TransformPoint(mCachedTargetHotSpotLocalPosition);
                    }
                }
            }

            ParentBattleUX.SpawnGroundFX( LastAttackInstigator, targetVisualGO, endPoint, projectileName );
        }

        protected override void UpdateDamageStage()
        {
            base.UpdateDamageStage();

            if ( Unit == null || Unit.ProtoUnit == null)
            {
                return;
            }

            // Damage stages apply only to buildings.
            if ( !Unit.IsBuilding )
            {
                return;
            }

            // Full hitpoints give 0 and zero hitpoints give 3. Otherwise the integer percentage
            // lost is divided by 33: max 1000 with 600 left is 40% lost, giving 1; with 300 left,
            // 70 gives 2. Integer division means 1 of 1000 left counts as 100% lost, giving 3.
            int maxStages = 3; //basic bands
            int newStage = 0;

            FixedPointNumber maxHitpoints = Unit.MaxHP;
            if ( Unit.Hitpoints == maxHitpoints)
            {
                newStage = 0;
            } 
            else if (Unit.Hitpoints == FixedPointNumber.Zero)
            {
                newStage = maxStages;
            }
            else if (maxHitpoints > FixedPointNumber.Zero)
            {
                int percentage = 100 - 100 * Unit.Hitpoints.ToInt() / maxHitpoints.ToInt();
                newStage = percentage / (100 / maxStages);
            }

            // Work happens only when the stage changes. Leaving stage 0 starts the panic sound,
            // stages 1 and 2 each add another set of fire effects when entered, and stage 3 stops
            // the panic sound. Entering stage 0 starts or stops nothing.
            if ( newStage != DamageStage)
            {
                if(DamageStage == 0 && newStage != 0 )
                {
                    PlayPanicSound();
                }
                DamageStage = newStage;
                switch ( DamageStage)
                {
                    case 0:
                    break;

                    case 1:
                        PlayFireFx( "FX/Prefabs/Buildings/FX_Build_Flame_01" );
                    break;

                    case 2:
                        PlayFireFx( "FX/Prefabs/Buildings/FX_Build_Flame_02" );
                    break;

                    case 3:
                        StopPanicSound( );
                    break;
                }
            }

        }

        private void PlayFireFx(string firePrefabName)
        {
            // One fire effect is spawned at each FX hot spot and parented to it, so it follows the
            // visual. The looping fire sound starts only once and is stopped by PlayDeath for
            // buildings.
            var nodeList = FxHotSpots;
            if (nodeList == null)
            {
                return;
            }

            BuilderTerrain grid = ParentBattleUX.TerrainVisual;

            foreach (var node in nodeList)
            {
                Vector3 pos = grid.WorldToGridPosition(node.transform.position);
                var go = ParentBattleUX.PlayEffectInWorld( firePrefabName, String.Empty, pos );

                go.transform.parent = node.transform;
            }

            if (mFireAudio == null)
            {
                mFireAudio = BFAudioManager.PlaySound("impact_fire_loop", Visual.gameObject.transform);
            }
        }

        public void PlayFx(string path, string attachNode, Vector3 offset)
        {
            // A path counts as already playing if any live tracked effect's name contains it, so a
            // path that is a substring of another effect's name is treated as a duplicate too.
            for (int iter = 0; iter < mActiveFx.Count; ++iter)
            {
                if ( mActiveFx[iter] != null && mActiveFx[iter].name.Contains(path) )
                {
                    return;
                }
            }
            var go = ParentBattleUX.PlayEffectOnAttachPoint(path, String.Empty, Visual.gameObject, attachNode, offset, Quaternion.identity);
            if ( go != null )
            {
                mActiveFx.Add(go);
            }
        }

        /// <summary>
        /// Only stops particle emission; the objects stay in mActiveFx, so a later PlayFx with the
        /// same path is skipped while they still exist.
        /// </summary>
        public void EndFx(string path)
        {   
            foreach (var feff in mActiveFx)
            {
                if (feff != null && feff.name.Contains(path))
                {
                    var pss = feff.GetComponentsInChildren<ParticleSystem>();
                    foreach(var ps in pss)
                    {
                        ps.Stop();
                    }
                }
            }
        }

        public void PlayShowFirstTargetEffect( UnitAIStateChangeEvent e )
        {
            if ( HasShownFirstTargetEffect )
            {
                return;
            }

            // The latch is set first. With no target it is cleared again, so a later call can run
            // again.
            HasShownFirstTargetEffect = true;

            RTSBattleObject targ = Unit.Target;
            if ( targ == null )
            {
                if ( Unit.AIState != RTSBattleObject.AIStateType.MovingToTarget || Unit.AIState != RTSBattleObject.AIStateType.Attacking )
                {
                    HasShownFirstTargetEffect = false;
                }
                return;
            }

        }

        public void PlaySummonEffects()
        {
            //Drop effect
            if ( ProtoUnitUx == null )
            {
                return;
            }
        
            if( ProtoUnitUx.Sounds != null )
            {
                BFAudioManager.PlayCompositeSound(ProtoUnitUx.Sounds.Deploy);
            }

            // The summon effect is placed at the unit's simulation position.
            if (!String.IsNullOrEmpty(ProtoUnitUx.SummonFx))
            {
                BattleModeUX.PlayEffectInWorld(ProtoUnitUx.SummonFx, String.Empty, Unit.Position);
            }
        }

        public void PlayDeath( bool byLightning = false, bool byStone = false )
        {
            // Lightning and stone deaths are used only if the controller has that trigger;
            // otherwise the generic Death trigger is used. Choosing stone also sets KilledByStone,
            // which keeps fade-out suppressed.
            int deathAnimHash;
            if (byLightning && HasAnimParameter(cAnimIdLightningDeath))
            {
                deathAnimHash = RTSBattleObjectUX.cAnimIdLightningDeath;
            }
            else if (byStone && HasAnimParameter(cAnimIdStoneDeath) )
            {
                KilledByStone = true;
                deathAnimHash = RTSBattleObjectUX.cAnimIdStoneDeath;
            }
            else
            {
                deathAnimHash = RTSBattleObjectUX.cAnimIdDeath;
            }

            ShowSelectionPip( false );

            // The legacy clip path and the animator path each set a 5-second deadline for
            // requesting cleanup; when both run, the later assignment wins.
            if ( CanPlayAnims && mMeshAnim.GetClip( "death_01" ) != null )
            {
                PlayAnim("death_01",true,true);

                mDeathCleanupTime = Time.time + 5.0f; // Disappear death in 5 seconds.
            }

            if( !Anvil.Anvil.BuilderSim.QuestManager.IsFTUEComplete )
            {
                BaseModeUX.QuestManager.FireEvent( new EventDescription( "unitKilled", ProtoUnit.Name, string.Empty, string.Empty ) );
            }

            if ( AnimatorIsActiveAndEnabled )
            {
                // If this object holds a synced partner (partner set, no sync object of its own),
                // it releases the partner, starts the partner's throw knockback for the time left
                // until PendingThrowEndTime, and fires its own death trigger 0.25 s later. A
                // knocked-back object gets no death trigger here.
                if ( AnimSyncPartner != null && AnimSyncGO == null )
                {
                    AnimSyncPartner.AnimSyncPartner = null;
                    AnimSyncPartner.AnimSyncGO = null;
                    AnimSyncPartner.StartKnockback( AnimSyncPartner.PendingThrowEndTime - BaseModeUX.mSimulation.CurrentGameTime, isThrow: true ); // start the throw 
                    AnimSyncPartner = null;
                    ParentBattleUX.mTimers.DelayedCall( 0.25f, ( UXTimer f ) => { SetAnimTrigger( deathAnimHash ); } );
                }
                else if ( KnockbackState == KnockbackStateEnum.None )
                {
                    SetAnimTrigger( deathAnimHash );
                }

                if ( AnimatorHasDead )
                {
                    SetAnimBool( cAnimIdDead, true );
                }

                mDeathCleanupTime = Time.time + 5.0f; // Disappear death animation in 5 seconds.
            }

            // Buildings stop their fire loop and get CleanUp directly after 5 seconds; this timer
            // does not check DoSuppressFadeOut. The building is recorded as the last destroyed.
            if (IsBuilding)
            {
                if (mFireAudio != null)
                {
                    BFAudioManager.StopSound(mFireAudio);
                    mFireAudio = null;
                }

                BaseModeUX.mTimers.DelayedCall(5.0f, (UXTimer t) =>
                    CleanUp());

                BattleModeUX.LastBuildingDestroyed = SimID;
            }

            if(ProtoSoundSet != null)
            {
                BFAudioManager.PlayCompositeSound(ProtoSoundSet.Death, Visual.gameObject.transform.position);
            }
        }

        /// <summary>
        /// Simulation hit time of the last attack; invalid until Attack sets it, and
        /// SpawnProjectile uses it as the base for staggered hits.
        /// </summary>
        TimeSpan mProjectileHitTime = RTSSimulation.cInvalidGameTime;
        /// <summary>
        /// Game times of the last five melee damage effects on this object. A slot is free once
        /// more than mDamageEffectTimeLimit has passed since its time; slots start at zero, so none
        /// is free until game time passes one second.
        /// </summary>
        TimeSpan[] mLastDamageEffects = new TimeSpan[5];
        TimeSpan mDamageEffectTimeLimit = TimeSpan.FromMilliseconds(1000);

        public bool DamageEffectAdded()
        {
            // Claims the first free slot by stamping it with the current game time and returns
            // true; returns false when all five were used within the last second.
            int freeSlot = GetFreeDamageEffectIndex();
            if (freeSlot >= 0)
            {
                mLastDamageEffects[freeSlot] = ParentBattleUX.mBattleSim.CurrentGameTime;
                return true;
            }
            return false;
        }

        private int GetFreeDamageEffectIndex()
        {
            for (int i = 0; i < mLastDamageEffects.Length; i++)
            {
                if (ParentBattleUX.mBattleSim.CurrentGameTime - mLastDamageEffects[i] > mDamageEffectTimeLimit )
                {
                    return i;
                }
            }
            return -1;
        }

        public override void CleanUp()
        {
            // The flag is cleared first, so a requested cleanup is not repeated. Effects are only
            // stopped, while rubble and the selection pip are destroyed. Nulling ParentBattleUX
            // and Unit makes Update return early from then on.
            ShouldRunCleanUp = false;
            base.CleanUp();
            foreach (var activefx in mActiveFx)
            {
                if (activefx != null)
                {
                    var pss = activefx.GetComponentsInChildren<ParticleSystem>();
                    foreach (var ps in pss)
                    {
                        ps.Stop();
                    }
                }
            }
            mActiveFx.Clear();

            foreach ( var go in mRubbleList )
            {
                GameObject.Destroy( go );
            }
            mRubbleList.Clear();

            ShowSelectionPip( false );
            if ( mSelectionPip != null )
            {
                GameObject.Destroy( mSelectionPip.gameObject );
                mSelectionPip = null;
            }

            ParentBattleUX = null;
            Unit = null;
        }

        /// <summary>
        /// Written by Attack and read by SpawnProjectile and SpawnGroundFX; the target is an
        /// instance id, −1 until the first attack.
        /// </summary>
        public BattleEventInstigatorData LastAttackInstigator = BattleEventInstigatorData.Null;
        public int LastAttackTarget = -1;
        /// <summary>
        /// Every object in this list is destroyed by CleanUp, which then empties it.
        /// </summary>
        private List<GameObject> mRubbleList = new List<GameObject>();
    }
}
