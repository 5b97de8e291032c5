/*
 * A value type that pairs a card proto with the proto that card maps to at its current star level
 * (unit, building or spell), plus star and sub-level bytes. Constructors and the Stars setter go
 * through SetProtos, which resolves in either direction: from a card to its per-star proto, or
 * from a unit, building or spell back to its card. Stat properties read curves of the associated
 * proto at index Sublevel - 1. Save writes a versioned record, and Load accepts older versions and
 * clamps the sub-level. Equality and hashing use the same four fields, and ordering goes by their
 * Ids and values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;

using EVVONEX.Core;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    public struct RuntimeCardReference : IStreamSerializable, IComparable<RuntimeCardReference>
    {
        /// <summary>
        /// The card side of the pair. IsNull is true when this field or mAssociatedProto is null.
        /// </summary>
        private ProtoCard mCardProto;
        /// <summary>
        /// The unit, building or spell proto the card resolves to at mStars, or the proto passed in
        /// directly when it was not a card.
        /// </summary>
        private ProtoBase mAssociatedProto;

        /// <summary>
        /// Stored as bytes, so the casts on assignment truncate values outside 0..255; for example,
        /// 300 becomes 44.
        /// </summary>
        byte mStars;
        byte mSublevel;

        /// <summary>
        /// Written first by Save and handed to ReadVersion in Load, whose branches cover versions 1
        /// through 4.
        /// </summary>
        private const ushort cVersion = 4;

        /// <summary>
        /// Stars must be set before SetProtos, because a card proto is resolved to its associated
        /// proto using mStars.
        /// </summary>
        public RuntimeCardReference(ProtoId protoId, int stars = 1, int sublevel = 1)
            : this()
        {
            InitializeStarsAndSkills(stars, sublevel);
            SetProtos(protoId.Proto);
        }

        public RuntimeCardReference(ProtoBase proto, int stars = 1, int sublevel = 1)
            : this()
        {
            InitializeStarsAndSkills(stars, sublevel);
            SetProtos(proto);
        }

        /// <summary>
        /// Takes both protos straight from the instance data instead of calling SetProtos. The
        /// associated proto therefore comes from the instance, not from the card's star lookup.
        /// </summary>
        public RuntimeCardReference(RTSCardInstanceData cid)
            : this()
        {
            mCardProto = (ProtoCard)cid.CardId.Proto;
            mAssociatedProto = cid.GetAssociatedProto();
            InitializeStarsAndSkills(cid.Stars, cid.GetSublevel());
        }

        /// <summary>
        /// Copies only Stars and Sublevel from levelingData. Its protos are ignored, and proto is
        /// resolved at the copied star count.
        /// </summary>
        public RuntimeCardReference(ProtoBase proto, RuntimeCardReference levelingData)
            : this()
        {
            InitializeStarsAndSkills(levelingData.Stars, levelingData.Sublevel);
            SetProtos(proto);
        }

        public ProtoCard CardProto { get { return mCardProto; } }
        public ProtoId Id { get { return mCardProto == null ? ProtoId.Null : mCardProto.Id; } }
        public ProtoBase AssociatedProto { get { return mAssociatedProto; } }

        /// <summary>
        /// The currently selected star
        /// </summary>
        public int Stars
        {
            get { return mStars; }
            // Changing stars re-resolves from the current card, so the associated proto follows
            // the new level. If CardProto is null, SetProtos clears both protos.
            set {
                mStars = (byte)value;
                SetProtos(CardProto);
            }
        }

        /// <summary>
        /// The currently selected sub-level
        /// </summary>
        public int Sublevel { get { return mSublevel; } set { mSublevel = (byte)value; } }

        /// <summary>
        /// A reference counts as null when either proto is missing. This includes a unit, building
        /// or spell that has no AssociatedProtoCard.
        /// </summary>
        public bool IsNull { get { return mCardProto == null || mAssociatedProto == null; } }
        public bool IsNotNull { get { return mCardProto != null && mAssociatedProto != null; } }

        /// <summary>
        /// Returns the associated unit. If the associated proto is a building, it returns the unit
        /// that building names instead. Otherwise it returns null.
        /// </summary>
        public ProtoUnit ProtoUnit
        {
            get
            {
                ProtoUnit proto = AssociatedProto as ProtoUnit;
                if (proto == null)
                {
                    ProtoBuilding protoBuilding = AssociatedProto as ProtoBuilding;
                    if (protoBuilding != null)
                        proto = protoBuilding.UnitProtoId.Proto as ProtoUnit;
                }
                return proto;
            }
        }

        /// <summary>
        /// Mirror of ProtoUnit: returns the associated building, or the building named by an
        /// associated unit, or null.
        /// </summary>
        public ProtoBuilding ProtoBuilding
        {
            get
            {
                ProtoBuilding proto = AssociatedProto as ProtoBuilding;
                if (proto == null)
                {
                    ProtoUnit protoUnit = AssociatedProto as ProtoUnit;
                    if (protoUnit != null)
                        proto = protoUnit.BuildingProtoId.Proto as ProtoBuilding;
                }
                return proto;
            }
        }

        public ProtoSpell ProtoSpell
        {
            get
            {
                return AssociatedProto as ProtoSpell;
            }
        }

        /// <summary>
        /// A spell's own ability takes priority. Otherwise the card supplies the ability for the
        /// current star count, which may be null.
        /// </summary>
        public ProtoAbility ProtoAbility
        {
            get
            {
                ProtoSpell spell = AssociatedProto as ProtoSpell;
                if (spell != null)
                    return spell.Ability;

                if (CardProto != null)
                    return CardProto.TryGetAbilityForLevel(Stars);

                return null;
            }
        }

        /// <summary>
        /// Null unless both protos are set. The lookup uses the current Stars.
        /// </summary>
        public ProtoAbilityUx ProtoAbilityUx { get { return IsNotNull ? CardProto.TryGetSpellUxForLevel(Stars) : null; } }

        #region Debug

        /// <summary>
        /// Produces text of the form "[CardName AssociatedName Stars Sublevel ]". A missing card
        /// short-circuits to "[NullRuntimeCardRef]".
        /// </summary>
        public override string ToString()
        {
            if (mCardProto == null)
                return "[NullRuntimeCardRef]";

            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            if (CardProto != null)
                sb.Append(CardProto.Name);
            else
                sb.Append("NullCard");
            sb.Append(" ");

            if (AssociatedProto != null)
                sb.Append(AssociatedProto.Name);
            else
                sb.Append("NullAssociatedProto");
            sb.Append(" ");

            sb.Append(Stars);
            sb.Append(" ");
            sb.Append(Sublevel);
            sb.Append(" ");

            sb.Append("]");

            return sb.ToString();
        }

        [Conditional("UNITY_EDITOR")]
        void Validate()
        {
        }
        #endregion

        /// <summary>
        /// Only truncating byte casts are applied here; there is no range check against
        /// GetMaxSubLevel.
        /// </summary>
        void InitializeStarsAndSkills(int stars, int sublevel)
        {
            mStars = (byte)stars;
            mSublevel = (byte)sublevel;
        }

        /// <summary>
        /// Checks the unit max first, then the spell max. Anything else, such as a building with no
        /// unit, falls back to the global star-level table for the current Stars. It returns -1
        /// when that table has no entry.
        /// </summary>
        public int GetMaxSubLevel()
        {
            ProtoUnit proto = ProtoUnit;
            if (proto != null)
                return proto.MaxSubLevel;

            ProtoSpell spell = ProtoSpell;
            if (spell != null)
                return spell.MaxSubLevel;
            
            ProtoStarLevel starLevel = RTSData.ProtoGlobals.GetStarLevel(Stars);
            if (starLevel == null)
                return -1;
            return starLevel.MaxSublevel;
        }

        /// <summary>
        /// True only on exact equality with GetMaxSubLevel, so a sub-level above the max does not
        /// count as max level.
        /// </summary>
        public bool IsMaxLevel()
        {
            return GetMaxSubLevel() == Sublevel;
        }

        /// <summary>
        /// A card resolves forward to its proto for the current Stars. Any other proto becomes the
        /// associated proto, and if it is a building, unit or spell, its AssociatedProtoCard
        /// becomes the card. Other types, or null, leave the card null, so the reference reports
        /// IsNull.
        /// </summary>
        void SetProtos(ProtoBase proto)
        {
            mCardProto = proto as ProtoCard;
            if (mCardProto != null)
                mAssociatedProto = mCardProto.GetProtoForLvl(Stars);
            else
            {
                mAssociatedProto = proto;

                if(proto is ProtoBuilding)
                    mCardProto = (proto as ProtoBuilding).AssociatedProtoCard;
                else if(proto is ProtoUnit)
                    mCardProto = (proto as ProtoUnit).AssociatedProtoCard;
                else if(proto is ProtoSpell)
                    mCardProto = (proto as ProtoSpell).AssociatedProtoCard;
            }
        }

        /// <summary>
        /// Passes null as the proto with zero stars and sub-level, so both protos end up null.
        /// </summary>
        public static RuntimeCardReference Null { get { return new RuntimeCardReference(null, 0, 0); } }

        #region Stat Calculations
        /// <summary>
        /// Returns zero for every boost type, so the star-bonus terms in the stat properties below
        /// currently add nothing.
        /// </summary>
        public FixedPointNumber GetNaturalStarBonus(NaturalStarBoosts boostType)
        {
            return FixedPointNumber.Zero;
        }

        /// <summary>
        /// A unit uses its attack speed as WorkSpeed and its damage curve as output. A spell uses
        /// speed One and its effect curve. Curves are indexed from zero while sub-levels start at
        /// 1, so sub-level 1 reads index 0. Anything else returns Empty, and a missing curve leaves
        /// the output at the Empty value.
        /// </summary>
        public WorkRateValues WorkRate
        {
            get
            {
                ProtoUnit proto = ProtoUnit;
                if (proto != null)
                {
                    WorkRateValues values = WorkRateValues.Empty;
                    values.WorkSpeed = proto.BaseAttackSpeed;
                    if (proto.DamageCurve != null)
                        values.WorkOutputPerSec = proto.DamageCurve.GetCurveValueAt(Sublevel - 1);
                    values.WorkOutputModifier += GetNaturalStarBonus(NaturalStarBoosts.Damage);
                    return values;
                }

                ProtoSpell spell = ProtoSpell;
                if (spell != null)
                {
                    WorkRateValues values = WorkRateValues.Empty;
                    values.WorkSpeed = FixedPointNumber.One;
                    if (spell.EffectAmountCurve != null)
                        values.WorkOutputPerSec = spell.EffectAmountCurve.GetCurveValueAt(Sublevel - 1);
                    values.WorkOutputModifier += GetNaturalStarBonus(NaturalStarBoosts.Damage);
                    return values;
                }

                return WorkRateValues.Empty;
            }
        }

        /// <summary>
        /// For a unit, this is attack speed times the damage curve value; for example, speed 2 and
        /// curve value 10 give 20. A spell uses its effect curve value alone. Each case returns
        /// zero when its curve is missing.
        /// </summary>
        public FixedPointNumber Damage
        {
            get
            {
                ProtoUnit proto = ProtoUnit;
                if (proto != null)
                {
                    if (proto.DamageCurve == null)
                        return FixedPointNumber.Zero;
                    return (proto.BaseAttackSpeed * proto.DamageCurve.GetCurveValueAt(Sublevel - 1)) + GetNaturalStarBonus(NaturalStarBoosts.Damage);
                }

                ProtoSpell spell = ProtoSpell;
                if (spell != null)
                {
                    if (spell.EffectAmountCurve == null)
                        return FixedPointNumber.Zero;
                    return spell.EffectAmountCurve.GetCurveValueAt(Sublevel - 1) + GetNaturalStarBonus(NaturalStarBoosts.Damage);
                }

                return FixedPointNumber.Zero;
            }
        }

        /// <summary>
        /// Reads the damage curve without the attack-speed factor that Damage applies. Only units,
        /// including those reached through a building, give a non-zero value.
        /// </summary>
        public FixedPointNumber DamagePerSecond
        {
            get
            {
                ProtoUnit proto = ProtoUnit;
                if (proto == null) return FixedPointNumber.Zero;
                if (proto.DamageCurve == null)
                    return FixedPointNumber.Zero;
                return proto.DamageCurve.GetCurveValueAt(Sublevel - 1) + GetNaturalStarBonus(NaturalStarBoosts.Damage);
            }
        }

        /// <summary>
        /// Because ProtoUnit also follows a building to its unit, building cards can report health
        /// here too.
        /// </summary>
        public FixedPointNumber MaxHP 
        {
            get
            {
                ProtoUnit proto = ProtoUnit;
                if (proto == null) return FixedPointNumber.Zero;
                if (proto.HealthCurve == null)
                    return FixedPointNumber.Zero;
                return proto.HealthCurve.GetCurveValueAt(Sublevel - 1) + GetNaturalStarBonus(NaturalStarBoosts.HP);
            }
        }

        /// <summary>
        /// Because ProtoBuilding also follows a unit to its building, unit cards can report
        /// production here too.
        /// </summary>
        public FixedPointNumber ProductionRate
        {
            get
            {
                ProtoBuilding proto = ProtoBuilding;
                if (proto == null)
                    return FixedPointNumber.Zero;
                if (proto.ProductionCurve == null)
                    return FixedPointNumber.Zero;
                return proto.ProductionCurve.GetCurveValueAt(Sublevel - 1) + GetNaturalStarBonus(NaturalStarBoosts.Production);
            }
        }

        /// <summary>
        /// Unlike ProductionRate, no star bonus is added to the capacity.
        /// </summary>
        public FixedPointNumber ProductionCapacity
        {
            get
            {
                ProtoBuilding proto = ProtoBuilding;
                if (proto == null)
                    return FixedPointNumber.Zero;
                if (proto.ProductionCapacityCurve == null)
                    return FixedPointNumber.Zero;
                return proto.ProductionCapacityCurve.GetCurveValueAt(Sublevel - 1);
            }
        }

        /// <summary>
        /// Needs both curves and returns zero if either is missing.
        /// </summary>
        public FixedPointNumber ProductionDuration
        {
            get
            {
                ProtoBuilding proto = ProtoBuilding;
                if (proto == null)
                    return FixedPointNumber.Zero;
                if (proto.ProductionCapacityCurve == null || proto.ProductionCurve == null)
                    return FixedPointNumber.Zero;

                FixedPointNumber cap = proto.ProductionCapacityCurve.GetCurveValueAt(Sublevel - 1);
                FixedPointNumber rate = (proto.ProductionCurve.GetCurveValueAt(Sublevel - 1) + GetNaturalStarBonus(NaturalStarBoosts.Production));

                // Divides the rate by Sixty * Sixty (3600) and then divides the capacity by that,
                // which equals cap * 3600 / rate. For example, capacity 100 and rate 360 give 100
                // / 0.1 = 1000.
                return cap / (rate / (FixedPointNumber.Sixty * FixedPointNumber.Sixty));
            }
        }

        #endregion

        #region Save/Load
        /// <summary>
        /// This order is what Load reads for version 4: version, card ref, associated ref, stars,
        /// sub-level.
        /// </summary>
        public void Save(BinaryWriter writer)
        {
            writer.Write(cVersion);
            writer.WriteProtoRef(mCardProto);
            writer.WriteProtoRef(mAssociatedProto);
            writer.WritePositiveInt32(mStars);
            writer.WritePositiveInt32(mSublevel);
        }

        public void Load(BinaryReader reader)
        {
            ushort version = reader.ReadVersion(cVersion);

            // Every supported version starts with the two proto refs.
            if (version >= 1)
            {
                reader.ReadProtoRef(out mCardProto);
                reader.ReadProtoRef(out mAssociatedProto);
            }

            // Version 1 used 7-bit encoded integers and carried extra values. Those values are
            // read and discarded so the stream stays aligned.
            if (version == 1)
            {
                mStars = (byte)reader.Read7BitEncodedUInt32();
                reader.Read7BitEncodedUInt32(); // Was star experience

                mSublevel = (byte)reader.Read7BitEncodedUInt32();

                reader.Read7BitEncodedInt32(); // Was skill1; number of kills
                reader.Read7BitEncodedInt32(); // Was skill2; number of respawns
                reader.Read7BitEncodedInt32(); // Was skill3
                reader.Read7BitEncodedInt32(); // Was skill4
            }

            // Versions 2 and up share this layout. The extra discarded fields after stars and
            // after sub-level exist only in version 2 (below 3).
            if(version >= 2)
            {
                mStars = (byte)reader.ReadPositiveInt32();
                if(version < 3)
                    reader.ReadPositiveInt32(); // Was star experience

                mSublevel = (byte)reader.ReadPositiveInt32();

                if (version < 3)
                {
                    reader.ReadPositiveInt32(); // Was skill1; number of kills
                    reader.ReadPositiveInt32(); // Was skill2; number of respawns
                    reader.ReadPositiveInt32(); // Was skill3
                    reader.ReadPositiveInt32(); // Was skill4
                    reader.ReadPositiveInt32(); // Was exp
                    reader.ReadPositiveInt32(); // Was expToNextLevel
                }
            }

            // Records up to version 3 may hold a sub-level above what the current data allows, so
            // it is clamped down. For example, a stored 12 with a max of 10 becomes 10. This runs
            // after the protos are read, because GetMaxSubLevel depends on them.
            if(version <= 3)
            {
                int maxSubLevel = GetMaxSubLevel();
                if (maxSubLevel < Sublevel)
                    Sublevel = maxSubLevel;
            }
        }

        /// <summary>
        /// All null references hash to 0. Otherwise the same four fields that == compares are
        /// combined with the 17/29 scheme, so equal values hash alike. A non-null hash of 0 only
        /// triggers a debug assert.
        /// </summary>
        public override int GetHashCode()
        {
            if (IsNull)
                return 0;

            int hash = 17;

            hash = hash * 29 + mCardProto.GetHashCode();
            hash = hash * 29 + mAssociatedProto.GetHashCode();
            hash = hash * 29 + mStars.GetHashCode();
            hash = hash * 29 + mSublevel.GetHashCode();

            if (hash == 0)
                BFDebug.Assert("Non-null RuntimeCardReference calculated hash==0: {0}", this);

            return hash;
        }
        #endregion

        #region Comparison
        /// <summary>
        /// Equality compares both proto references and both bytes. It does not consult IsNull, so
        /// two null references with different stars are unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is RuntimeCardReference && this == (RuntimeCardReference)obj;
        }

        public bool Equals(RuntimeCardReference other)
        {
            return this == other;
        }

        /// <summary>
        /// Null references sort before non-null ones. Non-null references are ordered by card Id,
        /// then associated proto Id, then stars, then sub-level.
        /// </summary>
        public int CompareTo(RuntimeCardReference other)
        {
            bool isNull = IsNull;
            bool otherIsNull = other.IsNull;
            if (isNull)
            {
                if (otherIsNull)
                    return 0;
                else
                    return -1;
            }
            else if (otherIsNull)
            {
                if (isNull)
                    return 0;
                else
                    return +1;
            }

            if (mCardProto != other.mCardProto)
                return mCardProto.Id.CompareTo(other.mCardProto.Id);
            else if (mAssociatedProto != other.mAssociatedProto)
                return mAssociatedProto.Id.CompareTo(other.mAssociatedProto.Id);
            else if (mStars != other.mStars)
                return mStars - other.mStars;
            else if (mSublevel != other.mSublevel)
                return mSublevel - other.mSublevel;
            else
                return 0;
        }
        #endregion

        #region Operators
        public static bool operator ==(RuntimeCardReference lhs, RuntimeCardReference rhs)
        {
            return lhs.mCardProto == rhs.mCardProto &&
                    lhs.mAssociatedProto == rhs.mAssociatedProto &&
                    lhs.mStars == rhs.mStars &&
                    lhs.mSublevel == rhs.mSublevel;
        }
        public static bool operator !=(RuntimeCardReference lhs, RuntimeCardReference rhs)
        {
            return !(lhs == rhs);
        }
        #endregion

        #region Comparer Implementation
        /// <summary>
        /// A single shared instance serves as both the ordering comparer and the equality comparer
        /// for sorted or hashed collections. Each method forwards to the struct's own CompareTo,
        /// Equals or GetHashCode.
        /// </summary>
        public sealed class ComparerImpl : IComparer<RuntimeCardReference>, IEqualityComparer<RuntimeCardReference>
        {
            public static readonly ComparerImpl sInstance = new ComparerImpl();

            public int Compare(RuntimeCardReference x, RuntimeCardReference y)
            {
                return x.CompareTo(y);
            }

            public bool Equals(RuntimeCardReference x, RuntimeCardReference y)
            {
                return x.Equals(y);
            }

            public int GetHashCode(RuntimeCardReference obj)
            {
                return obj.GetHashCode();
            }
        }

        public static ComparerImpl Comparer { get { return ComparerImpl.sInstance; } }
        #endregion
    
    }
}
