/*
 * Gives a grid pathfinder an extra per-cell cost for crossing dynamic obstructions, estimated as
 * the time the current unit would need to break through each one. After construction,
 * InitializeForNewGame must size the per-obstruction arrays from the grid's current obstruction
 * list. InitializeForNewUnit then derives the unit's damage per second and wall settings, and
 * GetObstructionCost computes each obstruction's cost on its first query and caches it. The cache
 * is dropped when the unit, its ability or its wall flag changes, or when the refresh timer has
 * expired, so estimates follow obstruction health with at most that delay.
 */
using System;
using UnityEngine;
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
using Cell = EVVONEX.PELMEVEL.RTS.GridCellPosition;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class GridPatherDynamicObstructionCostManager
    {
        /// <summary>
        /// Keeps only the pather's grid. InitializeForNewGame must run before InitializeForNewUnit,
        /// because the cost reset that InitializeForNewUnit triggers reads the cost array's Length.
        /// </summary>
        public GridPatherDynamicObstructionCostManager(RTSGridPather pather)
        {
            this.mGrid = pather.Grid;
        }

        /// <summary>
        /// Clones src for another pather: the encountered flags, the cost values (in an array of
        /// its own) and the whole unit state, including the refresh timer. The clone therefore
        /// returns the same cached costs until its own refresh or a unit change. src must already
        /// have run InitializeForNewGame, since its cost array's Length is read here.
        /// </summary>
        public GridPatherDynamicObstructionCostManager(RTSGridPather pather, GridPatherDynamicObstructionCostManager src) : this(pather)
        {
            mRefreshRate = src.mRefreshRate;
            mInitializeForNewUnitGameTime = src.mInitializeForNewUnitGameTime;
            this.mObstructionEncountered = new BitSet(src.mObstructionEncountered);
            this.mObstructionBattleCosts = new FixedPointNumber[src.mObstructionBattleCosts.Length];
            Array.Copy(src.mObstructionBattleCosts, this.mObstructionBattleCosts, this.mObstructionBattleCosts.Length);
            mUnitType = src.mUnitType;
            mUnitAbility = src.mUnitAbility;
            mUnitDps = src.mUnitDps;
            mUnitCardCachedValues = src.mUnitCardCachedValues;
            mUnitWallBattleCostForMovement = src.mUnitWallBattleCostForMovement;
            mUnitWallTimeCostModifier = src.mUnitWallTimeCostModifier;
            mUnitignoreWallBattleCostMovementMultiplier = src.mUnitignoreWallBattleCostMovementMultiplier;
        }

        /// <summary>
        /// Run this again whenever the grid's obstruction list changes size. Obstruction ids index
        /// both arrays, so an id at or above the count taken here would be out of range.
        /// </summary>
        public void InitializeForNewGame()
        {
            this.mObstructionEncountered = new BitSet(this.mGrid.DynamicObstructions.Count,false,true);
            this.mObstructionBattleCosts = new FixedPointNumber[this.mGrid.DynamicObstructions.Count];
            // firstTime skips clearing the flags, because they were just allocated.
            InitializeCosts(true);
        }

        /// <summary>
        /// Sets every cached cost to -1. In GetObstructionCost the encountered flags, not the -1,
        /// decide whether a slot holds a computed cost.
        /// </summary>
        private void InitializeCosts(bool firstTime = false)
        {
            var max = FixedPointNumber.NegativeOne;
            for (int i = 0; i < mObstructionBattleCosts.Length; ++i)
            {
                mObstructionBattleCosts[i] = max;
            }
            // The clear is skipped when no flag is set.
            if (!firstTime && this.mObstructionEncountered.Cardinality > 0)
            {
                this.mObstructionEncountered.Clear();
            }
        }

        /// <summary>
        /// Gathers the unit's cached card values, its active or first non-passive ability, and its
        /// wall flag. The cached values are stored even when the overload finds nothing changed,
        /// but they are read only when a recalculation runs.
        /// </summary>
        public void InitializeForNewUnit(RTSBattleObject obj)
        {
            this.mUnitCardCachedValues = obj.CachedValues;
            var ability = obj.CurrentAbilityUsageOrFirstNonPassiveAbility;
            ProtoData.ProtoAbility protoAbility = null;

            if (ability != null)
            {
                protoAbility = ability.Proto;
            }
            else
            {
                // With no ability, the overload below treats the unit as absent, and cost lookups
                // return zero.
                BFDebug.Assert("obj.CurrentAbilityUsageOrFirstNonPassiveAbility != null. {0}", obj);
            }
            
            this.InitializeForNewUnit(obj.ProtoUnit, protoAbility, obj.IgnoreWallBattleCostMovementMultiplier);
        }

        public void InitializeForNewUnit(ProtoData.ProtoUnit unitType,
            ProtoData.ProtoAbility unitAbility, bool ignoreWallBattleCostMovementMultiplier = false)
        {
            // A missing ability is handled like a missing unit type. mUnitType becomes Null,
            // GetObstructionCost returns zero for every cell, and the next call with a valid unit
            // always recalculates, because the type then differs.
            if (unitAbility == null)
            {
                BFDebug.Assert("unitAbility != null. {0}", unitType);
                unitType = null;
            }

            if (unitType == null)
            {
                mUnitType = ProtoData.ProtoId.Null;
                mUnitAbility = null;
                return;
            }

            // A recalculation is forced when no timer has been started yet or the last one has
            // finished. Otherwise only a change of unit type, ability instance (compared by
            // reference) or wall flag triggers one.
            bool needsReinitialize = 
                mInitializeForNewUnitGameTime == RTSSimulation.cInvalidGameTime || 
                mInitializeForNewUnitGameTime.GameTimerHasFinished(mGrid.Simulation);

            if (!needsReinitialize &&
                (mUnitType != unitType.Id || 
                !object.ReferenceEquals(mUnitAbility, unitAbility) ||
                !(mUnitignoreWallBattleCostMovementMultiplier == ignoreWallBattleCostMovementMultiplier)))
            {
                needsReinitialize = true;
            }

            // Same unit inside the refresh window: the cached per-obstruction costs stay valid.
            if (!needsReinitialize)
            {
                return;
            }

            mUnitType = unitType.Id;
            mUnitAbility = unitAbility;

            // Opens a new refresh window of mRefreshRate, five seconds by default.
            mInitializeForNewUnitGameTime = mGrid.Simulation.GameTimerCreate(mRefreshRate);

            var estimatedDamage = unitAbility.GetEstimatedRawDamage(mUnitCardCachedValues);
            var cooldown = unitAbility.GetCooldown(unitType);
            var castTime = unitAbility.GetCastTime(unitType);

            if (cooldown == FixedPointNumber.Zero)
            {
                cooldown = FixedPointNumber.One; //prevents division by zero
            }

            var secondsPerAttack = cooldown;

            if (castTime > FixedPointNumber.Zero)
            {
                secondsPerAttack += castTime;
            }

            // Example: damage 30, cooldown 2 and cast time 1 give 30 / 3 = 10 DPS. With cooldown 0
            // and cast time 0.5, the cooldown becomes 1 and DPS is 30 / 1.5 = 20.
            mUnitDps = estimatedDamage / secondsPerAttack;

            // Behavior data may be null. Both wall settings then keep their defaults: no wall
            // movement cost and a time modifier of 1.
            var protoBehavior = (ProtoData.ProtoUnitBehavior)unitType.BehaviorId.Proto;
            mUnitWallBattleCostForMovement = FixedPointNumber.Zero;
            mUnitWallTimeCostModifier = FixedPointNumber.One;
            mUnitignoreWallBattleCostMovementMultiplier = ignoreWallBattleCostMovementMultiplier;

            // The wall movement cost is the unit's seconds per cell move times the behavior
            // multiplier, for example 0.5 × 4 = 2. Setting the ignore flag leaves it at zero, so
            // walls fall back to the health-based estimate.
            if (!ignoreWallBattleCostMovementMultiplier)
            {
                if (protoBehavior != null)
                {
                    if (protoBehavior.HasWallBattleCostMovementMultiplier)
                    {
                        mUnitWallBattleCostForMovement = unitType.SecondsPerCellMove * protoBehavior.WallBattleCostMovementMultiplier;
                    }
                }
            }

            if(protoBehavior != null)
            {
                // Only a positive modifier replaces the default of 1.
                if (protoBehavior.WallTimeCostModifier.IsPositive)
                {
                    mUnitWallTimeCostModifier = protoBehavior.WallTimeCostModifier;
                }
            }
            
            // Drops every cached cost, so each obstruction is recomputed with the new DPS and wall
            // values.
            InitializeCosts();
        }

        /// <summary>
        /// Returns zero when no unit is set or the cell has no dynamic obstruction (id -1).
        /// Otherwise the first query for an id computes and stores its cost, and later queries for
        /// any cell with that id return the stored value until the next reset.
        /// </summary>
        public FixedPointNumber GetObstructionCost(Cell cell)
        {
            if (this.mUnitType == ProtoData.ProtoId.Null)
            {
                return FixedPointNumber.Zero;
            }

            var id = mGrid.GetCellDynamicObstructionId(cell);

            if (id == -1)
            {
                return FixedPointNumber.Zero;
            }

            if (this.mObstructionEncountered[id])
            {
                return this.mObstructionBattleCosts[id];
            }

            this.mObstructionEncountered[id] = true;

            var battleCost = this.CalculateBattleCost(id);
            this.mObstructionBattleCosts[id] = battleCost;

            return battleCost;
        }

        /// <summary>
        /// Zero DPS yields FixedPointNumber.MaxValue. A wall, when the unit has a nonzero wall
        /// movement cost, takes that fixed cost, or zero once the wall already has attackers.
        /// Anything else costs estimated health (factoring attackers) divided by DPS, and walls are
        /// also scaled by the time modifier. Example: health 300 at DPS 20 gives 15; a wall with
        /// modifier 2 gives 30.
        /// </summary>
        private FixedPointNumber CalculateBattleCost(int obsId)
        {
            if (mUnitDps.IsZero)
            {
                return FixedPointNumber.MaxValue;
            }

            var obs = mGrid.DynamicObstructions[obsId];
            FixedPointNumber battleCost;

            if (obs.IsWall && mUnitWallBattleCostForMovement.IsZero == false)
            {
                battleCost = mUnitWallBattleCostForMovement;
                if (obs.NumberOfAttackers > 0)
                {
                    battleCost = FixedPointNumber.Zero;
                }
            }
            else
            {
                var hp = obs.EstimatedHealthFactoringAttackers;
                battleCost = hp / mUnitDps;

                if (obs.IsWall)
                {
                    battleCost *= mUnitWallTimeCostModifier;
                }
            }
            
            return battleCost;
        }

        
        private MapGrid mGrid;
        /// <summary>
        /// How long a unit's cached costs are reused before InitializeForNewUnit recalculates them.
        /// </summary>
        private TimeSpan mRefreshRate = TimeUtils.FromSeconds(5);

        /// <summary>
        /// Timer of the current window; cInvalidGameTime until the first recalculation.
        /// </summary>
        private TimeSpan mInitializeForNewUnitGameTime = RTSSimulation.cInvalidGameTime;
        /// <summary>
        /// Null turns obstruction costs off.
        /// </summary>
        private ProtoData.ProtoId   mUnitType = ProtoData.ProtoId.Null;
        private TeamCardCachedValues mUnitCardCachedValues;
        private ProtoData.ProtoAbility   mUnitAbility;
        private FixedPointNumber       mUnitDps;
        private FixedPointNumber       mUnitWallBattleCostForMovement;
        private FixedPointNumber       mUnitWallTimeCostModifier = FixedPointNumber.One;
        private bool mUnitignoreWallBattleCostMovementMultiplier = false;

        /// <summary>
        /// Indexed by obstruction id. A set bit means the matching slot in mObstructionBattleCosts
        /// holds a computed cost.
        /// </summary>
        private BitSet mObstructionEncountered;
        private FixedPointNumber[] mObstructionBattleCosts;
    }
}
