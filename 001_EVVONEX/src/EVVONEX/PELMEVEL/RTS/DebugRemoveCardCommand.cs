using EVVONEX.Core;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Removes an RTSCard from the simulation
    /// </summary>
    public sealed class DebugRemoveCardCommand : UserCommand
    {
        const ushort cVersion = 1;

        /// <summary>
        /// The ID of the CardInstance to destroy
        /// </summary>
        public int CardId = -1;
        public RTSCardManager.DeleteMode Mode;

        /// <summary>
        /// Default constructor only exists for deserialization
        /// </summary>
        public DebugRemoveCardCommand() : base() { }

        /// <summary>
        /// We really only need this constructor
        /// </summary>
        /// <param name="cardId">The ID of the CardInstance to destroy</param>
        public DebugRemoveCardCommand(int cardId)
        {
            CardId = cardId;
            Mode = RTSCardManager.DeleteMode.Destroy;
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            bool retval = true;

            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");
                retval = false;
            }

            return retval;
        }

        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("Incorrect simulation type.");
                return;
            }

            if (builderSim.Army.BattleDeck.Contains(CardId))
            {
                builderSim.Army.BattleDeck.Remove(CardId);
                builderSim.Army.BattleDeck.Add(-1);
            }

            //use the card manager to remove the card instance
            builderSim.CardManager.DeleteCardInstance(CardId, Mode);
            RTSBuilderEvents.SimEventCodexChanged(builderSim);
        }

        public override void Save(Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write(CardId);
            writer.Write((int)Mode);
        }

        public override void Load(Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                CardId = reader.ReadInt32();
                Mode = (RTSCardManager.DeleteMode)reader.ReadInt32();
            }
        }
    }
}
