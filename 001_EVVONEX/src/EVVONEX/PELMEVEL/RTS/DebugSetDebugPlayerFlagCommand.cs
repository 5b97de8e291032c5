/*
 * Debug command that sets or clears one RTSBuilderSim.DebugFlags flag on the builder simulation.
 * The flag is stored as its integer value in Index, so it serializes as a 7-bit encoded int and is
 * cast back to the enum when executed. Execute logs the cheat with the flag's name and 1 or 0,
 * then calls SetDebugPlayerFlag.
 */
using EVVONEX.Core;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class DebugSetDebugPlayerFlagCommand : UserCommand
    {
        const ushort cVersion = 1;
        /// <summary>
        /// Holds the flag as an int. It isn't range-checked here, and Execute casts whatever value
        /// it holds straight to DebugFlags.
        /// </summary>
        public int Index;
        public bool Value;

        public DebugSetDebugPlayerFlagCommand() : base() { }

        public DebugSetDebugPlayerFlagCommand(RTSBuilderSim.DebugFlags flag, bool value)
        {
            Index = (int)flag;
            Value = value;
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

            // Logs the flag's enum name as the detail, with 1 for set and 0 for clear.
            CheatStat.ForBuilder("SetDebugFlag", ((RTSBuilderSim.DebugFlags)Index).ToString(), Value ? 1 : 0).Log(builderSim);
            builderSim.SetDebugPlayerFlag((RTSBuilderSim.DebugFlags)Index, Value);
        }

        public override void Save(Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write7BitEncodedInt32(Index);
            // The order must match Load: the index first, then the boolean.
            writer.Write(Value);
        }

        public override void Load(Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                Index = reader.Read7BitEncodedInt32();
                Value = reader.ReadBoolean();
            }
        }

    }
}
