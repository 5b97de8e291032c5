using System;
using System.Collections.Generic;
using UnityEngine;

using EVVONEX.Core.Serialization;
using EVVONEX.Core.Math;
using EVVONEX.Core.Collections;
using EVVONEX.PELMEVEL.RTS.ProtoData;


namespace EVVONEX.PELMEVEL.RTS
{
    public sealed partial class RTSBattleObject : RTSSimObject
    {   
        public partial struct TargetStackData
        {
            /// <summary>
            /// Bit positions inside the BitVector32 mFlags, not masks; cMaxCount must stay at or
            /// below 32 for the flags to fit.
            /// </summary>
            private enum Flags
            {
                IsInvalid               = 0,
                CantGetInRangeWithOrder = 1,
                IsAlreadyInRange        = 2,
                IsBuilding              = 3,
                IsWall                  = 4,
                IsObstruction           = 5,

                IsFlared                = 6,
                IsFlareObstruction      = 7,

                UsesSharedPath          = 8, // true when we are using a path that may also be shared with other units.
                cMaxCount               = 9
            }
            
            /// <summary>
            /// A location target is one with a move order but no unit, which is how ForLocation
            /// builds it (UnitId -1).
            /// </summary>
            public bool IsLocationTarget { get { return (MoveOrder != null) && (UnitId == -1); } }

            /// <summary>
            /// Only the MoveOrder is released; the other fields keep their values, so callers that
            /// reuse the struct must overwrite them.
            /// </summary>
            public void Clear()
            {
                // To avoid GC churn, we recycle the MoveOrder link - it's is our only reference with zero refcount
                if (MoveOrder != null)
                {
                    // Dispose runs before the field is nulled so the order is released exactly
                    // once, even when Clear is called twice.
                    MoveOrder.Dispose();
                    MoveOrder = null;
                }
            }

            public override string ToString()
            {
                return string.Format("{0} p:{1} o:{2} a:{3}", UnitId, TargetPriority, MoveOrder, Ability);
            }

            public static TargetStackData Invalid
            {
                // Priority -1 and an invalid acquire time mark this entry as not a real target;
                // IsInvalid is set so the flag test agrees with the field values.
                get { TargetStackData result = new TargetStackData { UnitId = -1, TargetPriority = FixedPointNumber.NegativeOne, AcquiredTime = RTSSimulation.cInvalidGameTime, IsInvalid = true }; return result; }
            }

            /// <summary>
            /// Compare contents of incoming data to this structure
            /// </summary>
            /// <param name="other"></param>
            /// <returns></returns>
            public bool IsEqual(ref TargetStackData other)
            {
                // MoveOrder is left out of the comparison, so two entries aimed at the same unit
                // with different orders still count as equal.
                return mFlags == other.mFlags
                    && UnitId           == other.UnitId
                    && Ability          == other.Ability
                    && TargetPriority   == other.TargetPriority
                    && AcquiredTime     == other.AcquiredTime;
            }

            /// <summary>
            /// Copy most contents of the current structure to the new structure as a "deep copy"
            /// except where we'd normally create a unique entity.
            /// In this case it's a MoveOrder, and since we only care about the id of the target,
            /// we can set it to null.
            /// </summary>
            public TargetStackData CopyForUsePreviousObstructionTarget()
            {
                // MoveOrder is left null on purpose, so this copy never shares or disposes the
                // source's order.
                TargetStackData copy = new TargetStackData
                {
                    mFlags            = mFlags,
                    UnitId            = UnitId,
                    MoveOrder         = null,
                    Ability           = Ability,
                    TargetPriority    = TargetPriority,
                    AcquiredTime      = AcquiredTime
                };
                return copy;
            }

            public static TargetStackData ForUnitWithoutPath(RTSBattleObject attacker, RTSBattleObject target, FixedPointNumber priority)
            {
                // As in ForUnit, the entry takes the unit's current or first non-passive ability.
                RTSAbility survivalAbility = attacker.CurrentAbilityUsageOrFirstNonPassiveAbility;
                return ForUnit(attacker, survivalAbility, target, priority, null, attacker.mSimulation.CurrentGameTime);
            }

            public static TargetStackData ForUnitWithPath(RTSBattleObject attacker, RTSBattleObject target, FixedPointNumber priority, UnitOrder moveOrder)
            {
                return ForUnit(attacker, target, priority, moveOrder, attacker.mSimulation.CurrentGameTime);
            }

            /// <summary>
            /// The reachable-path builder clears CantGetInRangeWithOrder, and this sets it, so the
            /// two differ only in that flag.
            /// </summary>
            public static TargetStackData ForUnitAndUnReachablePath(RTSBattleObject attacker, RTSBattleObject target, FixedPointNumber priority, GridPath unreachablePath)
            {
                TargetStackData data = ForUnitAndReachablePath(attacker, target, priority, unreachablePath);
                data.CantGetInRangeWithOrder = true;
                return data;
            }

            public static TargetStackData ForUnitAndReachablePath(RTSBattleObject attacker, RTSBattleObject target, FixedPointNumber priority, GridPath reachablePath)
            {        
                // A null path only raises an assert; execution continues and the null path goes
                // into the move order.
                if ( reachablePath == null )
                {
                    BFDebug.Assert("ForUnitAndReachablePath passed a null path.  unit:{0}  target:{1}", attacker, target);
                }

                UnitOrder moveOrder;
            
                // Zero move speed means a static target, so a plain path order is enough and the
                // order does not need to follow the target.
                if ( target.MoveSpeed == FixedPointNumber.Zero )
                {
                    // we don't expect to ever assign a non valid path to a static objs
                    moveOrder = new MoveWithPathOrder(attacker, target, reachablePath, true);
                }
                else
                {
                    moveOrder = new MoveWithTargetPathOrder(attacker, target, reachablePath, true);
                    // Only attacking units that can attack walls may target obstructions while
                    // chasing a moving target.
                    moveOrder.CanTargetObstructions = (attacker.Team == Team.Attacker && attacker.CanAttackWalls);
                }

                TargetStackData data = ForUnit(attacker, target, priority, moveOrder, attacker.mSimulation.CurrentGameTime);
                data.CantGetInRangeWithOrder = false;
                return data;
            }

            public static TargetStackData ForUnit(RTSBattleObject attacker, RTSBattleObject target, FixedPointNumber priority, UnitOrder moveOrder, TimeSpan acquiredTime)
            {
                RTSAbility ability = attacker.CurrentAbilityUsageOrFirstNonPassiveAbility;

                return ForUnit(attacker, ability, target, priority, moveOrder, acquiredTime);
            }

            /// <summary>
            /// The flags start empty and only IsBuilding is copied from the target; path-related
            /// flags are set by the caller afterwards.
            /// </summary>
            public static TargetStackData ForUnit(RTSBattleObject attacker, RTSAbility ability, RTSBattleObject target, FixedPointNumber priority, UnitOrder moveOrder, TimeSpan acquiredTime)
            {
                TargetStackData data = new TargetStackData
                {
                    mFlags          = new BitVector32(),
                    UnitId          = target.InstanceID,
                    MoveOrder       = moveOrder,
                    Ability         = ability,
                    TargetPriority  = priority,
                    AcquiredTime    = acquiredTime
                };

                data.IsBuilding = target.IsBuilding;

                return data;
            }

            public static TargetStackData ForLocation(UnitOrder moveOrder, TimeSpan acquiredTime)
            {
                // Ability is left at its default and priority at zero, because a location target
                // has nothing to attack.
                TargetStackData data = new TargetStackData
                {
                    mFlags          = new BitVector32(),
                    UnitId          = -1,
                    MoveOrder       = moveOrder,
                    TargetPriority  = FixedPointNumber.Zero,
                    AcquiredTime    = acquiredTime
                };

                return data;
            }
        }

        private struct PreviousObstructionData
        {
            /// <summary>
            /// C# structs cannot have a parameterless constructor, so a dummy argument is used to
            /// run the initialisers.
            /// </summary>
            private PreviousObstructionData(bool dummy)
            {
                ObstructedTargetData    = TargetStackData.Invalid;
                ObstructionData         = TargetStackData.Invalid;
            }

            public static PreviousObstructionData Invalid
            {
                get { return new PreviousObstructionData(true); }
            }

            public TargetStackData ObstructedTargetData;
            public TargetStackData ObstructionData;

            /// <summary>
            /// The pair counts as invalid if either half is invalid; IsNotInvalid is the exact
            /// negation, written with AND.
            /// </summary>
            public bool IsInvalid    { get { return ObstructedTargetData.IsInvalid || ObstructionData.IsInvalid; } }
            public bool IsNotInvalid { get { return ObstructedTargetData.IsNotInvalid && ObstructionData.IsNotInvalid; } }
        }

        public  struct AbilityUsageData
        {
            public int DesiredAbilityIndex;
            public int AbilityIndex;
            /// <summary>
            /// A negative AbilityIndex means no ability is in use; DesiredAbilityIndex plays no
            /// part in validity.
            /// </summary>
            public bool IsValid { get { return AbilityIndex >= 0; } }
            public bool IsInvalid { get { return AbilityIndex < 0; } }
        }

        public struct LastAttackedTargetData
        {
            public int UnitId;                          // 4
            public int TotalHitCount;                   // 4
            public int AbilityIndex;                    // 4
            public int AbilityHitCount;                 // 4

            /// <summary>
            /// -1 in UnitId and AbilityIndex means none; both counters go back to zero.
            /// </summary>
            public void Clear()
            {
                UnitId              = -1;
                TotalHitCount       = 0;
                AbilityIndex        = -1;
                AbilityHitCount     = 0;
            }

            /// <summary>
            /// TotalHitCount counts every hit on the same target. AbilityHitCount counts only the
            /// current run with one ability. Example: hits with abilities 0,0,1 on the same unit
            /// give TotalHitCount 3 and AbilityHitCount 1.
            /// </summary>
            public void SetFromAttack(int currentAbilityIndex, int currentTargetId)
            {
                if ( UnitId != currentTargetId )
                {
                    // Switching targets resets everything, including the ability, so the ability
                    // check below always restarts the count at one.
                    Clear();
                    UnitId = currentTargetId;
                }

                TotalHitCount++;
                if ( AbilityIndex != currentAbilityIndex )
                {
                    AbilityIndex    = currentAbilityIndex;
                    AbilityHitCount = 0;
                }
                AbilityHitCount++;
            }
        }

        private struct AbilityStartResult
        {
            public TimeSpan     AttackLaunchTime;     // when we launch projectile (if there is one)            
            public TimeSpan     EndTime;
            public TimeSpan     AttackImpactTime;     // when we make contact with actual target (if instantaneous, useTime+animation time)
            public bool         UseAbility;            // True if we should use an ability.  False if damage should be added directly.

            /// <summary>
            /// Every time starts as invalid until the ability start logic fills it in.
            /// </summary>
            public AbilityStartResult(bool useAbility)
            {
                AttackLaunchTime    = RTSSimulation.cInvalidGameTime;
                EndTime             = RTSSimulation.cInvalidGameTime;
                AttackImpactTime    = RTSSimulation.cInvalidGameTime;
                UseAbility          = useAbility;
            }
        };

        public struct PossibleTargetData
        {
            public int                  TargetId; // identifies the primary target for this unit, may change
            public Vec2i16              PositionCenter; // what position should be used by the AI when figuring out positions to attack
            public FixedPointNumber     Priority; // evaluates how important is this to kill next (higher value = more important)
            public FixedPointNumber     Value0;
            public FixedPointNumber     HealthFraction;
                        
            public PossibleTargetData(RTSBattleObject target, FixedPointNumber priority, FixedPointNumber value)
            {
                TargetId        = target.InstanceID;
                PositionCenter     = target.CenterPoint.ToVec2i16();
                Priority        = priority;
                Value0          = value;
                // A snapshot taken at construction; it does not update as the target takes damage.
                HealthFraction = target.HitpointsFraction;
            }

            public override string ToString()
            {
                return string.Format("{0} p:{1} v:{2} c:{3}", TargetId, Priority, Value0, PositionCenter);
            }
        }

        private struct ImpossibleTargetData
        {
            private enum Flags
            {
                HasDifferentPlacementArea       = 0,
                DueToNegativeTargetPriority     = 1,
                DueToUnreachablePath            = 2,
            }

            // we don't really need the ability to tell our targeting which static is possible against, but
            // when we aggregate all ImpossibleTargetData we need to pass it along as the parameter
            // tells us if this is an ability or just a target to ignore
            public int ObjectId;
            public ProtoAbility Ability;
            public BitVector32 mFlags;
            // if we are rechecking all the impossible targets every so often (rather than when we 
            // learn that the mtp has opened up again), then we want to re-add targets that have not
            // moved.
            public Vec2i16 LastPosition;
            
            /// <summary>
            /// Flags start cleared and LastPosition starts at the NegativeOne sentinel, meaning no
            /// position was recorded.
            /// </summary>
            public ImpossibleTargetData(int objId, ProtoAbility ability)
            {
                ObjectId = objId;
                mFlags = new BitVector32();
                LastPosition = Vec2i16.NegativeOne;
                Ability = ability;
            }

            public bool HasLastPosition
            {
                get { return LastPosition != Vec2i16.NegativeOne; }
            }

            public bool HasDifferentPlacementArea
            {
                get { return mFlags[(int)Flags.HasDifferentPlacementArea]; }
                set { mFlags[(int)Flags.HasDifferentPlacementArea] = value; }
            }

            public bool DueToNegativeTargetPriority
            {
                get { return mFlags[(int)Flags.DueToNegativeTargetPriority]; }
                set { mFlags[(int)Flags.DueToNegativeTargetPriority] = value; }
            }

            public bool DueToUnreachablePath
            {
                get { return mFlags[(int)Flags.DueToUnreachablePath]; }
                set { mFlags[(int)Flags.DueToUnreachablePath] = value; }
            }

            /// <summary>
            /// A match needs both the id and the same ability reference; the same object under
            /// another ability is a separate entry. A null list returns false.
            /// </summary>
            public static bool ContainsId(List<ImpossibleTargetData> list, int objId, ProtoAbility ability)
            {
                if ( list != null )
                {
                    foreach ( ImpossibleTargetData data in list )
                    {
                        if (    data.ObjectId == objId
                            &&  data.Ability == ability )
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Walks backwards so RemoveAt does not shift entries that have not been checked yet.
            /// </summary>
            public static void Clear(RTSBattleSim sim, List<ImpossibleTargetData> list, bool retainEntriesWithDiffAreas = false, bool retainEntriesWithSamePos = false)
            {
                if ( list == null )
                {
                    return;
                }

                for (int i = list.Count - 1; i >= 0; --i)
                {
                    ImpossibleTargetData data = list[i];
                    // Entries rejected for negative priority are never removed here, whatever the
                    // retain options say.
                    if (data.DueToNegativeTargetPriority)
                    {
                        continue;
                    }

                    if (  data.HasDifferentPlacementArea
                        &&  retainEntriesWithDiffAreas )
                    {
                        continue;
                    }

                    if ( data.HasLastPosition
                        && retainEntriesWithSamePos )
                    {
                        // The target is looked up by id and used without a null check; entries
                        // kept for position assume the unit still exists.
                        RTSBattleObject target = sim.InstanceTable.GetUnitByInstanceID(data.ObjectId);
                        // Comparison is at cell precision, so moving inside the same cell still
                        // keeps the entry.
                        if ( target.Position.ToVec2i16() == data.LastPosition)
                        {
                            continue;
                        }
                    }

                    list.RemoveAt(i);
                }
            }
        }

        private enum AIFlags
        {
            IsIdle                                  = 0,
            CanAttackWalls                          = 1,
            IgnoreWallBattleCostMovementMultiplier  = 2,
            IsMobileDefender                        = 3,
            IsMythDefender                          = 4,
            IsWaitingForTargets                     = 5,
            PauseTargetSearching                    = 6,        // when a unit is swarming, they may pause a search while in motion
            IgnoreFlareChecksUntilAfterCurrentTarget= 7,
            SkipImpossibleStaticTargetsCheck        = 8,
            AdjacentTargetsFirst                    = 9,
            PauseAI                                 = 10,
            cMaxCount                               = 11
        }

        public enum AIStateType
        {
            None,
            SummonPause,
            Idle,
            Attacking,
            MovingToTarget,
            MovingToIdle,
            Panic,
            MovingToLocation
        }

        private struct AttackingUnitData
        {
            public RTSBattleObject          Unit;           // "unit" may actually be a static
            public FixedPointNumber      Priority;       // this is the priority based on whether all the targets that could see this target are dead
            public RelationType             Relation;      //  "Relation" describes the relationship between us and the target when we would attack it, since castle guards become enemies when you cast spells
        }

        public struct StunParameters
        {
            public StunEffectType  StunType;
            public bool            IsKnockback;   // when knockback IsDirectional is property determined by directionality of damage
            public bool            IsFlinch;      // knockback but useful to be indistinguishable for visuals
            public bool            IsFromFinisherMove;
            public bool            IsFromGettingThrown;
            public bool            IsDueToHurricane;
            public bool            CanBeShattered;
            public bool            IsIndefinite;
            public FVector2?       EndPosition;
        };

        private struct DamageOverTimeData
        {
            public RTSBaseEffect                    EffectInstigator;           // for determining if we need to add more to the same effect or another instance would be best
            public EffectLifeTimeHandle             ExpirationHandle;           // keep this so we can extend its life if another application is made
            public DamageOverTimeType               DotType;
            public int                              StatModTokenId;
        }

        private enum Flags
        {                        
            NeedsUpdates                        = 0,                 // used to be in sim's flag set, but was populated based on (ActiveEffects != null), which  
                                                                            // is an unecessary default-needed-array for the vast majority of objects.  
                                                                            // Also was sloppy to need to reinitialize all enumerator over over...
            IsForBuilderInspectionOnly          = 1,                 // placeholder prting object
            /// <summary>
            /// Like the other values in this enum, these are bit indices into a BitVector32 and
            /// cMaxCount must stay at or below 32.
            /// </summary>
            ContributesToVictoryPercent         = 2,                 // statics that blockade or such don't contribute to victory percent
            IsDead                              = 3,                 // debug check to ensure that we don't try to update something dead            
            IsDeadBySelfDestruction             = 4,                 // visual shortcut
            MovedDirectly                       = 5,                 // used by favored attack order to determine if target didn't move, so that unit can remain in place

            
            IsRangedAttacker                    = 6,                 // precomputed, indicates whether the Unit won't need to get within its weapon range, but can instead instantly fire (commonly from transport ships)
            HasMinRangeAbilities                = 7,                 // precomputed, unit has abilities that require more burden to find a path to        
            
            
            UseReservedDestinations             = 8,                 // determines whether we need to clear static reserved destinations
            HasReservedDestination              = 9,                 // Indicates wether we have accepted a reserved destination and therefore need to clear it

            AttackingWithAbility                = 10,                // attack launch uses CurrAbility.MaxReach instead of AttackRange, is set by search that found a target;
                                                                            // was in mNonserializedFlags, but is required to stay in sync with other clients
                                                                            // could probably get away with keeping the non serialized flags, but that's 
                                                                            // more on the burdern side to check for... no reason to use that space for things
                                                                            // nothing as a percentage of the object size
            IsAttackingObstruction              = 11,                // maintain from the start of searching until we hit a target that moves the current obstruction target
            IsThrowVictim                       = 12,                // maintain from the when we're thrown until we land
            IsElemental                         = 13,                // maintain from the when we're spawned until we die
            IsFinisherVictim                    = 14,                // maintain for one frame when we are under duress, possibly tranferred from a previous unit most recently being dragged (most recently dragged)
                                                                            //  if we were a transfer instigator prior and we are now ending our finisher move, we can clear the flag after this frame

            IsCharmed                           = 15,                // this is not necessary to save as it's just used for battle AI targeting against friendly units logic

            IsBrieflyInvisibleToTowers          = 16,                // this is ONLY to be used for smelly bomb, and removing it will become obvious why
            IsChargingTarget                    = 17,                // indicates whether we are sustaining an icepillar shatter charge-up

            CanBeShattered                      = 18,
            IsStunIndefinite                    = 19,                // the unit can't move, attack, or use abilities, yet... these abilities still acquire targets (which is for the satyr skill)
            IsDistractingUnits                  = 20,
            IsDistracted                        = 21,
            
            CannotTakeDamage                    = 22,                // target priority is 0 always, attack orders are always impossible, ai rejects segments that would take damage
            CannotTakeDamageFtueHack            = 23,                // hack to cancel the above flag's effects for ftue
            CannotBeHealed                      = 24,
            IsProtectedFromSpells               = 25,

            cMaxCount                           = 26
        }

        [Flags]
        public enum LogFlagsForAI
        {
            /// <summary>
            /// Unlike the index enums above, these are real bitmasks so they can be combined; All
            /// is the three teams OR'd together.
            /// </summary>
            Neutral     = (1 << 0),
            Attacker    = (1 << 1),
            Defender    = (1 << 2),
            All         = (Neutral | Attacker | Defender)
        }
                
        public struct TryToReachTargetParams
        {
            public bool IsPlayerOrder; // was AIRightClick            
            public bool ForceIgnorePathSharing;
        }
    }
}
