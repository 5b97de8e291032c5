/*
 * Target selection, unreachable-target bookkeeping, tracking of who is targeting whom, and timed
 * status effects for one battle unit in a fixed-point simulation. Candidates are appended to a
 * list, and a separate index list is kept ranked by the current ability's sort order, so selection
 * can read the best entry or step through them in order. Units found unreachable go into two
 * lazily created lists, one for buildings and one for mobile units, which are purged at most once
 * per game second. Each unit records its attackers by unit-list index, with -1 marking a freed
 * slot, so its death can notify them. Stun, panic, UX override, immunities and damage over time
 * keep end times or lifetime handles that UpdateStatusEffects checks and clears once expired.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;
using UtilityExtensions = EVVONEX.PELMEVEL.RTS.UtilityExtensions;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed partial class RTSBattleObject : RTSSimObject
    {
        #region Targeting Setup

        /// <summary>
        /// Appends the candidate to targetList, which stays in arrival order, and inserts its slot
        /// number into scanOrder so that walking scanOrder visits candidates best-first. Each
        /// insertion is a linear scan over the ranked entries. Example with Distance order:
        /// scanOrder ranks Value0 values [3, 7] and the new Value0 is 5; 5 &lt;= 3 fails, 5 &lt;= 7
        /// succeeds, so the break happens at position 1 and the result is [3, 5, 7].
        /// </summary>
        private void AddPossibleTarget(PossibleTargetData currentData, List<PossibleTargetData> targetList, List<int> scanOrder)
        {
            // We need to track all possible targets even if we don't ultimately select them so
            // that we can inform the next target (if any).
            // ultimately we will only select 1 target out of this so its not a big issue performance wise
            RTSAbility ability = CurrentAbilityUsageOrFirstNonPassiveAbility;
            // Without a current or non-passive ability there is no sort order, so the candidate is
            // dropped entirely and is not even added to targetList.
            if (ability == null)
            {
                return;
            }

            targetList.Add(currentData);
            // scanOrder holds positions in targetList rather than the data, so targetList must
            // never be reordered or have entries removed while scanOrder refers to it.
            int index = targetList.Count - 1;

            //  Compare against all valid target Data to find insertion point
            TargetingPrioritySortOrder sortOrder = ability.Proto.SortOrder;
            // Declared outside the loop so that its value after the loop is the insertion point;
            // if no comparison breaks, it ends equal to scanOrder.Count and the candidate goes
            // last.
            int nextDataScanOrderIndex;
            // Distance puts smaller Value0 first, Furthest puts larger Value0 first, and Damage
            // puts smaller HealthFraction first; in each of these the newcomer lands ahead of
            // existing equals. A sort order not matched by any branch never breaks, so candidates
            // simply keep arrival order.
            for (nextDataScanOrderIndex = 0; nextDataScanOrderIndex < scanOrder.Count; ++nextDataScanOrderIndex)
            {
                // Comparisons read through scanOrder, so each candidate is checked against entries
                // already in ranked order, which keeps the insertion point correct.
                PossibleTargetData compareData = targetList[scanOrder[nextDataScanOrderIndex]];

                // Higher Priority ranks first, and among equal priorities the smaller Value0 ranks
                // first. Example: ranked (priority 2, Value0 4), (priority 1, Value0 1); a new (2,
                // 3) ties on priority with the first entry and 3 <= 4, so it becomes the new head.
                if (sortOrder == TargetingPrioritySortOrder.PriorityThenClosest)
                {
                    // If the current value is greater than compareValue it's our insertion point.
                    if (currentData.Priority > compareData.Priority)
                        break;

                    if (currentData.Priority == compareData.Priority && currentData.Value0 <= compareData.Value0)
                        break;
                }
                else if (sortOrder == TargetingPrioritySortOrder.Distance)
                {
                    // If the current value is not greater than compareValue it's our insertion point.
                    if (currentData.Value0 <= compareData.Value0)
                        break;
                    // if it's the same, place it closer to the top of the list
                    if (currentData.Value0 <= compareData.Value0 && currentData.Priority > compareData.Priority)
                        break;
                }
                else if (sortOrder == TargetingPrioritySortOrder.Furthest)
                {
                    // If the current value is not smaller than compareValue it's our insertion point.
                    if (currentData.Value0 >= compareData.Value0)
                        break;
                    // if it's the same, place it closer to the top of the list
                    if (currentData.Value0 >= compareData.Value0 && currentData.Priority > compareData.Priority)
                        break;
                }
                else if (sortOrder == TargetingPrioritySortOrder.Damage)
                {
                    // If the current value is not greater than compareValue it's our insertion point.
                    if (currentData.HealthFraction <= compareData.HealthFraction)
                        break;
                    // if it's the same, place it closer to the top of the list
                    if (currentData.HealthFraction == compareData.HealthFraction && currentData.Priority > compareData.Priority)
                        break;
                }
            }
            // List.Insert shifts later entries up by one, so the ranking is preserved without
            // re-sorting.
            scanOrder.Insert(nextDataScanOrderIndex, index);
        }

        /// <summary>
        /// Rebuilds the candidate set, then commits the best-ranked entry as Target together with
        /// its priority. When nothing is found it returns false and leaves Target as it was.
        /// </summary>
        public bool SelectFirstPossibleTarget()
        {
            int possibleTargetCount = AcquirePossibleTargets();
            if (possibleTargetCount <= 0)
                return false;

            int targetId = FirstPossibleTargetId;
            Target = mSimulation.InstanceTable.GetUnitByInstanceID(targetId);
            mTargetPriority = FirstPossibleTargetPriority;

            return true;
        }

        /// <summary>
        /// Cursor-style iteration over the ranked candidates. A negative psblTargetIndex means
        /// start over: candidates are reacquired and the cursor is reset before
        /// TryGetNextPossibleTargetData steps it, so callers keep passing the same variable back on
        /// later calls. On every false return the outputs hold null and MinValue, not stale values.
        /// </summary>
        private bool SelectNextPossibleTarget(ref int psblTargetIndex, out RTSBattleObject psblTarget, out FixedPointNumber psblTargetPriority)
        {
            psblTarget = null;
            psblTargetPriority = FixedPointNumber.MinValue;

            if (psblTargetIndex < 0)
            {
                // Any negative value the caller passes is reduced to a single value before
                // stepping, so the first step behaves the same however the caller marked a
                // restart.
                psblTargetIndex = -1;
                // If we don't already have a possible target, reacquire.
                int possibleTargetCount = AcquirePossibleTargets();
                if (possibleTargetCount <= 0)
                    return false;
            }

            int targetId;
            if (!TryGetNextPossibleTargetData(ref psblTargetIndex, out targetId, out psblTargetPriority))
                return false;

            psblTarget = mSimulation.InstanceTable.GetUnitByInstanceID(targetId);
            return true;
        }

        /// <summary>
        /// Commits a found candidate to Target and mTargetPriority; when the cursor runs out, the
        /// current Target is kept, not cleared.
        /// </summary>
        private bool SelectNextPossibleTarget(ref int psblTargetIndex)
        {
            RTSBattleObject   psblTarget;
            FixedPointNumber  psblTargetPriority;
            bool found = SelectNextPossibleTarget(ref psblTargetIndex, out psblTarget, out psblTargetPriority);

            if (found)
            {
                Target = psblTarget;
                mTargetPriority = psblTargetPriority;
            }

            return found;
        }

        /// <summary>
        /// Decides whether this unit may attack a specific unit, checking in order: null target,
        /// missing ability, same team, an ability with no target priorities, negative priority,
        /// then the shared extra filtering. A priority of exactly zero is still accepted.
        /// isPlayerOrder does not change the outcome in the checks shown here.
        /// </summary>
        private bool CanTargetExplicitUnit(RTSBattleObject target, RTSAbility ability, bool isPlayerOrder)
        {
            if (target == null)
            {
                BFDebug.Assert("target != null");
                return false;
            }

            if (ability == null)
                return false;

            if (target.Team == Team)
                return false;

            if (ability.Proto.TargetPriorities.Count == 0)
            {
                BFDebug.Assert("ability.TargetPriorities.Count != 0. {0}, {1}", this, ability);
                return false;
            }

            RelationType relation;
            bool canTargetRelation;
            // Only the sign of the returned priority is used here; relation and canTargetRelation
            // are computed but ignored. The target's charm state is passed so a charmed unit is
            // scored with that state taken into account.
            var priority = ability.Proto.GetTargetPriorityAdjustment(Team, target.ProtoUnit, target.Team, target.HitpointsFraction, out relation, out canTargetRelation, target.IsCharmed);

            // We preserve this negative character to disallow targeting when a unit has negative priority
            if (priority < FixedPointNumber.Zero)
                return false;

            // We still need to check other conditions to make sure this is a valid target for us
            if (!AcquirePossibleTargetsExtraFiltering(target))
                return false;

            return true;
        }
        #endregion // Targeting Setup

        #region Targeting Core Logic

        /// <summary>
        /// Lets a newly spawned unit wake a unit that is idling for lack of targets: if the spawn
        /// would be a legal target for the current ability, the waiting flag is dropped so normal
        /// targeting runs again on a later update.
        /// </summary>
        private void TargetingHandleSpawnedUnit(RTSBattleObject otherUnit)
        {
            if (!IsWaitingForTargets)
            {
                return;
            }

            if (CanTargetExplicitUnit(otherUnit, CurrentAbility, false))
            {
                IsWaitingForTargets = false;
            }
        }
        #endregion // Targeting Data

        #region Impossible Targets

        /// <summary>
        /// Lists are created only when first needed, so a null list counts as empty; either list
        /// having an entry makes this true.
        /// </summary>
        public bool HasImpossibleTargets
        {
            get
            {
                return mImpossibleTargets != null && mImpossibleTargets.Count > 0 ||
                    mImpossibleMobileTargets != null && mImpossibleMobileTargets.Count > 0;
            }
        }

        public bool HasImpossibleTempTargets
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Throttled by game time. Example: last purge at 10.2 s; at 11.1 s the gap is 0.9 s and
        /// nothing happens; at 11.2 s the gap reaches 1 s, both lists are purged and the timestamp
        /// moves to 11.2 s.
        /// </summary>
        private void UpdateImpossibleTargets()
        {
            TimeSpan currentTime = mSimulation.CurrentGameTime;
            if ((currentTime - mLastImpossibleTargetsUpdate).TotalSeconds >= 1)
            {
                mLastImpossibleTargetsUpdate = currentTime;
                // The mobile and static lists are purged with opposite flag combinations, so the
                // two kinds of entry expire under different rules defined by
                // ImpossibleTargetData.Clear.
                ImpossibleTargetData.Clear(mSimulation, mImpossibleMobileTargets, false, true);
                ImpossibleTargetData.Clear(mSimulation, mImpossibleTargets, true, false);

                // because we have expired impossible mobile targets that we have been
                // stuck against, then we should start maintaining our current order again
                if (IsWaitingForTargets && !mSimulation.AllUnitsOnOffenseAreIdle)
                {
                    // Resumes the current order only while some unit on offense is still active;
                    // if every offense unit is idle, the unit stays waiting.
                    IsWaitingForTargets = false;
                }
            }
        }

        /// <summary>
        /// Records that this unit cannot attack obj with the given ability; a pair already recorded
        /// is ignored. Buildings go into mImpossibleTargets with a placement-area flag, and all
        /// other units go into mImpossibleMobileTargets with their position at this moment, so
        /// later purges can tell whether a mobile unit has moved.
        /// </summary>
        private void AddImpossibleTarget(RTSBattleObject obj, ProtoAbility ability, bool negativePriority = false, bool dueToUnreachablePath = false)
        {
            // Make sure we don't already have it in our vector. If we already have it, ignore this method call.
            if (IsImpossibleTarget(obj.InstanceID, ability))
                return;

            List<ImpossibleTargetData> dataVector = null;
            ImpossibleTargetData data;
            if (obj.IsBuilding)
            {
                // A static object may mark another building as impossible only because of negative
                // priority; any other reason asserts and adds nothing.
                if (IsBuilding && !negativePriority)
                {
                    BFDebug.Assert("Trying to add an impossible static target ({0}) to another static object ({1}), skipping", obj, this);
                    return;
                }
                if (mImpossibleTargets == null)
                    mImpossibleTargets = new List<ImpossibleTargetData>();

                dataVector = mImpossibleTargets;
                data = new ImpossibleTargetData(obj.InstanceID, ability) {
                    HasDifferentPlacementArea = BuildingHasDifferentPlacementArea(obj),
                    DueToNegativeTargetPriority = negativePriority,
                    DueToUnreachablePath = dueToUnreachablePath
                };
            }
            else
            {
                if (mImpossibleMobileTargets == null)
                    mImpossibleMobileTargets = new List<ImpossibleTargetData>();
                dataVector = mImpossibleMobileTargets;
                // Mobile entries snapshot the target's current position as a Vec2i16; the
                // placement-area flag is always false for them.
                data = new ImpossibleTargetData(obj.InstanceID, ability) {
                    HasDifferentPlacementArea = false,
                    DueToNegativeTargetPriority = negativePriority,
                    DueToUnreachablePath = dueToUnreachablePath,
                    LastPosition = obj.Position.ToVec2i16()
                };
            }

            dataVector.Add(data);
        }

        /// <summary>
        /// True when the building's placeable-area bits and this unit's pathable-area bits share no
        /// bit. Example: placeable 0b0100 AND pathable 0b0011 gives 0, so the result is true;
        /// placeable 0b0010 would overlap and give false.
        /// </summary>
        private bool BuildingHasDifferentPlacementArea(RTSBattleObject obj)
        {
            BitVector32 pathableAreas = UnitBehavior.PathableAreas;
            return obj.ProtoBuilding.PlaceableAreas.And(pathableAreas).IsAllClear;
        }

        private void ClearImpossibleTemporaryTargets()
        {
        }

        /// <summary>
        /// The static-list check can be bypassed with SkipImpossibleStaticTargetsCheck, but the
        /// mobile-list check always runs. AddImpossibleTarget relies on this method to avoid
        /// duplicates, so the skip flag also affects that check.
        /// </summary>
        private bool IsImpossibleTarget(int objId, ProtoAbility ability)
        {
            if (!SkipImpossibleStaticTargetsCheck && IsImpossibleStaticTarget(objId, ability))
                return true;

            if (ImpossibleTargetData.ContainsId(mImpossibleMobileTargets, objId, ability))
                return true;

            return false;
        }

        private bool IsImpossibleStaticTarget(int objId, ProtoAbility ability)
        {
            return ImpossibleTargetData.ContainsId(mImpossibleTargets, objId, ability);
        }

        /// <summary>
        /// Stores the unit with a null ability, marked as due to an unreachable path and not
        /// negative priority, so the entry is keyed by a null ability rather than a specific one.
        /// </summary>
        public void AddTemporaryImpossibleTarget(RTSBattleObject obj)
        {
            AddImpossibleTarget(obj, null, false, true);
        }

        #endregion

        #region Testing Targets

        /// <summary>
        /// A unit is always in range of itself at distance zero. Otherwise the ability-specific
        /// shape test decides, and actualSqrDist receives DistanceCenterToEdge from that test even
        /// when the result is out of range, so callers can still rank by it.
        /// </summary>
        private bool IsTargetWithinRange(RTSBattleObject target, out FixedPointNumber actualSqrDist, int abilityIndex)
        {
            if (target == this)
            {
                actualSqrDist = FixedPointNumber.Zero;
                return true;
            }

            ShapeRangeResultData result = GetRangeResultForAbility(ActionObstruction, target.ActionObstruction, abilityIndex);
            actualSqrDist = result.DistanceCenterToEdge;

            return result.Result == ShapeRangeResult.InRange;
        }

        /// <summary>
        /// Measures from the defended unit's obstruction, not this unit's, using mDefendLeash as
        /// the range. Except for the self case, actualSqrDist is always -1 here, including when the
        /// target is in range.
        /// </summary>
        private bool IsTargetWithinRangeOfDefense(RTSBattleObject target, out FixedPointNumber actualSqrDist)
        {
            if (target == this)
            {
                actualSqrDist = FixedPointNumber.Zero;
                return true;
            }

            actualSqrDist = FixedPointNumber.NegativeOne;

            if (target == null)
            {
                BFDebug.Assert("target != null");
                return false;
            }

            if (mDefendUnit == null)
            {
                BFDebug.Assert("mDefendUnit != null");
                return false;
            }

            return ShapeRangeTest.GetRangeResult(mDefendUnit.ActionObstruction, target.ActionObstruction, mDefendLeash, FixedPointNumber.Zero).Result == ShapeRangeResult.InRange;
        }

        #endregion // Testing Targets

        #region TargeterTracking

        private void ClearTarget()
        {
            ClearTargetWithoutPrevTracking();
        }

        /// <summary>
        /// Returns every piece of targeting state to its starting value: no target, the initial
        /// priority, no wall attack and no stack data.
        /// </summary>
        private void ClearTargetWithoutPrevTracking()
        {
            Target = null;
            mTargetPriority = ProtoUnitBehavior.cInitialTargetPriority;
            IsAttackingObstruction = false;

            // Clear out the target stack data too.
            mCurrentTargetStackData.Clear();
            // Assigning Invalid after Clear guarantees the field holds the sentinel value whatever
            // Clear left behind.
            mCurrentTargetStackData = TargetStackData.Invalid;
        }

        /// <summary>
        /// Called on each targeter when its target dies. Only MovingToTarget, Attacking and Idle
        /// are states that can respond; any other state asserts and leaves everything untouched.
        /// Non-idle units are sent to MovingToIdle after the target and order are cleared.
        /// </summary>
        private void HandleTargetDeath()
        {
            if (AIState != AIStateType.MovingToTarget && AIState != AIStateType.Attacking && AIState != AIStateType.Idle)
            {
                BFDebug.Assert("Unit {0} tried to respond to {1}'s death but is currently in state {2}", this, Target, AIState);

                return;
            }


            // Must run before the target is cleared, because Target is passed in and is set to
            // null on the next line.
            ClearTargetFromStack(Target);
            ClearTargetWithoutPrevTracking();
            ClearCurrentOrder();


            if (AIState != AIStateType.Idle)
            {
                AIState = AIStateType.MovingToIdle;
            }
        }

        /// <summary>
        /// Switches the current target to a wall or similar obstruction. Units that cannot attack
        /// walls assert and keep their current target.
        /// </summary>
        private void SetObstructionTarget(RTSBattleObject obstructionTarget, FixedPointNumber targetPriority)
        {
            if (obstructionTarget == null)
            {
                BFDebug.Assert("obstructionTarget != null: {0}", this);
                return;
            }

            if (!CanAttackWalls)
            {
                BFDebug.Assert("Unit {0} tried to have its obstruction target set ({1}) but it's not allowed to target obstructions", this, obstructionTarget);
                return;
            }

            // The flag is captured before Target changes and written back afterwards, so it
            // survives the switch whatever assigning Target does to it.
            bool lastIgnoreStatus = IgnoreFlareChecksUntilAfterCurrentTarget;

            Target = null;

            // We explicitly want to clear our current target & attack a wall,
            // keeping the previous 'ignore flare' status.
            Target = obstructionTarget;
            IgnoreFlareChecksUntilAfterCurrentTarget = lastIgnoreStatus;

            // A priority of MinValue means no wall-specific value is given, and the previous
            // mTargetPriority stays.
            IsAttackingObstruction = true;

            // Use the ability's own wall targeting priority if it has one.
            if (targetPriority != FixedPointNumber.MinValue)
                mTargetPriority = targetPriority;
        }

        /// <summary>
        /// Takes the wall priority from the current or first non-passive ability; with no ability
        /// MinValue is passed, which leaves the existing priority unchanged.
        /// </summary>
        public void SetObstructionTarget(RTSBattleObject obstructionTarget)
        {
            RTSAbility ability = CurrentAbilityUsageOrFirstNonPassiveAbility;
            FixedPointNumber targetPriority = ability != null ? ability.Proto.WallsTargetPriority : FixedPointNumber.MinValue;
            SetObstructionTarget(obstructionTarget, targetPriority);
        }

        #endregion

        #region Last Damaged Stuff

        //Last attacker helpers - defines last unit to damage this unit NOT who has been targeted
        private void ClearLastAttackedByData()
        {
            // -1 is the no-attacker marker; clearing the log marker together with it lets the next
            // ignored attacker be recorded again.
            LastAttackedTime = RTSSimulation.cInvalidGameTime;
            LastAttackerSimId = mLogLastAttackerIgnoredSimId = -1;
        }

        /// <summary>
        /// With Conditional, calls are removed, arguments included, in builds where UNITY_EDITOR is
        /// not defined. The id and format are remembered so the same attacker with the same message
        /// is not recorded twice in a row.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        private void LogLastAttackerIgnored(string format, params object[] args)
        {
            // Don't log twice.
            if (mLogLastAttackerIgnoredSimId == LastAttackerSimId && mLogLastAttackerIgnoredFormat == format)
                return;

            mLogLastAttackerIgnoredSimId = LastAttackerSimId;
            mLogLastAttackerIgnoredFormat = format;
        }

        /// <summary>
        /// This getter has a side effect: a missing or dead attacker resets LastAttackerSimId to
        /// -1, so later checks return false at once without another lookup.
        /// </summary>
        private bool LastAttackerIsValid
        {
            get
            {
                if(LastAttackerSimId == -1)
                {
                    return false;
                }

                RTSBattleObject attacker = mSimulation.InstanceTable.GetUnitByInstanceID(LastAttackerSimId);
                if (attacker == null || attacker.IsDead)
                {
                    LastAttackerSimId = -1;
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Precondition: LastAttackerIsValid was checked first. attacker is always filled, with the
        /// initial priority and cMaxCount as a not-yet-computed relation, so callers see defined
        /// fields even on false. The rules match CanTargetExplicitUnit except that there is no
        /// same-team check.
        /// </summary>
        private bool CanTargetAttackingUnit(out AttackingUnitData attacker)
        {
            attacker = new AttackingUnitData();
            attacker.Priority = ProtoUnitBehavior.cInitialTargetPriority;
            attacker.Relation = RelationType.cMaxCount;

            attacker.Unit = mSimulation.InstanceTable.GetUnitByInstanceID(LastAttackerSimId);

            if (attacker.Unit == null)
            {
                BFDebug.Assert("attacker.Unit != null: You forgot to check LastAttackerIsValid before calling me, didn't you? {0}", this);
                return false;
            }

            RTSAbility ability = CurrentAbilityUsageOrFirstNonPassiveAbility;

            if (ability == null)
                return false;


            // UnitBehavior is checked here as well, unlike the explicit-unit path.
            if (UnitBehavior == null || ability.Proto.TargetPriorities.Count == 0)
            {
                BFDebug.Assert("UnitBehavior != null && UnitBehavior.TargetPriorities.Count != 0. {0}, {1}", this, UnitBehavior);
                return false;
            }

            bool canTargetRelation;
            // The relation is written straight into attacker.Relation through the out argument, so
            // a successful call returns it to the caller.
            attacker.Priority = ability.Proto.GetTargetPriorityAdjustment(Team, attacker.Unit.ProtoUnit,
                attacker.Unit.Team, attacker.Unit.HitpointsFraction, out attacker.Relation, out canTargetRelation, attacker.Unit.IsCharmed);

            // We preserve this negative character to disallow targeting when a unit has negative priority
            if (attacker.Priority < FixedPointNumber.Zero)
                return false;

            // We still need to check other conditions to make sure this is a valid target for us
            if (!AcquirePossibleTargetsExtraFiltering(attacker.Unit))
                return false;

            return true;
        }
        #endregion // Attack Flag / Ignoring Behavior

        #region Targeter Tracking

        // Tracks who is currently targeting this object
        public int NumberOfTargeters
        {
            get
            {
                // Counts slots, not live targeters: slots freed by RemoveTargeter stay in the list
                // as -1, so this value can exceed the number of units actually attacking.
                return mTargeterUnitListIndices == null ? 0 : mTargeterUnitListIndices.Count;
            }
        }

        public List<int> TargeterUnitListIndices
        {
            get
            {
                return mTargeterUnitListIndices;
            }
        }

        /// <summary>
        /// Turns the stored unit-list indices into units by way of the simulation's unit list.
        /// </summary>
        public EnumeratorWrapper<RTSBattleObject, RTSBattleSim.UnitListIndicesEnumerator> TargeterUnits
        {
            get
            {
                return mSimulation.GetUnitListIndicesEnumerator(TargeterUnitListIndices);
            }
        }

        /// <summary>
        /// Registers targeter as attacking this unit, keyed by its UnitListIndex. Calls are refused
        /// while death is being signalled or after death, and a second registration of the same
        /// index asserts and changes nothing. A freed -1 slot is reused when one is found;
        /// otherwise the index is appended.
        /// </summary>
        public void AddTargeter(RTSBattleObject targeter)
        {
            if (targeter == null)
                return;

            if (mSignalingTargetersOfDeath)
            {
                BFDebug.Assert("Targeter tracking: {0} is signalling everyone he's dead yet {1} is trying to say its targetering them. Ignore", this, targeter);
                return;
            }

            if (IsDead)
            {
                BFDebug.Assert("Targeter tracking: {0} is already yet {1} is trying to say its targetering them. Ignore", this, targeter);
                return;
            }

            int targeterID = targeter.UnitListIndex;

            if (mTargeterUnitListIndices == null)
            {
                mTargeterUnitListIndices = new List<int>();
            }

            int freenotSpotIndex = -1;
            for (int i = 0; i < mTargeterUnitListIndices.Count; ++i)
            {
                if (mTargeterUnitListIndices[i] == targeterID)
                {
                    BFDebug.Assert("Targeter tracking: {0} is already tracking that {1} (#{2}) is attacking it", this, targeter, targeterID);
                    return;
                }

                // A -1 slot was freed by RemoveTargeter and can take the new index.
                if (mTargeterUnitListIndices[i] == -1)
                {
                    // Using i++ on purpose here.
                    freenotSpotIndex = i++;
                }
            }

            // Notifications happen only after the duplicate check has passed, so one targeter is
            // never announced twice.
            if(DynamicObstructionData != null)
            {
                DynamicObstructionData.OnAttackerEngaging(targeter);
            }

            if (freenotSpotIndex == -1)
            {
                mTargeterUnitListIndices.Add(targeterID);
            }
            else
            {
                mTargeterUnitListIndices[freenotSpotIndex] = targeterID;
            }

            mSimulation.BuildingAttackers.OnUnitTargeted(this, targeter);
        }

        /// <summary>
        /// Frees the targeter's slot by writing -1 rather than removing it, so the other entries
        /// keep their positions. The obstruction and building-attacker notifications are sent
        /// before the search, even when the targeter is not found. During death signalling this
        /// returns at once, so the list being enumerated there is not written to.
        /// </summary>
        public void RemoveTargeter(RTSBattleObject targeter)
        {
            if (mSignalingTargetersOfDeath || targeter == null)
                return;

            if (mTargeterUnitListIndices == null || mTargeterUnitListIndices.Count <= 0)
                return;

            if(DynamicObstructionData != null)
            {
                DynamicObstructionData.OnAttackerDisengaging(targeter);
            }

            mSimulation.BuildingAttackers.OnUnitUnTargeted(this, targeter);

            int targeterIndex = targeter.UnitListIndex;

            for (int i = 0; i < mTargeterUnitListIndices.Count; ++i)
            {
                if (mTargeterUnitListIndices[i] == targeterIndex)
                {
                    mTargeterUnitListIndices[i] = -1;
                    return;
                }
            }
        }

        /// <summary>
        /// Notifies every live targeter that this unit died, then drops the list. Freed -1 slots
        /// are skipped. With no slots at all it returns before the flare-target check runs.
        /// </summary>
        internal void SignalTargetersOfDeath()
        {
            if (NumberOfTargeters == 0)
                return;

            if(mSimulation.FlareAttackTarget == this)
            {
                mSimulation.FlareAttackTarget = null;
            }

            // The guard makes AddTargeter and RemoveTargeter ignore this unit while its targeters
            // react inside the loop below.
            mSignalingTargetersOfDeath = true;

            List<RTSBattleObject> unitList = mSimulation.Units;
            foreach (int targeterIndex in mTargeterUnitListIndices)
            {
                if(targeterIndex == -1)
                {
                    continue;
                }

                // Indices are positions in the simulation's Units list, so they stay meaningful
                // only while that list's order does not change.
                RTSBattleObject targeter = unitList[targeterIndex];
                targeter.HandleTargetDeath();
            }

            // Setting the list to null makes NumberOfTargeters report zero; AddTargeter would
            // recreate it, but it refuses dead units.
            mTargeterUnitListIndices = null;
            mSignalingTargetersOfDeath = false;
        }

        #endregion // Targeter Tracking

        #region Status Effects

        /// <summary>
        /// Per-update expiry checks, in this order: damage immunity, heal block, stun, panic, UX
        /// override, then damage over time. Immunity is cleared only when its lifetime handle is
        /// set and expired, so an immunity with a null handle never expires here.
        /// </summary>
        private void UpdateStatusEffects()
        {
            // Check for immunity expiring
            if (mCannotTakeDamageLifetime.IsNotNullAndHasExpired(mSimulation))
            {
                ClearCannotTakeDamageStatus();
            }

            if (mCannotBeHealedLifetime.IsNotNullAndHasExpired(mSimulation))
            {
                ClearCannotBeHealedStatus();
            }

            // Check for stun expiring
            if (mStunnedEndTime.GameTimerHasFinished(mSimulation))
            {
                FinishStun();
            }

            if(mPanicEndTime.GameTimerHasFinished(mSimulation))
            {
                PanicEnd();
            }

            // Check for UX Changing Expired
            if (UxOverrideId.IsNotNull && mUxOverrideEndTime.GameTimerHasFinished(mSimulation))
            {
                FinishChangeUX();
            }

            UpdateDamageOverTime();
        }

        /// <summary>
        /// The end timer is restarted on every call, but the UX event fires only when the override
        /// actually changes. Example: applying the same UX again extends its duration without a
        /// second start event.
        /// </summary>
        public void BeginChangeUX(TimeSpan duration, ProtoUnitUx ux, RTSBaseEffect effectInstigator)
        {
            mUxOverrideEndTime = mSimulation.GameTimerCreate(duration);

            if (UxOverrideId == ux.Id)
            {
                return;
            }

            UxOverrideId = ux.Id;

            RTSBattleSimExtensions.UxEventChangeUxStarted(mSimulation, this, ux.Id, mUxOverrideEndTime, effectInstigator.ParentAbility.Proto.Id);
        }

        /// <summary>
        /// The end time is always invalidated, while the finish event fires only if an override was
        /// active, so repeated calls are harmless.
        /// </summary>
        public void FinishChangeUX()
        {
            mUxOverrideEndTime = RTSSimulation.cInvalidGameTime;

            if (UxOverrideId.IsNull)
            {
                return;
            }

            UxOverrideId = ProtoId.Null;

            RTSBattleSimExtensions.UxEventUxChangeFinished(mSimulation, this, mSimulation.CurrentGameTime);
        }

        /// <summary>
        /// A flinch is a stun whose length comes from the behavior's knockback stun override rather
        /// than from the effect.
        /// </summary>
        public void Flinch(RTSBaseEffect effect)
        {
            StunParameters stunParameters = new StunParameters { IsFlinch = true };
            BeginStun(effect, UnitBehavior.KnockbackStunOverride.ToTimeSpan(), stunParameters);
        }

        /// <summary>
        /// Moves the unit to the computed knockback position and stuns it there. If no position can
        /// be found, nothing happens: no move, no order change and no stun. The throw flag passed
        /// to the position query is set only for throws that are not forward throws.
        /// </summary>
        public void Knockback(RTSBaseEffect effect, FVector2 source, FixedPointNumber force, TimeSpan stunDuration, bool throwUnit, int sourceID = -1, bool throwForward=false, bool cyclone=false)
        {
            Vec2i16 newPosition;
            if (!mSimulation.GetKnockbackPosition(this, source, force, throwUnit && !throwForward, out newPosition))
            {
                return;
            }

            if(AIState != AIStateType.Idle && AIState != AIStateType.MovingToIdle)
            {
                AIState = AIStateType.MovingToIdle;
            }

            // Orders are cleared before the position is overwritten, so nothing keeps steering the
            // unit toward its old destination.
            ClearAIOrders(false);

            Position = newPosition.ToFVector2();

            MovedDirectly = true;
            StunParameters stunParameters = new StunParameters
            {
                EndPosition = Position,
                IsKnockback = true,
                IsFromGettingThrown = throwUnit,
                IsDueToHurricane = cyclone
            };
            BeginStun(effect, stunDuration, stunParameters, sourceID);
        }

        /// <summary>
        /// Buildings cannot panic. A new panic always overwrites the end time, so a shorter panic
        /// can cut a longer one short.
        /// </summary>
        public void BeginPanic(RTSBaseEffect effectInstigator, TimeSpan stunTime)
        {
            if (IsBuilding)
            {
                return;
            }

            mPanicEndTime = mSimulation.GameTimerCreate(stunTime);
            PanicStart();
        }

        /// <summary>
        /// Stun type 0 skips the immunity table, and an indefinite stun blocks every later stun. A
        /// unit that is not stunned, or an indefinite request, gets a full new stun. A stunned unit
        /// is extended only if the new end is later. Example: stunned until 5 s and a new stun
        /// ending at 4 s changes no timing and fires no event, though the victim flags set above
        /// still apply.
        /// </summary>
        public void BeginStun(RTSBaseEffect effectInstigator, TimeSpan stunTime,
            StunParameters args = default(StunParameters), int stunInstigatorId = -1)
        {
            // The stun type is cast to int to index the per-unit immunity flags.
            if ((int)args.StunType != 0 && CachedValues.UnitValues.StunEffectTypeImmunities[(int)args.StunType])
            {
                return;
            }

            if (IsStunIndefinite)
            {
                return;
            }

            TimeSpan endTime = mSimulation.GameTimerCreate(stunTime);

            if(args.IsFromGettingThrown)
            {
                IsThrowVictim = true;
            }

            if(args.IsFromFinisherMove)
            {
                IsFinisherVictim = true;
            }

            if(args.CanBeShattered)
            {
                CanBeShattered = true;
            }

            // The fresh-stun branch is the only one that records indefiniteness, fires the start
            // event with the knockback end position, and cancels scheduled casts.
            if (!IsStunned || args.IsIndefinite)
            {
                StunAttackerId = stunInstigatorId;
                mStunnedEndTime = endTime;
                StunSourceAbility = effectInstigator.ParentAbility.Proto;
                StunSourceEffect = effectInstigator;

                if (args.IsIndefinite)
                {
                    IsStunIndefinite = true;
                }

                RTSBattleSimExtensions.UxEventStunStarted(mSimulation, this, effectInstigator, endTime, args.EndPosition ?? Position,
                                                          args.IsKnockback, args.IsFlinch, args.IsFromGettingThrown, args.IsFromFinisherMove, args.IsDueToHurricane, args.IsIndefinite);
                CancelScheduledAbilityCasts();
            }
            else if (endTime > mStunnedEndTime)
            {
                // Currently Unit is stunned - we need to extend the stun and only the stun so we do not transfer over the knockback properties
                // aka we extend animation components of the stun but not the knockback position or anything else
                StunAttackerId = stunInstigatorId;
                mStunnedEndTime = endTime;
                StunSourceAbility = effectInstigator.ParentAbility.Proto;
                StunSourceEffect = effectInstigator;
                RTSBattleSimExtensions.UxEventStunExtended(mSimulation, this, effectInstigator, endTime);
            }
            return;
        }

        /// <summary>
        /// Predicts whether FinishStun will kill the unit by running the pending knockback damage
        /// through CurrentDamageReceived. Example: knockback damage 30 that still comes to 30 after
        /// modifiers, against 25 hitpoints, gives true.
        /// </summary>
        public bool WillDieWhenStunEnds()
        {
            if (!IsStunned)
            {
                return false;
            }

            KnockbackUnitEffect knockbackEffect = StunSourceEffect as KnockbackUnitEffect;
            if (knockbackEffect != null && (knockbackEffect.Damage != FixedPointNumber.Zero))
            {
                FixedPointNumber dmg = CurrentDamageReceived(knockbackEffect.Damage);
                return dmg >= mHitpoints;
            }

            return false;
        }

        /// <summary>
        /// Knockback damage is applied before the stun fields are reset, because ApplyAttackManual
        /// needs StunAttackerId and StunSourceEffect. The finish event fires after the damage, then
        /// every stun field returns to its idle value.
        /// </summary>
        public void FinishStun()
        {
            if (!IsStunned)
            {
                return;
            }

            // Knockback effect is a bit dangerous.  It bypasses death from stun but we dont want that
            // so apply its damage before finishing the stun
            KnockbackUnitEffect knockbackEffect = StunSourceEffect as KnockbackUnitEffect;
            if (knockbackEffect != null && (knockbackEffect.Damage != FixedPointNumber.Zero))
            {
                DamageValue dmgValue = knockbackEffect.GetDamage(knockbackEffect.Damage, mSimulation, this);

                ApplyAttackManual(dmgValue, StunAttackerId, StunSourceEffect);
            }

            RTSBattleSimExtensions.UxEventStunFinished(mSimulation, this, mSimulation.CurrentGameTime);

            mStunnedEndTime = RTSSimulation.cInvalidGameTime;
            CanBeShattered = false;
            IsThrowVictim = false;
            StunSourceAbility = null;
            StunSourceEffect = null;
            StunAttackerId = -1;
        }

        /// <summary>
        /// The flag is set before the team change, so the charm state is already updated when the
        /// simulation moves the unit to its new team.
        /// </summary>
        public void ChangeCharmStatus(bool charmed, Team newTeam, RTSBaseEffect effectInstigator)
        {
            IsCharmed = charmed;
            mSimulation.ChangeTeamOfUnit(this, newTeam);

            RTSBattleSimExtensions.UxEventUnitCharmed(mSimulation, this, charmed, effectInstigator.ParentProtoAbility.UxId);
        }

        /// <summary>
        /// Rules in order: a set flag with a null lifetime means permanent immunity, which this
        /// call can neither replace nor clear; a null handle clears any timed immunity; an active
        /// timed immunity only has its handle swapped, which may shorten or lengthen it, with no
        /// event and ftueHack ignored; otherwise immunity starts and events fire.
        /// </summary>
        public void SetCannotTakeDamageStatus(RTSBaseEffect effectInstigator, EffectLifeTimeHandle lifetimeHandle, bool ftueHack=false)
        {
            // Can never trump cannottakedamage since it is the strongest status effect we have
            if (CannotTakeDamage && mCannotTakeDamageLifetime.IsNull)
            {
                return;
            }

            // Disabling immunity effects - clear immunity if it exists and return
            if (lifetimeHandle.IsNull)
            {
                ClearCannotTakeDamageStatus();
                return;
            }

            if (mCannotTakeDamageLifetime.IsNotNull)
            {
                mCannotTakeDamageLifetime = lifetimeHandle;
                return;
            }

            mCannotTakeDamageLifetime = lifetimeHandle;
            CannotTakeDamage = true;
            CannotTakeDamageFtueHack = ftueHack;

            if (CannotTakeDamage)
            {
                RTSBattleSimExtensions.UxEventUnitPropertyChanged(mSimulation, null, InstanceID, UnitSetPropertyType.CannotTakeDamage, FixedPointNumber.One);
            }

            if (CannotTakeDamageFtueHack)
            {
                RTSBattleSimExtensions.UxEventUnitPropertyChanged(mSimulation, null, InstanceID, UnitSetPropertyType.CannotTakeDamageFtueHack, FixedPointNumber.One);
            }

            return;
        }

        /// <summary>
        /// Events fire only for flags that were set, then both flags and the handle are reset. This
        /// method has no permanent-immunity guard; that guard sits in the setter, and the expiry
        /// check in UpdateStatusEffects only fires for a non-null handle.
        /// </summary>
        private void ClearCannotTakeDamageStatus()
        {
            if (CannotTakeDamage)
            {
                RTSBattleSimExtensions.UxEventUnitPropertyChanged(mSimulation, null, InstanceID, UnitSetPropertyType.CannotTakeDamage, FixedPointNumber.Zero);
            }

            if (CannotTakeDamageFtueHack)
            {
                RTSBattleSimExtensions.UxEventUnitPropertyChanged(mSimulation, null, InstanceID, UnitSetPropertyType.CannotTakeDamageFtueHack, FixedPointNumber.Zero);
            }

            mCannotTakeDamageLifetime = EffectLifeTimeHandle.Null;
            CannotTakeDamage = false;
            CannotTakeDamageFtueHack = false;
        }

        /// <summary>
        /// Same rules as the damage-immunity setter. The start event here carries effectInstigator,
        /// while the clear event carries null.
        /// </summary>
        public void SetCannotBeHealedStatus(RTSBaseEffect effectInstigator, EffectLifeTimeHandle lifetimeHandle)
        {
            // Can never trump cannot be healed since it is the strongest status effect we have
            if (CannotBeHealed && mCannotBeHealedLifetime.IsNull)
            {
                return;
            }

            // Disabling immunity effects - clear immunity if it exists and return
            if (lifetimeHandle.IsNull)
            {
                ClearCannotBeHealedStatus();
                return;
            }

            if (mCannotBeHealedLifetime.IsNotNull)
            {
                mCannotBeHealedLifetime = lifetimeHandle;
                return;
            }

            mCannotBeHealedLifetime = lifetimeHandle;
            CannotBeHealed = true;

            RTSBattleSimExtensions.UxEventUnitPropertyChanged(mSimulation, effectInstigator, InstanceID, UnitSetPropertyType.CannotBeHealed, FixedPointNumber.One);

            return;
        }

        private void ClearCannotBeHealedStatus()
        {
            if (CannotBeHealed)
            {
                RTSBattleSimExtensions.UxEventUnitPropertyChanged(mSimulation, null, InstanceID, UnitSetPropertyType.CannotBeHealed, FixedPointNumber.Zero);
            }

            mCannotBeHealedLifetime = EffectLifeTimeHandle.Null;
            CannotBeHealed = false;
        }

        /// <summary>
        /// Events fire only on an actual change, so repeated calls with the same value are silent.
        /// </summary>
        public void SetIsProtectedFromSpells(RTSBaseEffect effectInstigator, bool isProtected)
        {
            if (IsProtectedFromSpells == isProtected)
            {
                return;
            }

            IsProtectedFromSpells = isProtected;

            RTSBattleSimExtensions.UxEventUnitPropertyChanged(mSimulation, effectInstigator, InstanceID,
                UnitSetPropertyType.IsProtectedFromSpellsByAbilityCaster,
                IsProtectedFromSpells ? FixedPointNumber.One : FixedPointNumber.Zero);
        }

        // POISON & Damage Over Time
        private void UpdateDamageOverTime()
        {
            // Runs at most once per mUpdateDamageOverTimeRate of game time. Example: last run at
            // 10 s with a 1 s rate gives a due time of 11 s, and earlier updates return at once.
            bool removeFinishedDots = false;

            // If we don't have any damage over time data, ignore.
            if (mDOTs == null || mDOTs.Count == 0)
                return;

            TimeSpan dotUpdateTime = mLastDamageOverTimeUpdate + mUpdateDamageOverTimeRate;
            if (!dotUpdateTime.GameTimerHasFinished(mSimulation))
                return;

            mLastDamageOverTimeUpdate = mSimulation.CurrentGameTime;

            // remove all damage over time effects that have now finished.
            var tmpEnumerator = mDOTs.GetEnumerator();
            // This pass only detects whether anything expired; the actual removal is done in
            // RemoveFinishedDOTs so the collection is not changed while it is enumerated.
            while (tmpEnumerator.MoveNext())
            {
                DamageOverTimeData data = tmpEnumerator.Current.Value;
                if(!data.ExpirationHandle.HasExpired(mSimulation))
                    continue;

                removeFinishedDots = true;
                break;
            }
            if (removeFinishedDots)
                RemoveFinishedDOTs();

            // apply damage over time effects
            var dotValue = StatModifiers.GetValue(this, UnitStatType.DamageOverTime);
            var poisonValue = StatModifiers.GetValue(this, UnitStatType.PoisonOverTime);

            DamageValue dmgValue = new DamageValue(dotValue + poisonValue);
            mSimulation.AddPendingDOTAttack(mSimulation.CurrentGameTime, InstanceID, dmgValue);
        }

        /// <summary>
        /// Two passes: first collect expired entries and fire their finish events, then remove each
        /// one's stat modifier and its entry keyed by EffectInstigator. The scratch list is
        /// allocated once and reused on later calls.
        /// </summary>
        private void RemoveFinishedDOTs()
        {
            if (mRemoveFinishedDOTs == null)
            {
                mRemoveFinishedDOTs = new List<DamageOverTimeData>(mDOTs.Count);
            }
            else
            {
                mRemoveFinishedDOTs.Clear();
            }

            var tmpEnumerator = mDOTs.GetEnumerator();
            while (tmpEnumerator.MoveNext())
            {
                DamageOverTimeData data = tmpEnumerator.Current.Value;
                if (!data.ExpirationHandle.HasExpired(mSimulation))
                    continue;

                mRemoveFinishedDOTs.Add(data);
                RTSBattleSimExtensions.UxEventDotFinished(mSimulation, this, data.EffectInstigator, data.ExpirationHandle, false);
            }

            var tmpEnumerator2 = mRemoveFinishedDOTs.GetEnumerator();
            while (tmpEnumerator2.MoveNext())
            {
                var data = tmpEnumerator2.Current;
                StatModifiers.RemoveModifier(data.StatModTokenId);
                mDOTs.Remove(data.EffectInstigator);
            }
        }

        /// <summary>
        /// Expires every entry whose DotType bit is set in dmgTypesCleared by setting its
        /// expiration handle to the current game time, then reuses the normal removal path. Types
        /// whose bits are clear are left untouched, and an empty mask returns at once.
        /// </summary>
        public void ClearDamageOverTime(RTSBaseEffect effectInstigator, BitVector32 dmgTypesCleared)
        {
            // If we don't have any damage over time data, ignore.
            if (mDOTs == null || mDOTs.Count == 0 || dmgTypesCleared.IsAllClear)
                return;

            EffectLifeTimeHandle effectExpirationInThePast = EffectLifeTimeHandle.FromGameTime(mSimulation.CurrentGameTime);
            int totalModified = 0;
            //  expire all damage over time effects of the cleared types.
            var tmpEnumerator = mDOTs.GetEnumerator();
            while (tmpEnumerator.MoveNext())
            {
                DamageOverTimeData data = tmpEnumerator.Current.Value;
                if (!dmgTypesCleared[(int)data.DotType])
                    continue;

                data.ExpirationHandle = effectExpirationInThePast;
                totalModified++;
            }
            // Removal runs only when at least one entry was marked, so a mask that matches nothing
            // costs no second pass.
            if(totalModified > 0)
                RemoveFinishedDOTs();
        }
        #endregion
    }
}
