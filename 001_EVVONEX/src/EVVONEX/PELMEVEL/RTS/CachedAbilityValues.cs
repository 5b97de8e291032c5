using UnityEngine;
using System;
using System.Collections.Generic;
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS {
    /// <summary>
    /// Initialized with data from the relevant Ability Proto and uses card sub-level/stars/unit data plus any applied
    /// skill changes to modify them as necessary. This class is the go-between between the raw Ability data and the
    /// data used by processors in a config, as its data should be able to successfully handle these questions without
    /// the state of the config it's used within existing.
    /// </summary>
    public sealed class CachedAbilityValues {

        /// <summary>
        /// Index into the ability proto's trigger table. When that trigger is set, the cooldown is
        /// read without the unit so card scaling does not apply.
        /// </summary>
        const int cTriggerCooldownBeginsAbilityImpactsPassThroughTarget = 11;

        public bool WasAddedBySkill = false;

        // min range is in addition to the parent ability and the default of zero
        public FixedPointNumber MinRange;
        /// <summary>
        /// Starts as the proto's or spell's range. ModifyAbility skill effects add to it, so
        /// repeated skills stack additively.
        /// </summary>
        public FixedPointNumber MaxRange;

        /// <summary>
        /// One slot per ability effect, in the same order as Proto.Effects. Slots stay null until a
        /// skill targets that effect, so a null slot means no per-effect mods.
        /// </summary>
        List<CachedAbilityEffectValues> mAbilityEffectValues;

        /// <summary>
        /// List of effects applied by skills that cause abilities that this card can use to activate additional
        /// effects. This is a List because it is possible for multiple skills to be empowering effects on the
        /// same ability. Not currently noted by those proto classes.
        /// </summary>
        public List<ProtoSkillEffectCopyAbilityEffects> EffectsToAddFromSkills;

        // skills can affect the ability UX
        // note: this is different from the card's UX in the case of spells, who's ability itself is what shows in the
        // combat UI but the card used for the highlight and is more likely to be modified by a skill
        public ProtoAbilityUx AbilityUx;

        public ProtoAbilityEffect RootEffect;

        // Root Ability values -- should always be known/cached earlier than the pre-skill combat tree warmup.

        public TeamCardCachedValues Owner { get; private set; }
        public ProtoAbility Proto { get; private set; }
        /// <summary>
        /// Taken from the card's per-star data, so it follows Stars and not Sublevel. It stays 0
        /// when the associated card is neither a spell nor a unit card.
        /// </summary>
        public int ActivationCost;
        public FixedPointNumber RootEffectAmount;
        public TimeSpan RootEffectDurationTimeSpan;
        public FixedPointNumber CastTime;
        public FixedPointNumber CooldownTime;
        public TimeSpan WarmupTimeSpan;

        public bool HasEffectsToAddFromSkills {
            get {
                return EffectsToAddFromSkills != null && EffectsToAddFromSkills.Count > 0;
            }
        }

        public TimeSpan CastTimeSpan {
            get {
                return CastTime.ToTimeSpan();
            }
        }

        public TimeSpan CooldownTimeSpan {
            get {
                return CooldownTime.ToTimeSpan();
            }
        }

        /// <summary>
        /// Unit-ability path. Ranges come straight from the ability proto, and the static data is
        /// read before the effect slots are sized.
        /// </summary>
        public CachedAbilityValues( TeamCardCachedValues owner, ProtoAbility ability ) {
            Owner = owner;
            Proto = ability;
            MinRange = Proto.MinRange;
            MaxRange = Proto.MaxRange;

            InitializeStaticData();
            InitializeAbilityEffectValues();
        }

        /// <summary>
        /// Spell path. Ranges come from the spell, not from its ability, so a spell can reach
        /// further or less far than the ability it wraps.
        /// </summary>
        public CachedAbilityValues( TeamCardCachedValues owner, ProtoSpell spell ) {
            Owner = owner;
            Proto = spell.Ability;
            MinRange = spell.MinRange;
            MaxRange = spell.MaxRange;

            InitializeStaticData();
            InitializeAbilityEffectValues();
        }

        void InitializeStaticData() {

            RuntimeCardReference refCard = Owner.Card;
            ProtoCard card = refCard.CardProto;
            ProtoSpell spell = refCard.ProtoSpell;
            ProtoUnit unit = refCard.ProtoUnit;

            // Spell cards replace this default with the spell's UX, which skills may have changed.
            // Unit cards keep the ability's own UX.
            AbilityUx = (ProtoAbilityUx)Proto.UxId.Proto; // default
            if( card != null ) {
                if( card.IsSpellCard ) {
                    AbilityUx = refCard.ProtoSpell.AbilityUx; // may have been modified by skills
                }
            }

            RootEffect = Proto.RootEffect;

            // Falls back to the ability's associated card when the owner reference has no card
            // proto. This assumes one of the two is non-null, otherwise the next line throws.
            ProtoCard associatedCard = card != null ? card : Proto.AssociatedProtoCard;

            if( associatedCard.IsSpellCard ) {
                ActivationCost = associatedCard.TryGetSpellForLevel( refCard.Stars ).ActivationCost;
            } else if( associatedCard.IsUnitCard ) {
                ActivationCost = associatedCard.TryGetUnitForLevel( refCard.Stars ).ActivationCost;
            }

            RootEffectAmount = FixedPointNumber.Zero;
            if( spell != null ) {
                if( spell.EffectAmountCurve == null ) {
                    RootEffectAmount = FixedPointNumber.Zero; // this is considered a bug but not a breaking one
                } else {
                    // Curves are indexed from zero while Sublevel starts at 1, so sublevel 1 reads
                    // curve point 0.
                    RootEffectAmount = spell.EffectAmountCurve.GetCurveValueAt( refCard.Sublevel - 1 );
                }
            } else if( RootEffect != null ) { // unit card
                RootEffectAmount = RootEffect.Amount;
            }

            RootEffectDurationTimeSpan = TimeSpan.Zero;
            if( spell != null ) {
                if( spell.EffectDurationCurve == null ) {
                    RootEffectDurationTimeSpan = TimeSpan.Zero; // this is considered a bug but not a breaking one
                } else {
                    RootEffectDurationTimeSpan = spell.EffectDurationCurve.GetCurveValueAt( refCard.Sublevel - 1 ).ToTimeSpan();
                }
            } else if( RootEffect != null ) { // unit card
                RootEffectDurationTimeSpan = RootEffect.Duration;
            }

            // Cast time comes from the ability scaled by the unit. Unlike cooldown, no card-level
            // value replaces it afterwards.
            CastTime = Proto.GetCastTime( unit );

            if( Proto.Triggers[cTriggerCooldownBeginsAbilityImpactsPassThroughTarget] ) {
                CooldownTime = Proto.GetCooldown( null ); // hack -- the swallow's tongue ability has a cooldown because it's hard coded to be on the effect, rather than the ability level, but since it can fire multiple times, the proto excluded it from scaling by the card, and the unit fallback api doesn't know to check that value on the effect.
            } else {
                // The unit-scaled cooldown is only a fallback. Spell cards, and unit cards whose
                // ability summons, overwrite it below with the per-star card cooldown.
                CooldownTime = Proto.GetCooldown( unit );

                if( card != null ) {
                    if( card.IsSpellCard ) {
                        CooldownTime = card.TryGetSpellForLevel( refCard.Stars ).Cooldown.ToFixedPointNumber();
                    } else if( card.IsUnitCard ) {
                        if( Proto.SummonEffect != null ) { // units which summon others should ignore any cooldowns set on them by mods
                            CooldownTime = card.TryGetUnitForLevel( refCard.Stars ).Cooldown.ToFixedPointNumber();
                        }
                    }
                }
            }

            // Warmup depends only on the card's per-star data. Without a card it stays zero.
            WarmupTimeSpan = TimeSpan.Zero;
            if( card != null ) {
                if( card.IsSpellCard ) {
                    WarmupTimeSpan = card.TryGetSpellForLevel( refCard.Stars ).Warmup;
                } else if( card.IsUnitCard ) {
                    WarmupTimeSpan = card.TryGetUnitForLevel( refCard.Stars ).Warmup;
                }
            }

            //More regular modifications are applied directly in the combat ability by calling on this class.

            // Split/Shared damage knowledge is handled by the combat tree travel, not by this class
            // (though this wouldn't be an impossible addition to the code)
        }

        /// <summary>
        /// Creates one null placeholder for each proto effect so that indices match Proto.Effects.
        /// Entries are filled lazily by Apply.
        /// </summary>
        void InitializeAbilityEffectValues() {
            if( Proto.Effects == null && Proto.Effects.Count == 0 ) {
                return;
            }
            mAbilityEffectValues = new List<CachedAbilityEffectValues>( Proto.Effects.Count );
            for( int i = 0; i < Proto.Effects.Count; ++i ) {
                mAbilityEffectValues.Add( null );
            }
        }

        /// <summary>
        /// Called by the team card cached values after this has been added to its list.
        /// </summary>
        internal void InitializeAfterAddedToOwner() {

            // ** NOTE: This potentially has to happen after team initialization during the scan for all powers

            // go through all ability effects and see if any of them have secondary effects (play a card
            // to trigger other cards to trigger additional 
            foreach( ProtoAbilityEffect abilityEffect in Proto.Effects ) {
                // Runs after the object joins its owner because it calls back into the owner's
                // owner, which must already see this ability. Skill-copied effects are scanned
                // after the proto's own effects.
                Owner.Owner.DetermineAllPlayableCards( this, abilityEffect );
            }
            if( HasEffectsToAddFromSkills ) {
                foreach( ProtoSkillEffectCopyAbilityEffects effects in EffectsToAddFromSkills ) {
                    foreach( ProtoAbilityEffect abilityEffect in effects.SourceAbilityEffects ) {
                        Owner.Owner.DetermineAllPlayableCards( this, abilityEffect );
                    }
                }
            }
        }

        /// <summary>
        /// Abilities that were added by a skill ignore all further skill effects. This stops a
        /// skill from modifying the ability it granted. Unknown effect types are dropped silently.
        /// </summary>
        public void Apply( ProtoSkillAbilityEffect effect ) {
            if( WasAddedBySkill ) {
                return;
            }
            switch( effect.EffectType ) {
            case ProtoSkillEffectType.ModifyAbility:
                Apply( (ProtoSkillEffectModifyAbility)effect );
                break;
            case ProtoSkillEffectType.CopyAbilityEffects:
                Apply( (ProtoSkillEffectCopyAbilityEffects)effect );
                break;
            default:
                break;
            }
        }

        void Apply( ProtoSkillEffectModifyAbility effect ) {
            if( WasAddedBySkill ) {
                return;
            }
            switch( effect.Member ) {
            case ProtoSkillEffectModifyAbility.MemberTarget.MinRange:
                MinRange += effect.MemberModifier;
                break;
            case ProtoSkillEffectModifyAbility.MemberTarget.MaxRange:
                MaxRange += effect.MemberModifier;
                break;
            default:
                break;
            }
        }

        void Apply( ProtoSkillEffectCopyAbilityEffects effect ) {
            if( WasAddedBySkill ) {
                return;
            }
            if( EffectsToAddFromSkills == null ) {
                EffectsToAddFromSkills = new List<ProtoSkillEffectCopyAbilityEffects>();
            }
            EffectsToAddFromSkills.Add( effect );
        }

        /// <summary>
        /// An out-of-range single index is ignored. With AppliesToAllEffects, every effect slot
        /// gets its own lazily created holder, and the same effect object goes into each one.
        /// </summary>
        public void Apply( ProtoSkillAbilityEffectEffect effect ) {
            if( WasAddedBySkill ) {
                return;
            }
            // Applies only when mAbilityEffectValues was created. If it is null, the indexing
            // below will throw.
            if( !effect.AppliesToAllEffects && mAbilityEffectValues != null && effect.AbilityEffectIndex >= mAbilityEffectValues.Count ) {
                return;
            }

            if( effect.AppliesToAllEffects ) {
                for( int i = 0; i < mAbilityEffectValues.Count; ++i ) {
                    if( mAbilityEffectValues[i] == null ) {
                        mAbilityEffectValues[i] = new CachedAbilityEffectValues();
                    }
                    mAbilityEffectValues[i].Apply( effect );
                }
            } else {
                if( mAbilityEffectValues[effect.AbilityEffectIndex] == null ) {
                    mAbilityEffectValues[effect.AbilityEffectIndex] = new CachedAbilityEffectValues();
                }
                mAbilityEffectValues[effect.AbilityEffectIndex].Apply( effect );
            }
        }

        public bool HasAbilityEffectValues( int abilityEffectIndex ) {
            // Safe probe for any index: it returns false for negatives, for indices past the end,
            // for a missing list and for slots no skill touched.
            return abilityEffectIndex >= 0 && mAbilityEffectValues != null && abilityEffectIndex < mAbilityEffectValues.Count && mAbilityEffectValues[abilityEffectIndex] != null;
        }

        public bool HasParameterMods( int abilityEffectIndex ) {
            return HasAbilityEffectValues( abilityEffectIndex ) && mAbilityEffectValues[abilityEffectIndex].HasParameterMods;
        }

        /// <summary>
        /// No bounds or null check here. Callers should guard it with HasAbilityEffectValues.
        /// </summary>
        public CachedAbilityEffectValues GetAbilityEffectValues( int abilityEffectIndex ) {
            return mAbilityEffectValues[abilityEffectIndex];
        }

        /// <summary>
        /// Folds the mods for one parameter in list order, which is skill application order. Each
        /// step gets the original base and the running total, so relative mods scale the base while
        /// later steps build on earlier results.
        /// </summary>
        public FixedPointNumber CalculateFinalValue( int abilityEffectIndex, ProtoAbilityEffectParameter param, FixedPointNumber baseVal ) {
            if( !HasParameterMods( abilityEffectIndex ) ) {
                return baseVal;
            }

            if( param.GetParameterType() != ProtoAbilityEffectParameterType.FixedPointNumber ) {
                return baseVal; // means mismatch between requested type and actual type, so don't apply any mods since we don't know what's being asked for
            }

            FixedPointNumber finalVal = baseVal;
            var mods = GetAbilityEffectValues(abilityEffectIndex);
            // Mods that target other parameters of the same effect are skipped. If none match, the
            // base comes back unchanged.
            foreach( ProtoSkillEffectModifyAbilityEffect mod in mods.ModEffects ) {
                if( mod.Parameter != param ) {
                    continue;
                }
                FixedPointNumber val = mod.ValueAsFloat;
                bool invert = mod.Invert;
                finalVal = mod.Relativity.CalculateAmount( val, baseVal, finalVal, invert );
            }
            return finalVal;
        }

        /// <summary>
        /// Int variant of the same fold. The parameter must be declared Int, otherwise mods are
        /// ignored.
        /// </summary>
        public int CalculateFinalValue( int abilityEffectIndex, ProtoAbilityEffectParameter param, int baseVal ) {
            if( !HasParameterMods( abilityEffectIndex ) ) {
                return baseVal;
            }

            if( param.GetParameterType() != ProtoAbilityEffectParameterType.Int ) {
                return baseVal; // means mismatch between requested type and actual type, so don't apply any mods since we don't know what's being asked for
            }

            int finalVal = baseVal;
            var mods = GetAbilityEffectValues( abilityEffectIndex );
            foreach( ProtoSkillEffectModifyAbilityEffect mod in mods.ModEffects ) {
                if( mod.Parameter != param ) {
                    continue;
                }
                int val = mod.ValueAsInt;
                bool invert = mod.Invert;
                finalVal = mod.Relativity.CalculateAmount( val, baseVal, finalVal, invert );
            }
            return finalVal;
        }

        /// <summary>
        /// TimeSpan variant of the same fold. The parameter must be declared TimeSpan, otherwise
        /// mods are ignored.
        /// </summary>
        public TimeSpan CalculateFinalValue( int abilityEffectIndex, ProtoAbilityEffectParameter param, TimeSpan baseVal ) {
            if( !HasParameterMods( abilityEffectIndex ) ) {
                return baseVal;
            }

            if( param.GetParameterType() != ProtoAbilityEffectParameterType.TimeSpan ) {
                return baseVal; // means mismatch between requested type and actual type, so don't apply any mods since we don't know what's being asked for
            }

            TimeSpan finalVal = baseVal;
            var mods = GetAbilityEffectValues( abilityEffectIndex );
            foreach( ProtoSkillEffectModifyAbilityEffect mod in mods.ModEffects ) {
                if( mod.Parameter != param ) {
                    continue;
                }
                TimeSpan val = mod.ValueAsTimeSpan;
                bool invert = mod.Invert;
                finalVal = mod.Relativity.CalculateAmount( val, baseVal, finalVal, invert );
            }
            return finalVal;
        }

    }

    /// <summary>
    /// Per-effect holder of parameter mods. It only exists for effects that at least one skill
    /// targeted.
    /// </summary>
    public sealed class CachedAbilityEffectValues {

        /// <summary>
        /// List of skill effects which apply to (any type of) a particular effect that is held on another skill effect
        /// that has an Effects section, such as a 
        /// </summary>
        public List<ProtoSkillEffectModifyAbilityEffect> ModEffects { get; private set; }

        public bool HasParameterMods {
            get {
                return ModEffects != null && ModEffects.Count > 0;
            }
        }

        public CachedAbilityEffectValues() {
        }

        /// <summary>
        /// Only ModifyAbilityEffect is stored here. Other effect-level skill types are ignored.
        /// </summary>
        public void Apply( ProtoSkillAbilityEffectEffect effect ) {
            ProtoSkillEffectType type = effect.EffectType;
            switch( type ) {
            case ProtoSkillEffectType.ModifyAbilityEffect:
                Apply( (ProtoSkillEffectModifyAbilityEffect)effect );
                break;
            default:
                break;
            }
        }

        /// <summary>
        /// Duplicates are kept, so applying the same mod twice applies it twice in
        /// CalculateFinalValue.
        /// </summary>
        void Apply( ProtoSkillEffectModifyAbilityEffect effect ) {
            if( ModEffects == null ) {
                ModEffects = new List<ProtoSkillEffectModifyAbilityEffect>();
            }
            ModEffects.Add( effect );
        }
    }
}
