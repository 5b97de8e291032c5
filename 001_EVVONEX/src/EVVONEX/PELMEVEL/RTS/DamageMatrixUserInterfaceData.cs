/*
 * Gathers display data for damage. SetupOutput clears the outgoing damage types and keyword
 * modifiers and has a DamageOutputTable refill them. SetupInput does the same for immunities and
 * resistances from a DamageTypeToModifierTable. A null source leaves the cleared collections
 * empty.
 */
using System.Collections.Generic;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class DamageMatrixUserInterfaceData
    {
        public List<ProtoDamageType> OutputTypes = new List<ProtoDamageType>();
        public Dictionary<ProtoDamageKeyword, FixedPointNumber> OutputKeywordModifiers = new Dictionary<ProtoDamageKeyword, FixedPointNumber>();
        public List<ProtoDamageType> InputTypeImmunities = new List<ProtoDamageType>();
        public Dictionary<ProtoDamageType, FixedPointNumber> InputTypeResistances = new Dictionary<ProtoDamageType, FixedPointNumber>();

        public void SetupOutput(DamageOutputTable srcTable)
        {
            OutputTypes.Clear();
            OutputKeywordModifiers.Clear();

            // Clearing happens before the null check, so results from an earlier call never
            // survive.
            if (srcTable == null)
                return;

            srcTable.PopulateUserInterfaceData(this);
        }

        public void SetupInput(DamageTypeToModifierTable srcTable)
        {
            InputTypeImmunities.Clear();
            InputTypeResistances.Clear();

            if (srcTable == null)
                return;

            srcTable.PopulateUserInterfaceData(this);
        }

    }
}
