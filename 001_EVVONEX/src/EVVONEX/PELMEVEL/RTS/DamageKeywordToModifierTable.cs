/*
 * Holds an additive modifier for each damage keyword, plus a 32-bit mask marking which keywords
 * currently have a nonzero value, and sums the modifiers for the keywords a target carries.
 * Read-only tables, such as the shared Null instance, are never changed; AdjustKeyword and Merge
 * return a modified copy of them instead. Writable tables are modified in place, so callers must
 * keep whichever table is returned. Save and Load store the mask, and store the modifier array
 * only when a bit is set.
 */
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class DamageKeywordToModifierTable : IStreamSerializable
    {
        static private DamageKeywordToModifierTable gNull;
        public bool IsReadOnly;
        private FixedPointNumber[] mKeywordModifiers;
        private BitVector32 mKeywordsModified = default(BitVector32);

        public DamageKeywordToModifierTable() { }

        /// <summary>
        /// The copy is writable whatever the source is, and it gets its own array only when the
        /// source has a nonzero modifier.
        /// </summary>
        public DamageKeywordToModifierTable(DamageKeywordToModifierTable src)
        {
            mKeywordsModified = src.mKeywordsModified;
            if(src.HasModifiers)
            {
                mKeywordModifiers = new FixedPointNumber[src.mKeywordModifiers.Length];
                System.Array.Copy(src.mKeywordModifiers, mKeywordModifiers, mKeywordModifiers.Length);
            }
        }

        public static DamageKeywordToModifierTable Null
        {
            // Created lazily as a single read-only empty table; IsNull tests for this exact
            // instance.
            get
            {
                if (gNull == null)
                    gNull = new DamageKeywordToModifierTable() { IsReadOnly = true };
                return gNull;
            }
        }

        public bool IsNull { get { return object.ReferenceEquals(this, gNull); } }

        public bool HasModifiers { get { return mKeywordsModified.IsNotZero; } }

        private void InitializeModifiers()
        {
            if (mKeywordModifiers != null)
                return;

            IList<ProtoBase> types = RTSData.LoadedData.GetProtoInstances<ProtoDamageKeyword>();
            // One slot for each loaded ProtoDamageKeyword. The array is created once, on the first
            // adjustment.
            mKeywordModifiers = new FixedPointNumber[types.Count];
        }

        private bool AdjustKeywordInternal(int keywordIndex, FixedPointNumber fraction)
        {
            // Indexes beyond 31 cannot be marked in the 32-bit mask, and a zero fraction would
            // change nothing.
            if(keywordIndex < 0 || keywordIndex >= 32 || fraction.IsZero) return false;

            if(IsReadOnly)
            {
                BFDebug.Assert("!IsReadOnly");
                return false;
            }

            InitializeModifiers();
            FixedPointNumber result = mKeywordModifiers[keywordIndex] = mKeywordModifiers[keywordIndex] + fraction;
            // The bit tracks whether the running sum is nonzero. Adding 0.25 and later -0.25 to
            // one keyword clears its bit again and leaves a zero in the array.
            mKeywordsModified[keywordIndex] = !result.IsZero;
            return true;
        }

        public DamageKeywordToModifierTable AdjustKeyword(int keywordIndex, FixedPointNumber fraction)
        {
            // Returns this table when nothing changes, otherwise the table that holds the change.
            if (keywordIndex < 0 || keywordIndex >= 32 || fraction.IsZero) return this;

            var instance = this;
            if (instance.IsReadOnly)
            {
                instance = new DamageKeywordToModifierTable(instance);
            }
            instance.AdjustKeywordInternal(keywordIndex, fraction);
            return instance;
        }

        public DamageKeywordToModifierTable Merge(DamageKeywordToModifierTable other)
        {
            if (!other.HasModifiers)
                return this;

            // Merging into the Null table yields a writable copy of the other table and leaves the
            // shared instance untouched.
            if (IsNull)
                return new DamageKeywordToModifierTable(other);

            var instance = this;
            if (instance.IsReadOnly)
            {
                instance = new DamageKeywordToModifierTable(instance);
            }

            // Each of the other table's modifiers is added to this one. Keyword 2 at 0.1 merged
            // with keyword 2 at 0.2 and keyword 5 at -0.3 gives 0.3 and -0.3.
            foreach (var keywordBitIdx in other.mKeywordsModified.SetBitIndices)
            {
                FixedPointNumber fraction = other.mKeywordModifiers[keywordBitIdx];
                instance.AdjustKeywordInternal(keywordBitIdx, fraction);
            }
            return instance;
        }

        public FixedPointNumber GetDamageModifier(BitVector32 targetKeywords)
        {
            FixedPointNumber result = FixedPointNumber.Zero;

            if (mKeywordsModified.IsAllClear)
                return result;
            
            // Only keywords that the target has and this table modifies contribute. With target
            // keywords 1 and 4 and modifiers on 4 (0.5) and 7 (0.2), the result is 0.5.
            BitVector32 interestingKeywords = targetKeywords.And(mKeywordsModified);

            if (interestingKeywords.IsAllClear)
                return result;

            foreach (int idx in interestingKeywords.SetBitIndices)
            {
                FixedPointNumber mod = mKeywordModifiers[idx];
                result += mod;
            }
            return result;
        }

        public void Save(BinaryWriter writer)
        {
            writer.Write<BitVector32>(mKeywordsModified);
            // The array is written only when a bit is set, so Load reads it under the same test on
            // the restored mask.
            if (HasModifiers)
            {
                writer.WriteList(mKeywordModifiers);
            }
        }

        public void Load(BinaryReader reader)
        {
            mKeywordsModified = reader.Read<BitVector32>();
            if (HasModifiers)
            {
                mKeywordModifiers = reader.ReadArray<FixedPointNumber>();
            }
        }


        internal void PopulateUserInterfaceData(DamageMatrixUserInterfaceData data)
        {
            if (mKeywordsModified.IsAllClear)
                return;

            // Only keywords with a set bit are visited, and zero values are left out of the
            // display data.
            foreach (ProtoDamageKeyword keyword in HelperExtensions.GetProtosEnumerator<ProtoDamageKeyword>(mKeywordsModified))
            {
                int idx = keyword.Id.Index;
                var modifier = mKeywordModifiers[idx];
                if (modifier.IsZero) continue;
                data.OutputKeywordModifiers.Add(keyword, modifier);
            }
        }
    }
}
