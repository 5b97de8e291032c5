/*
 * Deals damage that jumps from unit to unit. Execute damages every matching unit within Radius of
 * the target center and, from the first hit that qualifies, schedules PassOnEffect after Delay.
 * PassOnEffect searches ChainDistance for the not-yet-hit unit with the highest positive target
 * priority, then schedules ApplyDamage after the chain's travel time. ApplyDamage damages that
 * unit, scales the amount by ChainModify, schedules the next PassOnEffect and splashes units
 * within Radius. One HashSet of hit ids is carried through the whole chain, while the query and
 * target id list belong to the effect and are reset on each search.
 */
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;
using System.Collections.Generic;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class RTSChainLightningEffect : RTSBaseEffectWithQuery
    {
        public FixedPointNumber Amount;
        public FixedPointNumber ChainModify;
        public FixedPointNumber ChainDistance;
        public FixedPointNumber ChainProjectileSpeed;
        public TimeSpan Delay;
        public BitVector32 UnitTags;
        public int ChainLimit;
        public ProtoAbilityChainLightningEffect.ChainModeType ChainMode;
        public bool ChainModifyIsAppliedOnFirstHit;

        public RTSChainLightningEffect(RTSAbility parentAbility, ProtoAbilityChainLightningEffect protoEffect) : base(parentAbility, protoEffect)
        {
            ChainModify = protoEffect.ChainModify;
            ChainDistance = protoEffect.ChainDistance;
            ChainProjectileSpeed = protoEffect.ChainProjectileSpeed;
            Delay = protoEffect.Delay.ToTimeSpan();
            UnitTags = protoEffect.UnitTags;
            ChainLimit = protoEffect.ChainLimit;
            ChainMode = protoEffect.ChainMode;
            ChainModifyIsAppliedOnFirstHit = protoEffect.ChainModifyIsAppliedOnFirstHit;
            // Units that cannot take damage are dropped from every search, whether initial or
            // chained.
            ObjectQuery.ExcludeCannotTakeDamage = true;
        }

        /// <summary>
        /// A ChainLimit of -1 lifts the jump limit checked in PassOnEffect.
        /// </summary>
        public bool HasUnlimitedChaining { get { return ChainLimit == -1; } }

        public override void CacheCalculatedValues()
        {
            base.CacheCalculatedValues();
            // Amount is the base value of the adjusted damage. Radius is used for the initial
            // search and for the splash around each chained target.
            Amount = CalculateFinalDamageValue().BaseValue;
            Radius = Proto.Radius;
            Radius = CalculateFinalValue(ProtoAbilityEffectParameter.Radius, Radius);
        }

        /// <summary>
        /// This is a reference type, so ApplyDamage hands the same instance to PassOnEffect. The
        /// iteration count and reduced amount stored on it therefore carry forward.
        /// </summary>
        sealed class ApplyDamageParams
        {
            public RTSBattleSim Sim;
            public RTSBattleObject Target;
            public RTSChainLightningEffect Effect;
            public HashSet<int> UnitsHit;
            public FixedPointNumber DamageAmount;
            public int PassOnEffectIterations;
            public RTSEffectArgs EffectArgs;
            public bool Splash;
            public Team Team;
        }

        private static void ApplyDamage(ApplyDamageParams args)
        {
            // A target that died during the travel time ends this branch of the chain, with no
            // damage and no further jump.
            if (args.Target == null || args.Target.IsDead)
                return;
            args.UnitsHit.Add(args.Target.InstanceID);

            DamageValue damage = args.Effect.GetDamage(args.DamageAmount, args.Sim, args.Target);
            bool killedTarget = args.Target.ApplyAttackManual(damage, args.EffectArgs.SourceId, args.Effect);

            // The amount is scaled after this hit and before the splash and next jump. Arriving
            // with 100 and ChainModify 0.8, this target takes 100, its splash and the next jump
            // use 80, and the jump after that uses 64.
            args.DamageAmount *= args.Effect.ChainModify;
            // In OnUnitKilled mode the chain stops here unless this hit killed the target, and no
            // splash is dealt either.
            if (!killedTarget && args.Effect.ChainMode == ProtoAbilityChainLightningEffect.ChainModeType.OnUnitKilled)
                return;

            // The next jump is scheduled before the splash search and receives this same params
            // object.
            args.Sim.TimerManager.DelayedCallback(args.Effect.Delay, PassOnEffect, args);

            InstanceTable instanceTable = args.Sim.InstanceTable;

            // Check for things nearby
            var targetUnitIDsContainer = args.Effect.GetTargetUnitIdsContainer();
            SimObjectQuery objectQuery = args.Effect.ObjectQuery;

            // we need to setup the query manually here because we are not calling Execute (this is a subsequent jump of the chain)

            args.Effect.PrepareQueryForInvoke(args.Sim, args.EffectArgs);
            // The unit tag filter is set again on the shared query before searching around the new
            // target.
            objectQuery.IncludeTags = args.Effect.UnitTags;

            if (!args.Effect.QueryGetObjectsInCells(args.Sim, args.Target.CenterPoint, args.Effect.Radius))  // sets up and invokes the query all at once
                return;

            // The original effect target from EffectArgs is also added when it is alive and passes
            // the query filter.
            args.Effect.AddTargetToTargetUnitIdsContainer(args.Sim, args.EffectArgs);

            if (targetUnitIDsContainer.Count == 0)
                return;

            if (!args.Splash)
                return;

            for (var i = 0; i < targetUnitIDsContainer.Count; i++)
            {
                RTSBattleObject unit = instanceTable.GetUnitIfAlive(targetUnitIDsContainer[i]);
                if (unit == null || unit == args.Target)    // Skip the unit that is hitting the splash damage, as they were already hit
                    continue;

                // Splashed units are recorded as hit, so later jumps never choose them.
                args.UnitsHit.Add(unit.InstanceID);
                DamageValue newDamage = args.Effect.GetDamage(args.DamageAmount, args.Sim, unit);
                unit.ApplyAttackManual(newDamage, args.EffectArgs.SourceId, args.Effect);
            }
        }

        private static void PassOnEffect(ApplyDamageParams args)
        {
            HashSet<int> unitsHit = args.UnitsHit;
            InstanceTable instanceTable = args.Sim.InstanceTable;

            // Check for things nearby
            var targetUnitIDsContainer = args.Effect.GetTargetUnitIdsContainer();
            // The jump search is centered on the target center of the original effect args and
            // uses ChainDistance instead of Radius.
            var EffectCenter = args.EffectArgs.GetTargetCenterOfEffect(args.Sim);
            SimObjectQuery objectQuery = args.Effect.ObjectQuery;

            // we need to setup the query manually here because we are not calling Execute (this is a subsequent jump of the chain)
            args.Effect.PrepareQueryForInvoke(args.Sim, args.EffectArgs);
            objectQuery.IncludeTags = args.Effect.UnitTags;

            if (!args.Effect.QueryGetObjectsInCells(args.Sim, EffectCenter, args.Effect.ChainDistance))  // sets up and invokes the query all at once
                return;

            args.Effect.AddTargetToTargetUnitIdsContainer(args.Sim, args.EffectArgs);

            if (targetUnitIDsContainer.Count == 0)
                return;

            // The post-increment compares the stored count before it grows. ChainLimit 2 allows
            // jumps at counts 0 and 1 and stops at 2, and ChainLimit 0 stops before any jump. The
            // search above still runs first.
            if (!args.Effect.HasUnlimitedChaining && args.PassOnEffectIterations++ == args.Effect.ChainLimit)
                return;

            // grab the most favourable target
            RTSBattleObject closestUnit = null;
            // The search starts from zero and uses a strict comparison, so only a unit with a
            // positive priority adjustment can be chosen, and on a tie the earlier one in the list
            // wins. For example, adjustments 0, 3, 5, 5 choose the first 5. If none is positive,
            // the chain ends.
            FixedPointNumber mostFavourableTargetPriorityAdjustment = FixedPointNumber.Zero;

            for (var i = 0; i < targetUnitIDsContainer.Count; i++)
            {
                RTSBattleObject subUnit = instanceTable.GetUnitByInstanceID(targetUnitIDsContainer[i]);
                // Units already hit by this chain are never chosen again.
                if (unitsHit.Contains(subUnit.InstanceID))
                    continue;
                RelationType relType;
                bool isShroudViolation;
                var targetPrioAdjustment = args.Effect.ParentAbility.Proto.GetTargetPriorityAdjustment(args.Team, subUnit.ProtoUnit, subUnit.Team, subUnit.HitpointsFraction, out relType, out isShroudViolation, subUnit.IsCharmed);

                if (targetPrioAdjustment > mostFavourableTargetPriorityAdjustment)
                {
                    mostFavourableTargetPriorityAdjustment = targetPrioAdjustment;
                    closestUnit = subUnit;
                }
            }

            // Filter out units we don't need to hit again (this is a normal case when the chain distance is greater than the hit distance)
            if (closestUnit != null && unitsHit.Add(closestUnit.InstanceID))
            {
                // The jump is reported through UxEventChainLightning before its damage lands.
                args.Sim.UxEventChainLightning(args.Target, closestUnit, args.Effect.ChainProjectileSpeed, args.Effect);

                var distance = FVector2.Distance(EffectCenter, closestUnit.Position);
                // Travel time is the distance from the search center to the chosen unit over
                // ChainProjectileSpeed, e.g. 6 units at speed 3 gives 2 before conversion.
                var effectTime = (distance / args.Effect.ChainProjectileSpeed).ToTimeSpan();
                // The new params always enable splash and carry the updated iteration count,
                // damage amount and shared hit set.
                args.Sim.TimerManager.DelayedCallback(effectTime, ApplyDamage, new ApplyDamageParams { Target = closestUnit, UnitsHit = unitsHit, Effect = args.Effect, DamageAmount = args.DamageAmount, EffectArgs = args.EffectArgs, Sim = args.Sim, Splash = true, PassOnEffectIterations = args.PassOnEffectIterations, Team = args.Team });
            }
        }

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            // A fresh hit set is made for each cast and shared by every jump that follows from it.
            var unitsHit = new HashSet<int>();
            InstanceTable instanceTable = sim.InstanceTable;

            // Check for things nearby
            var targetUnitIDsContainer = GetTargetUnitIdsContainer();
            var effectCenter = args.GetTargetCenterOfEffect(sim);
            SimObjectQuery objectQuery = ObjectQuery;
            PrepareQueryForInvoke(sim, args);
            objectQuery.IncludeTags = UnitTags;

            // Finding nothing in Radius ends the cast with false.
            if (!QueryGetObjectsInCells(sim, effectCenter, Radius))  // sets up and invokes the query all at once
                return false;

            AddTargetToTargetUnitIdsContainer(sim, args);

            if (targetUnitIDsContainer.Count == 0)
                return false;

            var applyChainModify = false;

            // Every unit found takes the full Amount, but only the first unit that qualifies
            // starts a chain.
            for (var i = 0; i < targetUnitIDsContainer.Count; i++)
            {
                RTSBattleObject unit = instanceTable.GetUnitByInstanceID(targetUnitIDsContainer[i]);
                unitsHit.Add(unit.InstanceID);
                DamageValue damage = GetDamage(Amount, sim, unit);
                var killedTarget = unit.ApplyAttackManual(damage, args.SourceId, this);

                if (!applyChainModify)
                {
                    // A unit qualifies when the hit killed it or the mode is not OnUnitKilled. For
                    // example, in OnUnitKilled mode, if the first unit survives and the second
                    // dies, the chain starts from the second.
                    if (killedTarget || ChainMode != ProtoAbilityChainLightningEffect.ChainModeType.OnUnitKilled)
                    {
                        var newAmount = Amount;
                        // With ChainModifyIsAppliedOnFirstHit set, the first jump already uses
                        // Amount*ChainModify. Otherwise it uses Amount, and the reduction first
                        // applies to that jump's splash and the second jump.
                        if (ChainModifyIsAppliedOnFirstHit)
                            newAmount *= ChainModify;

                        // Team is the query's TeamToRelate as set by PrepareQueryForInvoke, and
                        // every later jump ranks its targets against it.
                        var callbackParams = new ApplyDamageParams { Target = unit, UnitsHit = unitsHit, Effect = this, DamageAmount = newAmount, Sim = sim, EffectArgs = args, Splash = false, Team = ObjectQuery.TeamToRelate };
                        sim.TimerManager.DelayedCallback(Delay, PassOnEffect, callbackParams);
                        applyChainModify = true;
                    }
                }
            }

            return true;
        }
    }
}
