/*
 * Base type for one effect of an ability. Values that upgrades can change, such as chance, crit,
 * and in subclasses radius and amounts, are recomputed in CacheCalculatedValues through the parent
 * ability, keyed by EffectIndex. Until it runs, those fields keep their defaults. Cast finds the
 * center of effect, turns ground-targeted casts into a position, and either runs Execute at once
 * or schedules it after a projectile travel delay. Subclasses supply Execute, and Dispose drops
 * the parent and proto references.
 */
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;

namespace EVVONEX.PELMEVEL.RTS
{
    public abstract class RTSBaseEffect : IDisposable
    {
        /// <summary>
        /// Bit 0 is read as FlagsCopyRootEffectRadius.
        /// </summary>
        public EVVONEX.Core.Collections.BitVector32 DynamicAbilityEffectFlags;
        protected RTSAbility mParentAbility;
        public bool IsRuntimeEffect;

        private bool mTargetGround;
        public FixedPointNumber Radius;
        private FixedPointNumber mChance;
        public ProtoAbilityEffectLifeTime LifeTime;
        public AbilityEffectCritValues Crit;
        /// <summary>
        /// Passed with every CalculateFinalValue call so the parent ability can pick this effect's
        /// adjustments; it is -1 unless assigned.
        /// </summary>
        public int EffectIndex = -1;

        protected RTSBaseEffect(RTSAbility parentAbility, ProtoAbilityEffect protoEffect)
        {
            mParentAbility = parentAbility;
            Proto = protoEffect;
            LifeTime = Proto.LifeTime;
            // The constructor reads ParentAbility.Proto, so it needs a non-null parent ability.
            mTargetGround = ParentAbility.Proto.TargetGround;
        }

        public bool FlagsCopyRootEffectRadius { get { return DynamicAbilityEffectFlags[0]; } }
        public ProtoAbilityEffect Proto { get; private set; }
        public RTSAbility ParentAbility { get { return mParentAbility; } }
        public FixedPointNumber Chance { get { return mChance; } }
        /// <summary>
        /// This is an exact comparison with one. CacheCalculatedValues clamps the chance into 0..1,
        /// so a configured chance above one still counts as certain.
        /// </summary>
        public bool ChanceIsCertain { get { return mChance == FixedPointNumber.One; } }
        public bool ChanceIsZero { get { return mChance.IsZero; } }
        public ProtoAbility ParentProtoAbility { get { return mParentAbility != null ? mParentAbility.Proto : null; } }
        public FixedPointNumber ProjectileSpeed { get { return mParentAbility != null ? mParentAbility.Proto.ProjectileSpeed : FixedPointNumber.Zero; } }
        /// <summary>
        /// The effect's own relation types are used when any bit is set. Otherwise the parent
        /// ability's are used, or an empty set when there is no parent.
        /// </summary>
        public BitVector32 RelationTypes
        {
            get
            {
                if (Proto.RelationTypes.Cardinality != 0)
                    return Proto.RelationTypes;
                return mParentAbility != null ? mParentAbility.Proto.RelationTypes : default(BitVector32);
            }
        }

        /// <summary>
        /// Afterwards the effect has no parent or proto, so members that read ParentAbility or
        /// Proto without a null check, such as Cast, must not run again.
        /// </summary>
        public virtual void Dispose()
        {
            mParentAbility = null;
            Proto = null;
        }

        public override string ToString()
        {
            string parentString = mParentAbility != null ? mParentAbility.ToString() : "<null-parent>";
            string thisString = Proto != null ? Proto.Type.ToString() : "<null-proto>";
            return string.Format("{0}.{1}", parentString, thisString);
        }

        #region deserializer entrypoints
        internal void SetCachedValues(CachedAbilityEffectValues values)
        {
        }
        #endregion

        #region Calculation

        public virtual void CacheCalculatedValues()
        {
            // The chance goes through the Chance adjustment and is then clamped, e.g. 1.3 becomes
            // 1 and -0.2 becomes 0.
            mChance = CalculateFinalValue(ProtoAbilityEffectParameter.Chance, Proto.Chance);
            mChance = FixedPointNumber.Clamp(mChance, FixedPointNumber.Zero, FixedPointNumber.One);
            // Crit starts from the proto's values. Its chance and modifier are then adjusted
            // separately before the chance is clamped.
            Crit = Proto.Crit;
            Crit.Chance = CalculateFinalValue(ProtoAbilityEffectParameter.CritChance, Crit.Chance);
            Crit.Modifier = CalculateFinalValue(ProtoAbilityEffectParameter.CritModifier, Crit.Modifier);
            Crit.ClampChance();
        }

        /// <summary>
        /// Fails at once when Crit is zero. A certain crit needs no draw; otherwise a draw above
        /// Crit.Chance fails. On success the crit modifier is added to the value's existing
        /// modifier instead of replacing it.
        /// </summary>
        public bool TryApplyCrit(RTSBattleSim sim, ref DamageValue value)
        {
            if (Crit.IsZero)
                return false;

            if (!Crit.ChanceIsCertain)
            {
                var rand = sim.Rand.NextFPN;
                if (rand > Crit.Chance)
                    return false;
            }

            value.IsCrit = true;
            value.Modifier += Crit.Modifier;
            return true;
        }

        public bool IsTargetImmuneToEffects(RTSBattleObject unit)
        {
            return ParentAbility.IsTargetImmuneToEffects(unit);
        }

        public FixedPointNumber GetDamageModifier(RTSBattleSim sim, RTSBattleObject unit)
        {
            return ParentAbility.GetDamageModifier(sim, unit);
        }

        public DamageValue GetDamage(FixedPointNumber baseDamage, RTSBattleSim sim, RTSBattleObject unit)
        {
            return ParentAbility.GetDamage(baseDamage, sim, unit, this);
        }

        protected FixedPointNumber GetMainEffectAmount()
        {
            return ParentAbility.GetMainEffectAmount(Proto);
        }

        protected TimeSpan GetMainEffectDuration()
        {
            return ParentAbility.GetMainEffectDuration(Proto);
        }

        /// <summary>
        /// Each overload forwards to the parent ability with this effect's index, for fixed-point,
        /// integer and duration values.
        /// </summary>
        protected FixedPointNumber CalculateFinalValue(ProtoAbilityEffectParameter param, FixedPointNumber baseVal)
        {
            return ParentAbility.CalculateFinalValue(EffectIndex, param, baseVal);
        }

        protected int CalculateFinalValue(ProtoAbilityEffectParameter param, int baseVal)
        {
            return ParentAbility.CalculateFinalValue(EffectIndex, param, baseVal);
        }

        protected TimeSpan CalculateFinalValue(ProtoAbilityEffectParameter param, TimeSpan baseVal)
        {
            return ParentAbility.CalculateFinalValue(EffectIndex, param, baseVal);
        }

        protected AbilityAdjustedValue CalculateFinalDamageValue()
        {
            return ParentAbility.CalculateFinalDamageValue(this);
        }

        /// <summary>
        /// Returns zero when there is no source, since the overload below passes NegativeOne, or
        /// when the projectile speed is zero or less. Otherwise it returns distance over speed,
        /// e.g. 12 units at speed 4 gives 3 before the TimeSpan conversion.
        /// </summary>
        protected TimeSpan CalculateHitDelay(FVector2 sourceCenter, FVector2 targetCenter)
        {
            if (sourceCenter.IsNegative)
                return TimeSpan.Zero;
            FixedPointNumber projectileSpeed = ProjectileSpeed;
            if (projectileSpeed <= FixedPointNumber.Zero)
                return TimeSpan.Zero;
            FVector2 pos = sourceCenter;
            FixedPointNumber distance = FVector2.Distance(pos, targetCenter);
            return (distance / ProjectileSpeed).ToTimeSpan();
        }

        protected TimeSpan CalculateHitDelay(RTSSimObject source, FVector2 targetCenter)
        {
            return CalculateHitDelay(source != null ? source.CenterPoint : FVector2.NegativeOne, targetCenter);
        }

        /// <summary>
        /// Maps the proto lifetime to a handle. Duration expires at the given game time, Indefinite
        /// never expires, and InstigatorIsAlive follows the source unit.
        /// </summary>
        protected EffectLifeTimeHandle BuildLifeTimeHandle(RTSBattleSim sim, RTSEffectArgs args, TimeSpan expirationGameTime)
        {
            switch (LifeTime)
            {
                case ProtoAbilityEffectLifeTime.Duration:
                    return EffectLifeTimeHandle.FromGameTime(expirationGameTime);
                case ProtoAbilityEffectLifeTime.InstigatorIsAlive:
                {
                    var sourceUnitId = args.SourceId;
                    // Without a source unit, a spell or god cast lasts indefinitely. Any other
                    // cast without a source falls through to a handle that lasts one
                    // GameTimeDelta.
                    if (sourceUnitId == -1)
                    {
                        var target = mParentAbility.Handle.Target;
                        if (target == RTSAbilityHandleTarget.Spell || target == RTSAbilityHandleTarget.God)
                        {
                            return EffectLifeTimeHandle.Indefinite;
                        }
                    }
                    else
                    {
                        return EffectLifeTimeHandle.FromUnit(sim, sourceUnitId);
                    }
                    return EffectLifeTimeHandle.FromGameTime(sim.GameTimerCreate(sim.GameTimeDelta));
                }
                case ProtoAbilityEffectLifeTime.Indefinite:
                    return EffectLifeTimeHandle.Indefinite;
                default:
                    // Any other lifetime value also lasts for a single GameTimeDelta.
                    return EffectLifeTimeHandle.FromGameTime(sim.GameTimerCreate(sim.GameTimeDelta));
            }
        }

        protected FVector2 GetCenterOfEffect(RTSBattleSim sim, RTSEffectArgs args)
        {
            // CenterAroundSource picks the source's center of effect over the target's.
            FVector2 effectCenter = ParentAbility.Proto.CenterAroundSource ? args.GetSourceCenterOfEffect(sim) : args.GetTargetCenterOfEffect(sim);
            return effectCenter;
        }

        public virtual bool Cast(RTSBattleSim sim, RTSEffectArgs args)
        {
            FVector2 effectCenter = GetCenterOfEffect(sim, args);
            // A ground-targeted cast clears the unit id on the side the effect is centered on. It
            // stores the center, converted with ToVec2i16, as the target position.
            if (mTargetGround)
            {
                if (ParentAbility.Proto.CenterAroundSource)
                    args.SourceId = -1;
                else
                    args.TargetId = -1;
                args.TargetPosition = effectCenter.ToVec2i16();
            }

            TimeSpan hitDelay = CalculateHitDelay(args.GetSource(sim), effectCenter);
            // With no travel delay, Execute runs now and its result is returned. A delayed cast
            // always reports true, whatever Execute later returns.
            if (hitDelay == TimeSpan.Zero)
            {
                return Execute(sim, args);
            }

            // The static callback receives the sim, this effect and the args bundled in
            // ExecuteCallbackParams.
            sim.TimerManager.DelayedCallback(
                hitDelay,
                ExecuteCallback,
                new ExecuteCallbackParams() { Sim = sim, Effect = this, EffectArgs = args });
            return true;
        }

        struct ExecuteCallbackParams
        {
            public RTSBattleSim Sim;
            public RTSBaseEffect Effect;
            public RTSEffectArgs EffectArgs;
        }

        private static void ExecuteCallback(ExecuteCallbackParams args)
        {
            args.Effect.Execute(args.Sim, args.EffectArgs);
        }

        /// <summary>
        /// The base Execute does nothing and reports false; concrete effects override it.
        /// </summary>
        protected virtual bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            return false;
        }
        #endregion
    }
}
