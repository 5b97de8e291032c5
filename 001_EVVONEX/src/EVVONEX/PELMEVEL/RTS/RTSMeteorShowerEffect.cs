/*
 * Drops a random number of meteors at random points in a ring around the target position, spread
 * over a random total duration. Execute only schedules work. For each meteor it arms an optional
 * visual timer at the meteor's start time and a damage timer CastTime later, and both share one
 * SpawnMeteorParam. The damage callback reruns the effect's query at the meteor's point and
 * damages each gathered unit directly, skipping immune ones. Radius and Amount come from
 * CacheCalculatedValues, and the callbacks read them from the effect when they fire.
 */
namespace EVVONEX.PELMEVEL.RTS
{
    using System;
    using EVVONEX.Core;
    using EVVONEX.Core.Math;
    using EVVONEX.Core.Time;
    using EVVONEX.PELMEVEL.RTS.ProtoData;

    // ------------------------------------------------------

    public sealed class RTSMeteorShowerEffect : RTSBaseEffectWithQuery
    {
        // -----------------------------------

        public    ProtoAbilityUx           MeteorUx;

        public    FixedPointNumber         Amount;

        /// <summary>
        /// Bounds, converted through TimeUtils.ToTimeSpan, for the random total span over which
        /// meteors start.
        /// </summary>
        public    FixedPointNumber         DurationMin;
        public    FixedPointNumber         DurationMax;

        public    Int32                    MeteorMinCount;
        public    Int32                    MeteorMaxCount;

        /// <summary>
        /// Gap between the moment a meteor's visual plays and the moment its damage lands.
        /// </summary>
        public    TimeSpan                 CastTime;

        // -----------------------------------

        public RTSMeteorShowerEffect(RTSAbility parentAbility, ProtoAbilityMeteorShowerEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
            MeteorUx        = (ProtoAbilityUx)protoEffect.MeteorUX.Proto;

            DurationMin     = protoEffect.DurationMin;
            DurationMax     = protoEffect.DurationMax;

            MeteorMinCount  = protoEffect.MeteorMinCount;
            MeteorMaxCount  = protoEffect.MeteorMaxCount;

            CastTime        = TimeUtils.ToTimeSpan(protoEffect.MeteorCastTime);
        }

        // -----------------------------------

        public FixedPointNumber RadiusMin { get { return ParentAbility.MinRange; } }
        public FixedPointNumber RadiusMax { get { return ParentAbility.MaxRange; } }

        // -----------------------------------

        public override void CacheCalculatedValues()
        {
            base.CacheCalculatedValues();

            Amount = GetMainEffectAmount();
            Amount = CalculateFinalValue(ProtoAbilityEffectParameter.Amount, Amount);

            Radius = Proto.Radius;
            Radius = CalculateFinalValue(ProtoAbilityEffectParameter.Radius, Radius);

        } // end of CacheCalculatedValues()

        // -----------------------------------

        private sealed class SpawnMeteorParam
        {
            public RTSMeteorShowerEffect    Effect;
            public RTSBattleSim             Sim;

            public FVector2                 CenterOfEffect;

            public Team                     Team;

            public RTSEffectArgs            EffectArgs;
        }

        // -----------------------------------

        static void SpawnMeteorUX(SpawnMeteorParam args)
        {
            RTSBattleSimExtensions.UxEventPlayEffectInWorld(args.Sim, args.CenterOfEffect, args.Effect.ParentAbility, args.Effect.MeteorUx);
        }

        // -----------------------------------

        static void ApplyMeteorDamageInRegion(SpawnMeteorParam args)
        {
            var sim = args.Sim;
            var instanceTable = sim.InstanceTable;
            // This container belongs to the effect, so every meteor of the shower works with the
            // same one.
            var targetContainer = args.Effect.GetTargetUnitIdsContainer();

            var centerOfEffect = args.CenterOfEffect;
            var radius = args.Effect.Radius;

            if (radius.IsGreaterThanZero)
            {
                args.Effect.PrepareQueryForInvoke(sim, args.EffectArgs);

                var query = args.Effect.ObjectQuery;
                // Re-centers the query on this meteor's impact point instead of the cast target.
                query.ChangeTypeToRadius(centerOfEffect, radius, true);
                if (!args.Effect.QueryGetObjectsInCells(sim, args.EffectArgs, radius))
                {
                    return;
                }
            }

            args.Effect.AddTargetToTargetUnitIdsContainer(sim, args.EffectArgs);

            // Nothing else was found
            if (targetContainer.Count == 0)
            {
                return;
            }

            foreach (var instanceID in targetContainer)
            {
                var targetUnit = instanceTable.GetUnitByInstanceID(instanceID);

                // Immune targets are skipped before any damage is computed for them.
                if (args.Effect.IsTargetImmuneToEffects(targetUnit))
                {
                    continue;
                }

                DamageValue damageValue = args.Effect.GetDamage(args.Effect.Amount, args.Sim, targetUnit);
                // Damage is applied at once when the timer fires, not queued as a pending attack.
                targetUnit.ApplyAttackManual(damageValue, args.EffectArgs.SourceId, args.Effect);
            }
        } // end of ApplyMeteorDamageInRegion(..)

        // -----------------------------------

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            var meteorCount = sim.Rand.Range(MeteorMinCount, MeteorMaxCount + 1);
            // Example: DurationMin 2, DurationMax 4 and a random draw of 0.5 give a total duration
            // of 3.
            FixedPointNumber duration = sim.Rand.NextFPN * (DurationMax - DurationMin) + DurationMin;

            var startTime = TimeSpan.Zero;
            // With 4 meteors over a total of 3, the meteors start at 0, 0.75, 1.5 and 2.25.
            var spawnDelay = TimeUtils.ToTimeSpan(duration / meteorCount);

            var radiusMin = RadiusMin;
            var radiusMax = RadiusMax;

            for (int i = 0; i < meteorCount; ++i)
            {
                var centerOfEffect = args.TargetPosition.ToFVector2();
                {
                    // The distance falls between the range bounds and the angle can be anywhere on
                    // the circle, so impacts land in a ring around the target position.
                    FixedPointNumber distance = sim.Rand.NextFPN * (radiusMax - radiusMin) + radiusMin;

                    FixedPointNumber angle = sim.Rand.NextFPN * FixedPointNumber.TwoPi;
                    // Sin feeds x and Cos feeds y, so at angle 0 the point lies along +y at the
                    // chosen distance.
                    centerOfEffect.x += FixedPointNumber.Sin(angle) * distance;
                    centerOfEffect.y += FixedPointNumber.Cos(angle) * distance;
                }

                var param = new SpawnMeteorParam()
                {
                    Sim = sim,
                    Effect = this,
                    CenterOfEffect = centerOfEffect,
                    Team = ObjectQuery.TeamToRelate,
                    EffectArgs = args,
                };

                // Without a meteor visual, only the damage timer is armed.
                if (MeteorUx != null)
                {
                    sim.TimerManager.DelayedCallback<SpawnMeteorParam>(
                        startTime,
                        SpawnMeteorUX,
                        param);
                }

                sim.TimerManager.DelayedCallback<SpawnMeteorParam>(
                    startTime + this.CastTime,
                    ApplyMeteorDamageInRegion,
                    param);

                startTime += spawnDelay;
            }

            return true;
        } // end of Execute(..)

    } // end of RTSMeteorShowerEffect

} // end of namespace RTS
