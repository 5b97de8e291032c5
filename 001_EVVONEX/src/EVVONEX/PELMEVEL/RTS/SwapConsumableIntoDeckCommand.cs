using System.Collections.Generic;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Puts a consumable card (CardIdx, a card inventory index) into consumable slot Slot of the
    /// deck, replacing the consumable there.
    /// The changed deck must pass the checks of SetDeckCommand.
    /// </summary>
    public sealed class SwapConsumableIntoDeckCommand : PutCardInDeckCommand
    {
        public SwapConsumableIntoDeckCommand()
        {
        }

        protected override bool ChangeDeck(RTSBuilderSim builderSim, List<int> deck, int firstConsumableSlot, int slotCount, List<string> errors)
        {
            return PutCard(builderSim, deck, CardIdx, true, Slot, firstConsumableSlot, slotCount, errors);
        }
    }
}
