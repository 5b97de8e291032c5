/*
 * Deals area or single-target damage. Execute gathers targets within the splash radius, optionally
 * narrowed to a cone aimed from the caster toward the target, adds the direct target, and then
 * queues NumberOfHits pending attacks per target with the sim. CacheCalculatedValues fills Damage,
 * Radius and NumberOfHits and must run before Execute. The cone test is a static callback that
 * reaches back into this effect through query.Context. It reads the source position and direction
 * that Execute stores in the two m-prefixed fields just before the query runs.
 */
namespace EVVONEX.PELMEVEL.RTS
{
    using System;
    using EVVONEX.Core;
    using EVVONEX.Core.Math;
    using EVVONEX.Core.Time;
    using EVVONEX.PELMEVEL.RTS.ProtoData;

    // ------------------------------------------------------

    public sealed class RTSDamageUnitEffect : RTSBaseEffectWithQuery
    {
        // -----------------------------------

        public    FixedPointNumber         Damage;
        /// <summary>
        /// Cosine threshold for the cone filter; a negative value leaves the cone off. With 0.5,
        /// only units within about 60 degrees of the caster-to-target direction pass.
        /// </summary>
        public    FixedPointNumber         ConeDotProduct;
        /// <summary>
        /// When set, damage drops linearly from full at the center of effect to zero at the edge of
        /// the splash radius.
        /// </summary>
        public    bool                     DamageFalloff;
        public    Int32                    NumberOfHits;
        public    TimeSpan                 HitDelay;

        // -----------------------------------

        public RTSDamageUnitEffect(RTSAbility parentAbility, ProtoAbilityDamageEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
            this.DamageFalloff = protoEffect.DamageFalloff;
            this.ConeDotProduct = protoEffect.ConeDotProduct;
            HitDelay = TimeUtils.ToTimeSpan(protoEffect.HitDelay);

            // Set once here, so every area query of this effect leaves out units that cannot take
            // damage.
            ObjectQuery.ExcludeCannotTakeDamage = true;

            return;
        } // end of RTSDamageUnitEffect(..)

        // -----------------------------------

        public FixedPointNumber SplashRadius { get { return Radius; } }

        FVector2 mTestConeFilterTargetNormal;
        private FVector2 mTestConeFilterSourcePosition;

        // -----------------------------------

        public override void CacheCalculatedValues()
        {
            base.CacheCalculatedValues();

            var protoDamageEffect = (ProtoAbilityDamageEffect)Proto;

            // Only the base value of the computed damage is kept; GetDamage builds a full damage
            // value for each target from it.
            Damage = CalculateFinalDamageValue().BaseValue;
            Radius = Proto.Radius;
            Radius = CalculateFinalValue(ProtoAbilityEffectParameter.Radius, Radius);

            NumberOfHits = protoDamageEffect.NumHits;
            NumberOfHits = CalculateFinalValue(ProtoAbilityEffectParameter.Count, NumberOfHits);

        } // end of CacheCalculatedValues()

        // -----------------------------------

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            var target = args.GetAliveTarget(sim);
            var caster = args.GetAliveSource(sim);
            var instanceTable = sim.InstanceTable;

            var sourceContainer = GetTargetUnitIdsContainer();
            var centerOfEffect = GetCenterOfEffect(sim, args);

            if (Radius.IsGreaterThanZero)
            {
                var query = ObjectQuery;
                PrepareQueryForInvoke(sim, args);

                // The cone needs both a living caster and a living target to define its direction.
                // If either is missing, the query runs as a plain circle.
                if (this.ConeDotProduct >= FixedPointNumber.Zero && caster != null && target != null)
                {
                    query.Context = this;
                    query.TestBattleObject = TestConeFilter;
                    mTestConeFilterSourcePosition = caster.Position;
                    // Normalized so that the dot product in TestConeFilter is the cosine of the
                    // angle between the two directions.
                    mTestConeFilterTargetNormal = (target.Position - mTestConeFilterSourcePosition).Normalize();
                }

                if (!QueryGetObjectsInCells(sim, centerOfEffect, Radius))
                {
                    return false;
                }
            }

           AddTargetToTargetUnitIdsContainer(sim, args);

            if (sourceContainer.Count == 0)
            {
                return false;
            }


            var startTime = sim.CurrentGameTime;
            foreach (var targetID in sourceContainer)
            {
                var targetUnit = instanceTable.GetUnitByInstanceID(targetID);

                DamageValue damageValue = GetDamage(Damage, sim, targetUnit);

                if (DamageFalloff)
                {
                    if (SplashRadius.IsGreaterThanZero)
                    {
                        FixedPointNumber distance = (targetUnit.CenterPoint - centerOfEffect).Magnitude();
                        // Example: a unit 3 from the center with SplashRadius 4 takes 1 - 0.75 =
                        // 0.25 of the damage. At 4 or farther it takes none, because the clamp
                        // keeps the ratio between 0 and 1.
                        FixedPointNumber falloffMitigation = FixedPointNumber.One - FixedPointNumber.Clamp(distance / SplashRadius, FixedPointNumber.Zero, FixedPointNumber.One);
                        damageValue.BaseValue *= falloffMitigation;
                    }
                }

                // Hits are queued one HitDelay apart, and each target's hits start at startTime, so
                // all targets are hit together. With 2 targets, 3 hits and 0.5 s delay, both
                // targets are hit at 0, 0.5 and 1.0 s.
                var hitTime = startTime;
                // A NumberOfHits of zero or less queues nothing for this target, yet Execute still
                // returns true.
                for (int i = 0; i < NumberOfHits; i++)
                {
                    sim.AddPendingAttack(hitTime, targetUnit.InstanceID, args.SourceId, this, damageValue);
                    hitTime += HitDelay;
                }
            }
            return true;
        } // end of Execute(..)

        // -----------------------------------

        static bool TestConeFilter(SimObjectQuery query, RTSBattleSim sim, RTSBattleObject obj)
        {
            var effect = (RTSDamageUnitEffect)query.Context;

            // Direction from the caster to the candidate unit. Comparing it with the stored target
            // direction gives the cosine of the angle between them.
            var unitNormal = (obj.Position - effect.mTestConeFilterSourcePosition).Normalize();

            var dot = FVector2.DotProduct(effect.mTestConeFilterTargetNormal, unitNormal);
            // Units exactly on the cone edge pass, because the comparison is inclusive.
            if (dot >= effect.ConeDotProduct)
            {
                return true;
            }
            return false;
        } // end of TestConeFilter(..)

    } // end of RTSDamageUnitEffect

} // end of namespace RTS
