using System.Collections.Generic;
using System.IO;

using EVVONEX.Core;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Puts a battle card (CardIdx, a card inventory index) into battle slot Slot of the deck,
    /// replacing the card there. Slot 0 holds the god power.
    /// The changed deck must pass the checks of SetDeckCommand.
    /// </summary>
    public sealed class PutCardInDeckCommand : UserCommand
    {
        private const ushort cVersion = 1;

        public int CardIdx = -1;
        public int Slot = -1;

        public PutCardInDeckCommand()
        {
        }

        public PutCardInDeckCommand(int cardIdx, int slot)
        {
            CardIdx = cardIdx;
            Slot = slot;
        }

        /// <summary>
        /// The deck as it is after this command, or null (with the reason in errors) when the
        /// command cannot change it.
        /// </summary>
        private List<int> GetNewDeck(RTSBuilderSim builderSim, List<string> errors)
        {
            RTSArmy army = builderSim.Army;
            List<int> deck = new List<int>(army.BattleDeck);
            int firstConsumableSlot = army.NumberOfCardsInDeck;
            int slotCount = army.NumberOfCardsInDeck + army.NumberOfConsumableCardsInDeck;
            while (deck.Count < slotCount)
            {
                deck.Add(-1);
            }
            if (Slot < 0 || Slot >= firstConsumableSlot)
            {
                errors.ConditionallyAdd("Invalid deck slot.", true);
                return null;
            }
            RTSCardInstanceData card = builderSim.CardManager.GetInstance(CardIdx);
            if (card == null)
            {
                errors.ConditionallyAdd("Invalid card id.", true);
                return null;
            }
            if (card.Proto.IsDisposable != false)
            {
                errors.ConditionallyAdd("Cannot put a consumable card in a battle slot.", true);
                return null;
            }
            // A card already in the deck moves: its old slot is emptied.
            int oldSlot = deck.IndexOf(CardIdx);
            if (oldSlot >= 0)
            {
                deck[oldSlot] = -1;
            }
            deck[Slot] = CardIdx;
            return deck;
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.", true);
                return false;
            }

            List<int> deck = GetNewDeck(builderSim, errors);
            if (deck == null)
            {
                return false;
            }
            return new SetDeckCommand(deck).RequirementsMet(sim, errors);
        }

        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");
                return;
            }

            List<int> deck = GetNewDeck(builderSim, null);
            if (deck == null)
            {
                return;
            }
            builderSim.Army.BattleDeck = deck;
            builderSim.Army.AssignBattleAbilities(builderSim.CardManager);
        }

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write7BitEncodedInt32(CardIdx);
            writer.Write7BitEncodedInt32(Slot);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                CardIdx = reader.Read7BitEncodedInt32();
                Slot = reader.Read7BitEncodedInt32();
            }
        }
    }
}
