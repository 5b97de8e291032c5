using System.Collections.Generic;
using System.IO;

using EVVONEX.Core;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Base for the commands that change slots of the deck.
    /// The changed deck must pass the checks of SetDeckCommand.
    /// </summary>
    public abstract class DeckChangeCommand : UserCommand
    {
        private const ushort cVersion = 1;

        /// <summary>
        /// Changes deck (filled up with -1 to all its slots: the battle slots, then the consumable
        /// slots from firstConsumableSlot to slotCount), or returns false (with the reason in errors)
        /// when the command cannot change it.
        /// </summary>
        protected abstract bool ChangeDeck(RTSBuilderSim builderSim, List<int> deck, int firstConsumableSlot, int slotCount, List<string> errors);

        /// <summary>Writes the fields of the command.</summary>
        protected abstract void SaveFields(BinaryWriter writer);

        /// <summary>Reads the fields that SaveFields wrote.</summary>
        protected abstract void LoadFields(BinaryReader reader);

        /// <summary>
        /// The deck as it is after this command, or null (with the reason in errors) when the
        /// command cannot change it.
        /// </summary>
        private List<int> GetNewDeck(RTSBuilderSim builderSim, List<string> errors)
        {
            RTSArmy army = builderSim.Army;
            List<int> deck = new List<int>(army.BattleDeck);
            int slotCount = army.NumberOfCardsInDeck + army.NumberOfConsumableCardsInDeck;
            while (deck.Count < slotCount)
            {
                deck.Add(-1);
            }
            return ChangeDeck(builderSim, deck, army.NumberOfCardsInDeck, slotCount, errors) ? deck : null;
        }

        /// <summary>
        /// Checks that card cardIdx exists and is a consumable card or not (consumable), and empties
        /// the slot it has in the deck: a card already in the deck moves.
        /// </summary>
        protected static bool TakeCard(RTSBuilderSim builderSim, List<int> deck, int cardIdx, bool consumable, List<string> errors)
        {
            RTSCardInstanceData card = builderSim.CardManager.GetInstance(cardIdx);
            if (card == null)
            {
                errors.ConditionallyAdd("Invalid card id.", true);
                return false;
            }
            if (card.Proto.IsDisposable != consumable)
            {
                errors.ConditionallyAdd(consumable ? "Only consumable cards go in the consumable slots." : "Cannot put a consumable card in a battle slot.", true);
                return false;
            }
            int oldSlot = deck.IndexOf(cardIdx);
            if (oldSlot >= 0)
            {
                deck[oldSlot] = -1;
            }
            return true;
        }

        /// <summary>
        /// Puts card cardIdx (a consumable card or not) into slot, which must lie from firstSlot to
        /// endSlot, replacing the card there.
        /// </summary>
        protected static bool PutCard(RTSBuilderSim builderSim, List<int> deck, int cardIdx, bool consumable, int slot, int firstSlot, int endSlot, List<string> errors)
        {
            if (!CheckSlot(slot, firstSlot, endSlot, errors) || !TakeCard(builderSim, deck, cardIdx, consumable, errors))
            {
                return false;
            }
            deck[slot] = cardIdx;
            return true;
        }

        /// <summary>Whether slot lies from firstSlot to endSlot; else the reason goes in errors.</summary>
        protected static bool CheckSlot(int slot, int firstSlot, int endSlot, List<string> errors)
        {
            if (slot < firstSlot || slot >= endSlot)
            {
                errors.ConditionallyAdd("Invalid deck slot.", true);
                return false;
            }
            return true;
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
            SaveFields(writer);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                LoadFields(reader);
            }
        }
    }
}
