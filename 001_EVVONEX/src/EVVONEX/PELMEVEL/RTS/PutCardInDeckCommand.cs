using System.Collections.Generic;
using System.IO;

using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Puts a battle card (CardIdx, a card inventory index) into battle slot Slot of the deck,
    /// replacing the card there. Slot 0 holds the god power.
    /// The changed deck must pass the checks of SetDeckCommand.
    /// SwapConsumableIntoDeckCommand is the same command for the consumable slots.
    /// </summary>
    public class PutCardInDeckCommand : DeckChangeCommand
    {
        public int CardIdx = -1;
        public int Slot = -1;

        public PutCardInDeckCommand()
        {
        }

        protected override bool ChangeDeck(RTSBuilderSim builderSim, List<int> deck, int firstConsumableSlot, int slotCount, List<string> errors)
        {
            return PutCard(builderSim, deck, CardIdx, false, Slot, 0, firstConsumableSlot, errors);
        }

        protected sealed override void SaveFields(BinaryWriter writer)
        {
            writer.Write7BitEncodedInt32(CardIdx);
            writer.Write7BitEncodedInt32(Slot);
        }

        protected sealed override void LoadFields(BinaryReader reader)
        {
            CardIdx = reader.Read7BitEncodedInt32();
            Slot = reader.Read7BitEncodedInt32();
        }
    }
}
