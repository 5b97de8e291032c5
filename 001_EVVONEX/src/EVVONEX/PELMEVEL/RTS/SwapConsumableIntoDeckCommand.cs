using System.Collections.Generic;
using System.IO;

using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Puts a consumable card (CardIdx, a card inventory index) into consumable slot Slot of the
    /// deck, replacing the consumable there.
    /// The changed deck must pass the checks of SetDeckCommand.
    /// </summary>
    public sealed class SwapConsumableIntoDeckCommand : DeckChangeCommand
    {
        public int CardIdx = -1;
        public int Slot = -1;

        public SwapConsumableIntoDeckCommand()
        {
        }

        public SwapConsumableIntoDeckCommand(int cardIdx, int slot)
        {
            CardIdx = cardIdx;
            Slot = slot;
        }

        protected override bool ChangeDeck(RTSBuilderSim builderSim, List<int> deck, int firstConsumableSlot, int slotCount, List<string> errors)
        {
            return PutCard(builderSim, deck, CardIdx, true, Slot, firstConsumableSlot, slotCount, errors);
        }

        protected override void SaveFields(BinaryWriter writer)
        {
            writer.Write7BitEncodedInt32(CardIdx);
            writer.Write7BitEncodedInt32(Slot);
        }

        protected override void LoadFields(BinaryReader reader)
        {
            CardIdx = reader.Read7BitEncodedInt32();
            Slot = reader.Read7BitEncodedInt32();
        }
    }
}
