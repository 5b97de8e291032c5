/*
 * Makes units panic for a time. CacheCalculatedValues derives the panic duration and the radius
 * from the parent ability. Execute gathers the units within the radius around GetCenterOfEffect
 * and the direct target, calls BeginPanic on each one that exists and is AI-ready, and returns
 * false when nothing is found.
 */
using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class PanicUnitEffect : RTSBaseEffectWithQuery
    {
        public TimeSpan StunTime;

        public PanicUnitEffect(RTSAbility parentAbility, ProtoAbilityPanicEffect protoEffect) : base(parentAbility, protoEffect)
        {
            ObjectQuery.IgnoreElementals = true;
            ObjectQuery.IgnoreThrowVictims = true;
        }

        public override void CacheCalculatedValues()
        {
            base.CacheCalculatedValues();

            StunTime = GetMainEffectDuration();
            // StunTime starts as the ability's main effect duration and then goes through this
            // effect's Duration adjustment.
            StunTime = CalculateFinalValue(ProtoAbilityEffectParameter.Duration, StunTime);

            Radius = Proto.Radius;
            Radius = CalculateFinalValue(ProtoAbilityEffectParameter.Radius, Radius);
        }

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            InstanceTable instanceTable = sim.InstanceTable;

            var targetUnitIDsContainer = GetTargetUnitIdsContainer();
            if (Radius.IsGreaterThanZero)
            {
                PrepareQueryForInvoke(sim, args);

                if (!QueryGetObjectsInCells(sim, args, Radius))
                    return false;
            }

            AddTargetToTargetUnitIdsContainer(sim, args);

            if (targetUnitIDsContainer.Count == 0)
                return false;

            foreach (var id in targetUnitIDsContainer)
            {
                RTSBattleObject unit = instanceTable.GetUnitByInstanceID(id);
                // Units that are missing or not AI-ready are skipped, but the effect still reports
                // true.
                if (unit == null || unit.IsAIReady == false)
                    continue;

                unit.BeginPanic(this, StunTime);
            }

            return true;
        }
    }
}
