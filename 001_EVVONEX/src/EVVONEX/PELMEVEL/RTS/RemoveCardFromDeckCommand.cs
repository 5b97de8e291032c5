using System.Collections.Generic;
using System.IO;

using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Empties slot Slot of the deck (a battle or a consumable slot).
    /// The changed deck must pass the checks of SetDeckCommand.
    /// </summary>
    public sealed class RemoveCardFromDeckCommand : DeckChangeCommand
    {
        public int Slot = -1;

        public RemoveCardFromDeckCommand()
        {
        }

        protected override bool ChangeDeck(RTSBuilderSim builderSim, List<int> deck, int firstConsumableSlot, int slotCount, List<string> errors)
        {
            if (!CheckSlot(Slot, 0, slotCount, errors))
            {
                return false;
            }
            deck[Slot] = -1;
            return true;
        }

        protected override void SaveFields(BinaryWriter writer)
        {
            writer.Write7BitEncodedInt32(Slot);
        }

        protected override void LoadFields(BinaryReader reader)
        {
            Slot = reader.Read7BitEncodedInt32();
        }
    }
}
