using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using System;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Abstract base for all skill effect types.
    /// </summary>
    public abstract class ProtoSkillEffect : IStreamSerializable
    {
        /// <summary>
        /// Gets the target of the effect.
        /// </summary>
        public abstract ProtoSkillEffectTarget EffectTarget { get; }

        /// <summary>
        /// The type of the effect.
        /// </summary>
        public ProtoSkillEffectType EffectType = ProtoSkillEffectType.None;

        /// <summary>
        /// The path to get to the skill we're this effect is a member of.
        /// </summary>
        public ProtoId ParentSkillId  = ProtoId.Null;
        
        /// <summary>
        /// The level in the owning skill where this effect can be found.
        /// This is assigned after the skill is deserialized.
        /// </summary>
        public int ParentLevelIndex = -1;

        /// <summary>
        /// The index for this effect, within the owning level.  This is
        /// assigned during deserialization.
        /// </summary>
        public int EffectIndex = -1;

        /// <summary>
        /// Default constructor.
        /// </summary>
        protected ProtoSkillEffect()
        {}

        /// <summary>
        /// Creates a ProtoSkillEffect of the specific type.
        /// </summary>
        /// <param name="type">The type of effect to create.</param>
        /// <returns></returns>
        public static ProtoSkillEffect Create(ProtoSkillEffectType type)
        {
            // Each ProtoSkillEffectType must map to exactly one concrete class here; an unmapped
            // type asserts and yields null.
            switch (type)
            {
                case ProtoSkillEffectType.AddDamageType:
                    return new ProtoSkillEffectAddDamageType();
                case ProtoSkillEffectType.ModifyDamageKeywordModifier:
                    return new ProtoSkillEffectModifyDamageKeywordModifier();
                case ProtoSkillEffectType.SetWorkOutputBonus:
                    return new ProtoSkillEffectSetWorkOutputBonus();
                case ProtoSkillEffectType.AddAbility:
                    return new ProtoSkillEffectAddAbility();
                case ProtoSkillEffectType.AddDamageTypeImmunity:
                    return new ProtoSkillEffectAddDamageTypeImmunity();
                case ProtoSkillEffectType.ModifyDamageTypeResistance:
                    return new ProtoSkillEffectModifyDamageTypeResistance();
                case ProtoSkillEffectType.EnableProperty:
                    return new ProtoSkillEffectUnitEnableProperty();
                case ProtoSkillEffectType.SetChargingBonus:
                    return new ProtoSkillEffectUnitSetChargingBonus();
                case ProtoSkillEffectType.SetTargetRetentionBonus:
                    return new ProtoSkillEffectUnitSetTargetRetentionBonus();
                case ProtoSkillEffectType.SetAlliedUnitPropertyBonus:
                    return new ProtoSkillEffectUnitSetAlliedUnitPropertyBonus();
                case ProtoSkillEffectType.ModifyAbility:
                    return new ProtoSkillEffectModifyAbility();
                case ProtoSkillEffectType.CopyAbilityEffects:
                    return new ProtoSkillEffectCopyAbilityEffects();
                case ProtoSkillEffectType.ModifyAbilityEffect:
                    return new ProtoSkillEffectModifyAbilityEffect();
                default:
                    BFDebug.Assert("Need to add case for EffectType {0} in Create", type);
                    break;
            }

            // Reached only for an unmapped type, after the assert.
            return null;
        }

        /// <summary>
        /// Creates an appropriate derived class instance using the binary reader for deserialization.
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static ProtoSkillEffect Create(BinaryReader reader)
        {
            // The type tag is written first by Save, so it has to be read before an instance
            // exists to pick the subclass. The remaining fields are loaded afterwards by the
            // caller through Load.
            var type = (ProtoSkillEffectType)reader.ReadNoneOrPositiveInt32();
            var instance = Create(type);
            // The type is set here, not in Load, because Load never reads the tag back.
            instance.EffectType = type;
            
            return instance;
        }

        /// <summary>
        /// Saves this instance's data to the supplied binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public virtual void Save(BinaryWriter writer)
        {
            // Layout is type tag, parent skill id, effect index. Subclasses append their own
            // fields after this.
            writer.WriteNoneOrPositiveInt32((int)EffectType);

            writer.Write(ParentSkillId);
            // EffectIndex defaults to -1, so it needs a non-negative index assigned before saving
            // as a positive value.
            writer.WritePositiveInt32(EffectIndex);
        }

        /// <summary>
        /// Loads this instance's data from the supplied binary reader.
        /// </summary>
        /// <param name="reader"></param>
        public virtual void Load(BinaryReader reader)
        {
            // The type tag is not read here; Create(BinaryReader) has already consumed it.
            ParentSkillId = reader.Read<ProtoId>();
            EffectIndex = reader.ReadPositiveInt32();
        }
    }

    /// <summary>
    /// Abstract base for all skill effects that apply to the card.
    /// </summary>
    public abstract class ProtoSkillCardEffect : ProtoSkillEffect
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        protected ProtoSkillCardEffect()
        {}

        /// <summary>
        /// The target of this effect is a card.
        /// </summary>
        public override ProtoSkillEffectTarget EffectTarget { get { return ProtoSkillEffectTarget.Card; } }

        /// <summary>
        /// Saves this instance's data to the supplied binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void Save(BinaryWriter writer)
        {
            // No local data to write, defer to the parent class.
            base.Save(writer);
        }

        /// <summary>
        /// Loads this instance's data from the supplied binary reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void Load(BinaryReader reader)
        {
            // No local data to write, defer to the parent class.
            base.Load(reader);
        }
    }

    /// <summary>
    /// Skill effect that adds a specified DamageType to the card.
    /// </summary>
    public sealed class ProtoSkillEffectAddDamageType : ProtoSkillCardEffect
    {
        /// <summary>
        /// The DamageType to add.
        /// </summary>
        public ProtoId DamageTypeId = ProtoId.Null;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ProtoSkillEffectAddDamageType()
        {}

        /// <summary>
        /// Saves this instance's data to the supplied binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void Save(BinaryWriter writer)
        {
            // Save off the base class data, indicating the effect type
            // and effect target.
            base.Save(writer);

            // Save off our specialized data.
            writer.Write(DamageTypeId);
        }

        /// <summary>
        /// Loads this instance's data from the supplied binary reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            // Subclass data follows the base data, in the same order Save writes it.
            DamageTypeId = reader.Read<ProtoId>();
        }
    }

    /// <summary>
    /// Skill effect that causes the magnitude of a DamageKeywordModifier on the card to be modified.
    /// </summary>
    public sealed class ProtoSkillEffectModifyDamageKeywordModifier : ProtoSkillCardEffect
    {
        /// <summary>
        /// The DamageKeyword whose modifier will be affected.
        /// </summary>
        public ProtoId DamageKeywordId = ProtoId.Null;

        /// <summary>
        /// The amount by which the modifier should be adjusted.
        /// </summary>
        public FixedPointNumber AdjustmentFraction;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ProtoSkillEffectModifyDamageKeywordModifier()
        {}

        /// <summary>
        /// Saves this instance's data to the supplied binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void Save(BinaryWriter writer)
        {
            // Save off the base class data, indicating the effect type
            // and effect target.
            base.Save(writer);

            // Save off our specialized data.
            writer.Write(DamageKeywordId);
            // Written after the keyword id; Load reads the two in the same order.
            writer.Write(AdjustmentFraction);
        }

        /// <summary>
        /// Loads this instance's data from the supplied binary reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            DamageKeywordId = reader.Read<ProtoId>();
            AdjustmentFraction = reader.Read<FixedPointNumber>();
        }
    }

    /// <summary>
    /// Skill effect that causes the work output of the card to be modified.
    /// </summary>
    public sealed class ProtoSkillEffectSetWorkOutputBonus : ProtoSkillCardEffect
    {
        /// <summary>
        /// The work output bonus data.
        /// </summary>
        public CardWorkOutputBonusData Bonus;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ProtoSkillEffectSetWorkOutputBonus()
        {}

        /// <summary>
        /// Saves this instance's data to the supplied binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void Save(BinaryWriter writer)
        {
            // Save off the base class data, indicating the effect type
            // and effect target.
            base.Save(writer);

            // Save off our specialized data.
            writer.Write(Bonus.ModifierFraction);
            // The two bonus fractions are stored in this fixed order.
            writer.Write(Bonus.TargetRequiredHealthRemainingFraction);
        }

        /// <summary>
        /// Loads this instance's data from the supplied binary reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            Bonus.ModifierFraction = reader.Read<FixedPointNumber>();
            Bonus.TargetRequiredHealthRemainingFraction = reader.Read<FixedPointNumber>();
        }
    }

    /// <summary>
    /// Skill effect that adds a specified Ability to the card.
    /// </summary>
    public sealed class ProtoSkillEffectAddAbility : ProtoSkillCardEffect
    {
        /// <summary>
        /// The Ability to add.
        /// </summary>
        public ProtoId AbilityId = ProtoId.Null;

        /// <summary>
        /// The triggers to apply to the card; this overrides
        /// the triggers of the Ability being added.
        /// </summary>
        public BitVector32 OverrideTriggers = new BitVector32();

        /// <summary>
        /// The chance to apply to the card; this overrides
        /// the chance of the Ability being added.
        /// </summary>
        public FixedPointNumber OverrideChance = FixedPointNumber.NegativeOne;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ProtoSkillEffectAddAbility()
        {}

        /// <summary>
        /// Whether the effect has override triggers.
        /// </summary>
        public bool HasOverrideTriggers
        {
            // An all-zero trigger mask means "keep the ability's own triggers".
            get { return OverrideTriggers.IsNotZero; }
        }

        /// <summary>
        /// Whether the effect has an override chance.
        /// </summary>
        public bool HasOverrideChance
        {
            // The NegativeOne default marks "no override"; zero or any negative chance also counts
            // as no override.
            get { return OverrideChance.IsPositive; }
        }

        /// <summary>
        /// Saves this instance's data to the supplied binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void Save(BinaryWriter writer)
        {
            // Save off the base class data, indicating the effect type
            // and effect target.
            base.Save(writer);

            // Save off our specialized data.
            writer.Write(AbilityId);
            // Triggers are always written. The chance is written only behind a presence flag.
            writer.Write(OverrideTriggers);
            writer.Write(HasOverrideChance);
            // When the flag is false, the chance is left out of the stream and Load keeps the
            // NegativeOne default.
            if (HasOverrideChance)
            {
                writer.Write(OverrideChance);
            }
        }

        /// <summary>
        /// Loads this instance's data from the supplied binary reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            AbilityId = reader.Read<ProtoId>();
            OverrideTriggers = reader.Read<BitVector32>();

            // Reads the presence flag written by Save; a false flag leaves OverrideChance at its
            // default.
            if (reader.ReadBoolean())
            {
                OverrideChance = reader.Read<FixedPointNumber>();
            }
        }
    }

    /// <summary>
    /// Abstract base for all skill effects that apply to a unit.
    /// </summary>
    public abstract class ProtoSkillUnitEffect : ProtoSkillEffect
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        protected ProtoSkillUnitEffect()
        {}

        /// <summary>
        /// The target of this effect is a unit.
        /// </summary>
        public override ProtoSkillEffectTarget EffectTarget { get { return ProtoSkillEffectTarget.Unit; } }

        /// <summary>
        /// Saves this instance's data to the supplied binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void Save(BinaryWriter writer)
        {
            // No local data to write, defer to the parent class.
            base.Save(writer);
        }

        /// <summary>
        /// Loads this instance's data from the supplied binary reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void Load(BinaryReader reader)
        {
            // No local data to write, defer to the parent class.
            base.Load(reader);
        }
    }

    /// <summary>
    /// Skill effect that causes a DamageType to become an immunity.
    /// </summary>
    public sealed class ProtoSkillEffectAddDamageTypeImmunity : ProtoSkillUnitEffect
    {
        /// <summary>
        /// The DamageType to make an immunity.
        /// </summary>
        public ProtoId DamageTypeId = ProtoId.Null;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ProtoSkillEffectAddDamageTypeImmunity()
        {}

        /// <summary>
        /// Saves this instance's data to the supplied binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void Save(BinaryWriter writer)
        {
            // Save off the base class data, indicating the effect type
            // and effect target.
            base.Save(writer);

            // Save off our specialized data.
            writer.Write(DamageTypeId);
        }

        /// <summary>
        /// Loads this instance's data from the supplied binary reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            // Read after the base fields, mirroring Save.
            DamageTypeId = reader.Read<ProtoId>();
        }
    }

    /// <summary>
    /// Skill effect that modifies the resistance against damage by a unit
    /// of the specified damage type.
    /// </summary>
    public sealed class ProtoSkillEffectModifyDamageTypeResistance : ProtoSkillUnitEffect
    {
        /// <summary>
        /// The damage type whose resistance is being adjusted.
        /// </summary>
        public ProtoId DamageTypeId = ProtoId.Null;

        /// <summary>
        /// The amount of damage the unit will resist.
        /// </summary>
        public FixedPointNumber ResistanceFraction;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ProtoSkillEffectModifyDamageTypeResistance()
        {}

        /// <summary>
        /// Saves this instance's data to the supplied binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void Save(BinaryWriter writer)
        {
            // Save off the base class data, indicating the effect type
            // and effect target.
            base.Save(writer);

            // Save off our specialized data.
            writer.Write(DamageTypeId);
            writer.Write(ResistanceFraction);
        }

        /// <summary>
        /// Loads this instance's data from the supplied binary reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            DamageTypeId = reader.Read<ProtoId>();
            // Read in the order Save writes them: damage type id, then resistance fraction.
            ResistanceFraction = reader.Read<FixedPointNumber>();
        }
    }

    /// <summary>
    /// Skill effect that enables a unit property, similar to
    /// ProtoAbilityEffect properties, e.g. XImmunity.
    /// </summary>
    public sealed class ProtoSkillEffectUnitEnableProperty : ProtoSkillUnitEffect
    {
        /// <summary>
        /// The type of unit property to enable.
        /// </summary>
        public UnitSkillPropertyType Property;

        /// <summary>
        /// When Property is CannotTakeDamageOverTime,
        /// this indicates the type of DoT.
        /// </summary>
        public DamageOverTimeType CannotTakeDotType = DamageOverTimeType.cMaxCount;

        /// <summary>
        /// The type of stat when Property is SetUnitStatModLimits,
        /// </summary>
        public UnitStatType StatType = UnitStatType.cMaxCount;

        /// <summary>
        /// The minimum value for the stat when Property is SetUnitStatModLimits,
        /// </summary>
        public FixedPointNumber StatMinimum = FixedPointNumber.MinValue;

        /// <summary>
        /// The cMaxCount defaults on these fields mark "not set" for properties that do not use
        /// them.
        /// </summary>
        public StunEffectType StunTypeImmunity = StunEffectType.cMaxCount;
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ProtoSkillEffectUnitEnableProperty()
        {}

        /// <summary>
        /// Saves this instance's data to the supplied binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void Save(BinaryWriter writer)
        {
            // Save off the base class data, indicating the effect type
            // and effect target.
            base.Save(writer);

            // Save off our specialized data.
            writer.WritePositiveInt32((int)Property);

            // Only the field belonging to the chosen Property is serialized. Other properties
            // write nothing extra, so Load must branch the same way.
            switch (Property)
            {
                case UnitSkillPropertyType.CannotTakeDamageOverTime:
                    writer.WriteNoneOrPositiveInt32((int)CannotTakeDotType);
                    break;
                case UnitSkillPropertyType.SetUnitStatModLimits:
                    // The stat type is narrowed to a byte before writing, and Load narrows it the
                    // same way.
                    writer.WritePositiveInt32((byte)StatType);
                    writer.Write(StatMinimum);
                    break;
                case UnitSkillPropertyType.StunEffectImmunity:
                    writer.WriteNoneOrPositiveInt32((int)StunTypeImmunity);
                    break;
            }
        }

        /// <summary>
        /// Loads this instance's data from the supplied binary reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            // Property decides which single extra field follows, if any.
            Property = (UnitSkillPropertyType)reader.ReadPositiveInt32();

            switch (Property)
            {
                case UnitSkillPropertyType.CannotTakeDamageOverTime:
                    CannotTakeDotType = (DamageOverTimeType)reader.ReadNoneOrPositiveInt32();
                    break;
                case UnitSkillPropertyType.SetUnitStatModLimits:
                    // The byte cast matches the narrowing done in Save.
                    StatType = (UnitStatType)(byte)reader.ReadPositiveInt32();
                    StatMinimum = reader.Read<FixedPointNumber>();
                    break;
                case UnitSkillPropertyType.StunEffectImmunity:
                    StunTypeImmunity = (StunEffectType)reader.ReadNoneOrPositiveInt32();
                    break;
            }
        }
    }

    /// <summary>
    /// Skill effect that sets a charging bonus.
    /// </summary>
    public sealed class ProtoSkillEffectUnitSetChargingBonus : ProtoSkillUnitEffect
    {
        /// <summary>
        /// The charging bonus data.
        /// </summary>
        public UnitChargingBonusData Bonus;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ProtoSkillEffectUnitSetChargingBonus()
        {}

        /// <summary>
        /// Saves this instance's data to the supplied binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void Save(BinaryWriter writer)
        {
            // Save off the base class data, indicating the effect type
            // and effect target.
            base.Save(writer);

            // Save off our specialized data.
            writer.Write(Bonus.ActivationDistance);

            // Each modifier has a presence flag and is written only when non-zero. A zero modifier
            // is therefore left out and reads back as the field default.
            writer.Write(Bonus.SpeedModifier.IsNotZero);
            if (Bonus.SpeedModifier.IsNotZero)
            {
                writer.Write(Bonus.SpeedModifier);
            }

            writer.Write(Bonus.WorkOutputModifier.IsNotZero);
            if (Bonus.WorkOutputModifier.IsNotZero)
            {
                writer.Write(Bonus.WorkOutputModifier);
            }
        }

        /// <summary>
        /// Loads this instance's data from the supplied binary reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            Bonus.ActivationDistance = reader.Read<FixedPointNumber>();

            // Each flag is read in the order the modifiers were written: speed, then work output.
            if (reader.ReadBoolean())
            {
                Bonus.SpeedModifier = reader.Read<FixedPointNumber>();
            }

            if (reader.ReadBoolean())
            {
                Bonus.WorkOutputModifier = reader.Read<FixedPointNumber>();
            }
        }
    }

    /// <summary>
    /// Skill effect that sets a target retention bonus.
    /// </summary>
    public sealed class ProtoSkillEffectUnitSetTargetRetentionBonus : ProtoSkillUnitEffect
    {
        /// <summary>
        /// The target retention bonus data.
        /// </summary>
        public UnitTargetRetentionBonusData Bonus;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ProtoSkillEffectUnitSetTargetRetentionBonus()
        {}

        /// <summary>
        /// Saves this instance's data to the supplied binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void Save(BinaryWriter writer)
        {
            // Save off the base class data, indicating the effect type
            // and effect target.
            base.Save(writer);

            // Save off our specialized data.
            writer.WritePositiveInt32(Bonus.ActivationHitCount);
            writer.Write(Bonus.WorkSpeedModifier);
        }

        /// <summary>
        /// Loads this instance's data from the supplied binary reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            // The hit count is stored as a positive integer, followed by the speed modifier.
            Bonus.ActivationHitCount = reader.ReadPositiveInt32();
            Bonus.WorkSpeedModifier = reader.Read<FixedPointNumber>();
        }
    }

    /// <summary>
    /// Skill effect that sets a team global bonus for allied units.
    /// </summary>
    public sealed class ProtoSkillEffectUnitSetAlliedUnitPropertyBonus : ProtoSkillUnitEffect
    {
        /// <summary>
        /// The team bonus data.
        /// </summary>
        public UnitTeamGlobalBonusData Bonus;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ProtoSkillEffectUnitSetAlliedUnitPropertyBonus()
        {}

        /// <summary>
        /// Saves this instance's data to the supplied binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void Save(BinaryWriter writer)
        {
            // Save off the base class data, indicating the effect type
            // and effect target.
            base.Save(writer);

            // Save off our specialized data.
            writer.WritePositiveInt32((int)Bonus.Type);
            // Fields are bonus type, target tags, then value, matching Load.
            writer.Write(Bonus.TargetUnitTags);
            writer.Write(Bonus.Value);
        }

        /// <summary>
        /// Loads this instance's data from the supplied binary reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            // Read in the order Save writes: type, tags, value.
            Bonus.Type = (UnitTeamGlobalBonusType)reader.ReadPositiveInt32();
            Bonus.TargetUnitTags = reader.Read<UnitTagsData>();
            Bonus.Value = reader.Read<FixedPointNumber>();
        }
    }

    /// <summary>
    /// Abstract base for all skill effects that apply to an ability.
    /// </summary>
    public abstract class ProtoSkillAbilityEffect : ProtoSkillEffect
    {
        /// <summary>
        /// The ability being affected.  Blank means apply to all
        /// non-default abilities when the skill is used on a card,
        /// and apply to all abilities on the deck when it is used on a unit.
        /// </summary>
        public ProtoId AbilityId = ProtoId.Null;

        /// <summary>
        /// Default constructor.
        /// </summary>
        protected ProtoSkillAbilityEffect()
        {}

        /// <summary>
        /// The target of this effect is an ability.
        /// </summary>
        public override ProtoSkillEffectTarget EffectTarget { get { return ProtoSkillEffectTarget.Ability; } }

        /// <summary>
        /// Whether the ability modification applies to all abilities.
        /// </summary>
        public bool AppliesToAllAbilities { get { return AbilityId.IsNull; } }

        /// <summary>
        /// Saves this instance's data to the supplied binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void Save(BinaryWriter writer)
        {
            // Save off the base class data, indicating the effect type
            // and effect target.
            base.Save(writer);

            // A null AbilityId is stored as is and means "all abilities".
            writer.Write(AbilityId);
        }

        /// <summary>
        /// Loads this instance's data from the supplied binary reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            // Read after the base fields, mirroring Save.
            AbilityId = reader.Read<ProtoId>();
        }
    }

    /// <summary>
    /// Skill effect that modifies an ability in the unit's deck.
    /// </summary>
    public sealed class ProtoSkillEffectModifyAbility : ProtoSkillAbilityEffect
    {
        /// <summary>
        /// The type of value being modified.
        /// </summary>
        public MemberTarget Member;

        /// <summary>
        /// The value by which the member is being modified.
        /// </summary>
        public FixedPointNumber MemberModifier;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ProtoSkillEffectModifyAbility()
        {}

        /// <summary>
        /// Saves this instance's data to the supplied binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void Save(BinaryWriter writer)
        {
            // Save off the base class data, indicating the effect type
            // and effect target.
            base.Save(writer);

            // Save off the local data.
            writer.WritePositiveInt32((int)Member);
            // The member is written as a positive int by ordinal, then the modifier.
            writer.Write(MemberModifier);
        }

        /// <summary>
        /// Loads this instance's data from the supplied binary reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            // The member is read by ordinal, so reordering MemberTarget changes stored data.
            Member = (MemberTarget)reader.ReadPositiveInt32();
            MemberModifier = reader.Read<FixedPointNumber>();
        }

        /// <summary>
        /// Enum of valid targets for adjustment.
        /// </summary>
        public enum MemberTarget
        {
            /// <summary>
            /// Ordinals are persisted; append new targets only at the end.
            /// </summary>
            MinRange,
            MaxRange
        }
    }

    /// <summary>
    /// Skill effect that causes the dynamic effects from the specified
    /// ability to be appended to the dynamic effects of the unit's ability.
    /// </summary>
    public sealed class ProtoSkillEffectCopyAbilityEffects : ProtoSkillAbilityEffect
    {
        /// <summary>
        /// The ability whose effects will be copied (i.e. the writ holder).
        /// </summary>
        public ProtoId SourceAbilityId  = ProtoId.Null;

        /// <summary>
        /// The flags to use to filter the effects to be copied.
        /// </summary>
        public BitVector32 DynamicAbilityEffectFlags;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ProtoSkillEffectCopyAbilityEffects()
        {}

        /// <summary>
        /// Gets the ProtoAbility that the effects are being copied from.
        /// </summary>
        public ProtoAbility SourceAbility { get { return (ProtoAbility)SourceAbilityId.Proto; } }

        /// <summary>
        /// Gets the instance data for the ability being copied from.
        /// </summary>
        public List<ProtoAbilityEffect> SourceAbilityEffects { get { return SourceAbilityId.IsNotNull ? this.SourceAbility.Effects : null; } }

        /// <summary>
        /// Saves this instance's data to the supplied binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void Save(BinaryWriter writer)
        {
            // Save off the base class data, indicating the effect type
            // and effect target.
            base.Save(writer);

            // Save off our specialized data.
            writer.Write(SourceAbilityId);
            // Source id, then filter flags, matching Load.
            writer.Write(DynamicAbilityEffectFlags);
        }

        /// <summary>
        /// Loads this instance's data from the supplied binary reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            SourceAbilityId = reader.Read<ProtoId>();
            // Read in the same order Save writes them.
            DynamicAbilityEffectFlags = reader.Read<BitVector32>();
        }
    }

    /// <summary>
    /// Abtract base for all skill effects that apply to an ability effect.
    /// </summary>
    public abstract class ProtoSkillAbilityEffectEffect : ProtoSkillEffect
    {
        /// <summary>
        /// The parent ability.  If this is blank, then the effect
        /// applies to all non-default abilities when used on a card,
        /// and to all abilities when used on a unit.
        /// </summary>
        public ProtoId AbilityId  = ProtoId.Null;

        /// <summary>
        /// The index for the effect within the ability to be modified.
        /// -1 means apply to all the effects of that ability.
        /// </summary>
        public int AbilityEffectIndex = -1;

        /// <summary>
        /// Default constructor.
        /// </summary>
        protected ProtoSkillAbilityEffectEffect()
        {}

        /// <summary>
        /// The target of this effect is an ability effect.
        /// </summary>
        public override ProtoSkillEffectTarget EffectTarget { get { return ProtoSkillEffectTarget.AbilityEffect; } }

        /// <summary>
        /// Whether this modification applies to all abilities.
        /// </summary>
        public bool AppliesToAllAbilities { get { return AbilityId.IsNull; } }

        /// <summary>
        /// Whether this modification applies to all ability effects.
        /// </summary>
        public bool AppliesToAllEffects { get { return AbilityEffectIndex == -1; } }

        /// <summary>
        /// Saves this instance's data to the supplied binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void Save(BinaryWriter writer)
        {
            // Save off the base class data, indicating the effect type
            // and effect target.
            base.Save(writer);

            // Save off our specialized data.
            writer.Write(AbilityId);
            // Written with the none-or-positive form so that -1, meaning "all effects", survives
            // the round trip.
            writer.WriteNoneOrPositiveInt32(AbilityEffectIndex);
        }

        /// <summary>
        /// Loads this instance's data from the supplied binary reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            AbilityId = reader.Read<ProtoId>();
            // A -1 read back here makes AppliesToAllEffects true.
            AbilityEffectIndex = reader.ReadNoneOrPositiveInt32();
        }
    }

    /// <summary>
    /// Skill effect that modifies an ability effect in the unit's deck.
    /// </summary>
    public sealed class ProtoSkillEffectModifyAbilityEffect : ProtoSkillAbilityEffectEffect
    {
        /// <summary>
        /// The effect parameter being modified.
        /// </summary>
        public ProtoAbilityEffectParameter Parameter = ProtoAbilityEffectParameter.cMaxCount;

        /// <summary>
        /// How the value in the effect should be evaluated.
        /// </summary>
        public EffectRelativityType Relativity;

        /// <summary>
        /// Whether to invert the value in the effect parameter.
        /// </summary>
        public bool Invert;

        /// <summary>
        /// The value as a floating point value.  May be cUndefinedAmount.
        /// </summary>
        public FixedPointNumber ValueAsFloat = ProtoAbilityEffect.cUndefinedAmount;

        /// <summary>
        /// The value as TimeSpan (for Duration parameter only).
        /// </summary>
        public TimeSpan ValueAsTimeSpan;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ProtoSkillEffectModifyAbilityEffect()
        {}

        /// <summary>
        /// Gets whether the value was defined.
        /// </summary>
        public bool HasValueAsFloat { get { return ValueAsFloat != ProtoAbilityEffect.cUndefinedAmount; } }

        /// <summary>
        /// Gets the value as an integer value, for int-based parameters.
        /// </summary>
        public int ValueAsInt { get { return HasValueAsFloat ? ValueAsFloat.ToInt() : int.MinValue; } }

        /// <summary>
        /// Gets the value as a boolean value, for bool-based parameters.
        /// </summary>
        public bool ValueAsBoolean { get { return HasValueAsFloat ? !ValueAsFloat.IsZero : false; } }

        /// <summary>
        /// Saves this instance's data to the supplied binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public override void Save(BinaryWriter writer)
        {
            // Save off the base class data, indicating the effect type
            // and effect target.
            base.Save(writer);

            // Save off the local data.
            writer.Write7BitEncodedUInt32((uint)Parameter);
            // Relativity is narrowed to a byte before the unsigned write; Load narrows it the same
            // way.
            writer.Write7BitEncodedUInt32((byte)Relativity);
            writer.Write(Invert);

            // The parameter's type picks the value encoding. TimeSpan parameters store only
            // ValueAsTimeSpan; all others store an optional fixed-point value behind a presence
            // flag.
            switch (Parameter.GetParameterType())
            {
                case ProtoAbilityEffectParameterType.TimeSpan:
                    writer.Write(ValueAsTimeSpan);
                    break;
                default:
                    // An undefined value is written as a false flag with no payload.
                    writer.Write(HasValueAsFloat);
                    if (HasValueAsFloat)
                    {
                        writer.Write(ValueAsFloat);
                    }
                    break;
            }
        }

        /// <summary>
        /// Loads this instance's data from the supplied binary reader.
        /// </summary>
        /// <param name="reader"></param>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            Parameter = (ProtoAbilityEffectParameter)reader.Read7BitEncodedUInt32();
            Relativity = (EffectRelativityType)(byte)reader.Read7BitEncodedUInt32();
            Invert = reader.ReadBoolean();

            switch (Parameter.GetParameterType())
            {
                case ProtoAbilityEffectParameterType.TimeSpan:
                    ValueAsTimeSpan = reader.ReadTimeSpan();
                    break;
                default:
                    // A false flag resets ValueAsFloat to cUndefinedAmount, so HasValueAsFloat
                    // reads back false.
                    if (reader.ReadBoolean())
                    {
                        ValueAsFloat = reader.Read<FixedPointNumber>();
                    }
                    else
                    {
                        ValueAsFloat = ProtoAbilityEffect.cUndefinedAmount;
                    }
                    break;
            }
        }
    }
}
