/*
 * Holds the presentation side of one placeable object, a building or a unit, on the RTS terrain,
 * tied to a simulation object and a scene visual. Assigning Proto resolves the building and unit
 * protos, their UX protos and the sound set, and SetVisual, InitializeAnimator and
 * InitializeHotSpots then attach the blob shadow, the animation path and the hit points read from
 * the visual's hierarchy. Grid and visual positions are converted back and forth through the
 * mode's terrain, with the footprint centring the object on its cells. Each frame, Update drives
 * looping audio, which fades with the object's distance outside the camera viewport. Animation
 * goes either through an Animator state machine or through a legacy Animation component, never
 * both.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX;
using EVVONEX.Util;

namespace EVVONEX.UX.RTS
{
    public abstract class RTSBaseObjectUX
    {
        /// <summary>
        /// Hash of the animator parameter named "Electric", shared by every instance and used both
        /// for the parameter check and for resetting the bool when battle emulation stops.
        /// </summary>
        public static readonly int cAnimIdElectricCharge = BFAnimatorUtils.StringToHash( "Electric" );
        
        public             RTSSimObject  SimObject;
        
        private GameObject mBlobShadow;
        /// <summary>
        /// Cached local position, returned by GetVisualPosition whenever no visual exists; it
        /// starts at (-1, -1, 0) until UpdateVisualPositionFromSimPosition first writes it.
        /// </summary>
        protected Vector3  mVisualPosition = new Vector3( -1.0f, -1.0f, 0.0f );
        public Vector3 VisualOffset = Vector3.zero;
        
        protected bool       mValidPos = false;
        protected bool       mMoving   = false;
        /// <summary>
        /// Cleared by every write to the Moving property, but not by SetGridPositionInternal, which
        /// writes mMoving directly.
        /// </summary>
        public    bool       mMovingPlacableCellsReady = false;
        /// <summary>
        /// Yaw in degrees, only ever 0 or 90; Rotate flips it and
        /// UpdateVisualPositionFromSimPosition applies it as the local Y rotation.
        /// </summary>
        protected float      mRotation = 0.0f;
        protected GameObject mBulletAnchor;
        protected Animation  mMeshAnim;
        /// <summary>
        /// Name of the legacy clip that PlayAnim last started; CancelWaitForAnim3D builds the
        /// companion "_events" track name from it.
        /// </summary>
        protected string     mMeshCurrentAnimName = null;
        /// <summary>
        /// When true, PlayAnim ignores requests for other clips until the current one stops or a
        /// caller passes _force.
        /// </summary>
        protected bool       mPlayAnimUntilComplete = false;
        protected bool       mAnimPlaying = false;
        /// <summary>
        /// Seconds left in a rotation block; Update counts it down by the frame time and clamps it
        /// at zero.
        /// </summary>
        public    float      RotationBlockTime = 0.0f;
        public    float      RotationTurnBeginTime = 0.0f;
        public    float      RotationTurnBeginHeading = 0.0f;
        
        // Spoooooooky hack for bonus and curse usage of sim objects
        public bool DontDeleteGameObjectOnCleanup;

        /// <summary>
        /// Each value is a bit index into mAnimParamFlags, so supporting a new animator parameter
        /// means adding a value here, a property that reads its bit, and a check in
        /// InitializeAnimatorParameterChecks.
        /// </summary>
        private enum AnimParamFlags
            : int
        {
            HasElectricCharge,
        }

        /// <summary>
        /// Caches which optional animator parameters exist, so callers can test a bit instead of
        /// querying the animator each time.
        /// </summary>
        private BitVector64 mAnimParamFlags = new BitVector64();

        // Add as animator params are needed.
        public bool AnimatorHasElectricCharge
        {
            get { return mAnimParamFlags[ (int)AnimParamFlags.HasElectricCharge ]; }
            private set { mAnimParamFlags[ (int)AnimParamFlags.HasElectricCharge ] = value; }
        }

        /// <summary>
        /// Runs only from InitializeAnimator, and only once the animator reports itself
        /// initialized. HasAnimParameter returns false for an inactive or disabled animator, so an
        /// object set up while hidden keeps the flag false.
        /// </summary>
        protected virtual void InitializeAnimatorParameterChecks()
        {
            AnimatorHasElectricCharge = HasAnimParameter( cAnimIdElectricCharge );
        }

        private Animator mAnimator = null;

        public BFAnimStart.ParamData AnimStartParams;

        // try to use as little as possible
        public bool HasAnimator { get { return mAnimator != null; } }

        public Animator Animator_OnlyUseIfYouKnowWhatYoureDoing { get { return mAnimator; } }

        public bool AnimatorIsActiveAndEnabled
        {
            get { return mAnimator != null && mAnimator.isActiveAndEnabled; }
        }

        public RTSBaseModeUX BaseModeUX { get; private set; }

        /// <summary>
        /// Null unless the current mode object is a build mode.
        /// </summary>
        public RTSBuildModeUX BuildModeUX { get { return BaseModeUX as RTSBuildModeUX; } }

        /// <summary>
        /// Null unless the current mode object is a battle mode.
        /// </summary>
        public RTSBattleModeUX BattleModeUX { get { return BaseModeUX as RTSBattleModeUX; } }

        public GameObject BlobShadow { get { return mBlobShadow; } }

        /// <summary>
        /// Writing this flag also marks the placeable cells for the move as not ready, so they have
        /// to be rebuilt for the new move state.
        /// </summary>
        public bool Moving
        {
            set
            {
                mMoving                   = value;
                mMovingPlacableCellsReady = false; 
            }
            get { return mMoving; }
        }

        /// <summary>
        /// Cell size taken from the proto; it keeps its last value when Proto is set to null.
        /// </summary>
        public Vec2i16 Footprint { get; private set; }

        private ProtoPlaceable mProto = null;

        /// <summary>
        /// Setting the proto fans out into every derived proto field, and SimObject must already be
        /// assigned for the max-level UX to be picked. A building proto gives its own UX and its
        /// unit proto, and a unit proto gives its UX and its building proto, so both ProtoBuilding
        /// and ProtoUnit end up set either way. When neither applies, mProtoUX and ProtoSoundSet
        /// keep their earlier values.
        /// </summary>
        public ProtoPlaceable Proto
        {
            get { return mProto; }
            set
            {
                mProto = value;
                if ( Proto != null )
                {
                    Footprint = Proto.Footprint;
                }
                ProtoBuilding = value as ProtoBuilding;
                ProtoUnit = value as ProtoUnit;

                if ( ProtoBuilding != null )
                {
                    // Default look for the building; it is replaced below only when the sim
                    // object's card sits at its highest sublevel and the building proto names a
                    // separate max-level UX.
                    mProtoUX = (ProtoPlaceableUx)ProtoBuilding.UxId.Proto;

                    //check if we should use the max ux

                    if (SimObject != null)
                    {
                        // For example, a card whose maximum sublevel is 3 and whose current
                        // sublevel is 3 switches to UxIdForMaxLevel; at sublevel 2 it keeps UxId.
                        if (SimObject.RuntimeCardReference.GetMaxSubLevel() == SimObject.RuntimeCardReference.Sublevel )
                        {
                            if (SimObject.RuntimeCardReference.ProtoBuilding.UxIdForMaxLevel.IsNotNull)
                            {
                                mProtoUX = (ProtoPlaceableUx)ProtoBuilding.UxIdForMaxLevel.Proto;
                            }
                        }
                    }

                    // A building is also driven by a unit proto, which IsBuilding, IsUnit and
                    // SetDefaultParent read later.
                    ProtoUnit = (ProtoUnit)ProtoBuilding.UnitProtoId.Proto;
                }
                else if ( ProtoUnit != null )
                {
                    mProtoUX = (ProtoPlaceableUx)ProtoUnit.UxId.Proto;

                    //check if we should use the max ux
                    
                    if (SimObject != null)
                    {
                        if (SimObject.RuntimeCardReference.GetMaxSubLevel() == SimObject.RuntimeCardReference.Sublevel )
                        {
                            if (SimObject.RuntimeCardReference.ProtoUnit.UxIdForMaxLevel.IsNotNull)
                            {
                                mProtoUX = (ProtoPlaceableUx)ProtoUnit.UxIdForMaxLevel.Proto;
                            }
                        }
                    }
                    
                    // Mirrors the building branch: a unit proto also links to a building proto
                    // through BuildingProtoId.
                    ProtoBuilding = (ProtoBuilding)ProtoUnit.BuildingProtoId.Proto;
                }
                // At most one of these two casts succeeds, and it decides which UX's sound set is
                // used below.
                ProtoBuildingUx = mProtoUX as ProtoBuildingUx;
                ProtoUnitUx     = mProtoUX as ProtoUnitUx;

                if ( ProtoBuildingUx != null )
                {
                    ProtoSoundSet = ProtoBuildingUx.Sounds;
                }
                else if ( ProtoUnitUx != null )
                {
                    ProtoSoundSet = ProtoUnitUx.Sounds;
                }            
            }
        }

        public ProtoPlaceableUx    ProtoUx { get { return mProtoUX; } }
        protected ProtoPlaceableUx mProtoUX = null;

        /// <summary>
        /// True while a UX override object is present, meaning the object is drawn with a different
        /// look from its proto's.
        /// </summary>
        public bool                IsVisualChanged { get { return mProtoUxOverride != null; } }
        protected ProtoPlaceableUx mProtoUxOverride;

        public HealthIndicator HealthIndicator { get { return mHealthIndicator; } }
        protected HealthIndicator mHealthIndicator = null;
        
        public BuildingStarIndicator StarIndicator { get { return mStarIndicator; } }
        protected BuildingStarIndicator mStarIndicator = null;

        protected Color     mOriginalColor = Color.white;
        protected CooldownWidget CooldownBar;

        public ProtoBuilding  ProtoBuilding { private set; get; }
        public ProtoUnit      ProtoUnit     { private set; get; }

        public ProtoBuildingUx ProtoBuildingUx { private set; get; }
        public ProtoUnitUx     ProtoUnitUx     { private set; get; }

        public ProtoSoundSet ProtoSoundSet { get; set; }

        public RTSBaseObjectVisual Visual { get; protected set; }

        /// <summary>
        /// Bottom-left cell of the footprint; NegativeOne marks that no position has been set yet.
        /// </summary>
        protected Vec2i16 mGridPos = Vec2i16.NegativeOne;

        public GameObject RoadNode { private set; get; }
        
        public TimeSpan NextLootEffect { get; set; }
        private const float SOUND_FADE_SPEED = 1.0f;

        /// <summary>
        /// Returns -1 while no sim object is attached, as happens for objects created through
        /// Setup.
        /// </summary>
        public int SimID { get { return SimObject != null ? SimObject.InstanceID : -1; } }

        public override string ToString()
        {
            // Yields, for example, "Sim=#-1 Proto=... Type=..." for an object with no sim
            // attached.
            return string.Format( "Sim=#{0} Proto={1} Type={2}", SimID, Proto, GetType().Name );
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method and the evaluation of their
        /// arguments are removed from builds that do not define ENABLE_BF_LOG.
        /// </summary>
        [System.Diagnostics.Conditional( "ENABLE_BF_LOG" )]
        public void LogWarning( string format, params object[] args )
        {
            // Uses the visual's GameObject as the log context when there is one, so selecting the
            // message in the Unity console highlights the object.
            Object context = null;
            if ( Visual != null )
            {
                context = Visual.gameObject;
            }

            Debug.LogWarningFormat( context, format, args );
        }

        [System.Diagnostics.Conditional( "ENABLE_BF_LOG" )]
        public void LogError( string format, params object[] args )
        {
            Object context = null;
            if ( Visual != null )
            {
                context = Visual.gameObject;
            }

            Debug.LogErrorFormat( context, format, args );
        }
        
        /// <summary>
        /// Finds the UX object that owns an Animator. The Animator is expected on a direct child of
        /// the GameObject that carries RTSBaseObjectVisual; any other layout returns null.
        /// </summary>
        public static RTSBaseObjectUX GetFromAnimator( Animator anim )
        {
            if ( anim == null || anim.transform == null )
            {
                return null;
            }
            Transform parentTransform = anim.transform.parent;
            if ( parentTransform == null)
            {
                return null;
            }

            RTSBaseObjectVisual visual = parentTransform.GetComponent<RTSBaseObjectVisual>();
            if ( visual == null)
            {
                return null;
            }

            return visual.UXObject;
        }

        private HotSpotsData mHotSpotsData;

        /// <summary>
        /// Binds the object to a mode and a proto with no sim attached. SimObject is cleared before
        /// Proto is assigned, so the max-level UX check in the Proto setter is skipped here.
        /// </summary>
        public virtual void Setup( ProtoId protoId, bool isMaxLevel, RTSBaseModeUX baseMode, Action callback )
        {
            BaseModeUX = baseMode;

            SimObject = null;
            Proto = (ProtoPlaceable)protoId.Proto;
        }

        /// <summary>
        /// Tears the object down for reuse or disposal: the blob shadow, the visual, the health
        /// indicator and the cooldown bar are destroyed, and the mode and every proto reference are
        /// cleared. When DontDeleteGameObjectOnCleanup is set the visual GameObject stays in the
        /// scene, but this object still drops its reference to it.
        /// </summary>
        public virtual void CleanUp()
        {
            DestroyBlobShadow();

            if (Visual != null)
            {
                if ( !DontDeleteGameObjectOnCleanup )
                {
                    UnityEngine.Object.Destroy( Visual.gameObject );
                }
                Visual = null;
            }

            if ( mHealthIndicator != null )
            {
                UnityEngine.Object.Destroy( mHealthIndicator.gameObject );
                mHealthIndicator = null;
            }

            if ( CooldownBar != null )
            {
                UnityEngine.Object.Destroy( CooldownBar.gameObject );
                CooldownBar = null;
            }

            BaseModeUX = null;

            mProto         = null;
            mProtoUX       = null;
            ProtoBuilding  = null;
            ProtoBuildingUx = null;
            ProtoUnit      = null;
            ProtoUnitUx     = null;
            ProtoSoundSet  = null;

            RoadNode = null;
        }

        // Used for removing the blob shadow of armies loaded on a DE
        public void DestroyBlobShadow()
        {
            if ( mBlobShadow != null )
            {
                Object.Destroy( mBlobShadow );
                mBlobShadow = null;
            }
        }

        /// <summary>
        /// Replaces any 3D icon on the visual with a fresh instance of the asset, parented under
        /// the visual's "socket" child with its local transform kept. A null asset only raises an
        /// assert and leaves the current icon alone.
        /// </summary>
        public void SetupSpell3d( string assetName, GameObject asset )
        {
            if ( asset == null )
            {
                BFDebug.Assert( assetName + " failed to load" );
                return;
            }

            if ( Visual != null )
            {
                if ( Visual.Icon3d != null )
                {
                    GameObject.Destroy( Visual.Icon3d.gameObject );
                }
                Visual.Icon3d = GameObject.Instantiate( asset );
                // Passing false keeps the prefab's local position, rotation and scale relative to
                // the socket. If no "socket" child exists, Find returns null and the icon is
                // placed at the scene root.
                Visual.Icon3d.transform.SetParent( Visual.transform.Find( "socket" ), false );
            }
        }

        /// <summary>
        /// Wraps a spawned GameObject as this object's visual, adding RTSBaseObjectVisual when it
        /// is missing, and puts it on the "Buildings" or "Units" layer according to the proto type.
        /// </summary>
        public void InitializeVisual( GameObject go )
        {
            if ( go == null )
                return;

            RTSBaseObjectVisual visual = go.GetComponent<RTSBaseObjectVisual>();
            if ( visual == null )
            {
                visual = go.AddComponent<RTSBaseObjectVisual>();
            }

            SetVisual( visual );

            // HACK: Christ be merciful.
            // added fix for the pylons that are 2x2 and should just use the layer instead of the range mesh since it's box collider is sized for the 4x4 does it mean a restructure of prefabs?
            if ( Proto is ProtoBuilding )
            {
                go.layer = LayerMask.NameToLayer( "Buildings" );
            }
            else if ( Proto is ProtoUnit )
            {
                go.layer = LayerMask.NameToLayer( "Units" );
            }
        }

        /// <summary>
        /// Links the visual back to this object so that GetFromAnimator can find it. It also
        /// records the first child renderer's material colour, creates the blob shadow when the UX
        /// asks for one, and finds the "road" child for buildings. Passing null clears Visual and
        /// does nothing else.
        /// </summary>
        public virtual void SetVisual( RTSBaseObjectVisual visual )
        {
            Visual = visual;

            if ( Visual == null )
                return;

            Visual.UXObject = this;

            Renderer renderer = Visual.GetComponentInChildren<Renderer>();
            // The shared material is only read, never modified, and the check for "_Color" avoids
            // Unity's error for materials without that property; when it is absent, mOriginalColor
            // stays white.
            if ( renderer != null && renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty( "_Color" ) )
            {
                mOriginalColor = renderer.sharedMaterial.color;
            }

            if ( mProtoUX != null && mProtoUX.UseBlobShadows )
            {
                SetupBlobShadow();
            }

            if (IsBuilding)
            {
                RoadNode = Utility.GetNamedChild( Visual.gameObject, "road" );
            }
        }

        /// <summary>
        /// Replaces the real-time shadows of the whole visual with a scaled blob prefab. The early
        /// return on a missing collider comes after shadow casting has already been turned off, so
        /// such an object ends up with no shadow at all.
        /// </summary>
        private void SetupBlobShadow()
        {
            // Turn off shadow casting for the colliding children.
            Renderer[] childRenderers = Visual.GetComponentsInChildren<Renderer>();
            for ( int renIndex = 0; renIndex < childRenderers.Length; ++renIndex )
            {
                Renderer childRenderer = childRenderers[ renIndex ];
                childRenderer.shadowCastingMode = ShadowCastingMode.Off;
            }

            // Find the collider on the object so we can position the shadow.
            Collider collider = Visual.gameObject.GetComponent<Collider>();
            if ( collider == null )
            {
                // Something went wrong. But no biggie.
                Debug.LogErrorFormat( Visual.gameObject, "UX {0} doesn't have a collider, blob shadow won't be created", mProtoUX.Name );
                return;
            }

            // Create the shadow and attach it to the object.
            mBlobShadow = Object.Instantiate( BaseModeUX.BlobShadowPrefab );
            BasicShadow basicShadow = mBlobShadow.GetComponentInChildren<BasicShadow>();
            if (basicShadow == null)
            {
                DestroyBlobShadow();
                Debug.LogErrorFormat( BaseModeUX.BlobShadowPrefab, "Blob shadow prefab doesn't contain a Basic Shadow, blob shadow won't be created" );
                return;
            }

            Transform shadowTransform = mBlobShadow.transform;
            // Passing false keeps the prefab's local transform, so the shadow sits at the visual's
            // local origin and follows its movement.
            shadowTransform.SetParent( Visual.gameObject.transform, false );

            // Map the shadow to the unit's bounds.
            
            Vector3 localScale;
            // A non-positive override means the size comes from the footprint. For example,
            // ActionFootprint.x of 3 with a sim-to-world scale of 0.5 gives 3 × 0.5 × 2 = 3, so
            // the scale is (3, 3, 3).
            if ( mProtoUX.BlobShadowScaleOverride <= FixedPointNumber.Zero )
            {
                float size = ( Proto.ActionFootprint.x );
                localScale = new Vector3( size, size, size );
                localScale *= BaseModeUX.TerrainVisual.SimUnitsToWorldUnitsScale1D * 2f;
            }
            else
            {
                float overrideSize = mProtoUX.BlobShadowScaleOverride.ToFloat();
                localScale = new Vector3( overrideSize, overrideSize, overrideSize );
            }

            basicShadow.transform.localScale = localScale;

            if ( mProtoUX.UseBlobShadowSurfaceOffsetOverride )
            {
                basicShadow.SurfaceOffset = mProtoUX.BlobShadowSurfaceOffsetOverride.ToFloat();
            }
        }

        /// <summary>
        /// Sorts the visual under the terrain's decoration, building or unit parent. Decorations
        /// and expansion blockers share one parent, and the decoration tag is read from the unit
        /// proto linked to the building. Visual must already be set.
        /// </summary>
        protected void SetDefaultParent()
        {
            if ( ProtoBuilding != null)
            {
                if ( ProtoUnit.Tags[ ProtoUnitTag.Decoration ] || ProtoBuilding.IsExpansionBlocker )
                {
                    SetParent( BaseModeUX.TerrainVisual.DecorationsParent );
                }
                else
                {
                    SetParent( BaseModeUX.TerrainVisual.BuildingsParent );
                }
            }
            else if ( ProtoUnit != null )
            {
                SetParent( BaseModeUX.TerrainVisual.UnitsParent );
            }
        }

        /// <summary>
        /// A null parent detaches the visual to the scene root.
        /// </summary>
        public virtual void SetParent( GameObject parentObj )
        {
            Visual.transform.parent = parentObj != null ? parentObj.transform : null;
        }

        public void OnBattleSimEmulationStarted( RTSBattleSim sim )
        {
        }

        public void OnBattleSimEmulationUnitCreated( RTSBattleSim sim, RTSBattleObject unit )
        {
        }

        /// <summary>
        /// Resets the electric-charge bool once battle emulation ends, but only for animators found
        /// to have that parameter when they were set up.
        /// </summary>
        public void OnBattleSimEmulationStopped( RTSBattleSim sim )
        {
            if ( AnimatorHasElectricCharge )
            {
                SetAnimBool( cAnimIdElectricCharge, false );
            }
        }

        /// <summary>
        /// Toggles between 0 and 90 degrees: from 0 it turns +90, from 90 it turns -90. It rotates
        /// about the visual's own position, so the object turns in place.
        /// </summary>
        public void Rotate()
        {
            float turnAmount;
            if ( mRotation == 0.0f )
            {
                mRotation = 90.0f;
                turnAmount = 90f;
            }
            else
            {
                mRotation = 0.0f;
                turnAmount = -90f;
            }

            Visual.transform.RotateAround( Visual.transform.position, Vector3.up, turnAmount );
        }

        public virtual void SetUX( RTSBaseModeUX ux )
        {
            BaseModeUX = ux;
        }

        /// <summary>
        /// Decides which animation path the object uses. When a child Animator exists, the
        /// state-machine API is used and the legacy Animation component is never looked up;
        /// otherwise mMeshAnim drives PlayAnim.
        /// </summary>
        public void InitializeAnimator( GameObject go )
        {
            mAnimator = go.GetComponentInChildren<Animator>();

            // Animator state machines must be initialized before we can find and store anim parameter ids
            // and states (such as those passed in to BFAnimStart APIs.)
            if ( mAnimator != null && mAnimator.isInitialized )
            {
                InitializeAnimatorParameterChecks();
            }
            
            InitializeMeshAnimation( go );
        }

        protected void InitializeMeshAnimation(GameObject go)
        {
            if ( mAnimator != null )
            {
                return;
            }
            
            mMeshAnim = go.GetComponentInChildren<Animation>();
        }

        /// <summary>
        /// Reads the live transform while a visual exists, and falls back to the last cached local
        /// position otherwise. The two can be in different spaces: the first is world space, the
        /// cached value is local to the parent.
        /// </summary>
        public Vector3 GetVisualPosition()
        {
            if ( Visual != null && Visual.gameObject != null )
            {
                return Visual.gameObject.transform.position;
            }
            
            return mVisualPosition;
        }

        public virtual void SetVisualPosition( Vector3 position )
        {
            Visual.gameObject.transform.position = position;
        }
        
        /// <summary>
        /// Places the visual at the position the terrain computes for this object's sim state and
        /// applies the current yaw. It returns silently when no mode or terrain is attached, but it
        /// needs Visual to be set.
        /// </summary>
        protected virtual void UpdateVisualPositionFromSimPosition()
        {
            if (this == null)
            {
                return;
            }

            if ( BaseModeUX == null || BaseModeUX.TerrainVisual == null )
            {
                return;
            }

            mVisualPosition = BaseModeUX.TerrainVisual.GetLocalPositionFromSimObject( this );
            Visual.gameObject.transform.localPosition = mVisualPosition;

            Visual.transform.localRotation = Quaternion.Euler( 0.0f, mRotation, 0.0f );

        }

        public void SetToSimPosition()
        {
            UpdateVisualPositionFromSimPosition();
        }

        /// <summary>
        /// Returns the stored cell through gridPos even when it is not valid; the return value says
        /// whether it can be trusted.
        /// </summary>
        public bool GetGridPosition( out Vec2i16 gridPos )
        {
            gridPos = mGridPos;
            return mValidPos;
        }

        /// <summary>
        /// Stores the cell and flags without going through the mode. With snapVisual set, it moves
        /// the visual to the footprint centre: cell (4, 6) with a 2×3 footprint maps to grid
        /// coordinates (5, 7.5).
        /// </summary>
        public void SetGridPositionInternal( Vec2i16 pos, bool moving = false, bool snapVisual = true, bool validPos = true )
        {
            mMoving  = moving;
            mGridPos = pos;
            mValidPos = validPos;

            if ( snapVisual )
            {
                int w = Proto.Footprint.x;
                int h = Proto.Footprint.y;
                Visual.transform.localPosition = BaseModeUX.TerrainVisual.GridToLocalPosition( mGridPos.x + w / 2.0f, mGridPos.y + h / 2.0f );
            }
        }

        /// <summary>
        /// Works back from the visual's local position to the footprint's bottom-left cell,
        /// rounding to the nearest cell. For example, with a 3-wide footprint and grid x 11.6: 11.6
        /// - 1.5 + 0.5 = 10.6, which truncates to 10. Unchanged cells are skipped unless snapToGrid
        /// forces the update through the mode.
        /// </summary>
        public void UpdateGridPosition( bool snapToGrid = false )
        {
            Vector2 gridPosition = BaseModeUX.TerrainVisual.LocalToGridPosition( Visual.transform.localPosition );
            // The cast truncates toward zero, so the + 0.5 rounds to the nearest cell only for
            // non-negative values.
            int x = (int) (gridPosition.x - Footprint.x / 2.0f + 0.5f);
            int y = (int) (gridPosition.y - Footprint.y / 2.0f + 0.5f);
            if (x == mGridPos.x && y == mGridPos.y && !snapToGrid)
                return;
            BaseModeUX.SetGridPosition( this, new Vec2i16( x, y ), mMoving, snapToGrid );
        }

        /// <summary>
        /// this does the same as UpdateGridPosition, but sets the position without syncing it to the avatar
        /// </summary>
        public void UpdateGridPositionForCreation()
        {
            Vector2 gridPosition = BaseModeUX.TerrainVisual.LocalToGridPosition( Visual.transform.localPosition );
            int x = (int)( gridPosition.x - Footprint.x / 2.0f + 0.5f );
            int y = (int)( gridPosition.y - Footprint.y / 2.0f + 0.5f );         

            SetGridPositionInternal( new Vec2i16( x, y ), mMoving, true, true );
        }

        /// <summary>
        /// Gives the bottom-left corner in fixed-point sim units by subtracting half the footprint
        /// from the world XZ position. Unlike UpdateGridPosition, it reads world rather than local
        /// position and does not round.
        /// </summary>
        public FVector2 GridPositionFromVisualPosition
        {
            get
            {
                // the visual object might be off the grid a little bit, so determine grid positions so that we snap these properly.
                var v = Visual.transform.position.ToFVector2_XZ();
                v -= Footprint.ToFVector2() / FixedPointNumber.Two;
                return v;
            }
        }

        public virtual void SetVisualOrientation( Vector3 eulerAngles )
        {
            Visual.gameObject.transform.eulerAngles = eulerAngles;
        }

        /// <summary>
        /// Both this and IsUnit are false while no unit proto is set; otherwise exactly one is
        /// true.
        /// </summary>
        public bool IsBuilding
        {
            get { return ProtoUnit != null && ProtoUnit.IsBuilding; }
        }

        public bool IsUnit
        {
            get { return ProtoUnit != null && !ProtoUnit.IsBuilding; }
        }

        /// <summary>
        /// SimObject is set before Proto so that the Proto setter can check the card's sublevel for
        /// the max-level UX. Any non-zero sim rotation is applied through Rotate, which toggles
        /// from the current mRotation, so the result is 90 degrees only if mRotation is 0 on entry.
        /// </summary>
        public virtual void SetSimObject( RTSSimObject simObject )
        {
            SimObject = simObject;

            // The editor instance name is changed only while the quest manager reports the FTUE as
            // incomplete.
            if ( Visual != null && !Anvil.Anvil.BuilderSim.QuestManager.IsFTUEComplete )
            {
                Visual.ChangeInstanceNameForEditor();
            }

            Proto = simObject.Proto;

            SetToSimPosition();

            if (simObject.Rotation != 0)
            {
                Rotate();
            }
        }

        protected virtual void OnAnimCanceled()
        {
        }

        /// <summary>
        /// Each setter returns false without touching the animator when it is missing, inactive or
        /// disabled, so callers can tell whether the value was actually applied.
        /// </summary>
        public bool SetAnimBool( int paramId, bool val )
        {
            if ( !AnimatorIsActiveAndEnabled )
            {
                return false;
            }

            mAnimator.SetBool( paramId, val );
            return true;
        }

        public bool SetAnimInt( int paramId, int val )
        {
            if ( !AnimatorIsActiveAndEnabled )
            {
                return false;
            }

            mAnimator.SetInteger( paramId, val );
            return true;
        }
        
        /// <summary>
        /// Also returns false for an inactive animator, even when the parameter exists.
        /// </summary>
        public bool HasAnimParameter( int paramId )
        {
            if ( !AnimatorIsActiveAndEnabled )
            {
                return false;
            }

            return MFX_Prefab.HasParameter( mAnimator, paramId );
        }

        public bool HasAnimParameter( int paramId, AnimatorControllerParameterType type )
        {
            if ( !AnimatorIsActiveAndEnabled )
            {
                return false;
            }

            return mAnimator.HasParameter( paramId, type );
        }
        
        public bool SetAnimFloat( int paramId, float val )
        {
            if ( !AnimatorIsActiveAndEnabled )
            {
                return false;
            }

            mAnimator.SetFloat( paramId, val );
            return true;
        }

        protected bool SetAnimTrigger( string trigger )
        {
            if ( string.IsNullOrEmpty( trigger ) )
            {
                return false;
            }

            if ( !AnimatorIsActiveAndEnabled )
            {
                return false;
            }

            int triggerId = BFAnimatorUtils.StringToHash( trigger );

            mAnimator.SetTrigger( triggerId );
            return true;
        }

        public bool SetAnimTrigger( int triggerId )
        {
            if ( !AnimatorIsActiveAndEnabled )
            {
                return false;
            }

            mAnimator.SetTrigger( triggerId );
            return true;
        }

        protected bool SetAnimState( string state, float fixedTime )
        {
            if ( string.IsNullOrEmpty( state ) )
            {
                return false;
            }

            if ( !AnimatorIsActiveAndEnabled )
            {
                return false;
            }

            int stateId = BFAnimatorUtils.StringToHash( state );

            return SetAnimState( stateId, fixedTime );
        }

        /// <summary>
        /// Jumps straight to the hashed state on layer 0, with fixedTime in seconds into the state;
        /// there is no crossfade.
        /// </summary>
        public bool SetAnimState( int stateId, float fixedTime )
        {
            if ( !AnimatorIsActiveAndEnabled )
            {
                return false;
            }

            int layer = 0;

            mAnimator.PlayInFixedTime( stateId, layer, fixedTime );
            return true;
        }
        
        /// <summary>
        /// Ends tracking of the legacy clip that is playing now: it disables that clip's "_events"
        /// track and calls the OnAnimCanceled hook. PlayAnim calls it before updating
        /// mMeshCurrentAnimName, so the name used is still the old clip's.
        /// </summary>
        private void CancelWaitForAnim3D()
        {

            // Exit if we're using a state machine
            if (mAnimator != null)
            {
                return;
            }

            if ( mAnimPlaying )
            {
                AnimationState eventTrack = mMeshAnim[mMeshCurrentAnimName + "_events"];
                if (eventTrack)
                {
                    eventTrack.enabled = false;
                }

                OnAnimCanceled();
            }
        }

        /// <summary>
        /// Coroutine that plays a legacy clip with its additive "_events" companion. The companion
        /// runs on layer 10 with the same wrap mode, so its event keys fire in step with the main
        /// clip. It waits while the Animation reports anything playing, then disables the companion
        /// and clears the playing state.
        /// </summary>
        private System.Collections.IEnumerator WaitForAnim3D(AnimationState animState)
        {

            // Exit if we're using a state machine
            if (mAnimator != null)
            {
                yield break;
            }

            mAnimPlaying = true;
            mMeshCurrentAnimName = animState.name;
            AnimationState eventTrack = mMeshAnim[ animState.name + "_events" ];
            if (eventTrack)
            {
                eventTrack.blendMode = AnimationBlendMode.Additive;
                eventTrack.wrapMode = animState.wrapMode;
                eventTrack.time = 0.0f;
                eventTrack.layer = 10;
                eventTrack.enabled = true;
            }
            animState.time = 0.0f;

            // Blends into the clip over 0.2 seconds instead of cutting to it.
            mMeshAnim.CrossFade(animState.name, 0.2f);

            while (mMeshAnim.isPlaying)
            {
                yield return null;
            }
            if (eventTrack)
            {
                eventTrack.enabled = false;
            }
            mAnimPlaying = false;
            mPlayAnimUntilComplete = false;
            mMeshCurrentAnimName = null;
        }

        protected bool CanPlayAnims { get { return mMeshAnim != null; } }

        /// <summary>
        /// Starts a legacy clip unless the object uses an Animator. A clip is restarted only when
        /// its name differs from the current one or _forceIfSameAnimation is set. A clip flagged to
        /// play until complete blocks other requests unless _force is passed. Unknown clip names
        /// return without changing any state.
        /// </summary>
        protected void PlayAnim(string _animName, bool _playUntilComplete = false, bool _force = false, bool _forceIfSameAnimation = false)
        {
            if (mAnimator != null)
            {
                // Using a state machine?  Return.
                return;
            }

            if ( mMeshAnim == null )
            {
                BFDebug.Assert( "Trying to play {0} on {1} when it doesn't have an Animation component", _animName, this );
                if (Visual == null)
                {
                    BFDebug.Assert("Can't play anim {0}, {1}'s Visual has been destroyed", _animName, this);
                    return;
                }
                // Tries to find the Animation component again on the visual in case it was added
                // after InitializeAnimator ran.
                mMeshAnim = Visual.gameObject.GetComponentInChildren<Animation>();
                if (mMeshAnim == null)
                {
                    return;
                }
            }

            // Clears stale state left by a clip that ended without its completion being observed,
            // so a finished play-until-complete clip no longer blocks new requests.
            if ( mAnimPlaying && !mMeshAnim.isPlaying )
            {
                mAnimPlaying = false;
                mPlayAnimUntilComplete = false;
                mMeshCurrentAnimName = null;
            }

            if ( mPlayAnimUntilComplete && mAnimPlaying && !_force )
            {
                return;
            }

            if ( mMeshCurrentAnimName != _animName || _forceIfSameAnimation )
            {
                AnimationState animState = mMeshAnim[ _animName ];

                if ( animState == null )
                {
                    return;
                }

                CancelWaitForAnim3D();

                mAnimPlaying = true;
                mPlayAnimUntilComplete = _playUntilComplete;
                mMeshCurrentAnimName = _animName;
                mMeshAnim.Play( _animName );
            }
        }

        /// <summary>
        /// Stops both loops at once and detaches each sound from the visual, so destroying the
        /// visual does not destroy the audio objects. The lists are emptied but kept; the next
        /// UpdateContinuousAudio finds nothing playing, drops them and starts the exist loop again.
        /// </summary>
        public void StopContinuousAudio()
        {
            if ( mExistSound != null )
            {
                foreach ( AudioObject sound in mExistSound )
                {
                    if ( sound == null )
                    {
                        continue;
                    }

                    sound.Stop();

                    sound.transform.SetParent( null );
                }
                mExistSound.Clear();
            }

            if ( mAmbientSound != null )
            {
                foreach ( AudioObject sound in mAmbientSound )
                {
                    if ( sound == null )
                    {
                        continue;
                    }

                    sound.Stop();

                    sound.transform.SetParent( null );
                }
                mAmbientSound.Clear();
            }
        }

        /// <summary>
        /// Fades both loops and detaches them, then sets mSuppressContinuousAudio. That flag stops
        /// UpdateContinuousAudio from starting or adjusting audio again, and no code in this class
        /// clears it. Unlike StopContinuousAudio, the lists are left as they are.
        /// </summary>
        public void FadeOutContinuousAudio()
        {
            if ( mExistSound != null )
            {
                foreach ( AudioObject sound in mExistSound )
                {
                    if ( sound == null )
                    {
                        continue;
                    }

                    sound.FadeOut( SOUND_FADE_SPEED );

                    sound.transform.SetParent( null );
                }
            }

            if ( mAmbientSound != null )
            {
                foreach ( AudioObject sound in mAmbientSound )
                {
                    if ( sound == null )
                    {
                        continue;
                    }

                    sound.FadeOut( SOUND_FADE_SPEED );

                    sound.transform.SetParent( null );
                }
            }
            mSuppressContinuousAudio = true;
        }


        /// <summary>
        /// Sounds that make up the object's looping exist or panic composite; null means none is
        /// tracked and the next update may start a new one.
        /// </summary>
        protected List<AudioObject> mExistSound;
        protected List<AudioObject> mAmbientSound;
        /// <summary>
        /// Time.time before which no new ambient composite is started.
        /// </summary>
        private float mAmbientTime = 0.0f;
        /// <summary>
        /// Volume of the first sound when the loop started, used as the full-volume target that
        /// distance fades scale down.
        /// </summary>
        protected float mExistSoundVolume = 1.0f;
        protected float mAmbientSoundVolume = 1.0f;
        private bool mUsePanicSounds = false;
        private bool mSuppressContinuousAudio = false;

        /// <summary>
        /// Per-frame driver for looping audio. With room ambient sounds enabled it silences this
        /// object's loops instead. Otherwise it restarts the exist or panic loop when nothing in it
        /// is playing, starts ambient composites after random delays, and moves volumes toward a
        /// target based on how far the object lies outside the camera viewport.
        /// </summary>
        public void UpdateContinuousAudio()
        {
            var ux = Anvil.Anvil.ActiveUX;
            var builder = Anvil.Anvil.BuilderSim;
            // While the quest manager says the temple should not be visible, all audio updates are
            // skipped and volumes stay as they are.
            if ( builder != null && !builder.QuestManager.ShouldTempleBeVisible() )
                return;

            if ( RTSBaseModeUX.UseRoomAmbientSounds )
            {
                // Go through procedure of fading out sounds
                if ( mExistSound != null )
                {
                    for ( int i = 0; i < mExistSound.Count; i++ )
                    {
                        AudioObject sound = mExistSound[ i ];
                        if ( sound != null )
                        {
                            sound.volume = 0.0f;
                        }
                    }
                }

                if ( mAmbientSound != null )
                {
                    for ( int i = 0; i < mAmbientSound.Count; i++ )
                    {
                        AudioObject sound = mAmbientSound[ i ];
                        if ( sound != null )
                        {
                            sound.FadeOut( 0.1f );
                        }
                    }
                    mAmbientSound = null;
                }
                return;
            }

            BuilderTerrain terrain = ux.TerrainVisual;
            if ( ProtoSoundSet == null
                || Visual == null
                || terrain == null
                || !Visual.isActiveAndEnabled
                || mSuppressContinuousAudio
                )
            {
                return;
            }
            if ( UIManager.Instance != null && UIManager.Instance.TitleDialog != null && UIManager.Instance.TitleDialog.IsShowing )
            {
                // Don't play sounds while the title screen is up.
                return;
            }


            List<string> sounds;
            // Panic mode falls back to the exist list when the sound set has no panic list.
            if ( mUsePanicSounds )
                sounds = ProtoSoundSet.Panic != null ? ProtoSoundSet.Panic : ProtoSoundSet.Exist;
            else
                sounds = ProtoSoundSet.Exist;

            if ( sounds != null && sounds.Count > 0 )
            {
                // As our bullet matching algorithm doesn't work for C# arrays,
                // and we don't want to lose track of our looping sounds, go
                // through and find any nulled out objects. We need to do this
                // when something's come into the camera's view.
                if ( mExistSound != null )
                {
                    bool anyPlaying = false;
                    foreach ( AudioObject sound in mExistSound )
                    {
                        if ( sound == null )
                            continue;

                        if ( sound.IsPlaying() )
                        {
                            anyPlaying = true;
                            break;
                        }
                    }

                    if ( !anyPlaying )
                        mExistSound = null;
                }

                // PlayCompositeSound fills mExistSound through its out parameter, and the first
                // sound's volume becomes the reference for later fades.
                if ( mExistSound == null )
                {
                    BFAudioManager.PlayCompositeSound( sounds, Visual.transform, true, out mExistSound );
                    if ( mExistSound.Count > 0 )
                        mExistSoundVolume = mExistSound[ 0 ].volume;
                }
            }

            // d is how far the object lies outside the 0–1 viewport on its worst axis. For
            // example, viewport (1.1, 0.5) gives d = 0.1, while any point inside the view gives 0.
            Vector3 cameraPos = terrain.ActiveCamera.WorldToViewportPoint( Visual.gameObject.transform.position );
            float d = 0.0f;
            if ( cameraPos.x < 0.0f )
                d = -cameraPos.x;
            if ( cameraPos.y < 0.0f )
                d = Mathf.Max( d, -cameraPos.y );
            if ( cameraPos.x > 1.0f )
                d = Mathf.Max( d, cameraPos.x - 1.0f );
            if ( cameraPos.y > 1.0f )
                d = Mathf.Max( d, cameraPos.y - 1.0f );

            const float kSoundDistance = 0.25f;
            // inRange is true when the object is more than 0.25 viewport units outside the view,
            // and that selects the fade-out branch below. With d = 0.1 it is false, and volume = 1
            // - 0.1 / 0.25 = 0.6.
            bool inRange = d > kSoundDistance || RTSBaseModeUX.UseRoomAmbientSounds;
            float volume = 1.0f - d / kSoundDistance;

            if ( !inRange )
            {
                // Fade in, because we're closer!
                if ( mExistSound != null )
                {
                    for ( int i = 0; i < mExistSound.Count; i++ )
                    {
                        AudioObject sound = mExistSound[ i ];
                        if ( sound != null )
                        {
                            // Moves the volume by at most SOUND_FADE_SPEED per second toward 60%
                            // of the reference volume in the d = 0.1 example, so loud jumps are
                            // smoothed over several frames.
                            sound.volume = Mathf.MoveTowards( sound.volume, mExistSoundVolume * volume, SOUND_FADE_SPEED * Time.deltaTime );
                        }
                    }
                }

                // Ambient sounds
                if ( Time.time > mAmbientTime && ProtoSoundSet.Ambient != null )
                {
                    if ( mAmbientSound != null )
                    {
                        // As our bullet matching algorithm doesn't work for C# arrays,
                        // and we don't want to lose track of our looping sounds, go
                        // through and find any nulled out objects. We need to do this
                        // when something's come into the camera's view.
                        bool anyPlaying = false;
                        for ( int i = 0; i < mAmbientSound.Count; i++ )
                        {
                            AudioObject sound = mAmbientSound[ i ];
                            if ( sound == null )
                                continue;

                            if ( sound.IsPlaying() )
                            {
                                anyPlaying = true;
                                break;
                            }
                        }

                        if ( !anyPlaying )
                            mAmbientSound = null;
                    }

                    if ( mAmbientSound == null )
                    {
                        // We might want to move this delay to be between playing ambient sounds.
                        BFAudioManager.PlayCompositeSound( ProtoSoundSet.Ambient, Visual.transform, true, out mAmbientSound );
                        if ( mAmbientSound != null && mAmbientSound.Count > 0 )
                            mAmbientSoundVolume = mAmbientSound[ 0 ].volume;
                    }
                    else
                    {
                        // When the current ambient composite is still playing, it schedules the
                        // next attempt a random delay between AmbientDelayMin and AmbientDelayMax
                        // from now and drops the reference. Once the delay passes, a fresh
                        // composite starts.
                        mAmbientTime = Time.time + UnityEngine.Random.Range( ProtoSoundSet.AmbientDelayMin.ToFloat(), ProtoSoundSet.AmbientDelayMax.ToFloat() );

                        mAmbientSound = null;
                    }
                }

                if ( mAmbientSound != null )
                {
                    for ( int i = 0; i < mAmbientSound.Count; i++ )
                    {
                        AudioObject sound = mAmbientSound[ i ];
                        if ( sound != null )
                        {
                            sound.volume = Mathf.MoveTowards( sound.volume, mAmbientSoundVolume * volume, SOUND_FADE_SPEED * Time.deltaTime );
                        }
                    }
                }
            }
            else
            {
                // Need to fade out!
                if ( mExistSound != null )
                {
                    for ( int i = 0; i < mExistSound.Count; i++ )
                    {
                        AudioObject sound = mExistSound[ i ];
                        if ( sound != null )
                        {
                            sound.volume = 0.0f;
                        }
                    }
                }

                if ( mAmbientSound != null )
                {
                    for ( int i = 0; i < mAmbientSound.Count; i++ )
                    {
                        AudioObject sound = mAmbientSound[ i ];
                        if ( sound != null )
                        {
                            sound.FadeOut( 0.1f );
                        }
                    }
                    mAmbientSound = null;
                }
            }
        }

        /// <summary>
        /// Plays a looping panic sound, replacing the exist-sound loop.
        /// NOTE: Before this, ensure that this ProtoBuildingUx is set to play panic sounds when exist sounds are played.
        /// </summary>
        protected void PlayPanicSound()
        {
            mUsePanicSounds = true;

            if ( mExistSound != null && ProtoSoundSet.Panic != null )
            {
                foreach ( AudioObject sound in mExistSound )
                {
                    if ( sound != null )
                    {
                        sound.FadeOut( 0.4f );
                    }
                }

                mExistSound = null;

                UpdateContinuousAudio();
            }
        }

        /// <summary>
        /// Mirrors PlayPanicSound: it clears the flag and, when a loop is running and a panic list
        /// exists, swaps back to the exist list at once.
        /// </summary>
        protected void StopPanicSound()
        {
            mUsePanicSounds = false;

            if ( mExistSound != null && ProtoSoundSet.Panic != null )
            {
                foreach ( AudioObject sound in mExistSound )
                {
                    if ( sound != null )
                    {
                        sound.FadeOut( 0.4f );
                    }
                }

                mExistSound = null;

                UpdateContinuousAudio();
            }
        }

        /// <summary>
        /// Subclasses that override this need to call the base method to keep audio and the
        /// rotation block timer running.
        /// </summary>
        public virtual void Update()
        {
            UpdateContinuousAudio();

            if (SimObject != null)
            {
                UpdateDamageStage();
            }

            if (RotationBlockTime > 0.0f)
            {
                // For example, 0.05 seconds left with a 0.1-second frame gives max(0, -0.05) = 0.
                RotationBlockTime = Mathf.Max(0.0f, RotationBlockTime - Time.deltaTime);
            }
        }

        protected virtual void UpdateDamageStage()
        {
        }

        protected virtual float UpdateOrientation( float turnSpeedScalar, Vector3? lookatObj )
        {
            return 0.0f;
        }

        /// <summary>
        /// Creates a health bar from the mode's prefab, binds it to this object and the terrain,
        /// and registers it with the mode. CleanUp destroys it later. The prefab must carry a
        /// HealthIndicator component.
        /// </summary>
        protected void AddHealthIndicator()
        {
            GameObject healthIndicatorObj = UnityEngine.Object.Instantiate( BaseModeUX.HealthIndicatorPrefab );

            HealthIndicator healthIndicator = healthIndicatorObj.GetComponent<HealthIndicator>();
            healthIndicator.SetObject( this, BaseModeUX.TerrainVisual );

            BaseModeUX.AddHealthIndicator( healthIndicator );
            mHealthIndicator = healthIndicator;
        }

        /// <summary>
        /// Creates a star indicator showing the building's stars out of its card's maximum and
        /// registers it with the mode. It needs ProtoBuilding and its associated card to be set.
        /// </summary>
        protected void AddStarIndicator()
        {
            GameObject starIndicatorObj = UnityEngine.Object.Instantiate( BaseModeUX.StarIndicatorPrefab );
            BuildingStarIndicator starIndicator = starIndicatorObj.GetComponent<BuildingStarIndicator>();
            starIndicator.SetObject( this, ProtoBuilding.Stars, ProtoBuilding.AssociatedProtoCard.MaxStars, BaseModeUX.TerrainVisual );

            BaseModeUX.AddStarIndicator( starIndicator );
            mStarIndicator = starIndicator;
        }

        protected List<GameObject> FxHotSpots { get { return mHotSpotsData.FxPoints; } }

        /// <summary>
        /// One side's hit points, where w marks the height: 0 means low, 1 means high, and any
        /// other value belongs to neither set but still counts for Any queries.
        /// </summary>
        private struct HotSpotPointsData
        {
            public const float cPointIsLow  = 0.0f;
            public const float cPointIsHigh = 1.0f;

            public List<Vector4>      Points;
            public BitVector64        HighPointIndices;
            public BitVector64        LowPointIndices;

            public bool HasPoints { get { return Points != null && Points.Count > 0; } }

            /// <summary>
            /// Turns an empty list into null, so HasPoints and the lookups treat it the same as a
            /// missing list, and otherwise sets one low or high bit per point index.
            /// </summary>
            public void SetupIndices( RTSBaseObjectUX owner, string sideName )
            {
                if ( Points == null )
                {
                    return;
                }
                else if ( Points.Count == 0 )
                {
                    Points = null;
                    return;
                }

                for ( int index = 0; index < Points.Count; ++index )
                {
                    Vector4 point = Points[ index ];
                    if ( point.w == cPointIsLow )
                    {
                        LowPointIndices[ index ] = true;
                    }
                    else if ( point.w == cPointIsHigh )
                    {
                        HighPointIndices[ index ] = true;
                    }
                }
            }

            public Vector3 GetLocalRandomHotSpot( HotSpotHeight height )
            {
                if ( Points == null )
                {
                    return Vector3.zero;
                }

                if ( height == HotSpotHeight.Any )
                {
                    return GetAnyLocalRandomHotSpot( height );
                }
                else
                {
                    return GetSelectiveLocalRandomHotSpot( height );
                }
            }

            private Vector3 GetAnyLocalRandomHotSpot( HotSpotHeight height )
            {
                // Random.Range with int arguments excludes the maximum, so every index from 0 to
                // Count - 1 can be chosen. Converting the Vector4 to Vector3 drops the height
                // marker.
                int value = UnityEngine.Random.Range( 0, Points.Count );
                return Points[ value ];
            }

            /// <summary>
            /// Picks uniformly among the points of the requested height by choosing a rank and
            /// walking the set bits. For example, with low bits {1, 4, 6} and rank 1, the walk
            /// visits 1 and then 4, returning Points[4]. A height with no marked points returns the
            /// zero vector.
            /// </summary>
            public Vector3 GetSelectiveLocalRandomHotSpot( HotSpotHeight height )
            {
                BitVector64 indices = height == HotSpotHeight.Low ? LowPointIndices : HighPointIndices;
                if ( indices.IsAllClear )
                {
                    return Vector3.zero;
                }

                int set = UnityEngine.Random.Range( 0, indices.Cardinality );

                int index = -1;
                for ( int i = 0; i <= set; ++i )
                {
                    index = indices.NextSetBitIndex( index );
                }

                return Points[ index ];
            }

            public Vector3 GetClosestLocalHotSpot( HotSpotHeight height, Vector3 inputLocalPos )
            {
                if ( Points == null )
                {
                    return Vector3.zero;
                }

                if ( height == HotSpotHeight.Any )
                {
                    return GetAnyClosestLocalHotSpot( height, inputLocalPos );
                }
                else
                {
                    return GetAnySelectiveLocalRandomHotSpo( height, inputLocalPos );
                }
            }

            /// <summary>
            /// Linear search by squared distance, which gives the same ordering as distance without
            /// taking square roots.
            /// </summary>
            private Vector3 GetAnyClosestLocalHotSpot( HotSpotHeight height, Vector3 inputLocalPos )
            {
                float smallestDistance = float.MaxValue;
                int smallestIndex = -1;

                for ( int i = 0; i < Points.Count; ++i )
                {
                    Vector3 point = Points[ i ];
                    float distance = ( inputLocalPos - point ).sqrMagnitude;

                    if ( distance < smallestDistance )
                    {
                        smallestIndex = i;
                        smallestDistance = distance;
                    }
                }

                return Points[ smallestIndex ];
            }

            /// <summary>
            /// Same nearest-point search as above, but only over indices marked with the requested
            /// height; it returns zero when none are marked.
            /// </summary>
            private Vector3 GetAnySelectiveLocalRandomHotSpo( HotSpotHeight height, Vector3 inputLocalPos )
            {
                BitVector64 indices = height == HotSpotHeight.Low ? LowPointIndices : HighPointIndices;
                if ( indices.IsAllClear )
                {
                    return Vector3.zero;
                }

                float smallestDistance = float.MaxValue;
                int smallestIndex = -1;

                foreach ( int i in indices.SetBitIndices )
                {

                    Vector3 point = Points[ i ];
                    float distance = ( inputLocalPos - point ).sqrMagnitude;

                    if ( distance < smallestDistance )
                    {
                        smallestIndex = i;
                        smallestDistance = distance;
                    }
                }

                return Points[ smallestIndex ];
            }
        }

        /// <summary>
        /// Hit points grouped by the side of the object, plus named effect nodes used as a
        /// fallback.
        /// </summary>
        private struct HotSpotsData
        {
            public HotSpotPointsData NorthPoints;
            public HotSpotPointsData SouthPoints;
            public HotSpotPointsData   EastPoints;
            public HotSpotPointsData   WestPoints;
            public List<GameObject> FxPoints;
            public bool HasPoints;
            public bool HasFxPoints;

            public void Setup( RTSBaseObjectUX owner, GameObject gameObject )
            {
                FX_HitPoints fxPoints = gameObject.GetComponentInChildren<FX_HitPoints>();
                if ( fxPoints != null )
                {
                    SetupPoints( owner, fxPoints );
                }

                SetupFxPoints( gameObject );

                // Side-based lookups are only used when all four sides have points; if any side is
                // missing, callers fall back to the effect nodes.
                HasPoints = NorthPoints.HasPoints && SouthPoints.HasPoints && EastPoints.HasPoints && WestPoints.HasPoints;
                HasFxPoints = FxPoints != null && FxPoints.Count > 0;
            }

            private void SetupPoints( RTSBaseObjectUX owner, FX_HitPoints fx )
            {
                if ( fx == null )
                    return;

                NorthPoints.Points = fx.hitPointsNorth;
                SouthPoints.Points = fx.hitPointsSouth;
                EastPoints.Points = fx.hitPointsEast;
                WestPoints.Points = fx.hitPointsWest;

                SetupPointIndices( owner );
            }

            private void SetupPointIndices( RTSBaseObjectUX owner )
            {
                NorthPoints.SetupIndices( owner, "North" );
                SouthPoints.SetupIndices( owner, "South" );
                EastPoints.SetupIndices( owner, "East" );
                WestPoints.SetupIndices( owner, "West" );
            }

            /// <summary>
            /// Collects children named fxnode_0, fxnode_1 and so on, stopping at the first missing
            /// number. If fxnode_0 is absent, no nodes are collected even when higher numbers
            /// exist, and FxPoints stays null.
            /// </summary>
            private void SetupFxPoints( GameObject gameObject )
            {
                for ( int i = 0; ; ++i )
                {
                    GameObject node = Utility.GetNamedChild( gameObject, "fxnode_" + i );
                    if ( node == null )
                    {
                        break;
                    }

                    if ( FxPoints == null )
                    {
                        FxPoints = new List<GameObject>();
                    }
                    FxPoints.Add( node );
                }
            }

            public Vector3 GetLocalRandomHotSpot( HotSpotLocation location, HotSpotHeight height )
            {
                switch ( location )
                {
                    case HotSpotLocation.North:
                        return NorthPoints.GetLocalRandomHotSpot( height );
                    case HotSpotLocation.South:
                        return SouthPoints.GetLocalRandomHotSpot( height );
                    case HotSpotLocation.East:
                        return EastPoints.GetLocalRandomHotSpot( height );
                    case HotSpotLocation.West:
                        return WestPoints.GetLocalRandomHotSpot( height );
                    default:
                        return Vector3.zero;
                }
            }

            public Vector3 GetClosestLocalHotSpot( HotSpotLocation location, HotSpotHeight height, Vector3 inputLocalPos )
            {
                switch ( location )
                {
                    case HotSpotLocation.North:
                        return NorthPoints.GetClosestLocalHotSpot( height, inputLocalPos );
                    case HotSpotLocation.South:
                        return SouthPoints.GetClosestLocalHotSpot( height, inputLocalPos );
                    case HotSpotLocation.East:
                        return EastPoints.GetClosestLocalHotSpot( height, inputLocalPos );
                    case HotSpotLocation.West:
                        return WestPoints.GetClosestLocalHotSpot( height, inputLocalPos );
                    default:
                        return Vector3.zero;
                }
            }

        }

        /// <summary>
        /// mHotSpotsData is a struct field, so Setup changes it in place. Calling this again adds
        /// effect nodes to the same list rather than replacing it.
        /// </summary>
        protected void InitializeHotSpots( GameObject gameObject )
        {
            mHotSpotsData.Setup( this, gameObject );
        }

        /// <summary>
        /// Chooses the side of the object that faces a world point, using the dominant horizontal
        /// axis in the visual's local space. For example, local (2, 0, -3) has |z| ≥ |x| with
        /// negative z, so it gives South. Ties go to North or South, and a zero component counts as
        /// positive because Mathf.Sign(0) is 1.
        /// </summary>
        private HotSpotLocation DetermineHotSpotLocation( Vector3 inputWorldPos, out Vector3 inputLocalPos )
        {
            Transform trans = Visual.transform;
            inputLocalPos = trans.InverseTransformPoint( inputWorldPos );

            Vector3 local = inputLocalPos;

            float x = local.x;
            float xAbs = Math.Abs( x );
            float z = local.z;
            float zAbs = Math.Abs( z );

            if ( zAbs >= xAbs )
            {
                if (Mathf.Sign( z ) >= 0)
                {
                    return HotSpotLocation.North;
                }
                else
                {
                    return HotSpotLocation.South;
                }
            }
            else
            {
                if ( Mathf.Sign( x ) >= 0 )
                {
                    return HotSpotLocation.East;
                }
                else
                {
                    return HotSpotLocation.West;
                }
            }
        }

        public GameObject GetLocalRandomHotSpotGameObject()
        {
            if ( mHotSpotsData.FxPoints == null || mHotSpotsData.FxPoints.Count == 0 )
            {
                return null;
            }

            int index = UnityEngine.Random.Range( 0, mHotSpotsData.FxPoints.Count );
            return mHotSpotsData.FxPoints[ index ].transform.gameObject;
        }

        public Vector3 GetLocalRandomHotSpot()
        {
            if ( mHotSpotsData.FxPoints == null || mHotSpotsData.FxPoints.Count == 0 )
            {
                return Vector3.zero;
            }

            int index = UnityEngine.Random.Range( 0, mHotSpotsData.FxPoints.Count );
            // Returns the node's position relative to its own parent, which matches the visual's
            // local space only when the node is a direct child.
            return mHotSpotsData.FxPoints[ index ].transform.localPosition;
        }

        /// <summary>
        /// Without a full set of side points this returns a random effect node, ignoring location
        /// and height, or the zero vector when there are no nodes either.
        /// </summary>
        public Vector3 GetLocalRandomHotSpot( HotSpotLocation location, HotSpotHeight height )
        {
            if ( !mHotSpotsData.HasPoints )
            {
                if ( mHotSpotsData.HasFxPoints )
                {
                    return GetLocalRandomHotSpot();
                }

                return Vector3.zero;
            }

            return mHotSpotsData.GetLocalRandomHotSpot( location, height );
        }

        /// <summary>
        /// Picks the side that faces the input transform, then a random point of the requested
        /// height on that side.
        /// </summary>
        public Vector3 GetLocalRandomHotSpot( HotSpotHeight height, Transform inputTransform )
        {
            if ( !mHotSpotsData.HasPoints )
            {
                if ( mHotSpotsData.HasFxPoints )
                {
                    return GetLocalRandomHotSpot();
                }

                return Vector3.zero;
            }

            Vector3 inputWorldPos = inputTransform.position;
            Vector3 ignoredInputLocalPos;
            HotSpotLocation location = DetermineHotSpotLocation( inputWorldPos, out ignoredInputLocalPos );

            return mHotSpotsData.GetLocalRandomHotSpot( location, height );
        }

        /// <summary>
        /// The fallback here is a random effect node, not the closest one, when side points are
        /// missing.
        /// </summary>
        public Vector3 GetClosestLocalHotSpot( HotSpotLocation location, HotSpotHeight height, Vector3 inputWorldPos )
        {
            if ( !mHotSpotsData.HasPoints )
            {
                if ( mHotSpotsData.HasFxPoints )
                {
                    return GetLocalRandomHotSpot();
                }

                return Vector3.zero;
            }

            Transform trans = Visual.transform;
            Vector3 inputLocalPos = trans.InverseTransformPoint( inputWorldPos );

            return mHotSpotsData.GetClosestLocalHotSpot( location, height, inputLocalPos );
        }

        public Vector3 GetClosestLocalHotSpot( HotSpotHeight height, Vector3 inputWorldPos )
        {
            if ( !mHotSpotsData.HasPoints )
            {
                if ( mHotSpotsData.HasFxPoints )
                {
                    return GetLocalRandomHotSpot();
                }

                return Vector3.zero;
            }

            Vector3 inputLocalPos;
            HotSpotLocation location = DetermineHotSpotLocation( inputWorldPos, out inputLocalPos );

            return mHotSpotsData.GetClosestLocalHotSpot( location, height, inputLocalPos );
        }

        /// <summary>
        /// Uses the transform's world position to pick the facing side and the nearest point on it,
        /// through the world-position overload.
        /// </summary>
        public Vector3 GetClosestLocalHotSpot( HotSpotHeight height, Transform inputTransform )
        {
            if ( !mHotSpotsData.HasPoints )
            {
                if ( mHotSpotsData.HasFxPoints )
                {
                    return GetLocalRandomHotSpot();
                }

                return Vector3.zero;
            }

            Vector3 inputWorldPos = inputTransform.position;
            return GetClosestLocalHotSpot( height, inputWorldPos );
        }
    }
}
