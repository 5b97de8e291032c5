/*
 * Debug command that gives the builder simulation one card of each building card proto that isn't
 * hidden. Execute scans every ProtoCard in the loaded data. For each one with tag bit 0 set whose
 * UX proto isn't marked hidden, it adds a card through the card manager. It has no payload, so
 * Save and Load handle only the version after the base data.
 */
using EVVONEX.Core;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Unlocks all building cards
    /// </summary>
    public sealed class DebugUnlockBuildingCardsCommand : UserCommand
    {
        const ushort cVersion = 1;

        /// <summary>
        /// Default constructor only exists for deserialization
        /// </summary>
        public DebugUnlockBuildingCardsCommand() : base() { }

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

            CheatStat.ForBuilder("UnlockTroops", null, 0).Log(builderSim);

            var cardProtos = ProtoData.RTSData.LoadedData.GetProtoInstances<ProtoData.ProtoCard>();
            for (int i = 0; i < cardProtos.Count; ++i)
            {
                var card = (ProtoData.ProtoCard)cardProtos[i];
                // Only tag bit 0 is tested here. The UX cast is direct, so a card whose UxId proto
                // isn't a ProtoCardUX throws.
                if (card.TagBits[0] && !((ProtoData.ProtoCardUX)card.UxId.Proto).mHidden)
                {
                    // Uses the same arguments as DebugAddCardCommand's one-argument constructor:
                    // level and sublevel -1, count 1. No check for an existing instance is made
                    // first.
                    builderSim.CardManager.AddCardInstance(cardProtos[i].Id, -1, -1, 1, false);
                }
            }
        }

        public override void Save(Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);
        }

        public override void Load(Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);

            // The version is read and discarded, because nothing follows it in the stream.
            reader.ReadVersion(cVersion);
        }
    }
}
