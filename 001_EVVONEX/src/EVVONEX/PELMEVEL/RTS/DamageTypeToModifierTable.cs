using System.Collections.Generic;
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using FixedPointNumber = EVVONEX.Core.Math.FixedPointNumber;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Per-unit table of damage-type resistances in [0,1] and immunities, indexed by damage type
    /// index; indices at or above 32 are ignored because the flags are 32-bit vectors.
    /// </summary>
    public sealed class DamageTypeToModifierTable
    {
        /// <summary>
        /// Lazy allocation of since not all heroes/units will use this feature.
        /// </summary>
        FixedPointNumber[] mTypeModifiers;
        /// <summary>
        /// Bit flags indicating a damage type I'm immune to
        /// </summary>
        BitVector32 mTypeImmunities;
        /// <summary>
        /// Bit flags indicating a damage type that has been modified
        /// </summary>
        BitVector32 mTypesModified;
        /// <summary>
        /// Initializes this resistance table.
        /// </summary>
        public DamageTypeToModifierTable()
        {
        }

        /// <summary>
        /// Allocates any that are allocated lazily.
        /// </summary>
        void InitializeModifiers()
        {
            // Already allocated; keeps earlier adjustments rather than resetting them.
            if (mTypeModifiers != null)
                return;
            IList<ProtoBase> dmgTypes = RTSData.LoadedData.GetProtoInstances<ProtoDamageType>();
            // Sized from the loaded damage types, so it assumes no type index passed in (under 32)
            // is beyond that count.
            mTypeModifiers = new FixedPointNumber[dmgTypes.Count];
        }

        /// <summary>
        /// Might return false noting that no changes were made due to parameter validation.
        /// </summary>
        bool AdjustTypeInternal(int typeIndex, FixedPointNumber fraction)
        {
            // Zero fractions are rejected before allocating, so a table that only ever receives
            // zeros never allocates the array.
            if (typeIndex < 0 || typeIndex >= 32 || fraction.IsZero)
                return false;
            InitializeModifiers();
            // Adjustments accumulate and are clamped to [0,1]; for example 0.3 + 0.5 + 0.4 gives
            // 1, and a later -0.2 then gives 0.8, not 1.0.
            var fullValue = mTypeModifiers[typeIndex] + fraction;
            if (fullValue.IsNegative)
                fullValue = FixedPointNumber.Zero;
            if (fullValue > FixedPointNumber.One)
                fullValue = FixedPointNumber.One;
            mTypeModifiers[typeIndex] = fullValue;
            // The modified bit tracks a non-zero stored value, so a type brought back to zero
            // drops out of the resistance lookup.
            mTypesModified[typeIndex] = !fullValue.IsZero;
            return true;
        }

        /// <summary>
        /// Adjusts the value for the given resistance type. Input should range from (-x, x] where x is the max damage.
        /// Positive values mean damage is added, negative values mean damage is reduced.
        /// Value is clamped between the allowed range (immune .. max damage)
        /// </summary>
        public DamageTypeToModifierTable AdjustType(int typeIndex, FixedPointNumber fraction)
        {
            // Same validation as AdjustTypeInternal, repeated so a no-op returns without touching
            // the table.
            if (typeIndex < 0 || typeIndex >= 32 || fraction.IsZero)
                return this;
            // This type is a class, so the copy is a reference and the adjustment lands on this
            // same instance.
            var t = this;        // This will cause a new copy if struct/not a field on a class.
            t.AdjustTypeInternal(typeIndex, fraction);
            return t;
        }

        /// <summary>
        /// Set the type as an immunity (i.e. 100% resistance).
        /// </summary>
        public DamageTypeToModifierTable AddImmunity(int typeIndex)
        {
            if (typeIndex < 0 || typeIndex >= 32)
                return this;
            // As a class, t refers to this instance, so the immunity is set on this table.
            var t = this;        // This will cause a new copy if struct/not a field on a class.
            t.mTypeImmunities[typeIndex] = true;
            return t;
        }

        /// <summary>
        /// Determines if an incoming damage type is immune to any of the true (i.e. "immunity") bits in mTypeImmunities.
        /// </summary>
        public bool IsImmune(BitVector32 incomingDamageTypes)
        {
            // Early out for no immunities at all. This is a fairly common case.
            if (mTypeImmunities.IsAllClear)
                return false;

            // When 0 now longer need to calculate the modification.
            if (mTypeImmunities.And(incomingDamageTypes).IsNotZero)
                return true;

            return false;
        }

        /// <summary>
        /// Determines the greatest damage resistance percentage from the damage types where it has "true" bits.
        /// 0 = no immunity, 1 = immune to all, x.xx = some resistance applied
        /// Return value range: [0,1]
        /// </summary>
        public FixedPointNumber GetGreatestDamageResistance(BitVector32 incomingDamageTypes)
        {
            // This is the return value at the end of this method.
            var greatestResistance = FixedPointNumber.Zero;

            // Also handles case where no resistance modifications were made.
            if (IsImmune(incomingDamageTypes))
                return FixedPointNumber.One;

            // Handles case where no resistance modifications were made to incomingDamageTypes.
            if (mTypesModified.IsAllClear)
                return greatestResistance;

            // Similar to the immunities, we'll include damage types in our loop that have been modified at all.
            BitVector32 typesToCheck = incomingDamageTypes.And(mTypesModified);
            // None of the incoming types has a resistance, so the result is zero resistance.
            if (typesToCheck.IsAllClear)
                return greatestResistance;

            // The strongest single resistance wins rather than a sum; for example resistances 0.25
            // and 0.6 against a two-type hit give 0.6.
            var resistanceTotal = FixedPointNumber.Zero;
            foreach (var i in typesToCheck.SetBitIndices)
            {
                var resist = mTypeModifiers[i];
                resistanceTotal = FixedPointNumber.Max(resistanceTotal, resist);
            }
            return resistanceTotal;
        }

        /// <summary>
        /// Immunities are always listed; resistances only for types with a non-zero stored value.
        /// </summary>
        internal void PopulateUserInterfaceData( DamageMatrixUserInterfaceData data )
        {
            foreach ( ProtoDamageType dt in mTypeImmunities.GetProtosEnumerator<ProtoDamageType>() )
                data.InputTypeImmunities.Add( dt );
            // Skipping here also avoids touching mTypeModifiers, which stays null until the first
            // real adjustment.
            if ( mTypesModified.IsAllClear )
                return;
            foreach ( ProtoDamageType dt in mTypesModified.GetProtosEnumerator<ProtoDamageType>() )
            {
                int i = dt.Id.Index;
                FixedPointNumber resist = mTypeModifiers[i];
                if ( resist.IsZero )
                    continue;
                data.InputTypeResistances.Add( dt, resist );
            }
        }
    }
}
