/*
 * Collects the instance ids of possible targets for one kind of unit into three reusable lists:
 * adjacent, near and far. A caller first binds the finder with ChangeContext, either to a unit of
 * this proto or to a cursor shape, an ability and a team. It then calls QueryPossibleTargets. Each
 * query refreshes the ability ranges from the bound unit and reconfigures one shared
 * SimObjectQuery, whose shape depends on defender status, mobility and perception radius. It then
 * fills the lists from the simulation grid. The lists and the query object belong to the finder
 * and are reused, so each query overwrites the results of the previous one.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS {
    public class PotentialTargetsFinder {

        /// <summary>
        /// Filled only when the bound unit has AdjacentTargetsFirst set and an ability is known; it
        /// is not counted in the query result.
        /// </summary>
        protected List<int> mAdjacentTargets;
        protected List<int> mNearTargets;
        /// <summary>
        /// Filled only when the near query used a perception torus around a mobile unit; otherwise
        /// it stays empty after clearing.
        /// </summary>
        protected List<int> mFarTargets;
        private SimObjectQuery mObjectQuery;

		private BitVector32 mFlags = new BitVector32();

        /// <summary>
        /// Start at -1 and MaxValue until a cursor context or UpdateAbilityReference supplies real
        /// ranges from an ability.
        /// </summary>
        private FixedPointNumber mAbilityMaxRange = FixedPointNumber.NegativeOne;
        private FixedPointNumber mAbilityMinRange = FixedPointNumber.MaxValue;
        private FixedPointNumber mDefenseLeash = FixedPointNumber.NegativeOne;

        /// <summary>
        /// Only the proto-level data is set here. Queries read ActionObstruction.Center, so
        /// ChangeContext must run before QueryPossibleTargets.
        /// </summary>
        public PotentialTargetsFinder(RTSBattleSim sim, ProtoUnit protoUnit)
        {
            Simulation = sim;
            ProtoUnit = protoUnit;
            UnitBehavior = (ProtoUnitBehavior)protoUnit.BehaviorId.Proto;
            Team = Team.None;
        }

        private enum Flags
        {
            /// <summary>
            /// The enum values are passed straight as BitVector32 indexes, which are bit positions.
            /// </summary>
            QueryAsDefender,
            CanAttackWalls,
        }

        private Boolean QueryAsDefender {
            get { return mFlags[(int)Flags.QueryAsDefender]; }
            set { mFlags[(int)Flags.QueryAsDefender] = value; }
        }

        private Boolean CanAttackWalls {
            get { return mFlags[(int)Flags.CanAttackWalls]; }
            set { mFlags[(int)Flags.CanAttackWalls] = value; }
        }

        public RTSBattleSim Simulation {
            get; private set;
        }

        public ProtoUnit ProtoUnit {
            get; private set;
        }

        public ProtoUnitBehavior UnitBehavior {
            get; private set;
        }

        public RTSBattleObject Unit {
            get; private set;
        }

        public Team Team {
            get; private set;
        }

        public Shape ActionObstruction {
            get; private set;
        }

        public ProtoAbility Ability {
            get; private set;
        }

        /// <summary>
        /// Resets the per-unit binding so the finder can be rebound to another unit or cursor of
        /// the same proto.
        /// </summary>
        public virtual void ClearContextualData()
        {
            Unit = null;
            Team = Team.None;
            ActionObstruction = null;
            Ability = null;
            mAbilityMaxRange = FixedPointNumber.NegativeOne;
            mDefenseLeash = FixedPointNumber.NegativeOne;
            QueryAsDefender = false;
        }

        /// <summary>
        /// Rejects a null unit or a unit of another proto with an assert and returns false, keeping
        /// the previous context. When it succeeds, all contextual data is rebuilt from the unit.
        /// </summary>
        public virtual Boolean ChangeContext(RTSBattleObject unit)
        {
            if(unit == null) {
                BFDebug.Assert("unit != null");
                return false;
            }
            if(unit.ProtoUnit != ProtoUnit) {
                BFDebug.Assert("Proto mismatch: {0} != {1}", unit.ProtoUnit, ProtoUnit);
                return false;
            }

            ClearContextualData();

            Unit = unit;
            Team = unit.Team;
            ActionObstruction = unit.ActionObstruction;
            // Defenders search around the guarded unit's obstruction within the leash. Without a
            // guarded unit they still query as defenders, and the leash stays at its cleared
            // value.
            if(Unit.AIType == UnitAIType.Defender) {
                if(unit.DefendUnit != null) {
                    ActionObstruction = unit.DefendUnit.ActionObstruction;
                    mDefenseLeash = unit.DefendLeash;
                }
				QueryAsDefender = true;
            }

            CanAttackWalls = unit.CanAttackWalls;

            return true;
        }

        /// <summary>
        /// Binds to a targeting cursor instead of a unit. Unit stays null, so
        /// UpdateAbilityReference keeps these ability ranges and no adjacency pass runs.
        /// </summary>
        [Obsolete("currently unused")]
		public virtual Boolean ChangeContext(Shape cursor, ProtoAbility ability, Team team)
		{
			ClearContextualData();

			Team = team;
            ActionObstruction = cursor;
            Ability = ability;
            mAbilityMaxRange = ability.MaxRange;
            mAbilityMinRange = ability.MinRange;

            CanAttackWalls = ProtoUnit.CanAttackWalls(team);

            return true;
		}

        /// <summary>
        /// Ranges come from the ability instance rather than the proto. With no usable ability
        /// index, it asserts and keeps the previous Ability and ranges; it does nothing without a
        /// bound unit.
        /// </summary>
        private void UpdateAbilityReference()
        {
            if(Unit != null) {
                int index = Unit.CurrentAbilityUsageOrFirstNonPassiveAbilityIndex;
                if(index == -1) {
                    // well, something went wrong, but let's at least encourage the program to continue operating with the data it has
                    BFDebug.Assert("Unit {0} doesn't have a current ability, continuing to use {1} for context", Unit, Ability);
                    return;
                }

                RTSAbility abilityInstance = Unit.Abilities[index];
                Ability = Unit.Abilities[index].mProtoAbility;
                mAbilityMaxRange = abilityInstance.MaxRange;
                mAbilityMinRange = abilityInstance.MinRange;
            }
        }

        /// <summary>
        /// All three lists are created together, so testing mNearTargets alone is enough. Later
        /// calls clear them in place, so references handed out earlier see the new contents.
        /// </summary>
        private void ClearPotentialTargetsLists()
        {
            if(mNearTargets == null) {
                mAdjacentTargets = new List<int>();
                mNearTargets = new List<int>();
                mFarTargets = new List<int>();
            }
            else {
                mAdjacentTargets.Clear();
                mNearTargets.Clear();
                mFarTargets.Clear();
            }
        }

        /// <summary>
        /// Branches are checked in priority order. A defender gets a disc of leash radius. A
        /// stationary unit gets a torus spanning min to max ability range, for example 2 to 6. A
        /// mobile unit with perception 10 and min range 2 gets a torus from 2 to 10 and enables the
        /// far pass. Otherwise the query covers everything outside min range. Only the first three
        /// branches write canChangePerception.
        /// </summary>
        private SimObjectQuery CreateQueryForTargets(FixedPointNumber perceptionRadius, ref Boolean canChangePerception)
        {
            if(mObjectQuery == null) {
                mObjectQuery = new SimObjectQuery();
            }
            else {
                mObjectQuery.ClearOptions();
            }

			if (QueryAsDefender) {
				mObjectQuery.ChangeTypeToRadius(ActionObstruction.Center, mDefenseLeash, true);
                canChangePerception = false;
            }
            else if(ProtoUnit.MoveSpeed.IsZero) {
                FixedPointNumber maxRange = mAbilityMaxRange;
                FixedPointNumber minRange = mAbilityMinRange;
                mObjectQuery.ChangeTypeToTorus(ActionObstruction.Center, maxRange, minRange);
                canChangePerception = false;
            }
            else if(perceptionRadius > ProtoUnitBehavior.cPerceptionRadiusIgnoredSentinel) {
                mObjectQuery.ChangeTypeToTorus(ActionObstruction.Center, perceptionRadius, mAbilityMinRange);
                canChangePerception = true;
            }
            else {
				mObjectQuery.ChangeTypeToInvertedRadius(ActionObstruction.Center, mAbilityMinRange, true);
            }

		    // Unit-level options are applied before the target filters, and both can be
		    // overridden.
		    ModifyQueryWithUnitOptions(mObjectQuery);
			ModifyQueryForPossibleTargets(mObjectQuery);

            return mObjectQuery;
        }

        /// <summary>
        /// Healers drop units that cannot be healed, and attacking non-healers drop units that
        /// cannot take damage. Towers also skip units that are briefly invisible to towers.
        /// </summary>
        protected virtual void ModifyQueryWithUnitOptions(SimObjectQuery query) {
            // configure options for what kinds of enemies and states we want
			mObjectQuery.PopulateOptions(Ability);
            mObjectQuery.SelfObject = Unit;
            mObjectQuery.TeamToRelate = Team;

            if (!UnitBehavior.IsWallAttacker) {
                mObjectQuery.IgnoreWalls = true;
            }

            if(UnitBehavior.IsHealer) {
                mObjectQuery.ExcludeCannotBeHealed = true;
            } 
            else if(ProtoUnit.CanAttack) {
                mObjectQuery.ExcludeCannotTakeDamage = true;
            }

            if(UnitBehavior.AIType == ProtoAIType.Tower) {
                mObjectQuery.ExcludeBrieflyInvisibleToTowers = true;
            }
        }

        protected virtual void ModifyQueryForPossibleTargets(SimObjectQuery query) {
			query.IgnoreElementals = true;
			query.IgnoreThrowVictims = true;
        }

        /// <summary>
        /// This hook runs before the near and far grid searches, but not before the adjacency
        /// search.
        /// </summary>
        protected virtual void ModifyQueryPreGetObjectsInCells(SimObjectQuery query)
        {

        }

        /// <summary>
        /// Runs up to three grid searches. The adjacency search uses ability max range plus the
        /// global adjacent perception range, for example 3 + 1 = 4. The near search uses the
        /// perception shape, and the far search uses everything outside min range.
        /// </summary>
        protected int QueryPossibleTargets()
        {
            ClearPotentialTargetsLists();
            UpdateAbilityReference();

            Boolean canChangePerception = false;

            if(Unit != null && Unit.AdjacentTargetsFirst && Ability != null) {
                // make sure we can at least reach the edges of adjacency
                FixedPointNumber adjacencyRange = Ability.MaxRange + RTSData.ProtoGlobals.Battle.AdjacentPerceptionRange;
                SimObjectQuery query = CreateQueryForTargets(adjacencyRange, ref canChangePerception);
                Simulation.Grid.GetObjectsInCells(query, mAdjacentTargets);
            }

            FixedPointNumber perceptionRadius;
            // With NearTargetsOnly, the ability's max range is used as the perception radius;
            // otherwise the behaviour derives the radius from it.
            if(Ability != null && Ability.NearTargetsOnly) {
                // have to share this for the next queries since they can't stomp on the ActionObstruction
                perceptionRadius = mAbilityMaxRange;
            }
            else {
                // only measure off the ability's max range
                perceptionRadius = UnitBehavior.GetPerceptionRadius(mAbilityMaxRange);
            }

            {
                SimObjectQuery query = CreateQueryForTargets(perceptionRadius, ref canChangePerception);
                ModifyQueryPreGetObjectsInCells(query);
                Simulation.Grid.GetObjectsInCells(query, mNearTargets);
            }

            // have to check because the creation cost is too much if not required
            if(!canChangePerception) {
                return mNearTargets.Count;
            }

            {
                SimObjectQuery query = CreateQueryForTargets(ProtoUnitBehavior.cPerceptionRadiusIgnoredSentinel, ref canChangePerception);
                ModifyQueryPreGetObjectsInCells(query);
                Simulation.Grid.GetObjectsInCells(query, mFarTargets, mNearTargets); // efficiency gain in mNear
            }

            // Adjacent hits are excluded from the count. For example, 3 near and 5 far give 8,
            // whatever the adjacent list holds.
            return mNearTargets.Count + mFarTargets.Count;
        }

        /// <summary>
        /// Hands out the finder's own lists, which the next query will overwrite. When near and far
        /// are both empty, all three outputs are null, even if adjacent targets were found.
        /// </summary>
        public virtual int QueryPossibleTargets(out List<int> adjacentList, out List<int> nearList, out List<int> farList)
        {
            farList = nearList = adjacentList = null;

            int count = QueryPossibleTargets();
            if(count == 0) {
                return 0;
            }

            adjacentList = mAdjacentTargets;
            nearList = mNearTargets;
            farList = mFarTargets;
            return count;
        }
    }
}
