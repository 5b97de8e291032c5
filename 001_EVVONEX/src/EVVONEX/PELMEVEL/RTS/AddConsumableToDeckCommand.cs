using System.Collections.Generic;
using System.IO;

using EVVONEX.Core;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Adds a consumable card (CardIdx, a card inventory index) to the first empty consumable
    /// slot of the deck.
    /// The changed deck must pass the checks of SetDeckCommand.
    /// </summary>
    public sealed class AddConsumableToDeckCommand : DeckChangeCommand
    {
        public int CardIdx = -1;

        public AddConsumableToDeckCommand()
        {
        }

        protected override bool ChangeDeck(RTSBuilderSim builderSim, List<int> deck, int firstConsumableSlot, int slotCount, List<string> errors)
        {
            if (!TakeCard(builderSim, deck, CardIdx, true, errors))
            {
                return false;
            }
            int slot = deck.IndexOf(-1, firstConsumableSlot);
            if (slot < 0 || slot >= slotCount)
            {
                errors.ConditionallyAdd("No empty consumable slot.", true);
                return false;
            }
            deck[slot] = CardIdx;
            return true;
        }

        protected override void SaveFields(BinaryWriter writer)
        {
            writer.Write7BitEncodedInt32(CardIdx);
        }

        protected override void LoadFields(BinaryReader reader)
        {
            CardIdx = reader.Read7BitEncodedInt32();
        }
    }
}
