/*
 * Accumulates the damage types a source deals as a bit mask and merges each new type's keyword
 * modifier table into one combined table. It then answers how much the combined modifiers add
 * against a target's keywords. Adjustments and later merges go through
 * DamageKeywordToModifierTable's copy-on-write methods, and the field always takes the table they
 * return.
 */
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class DamageOutputTable
    {
        private DamageKeywordToModifierTable mDamageTable;
        private BitVector32 mDamageTypes = default(BitVector32);


        public DamageOutputTable()
        {

        }


        public BitVector32 DamageTypes { get { return mDamageTypes; } }
        
        public void AddDamageType(ProtoDamageType dmgType)
        {
            if (dmgType == null) return;

            int typeBitIdx = dmgType.TypeBitIndex;
            // A type already in the mask is ignored, so its table is merged only once.
            if (mDamageTypes[typeBitIdx])
                return;

            mDamageTypes[typeBitIdx] = true;
            AddDamageTable(dmgType.DamageTable);
        }

        private void AddDamageTable(ProtoDamageTable table)
        {
            if (table == null) return;
            AddDamageTable(table.Damages);
        }

        private void AddDamageTable(DamageKeywordToModifierTable table)
        {
            if (table == null) return;
            if (mDamageTable == null)
            {
                // The first table is stored by reference. A later merge or adjustment changes it
                // in place unless it is read-only, in which case a copy replaces it.
                this.mDamageTable = table;
                return;
            }
            this.mDamageTable = mDamageTable.Merge(table);
        }

        public void AdjustKeywordModifier(ProtoDamageKeyword keyword, FixedPointNumber adjustmentFraction)
        {
            if (keyword == null) return;
            // A fresh writable table is created so an adjustment can be recorded before any damage
            // type is added.
            if(mDamageTable == null)
            {
                mDamageTable = new DamageKeywordToModifierTable();
            }
            this.mDamageTable = mDamageTable.AdjustKeyword(keyword.KeywordBitIndex, adjustmentFraction);
        }

        public FixedPointNumber GetDamageModifier(BitVector32 targetKeywords)
        {
            // With no types or adjustments yet, there is no modifier.
            if (mDamageTable == null)
                return FixedPointNumber.Zero;

            return this.mDamageTable.GetDamageModifier(targetKeywords);
        }


        internal void PopulateUserInterfaceData(DamageMatrixUserInterfaceData data)
        {
            foreach(ProtoDamageType dmgType in HelperExtensions.GetProtosEnumerator<ProtoDamageType>(DamageTypes))
            {
                data.OutputTypes.Add(dmgType);
            }

            if(mDamageTable != null)
            {
                mDamageTable.PopulateUserInterfaceData(data);
            }
        }
    }
}
