/*
 * Selects, paths to and switches between targets for battle units and towers. Each unit keeps a
 * list used as a stack, with the top at the last index, whose entries hold a target id, priority,
 * optional move order and flags for in range, obstruction, building and flare.
 * TryToReachNextTarget walks the stack from the top, drops dead or unreachable entries and asks
 * TryToReachTarget for a path. That path may instead name an obstruction, which is pushed directly
 * above the target it blocks. SwitchCurrentTargetStackData pops the chosen entry into
 * mCurrentTargetStackData and EngageCurrentUnitTarget turns it into Target, an order and an AI
 * state, while path queries share a per-frame budget and flares, taunts, wall-removal repaths and
 * ability changes rewrite the stack.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;
using Random = UnityEngine.Random;

/*
   TargetsStack - allows the unit to have a list of targets which is prioritized by the lastly added targets - which means I can add new targets to the
   stack. For example: I can keep my current target in the stack when I find a higher priority unit to shoot at (rather than completely losing the current target).
 */
namespace EVVONEX.PELMEVEL.RTS
{
    public sealed partial class RTSBattleObject : RTSSimObject
    {
        /// <summary>
        /// Builds a spawner component from the card reference and assigns UnitSpawner only when
        /// Initialize reports success; on failure the new component is dropped and UnitSpawner
        /// keeps whatever value it already had.
        /// </summary>
        internal void InitializeSpawnerParameters(ProtoData.RuntimeCardReference castUnit)
        {
            var spawner = new UnitSpawnerComponent(this);
            if (spawner.Initialize(castUnit) == false)
            {
                return;
            }

            UnitSpawner = spawner;
        }

        /// <summary>
        /// Returns the spell stored by TowerSetDynamicSpell; it becomes an ability only later, when
        /// InitializeDynamicTowerAbility runs.
        /// </summary>
        public ProtoData.RuntimeSpellReference TowerDynamicSpell
        {
            get { return mTowerDynamicSpell; }
        }

        public void TowerSetDynamicSpell(ProtoData.RuntimeSpellReference castSpell)
        {
            mTowerDynamicSpell = castSpell; // don't initialize now , in case we're initializing prior to the unit object initialization pieces that happen in the constructor
        }

        /// <summary>
        /// Turns the stored tower spell into an extra ability once the unit is set up. Nothing
        /// happens when no spell was set or AddAdditionalSpell returns null. A positive
        /// InitialCastDelay becomes a game timer the ability must wait out before its first cast,
        /// and a positive RecastCooldown replaces the ability's cooldown; zero or negative values
        /// leave the ability's own defaults in place.
        /// </summary>
        private void InitializeDynamicTowerAbility()
        {
            if (mTowerDynamicSpell.IsNull)
            {
                return;
            }

            var addedAbility = AddAdditionalSpell(mTowerDynamicSpell);
            if (addedAbility == null)
            {
                return;
            }

            if (mTowerDynamicSpell.Spell.Ability.SpellUsage.InitialCastDelay > TimeSpan.Zero)
            {
                var readyTimer = mSimulation.GameTimerCreate(mTowerDynamicSpell.Spell.Ability.SpellUsage.InitialCastDelay);
                addedAbility.SetReadyTimer(readyTimer);
            }

            if (mTowerDynamicSpell.Spell.Ability.SpellUsage.RecastCooldown > TimeSpan.Zero)
            {
                addedAbility.CooldownTimeOverride = mTowerDynamicSpell.Spell.Ability.SpellUsage.RecastCooldown;
            }
        }

        public PotentialTargetsFinder TargetsFinder { get; private set; }

        /// <summary>
        /// Per-tick tower state machine. A tower that cannot attack and has no dynamic spell never
        /// changes state here, and states other than the four handled cases are left untouched.
        /// </summary>
        private void UpdateTowerAI()
        {
            if (!ProtoUnit.CanAttack && mTowerDynamicSpell.IsNull)
            {
                return;
            }

            switch (AIState)
            {
                case AIStateType.SummonPause:
                {
                    UpdateTowerSummonPauseState();
                    break;
                }
                case AIStateType.Idle:
                {
                    UpdateTowerIdleState();
                    break;
                }
                case AIStateType.Attacking:
                {
                    UpdateTowerAttackingState();
                    break;
                }
                case AIStateType.MovingToIdle:
                {
                    // While an ability is still in use the tower stays in MovingToIdle; once it
                    // ends the tower drops to Idle and searches in the same tick instead of
                    // waiting for the next one.
                    if (AttackingWithAbility == false)
                    {
                        AIState = AIStateType.Idle;
                        UpdateTowerIdleState();
                    }
                    break;
                }
            }
        }


        /// <summary>
        /// Keeps the tower in SummonPause until the spawn-finish timer has run out, then lets it
        /// start searching for targets.
        /// </summary>
        private void UpdateTowerSummonPauseState()
        {
            if (mSpawnFinishTime.GameTimerHasFinished(mSimulation))
            {
                AIState = AIStateType.Idle;
            }
        }

        private void UpdateTowerIdleState()
        {
            // mSkipSearchUpdates throttles searching: it is decremented every tick and a search
            // runs only once it goes negative. For example, a value of 2 gives two skipped ticks
            // (1, then 0) and a search on the third (-1). The counter keeps dropping while
            // PauseTargetSearching is set, so the first unpaused tick searches at once.
            mSkipSearchUpdates--;
            if (mSkipSearchUpdates >= 0)
            {
                return;
            }

            if (PauseTargetSearching)
            {
                return;
            }

            // On success the state passes through MovingToTarget into Attacking in one step, the
            // same order EngageCurrentUnitTarget uses for targets already in range. With nothing
            // found, an ability that is still selected is aborted so it does not stay pending with
            // no target.
            if (SelectFirstPossibleTarget())
            {
                AIState = AIStateType.MovingToTarget;
                AIState = AIStateType.Attacking;
            }
            else if (CurrentAbilityUsage.AbilityIndex != -1)
            {
                AbortCurrentNonPassiveAbilityDueToNoAcceptableTargets();
            }

            // Runs after every search, successful or not, so the next search time is set even when
            // a target was found.
            SetNextSearchTime();
        }

        /// <summary>
        /// Drops the target as soon as it leaves the range of the ability in use; MovingToIdle then
        /// returns the tower to Idle once that ability is no longer in use. No range check happens
        /// while the ability usage is invalid.
        /// </summary>
        private void UpdateTowerAttackingState()
        {
            if (CurrentAbilityUsage.IsInvalid)
            {
                return;
            }

            FixedPointNumber distanceFoundThatWeDontCareAbout;
            if (Target != null && IsTargetWithinRange(Target, out distanceFoundThatWeDontCareAbout, CurrentAbilityUsage.AbilityIndex) == false)
            {
                Target = null;
                AIState = AIStateType.MovingToIdle;
            }
        }
        /// <summary>
        /// Applies mCurrentTargetStackData, so SwitchCurrentTargetStackData must have run first. An
        /// entry flagged in range goes straight to Attacking and its move order is not started;
        /// otherwise the stored order is post-initialized and the unit moves toward the target.
        /// </summary>
        private void EngageCurrentUnitTarget()
        {
            Target = mSimulation.InstanceTable.GetUnitByInstanceID(mCurrentTargetStackData.UnitId);
            mCurrentOrder = mCurrentTargetStackData.MoveOrder;
            if (CurrentAbilityUsageOrFirstNonPassiveAbilityIndex == -1)
            {
                BFDebug.Assert("CurrentAbilityUsageOrFirstNonPassiveAbilityIndex != -1: {0}, {1}", this, Target);
            }

            if (mCurrentTargetStackData.IsAlreadyInRange)
            {
                // must set this MovingToTarget then Attacking due to the RTSBattleObject state machine
                AIState = AIStateType.MovingToTarget;
                AIState = AIStateType.Attacking;
                return;
            }

            if (CurrentOrder == null)
            {
                BFDebug.Assert("CurrentOrder != null: {0}, {1}", this, Target);
            }

            var moveOrder = CurrentOrder as MoveWithPathOrder;
            var targetMoveOrder = CurrentOrder as MoveWithTargetPathOrder;
            var sharedPathOrder = CurrentOrder as MoveWithSharedPathOrder;

            // Only the matching one of the three path order kinds gets PostInitialize; any other
            // order type goes to MovingToTarget without it.
            if (moveOrder != null)
            {
                moveOrder.PostInitialize();
            }
            else if (targetMoveOrder != null)
            {
                targetMoveOrder.PostInitialize();
            }
            else if (sharedPathOrder != null)
            {
                sharedPathOrder.PostInitialize();
            }

            AIState = AIStateType.MovingToTarget;
        }

        private void EngageCurrentLocationTarget()
        {
            BFDebug.Assert("Not implemented yet: {0}", this);
        }

        /// <summary>
        /// Runs the search with a freshly constructed TryToReachTargetParams; inside the stack walk
        /// its IsPlayerOrder is replaced per entry by that entry's flare flag.
        /// </summary>
        private int TryToReachNextTarget()
        {
            return TryToReachNextTarget(new TryToReachTargetParams());
        }

        /// <summary>
        /// Grabs either the previous obstruction target if applicable, the next target from the stack, or the next possible valid target
        /// and tries to a path to that target.  Populates mTargetsStack with TargetStackData objects for the possible targets
        /// considered until we find one we can reach.
        /// </summary>
        /// <returns>The index into mTargetsStack for the valid Target, or -1 if no valid Target was found</returns>
        private int TryToReachNextTarget(TryToReachTargetParams args)
        {
            var currentProtoAbilityId = this.CurrentAbilityUsageOrFirstNonPassiveAbilityIndex;
            // Without a usable ability there is no range to test or path to plan, so the stack is
            // left untouched and -1 is returned.
            if (currentProtoAbilityId == -1)
            {
                return -1;
            }

            var instanceTable = mSimulation.InstanceTable;
            // Despite its name, this is true while the simulation still has pathfinding budget
            // this frame; false means no new path queries may be made.
            var shouldLimitExpensivePathQueries = mSimulation.CanUnitUpdatePathfindStillThisFrame;
            bool willFinishPathingOnAnotherFrame = false;
            bool isExemptFromPathfindLimit = false;
            // Enemy units are exempt from the per-frame budget while the attackers are on their
            // last non-defensive building: the budget is read once here and not rechecked inside
            // the loop. The exemption is granted only when budget is available at the start.
            if (shouldLimitExpensivePathQueries && this.Team == Team.Enemy && mSimulation.BuildingAttackers.IsAttackerOnLastNonDefensiveBuilding)
            {
                isExemptFromPathfindLimit = true;
            }

            // default the unit variable to null so our GetNextTarget calls will populate it via instanceTable.GetUnitByInstanceID
            RTSBattleObject unit = null;
            TargetStackData tsde;
            int targetIndex = -1;
            // A building target that was blocked by an obstruction resumes on that same
            // obstruction, which is pushed back on top; if the obstruction has died, the normal
            // stack walk runs instead.
            var previousTargetWasObstruction = this.ShouldUsePreviousObstructionTarget();
            if (previousTargetWasObstruction)
            {
                tsde = mPrevObstructionData.ObstructionData;
                unit = instanceTable.GetUnitIfAlive(tsde.UnitId);
                if (unit == null)
                {
                    previousTargetWasObstruction = false;
                }
                else
                {
                    targetIndex = this.AddTargetToStack(tsde);
                }
            }

            // Walks the stack from the top. Dead or missing units and unreachable non-flared
            // entries are removed and the next entry is tried; entries with an existing move order
            // or still in range are used as they are; anything else costs a path query.
            while (!previousTargetWasObstruction)
            {
                targetIndex = this.GetNextTargetFromStack(out tsde);
                if (targetIndex == -1)
                {
                    break;
                }

                unit = instanceTable.GetUnitByInstanceID(tsde.UnitId);
                
                if (unit == null || unit.IsDead)
                {
                    this.RemoveTargetStackElement(targetIndex);
                    continue;
                }
                if (tsde.MoveOrder != null)
                {
                    // the target already has a move order, so it can be re-engaged as it is
                    break;
                }

                // An entry marked in range is re-checked against the current ability; if the
                // target has left range, the entry falls through to pathing rather than being
                // dropped.
                if (tsde.IsAlreadyInRange)
                {
                    FixedPointNumber distanceFoundThatWeDontCareAbout = FixedPointNumber.NegativeOne;
                    if (currentProtoAbilityId >= 0 && IsTargetWithinRange(unit, out distanceFoundThatWeDontCareAbout, currentProtoAbilityId))
                    {
                        break;
                    }
                }

                if (shouldLimitExpensivePathQueries && isExemptFromPathfindLimit == false)
                {
                    shouldLimitExpensivePathQueries = mSimulation.CanUnitUpdatePathfindStillThisFrame;
                }

                // Once the budget is gone the walk stops with -1 and the unit is registered in the
                // target-searching queue; the stack is left as it is, without removing the entry
                // being looked at.
                if (shouldLimitExpensivePathQueries == false)
                {
                    willFinishPathingOnAnotherFrame = true;
                    targetIndex = -1;
                    break;
                }

                TargetStackData tsdr;
                // Copies the caller's params so each entry's own flare flag decides whether it is
                // pathed as a player order, without changing args for later entries or the
                // fallback search.
                var args2 = args;
                args2.IsPlayerOrder = tsde.IsFlared;
                var foundPath = this.TryToReachTarget(unit, tsde.TargetPriority, args2, out tsdr);
                // A failed query removes the entry unless it was flared and the query still
                // produced a move order.
                if (foundPath == false)
                {
                    if (tsde.IsFlared && tsdr.MoveOrder != null)
                    {
                        // a flared target keeps the path data it got, so it is not removed from the stack
                    }
                    else
                    {
                        this.RemoveTargetStackElement(targetIndex);
                        continue;
                    }
                }

                // A different unit id means the path led to an obstruction; it is pushed above the
                // original entry, which stays beneath it in the stack.
                if (tsdr.UnitId != tsde.UnitId)
                {
                    BFDebug.Assert(tsdr.IsObstruction, "retryData.IsObstruction {0}: {1} -> {2}", instanceTable.GetUnitByInstanceID(tsdr.UnitId), this, unit);

                    // copy off the tsdr data for the new target unit - we must re-insert into the stack to ensure we have the correct tsde.UnitId
                    targetIndex = this.AddTargetToStack(tsdr);

                    tsde = tsdr;
                }
                else
                {
                    // replace whatever entry we had with the tsdr
                    tsde.Clear();
                    tsde = tsdr;
                    // The fresh path data is written back at the same index, so the entry keeps
                    // its place in the stack.
                    mTargetsStack[targetIndex] = tsde;
                }

                break; // success!
            }

            // Three outcomes: a deferred search queues the unit; an exhausted stack falls back to
            // picking new candidates; otherwise a flared target, or an obstruction reached for
            // one, raises a UX event once per distinct target id, tracked in mLastFlareUxTarget.
            if (willFinishPathingOnAnotherFrame)
            {
                mSimulation.RegisterUnitForTargetSearchingQueue(this);
            }
            else if (previousTargetWasObstruction == false && targetIndex == -1)
            {
                targetIndex = this.AddNextPossibleTargetToStack(args);
            }
            else if (mTargetsStack[targetIndex].IsFlared || mTargetsStack[targetIndex].IsFlareObstruction)
            {
                if (mLastFlareUxTarget != mTargetsStack[targetIndex].UnitId)
                {
                    mSimulation.UxEventUnitRespondingToFlare(this);
                    mLastFlareUxTarget = mTargetsStack[targetIndex].UnitId;
                }
            }

            return targetIndex;
        }

        /// <summary>
        /// Asks SelectNextPossibleTarget for candidates one after another, startIndex carrying its
        /// position between calls, until one is accepted. A candidate already in range is pushed
        /// without a path. Candidates the building attackers may not target are skipped, and
        /// unreachable ones are recorded as impossible for the current ability and skipped. When
        /// the budget runs out the loop stops and -1 is returned.
        /// </summary>
        private int AddNextPossibleTargetToStack(TryToReachTargetParams tryToReachTargetArgs)
        {
            var ability = this.CurrentAbilityUsageOrFirstNonPassiveAbility.Proto;
            int targetIndex = -1;

            int startIndex = -1;
            RTSBattleObject target;
            FixedPointNumber targetPriority;
            while (this.SelectNextPossibleTarget(ref startIndex, out target,out targetPriority))
            {
                // Range is tested shape against shape for the current ability, with clipping
                // counted as in range, the same test CanContinueAttackWithAbility uses.
                var rangeResult = this.GetRangeResultForCurrentAbility(this.ActionObstruction, target.ActionObstruction);
                if (rangeResult.Result == ShapeRangeResult.InRange || rangeResult.Result == ShapeRangeResult.Clipping)
                {
                    TargetStackData tsde = TargetStackData.ForUnitWithoutPath(this, target, targetPriority);
                    tsde.IsAlreadyInRange = true;
                    targetIndex = this.AddTargetToStack(tsde);
                    break;
                }

                if (this.mSimulation.BuildingAttackers.CanAttackerTargetUnit(this,target) == false)
                {
                    continue;
                }

                // The budget is checked only after the cheaper range and attacker checks, so an
                // in-range candidate is still taken when no path queries are left.
                bool canUpdatePathfind = mSimulation.CanUnitUpdatePathfindStillThisFrame;
                if (canUpdatePathfind == false)
                {
                    break;
                }

                TargetStackData tsdr;
                bool targetReachable = this.TryToReachTarget(target, targetPriority, tryToReachTargetArgs, out tsdr);
                if (targetReachable == false)
                {
                    this.AddImpossibleTarget(target, ability,false,false);
                    continue;
                }

                // An obstruction result pushes the intended target first and the obstruction above
                // it, the order SwitchCurrentTargetStackData relies on when it looks one entry
                // below. Example: an empty stack becomes [target, wall] and index 1 is returned.
                if (tsdr.IsObstruction)
                {
                    TargetStackData tsdeUnitTarget = TargetStackData.ForUnitWithoutPath(this, target, targetPriority);
                    this.AddTargetToStack(tsdeUnitTarget);
                }

                targetIndex = this.AddTargetToStack(tsdr);
                break;
            }

            return targetIndex;
        }

        /// <summary>
        /// Looks for a way to attack target and fills data with it: a cached group path, a direct
        /// reachable path, an obstruction to clear first, or, for player orders only, a path that
        /// does not reach the target. Returns false when none applies. On success, player orders
        /// mark the entry as flared, or as a flare obstruction when an obstruction was chosen.
        /// </summary>
        public bool TryToReachTarget(RTSBattleObject target, FixedPointNumber targetPriority, TryToReachTargetParams args, out TargetStackData data)
        {
            data = TargetStackData.Invalid;

            if (target == null)
            {
                BFDebug.Assert("target != null");
                return false;
            }

            // grab the pather for use in the next couple of blocks
            var pather = mSimulation.Grid.Pather;

            GridPath gridPath = null;
            // The current ability's proto id, or ProtoId.Null when the unit has none, is passed to
            // CanUseCachedPath and to the obstruction handling.
            EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId currentAbilityID = CurrentAbilityUsageOrFirstNonPassiveAbility != null ? CurrentAbilityUsageOrFirstNonPassiveAbility.Proto.Id : EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId.Null;

            // Only enemy units in a unit group try a cached path, and only when the caller did not
            // force fresh pathing; if MoveWithSharedPathOrder.Create returns null, data stays
            // unset and the normal query below runs.
            if (args.ForceIgnorePathSharing == false && this.Team == Team.Enemy && this.AssignedUnitGroup != null && this.AssignedUnitGroup.CanUseCachedPath(this, target, currentAbilityID, out gridPath))
            {
                MoveWithSharedPathOrder moveOrder = MoveWithSharedPathOrder.Create(this, target, gridPath, args.IsPlayerOrder);
                if (moveOrder != null)
                {
                    data = TargetStackData.ForUnitWithPath(this, target, targetPriority, moveOrder);
                    data.UsesSharedPath = true;
                }
            }

            bool reachableResult = false;
            if (data.UsesSharedPath)
            {
                // the shared path order is used as it is
            }
            else if ((reachableResult = pather.ReachablePath(this, target, out gridPath)) == false || pather.CanGetInAttackRangeOfTarget == false)
            {
                // With no free space around the target there is nowhere to stand, so neither an
                // obstruction nor a fallback path is tried.
                if (pather.NoFreeSpaceAroundTarget)
                {
                    return false;
                }

                bool failedDueToOverrideTargetPathInvalid;
                if (TryToReachTargetHandleObstructionTargetOverride(target, ref targetPriority, args, currentAbilityID, pather, ref gridPath, ref data, out failedDueToOverrideTargetPathInvalid) == false)
                {
                    // A non-player failure is reported to the building attackers as a free-space
                    // problem, except when it came from the obstruction's own path being invalid.
                    if (args.IsPlayerOrder == false && failedDueToOverrideTargetPathInvalid == false)
                    {
                        this.mSimulation.BuildingAttackers.OnUnitFailedToGetPathDueToFreeSpaces(this, target);
                    }

                    if (args.IsPlayerOrder == false)
                    {
                        return false;
                    }

                    // Player orders still get an entry built on the unreachable path, as long as
                    // the pather returned one.
                    if (gridPath == null) // GridPath is output ref value from CanReachPathTerminus
                    {
                        return false;
                    }

                    var reachablePath = gridPath;
                    data = TargetStackData.ForUnitAndUnReachablePath(this, target, targetPriority, reachablePath);
                }
            }
            else if (pather.ObstructionTargetOverrideId != -1)
            {
                bool failedDueToOverrideTargetPathInvalid;
                if (TryToReachTargetHandleObstructionTargetOverride(target, ref targetPriority, args, currentAbilityID, pather, ref gridPath, ref data, out failedDueToOverrideTargetPathInvalid) == false)
                {
                    return false;
                }
            }
            else
            {
                if (gridPath == null) // GridPath is output ref value from CanReachPathTerminus
                {
                    return false;
                }

                data = TargetStackData.ForUnitAndReachablePath(this, target, targetPriority, gridPath);
            }

            if (data.IsInvalid)
            {
                return false;
            }

            if (args.IsPlayerOrder)
            {
                if (data.IsObstruction)
                {
                    data.IsFlareObstruction = true;
                }
                else
                {
                    data.IsFlared = true;
                }
            }

            return true;
        }

        /// <summary>
        /// Turns the obstruction the pather reported into the stack entry. A shared obstruction is
        /// preferred: it is used without a path if already in range, or with its own path when that
        /// path hits no further obstruction and ends within attack range. Otherwise the regular
        /// override unit is used, without a path if in range or with a path to it. Every success
        /// marks data as an obstruction and records whether it is a wall.
        /// </summary>
        private bool TryToReachTargetHandleObstructionTargetOverride(RTSBattleObject target, ref FixedPointNumber targetPriority, TryToReachTargetParams args, ProtoId currentProtoAbilityId, RTSGridPather pather, ref GridPath reachablePath, ref TargetStackData data, out bool failedDueToOverrideTargetPathInvalid)
        {
            failedDueToOverrideTargetPathInvalid = false;

            if (pather.ObstructionTargetOverrideId == -1)
            {
                return false;
            }

            // The id is copied before the shared-obstruction query below, after which
            // pather.ObstructionTargetOverrideId is read again to judge that query.
            var overrideTargetId = pather.ObstructionTargetOverrideId;

            // The pather naming the target itself as its obstruction raises an assert and pauses
            // the editor on the next update; the method then continues with it as the override.
            if (overrideTargetId == target.InstanceID)
            {
                mSimulation.PauseEditorOnNextUpdate = true;
                BFDebug.Assert("{0} targeting {1} got a path which returned the target as the obstruction override", this, target);
            }

            RTSBattleObject overrideTarget = null;
            bool isInRangeOfSharedObstructionTargetOverride = false;

            if (pather.SharedObstructionTargetOverrideId != -1)
            {
                overrideTarget = mSimulation.InstanceTable.GetUnitByInstanceID(pather.SharedObstructionTargetOverrideId);
                GridPath sharedPath = null;
                if (pather.InRangeOfSharedObstructionTargetOverride == true)
                {
                    isInRangeOfSharedObstructionTargetOverride = true;
                    data = TargetStackData.ForUnitWithoutPath(this, overrideTarget, targetPriority);
                    data.IsAlreadyInRange = true;
                }
                else
                {
                    sharedPath = pather.ReachablePath(this, overrideTarget);
                }
                            
                // A shared path is kept only when it exists, hit no further obstruction and can
                // reach attack range; otherwise overrideTarget is cleared and the regular override
                // is used below.
                if (isInRangeOfSharedObstructionTargetOverride == false)
                {
                    if (sharedPath != null && pather.ObstructionTargetOverrideId == -1 && pather.CanGetInAttackRangeOfTarget)
                    {
                        reachablePath = sharedPath;
                    }
                    else
                    {
                        overrideTarget = null;
                    }
                }
            }

            if (isInRangeOfSharedObstructionTargetOverride)
            {
                // data was already set for the shared obstruction target above
            }
            else if (overrideTarget != null)
            {
                if (reachablePath == null) // GridPath is output ref value from CanReachPathTerminus
                {
                    return false;
                }
                data = TargetStackData.ForUnitAndReachablePath(this, overrideTarget, targetPriority, reachablePath);
            }
            else
            {
                overrideTarget = mSimulation.InstanceTable.GetUnitByInstanceID(overrideTargetId);
                if (overrideTarget == null)
                {
                    BFDebug.Assert("overrideTarget == null: #{0}, {1} {2} -> {3}", overrideTargetId, this, currentProtoAbilityId, target);
                    return false;
                }

                int currentAbilityIndex = this.CurrentAbilityUsageOrFirstNonPassiveAbilityIndex;
                FixedPointNumber distanceFoundThatWeDontCareAbout = FixedPointNumber.NegativeOne;
                if (currentAbilityIndex >= 0 && IsTargetWithinRange(overrideTarget, out distanceFoundThatWeDontCareAbout, currentAbilityIndex))
                {
                    data = TargetStackData.ForUnitWithoutPath(this, overrideTarget, targetPriority);
                    data.IsAlreadyInRange = true;
                }
                else
                {
                    // When the most recent query could not reach attack range, the obstruction
                    // needs a path of its own; if that query fails, the caller is told it was the
                    // obstruction's path that was invalid.
                    if (pather.CanGetInAttackRangeOfTarget == false)
                    {
                        GridPath gridPath;
                        bool reachableResult = pather.ReachablePath(this, overrideTarget, out gridPath);
                        if (reachableResult == false)
                        {
                            failedDueToOverrideTargetPathInvalid = true;
                            return false;
                        }

                        reachablePath = gridPath;
                    }

                    if (reachablePath == null) // GridPath is output ref value from CanReachPathTerminus
                    {
                        return false;
                    }

                    data = TargetStackData.ForUnitAndReachablePath(this, overrideTarget, targetPriority, reachablePath);
                }
            }

            // Both flags are set on every successful route through this method, including the
            // already-in-range cases.
            data.IsWall = overrideTarget != null && overrideTarget.IsWall; 
            data.IsObstruction = true;

            return true;
        }

        /// <summary>
        /// After an ability switch, entries tied to a different ability are dropped so the stack
        /// only holds targets chosen for the new one; entries without an ability stay. Skipped when
        /// no ability was active before or the unit has a single ability.
        /// </summary>
        private void TargetingHandleAbilityChange(int prevAbilityIndex, int nextAbilityIndex)
        {
            if (prevAbilityIndex == -1)
            {
                return;
            }

            if (Abilities.Count > 1)
            {
                this.RemoveNonMatchingAbilitiesFromTargetStack(nextAbilityIndex);
            }
        }

        /// <summary>
        /// A fresh target search is needed when no ability was active, when the new ability asks
        /// for one, or when the two abilities target different relation types; otherwise the
        /// current target can be kept.
        /// </summary>
        private bool ShouldFindNewTarget(int lastAbilityIndex, int desiredAbilityIndex)
        {
            if (lastAbilityIndex == -1)
            {
                return true;
            }

            var theNewAbility = Abilities[desiredAbilityIndex];
            if (theNewAbility.Proto.FindNewTarget)
            {
                return true;
            }

            var lastAbility = Abilities[lastAbilityIndex];
            if (lastAbility.Proto.RelationTypes != theNewAbility.Proto.RelationTypes)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The current Target can be kept for the new ability only if that ability may target it,
        /// it is in range or clipping the range shape, and it is not being thrown.
        /// </summary>
        private bool CanContinueAttackWithAbility(int lastAbilityIndex, int desiredAbilityIndex)
        {
            var theNewAbility = Abilities[desiredAbilityIndex];
            if (CanTargetExplicitUnit(Target, theNewAbility, false))
            {
                var rangeResult = GetRangeResultForAbility(ActionObstruction, Target.ActionObstruction, desiredAbilityIndex);
                if ((rangeResult.Result == ShapeRangeResult.Clipping || rangeResult.Result == ShapeRangeResult.InRange) && Target.IsThrowVictim == false)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Redirects an enemy unit to the current flare target. Units that ignore player orders or
        /// flares, that finished spawning after the flare was placed, that ignore flares until
        /// their current target ends, or that already target or stack the flare are left alone.
        /// </summary>
        private void UpdateFlaredTargetResponse()
        {
            if (this.Team != Team.Enemy)
            {
                return;
            }

            if (this.AIType.RespectsPlayerOrders() == false)
            {
                return;
            }

            if (this.UnitBehavior.IgnoresFlares)
            {
                return;
            }

            if (mSimulation.FlareAttackPlacementTime < this.SpawnFinishTime)
            {
                return;
            }

            if (this.IgnoreFlareChecksUntilAfterCurrentTarget)
            {
                return;
            }

            RTSBattleObject flaredTarget = mSimulation.FlareAttackTarget;
            if (flaredTarget == null || flaredTarget.IsDead)
            {
                return;
            }

            if (flaredTarget == this.Target)
            {
                // If we are already traveling to attack this unit, then what we're already doing will pull us into range -> MovingToTarget -> and Attacking automatically
                return;
            }

            if (this.TargetStackHandlesFlare(true))
            {
                // Unit has already handled the flared target before the last Target switch
                return;
            }

            // Idle-like states keep their state; moving or attacking units drop to MovingToIdle
            // with orders cleared. Any other state returns before the stack is touched.
            switch (this.AIState)
            {
                case AIStateType.SummonPause:
                case AIStateType.Idle:
                case AIStateType.MovingToIdle:
                {
                    break;
                }
                case AIStateType.Attacking:
                case AIStateType.MovingToTarget:
                case AIStateType.MovingToLocation:
                {
                    AIState = AIStateType.MovingToIdle;
                    ClearAIOrders(true);
                    break;
                }
                default:
                {
                    return;
                }
            }

            // The whole stack is replaced by a single flared entry at priority zero, so the flare
            // is the only target left.
            ClearAllTargetsFromStack();
            this.ClearTarget();

            var tsde = TargetStackData.ForUnitWithoutPath(this, flaredTarget, FixedPointNumber.Zero);
            tsde.IsFlared = true;

            int currentAbilityIndex = this.CurrentAbilityUsageOrFirstNonPassiveAbilityIndex;
            FixedPointNumber distanceFoundThatWeDontCareAbout = FixedPointNumber.NegativeOne;
            // An in-range flag lets EngageCurrentUnitTarget go straight to Attacking without a
            // move order.
            if (currentAbilityIndex >= 0 && IsTargetWithinRange(flaredTarget, out distanceFoundThatWeDontCareAbout, currentAbilityIndex))
            {
                // since we were in range of the currently used ability, we should go ahead and stay in place and attack when the time is ready
                tsde.IsAlreadyInRange = true;
            }

            this.AddTargetToStack(tsde);
        }

        /// <summary>
        /// Only acts when a flare existed before. HandleFlareTargetRemoved runs first because it
        /// reads the current entry's IsFlareObstruction flag, which ClearFlareDataFromTargetStack
        /// then resets on the current entry and on every stacked entry.
        /// </summary>
        public void HandleFlareTargetChange(RTSBattleObject oldFlareTarget, RTSBattleObject newFlareTarget)
        {
            if (oldFlareTarget == null)
            {
                return;
            }

            if (oldFlareTarget != null)
            {
                if (newFlareTarget == null)
                {
                    this.HandleFlareTargetRemoved();
                }

                // we only want to deal with one flared target per unit
                this.ClearFlareDataFromTargetStack();
            }
        }

        /// <summary>
        /// Applies only while the current entry is an obstruction taken for the flare. The top
        /// stack entry is removed, and a moving or attacking unit is sent to MovingToIdle with
        /// orders cleared so it picks its next target.
        /// </summary>
        private void HandleFlareTargetRemoved()
        {
            if (mCurrentTargetStackData.IsFlareObstruction == false)
            {
                return;
            }

            if (this.HasTargetsInStack == false)
            {
                return;
            }
            
            var tsdeIndex = mTargetsStack.Count - 1;
            var tsde = mTargetsStack[tsdeIndex];

            RTSBattleObject unit = mSimulation.InstanceTable.GetUnitByInstanceID(tsde.UnitId);

            switch (AIState)
            {
                case AIStateType.MovingToTarget:
                case AIStateType.Attacking:
                    AIState = AIStateType.MovingToIdle;
                    ClearAIOrders(false);
                    break;
            }

            this.RemoveTargetStackElement(tsdeIndex);
        }

        /// <summary>
        /// Checks whether a unit waiting on a stationary obstruction should repath after walls were
        /// removed.
        /// </summary>
        public bool ShouldRepathForWallsRemovedThreshold()
        {
            if (this.Target == null)
            {
                return false;
            }

            if (this.CurrentAbility == null)
            {
                return false;
            }

            RTSBattleObject target = this.Target;

            if (target.MoveSpeed != FixedPointNumber.Zero)
            {
                return false;
            }

            if (mCurrentTargetStackData.IsObstruction == false)
            {
                return false;
            }

            if (mCurrentTargetStackData.IsFlared)
            {
                return false;
            }

            if (this.HasTargetsInStack == false)
            {
                return false;
            }

            int tsdeIndex = mTargetsStack.Count - 1;
            var tsde = mTargetsStack[tsdeIndex];

            RTSBattleObject unit = mSimulation.InstanceTable.GetUnitByInstanceID(tsde.UnitId);

            if (unit == null || unit.IsDead)
            {
                switch (AIState)
                {
                    case AIStateType.MovingToTarget:
                    case AIStateType.Attacking:
                        AIState = AIStateType.MovingToIdle;
                        ClearAIOrders(false);
                        break;
                }

                this.RemoveTargetStackElement(tsdeIndex);
                return true;
            }

            return true;
        }

        /// <summary>
        /// Repaths toward the top stack entry and swaps in the new data, then restarts the state
        /// machine via MovingToIdle. A stack emptied since the unit was queued leaves nothing to repath.
        /// </summary>
        public bool HandleRepathForWallsRemovedThreshold()
        {
            // Returns false only when the new path query fails, leaving the stack unchanged; an
            // empty stack or a dead top entry counts as handled. The current entry's flare flag
            // decides whether the repath is a player order.
            RTSBattleObject target = this.Target;

            if (this.HasTargetsInStack == false)
            {
                return true;
            }

            int tsdeIndex = mTargetsStack.Count - 1;
            var tsde = mTargetsStack[tsdeIndex];

            RTSBattleObject unit = mSimulation.InstanceTable.GetUnitByInstanceID(tsde.UnitId);

            if (unit == null || unit.IsDead)
            {
                switch (AIState)
                {
                    case AIStateType.MovingToTarget:
                    case AIStateType.Attacking:
                        AIState = AIStateType.MovingToIdle;
                        ClearAIOrders(false);
                        break;
                }

                this.RemoveTargetStackElement(tsdeIndex);
                return true;
            }

            TargetStackData tsdeRetryData;

            TryToReachTargetParams args = new TryToReachTargetParams()
            {
                IsPlayerOrder = mCurrentTargetStackData.IsFlared,
            };

            bool reachTarget = TryToReachTarget(unit, tsde.TargetPriority, args, out tsdeRetryData);
            if (reachTarget == false)
            {
                return false;
            }

            // The old entry is cleared before the retry data replaces it at the same index,
            // keeping its place in the stack.
            tsde.Clear();
            mTargetsStack[tsdeIndex] = tsdeRetryData;

            switch (AIState)
            {
                case AIStateType.MovingToTarget:
                case AIStateType.Attacking:
                    AIState = AIStateType.MovingToIdle;
                    ClearAIOrders(false);
                    break;
            }

            return true;
        }

        #region Target Stack Helpers

        /// <summary>
        /// Also false before the list is first allocated, since AddTargetToStack creates it on
        /// first use.
        /// </summary>
        private bool HasTargetsInStack
        {
            [DebuggerStepThrough]
            get { return mTargetsStack != null && mTargetsStack.Count > 0; }
        }

        public bool TargetIsObstruction
        {
            [DebuggerStepThrough]
            get { return Target != null && mCurrentTargetStackData.IsObstruction; }
        }

        /// <summary>
        /// Linear scan of every entry; unlike HasTargetsInStack it expects the list to exist.
        /// </summary>
        private bool HasTargetInStack(RTSBattleObject target)
        {
            int targetId = target.InstanceID;
            for (int i = 0; i < mTargetsStack.Count; i++)
            {
                if (mTargetsStack[i].UnitId == targetId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Calls with one argument bind to this overload rather than the one taking isPopping,
        /// because C# prefers the candidate that needs no default argument; it removes the entry
        /// without clearing it.
        /// </summary>
        private void RemoveTargetStackElement(int stackIndex)
        {
            mTargetsStack.RemoveAt(stackIndex);
        }

        private void AddTargetStackElement(TargetStackData newTop)
        {
            mTargetsStack.Add(newTop);
        }

        /// <summary>
        /// Moves the last entry matching target to the top so it is tried next, keeping the others
        /// in order. Returns false when target is not in the stack; a one-entry stack only reports
        /// whether it already matches. Example: [A, B, C] promoting A gives [B, C, A].
        /// </summary>
        private bool PromoteTargetToTopOfStack(RTSBattleObject target)
        {
            if (this.HasTargetsInStack == false)
            {
                return false;
            }

            int targetId = target.InstanceID;
            if (mTargetsStack.Count == 1)
            {
                return mTargetsStack[0].UnitId == targetId;
            }

            int topIndex = mTargetsStack.Count - 1;
            int foundIndex = -1;
            for (int i = 0; i < mTargetsStack.Count; i++)
            {
                if (mTargetsStack[i].UnitId == targetId)
                {
                    foundIndex = i;
                }
            }

            if (foundIndex == -1)
            {
                return false;
            }

            if (foundIndex == topIndex)
            {
                return true;
            }

            var tsde = mTargetsStack[foundIndex];
            this.RemoveTargetStackElement(foundIndex);
            this.AddTargetStackElement(tsde);
            return true;
        }

        /// <summary>
        /// Pushes onto the top and returns the new top index; the list is created on first use with
        /// room for two entries.
        /// </summary>
        private int AddTargetToStack(TargetStackData data)
        {
            if (mTargetsStack == null)
            {
                mTargetsStack = new List<TargetStackData>(2);
            }

            this.AddTargetStackElement(data);
            return mTargetsStack.Count - 1;
        }

        /// <summary>
        /// Removes only the first entry for that unit, clearing it first; any later entries for the
        /// same unit remain.
        /// </summary>
        private void ClearTargetFromStack(RTSBattleObject unitToRemove)
        {
            if (this.HasTargetsInStack == false || unitToRemove == null || mTargetsStack == null)
            {
                return;
            }

            int unitToRemoveID = unitToRemove.InstanceID;
            for (int i = 0; i < mTargetsStack.Count; i++)
            {
                var tsde = mTargetsStack[i];
                int mTargetId = tsde.UnitId;
                if (mTargetId == unitToRemoveID)
                {
                    tsde.Clear();
                    this.RemoveTargetStackElement(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Each entry is cleared before the list is emptied.
        /// </summary>
        private void ClearAllTargetsFromStack()
        {
            if (this.HasTargetsInStack == false)
            {
                return;
            }

            int count = mTargetsStack.Count;
            for (int i = 0; i < count; i++)
            {
                var tsde = mTargetsStack[i];
                tsde.Clear();
            }

            mTargetsStack.Clear();
        }

        private void ClearPreviousObstructionData()
        {
            mPrevObstructionData = PreviousObstructionData.Invalid;
        }

        /// <summary>
        /// Bounds-checked removal; an out-of-range index only raises an assert. With isPopping the
        /// entry is not cleared, because SwitchCurrentTargetStackData has just copied it into
        /// mCurrentTargetStackData and keeps using it.
        /// </summary>
        private void RemoveTargetStackElement(int stackIndex, bool isPopping = false)
        {
            if (stackIndex < 0 || stackIndex >= mTargetsStack.Count)
            {
                BFDebug.Assert("stackIndex OOB: #{0} in {1}", stackIndex, this);
                return;
            }

            if (isPopping == false)
            {
                mTargetsStack[stackIndex].Clear();
            }
            
            this.RemoveTargetStackElement(stackIndex);
        }

        /// <summary>
        /// The index advances only past kept entries, because RemoveAt shifts the next entry into
        /// the current slot. A nextAbilityIndex of -1 removes every entry that has an ability.
        /// Example: [x(a1), y(no ability), z(a2)] with next ability a2 removes x and leaves [y, z].
        /// </summary>
        private void RemoveNonMatchingAbilitiesFromTargetStack(int nextAbilityIndex)
        {
            RTSAbility nextAbility = nextAbilityIndex == -1 ? null : Abilities[nextAbilityIndex];
            if (this.HasTargetsInStack == false)
            {
                return;
            }
            
            var stackIndex = 0;
            while (stackIndex < mTargetsStack.Count)
            {
                var tsde = mTargetsStack[stackIndex];
                if (tsde.Ability == null || tsde.Ability == nextAbility)
                {
                    ++stackIndex;
                    continue;
                }

                this.RemoveTargetStackElement(stackIndex);
            }
        }

        /// <summary>
        /// Drops flare status from the current entry and from every stacked entry while keeping the
        /// targets; changed entries are written back into the list.
        /// </summary>
        private void ClearFlareDataFromTargetStack()
        {
            if (mCurrentTargetStackData.IsInvalid == false)
            {
                mCurrentTargetStackData.IsFlared = false;
                mCurrentTargetStackData.IsFlareObstruction = false;
            }

            if (this.HasTargetsInStack == false)
            {
                return;
            }

            int stackCount = mTargetsStack.Count;
            for (int i = 0; i < stackCount; i++)
            {
                var tsde = mTargetsStack[i];
                if (tsde.IsFlared == false && tsde.IsFlareObstruction == false)
                {
                    continue;
                }

                tsde.IsFlared = false;
                tsde.IsFlareObstruction = false;
                mTargetsStack[i] = tsde;
            }
        }

        /// <summary>
        /// True when the top entry is a building matching the one recorded as blocked, so its
        /// obstruction should be attacked again first. If the unit already finished its move to the
        /// obstruction, the stored data is replaced by a copy marked in range so it attacks without
        /// a new move.
        /// </summary>
        private bool ShouldUsePreviousObstructionTarget()
        {
            if (this.HasTargetsInStack == false)
            {
                return false;
            }

            if (mPrevObstructionData.IsInvalid)
            {
                return false;
            }

            var tsdeTop = mTargetsStack[mTargetsStack.Count - 1];
            if (tsdeTop.IsBuilding && tsdeTop.IsEqual(ref mPrevObstructionData.ObstructedTargetData))
            {
                var tsde = mPrevObstructionData.ObstructionData;
                if (tsde.MoveOrder != null && tsde.MoveOrder.IsFinished)
                {
                    tsde = tsde.CopyForUsePreviousObstructionTarget();
                    tsde.IsAlreadyInRange = true;
                    mPrevObstructionData.ObstructionData = tsde;
                }
                
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pops the chosen entry into mCurrentTargetStackData; -1 clears the current entry and the
        /// remembered obstruction. For an obstruction, the entry directly beneath it is the target
        /// it blocks; if that is a building, both are remembered for
        /// ShouldUsePreviousObstructionTarget. Example: stack [tower, wall] with index 1 makes wall
        /// current, records tower as obstructed and leaves [tower].
        /// </summary>
        private void SwitchCurrentTargetStackData(int nextTargetStackIndex)
        {
            if (nextTargetStackIndex == -1)
            {
                mCurrentTargetStackData.Clear();
                mCurrentTargetStackData = TargetStackData.Invalid;
                mPrevObstructionData = PreviousObstructionData.Invalid;
                return;
            }

            mCurrentTargetStackData = mTargetsStack[nextTargetStackIndex];
            if (mCurrentTargetStackData.IsObstruction)
            {
                var obstructedStackIndex = nextTargetStackIndex - 1;

                if (obstructedStackIndex < 0)
                {
                    BFDebug.Assert("obstructedStackIndex < 0: {0}", this, mCurrentTargetStackData);
                }
                else if (mTargetsStack[obstructedStackIndex].IsBuilding)
                {
                    mPrevObstructionData.ObstructedTargetData = mTargetsStack[obstructedStackIndex];
                    mPrevObstructionData.ObstructionData = mCurrentTargetStackData;
                }
            }

            RemoveTargetStackElement(nextTargetStackIndex, true);
        }

        /// <summary>
        /// Returns the index into mTargetsStack of the top target, or -1 if the stack is empty
        /// </summary>
        private int GetNextTargetFromStack(out TargetStackData data, bool popFromStack = false)
        {
            // With popFromStack the top entry is removed through the one-argument overload, so its
            // data is not cleared, and the returned index then equals the new Count.
            data = TargetStackData.Invalid;

            if (this.HasTargetsInStack == false)
            {
                return -1;
            }

            var lastIndex = mTargetsStack.Count - 1;

            data = mTargetsStack[lastIndex];
            if (popFromStack)
            {
                this.RemoveTargetStackElement(lastIndex);
            }
            return lastIndex;
        }

        /// <summary>
        /// Reports whether the stack already holds the flare. The last flared entry's index is
        /// compared with the first flare obstruction found after a flared entry; true when there is
        /// none or it sits directly above. With inspectCurrentTargetAsFlareObstruction and a
        /// current flare obstruction, the end index starts at Count, so the flared entry must be on
        /// top: in a stack of 3, flared at 2 gives true, at 1 gives false.
        /// </summary>
        private bool TargetStackHandlesFlare(bool inspectCurrentTargetAsFlareObstruction = false)
        {
            if (this.HasTargetsInStack == false)
            {
                return false;
            }

            int mFlaredTargetIndex = -1;
            int obstructionsEndIndex = -1;
            
            if (inspectCurrentTargetAsFlareObstruction && mCurrentTargetStackData.IsFlareObstruction)
            {
                obstructionsEndIndex = mTargetsStack.Count;
            }

            var stackCount = mTargetsStack.Count;
            for (int i = 0; i < stackCount; i++)
            {
                var tsde = mTargetsStack[i];
                if (tsde.IsFlared)
                {
                    mFlaredTargetIndex = i;
                }
                else if (mFlaredTargetIndex != -1 && obstructionsEndIndex == -1)
                {
                    if (tsde.IsFlareObstruction)
                    {
                        obstructionsEndIndex = i;
                    }
                    else
                    {
                        BFDebug.Assert("{0} has a target after the flared target which is not an obstruction", this);
                    }
                }
            }

            if (mFlaredTargetIndex >= 0)
            {
                if (obstructionsEndIndex == -1 || obstructionsEndIndex == mFlaredTargetIndex + 1)
                {
                    return true;
                }
            }

            return false;
        }

        #endregion


        #region Taunting

        /// <summary>
        /// Starts a taunt. Healers, units already taunted and units with minimum-range abilities
        /// ignore it. Otherwise a UX event fires, a unit busy with another target drops its orders,
        /// and the taunt target and its expiry timer for duration are set.
        /// </summary>
        private void MaybeApplyTaunt(RTSBattleObject target, TimeSpan duration)
        {
            // The healer uses TotalAttack to heal, but it also taunts as part of the attack logic (which can be very undesirable)
            if (this.AIType == UnitAIType.Healer)
            {
                return;
            }

            if (this.TauntTarget != null)
            {
                // you can't taunt during the taunt
                return;
            }

            if (this.HasMinRangeAbilities)
            {
                return;
            }

            this.mSimulation.UxEventUnitRespondingToTaunt(this);

            if (Target != null && this.Target != target && this.TauntTarget != target)
            {
                // we cannot continue attacking our current target
                if (AIState != AIStateType.Idle && AIState != AIStateType.MovingToIdle)
                {
                    AIState = AIStateType.MovingToIdle; // let the state machine clear out target with UpdateState, outside of simulation
                }

                ClearAIOrders(false);
            }

            this.TauntTarget = target;
            this.mTauntVictimExpire = mSimulation.GameTimerCreate(duration);
        }

        #endregion
    }
}
