using UnityEngine;

using EVVONEX.Core;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS {
    // new order takes:
    
    //  - full path to the target, using the existing different end cell setting stuff
    
    //  - existing path that already targets it, up to some point where it starts scanning the existing path for an endpoint cell that works with it
    //   - if there's no cells at all, or the path that goes back to the existing path never reconnects it to anything, then the move order should be deleted
    
    //  - remaining section of the existing path that is after that cell
    
    //  - alternate variant on the initial section, if one is found while scanning it, so the AI can try to use combos on it
    //   - note: AI will have the existing path pointer still, and it just won't do anything if the test fails, it'll move through
    
    public sealed class MoveWithSharedPathOrder : UnitOrder {
        
        /// <summary>
        /// The order runs through three stages: reach the existing path, then walk the reused
        /// section of it, then follow the variant to the target.
        /// </summary>
        const int cStatePathingToExistingPath = 0;
        const int cStatePathingInExistingPath = 1;
        const int cStatePathingInVariantPath = 2;
        
        public RTSBattleObject TargetUnit;
        
        public GridPath PathToExistingPath;
        public GridPath ExistingPathToReuse;
        public GridPath ExistingPathVariant;
        
        int mState;
        
        MoveWithSharedPathOrder() {
            mPathFollower = new GridPathFollower();
        }
        
        /// <summary>
        /// The variant is the stage that actually ends at the target, so it is reported as the
        /// destination.
        /// </summary>
        public override GridPath GetDestinationPath() {
            return ExistingPathVariant;
        }
        
        public override void Reset() {
            base.Reset();
            TargetUnit = null;
            PathToExistingPath = null;
            ExistingPathToReuse = null;
            ExistingPathVariant = null;
        }
        
        public override void Dispose() {
            // The group user count only goes up in PostInitialize, so this decrement mirrors it.
            // It is keyed by the target's instance ID.
            if( TargetUnit != null ) {
                if( IsPostInitialized && Unit.AssignedUnitGroup.TrackSharedPathsUserCount ) {
                    Unit.AssignedUnitGroup.SharedPathsUpdateUserCount( Unit, TargetUnit.InstanceID, false );
                }
                TargetUnit = null;
            }
            base.Dispose();
        }
        
        public void PostInitialize() {
            if( IsPostInitialized ) {
                return;
            }

            // Starts at the first stage. Post-initialization is the point at which this unit
            // counts as a user of the group's shared path.
            UsePathToExistingPath();
            if( Unit.AssignedUnitGroup.TrackSharedPathsUserCount ) {
                Unit.AssignedUnitGroup.SharedPathsUpdateUserCount( Unit, TargetUnit.InstanceID, true );
            }

            IsPostInitialized = true;
        }
        
        public static MoveWithSharedPathOrder Create( RTSBattleObject unit, RTSBattleObject target, GridPath existingPath, bool playerOrder = false ) {
            
            RTSGridPather pather = unit.mSimulation.Grid.Pather;
            
            GridPath pathToExistingPath = null;
            int obscuredSection = -1;
            
            // Indexing waypoint 0 requires an existing path with at least one waypoint.
            GridPath.Waypoint existingPathZerothWaypoint = existingPath.RawPathWaypoints[0];
            
            // prepare the pather to check the first of the source waypoints -- since the variant may have been
            //  used to populated the path first, it will fail to pass the flood fill if we don't use paths
            //  among the active paths from the same unit group, so it's necessary to exclude them here
            pather.Initialize();
            pather.SetFootprint( unit );
            // Active paths are ignored because this group's own registered paths would otherwise
            // block the flood fill onto the shared path.
            pather.IgnoreActivePaths = true;
            
            // Player orders try a path that counts dynamic obstructions first. Whether that
            // succeeds or not, the normal call runs next only if the first one returned null.
            if( playerOrder ) { // AI cannot pay a MOVE token, so it can't fail to path, which would be undesirable to lose any valuable power this way
                pather.ForceIncludeDynamicObstructions = true;
                pathToExistingPath = pather.PathToExistingPath( unit, target, existingPath, out obscuredSection );
                pather.ForceIncludeDynamicObstructions = false;
            }
            if( pathToExistingPath == null ) {
                pathToExistingPath = pather.PathToExistingPath( unit, target, existingPath, out obscuredSection );
            }
            pather.IgnoreActivePaths = false;
            
            if( pathToExistingPath == null ) {
                return null;
            }
            
            // find the path variant
            int variantOffsetFromObscuredSection = -1;
            GridPath variantForExistingPath = null;
            // The pather is reset between the two searches, so IgnoreActivePaths is off and
            // reserved destination cells apply to the variant.
            pather.Initialize();
            pather.UseReservedDestinationCells( unit );
            pather.SetFootprint( unit );
            
            if( playerOrder ) { // AI cannot pay a MOVE token, so it can't fail to path, which would be undesirable to lose any valuable power this way
                pather.ForceIncludeDynamicObstructions = true;
                variantForExistingPath = pather.PathVariantForExistingPath( unit, target, existingPath, obscuredSection, out variantOffsetFromObscuredSection );
                pather.ForceIncludeDynamicObstructions = false;
            }
            if( variantForExistingPath == null ) {
                variantForExistingPath = pather.PathVariantForExistingPath( unit, target, existingPath, obscuredSection, out variantOffsetFromObscuredSection );
            }
            
            if( variantForExistingPath == null ) {
                return null;
            }

            // Depends on state left by the variant search. Without a reachable attack range, no
            // order is created.
            if( !pather.CanGetInAttackRangeOfTarget ) {
                return null;
            }

            GridPath reusedExistingPath = null;
            // With a zero or negative offset, no reused section is built. The unit then goes from
            // the connecting path straight onto the variant.
            if( obscuredSection >= 0 ) {
                if( variantOffsetFromObscuredSection > 0 ) {
                    // Given:
                    //   existingPath    ##---------
                    //   obscuredSection #    xyz  
                    //   variant         ##   ~~~~~
                    //
                    // Cut the obscured section shorter so there isn't an overlap with the variant:
                    //   reusedExistingPath      ##

                    reusedExistingPath = new GridPath( pather );
                    // Copies only the waypoints before the variant branches off. For example, with
                    // obscuredSection 4 and offset 3, waypoints 4, 5 and 6 are copied.
                    for( int i = 0; i < variantOffsetFromObscuredSection; ++i ) {
                        GridPath.Waypoint existingPathWaypoint = existingPath.RawPathWaypoints[obscuredSection + i];
                        reusedExistingPath.AddWaypoint( existingPathWaypoint.Index, existingPathWaypoint.Position );
                    }
                }
            }
            
            MoveWithSharedPathOrder resultOrder = new MoveWithSharedPathOrder();
            resultOrder.Unit = unit;
            resultOrder.TargetUnit = target;
            resultOrder.Sim = unit.mSimulation;
            resultOrder.PathToExistingPath = pathToExistingPath;
            resultOrder.ExistingPathToReuse = reusedExistingPath;
            resultOrder.ExistingPathVariant = variantForExistingPath;
            resultOrder.IsPlayerOrder = playerOrder;
            
            return resultOrder;
        }
        
        void UsePathToExistingPath() {
            mState = cStatePathingToExistingPath;
            mPathFollower.Initialize( PathToExistingPath, Unit );
        }
        
        void UseExistingPathToReuse() {
            // A missing middle section skips straight to the variant stage.
            if( ExistingPathToReuse == null ) {
                UseExistingPathVariant();
                return;
            }
            mState = cStatePathingInExistingPath;
            mPathFollower.Initialize( ExistingPathToReuse, Unit );
        }
        
        void UseExistingPathVariant() {
            mState = cStatePathingInVariantPath;
            mPathFollower.Initialize( ExistingPathVariant, Unit );
        }
        
        protected override bool UpdateOrder() {
            
            if( Unit == null || Unit.IsDead ) {
                return true;
            }
            
            UpdatePathFollower( false );
            
            // When a stage finishes, the next one starts and the order keeps running. Only
            // finishing the variant stage ends the order.
            if( mPathFollower.DonePathing ) {
                switch( mState ) {
                case cStatePathingToExistingPath:
                    UseExistingPathToReuse();
                    return false;
                case cStatePathingInExistingPath:
                    UseExistingPathVariant();
                    return false;
                case cStatePathingInVariantPath:
                default:
                    break;
                }
            }
            
            return mPathFollower.DonePathing;
        }
        
    }
    
}
