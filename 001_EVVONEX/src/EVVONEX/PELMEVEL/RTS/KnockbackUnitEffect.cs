/*
 * Throws units back from an impact point, or stuns or flinches units that cannot be moved. Execute
 * collects the units in Radius around the target center and the direct target. It skips units that
 * are not AI-ready, are still immune from an earlier knockback, or fail the per-target chance
 * roll, and passes the rest to ApplyKnockback. ApplyKnockback turns distance and a randomized air
 * speed into an air time. It then either knocks the unit back and sets its immunity timer to that
 * time, or stuns or flinches it instead.
 */
using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class KnockbackUnitEffect : RTSBaseEffectWithQuery
    {
        public FixedPointNumber PerTargetChance;
        public FixedPointNumber Force;
        public FixedPointNumber Damage;
        public bool ThrowUnit;
        public bool ThrowForward;
        public bool Cyclone;
        public FixedPointNumber AirSpeed;
        public FixedPointNumber AirSpeedVariance;

        public KnockbackUnitEffect(RTSAbility parentAbility, ProtoAbilityKnockbackEffect protoEffect) : base(parentAbility, protoEffect)
        {
            PerTargetChance = protoEffect.PerTargetChance;
            Force = protoEffect.Force;
            ThrowUnit = protoEffect.ThrowUnit;
            ThrowForward = protoEffect.ThrowForward;
            Cyclone = protoEffect.Cyclone;
            AirSpeed = protoEffect.AirSpeed;
            AirSpeedVariance = protoEffect.AirSpeedVariance;
            ObjectQuery.IgnoreElementals = true;
            ObjectQuery.IgnoreThrowVictims = true;
        }

        public override void CacheCalculatedValues()
        {
            base.CacheCalculatedValues();
            Damage = GetMainEffectAmount();
            Damage = CalculateFinalValue(ProtoAbilityEffectParameter.Amount, Damage);
            Radius = Proto.Radius;
            Radius = CalculateFinalValue(ProtoAbilityEffectParameter.Radius, Radius);
        }

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            // A zero per-target chance never passes the roll below, so the effect returns false
            // before searching.
            if (PerTargetChance.IsZero)
                return false;

            RTSBattleObject sourceUnit = args.GetSource(sim);

            InstanceTable instanceTable = sim.InstanceTable;

            var targetUnitIDsContainer = GetTargetUnitIdsContainer();
            if (Radius.IsGreaterThanZero)
            {
                // The search centers on the target's center of effect and does not consult
                // CenterAroundSource, unlike GetCenterOfEffect.
                FVector2 effectCenter = args.GetTargetCenterOfEffect(sim);
                PrepareQueryForInvoke(sim, args);

                if (!QueryGetObjectsInCells(sim, effectCenter, Radius))
                    return false;
            }

            AddTargetToTargetUnitIdsContainer(sim, args);

            if (targetUnitIDsContainer.Count == 0)
                return false;

            // Every unit found is pushed relative to args.TargetPosition, the same point for all
            // of them.
            foreach (var id in targetUnitIDsContainer)
            {
                RTSBattleObject unit = instanceTable.GetUnitByInstanceID(id);
                if (unit == null || unit.IsAIReady == false)
                    continue;

                // A unit is skipped while its immunity timer, set after its last knockback, is
                // valid and still running.
                if (unit.KnockbackImumeTime.GameTimerIsValid() && !unit.KnockbackImumeTime.GameTimerHasFinished(sim))
                    continue;

                // A chance of exactly one skips the roll, so no value is drawn from sim.Rand.
                // Otherwise a draw above the chance skips the unit, e.g. chance 0.3 and draw 0.45.
                if (PerTargetChance != FixedPointNumber.One)
                {
                    FixedPointNumber rand = sim.Rand.NextFPN;
                    if (rand > PerTargetChance)
                        continue;
                }

                // Apply knockback
                ApplyKnockback(sim, unit, sourceUnit, args.TargetPosition.ToFVector2());
            }

            return true;
        }

        void ApplyKnockback(RTSBattleSim sim, RTSBattleObject target, RTSBattleObject source, FVector2 impactPos)
        {
            FixedPointNumber distance = (target.Position - impactPos).Magnitude();

            // The speed is AirSpeed shifted by (draw*2 - 1)*AirSpeedVariance; with AirSpeed 10,
            // variance 2 and a draw of 0.25 it is 10 + (1 - 2) = 9.
            FixedPointNumber variantAirTime = AirSpeed + (sim.Rand.NextFPN * AirSpeedVariance * FixedPointNumber.Two - AirSpeedVariance);
            System.TimeSpan airTime;

            if (variantAirTime.IsNotZero)
            {
                // Distance over that speed, plus the global getup time, gives the air time; 18
                // units at speed 9 gives 2 plus the getup time.
                airTime = (distance / variantAirTime + RTSData.ProtoGlobals.Battle.KnockbackGetupTime).ToTimeSpan();
            }
            else
            {
                // A zero speed would divide by zero, so a fixed value of one is used instead.
                airTime = FixedPointNumber.One.ToTimeSpan();
            }

            var behavior = target.UnitBehavior;
            // Units with no behavior, units immune to knockback and buildings are not moved, and
            // the stun reuses the air time as its length.
            if (behavior == null || behavior.ImmuneToKnockback || target.IsBuilding)
            {
                // Buildings are immune to knockback, but can use knockback to override flinch or Stun
                if (behavior != null && behavior.KnockbackStunOverride.IsNotZero)
                {
                    target.Flinch(this);
                }
                else
                {
                    target.BeginStun(this, airTime);
                }
            }
            else
            {
                // With ThrowForward and a known source, the push starts from the source's center,
                // and otherwise from the target's own center. A missing source is passed on as id
                // -1.
                FVector2 impactCenter = ThrowForward && source != null ? source.CenterPoint : target.CenterPoint;
                target.Knockback(
                    this,
                    impactCenter,
                    Force,
                    airTime,
                    ThrowUnit,
                    source == null ? -1 : source.InstanceID,
                    ThrowForward,
                    Cyclone);

                // The immunity timer lasts as long as the air time, so the check in Execute blocks
                // a second knockback until it finishes.
                target.KnockbackImumeTime = sim.GameTimerCreate(airTime);
            }
        }
    }
}
