/*
 * Debug command that moves the builder simulation's calendar one day forward each time it
 * executes, by incrementing DebugCalendarDayOffset. It carries no data, so Save writes only the
 * version after the base fields and Load reads that version back. RequirementsMet and Execute
 * accept only an RTSBuilderSim: any other simulation type is reported as an error, or asserted and
 * ignored.
 */
using EVVONEX.Core;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class DebugAddCalendarDayCommand : UserCommand
    {
        const ushort cVersion = 3;

        public DebugAddCalendarDayCommand() : base() { }

        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("sim == null");
                return;
            }

            // The offset accumulates, so two executions leave it 2 higher than before.
            builderSim.DebugCalendarDayOffset++;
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

        public override void Save(Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);
        }

        public override void Load(Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);

            ushort version = reader.ReadVersion(cVersion);
        }
    }
}
