/*
 * Describes a parameter modification effect: which parameter changes, how its value is read, and
 * an optional list of unit ids that decides which prototypes it applies to. Save and Load handle
 * the same fields in the same order after the base data. The filter list is in the stream only
 * behind its flag, and the time-span value only when the parameter's type is TimeSpan.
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
    ///   Ability sub-type that will perform paramater mod for all game object matching certain criteria
    /// </summary>
    public sealed class ProtoAbilityParameterModEffect : ProtoAbilityEffect {

        #region Fields

        /// <summary>
        ///   Parameter that is being modified
        /// </summary>
        public ProtoAbilityEffectParameter Parameter = ProtoAbilityEffectParameter.cMaxCount;

        /// <summary>
        ///   Specifies relativity for the parameter mod
        /// </summary>
        public EffectRelativityType Relativity;

        /// <summary>
        /// Specific items above do not apply, simply Flip between good/bad/persona
        /// </summary>
        public bool Invert = false;

        public FixedPointNumber ValueAsFloat {
            get {
                return Amount;
            }
        }

        private TimeSpan mValueAsTimeSpan = TimeSpan.Zero;

        public TimeSpan ValueAsTimeSpan {
            get {
                return mValueAsTimeSpan;
            }
        }

        /// <summary>
        /// Falls back to int.MinValue when the base data carries no amount, so callers can tell an
        /// unset value from a real zero.
        /// </summary>
        public int ValueAsInt {
            get {
                return HasAmount ? Amount.ToInt() : int.MinValue;
            }
        }

        /// <summary>
        /// False both when no amount is set and when the amount is zero.
        /// </summary>
        public bool ValueAsBoolean {
            get {
                return HasAmount && !Amount.IsZero;
            }
        }

        /// <summary>
        /// Optional unit ID list to filter on.  When non-null, these is used in addition
        /// to the default Tags and RelationTypes (which can be empty to exclude all other filters)
        /// </summary>
        public List<ProtoId> FilterUnitList = null;
        /// <summary>
        /// Defaults to false, so a list set without this flag acts as an exclusion list.
        /// </summary>
        public bool FilterUnitListIsInclusion = false;

        public bool HasFilterUnitList {
            get {
                return (FilterUnitList != null);
            }
        }

        public bool FilterUnitListIsExclusion {
            get {
                return !FilterUnitListIsInclusion;
            }
        }

        #endregion Fields

        #region Methods

        public override void Save(BinaryWriter writer) {
            base.Save(writer);

            writer.Write7BitEncodedUInt32((uint)Parameter);
            writer.Write7BitEncodedUInt32((uint)Relativity);
            writer.Write(Invert);
            // The presence flag comes first so Load knows whether the list and its inclusion flag
            // follow; nothing is written for them when the list is null.
            writer.Write(HasFilterUnitList);
            if ( HasFilterUnitList ) {
                writer.WriteList(FilterUnitList);
                writer.Write(FilterUnitListIsInclusion);
            }

            // Only a TimeSpan-typed parameter stores its value here; other types rely on the base
            // Amount.
            switch (UtilityExtensions.GetParameterType(Parameter)) {
                case ProtoAbilityEffectParameterType.TimeSpan:
                    writer.Write(mValueAsTimeSpan);
                    break;
            }
        }

        public override void Load(BinaryReader reader) {
            base.Load(reader);

            Parameter = (ProtoAbilityEffectParameter)reader.Read7BitEncodedUInt32();
            Relativity = (EffectRelativityType)reader.Read7BitEncodedUInt32();
            Invert = reader.ReadBoolean();
            // When the flag is false the list is left untouched, which on a new instance means
            // null and so no filtering.
            bool hasFilterUnitList = reader.ReadBoolean();
            if ( hasFilterUnitList ) {
                FilterUnitList = reader.ReadList<ProtoId>(FilterUnitList);
                FilterUnitListIsInclusion = reader.ReadBoolean();
            }
            
            switch (UtilityExtensions.GetParameterType(Parameter)) {
                case ProtoAbilityEffectParameterType.TimeSpan:
                    // A non-TimeSpan parameter skips this read, leaving mValueAsTimeSpan at its
                    // prior value, Zero on a new instance.
                    mValueAsTimeSpan = reader.ReadTimeSpan();
                    break;
            }
        }

        public override RTSBaseEffect CreateRuntimeEffect(RTSAbility owner) {
            return new AbilityParameterModEffect(owner, this);
        }
        
        /// <summary>
        /// Example: with FilterUnitList {A} and inclusion false, unit A fails and unit B passes;
        /// with inclusion true the results swap. A null unit always fails, and any non-null unit
        /// passes when no list is set.
        /// </summary>
        public bool UnitPassesFilter(ProtoUnit unit) {
            if ( unit == null ) return false;
            if ( !HasFilterUnitList ) return true;

            bool contained = AotSafe.Contains(FilterUnitList, unit.Id, ProtoId.Comparer);
            if ( FilterUnitListIsInclusion ) return contained;
            return !contained;
        }
        #endregion Methods
    }
}
