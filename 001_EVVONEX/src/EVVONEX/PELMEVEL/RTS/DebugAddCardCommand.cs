/*
 * Debug command that gives the builder simulation cards of one proto through its card manager, and
 * logs the action as a cheat first. A constructor sets the proto, level, sublevel and count, and
 * these are serialized after the base command data. Load must read them in the same order Save
 * writes them. Only an RTSBuilderSim passes RequirementsMet, and for any other type Execute
 * asserts and does nothing.
 */
using EVVONEX.Core;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Adds an RTSCard to the simulation
    /// </summary>
    public sealed class DebugAddCardCommand : UserCommand
    {
        /// <summary>
        /// Raise this when fields are appended to Save, and gate the matching reads in Load on the
        /// version found in the stream.
        /// </summary>
        const ushort cVersion = 2;

        /// <summary>
        /// The fully-qualified proto ID for the RTSCard to be created
        /// </summary>
        public ProtoData.ProtoId CardProtoId = ProtoData.ProtoId.Null;
        public int Sublevel;
        public int Level;
        public int Count;

        /// <summary>
        /// Default constructor only exists for deserialization
        /// </summary>
        public DebugAddCardCommand() : base() { }

        /// <summary>
        /// Shorthand for one card with level and sublevel both -1, which are the same values the
        /// unlock commands pass to AddCardInstance.
        /// </summary>
        public DebugAddCardCommand(ProtoData.ProtoId proto) :
            this(proto, -1, -1, 1)
        {

        }

        /// <summary>
        /// The constructor takes sublevel before level, while Execute passes Level before Sublevel
        /// to AddCardInstance.
        /// </summary>
        public DebugAddCardCommand(ProtoData.ProtoId proto, int sublevel, int level, int count = 1)
        {
            CardProtoId = proto;
            Sublevel = sublevel;
            Level = level;
            Count = count;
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

            CheatStat.ForBuilder("AddCard", CardProtoId.Name, Count).Log(builderSim);

            //use the card manager to create a card instance
            builderSim.CardManager.AddCardInstance(CardProtoId, Level, Sublevel, Count, false);
        }

        public override void Save(Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);
            writer.Write(CardProtoId);
            writer.Write(Sublevel);
            writer.Write(Level);
            // Count is 7-bit encoded, so a count below 128 takes one byte, while Sublevel and
            // Level are written as fixed four-byte ints.
            writer.Write7BitEncodedInt32(Count);
        }

        public override void Load(Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);

            ushort version = reader.ReadVersion(cVersion);

            // A version 0 stream carries no payload, so the fields keep whatever values they held
            // before Load.
            if (version >= 1)
            {
                CardProtoId = reader.Read<ProtoData.ProtoId>();
                Sublevel = reader.ReadInt32();
                Level = reader.ReadInt32();
                Count = reader.Read7BitEncodedInt32();
            }
        }
    }
}
