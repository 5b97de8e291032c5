/*
 * Defines ability preconditions, checks run against a unit in the battle simulation, plus two
 * small serializable records for abilities. The abstract base builds its concrete subclass from a
 * PreconditionType, keeps that type, and writes it first in Save. Reading takes two steps:
 * Create(BinaryReader) consumes the type and builds the instance, then the caller calls Load to
 * read the subclass fields. The health check compares the hit-point fraction, the unit-count check
 * counts nearby objects through a cached grid query, and the filter check tests team and tags.
 */
namespace EVVONEX.PELMEVEL.RTS.ProtoData {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using EVVONEX.Core;
    using EVVONEX.Core.Collections;
    using EVVONEX.Core.Math;
    using EVVONEX.Core.Time;

    /// <summary>
    /// Subclasses call base.Save first so the type tag comes before their own fields, matching what
    /// Create(BinaryReader) expects.
    /// </summary>
    public abstract class ProtoAbilityPrecondition : IStreamSerializable {
        #region Enums
        public enum PreconditionType {
            UnitCount,
            Health,
            UnitFilter,
            cMaxCount
        }
        #endregion Enums

        #region Fields
        /// <summary>
        /// Set only by Create after construction; an instance made directly through a subclass
        /// constructor keeps the first enum value, UnitCount, and Save writes that.
        /// </summary>
        private PreconditionType Type;
        #endregion Fields

        #region Methods
        public abstract bool PreconditionMet(RTSBattleObject unit, RTSBattleSim sim);
        #endregion Methods

        #region Constructors
        protected ProtoAbilityPrecondition() { }
        #endregion Constructors

        #region Creation

        /// <summary>
        /// Unknown values, including cMaxCount, reach the asserting default and return null, so
        /// callers must handle a null result.
        /// </summary>
        public static ProtoAbilityPrecondition Create(PreconditionType type) {
            ProtoAbilityPrecondition preconditionToReturn = null;
            switch ( type ) {
                case PreconditionType.UnitCount: preconditionToReturn = new ProtoAbilityPreconditionUnitCount(); break;
                case PreconditionType.Health: preconditionToReturn = new ProtoAbilityPreconditionHealth(); break;
                case PreconditionType.UnitFilter: preconditionToReturn = new ProtoAbilityPreconditionUnitFilter(); break;
                default: BFDebug.Assert("Need to add case for PreconditionType {0} in Create", type); break;
            }
            if ( preconditionToReturn != null ) preconditionToReturn.Type = type;
            return preconditionToReturn;
        }

        /// <summary>
        /// Reads only the type tag; the returned instance still needs Load(reader) on the same
        /// stream to fill its fields.
        /// </summary>
        public static ProtoAbilityPrecondition Create(BinaryReader reader) {
            PreconditionType type = (PreconditionType)reader.Read7BitEncodedUInt32();
            return Create(type);
        }
        #endregion Creation

        #region IStreamSerializable
        public virtual void Save(BinaryWriter writer) {
            writer.Write7BitEncodedUInt32((uint)Type);
        }

        /// <summary>
        /// Nothing to read here because Create(BinaryReader) has already consumed the type tag.
        /// </summary>
        public virtual void Load(BinaryReader reader) {
        }
        #endregion IStreamSerializable
    }

    public sealed class ProtoAbilityPreconditionHealth : ProtoAbilityPrecondition {
        public FixedPointNumber MinHealthPct = FixedPointNumber.Zero;
        public FixedPointNumber MaxHealthPct = FixedPointNumber.One;

        public ProtoAbilityPreconditionHealth() { }

        #region IStreamSerializable
        public override void Save(BinaryWriter writer) {
            base.Save(writer);
            writer.Write(MinHealthPct);
            writer.Write(MaxHealthPct);
        }

        public override void Load(BinaryReader reader) {
            base.Load(reader);
            MinHealthPct = reader.Read<FixedPointNumber>();
            MaxHealthPct = reader.Read<FixedPointNumber>();
        }
        #endregion IStreamSerializable

        #region ProtoAbilityPrecondition
        /// <summary>
        /// Both bounds are inclusive: with MinHealthPct 0.25 and MaxHealthPct 0.5, a unit at 0.5
        /// passes and one at 0.51 fails. The defaults 0 and 1 accept any fraction in that range.
        /// </summary>
        public override bool PreconditionMet(RTSBattleObject unit, RTSBattleSim sim) {
            FixedPointNumber hpFraction = unit.HitpointsFraction;
            return hpFraction >= MinHealthPct && hpFraction <= MaxHealthPct;
        }
        #endregion ProtoAbilityPrecondition
    }

    public sealed class ProtoAbilityPreconditionUnitCount : ProtoAbilityPrecondition {
        #region Fields
        public int MinCount = 0;
        /// <summary>
        /// With the defaults of zero and int.MaxValue every count passes, and MaxRange at its
        /// maximum leaves the search radius unbounded.
        /// </summary>
        public int MaxCount = int.MaxValue;
        public FixedPointNumber MaxRange = FixedPointNumber.MaxValue;
        public FixedPointNumber MinRange = FixedPointNumber.Zero;
        public FixedPointNumber MinDamage = FixedPointNumber.Zero;
        public BitVector32 Tags;
        public BitVector32 RelationTypes;
        #endregion Fields

        public ProtoAbilityPreconditionUnitCount() { }

        #region IStreamSerializable
        /// <summary>
        /// The stream order (counts, ranges, relation types, tags, damage) differs from declaration
        /// order; Load reads in exactly this order.
        /// </summary>
        public override void Save(BinaryWriter writer) {
            base.Save(writer);
            writer.Write7BitEncodedInt32(MinCount);
            writer.Write7BitEncodedInt32(MaxCount);
            writer.Write(MaxRange);
            writer.Write(MinRange);
            writer.Write(RelationTypes);
            writer.Write(Tags);
            writer.Write(MinDamage);
        }

        public override void Load(BinaryReader reader) {
            base.Load(reader);
            MinCount = reader.Read7BitEncodedInt32();
            MaxCount = reader.Read7BitEncodedInt32();
            MaxRange = reader.Read<FixedPointNumber>();
            MinRange = reader.Read<FixedPointNumber>();
            RelationTypes = reader.Read<BitVector32>();
            Tags = reader.Read<BitVector32>();
            MinDamage = reader.Read<FixedPointNumber>();
        }
        #endregion IStreamSerializable

        #region ProtoAbilityPrecondition
        /// <summary>
        /// Built lazily on the first check and reused afterwards, so its RelationTypes and Tags
        /// hold the field values from that first call; later changes to those fields do not reach
        /// the query.
        /// </summary>
        SimObjectQuery mSimQuery;
        List<int> mTargetIds;

        public override bool PreconditionMet(RTSBattleObject unit, RTSBattleSim sim) {
            if ( mSimQuery == null ) {
                mSimQuery = new SimObjectQuery();
                mSimQuery.RelationTypes = RelationTypes;
                mSimQuery.IncludeTags = Tags;
                mSimQuery.Context = this;
                mSimQuery.TestBattleObject = TestObjectForPreconditions;
            }

            if ( mTargetIds == null ) mTargetIds = new List<int>();

            // Only the center, radius, self object and team change per call; the filters and test
            // callback were fixed when the query was built.
            mSimQuery.ChangeTypeToRadius(unit.CenterPoint, MaxRange, true);
            mSimQuery.SelfObject = unit;
            mSimQuery.TeamToRelate = unit.Team;

            // The count comes from the return value; the id list is scratch space, cleared
            // afterwards so the next call starts empty.
            int entityCount = sim.Grid.GetObjectsInCells(mSimQuery, mTargetIds, null);

            // Clearing SelfObject drops the reference to the checked unit between calls.
            mSimQuery.SelfObject = null;
            mTargetIds.Clear();

            return entityCount >= MinCount && entityCount <= MaxCount;
        }
        #endregion ProtoAbilityPrecondition

        /// <summary>
        /// Static so it is created once; it gets the owning precondition back from query.Context,
        /// which is why the query stores this instance there. Example of the damage test: with
        /// MinDamage 20, an object at 90 of 100 hit points is missing only 10 and is rejected. A
        /// zero MinDamage or MinRange skips that test.
        /// </summary>
        static SimObjectQuery.TestBattleObjectFunc TestObjectForPreconditions = (query, sim, obj) => {
            ProtoAbilityPreconditionUnitCount preConditions = (ProtoAbilityPreconditionUnitCount)query.Context;
            if ( preConditions.MinDamage > FixedPointNumber.Zero ) {
                FixedPointNumber damageShieldCanAbsorb = obj.MaxHP - obj.Hitpoints;
                if ( damageShieldCanAbsorb < preConditions.MinDamage ) return false;
            }
            if ( preConditions.MinRange > FixedPointNumber.Zero ) {
                RTSSimObject self = query.SelfObject;
                // PreconditionMet sets query.SelfObject before running the grid query and clears
                // it only afterwards, so it is set while this callback runs.
                FixedPointNumber sqrDistance = ShapeDistance.SqrDistanceCenterToCenter(self.ActionObstruction, obj.ActionObstruction);
                // The squared distance is compared to MinRange squared: a value of 3 excludes
                // objects closer than 3.
                if ( sqrDistance < preConditions.MinRange * preConditions.MinRange ) return false;
            }
            return true;
        };
    }

    public sealed class ProtoAbilityPreconditionUnitFilter : ProtoAbilityPrecondition {
        #region Fields
        public Team TeamToAddTo;
        public BitVector32 Tags;
        public BitVector32 ExclusionTags;
        #endregion Fields

        public ProtoAbilityPreconditionUnitFilter() { }

        #region IStreamSerializable
        public override void Save(BinaryWriter writer) {
            base.Save(writer);
            writer.Write7BitEncodedInt32((sbyte)TeamToAddTo);
            writer.Write(Tags);
            writer.Write(ExclusionTags);
        }

        public override void Load(BinaryReader reader) {
            base.Load(reader);
            TeamToAddTo = (Team)reader.Read7BitEncodedInt32();
            Tags = reader.Read<BitVector32>();
            ExclusionTags = reader.Read<BitVector32>();
        }
        #endregion IStreamSerializable

        #region ProtoAbilityPrecondition
        /// <summary>
        /// Passes only when the team matches, the unit's prototype carries every bit in Tags and
        /// none in ExclusionTags; empty Tags require nothing and empty ExclusionTags exclude
        /// nothing.
        /// </summary>
        public override bool PreconditionMet(RTSBattleObject unit, RTSBattleSim sim) {
            if ( unit.Team == TeamToAddTo ) {
                if ( (unit.ProtoUnit.Tags.And(Tags)) == Tags ) {
                    if ( unit.ProtoUnit.Tags.And(ExclusionTags).IsAllClear ) return true;
                }
            }
            return false;
        }
        #endregion ProtoAbilityPrecondition

    }

    /// <summary>
    /// Pairs an ability prototype with a star count; the constructor defaults Stars to 1 while Null
    /// uses 0, and IsNull looks only at the ability.
    /// </summary>
    public struct RuntimeAbilityReference : IStreamSerializable {
        public ProtoAbility Ability;
        public int Stars;

        public RuntimeAbilityReference(ProtoAbility ability, int stars = 1) {
            Ability = ability;
            Stars = stars;
        }
        public bool IsNull {
            get { return Ability == null; }
        }
        public bool IsNotNull {
            get { return Ability != null; }
        }
        public static RuntimeAbilityReference Null {
            get { return new RuntimeAbilityReference(null, 0); }
        }
        #region IStreamSerializable
        /// <summary>
        /// The ability is stored as a prototype reference and Stars as an unsigned 7-bit value,
        /// read back in the same order by Load.
        /// </summary>
        public void Save(BinaryWriter writer) {
            writer.WriteProtoRef<ProtoAbility>(Ability);
            writer.Write7BitEncodedUInt32((uint)Stars);
        }

        public void Load(BinaryReader reader) {
            reader.ReadProtoRef<ProtoAbility>(out Ability);
            Stars = (int)reader.Read7BitEncodedUInt32();
        }
        #endregion IStreamSerializable
    }

    /// <summary>
    ///   This structure is used to store data on how a spell interacts with the heartbeat
    /// </summary>
    public struct ProtoAbilitySpellUsageData : IStreamSerializable {
        /// <summary>
        /// The parameter is ignored; this constructor gives the intended defaults, whereas
        /// default(ProtoAbilitySpellUsageData) leaves CastWaveLimit at 0 instead of int.MaxValue.
        /// </summary>
        public ProtoAbilitySpellUsageData(bool dummy) {
            InitialCastDelay = TimeSpan.Zero;
            RecastCooldown = TimeSpan.Zero;
            CastWaveLimit = int.MaxValue;
            Radiate = false;
        }

        #region Fields

        /// <summary>
        ///   Time duriation to wait before unit can shoot a spell during the first heartbeat cycle
        /// </summary>
        public TimeSpan InitialCastDelay;

        /// <summary>
        ///   Cooldown (period) after usage of the spell during the same heartbeat cycle
        /// </summary>
        public TimeSpan RecastCooldown;

        /// <summary>
        ///  Only usable until wave X (inclusive)
        /// </summary>
        public int CastWaveLimit;

        /// <summary>
        ///   Whether the spell should be used indescriminately when off cooldown or only when a target is assigned
        /// </summary>
        public bool Radiate;
        #endregion Fields

        #region Methods
        #region IStreamSerializable
        /// <summary>
        /// Radiate is written before CastWaveLimit, unlike declaration order; Load mirrors this
        /// order.
        /// </summary>
        public void Save(BinaryWriter writer) {
            writer.Write(InitialCastDelay);
            writer.Write(RecastCooldown);
            writer.Write(Radiate);
            writer.Write7BitEncodedInt32(CastWaveLimit);
        }

        public void Load(BinaryReader reader) {
            InitialCastDelay = reader.ReadTimeSpan();
            RecastCooldown = reader.ReadTimeSpan();
            Radiate = reader.ReadBoolean();
            CastWaveLimit = reader.Read7BitEncodedInt32();
        }
        #endregion IStreamSerializable

        #endregion Methods
    }

}
