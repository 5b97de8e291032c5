using EVVONEX.Core.Collections;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// A proto whose damage depends on damage types (units, spells): the bits are the indices of
    /// the damage types it references, so a card's damage output table is built only for them.
    /// </summary>
    public interface IReferenceDamageTypes
    {
        BitVector32 DamageTypesReferenced { get; }
    }
}
