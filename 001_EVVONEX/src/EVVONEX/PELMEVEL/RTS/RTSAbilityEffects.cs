/*
 * Defines the concrete ability effects of the battle simulation: parameter mods, mana and time
 * changes, ability grants, visual changes, damage and heal over time, distractions, deck refresh
 * and delayed finishers. Most follow one shape: CacheCalculatedValues turns proto data into final
 * durations, amounts and radii, and Execute gathers target ids through a radius query plus the
 * explicit target, creates one game timer for the cast, and hands each target a lifetime handle
 * built from it. The query-based effects return false when no target is found. Heal over time and
 * the finisher continue later through timer-manager callbacks.
 */
using System;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Time;
using FixedPointNumber = EVVONEX.Core.Math.FixedPointNumber;
using EVVONEX.Core;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Applies positive % modifiers, negative % modifiers, or both at the same time to parameters of Abilities
    /// for compatible units within a radius.
    /// </summary>
    public sealed class AbilityParameterModEffect : RTSBaseEffectWithQuery
    {
        /// <summary>
        /// Search radius around the effect's source, taken from the parent ability's MaxRange at
        /// construction; zero or less skips the query, so only the explicit target is used.
        /// </summary>
        public FixedPointNumber AreaOfEffect;
        public ProtoAbilityParameterModEffect ModData;

        public AbilityParameterModEffect(RTSAbility parentAbility, ProtoAbilityParameterModEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
            AreaOfEffect = ParentProtoAbility.MaxRange;
            ModData = protoEffect;
            // Walls do not block this effect's radius query, so units behind walls still receive
            // the mods.
            ObjectQuery.IgnoreWalls = true;
        }

        /// <summary>
        /// Enumerate the units in range and potentially add bonuses.
        /// Returns true if any units were effected. Otherwise false.
        /// </summary>
        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            var instances = sim.InstanceTable;
            var instanceIds = GetTargetUnitIdsContainer();
            // instanceIds is the container these calls fill, so its count after both the query and
            // the explicit target decides whether anything is affected.
            if (AreaOfEffect > FixedPointNumber.Zero)
            {
                SimObjectQuery objectQuery = ObjectQuery;
                PrepareQueryForInvoke(sim, args);
                var center = args.GetSourceCenterOfEffect(sim);
                // The query is switched to a radius shape around the source center before the cell
                // lookup; a false result from the lookup ends the cast with no effect.
                objectQuery.ChangeTypeToRadius(center, AreaOfEffect, true);
                if (!QueryGetObjectsInCells(sim, center, AreaOfEffect))
                    return false;
            }
            AddTargetToTargetUnitIdsContainer(sim, args);
            if (instanceIds.Count == 0)
                return false;
            // One timer is created per cast and shared by every target, so all mods from this cast
            // expire together; without a proto duration the invalid game time is passed instead.
            var lifeTime = ModData.HasDuration ? sim.GameTimerCreate(ModData.Duration) : RTSSimulation.cInvalidGameTime;
            var paramModData = (ProtoAbilityParameterModEffect) Proto;
            foreach (var id in instanceIds)
            {
                var unit = instances.GetUnitByInstanceID(id);
                // Targets are skipped in this order: units tagged as ability buffers, units
                // without abilities, and units the proto filter rejects; skipped units still leave
                // Execute returning true.
                if (unit.ProtoUnit.Tags[ProtoUnitTag.AbilityBuffer])
                    continue;       // Buffer towers do not straight-up get these types of buffs.
                if (!unit.HasAbilities)
                    continue;       // Unit may not be designer-configurable.
                if (!paramModData.UnitPassesFilter(unit.ProtoUnit))
                    continue;       // Unit may be outside of the reseach group or target group.
                var expiration = BuildLifeTimeHandle(sim, args, lifeTime);
                AddToUnit(sim, unit, expiration);
            }
            return true;
        }

        void AddToUnit(RTSBattleSim sim, RTSBattleObject unit, EffectLifeTimeHandle expirationHandle)
        {
            bool addedAny = false;
            // Every ability on the unit is offered the mod; the |= keeps the loop going past the
            // first acceptance so all abilities get it, and the UX event fires once per unit only
            // if at least one accepted.
            foreach (var a in unit.Abilities)
                addedAny |= a.AddParameterMod(this, expirationHandle);
            if (addedAny)
                sim.UxEventAbilityParametersModded(this, unit.InstanceID, expirationHandle, true);
        }

        void RemoveFromUnit(RTSBattleSim sim, RTSBattleObject unit)
        {
            // Mirror of AddToUnit: each ability drops the mod, and a single UX event with a Null
            // handle reports the removal if any ability had it.
            bool removedAny = false;
            foreach (var a in unit.Abilities)
                removedAny |= a.RemoveParameterMod(this);
            if (removedAny)
                sim.UxEventAbilityParametersModded(this, unit.InstanceID, EffectLifeTimeHandle.Null, false);
        }
    }

    /// <summary>
    /// Allocates Power Points to the player
    /// </summary>
    public sealed class AddManaEffect : RTSBaseEffect
    {
        public FixedPointNumber AmountToAdd;

        public AddManaEffect(RTSAbility parentAbility, ProtoAbilityAddManaEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
            AmountToAdd = protoEffect.Amount;
        }

        public override bool Cast(RTSBattleSim sim, RTSEffectArgs args)
        {
            // Raises the attacking army's power-point cap by AmountToAdd, which is read once from
            // the proto at construction.
            sim.mAttackingArmy.MaxPowerPoints = sim.mAttackingArmy.MaxPowerPoints + AmountToAdd;
            sim.mAttackingArmy.InitPowerPoints();               // recalculates needed regen time
            return true;
        }
    }

    /// <summary>
    /// Includes / excludes time from the simulations total battle time.
    /// </summary>
    public sealed class AddTimeEffect : RTSBaseEffect
    {
        public TimeSpan TimeToAdd;

        public AddTimeEffect(RTSAbility parentAbility, ProtoAbilityAddTimeEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
        }

        public override void CacheCalculatedValues()
        {
            base.CacheCalculatedValues();
            // The main effect amount is read as a time span and then scaled by any Duration
            // parameter mods, so Execute relies on this having run first.
            TimeToAdd = GetMainEffectAmount().ToTimeSpan();
            TimeToAdd = CalculateFinalValue(ProtoAbilityEffectParameter.Duration, TimeToAdd);
        }

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            sim.AddBattleTime(TimeToAdd);
            return true;
        }
    }

    /// <summary>
    /// Adds or removes an ability entry
    /// </summary>
    public sealed class ChangeAbilityEntryEffect : RTSBaseEffectWithQuery
    {
        // Data populated from proto...
        public ProtoAbilityChangeAbilityEntryEffect.ChangeOperation Operation;
        public ProtoAbility OperationAbility;

        public ChangeAbilityEntryEffect(RTSAbility parentAbility, ProtoAbilityChangeAbilityEntryEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
            Operation = protoEffect.Operation;
            OperationAbility = protoEffect.Ability;
        }

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            // Only a living target is changed; with none, the cast reports false.
            var target = args.GetAliveTarget(sim);
            if (target == null)
                return false;
            switch(Operation)
            {
                case ProtoAbilityChangeAbilityEntryEffect.ChangeOperation.Add:
                    // Add grants the target OperationAbility through a new runtime reference.
                    target.AddAdditionalAbility(new RuntimeAbilityReference(OperationAbility, 1));
                    break;
                case ProtoAbilityChangeAbilityEntryEffect.ChangeOperation.Remove:
                    return false;
            }
            return true;
        }
    }


    public sealed class ChangeUXEffect : RTSBaseEffectWithQuery
    {
        // Data populated from proto...
        public ProtoUnitUx UnitUx;
        public TimeSpan Duration;
        public BitVector32 UnitTags;

        public ChangeUXEffect(RTSAbility parentAbility, ProtoAbilityChangeUXEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
            // UxId must resolve to a ProtoUnitUx, or this cast throws.
            UnitUx = (ProtoUnitUx) protoEffect.UxId.Proto;
            UnitTags = protoEffect.UnitTags;
            ObjectQuery.IgnoreElementals = true;
            ObjectQuery.IgnoreThrowVictims = true;
        }
        public override void CacheCalculatedValues()
        {
            base.CacheCalculatedValues();
            // Duration and Radius are both base values scaled by the ability's parameter mods;
            // Radius comes from the proto and replaces whatever the base call set.
            Duration = GetMainEffectDuration();
            Duration = CalculateFinalValue(ProtoAbilityEffectParameter.Duration, Duration);
            Radius = Proto.Radius;
            Radius = CalculateFinalValue(ProtoAbilityEffectParameter.Radius, Radius);
        }
        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            var instances = sim.InstanceTable;
            var instanceIds = GetTargetUnitIdsContainer();
            // Unlike the other query effects, this one centers the search on the args target
            // position rather than the source, and restricts hits to UnitTags.
            FVector2 targetPosition = args.TargetPosition.ToFVector2();
            if (Radius.IsGreaterThanZero)
            {
                SimObjectQuery query = ObjectQuery;
                PrepareQueryForInvoke(sim, args);
                query.IncludeTags = UnitTags;
                if (!QueryGetObjectsInCells(sim, targetPosition, Radius))
                    return false;
            }
            AddTargetToTargetUnitIdsContainer(sim, args);
            if (instanceIds.Count == 0)
                return false;

            foreach (var id in instanceIds)
            {
                var target = instances.GetUnitByInstanceID(id);
                // Every collected unit gets the same UX and the same duration.
                target.BeginChangeUX(Duration, UnitUx, this);
            }
            return true;
        }
    }

    /// <summary>
    /// Applies a real-time bleed or burning effect.
    /// </summary>
    public sealed class DamageOverTimeUnitEffect : RTSBaseEffectWithQuery
    {
        public DamageOverTimeType DotType;
        public FixedPointNumber Amount;
        public FixedPointNumber DamagePerSec;
        public TimeSpan Duration;

        public DamageOverTimeUnitEffect(RTSAbility parentAbility, ProtoAbilityDamageOverTimeEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
            DotType = protoEffect.DotType;
            ObjectQuery.ExcludeCannotTakeDamage = true;     // We should not add/refresh the DOT on invulnerable units
        }

        public override void CacheCalculatedValues()
        {
            base.CacheCalculatedValues();
            Duration = GetMainEffectDuration();
            Duration = CalculateFinalValue(ProtoAbilityEffectParameter.Duration, Duration);
            // Amount is the base value of the computed damage, and DamagePerSec spreads it over
            // the final duration: 60 damage over 4 seconds gives 15 per second.
            Amount = CalculateFinalDamageValue().BaseValue;
            DamagePerSec = Amount / Duration.ToFixedPointNumber();
            Radius = Proto.Radius;
            Radius = CalculateFinalValue(ProtoAbilityEffectParameter.Radius, Radius);
        }

        /// <summary>
        /// Evaluates potential targets in the effects shape, and then applies a "burning effect"
        /// to them which damages over time.
        /// Returns true if any effects were applied.
        /// </summary>
        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            var instances = sim.InstanceTable;
            var instanceIds = GetTargetUnitIdsContainer();
            if (Radius > FixedPointNumber.Zero)
            {
                var center = GetCenterOfEffect(sim, args);
                PrepareQueryForInvoke(sim, args);
                if (!QueryGetObjectsInCells(sim, center, Radius))
                    return false;
            }
            AddTargetToTargetUnitIdsContainer(sim, args);
            if (instanceIds.Count == 0)
                return false;
            var dpsBase = DamagePerSec;
            // One timer serves the whole cast; a zero duration yields the invalid game time
            // instead, and BuildLifeTimeHandle receives that value.
            var lifeTime = Duration > TimeSpan.Zero ? sim.GameTimerCreate(Duration) : RTSSimulation.cInvalidGameTime;

            // Apply the "damage over time" to each found target.
            foreach (var id in instanceIds)
            {
                var unit = instances.GetUnitByInstanceID(id);
                if (IsTargetImmune(unit))
                    continue;
                // Each target scales the shared rate by its own damage modifier, so at 15 per
                // second and a modifier of 0.5 it burns at 7.5; a rate of zero or less applies
                // nothing.
                FixedPointNumber modifier = GetDamageModifier(sim, unit);
                FixedPointNumber dps = dpsBase * modifier;
                if (dps > FixedPointNumber.Zero)
                {
                    var expiration = BuildLifeTimeHandle(sim, args, lifeTime);
                    unit.BeginDamageOverTime(this, expiration, dps);
                }
            }
            return true;
        }

        bool IsTargetImmune(RTSBattleObject target)
        {
            CachedUnitValues unitValues = target.CachedValues.UnitValues;
            // DotType's numeric value is the bit index into the unit's cached immunity flags.
            if (unitValues.DamageOverTimeTypeImmunities[(int)DotType])
                return true;
            return false;
        }
    }

    /// <summary>
    /// Effect to get the enemy card deck ready again
    /// </summary>
    public sealed class DeckReadyEffect : RTSBaseEffect
    {
        public DeckReadyEffect(RTSAbility parentAbility, ProtoAbilityEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
        }
        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            // Acts on the simulation's deck as a whole and ignores the args, so this effect always
            // reports success.
            sim.SetAllCardsInDeckAsReady();
            return true;
        }
    }

    /// <summary>
    /// Forces units to attack a target of this effect (usually an EMP/Decoy).
    /// </summary>
    public sealed class DistractUnitEffect : RTSBaseEffectWithQuery
    {
        public TimeSpan Duration;
        public bool InhibitsDistractorWhileActive;

        public DistractUnitEffect(RTSAbility parentAbility, ProtoAbilityDistractUnitEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
            ObjectQuery.IgnoreElementals = true;
            ObjectQuery.IgnoreThrowVictims = true;
            ObjectQuery.IgnoreDistractedUnits = true;       // Won't be affected by more EMP.
            InhibitsDistractorWhileActive = protoEffect.InhibitsDistractorWhileActive;
        }

        public ProtoAbilityEffectLifeTime EffectLifeTime
            => Proto.LifeTime;

        public override void CacheCalculatedValues()
        {
            base.CacheCalculatedValues();
            // Duration is computed only for Limited lifetimes; for any other lifetime it keeps its
            // last value, TimeSpan.Zero unless assigned, so Execute then creates no timer.
            if (EffectLifeTime == ProtoAbilityEffectLifeTime.Limited)
            {
                Duration = GetMainEffectDuration();
                Duration = CalculateFinalValue(ProtoAbilityEffectParameter.Duration, Duration);
            }
        }

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            // The source unit is the distractor that every hit unit is pointed at.
            var distractor = args.GetSource(sim);
            var instances = sim.InstanceTable;
            var instanceIds = GetTargetUnitIdsContainer();
            if (Radius.IsGreaterThanZero)
            {
                PrepareQueryForInvoke(sim, args);
                // This query overload takes the args rather than a center point.
                if (!QueryGetObjectsInCells(sim, args, Radius))
                    return false;
            }
            AddTargetToTargetUnitIdsContainer(sim, args);
            if (instanceIds.Count == 0)
                return false;
            // A positive Duration makes one shared timer; otherwise the invalid game time goes to
            // BuildLifeTimeHandle.
            var lifeTime = Duration > TimeSpan.Zero ? sim.GameTimerCreate(Duration) : RTSSimulation.cInvalidGameTime;

            // Apply the "distraction effect" to each found target.
            foreach (var id in instanceIds)
            {
                var unit = instances.GetUnitByInstanceID(id);
                var expiration = BuildLifeTimeHandle(sim, args, lifeTime);
                unit.BeginDistraction(this, distractor, expiration);
            }
            return true;
        }
    }

    public sealed class FillManaEffect : RTSBaseEffect
    {
        /// <summary>
        /// Stored as a percent, not as a fraction.
        /// </summary>
        FixedPointNumber PercentageToFill;

        public FillManaEffect(RTSAbility parentAbility, ProtoAbilityFillManaEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
            PercentageToFill = protoEffect.Amount;
        }

        public FixedPointNumber GetPointsToAdd(RTSBattleSim sim)
        {
            // The cap times the percent over 100: with a cap of 200 and an amount of 25, the
            // player gains 50 power points.
            return sim.mAttackingArmy.MaxPowerPoints * ((PercentageToFill / FixedPointNumber.OneHundred));
        }

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            sim.mAttackingArmy.AddPowerPoints(GetPointsToAdd(sim), sim);
            return true;
        }
    }

    public sealed class FinisherEffect : RTSBaseEffect
    {
        public FixedPointNumber Damage;
        public FixedPointNumber DeathTime;

        public FinisherEffect(RTSAbility parentAbility, ProtoAbilityFinisherEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
            // DeathTime is the delay between the stun starting and the kill.
            DeathTime = protoEffect.DeathTime;
        }
        public override void CacheCalculatedValues()
        {
            base.CacheCalculatedValues();
            // Damage serves only as the threshold test; the finisher never applies it as damage.
            Damage = GetMainEffectAmount();
            Damage = CalculateFinalValue(ProtoAbilityEffectParameter.Amount, Damage);
        }
        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            // Get the target unit
            var targetUnit = args.GetAliveTarget(sim);

            if (targetUnit == null)
            {
                return false;
            }

            // Calculate the damage the unit would receive
            var damageReceived = targetUnit.CurrentDamageReceived(Damage);

            // Check if unit is supposed to die
            if (damageReceived < targetUnit.Hitpoints)
                return false;

            // start a callback to kill the unit after some time
            var lifeTime = sim.GameTimerCreate(DeathTime);

            // Stun the target so it cannot do anything
            RTSBattleObject.StunParameters stunParams = new RTSBattleObject.StunParameters
            {
                IsFromFinisherMove = true
            };
            // The stun and the delayed kill share one timer, so the target stays stunned until the
            // kill fires; a target whose computed damage is below its hit points gets neither.
            targetUnit.BeginStun(this, lifeTime, stunParams, -1);

            // Kill the target
            sim.TimerManager.DelayedCallback(lifeTime, KillCallback, new KillCallbackParams()
            {
                Sim = sim,
                Effect = this,
                EffectArgs = args,
            });

            return true;
        }

        /// <summary>
        /// Bundles what the static callback needs, since that callback has no instance to read
        /// from.
        /// </summary>
        struct KillCallbackParams
        {
            public RTSBattleSim Sim;
            public FinisherEffect Effect;
            public RTSEffectArgs EffectArgs;
        }

        static void KillCallback(KillCallbackParams args)
        {
            // The target is looked up again because it may have died or gone during the delay; the
            // kill credits the original source id and this effect.
            RTSBattleObject targetUnit = args.EffectArgs.GetAliveTarget(args.Sim);

            if (targetUnit == null)
            {
                return;
            }

            targetUnit.Kill(args.EffectArgs.SourceId, false, args.Effect, false);
        }
    }

    public sealed class HealOverTimeUnitEffect : RTSBaseEffectWithQuery
    {
        public FixedPointNumber Amount;
        public TimeSpan Duration;       // Not used after CacheCalculatedValues()
        public FixedPointNumber HealPerSecond;

        public HealOverTimeUnitEffect(RTSAbility parentAbility, ProtoAbilityHealOverTimeEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
            ObjectQuery.ExcludeCannotBeHealed = true;
        }
        public override void CacheCalculatedValues()
        {
            base.CacheCalculatedValues();
            var myProto = (ProtoAbilityHealOverTimeEffect) Proto;
            Duration = GetMainEffectDuration();
            Duration = CalculateFinalValue(ProtoAbilityEffectParameter.Duration, Duration);
            Amount = GetMainEffectAmount();
            Amount = CalculateFinalValue(ProtoAbilityEffectParameter.Amount, Amount);
            // HealPerSecond is the final amount over the final duration: 50 over 10 seconds gives
            // 5 per second.
            HealPerSecond = Amount / Duration.ToFixedPointNumber();
            Radius = myProto.Radius;
            Radius = CalculateFinalValue(ProtoAbilityEffectParameter.Radius, Radius);
        }

        /// <summary>
        /// Runs once immediately from Execute, then reschedules itself each frame with the same
        /// params object, whose AmountLeft shrinks until it reaches zero or the target dies.
        /// </summary>
        static void ApplyHeal(ApplyHealParams args)
        {
            if (args.Target.IsDead)
                return;

            // Each step heals a tenth of the per-second rate, capped by what is left: at 5 per
            // second each step heals 0.5, so 50 in total takes 100 steps, and the last step heals
            // only the remainder.
            FixedPointNumber amountToHealThisHalfSecond =
                FixedPointNumber.Min(args.AmountLeft, args.AmountPerSecond * FixedPointNumber.OneTenth);
            DamageValue healValue = new DamageValue(amountToHealThisHalfSecond);
            args.Target.ApplyHeal(healValue, args.SourceID, args.Effect);
            args.AmountLeft -= amountToHealThisHalfSecond;

            // The end event goes out only when the amount runs out; a target that dies mid-heal
            // returns early and gets no end event.
            if (args.AmountLeft > FixedPointNumber.Zero)
            {
                args.Sim.TimerManager.DoNextFrame(ApplyHeal, args);
            }
            else
            {
                args.Sim.UxEventHealOverTime(args.Target, false, args.ProtoAbilityUx);
            }
        }

        /// <summary>
        /// Mutable state for one target's heal; each step reads and lowers AmountLeft on this
        /// shared instance.
        /// </summary>
        private sealed class ApplyHealParams
        {
            public RTSBattleSim Sim;
            public RTSBattleObject Target;
            public HealOverTimeUnitEffect Effect;
            public FixedPointNumber AmountLeft;
            public FixedPointNumber AmountPerSecond;
            public int SourceID;
            public ProtoId ProtoAbilityUx;
        }

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            var instances = sim.InstanceTable;
            var instanceIds = GetTargetUnitIdsContainer();
            if (Radius > FixedPointNumber.Zero)
            {
                var center = GetCenterOfEffect(sim, args);
                PrepareQueryForInvoke(sim, args);
                if (!QueryGetObjectsInCells(sim, center, Radius))
                    return false;
            }
            AddTargetToTargetUnitIdsContainer(sim, args);
            if (instanceIds.Count == 0)
                return false;

            // Apply the "heal over time" to each found target.
            foreach (var id in instanceIds)
            {
                var unit = instances.GetUnitByInstanceID(id);
                // The start event fires before the first step, which ApplyHeal performs right
                // away.
                sim.UxEventHealOverTime(unit, true, ParentAbility.AbilityUx.Id);

                // Each target gets its own params object, so their remaining amounts count down
                // independently.
                ApplyHeal(new ApplyHealParams
                {
                    Effect = this,
                    Sim = sim,
                    Target = unit,
                    AmountLeft = Amount,
                    AmountPerSecond = HealPerSecond,
                    SourceID = args.SourceId,
                    ProtoAbilityUx = ParentAbility.AbilityUx.Id
                });
            }
            return true;
        }
    }
}
