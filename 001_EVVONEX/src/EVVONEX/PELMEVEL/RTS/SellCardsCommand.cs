/*
 * Checks and carries out the sale of several inventory cards, found by index in the builder's card
 * manager. RequirementsMet checks every listed index against the builder sim, and Execute then
 * sells each card in list order through CardManager.SellCard without checking again. Save and Load
 * write and read the base command fields first, then this command's version, then the index list.
 */
using System.Collections.Generic;
using System.IO;

using EVVONEX.Core;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Sells cards of the inventory (card inventory indices). Each card pays its SellValue in
    /// the card sell resource (RTSCardManager.SellCard). Cards that cannot be sold, that are
    /// placed as a building or that are in the deck stop the whole sale.
    /// </summary>
    public sealed class SellCardsCommand : UserCommand
    {
        private const ushort cVersion = 1;

        private List<int> mCardIds = new List<int>();

        public SellCardsCommand()
        {
        }

        /// <summary>
        /// The indices are copied, so the caller may clear its list afterwards.
        /// </summary>
        public SellCardsCommand(List<int> cardIds)
        {
            mCardIds = new List<int>(cardIds);
        }

        /// <summary>
        /// Any sim that is not an RTSBuilderSim, or an empty index list, fails at once.
        /// </summary>
        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.", true);
                return false;
            }
            if (mCardIds.Count == 0)
            {
                errors.ConditionallyAdd("No cards to sell.", true);
                return false;
            }

            bool success = true;
            // Apart from an unknown index, which returns at once because the card's proto and
            // placement cannot be checked without its instance, every failed check only clears
            // success, so all the reasons for every card are collected in errors.
            for (int i = 0; i < mCardIds.Count; ++i)
            {
                int idx = mCardIds[i];
                RTSCardInstanceData card = builderSim.CardManager.GetInstance(idx);
                if (card == null)
                {
                    errors.ConditionallyAdd("Invalid card id.", true);
                    return false;
                }
                // IndexOf returns the first position of the index, so only later copies are
                // flagged: for [5, 7, 5] the check passes at i = 0 but fails at i = 2, since
                // IndexOf(5) is 0.
                if (mCardIds.IndexOf(idx) != i)
                {
                    errors.ConditionallyAdd("Card listed more than once.", true);
                    success = false;
                }
                if (!card.Proto.CanSell)
                {
                    errors.ConditionallyAdd("Card cannot be sold.", true);
                    success = false;
                }
                if (!builderSim.CardManager.CanDeleteCardInstance(idx))
                {
                    errors.ConditionallyAdd(SetDeckCommand.cErrorCardSocketedInBuilding, true);
                    success = false;
                }
                if (builderSim.Army.BattleDeck.Contains(idx))
                {
                    errors.ConditionallyAdd("Card is in the deck.", true);
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// Execute relies on RequirementsMet having passed.
        /// </summary>
        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");
                return;
            }

            foreach (int idx in mCardIds)
            {
                builderSim.CardManager.SellCard(idx);
            }
        }

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            // Load reads in this same order: the base fields, then the version, then the list.
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.WriteList(mCardIds);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            // The list is read only if the stored version is 1 or higher.
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                mCardIds = reader.ReadList(mCardIds);
            }
        }
    }
}
