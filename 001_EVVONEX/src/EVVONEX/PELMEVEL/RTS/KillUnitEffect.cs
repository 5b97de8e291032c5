/*
 * Kills units outright. CacheCalculatedValues derives a health-fraction threshold and a radius
 * from the parent ability. Execute gathers the units in that radius and the direct target, then
 * kills each one whose remaining health fraction is at or below the threshold, or every one of
 * them when the threshold is zero or less.
 */
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class KillUnitEffect : RTSBaseEffectWithQuery
    {
        public FixedPointNumber TargetRequiredHealthRemainingFraction;

        public KillUnitEffect(RTSAbility parentAbility, ProtoAbilityKillUnitEffect protoEffect) : base(parentAbility, protoEffect)
        {
            // Units that cannot take damage are left out of the area query's results.
            ObjectQuery.ExcludeCannotTakeDamage = true;
        }

        public override void CacheCalculatedValues()
        {
            base.CacheCalculatedValues();
            TargetRequiredHealthRemainingFraction = GetMainEffectAmount();
            // The threshold starts as the ability's main effect amount and then goes through this
            // effect's Amount adjustment.
            TargetRequiredHealthRemainingFraction = CalculateFinalValue(ProtoAbilityEffectParameter.Amount, TargetRequiredHealthRemainingFraction);
            Radius = Proto.Radius;
            Radius = CalculateFinalValue(ProtoAbilityEffectParameter.Radius, Radius);
        }

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            InstanceTable instanceTable = sim.InstanceTable;
            var targetUnitIDsContainer = GetTargetUnitIdsContainer();

            if (Radius.IsGreaterThanZero)
            {
                FVector2 effectCenter = GetCenterOfEffect(sim, args);
                PrepareQueryForInvoke(sim, args);

                // With a positive radius, finding no object in range ends the effect with false
                // before the direct target is considered.
                if (!QueryGetObjectsInCells(sim, effectCenter, Radius))
                    return false;
            }

            AddTargetToTargetUnitIdsContainer(sim, args);

            if (targetUnitIDsContainer.Count == 0)
                return false;

            // Ids that no longer resolve to a unit give null, which ShouldKillUnit rejects.
            foreach (var id in targetUnitIDsContainer)
            {
                RTSBattleObject unit = instanceTable.GetUnitByInstanceID(id);
                if (!ShouldKillUnit(unit))
                    continue;

                unit.Kill(args.SourceId, false, this);
            }
            return true;
        }

        bool ShouldKillUnit(RTSBattleObject unit)
        {
            if (unit == null)
                return false;

            // Example with a threshold of 0.25: a unit at 0.3 of its hitpoints is spared, and one
            // at 0.25 or 0.2 is killed.
            if (TargetRequiredHealthRemainingFraction.IsGreaterThanZero)
            {
                var hpFraction = unit.HitpointsFraction;
                if (hpFraction > TargetRequiredHealthRemainingFraction)
                    return false;
            }

            return true;
        }
    }
}
