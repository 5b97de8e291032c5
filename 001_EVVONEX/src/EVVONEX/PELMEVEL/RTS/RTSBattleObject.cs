using System;
using System.Collections.Generic;
using System.Linq;

using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
using EVVONEX.Core.Collections;

using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS {
public sealed partial class RTSBattleObject :
    RTSSimObject
{
    private RTSBattleObject mDefendUnit = null;
    private FixedPointNumber mDefendLeash;
    private FVector2 mDefendPosition;
    
    // Scratch member variables
    private SimObjectQuery mMoveHealerToNearestAllyQuery = null;
    private List<int> mMoveHealerToNearestAllyQueryResults = null;

    private List<TargetStackData> mTargetsStack = null;
    private TargetStackData mCurrentTargetStackData = TargetStackData.Invalid;
    private PreviousObstructionData mPrevObstructionData = PreviousObstructionData.Invalid;
    
    // Taunting
    private SimObjectQuery mTauntQuery = null;
    private List<int> mTauntQueryResults = null;
    
    // Shared between taunt source(RTSBattleObject.TauntTarget) 
    // and victim(mTauntVictimExpire, ProtoUnitBehavior.Taunt)
    public RTSBattleObject TauntTarget = null;
    public EVVONEX.PELMEVEL.RTS.ProtoData.ProtoAbility TauntProtoAbility = null;
    public TimeSpan TauntVictimDuration;
    private TimeSpan mTauntVictimExpire = RTSSimulation.cInvalidGameTime;

    public TimeSpan TauntTimer = RTSSimulation.cInvalidGameTime;  // taunt source
    public FixedPointNumber TauntRadius = FixedPointNumber.Zero;

    #region Data
    // FLARE SYSTEM
    private int mLastFlareUxTarget = -1;

    
    private BitVector64 mFlags = new BitVector64();

    // ORDERS
    public const int cInvalidUnitListIndex = -1;
      
    // BUILDING SPAWN DATA
    public int UnitListIndex = cInvalidUnitListIndex;

    // BUILDER super
    public RTSBuilderObject BuilderObject = null;

    // STATS & EFFECTS /////////////////////////////////////////////////////////////////////////////
    private Dictionary<RTSBaseEffect, DamageOverTimeData> mDOTs = null;
    private TimeSpan mLastDamageOverTimeUpdate = RTSSimulation.cInvalidGameTime;

    // STATUS TIMERS
    private TimeSpan mStunnedEndTime = RTSSimulation.cInvalidGameTime;
    private TimeSpan mPanicEndTime = RTSSimulation.cInvalidGameTime;
    private TimeSpan mUxOverrideEndTime = RTSSimulation.cInvalidGameTime;
    public TimeSpan KnockbackImumeTime = RTSSimulation.cInvalidGameTime;
    private TimeSpan mSpawnFinishTime = RTSSimulation.cInvalidGameTime;
    private TimeSpan mSelfDestructTime = RTSSimulation.cInvalidGameTime;
    
    // ----------------------------------------------------------
    // C# OBJECTS
    private UnitOrder mCurrentOrder = null;
    private FixedPointNumber mHitpoints;
    
    // ATTACKERS
    private LastAttackedTargetData mLastAttackedTarget;
    
    // COMBAT
    private List<int> mTargeterUnitListIndices = null;
    public RTSBattleSim mSimulation = null;
    private int mSkipSearchUpdates = 0;
    private RTSBattleObject mTarget = null;
    private FixedPointNumber mTargetPriority;

    // ABILITIES
    private List<RTSAbility> mReadyAbilityQueue = null;
    public AbilityUsageData CurrentAbilityUsage;
    private BitVector32 mPassiveAbilities = new BitVector32();
    private BitVector32 mNonPassiveAbilities = new BitVector32();
    private BitVector32 mDormantAbilities = new BitVector32();
    private BitVector32 mOnDealDamageAbilities = new BitVector32();
    private TimeSpan mNextPassiveAbilityEffectTime = RTSSimulation.cInvalidGameTime;
    private TimeSpan mAbilityCompletionTime = RTSSimulation.cInvalidGameTime;
    private TimeSpan mLockGroundTargetTime = RTSSimulation.cInvalidGameTime;
    internal int LastAbilityStartedOnUnitId = -1;

    // WARNING: Memory Allocation
    // Look how to use these in a pool, but for now, this it the list of available scheduled
    // casts.  The size needed is known from mAbilities.  Active Cast times should also be
    // available.  
    private List<RTSTimerBase> mScheduledAbilityCasts = null;
    private int mScheduledAbilityCastsActive = 0;
    
    /// <summary>
    /// Abilities with the OnAttack trigger count as non-passive. Those with OnUpdate count as
    /// passive.
    /// </summary>
    private const ProtoAbility.AbilityTrigger cNonPassiveAbilityTriggerType = 
        ProtoAbility.AbilityTrigger.OnAttack;
    private const ProtoAbility.AbilityTrigger cPassiveAbilityTriggerType =
        ProtoAbility.AbilityTrigger.OnUpdate;
    public TimeSpan mLastAttackTime = RTSSimulation.cInvalidGameTime;
    public FVector2 TargetGroundPosition = FVector2.NegativeOne;   
    
    // DEBUG    
    public const bool cAIDebugLogProblemsAsErrors = false;    
   
    // TARGETING PROFILE SHORTCUTS  //////////////////////////////////////////////////////////////
    private List<PossibleTargetData> mPossibleTargets = null;
    private List<int> mPossibleTargetScanOrder = null;
    
    // IMPOSSIBLE TARGETS
    private List<ImpossibleTargetData> mImpossibleTargets = null;
    private List<ImpossibleTargetData> mImpossibleMobileTargets = null;
    private TimeSpan mLastImpossibleTargetsUpdate;

    // AI STATES /////////////////////////////////////////////////////////////////////////////
    private UnitAIType mAIType;
    [Obsolete("Do. Not. Touch. Me. Directly. Without reason.")]
    private AIStateType mAIState;

    // LOGGING DATA /////////////////////////////////////////////////////////////////////////
    private string mLogLastAttackerIgnoredFormat = null;
    private int mLogLastAttackerIgnoredSimId = -1;
    
    // TEST CASE SHORTCUT VARIABLES //////////////////////////////////////////////////////////////
    private bool mSignalingTargetersOfDeath = false;
    private List<DamageOverTimeData> mRemoveFinishedDOTs = null;
    
    // STAT EFFECTS
    private EffectLifeTimeHandle mCannotTakeDamageLifetime = EffectLifeTimeHandle.Null;
    private EffectLifeTimeHandle mCannotBeHealedLifetime = EffectLifeTimeHandle.Null;
    
    /// <summary>
    /// Damage over time is applied at one-second steps.
    /// </summary>
    private TimeSpan mUpdateDamageOverTimeRate = TimeUtils.FromSeconds(1);

    // DISTRACTION
    private int mTargetRetentionBonusStatTokenId = -1;
    private int mDistractedNumberOfUnits = 0;
    private EffectLifeTimeHandle mDistractionLifeTime = EffectLifeTimeHandle.Null;
    private int mDistractionInstigatorId = -1;


    // AI FLAGS //////////////////////////////////////////////////////////////////////////////
    private BitVector32 mAIFlags = new BitVector32();
    private ProtoData.RuntimeSpellReference mTowerDynamicSpell = ProtoData.RuntimeSpellReference.Null;
    #endregion
    
    #region Constructor
    public RTSBattleObject()
    {
        // Set defaults here        
        UxOverrideId = ProtoId.Null;
        this.Team = Team.None;
        PositionInUnitGroup = -1;
        
        this.Abilities = new List<RTSAbility>();
        // The last-attacked and last-attacked-by data start cleared, so the attacked-response
        // checks ignore them until a real attack is recorded.
        this.mLastAttackedTarget.Clear();
        this.ClearLastAttackedByData();        
    }
    #endregion

    #region Defenders ////////////////////////////////////////////

    public RTSBattleObject DefendUnit {
        get { return mDefendUnit;  }
    }
    public FixedPointNumber DefendLeash {
        get { return mDefendLeash;  }
    }

    /// <summary>
    /// Marks the unit as a mobile defender and stores the unit it guards, the leash distance and
    /// the guard position that it walks back to.
    /// </summary>
    public void SetDefendLocation(
        RTSBattleObject unitToDefend, 
        FixedPointNumber dist,
        FVector2 position)
    {
        this.IsMobileDefender = true;
        this.mDefendUnit = unitToDefend;
        this.mDefendLeash = dist;
        this.mDefendPosition = position;
    }

    /// <summary>
    /// Runs one update of the defender state machine. Elementals may run without a defend unit.
    /// Defenders never take player orders, so a player order makes this update do nothing.
    /// </summary>
    private void UpdateDefenderAI() 
    {
        if (mDefendUnit == null && !this.IsElemental) {
            BFDebug.Assert("mDefendUnit != null: {0}", this);
            return;
        }

        if (CurrentOrder != null && CurrentOrder.IsPlayerOrder) {
            BFDebug.Assert("!CurrentOrder.IsPlayerOrder: Defenders shouldn't be controllable. {0}", this);
            return;
        }

        switch(AIState)
        {
        case AIStateType.SummonPause:               UpdateDefenderSummonPauseState();       break;
        case AIStateType.Idle:                      UpdateDefenderIdleState();              break;
        case AIStateType.Panic:                     UpdateDefenderPanicState();             break;
        case AIStateType.Attacking:                 UpdateDefenderAttackingState();         break;
        case AIStateType.MovingToTarget:            UpdateDefenderMovingToTargetState();    break;
        case AIStateType.MovingToIdle:              UpdateDefenderMovingToIdleState();      break;        
        }
    }

    private void UpdateDefenderSummonPauseState() {
        
        // Nothing happens until the spawn timer ends. A unit spawned outside a defense building
        // goes straight to Idle; one spawned inside first walks out to its guard position.
        if(!mSpawnFinishTime.GameTimerHasFinished(mSimulation)) {
            return;
        }
        
        if (!this.UnitBehavior.SpawnsInsideDefenseBuilding) {
            AIState = AIStateType.Idle;
            return;
        }
        
        // If there is no activity to finish we should be moving back to our 
        // defensive position already and haven't reached it yet
        if (CurrentOrder == null) {            
            // Positions are compared after conversion to 16-bit integer vectors, so fixed-point
            // differences below that precision still count as being at the guard position.
            if (Position.ToVec2i16() != mDefendPosition.ToVec2i16()) {
                BeginDefenderMoveBackToIdle();
            }
            else {
                // We're here!  Our work is done.
                AIState = AIStateType.Idle;
            }
        }

        // If our last order finished, then we've made it back to our
        // defensive position
        else if (UpdateDefenderMoveBackToIdle()) {
            AIState = AIStateType.Idle;
            return;
        }
    }

    private void UpdateDefenderPanicState() {

        // A new twitch order is made only when the previous one has finished or been canceled, so
        // panic keeps producing short random moves.
        if (mCurrentOrder == null || mCurrentOrder.IsFinishedOrCanceled) {
            ClearAIOrders(true);
            
            // Panic makes the unit twitch: ten random candidate positions at a distance of One /
            // Ten, which is 0.1.
            int numberOfRandomPositions = 10;
            FixedPointNumber distance = FixedPointNumber.One / FixedPointNumber.Ten;
            MoveWithPathOrder twitchOrder = MoveWithPathOrder.CreateRandom(this, numberOfRandomPositions, distance);
            // When no random move can be built, the unit stays in panic and tries again on the
            // next update.
            if (twitchOrder == null) return;            
            
            mSimulation.UxEventUnitRespondingToFlare(this);
            twitchOrder.IsPlayerOrder = false;
            twitchOrder.PostInitialize();
            mCurrentOrder = twitchOrder;
            ClearTargetWithoutPrevTracking();
        }                   
    }

    private void UpdateDefenderIdleState() {        
        
        if (PauseTargetSearching) {
            return;
        }
        
        // This counter throttles target searches. With the counter at 2, the next two updates
        // return here and the third one searches. SetNextSearchTime at the end sets the counter
        // again.
        mSkipSearchUpdates--;
        if (mSkipSearchUpdates >= 0) {
            return;
        }

        // This runs before the search so that a finished return order is cleared, which lets the
        // CurrentOrder null check below start a new trip home.
        UpdateDefenderMoveBackToIdle();
        
        int listIndex = TryToReachNextTarget();
        if (listIndex != -1) {
            // The order in progress, such as walking home, is dropped before the new target is
            // engaged.
            ClearCurrentOrder();
            SwitchCurrentTargetStackData(listIndex);
            if (mCurrentTargetStackData.IsUnitTarget) {
                EngageCurrentUnitTarget();
            }
            else {
                BFDebug.Assert("Unreachable: {0} - {1}", this, mCurrentTargetStackData);
            }
        }
        else if (CurrentAbilityUsage.AbilityIndex != -1) {
            AbortCurrentNonPassiveAbilityDueToNoAcceptableTargets();
        }                
        
        if (listIndex == -1 && CurrentOrder == null) {
            if (Position.ToVec2i16() != mDefendPosition.ToVec2i16()) {
                bool okayToMove = true;
                // Myth defenders stay where they are while any attacker unit is active.
                if (IsMythDefender && mSimulation.HasActiveUnitsOnTeam(Team.Attacker)) {
                    okayToMove = false;
                }
                if (okayToMove) {
                    BeginDefenderMoveBackToIdle();
                }
            }
        }

        // The next search time is set on every path through a search, whether or not a target was
        // found.
        SetNextSearchTime();
    }
    
    private void UpdateDefenderAttackingState() {
        if (Target == null) {
            BFDebug.Assert(
                "Target != null: When attacking, we should have a target. Switching {0} to Idle", this);
            AbortToIdleState();
            return;
        }
        
        // Is our current Target out of range, and does our defend units aggro tell us to leave it?
        if (UpdateDefenderStateForTargetMovedOutOfRange()) {
            return;
        }

        FixedPointNumber targetSqrDist;

        // Is our current Target out of range of our defend unit, and that takes priority over our aggro on
        // the target unit being out of range
        if (UpdateDefenderStateForTargetOutOfRangeOfDefendUnit(out targetSqrDist)) {
            return;
        }

        // Do we want to try to switch attacks
        if (UpdateMinionStateForTargetMovedOutOfRange()) {
            return;
        }
    }

    private void UpdateDefenderMovingToTargetState() {

        if (CurrentOrder == null) {
            BFDebug.Assert("CurrentOrder != null: When moving to target, we should have an order. Switching {0} to Idle",
                this);
            AbortToIdleState();
            return;
        }
        
        FixedPointNumber targetSqrDist;
        
        // Is our current Target out of range of our defend unit, and that takes priority over our aggro on
        // the target unit being out of range
        if (UpdateDefenderStateForTargetOutOfRangeOfDefendUnit(out targetSqrDist)) {
            return;
        }
        
        // Should we start following our target
        if (BeginDefenderAttackOnTarget()) {
            return;
        }
    }

    private void UpdateDefenderMovingToIdleState() {
        // A unit moving home must not keep a target. Any stale reference is dropped.
        if (Target != null) {
            BFDebug.Assert("Target == null: When moving to idle, we shouldn't reference a target still. " +
                "Removing {0}'s reference to {1}", this, Target);
            Target = null;
        }
        
        // if attacking with ability, wait for it to officially finish
        if (AttackingWithAbility) {
            return;
        }
           
        // The unit becomes Idle once the move home has finished or there is no order.
        if (CurrentOrder == null || CurrentOrder.IsFinished) {
            ClearCurrentOrder();
            AIState = AIStateType.Idle;
        }
    }
    
    /// <summary>
    /// Returns true only when an order existed and has finished. That order is cleared and the unit
    /// turns to face the spawner.
    /// </summary>
    private bool UpdateDefenderMoveBackToIdle() {
        
        if (CurrentOrder == null || !CurrentOrder.IsFinished) {
            return false;
        }

        ClearCurrentOrder();                
        DefenderTryToUpdateFacingTowardsSpawner();        
               
        return true;
    }

    private void DefenderTryToUpdateFacingTowardsSpawner() {
        // This dereferences mDefendUnit without a check. Callers reach it only after an order
        // finished, and such an order comes from BeginDefenderMoveBackToIdle, which requires a
        // defend unit.
        if (mDefendUnit.UnitSpawner != null)
        {                        
            FVector2 f = mDefendUnit.UnitSpawner.GetForwardForDefensivePosition(CenterPoint);            
            Facing = f;
        }
    }
            
    
    private bool BeginDefenderMoveBackToIdle() {

        if (mDefendUnit == null) {
            BFDebug.Assert("mDefendUnit != null: Can't move unit {0} to defensive position", this);
            return false;
        }        
        
        if (AIState != AIStateType.Idle &&
            AIState != AIStateType.MovingToIdle && 
            AIState == AIStateType.SummonPause &&
            !this.UnitBehavior.SpawnsInsideDefenseBuilding)
        {
            BFDebug.Assert("Can't move unit {0} to defensive position from current state {1}" , this, AIState);
            return false;
        }
      
        // A new move order is created only when no order exists. Callers clear their orders first,
        // as the leash handler does with ClearAIOrders.
        if (CurrentOrder != null) {
            BFDebug.Assert("CurrentOrder == null: Can't move unit {0} to defensive position, it still has an active order",
                this);
            return false;
        }

        FVector2 defendDestination = mDefendPosition;
        
        MoveWithPathOrder moveOrder = MoveWithPathOrder.Create(this, defendDestination, false, 
            true);
        // If no path order can be built, the unit keeps its state and the move is tried again on a
        // later update.
        if (moveOrder == null) {
            return false;
        }
        moveOrder.PostInitialize();

        mCurrentOrder = moveOrder;
        return true;
    }

    private bool UpdateDefenderStateForAttackedResponse() {
        
        // Ignore old events
        if (LastAttackedTime.GameTimerIsInvalid()) {
            return false;
        }        
        // Attacks more than one second old, and attackers that are no longer valid, are ignored.
        if(((mSimulation.CurrentGameTime - LastAttackedTime).Seconds > 1) ||
            !LastAttackerIsValid)
        {
            return false;
        }

        // Our Unit Behavior might disallow us from fighting back, if its our wall for example
        ProtoUnitBehavior behavior = ProtoUnit.BehaviorId.Proto as ProtoUnitBehavior;
        if(behavior != null && behavior.IgnoresAttacks)  {
            return false;
        }        
        
        // The unit is already fighting the one that attacked it.
        if (Target != null && LastAttackerSimId == Target.InstanceID) {
            return false;
        }
        
        AttackingUnitData data;
        if (!CanTargetAttackingUnit(out data)) {
            return false;
        }
        
        // Has our priority been diminished.  
        if (data.Priority < mTargetPriority) {
            return false;
        }
         
        // Does the potential target exceed our current target in danger, if so, switch to it 
        // now, queue it up for later?
        if (data.Unit.Damage <= Target.Damage) {
            return false;
        }

        // Is the possible target within our defense radius.
        FixedPointNumber unitSqrDist;
        if (!IsTargetWithinRangeOfDefense(data.Unit, out unitSqrDist)) {
            return false;
        }

        // If our target is dealing damage, is the new target closer to our then the current one.
        if (Target.Damage != FixedPointNumber.Zero) {
            FixedPointNumber curTargetDistance = 
                ShapeDistance.SqrDistanceCenterToEdge(ActionObstruction, Target.ActionObstruction);
            if (unitSqrDist >= curTargetDistance) {
                return false;
            }
        }            
        
        // Start targeting pending targets list
        // BEFORE we switch away from our current target
        TargetStackData data2 = TargetStackData.ForUnitWithoutPath(this, data.Unit, data.Priority);
        AddTargetToStack(data2);
        
        // Stop tracking & chasing our current target, we got another long range one            
        Target = null;
        
        // Go back to Idle so that we won't interrupt the following process if there is a 
        // problem. 
        AIState = AIStateType.MovingToIdle;
        return true;
    }

    private bool UpdateDefenderStateForTargetMovedOutOfRange() {
        
        // Do not respond to our target running away, if we are attacking with ability, 
        // it will probably cause a flood of pathing and unnecessary management problems.
        if (AttackingWithAbility) {
            return false;
        }
        
        // Do not respond to our target running away, if its a building or is otherwise immobile.
        // We won't ever get back to it
        if (Target.MoveSpeed == FixedPointNumber.Zero) {
            return false;
        }
        
        FixedPointNumber unitSqrDist;
        bool inRangeOfDefense = IsTargetWithinRangeOfDefense(Target, 
            out unitSqrDist);
        
        // Our target Unit is still within range, keep hopping on them.
        if (inRangeOfDefense) {
            return false;
        }
        
        // Save the data two so we will come back to it later.
        TargetStackData data2 = TargetStackData.ForUnitWithoutPath(this, Target, FixedPointNumber.Zero);
        AddTargetToStack(data2);        
        
        // Cleanup 
        Target = null;
        ResetActiveAbilityStates(false);
      
        // Defenders go back toward their post instead of chasing a fleeing target.
        AIState = AIStateType.MovingToIdle; // Defensive units are special like this
        return true;
    }
    
    /// <summary>
    /// Returns true when the target lies outside the defense range. In that case the orders are
    /// cleared and a move back to the guard position is started. targetSqrDist is set on every
    /// call.
    /// </summary>
    private bool UpdateDefenderStateForTargetOutOfRangeOfDefendUnit(out FixedPointNumber targetSqrDist) {
                
        bool inRange = true;
        bool beginMovingToIdle = false;
        
        bool inRangeOfDefense = IsTargetWithinRangeOfDefense(Target, out targetSqrDist);
        
        // Our target Unit is not within range, we need to go back home.
        if (!inRangeOfDefense) {
            beginMovingToIdle = true;
            inRange = false;
        }
        
        // Abandon target?
        if (beginMovingToIdle) {            
            RTSBattleObject oldTarget = Target;            
            AIState = AIStateType.MovingToIdle;
            ClearAIOrders(false);
            BeginDefenderMoveBackToIdle();            
        }
        
        return !inRange;
    }

    private bool BeginDefenderAttackOnTarget() {
        FixedPointNumber unitSqrDist;
        // The range check uses the current ability, or the first non-passive ability when none is
        // in use.
        bool inRange = IsTargetWithinRange(Target, out unitSqrDist, CurrentAbilityUsageOrFirstNonPassiveAbilityIndex);
        return BeginAttackOnTarget(inRange, unitSqrDist, false);
    }
    #endregion

    #region Healers

    private void UpdateHealerAI() {        
        
        switch(AIState) {
        case AIStateType.SummonPause:       UpdateMinionSummonPauseState();     break;
        case AIStateType.Idle:              UpdateHealerIdleState();             break;
        case AIStateType.Panic:             UpdateMinionPanicState();           break;
        case AIStateType.Attacking:         UpdateMinionAttackingState();       break;
        case AIStateType.MovingToTarget:    UpdateMinionMovingToTargetState();  break;
        case AIStateType.MovingToIdle:
            
            if (Target != null) {
                BFDebug.Assert("Target == null: When moving to idle, we shouldn't reference a target still. " +
                    "Removing {0}'s reference to {1}", this, Target);
                Target = null;
            }
            
            // if attacking with ability, wait for it to officially finish
            if (AttackingWithAbility) {
                return;
            }
               
            AIState = AIStateType.Idle;
            // Falls straight into Idle in the same update, so no update is lost after the ability
            // finishes.
            goto case AIStateType.Idle;
            
        case AIStateType.MovingToLocation:  UpdateMinionMovingToLocationState();   break;
        }
    }

    private void UpdateHealerIdleState() {
        
        // Units waiting for targets skip the search here, and PauseTargetSearching stops it
        // entirely.
        if(!PauseTargetSearching && 
            // Allow units that are waiting for targets to continue searching
            // but don't switch from idle into full-up acquiring mode.
            !IsWaitingForTargets)
        {
            int listIndex = TryToReachNextTarget();
            if (listIndex != -1) {
                SwitchCurrentTargetStackData(listIndex);
                if (mCurrentTargetStackData.IsUnitTarget) {
                    EngageCurrentUnitTarget();
                }
                else if (mCurrentTargetStackData.IsLocationTarget) {
                    EngageCurrentLocationTarget();
                }
                else {
                    BFDebug.Assert("Unreachable: {0} - {1}", this, mCurrentTargetStackData);
                }
            }
            else {
                if (CurrentAbilityUsage.AbilityIndex != -1) {
                    AbortCurrentNonPassiveAbilityDueToNoAcceptableTargets();
                }
                
                // A healer that found no target and is idle walks toward an ally.
                if (IsIdle) {
                    MoveHealerToNearestAlly();
                }
            }            
            UpdateIdleUnitStateViaOrder();
        }
    }

    private void MoveHealerToNearestAlly() {
        
        // Ability 0 is made current for the range check against each ally, then the previous index
        // is restored at the end.
        int oldAbilityIndex = CurrentAbilityUsage.AbilityIndex;
        
        // HACK 
        SetCurrentAbility(0);

        // The query and its result list are created once and reused on every call. Only the list
        // contents are cleared.
        if (mMoveHealerToNearestAllyQuery == null) {
            mMoveHealerToNearestAllyQuery = new SimObjectQuery();
            mMoveHealerToNearestAllyQuery.TeamToRelate = this.Team;
            mMoveHealerToNearestAllyQuery.SelfObject = this;
            mMoveHealerToNearestAllyQuery.ToggleRelation(RelationType.Ally, true);
        }
        
        if (mMoveHealerToNearestAllyQueryResults == null) {
            mMoveHealerToNearestAllyQueryResults = new List<int>();
        }
        else {
            mMoveHealerToNearestAllyQueryResults.Clear();
        }
        
        List<int> queryResults = mMoveHealerToNearestAllyQueryResults;            
        if (mSimulation.Grid.GetObjectsInCells(mMoveHealerToNearestAllyQuery, queryResults, null) > 0) {
            // The loop goes on after an order is issued. Each qualifying ally clears the orders
            // again, so the last qualifying ally in the results decides the move.
            foreach(int simId in queryResults) {
                RTSBattleObject nearestAlly = mSimulation.InstanceTable.GetUnitByInstanceID(simId);
                ProtoUnitBehavior behavior = nearestAlly.ProtoUnit.BehaviorId.Proto as ProtoUnitBehavior;
                // Don't follow other healers around
                // We dont care about whether or not healers can be healed, we just don't want them to move
                // towards healers because otherwise they might just end up following units in a chain
                if (behavior != null && behavior.AIType == ProtoAIType.Healer) {
                    continue;
                }
                
                // Follow an ally only if it is outside of range
                FixedPointNumber sqrDist;
                GridPath path;
                // The unit only moves when the ally is out of ability-0 range and the pather
                // reports a reachable path.
                if (!IsTargetWithinRange(nearestAlly, out sqrDist, 0) &&
                     mSimulation.Grid.Pather.ReachablePath(this, nearestAlly, out path))
                {
                    ClearAIOrders(true);
                    MoveWithPathOrder order = new MoveWithPathOrder(this, nearestAlly, path, false);
                    if (order != null) {
                        order.IsPlayerOrder = false;
                        order.PostInitialize();
                        mCurrentOrder = order;
                        ClearTargetWithoutPrevTracking();
                        // MovingToLocation waits for the move order to finish, then returns
                        // through MovingToIdle to Idle.
                        AIState = AIStateType.MovingToLocation;
                    }
                }
            }
        }
        
        // HACK
        SetCurrentAbility(oldAbilityIndex);
    }
    
    #endregion
    
    #region Sappers        

    private void UpdateSapperAI() {        
        switch(AIState) {
        case AIStateType.SummonPause:       UpdateMinionSummonPauseState();     break;
        case AIStateType.Idle:              UpdateMinionIdleState();            break;
        case AIStateType.Attacking:         UpdateMinionAttackingState();       break;
        case AIStateType.MovingToTarget:    UpdateMinionMovingToTargetState();  break;
        case AIStateType.MovingToIdle:
            
            if (Target != null) {
                BFDebug.Assert("Target == null: When moving to idle, we shouldn't reference a target still. " +
                    "Removing {0}'s reference to {1}", this, Target);
                Target = null;
            }
           
            // if attacking with ability, wait for it to officially finish
            if (AttackingWithAbility) {
                return;
            }
            
            AIState = AIStateType.Idle;
            goto case AIStateType.Idle;
            
        case AIStateType.MovingToLocation:  UpdateMinionMovingToLocationState();   break;
        }       
    }

    /// <summary>
    /// Returns true for a non-null, non-sapper ally whose target is an obstruction. Null input
    /// returns false.
    /// </summary>
    public static bool PassesSapperSupportFilter(RTSBattleObject allyUnit)
    {        
        if (allyUnit == null) return false;
        if(allyUnit.AIType == UnitAIType.Sapper) return false;
        if(!allyUnit.TargetIsObstruction) return false;
        
        return true;
    }
    #endregion

    #region CORE AI UPDATE ///////////////////////////////////////////

    private void UpdateMinionAI() {        
        switch(AIState) {
        case AIStateType.SummonPause:       UpdateMinionSummonPauseState();     break;
        case AIStateType.Idle:              UpdateMinionIdleState();            break;
        case AIStateType.Panic:             UpdateMinionPanicState();           break;
        case AIStateType.Attacking:         UpdateMinionAttackingState();       break;
        case AIStateType.MovingToTarget:    UpdateMinionMovingToTargetState();  break;
        case AIStateType.MovingToIdle:
            
            if (Target != null) {
                BFDebug.Assert("Target == null: When moving to idle, we shouldn't reference a target still. " +
                    "Removing {0}'s reference to {1}", this, Target);
                Target = null;
            }
            
            // if attacking with ability, wait for it to officially finish
            if (AttackingWithAbility) {
                return;
            }
                        
            AIState = AIStateType.Idle;
            goto case AIStateType.Idle;
            
        case AIStateType.MovingToLocation:  UpdateMinionMovingToLocationState();   break;
        }
    }
    
    private void UpdateMinionSummonPauseState() {
        
        // Hack, since we spawn with just an amoeba image which faces the wrong way.
        if (this.Team == Team.Defender) {
            RTSSimObject hqBuilding = mSimulation.InstanceTable.GetFirstBuildingByTag(ProtoUnitTag.Headquarters);
            if (hqBuilding != null) {
                this.Facing = hqBuilding.CenterPoint - this.CenterPoint;
            }
        }

        // Minions go to Idle as soon as the spawn timer finishes, without walking anywhere.
        if(mSpawnFinishTime.GameTimerHasFinished(mSimulation)) {
            AIState = AIStateType.Idle;
        }
    }
    
    private void UpdateMinionPanicState() {

        if (mCurrentOrder == null || mCurrentOrder.IsFinishedOrCanceled) {
            ClearAIOrders(true);
            
            int numberOfRandomPositions = 10;
            FixedPointNumber distance = FixedPointNumber.One / FixedPointNumber.Ten;
            MoveWithPathOrder twitchOrder = MoveWithPathOrder.CreateRandom(this, numberOfRandomPositions, distance);
            if (twitchOrder == null) return;            
            
            twitchOrder.IsPlayerOrder = false;
            twitchOrder.PostInitialize();
            mCurrentOrder = twitchOrder;
            ClearTargetWithoutPrevTracking();
        }                   
    }
        
    private void UpdateMinionIdleState() {
        
        if(!PauseTargetSearching && 
            // Allow units that are waiting for targets to continue searching
            // but don't switch from idle into full-up acquiring mode.
            !IsWaitingForTargets)
        {
            int listIndex = TryToReachNextTarget();
            if (listIndex != -1) {
                SwitchCurrentTargetStackData(listIndex);
                if (mCurrentTargetStackData.IsUnitTarget) {
                    EngageCurrentUnitTarget();
                }
                else if (mCurrentTargetStackData.IsLocationTarget) {
                    EngageCurrentLocationTarget();
                }
                else {
                    BFDebug.Assert("Unreachable: {0} - {1}", this, mCurrentTargetStackData);
                }
            }
            else if (CurrentAbilityUsage.AbilityIndex != -1) {
                AbortCurrentNonPassiveAbilityDueToNoAcceptableTargets();
            }
            
            UpdateIdleUnitStateViaOrder();
        }                
    }
    
    private void UpdateMinionAttackingState() {
        if (Target == null) {
            BFDebug.Assert(
                "Target != null: When attacking, we should have a target. Switching {0} to Idle", this);
            AbortToIdleState();
            return;
        }

        // With no ability in use there is nothing to check range against, so the unit stays in
        // Attacking unchanged.
        if(CurrentAbilityUsage.IsInvalid) {
            return;
        }
        
        // Is our current Target out of range, and are we instructed to not always prefer units
        // that are directly attacking us over our behavior parameters 
        if (UpdateMinionStateForAttackedResponse()) {
            return;
        }
        
        // Is our current Target out of range, and do we want to try to switch attacks
        if (UpdateMinionStateForTargetMovedOutOfRange()) {
            return;
        }
    }

    private void UpdateMinionMovingToTargetState() {
        
        if (CurrentOrder == null) {
            BFDebug.Assert("CurrentOrder != null: When moving to target, we should have an order. Switching {0} to Idle",
                this);
            AbortToIdleState();
            return;
        }        

        // NOTE!  Setting us into the attack state before we are even close will buffer attacks or abilities
        // And cause an uneeded ability usage to occur
        
        if (CurrentAbilityUsageOrFirstNonPassiveAbilityIndex == -1) {
            BFDebug.Assert("CurrentAbilityUsageOrFirstNonPassiveAbilityIndex != -1: When moving to attack, we should have an ability. {0}",
                this);           
        }
        
        FixedPointNumber targetSqrDist;
        bool inRange = IsTargetWithinRange(Target, out targetSqrDist, CurrentAbilityUsageOrFirstNonPassiveAbilityIndex);
        // BeginAttackOnTarget moves the unit to Attacking only once it is in range. Switching
        // earlier would buffer an attack or ability that isn't needed.
        if (BeginAttackOnTarget(inRange, targetSqrDist, false)) {
            return;
        }
    }

    private void UpdateMinionMovingToLocationState() {

        if (CurrentOrder == null) {
            BFDebug.Assert(
                "CurrentOrder != null: When moving to location, we should have an order. Switching {0} to Idle.", this);
            AbortToIdleState();
            return;
        }
        
        // When the move finishes, the order is cleared and the unit returns through MovingToIdle
        // to Idle.
        if (CurrentOrder.IsFinished) {
            FVector2 locOfMinionWhoCalledUs = CurrentOrder.Location;
            AIState = AIStateType.MovingToIdle;
            ClearCurrentOrder();
        }
    }

    private bool UpdateMinionStateForAttackedResponse() {
        
        // Ignore old events
        if (LastAttackedTime.GameTimerIsInvalid()) {
            return false;
        }        
        if(((mSimulation.CurrentGameTime - LastAttackedTime).Seconds > 1) ||
            !LastAttackerIsValid)
        {
            return false;
        }

        // Our Unit Behavior might disallow us from fighting back, if its our wall for example
        ProtoUnitBehavior behavior = ProtoUnit.BehaviorId.Proto as ProtoUnitBehavior;
        if(behavior != null && behavior.IgnoresAttacks)  {
            return false;
        }        
        
        if (Target != null && LastAttackerSimId == Target.InstanceID) {
            return false;
        }
        
        // Check to see if our current order is manually ordered to attack the flare, if it is, and we are attacking the flare,
        // dont switch our target
        if ((CurrentOrder != null) && (CurrentOrder.IsPlayerOrder)) {
            return false;
        }
        
        // Check to see if flare wants us to stay on it
        if (mSimulation.FlareAttackTarget != null && Target == mSimulation.FlareAttackTarget) {
            return false;
        }

        AttackingUnitData data;
        if (!CanTargetAttackingUnit(out data)) {
            return false;
        }

        // We cant target last attacker, last attacker is up on something that checks this target
        // doesn't cause us to call attacked next frame
        if (TargetIsObstruction && HasTargetInStack(data.Unit)) {
            return false;
        }
        
        // Buildings that attack never pull a minion off its current target.
        if (data.Unit.IsBuilding) {
            return false;
        }
        
        // Has our priority been diminished.  
        if (data.Priority < mTargetPriority) {
            return false;
        }
        
        // Does the potential target exceed our current target in danger, if so, switch to it 
        // now, queue it up for later?
        if (data.Unit.Damage <= Target.Damage) {
            return false;
        }

        // If our target is dealing damage, is the new target closer to our then the current one.
        // Only applies to towers because we should face our attacker
        if (Target.Damage != FixedPointNumber.Zero) {
            FixedPointNumber newTargetDistance  = 
                ShapeDistance.SqrDistanceCenterToEdge(ActionObstruction, data.Unit.ActionObstruction);
            FixedPointNumber curTargetDistance = 
                ShapeDistance.SqrDistanceCenterToEdge(ActionObstruction, Target.ActionObstruction);
            if (newTargetDistance >= curTargetDistance) {
                return false;
            }
        }            

        // Start targeting pending targets list
        // BEFORE we switch away from our current target
        TargetStackData data2 = TargetStackData.ForUnitWithoutPath(this, data.Unit, data.Priority);
        AddTargetToStack(data2);
        
        // Stop tracking & chasing our current target, we got another long range one            
        Target = null;
        
        // Idle because we haven't started our long range attack yet
        AIState = AIStateType.MovingToIdle;
        return true;
    }

    private bool UpdateMinionStateForTargetMovedOutOfRange() {
        
        // Do not respond to our target running away, if we are attacking with ability, 
        // it will probably cause a flood of pathing and unnecessary management problems.
        if (AttackingWithAbility) {
            return false;
        }
        
        // Do not respond to our target running away, if its a building or is otherwise immobile.
        // We won't ever get back to it
        if (Target.MoveSpeed == FixedPointNumber.Zero) {
            return false;
        }

        // Without an ability the range check has nothing to use, so the target is kept.
        if (CurrentAbilityUsage.IsInvalid) {
            return false;
        }
        
        FixedPointNumber targetSqrDist;
        bool inRange = IsTargetWithinRange(Target, out targetSqrDist, CurrentAbilityUsageOrFirstNonPassiveAbilityIndex);

        // Our target Unit is still within range, keep hopping on them.
        if (inRange) {
            return false;
        }
         
        // Save the data two so we will come back to it later.
        TargetStackData data2 = TargetStackData.ForUnitWithoutPath(this, Target, FixedPointNumber.Zero);
        AddTargetToStack(data2);        
        
        // Cleanup 
        Target = null;
        ClearAIOrders(false);
        AIState = AIStateType.MovingToIdle;
        return true;
    }
    #endregion
    
    #region Misc Properties

    public UnitSpawnerComponent UnitSpawner {
        get;
        private set;
    }
    
    public bool HasUnitSpawner {
        get { return (UnitSpawner != null); }
    }
    
    /// <summary>
    /// If the spawn data fails to initialize, the spawner is dropped, so HasUnitSpawner reports
    /// false from then on.
    /// </summary>
    private void OnPostInitializeSetupUnitSpawner() {
        if (! HasUnitSpawner) return;
        
        bool success = UnitSpawner.InitializeSpawnData();
        if (! success) {
            UnitSpawner = null;
        }
    }
    #endregion
}
}
