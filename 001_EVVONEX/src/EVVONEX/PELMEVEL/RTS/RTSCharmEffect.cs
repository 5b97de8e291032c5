/*
 * Charms units: each cast gathers targets within Radius (or only the direct target), moves every
 * one that is not yet charmed to ObjectQuery.TeamToRelate, and arms a separate timer for each of
 * those units that later flips its team. CacheCalculatedValues must run before Execute, because
 * Execute reads the cached Duration and Radius. The static DurationComplete callback gets its data
 * through a DurationCompleteParams struct, so it finds the unit again by instance ID rather than
 * holding a reference to it.
 */
namespace EVVONEX.PELMEVEL.RTS
{
    using System;
    using EVVONEX.Core;
    using EVVONEX.Core.Collections;
    using EVVONEX.Core.Math;
    using EVVONEX.Core.Time;
    using EVVONEX.PELMEVEL.RTS.ProtoData;

    // ------------------------------------------------------

    public sealed class RTSCharmEffect : RTSBaseEffectWithQuery
    {
        // -----------------------------------

        public    TimeSpan               Duration;
        /// <summary>
        /// Tag mask copied from the proto. Execute writes it into the query's IncludeTags, so only
        /// units with these tags are gathered.
        /// </summary>
        public    BitVector32            UnitTags;

        // -----------------------------------

        public RTSCharmEffect(RTSAbility parentAbility, ProtoAbilityCharmEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
            UnitTags = protoEffect.UnitTags;
        }

        // -----------------------------------

        public override void CacheCalculatedValues()
        {
            base.CacheCalculatedValues();

            // The base duration comes first; CalculateFinalValue then applies the Duration
            // parameter modifiers to it.
            Duration = GetMainEffectDuration();
            Duration = CalculateFinalValue(ProtoAbilityEffectParameter.Duration, Duration);

            // set the final value for easy/faster access later
            Radius = Proto.Radius;
            Radius = CalculateFinalValue(ProtoAbilityEffectParameter.Radius, Radius);

        } // end of CacheCalculatedValues()

        // -----------------------------------

        static void DurationComplete(DurationCompleteParams args)
        {
            // Get the target
            var target = args.Sim.InstanceTable.GetUnitIfAlive(args.InstanceID);

            // Set its team back to the original
            if (target == null)
            {
                // The unit died or disappeared before the charm ran out, so there is nothing to
                // switch back.
                return;
            }

            // Flips to the opposite of the current team: an Attacker becomes Defender, and any
            // other team becomes Attacker.
            var newTeam =  (target.Team == Team.Attacker ? Team.Defender : Team.Attacker);
            target.ChangeCharmStatus(false, newTeam, args.Effect);
        }

        // -----------------------------------

        private struct DurationCompleteParams
        {
            public RTSBattleSim   Sim;
            public RTSCharmEffect Effect;
            public Int32          InstanceID;
        }

        // -----------------------------------

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            var instanceTable = sim.InstanceTable;
            var targetContainer = GetTargetUnitIdsContainer();

            FVector2 centerOfEffect = args.GetTargetCenterOfEffect(sim);

            // With a zero radius no area query runs, and only the direct target added below is
            // affected.
            if (Radius.IsGreaterThanZero)
            {
                var query = ObjectQuery;
                PrepareQueryForInvoke(sim, args);

                query.IncludeTags = this.UnitTags;
                // Cleared first so that only relation entry 2 stays set, whatever the prepared
                // query held before.
                query.RelationTypes.Clear();
                query.RelationTypes[2] = true;

                if (!QueryGetObjectsInCells(sim, centerOfEffect, Radius))
                {
                    return false;
                }
            }

            AddTargetToTargetUnitIdsContainer(sim, args);

            // Nothing else was found
            if (targetContainer.Count == 0)
            {
                return false;
            }

            foreach (var instanceID in targetContainer)
            {
                var unit = instanceTable.GetUnitByInstanceID(instanceID);

                // Already-charmed units are skipped, so a second cast neither changes their team
                // nor adds a second timer for them.
                if (unit.IsCharmed)
                {
                    continue;
                }

                unit.ChangeCharmStatus(true, ObjectQuery.TeamToRelate, this);

                // Each unit gets its own timer. The params carry the instance ID, so the callback
                // looks the unit up again when the charm ends.
                sim.TimerManager.DelayedCallback<DurationCompleteParams>(
                    Duration,
                    DurationComplete,
                    new DurationCompleteParams() { Sim = sim, Effect = this, InstanceID = unit.InstanceID });
            }

            return true;
        }

    }
}
