/*
 * Caches one team's per-card combat values: unit stats, per-ability cached values, the damage
 * types the card deals and the resistances it has. Initialize builds the base data from the card's
 * unit or spell proto. ApplySkill then layers skill-level effects on top, dispatching first on
 * effect target and then on effect type. The battle-sim hooks push these values onto runtime
 * spells and units, and the query methods read the damage tables, returning neutral results when a
 * table was never created. Ability-targeted skill effects only reach entries already in
 * AbilityValues, so Initialize must run before ApplySkill.
 */
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using JetBrains.Annotations;
using System.Collections.Generic;
using System.Linq;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Holds one card's team-specific values; units and spells reach it through their CachedValues
    /// and SetCachedValues links.
    /// </summary>
    public sealed class TeamCardCachedValues
    {
        public RuntimeCardReference Card;
        public List<ProtoSkillEffectAddAbility> AddAbilities;
        /// <summary>
        /// Stays null until the card's proto references a damage type or a skill adds one; every
        /// reader treats null as "no damage types, modifier One".
        /// </summary>
        private DamageOutputTable mDamageOutput;
        /// <summary>
        /// Reassigned from the return value of AddImmunity and AdjustType rather than mutated in
        /// place through the field.
        /// </summary>
        private DamageTypeToModifierTable mDamageInput;
        /// <summary>
        /// A default struct counts as empty, because both of its fractions are zero.
        /// </summary>
        private CardWorkOutputBonusData mWorkOutputBonus;

        public CachedUnitValues UnitValues;
        /// <summary>
        /// Keyed by ability proto, so one card can hold at most one entry per ability; filled by
        /// Initialize and by AddAbility skill effects.
        /// </summary>
        public Dictionary<ProtoAbility, CachedAbilityValues> AbilityValues = new Dictionary<ProtoAbility, CachedAbilityValues>();

        public TeamCardCachedValues([NotNull] TeamCachedValues owner, [NotNull] RuntimeCardReference card)
        {
            Owner = owner;
            Card = card;
        }

        public TeamCachedValues Owner { get; private set; }

        /// <summary>
        /// Unit data wins if both protos are set; if neither is set, nothing is built and
        /// UnitValues stays null.
        /// </summary>
        internal void Initialize()
        {
            if (Card.ProtoUnit != null)
                InitializeUnitData();
            else if (Card.ProtoSpell != null)
                InitializeSpellData();
        }

        internal void ApplySkill([NotNull] ApplySkillParameters args)
        {
            // SkillLevel is 1-based: level 1 reads Levels[0].
            ProtoSkillLevel level = args.Skill.Levels[args.SkillLevel - 1];
            foreach (ProtoSkillEffect effect in level.Effects)
            {
                // Effects with any other target are skipped; each cast assumes the effect's
                // runtime type matches its declared target.
                switch (effect.EffectTarget)
                {
                    case ProtoSkillEffectTarget.Card:               Apply((ProtoSkillCardEffect)effect); break;
                    case ProtoSkillEffectTarget.Unit:               Apply((ProtoSkillUnitEffect)effect); break;
                    case ProtoSkillEffectTarget.Ability:            Apply((ProtoSkillAbilityEffect)effect); break;
                    case ProtoSkillEffectTarget.AbilityEffect:      Apply((ProtoSkillAbilityEffectEffect)effect); break;
                }
            }
        }

        private void Apply(ProtoSkillCardEffect effect)
        {
            switch (effect.EffectType)
            {
                case ProtoSkillEffectType.AddDamageType:                    Apply((ProtoSkillEffectAddDamageType)effect); break;
                case ProtoSkillEffectType.ModifyDamageKeywordModifier:      Apply((ProtoSkillEffectModifyDamageKeywordModifier)effect); break;
                case ProtoSkillEffectType.SetWorkOutputBonus:               Apply((ProtoSkillEffectSetWorkOutputBonus)effect); break;
                case ProtoSkillEffectType.AddAbility:                       Apply((ProtoSkillEffectAddAbility)effect); break;
            }
        }

        /// <summary>
        /// The property and bonus cases call into UnitValues, which only InitializeUnitData
        /// creates, so they rely on this being a unit card.
        /// </summary>
        private void Apply(ProtoSkillUnitEffect effect)
        {
            switch (effect.EffectType)
            {
                case ProtoSkillEffectType.AddDamageTypeImmunity:            Apply((ProtoSkillEffectAddDamageTypeImmunity)effect); break;
                case ProtoSkillEffectType.ModifyDamageTypeResistance:       Apply((ProtoSkillEffectModifyDamageTypeResistance)effect); break;
                case ProtoSkillEffectType.EnableProperty:                   UnitValues.Apply((ProtoSkillEffectUnitEnableProperty)effect); break;
                case ProtoSkillEffectType.SetChargingBonus:                 UnitValues.Apply((ProtoSkillEffectUnitSetChargingBonus)effect); break;
                case ProtoSkillEffectType.SetTargetRetentionBonus:          UnitValues.Apply((ProtoSkillEffectUnitSetTargetRetentionBonus)effect); break;
                case ProtoSkillEffectType.SetAlliedUnitPropertyBonus:       UnitValues.Apply((ProtoSkillEffectUnitSetAlliedUnitPropertyBonus)effect); break;
            }
        }

        private void Apply(ProtoSkillAbilityEffect effect)
        {
            // Effects are applied in list order, so an ability added by a later AddAbility effect
            // in the same level does not receive an earlier all-abilities effect.
            if (effect.AppliesToAllAbilities)
            {
                foreach (KeyValuePair<ProtoAbility, CachedAbilityValues> pair in AbilityValues)
                    pair.Value.Apply(effect);
            }
            else
            {
                ProtoAbility abilityProto = (ProtoAbility)effect.AbilityId.Proto;
                CachedAbilityValues abilityValues;
                // An ability this card does not hold is ignored silently.
                if (!AbilityValues.TryGetValue(abilityProto, out abilityValues)) return;

                abilityValues.Apply(effect);
            }
        }

        private void Apply(ProtoSkillAbilityEffectEffect effect)
        {
            if (effect.AppliesToAllAbilities)
            {
                foreach (KeyValuePair<ProtoAbility, CachedAbilityValues> pair in AbilityValues)
                    pair.Value.Apply(effect);
            }
            else
            {
                CachedAbilityValues abilityValues;
                if (!AbilityValues.TryGetValue((ProtoAbility)effect.AbilityId.Proto, out abilityValues)) return;

                abilityValues.Apply(effect);
            }
        }

        private void InitializeDamageOutput(IReferenceDamageTypes proto)
        {
            // Only the first call builds the table; later calls keep whatever skills or earlier
            // initialization produced.
            if (proto == null || mDamageOutput != null) return;
            if (mDamageOutput != null) return;

            BitVector32 dependencies = proto.DamageTypesReferenced;
            // With no referenced damage types the table stays null, so DamageTypes reads as all
            // clear.
            if (dependencies.IsAllClear) return;

            mDamageOutput = new DamageOutputTable();

            var types = RTSData.LoadedData.GetProtoInstances<ProtoDamageType>();
            // Each set bit index selects a loaded ProtoDamageType instance; for example, bits 0
            // and 3 set add types[0] and types[3].
            foreach (int index in dependencies.SetBitIndices)
            {
                ProtoDamageType damageType = (ProtoDamageType)types[index];
                mDamageOutput.AddDamageType(damageType);
            }
        }

        private void Apply(ProtoSkillEffectAddDamageType effect)
        {
            // Created lazily so that a skill can give a damage type to a card whose proto deals
            // none.
            if (mDamageOutput == null)
                mDamageOutput = new DamageOutputTable();

            mDamageOutput.AddDamageType((ProtoDamageType)effect.DamageTypeId.Proto);
        }

        private void Apply(ProtoSkillEffectModifyDamageKeywordModifier effect)
        {
            if (mDamageOutput == null)
                mDamageOutput = new DamageOutputTable();

            mDamageOutput.AdjustKeywordModifier((ProtoDamageKeyword)effect.DamageKeywordId.Proto, effect.AdjustmentFraction);
        }

        private void Apply(ProtoSkillEffectSetWorkOutputBonus effect)
        {
            // Overwrites any earlier bonus, so the last SetWorkOutputBonus applied wins.
            mWorkOutputBonus = effect.Bonus;
        }

        private void Apply(ProtoSkillEffectAddAbility effect)
        {
            // The effect is recorded before the duplicate check, so the spawn hooks still attach
            // it to runtime objects even when the assert below fires.
            if (AddAbilities == null) AddAbilities = new List<ProtoSkillEffectAddAbility>();
            AddAbilities.Add(effect);

            ProtoAbility ability = (ProtoAbility)effect.AbilityId.Proto;
            // A second add of the same ability asserts and keeps the existing cached entry instead
            // of replacing it.
            if (AbilityValues.ContainsKey(ability))
            {
                BFDebug.Assert("A skill is trying to double add the ability {0} to {1}", ability, Card);
                return;
            }

            CachedAbilityValues abilityValues = new CachedAbilityValues(this, ability);
            // Marks the entry as skill-added, unlike the ones created during Initialize.
            abilityValues.WasAddedBySkill = true;
            AbilityValues.Add(ability, abilityValues);

            abilityValues.InitializeAfterAddedToOwner();
        }

        private void InitializeSpellData()
        {
            ProtoSpell spell = Card.ProtoSpell;

            // Built from the spell itself but keyed by spell.Ability, which HandleOnCreateSpell
            // later looks up through the runtime ability's Proto.
            CachedAbilityValues ability = new CachedAbilityValues(this, spell);
            AbilityValues.Add(spell.Ability, ability);

            InitializeDamageOutput(spell);
        }

        private void InitializeUnitData()
        {
            ProtoUnit protoUnit = Card.ProtoUnit;

            UnitValues = new CachedUnitValues();
            UnitValues.WorkRate = Card.WorkRate;
            UnitValues.DefaultWorkOutput = UnitValues.WorkRate.DefaultOutput;
            UnitValues.MaxHP = Card.MaxHP;
            UnitValues.MoveSpeed = protoUnit.MoveSpeed;
            InitializeUnitBehaviorData((ProtoUnitBehavior)protoUnit.BehaviorId.Proto);

            // Only friendly cards also cache the card's own ability, in addition to the unit's
            // listed abilities.
            if (Owner.Team == RTSTeamId.Friendly)
            {
                ProtoAbility card = Card.ProtoAbility;
                CachedAbilityValues ability = new CachedAbilityValues(this, card);
                AbilityValues.Add(card, ability);
            }

            // Dictionary.Add throws if an ability here repeats one already added, including the
            // friendly card ability above.
            foreach (ProtoId id in protoUnit.AbilityIds)
            {
                ProtoAbility proto = (ProtoAbility)id.Proto;
                CachedAbilityValues ability = new CachedAbilityValues(this, proto);
                AbilityValues.Add(proto, ability);
            }

            InitializeDamageOutput(protoUnit);
        }

        private void InitializeUnitBehaviorData(ProtoUnitBehavior behavior)
        {
            if (behavior == null) return;
        }

        private void Apply(ProtoSkillEffectAddDamageTypeImmunity effect)
        {
            if (mDamageInput == null)
                mDamageInput = new DamageTypeToModifierTable();

            // Converts the id to the bit index used by the BitVector32 damage-type masks, so input
            // and output tables share indexing.
            int typeIndex = ProtoDamageType.GetTypeBitIndex(effect.DamageTypeId);
            mDamageInput = mDamageInput.AddImmunity(typeIndex);
        }

        private void Apply(ProtoSkillEffectModifyDamageTypeResistance effect)
        {
            if (mDamageInput == null)
                mDamageInput = new DamageTypeToModifierTable();

            int typeIndex = ProtoDamageType.GetTypeBitIndex(effect.DamageTypeId);
            mDamageInput = mDamageInput.AdjustType(typeIndex, effect.ResistanceFraction);
        }

        /// <summary>
        /// Links the spell's main ability to its cached entry if one exists, then attaches each
        /// skill-added ability as a passive.
        /// </summary>
        internal void HandleOnCreateSpell([NotNull] RTSBattleSim sim, [NotNull] BattleCardData spell)
        {
            RTSAbility ability = spell.Ability;
            CachedAbilityValues abilityValues;
            if (AbilityValues.TryGetValue(ability.Proto, out abilityValues))
            {
                ability.SetCachedValues(this, abilityValues);
            }

            if (AddAbilities != null)
            {
                foreach (ProtoSkillEffectAddAbility effect in AddAbilities)
                {
                    RTSAbility added = spell.AddPassiveAbility(sim, (ProtoAbility)effect.AbilityId.Proto);
                    // A null result means the spell did not add the ability; it gets neither
                    // overrides nor a recalculation.
                    if (added == null) continue;

                    // Overrides are set before CalculateCachedValues so the calculation sees them.
                    added.SetRuntimeOverrides(effect);
                    added.CalculateCachedValues();
                }
            }
        }

        internal void HandleOnPreSpawn([NotNull] RTSBattleObject unit)
        {
            if (UnitValues != null) UnitValues.HandleOnPreSpawn(unit);
        }

        internal void HandleOnInitializeAbilities([NotNull] RTSBattleObject unit)
        {
            if (AddAbilities != null)
            {
                foreach (ProtoSkillEffectAddAbility effect in AddAbilities)
                {
                    // Skill-added abilities take the card's star count.
                    RuntimeAbilityReference runtimeAbility = new RuntimeAbilityReference((ProtoAbility)effect.AbilityId.Proto, Card.Stars);
                    RTSAbility added = unit.AddAdditionalAbility(runtimeAbility);
                    if (added == null) continue;

                    added.SetRuntimeOverrides(effect);
                }
            }

            // Runs after the additions above, so the newly added abilities also receive cached
            // values. Abilities with no entry get null.
            if (unit.Abilities.Count > 0)
            {
                foreach (RTSAbility ability in unit.Abilities)
                {
                    ProtoAbility id = ability.Proto;
                    CachedAbilityValues abilityValues;
                    AbilityValues.TryGetValue(id, out abilityValues);

                    ability.SetCachedValues(this, abilityValues);
                }

                // Recalculates once for the whole unit, after every ability has its cached values
                // set.
                unit.CalculateAbilityCachedValues();
            }
        }

        internal void HandleOnSpawn([NotNull] RTSBattleObject unit)
        {
            if (UnitValues != null) UnitValues.HandleOnSpawn(unit);
        }

        internal void HandleOnDeath([NotNull] RTSBattleObject unit)
        {
            if (UnitValues != null) UnitValues.HandleOnDeath(unit);
        }

        public BitVector32 DamageTypes
        {
            // default(BitVector32) has no bits set, matching a card that deals no damage types.
            get { return mDamageOutput != null ? mDamageOutput.DamageTypes : default(BitVector32); }
        }

        /// <summary>
        /// Checks this card's outgoing damage types against the target's own input table; without
        /// either table it returns false.
        /// </summary>
        public bool IsTargetImmuneToEffects(RTSBattleObject unit)
        {
            if (unit == null || mDamageOutput == null) return false;
            DamageTypeToModifierTable input = unit.CachedValues.mDamageInput;
            if (input == null) return false;

            bool output = input.IsImmune(mDamageOutput.DamageTypes);
            return output;
        }

        public FixedPointNumber GetDamageModifier(RTSBattleObject unit)
        {
            // One is the neutral multiplier. Otherwise the target's proto damage keywords are
            // looked up in this card's output table.
            if (unit == null || mDamageOutput == null) return FixedPointNumber.One;

            BitVector32 keywords = unit.ProtoUnit.DamageKeywords;
            FixedPointNumber modifier = mDamageOutput.GetDamageModifier(keywords);

            return modifier;
        }

        /// <summary>
        /// Returns Zero unless a bonus is set, this is a unit card, and the target's hitpoint
        /// fraction is at or below the threshold. For example, with a threshold of 0.5, a target at
        /// 0.4 gets ModifierFraction and a target at 0.6 gets Zero.
        /// </summary>
        public FixedPointNumber GetWorkOutputBonusModifier(RTSBattleObject target)
        {
            FixedPointNumber modifier = FixedPointNumber.Zero;
            if (UnitValues == null || mWorkOutputBonus.IsEmpty) return modifier;

            FixedPointNumber requiredFraction = mWorkOutputBonus.TargetRequiredHealthRemainingFraction;
            FixedPointNumber fraction = target.HitpointsFraction;
            if (fraction > requiredFraction) return modifier;

            return mWorkOutputBonus.ModifierFraction;
        }

        public FixedPointNumber GetDamageResistance(BitVector32 incomingDamageTypes)
        {
            // Zero means no resistance, both when no types are incoming and when this card has no
            // input table.
            if (incomingDamageTypes.IsAllClear || mDamageInput == null)
                return FixedPointNumber.Zero;

            FixedPointNumber resistance = mDamageInput.GetGreatestDamageResistance(incomingDamageTypes);
            return resistance;
        }
        
        public FixedPointNumber GetDamageResistanceToAttacker(RTSBattleObject attacker)
        {
            // Uses the attacker's own card values to find which damage types it deals, then
            // resists them with this card's input table.
            if (attacker == null || attacker.CachedValues.mDamageOutput == null)
                return FixedPointNumber.Zero;

            BitVector32 types = attacker.CachedValues.mDamageOutput.DamageTypes;
            return GetDamageResistance(types);
        }
        
        public DamageMatrixUserInterfaceData GetDamageMatrixUserInterfaceData(DamageMatrixUserInterfaceData data = null)
        {
            // The caller can pass an existing instance to be refilled instead of allocating a new
            // one; the tables are passed through even when null.
            if (data == null) data = new DamageMatrixUserInterfaceData();
            data.SetupOutput(mDamageOutput);
            data.SetupInput(mDamageInput);
            return data;
        }

        /// <summary>
        /// Merges source into result. If result is null it becomes a copy of source; an empty or
        /// null source leaves result untouched, possibly still null. Keys that exist only in source
        /// are copied as-is, ignoring addOrSubtract and clamping. Example: result {1: 0.2} and
        /// source {1: 0.5, 2: 0.3}, subtracted with clamping, give {1: 0, because -0.3 is clamped,
        /// 2: 0.3}.
        /// </summary>
        public static void MergeDictionaries(ref Dictionary<int, FixedPointNumber> result, Dictionary<int, FixedPointNumber> source, bool addOrSubtract = true, bool clampValueToPositive = false)
        {
            if (source == null || source.Count == 0) return;

            if (result == null)
            {
                result = new Dictionary<int, FixedPointNumber>(source);
                return;
            }

            foreach (KeyValuePair<int, FixedPointNumber> pair in source)
            {
                FixedPointNumber current;
                if (result.TryGetValue(pair.Key, out current))
                {
                    FixedPointNumber value = current;
                    if (addOrSubtract)
                        value += pair.Value;
                    else
                        value -= pair.Value;

                    if (clampValueToPositive)
                        value = FixedPointNumber.Max(value, FixedPointNumber.Zero);

                    result[pair.Key] = value;
                }
                else
                {
                    result.Add(pair.Key, pair.Value);
                }
            }
        }
    }

    /// <summary>
    /// Work-output bonus set by a skill. ModifierFraction is returned by GetWorkOutputBonusModifier
    /// once the target's health fraction falls to TargetRequiredHealthRemainingFraction.
    /// </summary>
    public struct CardWorkOutputBonusData
    {
        public FixedPointNumber ModifierFraction;
        public FixedPointNumber TargetRequiredHealthRemainingFraction;

        public static CardWorkOutputBonusData Empty => new CardWorkOutputBonusData();
        /// <summary>
        /// A bonus is active only when both fractions are non-zero; a zero threshold alone disables
        /// it.
        /// </summary>
        public bool IsEmpty => ModifierFraction.IsZero || TargetRequiredHealthRemainingFraction.IsZero;
    }
}
