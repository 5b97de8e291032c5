/*
 * Heals units around the target, or only the direct target when Radius is zero, by queuing pending
 * heals with the sim at the current game time. Targets are gathered through the shared query into
 * the base class's target container. The query is filtered by UnitTags and leaves out units that
 * cannot be healed. CacheCalculatedValues must run before Execute to set Radius and Amount.
 */
namespace EVVONEX.PELMEVEL.RTS
{
    using EVVONEX.Core;
    using EVVONEX.Core.Collections;
    using EVVONEX.Core.Math;
    using EVVONEX.Core.Time;
    using EVVONEX.PELMEVEL.RTS.ProtoData;

    // ------------------------------------------------------

    public sealed class RTSHealUnitEffect : RTSBaseEffectWithQuery
    {
        // -----------------------------------

        public    FixedPointNumber         Amount;
        public    BitVector32              UnitTags;
        /// <summary>
        /// Chooses whether Amount is a fraction of each target's MaxHP or a flat number of hit
        /// points.
        /// </summary>
        public    bool                     AmountIsPercent;

        // -----------------------------------

        public RTSHealUnitEffect(RTSAbility parentAbility, ProtoAbilityHealEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
            this.UnitTags = protoEffect.UnitTags;
            this.AmountIsPercent = protoEffect.AmountIsPercent;
            // Set once here, so every area query of this effect skips units that cannot be healed.
            ObjectQuery.ExcludeCannotBeHealed = true;
        }

        // -----------------------------------

        public FixedPointNumber SplashRadius { get { return Radius; } }

        // -----------------------------------

        public override void CacheCalculatedValues()
        {
            base.CacheCalculatedValues();

            Radius = Proto.Radius;
            Radius = CalculateFinalValue(ProtoAbilityEffectParameter.Radius, Radius);

            // Amount comes from the damage-value calculation, and only its base value is kept.
            Amount = CalculateFinalDamageValue().BaseValue;

        } // end of CacheCalculatedValues()

        // -----------------------------------

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            var instanceTable = sim.InstanceTable;
            var targetContainer = GetTargetUnitIdsContainer();

            if (Radius.IsGreaterThanZero)
            {
                PrepareQueryForInvoke(sim, args);
                ObjectQuery.IncludeTags = this.UnitTags;

                if (!QueryGetObjectsInCells(sim, args, Radius))
                {
                    return false;
                }
            }

            AddTargetToTargetUnitIdsContainer(sim, args);

            if (targetContainer.Count == 0)
            {
                return false;
            }

            var currentTime = sim.CurrentGameTime;
            foreach (var instanceID in targetContainer)
            {
                var target = instanceTable.GetUnitByInstanceID(instanceID);

                DamageValue damageValue;

                if (AmountIsPercent)
                {
                    // Example: Amount 0.1 on a unit with MaxHP 500 queues a heal of 50, so targets
                    // with different MaxHP get different heals from one cast.
                    damageValue = new DamageValue(Amount * target.MaxHP);
                }
                else
                {
                    damageValue = new DamageValue(Amount);
                }

                // All heals share one time stamp, so every target is healed at the same moment.
                sim.AddPendingHeal(currentTime, instanceID, args.SourceId, this, damageValue);
            }
            return true;
        } // end of Execute(..)

    } // end of RTSHealUnitEffect

} // end of namespace RTS
