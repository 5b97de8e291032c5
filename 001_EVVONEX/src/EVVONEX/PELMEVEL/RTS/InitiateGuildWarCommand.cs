/*
 * Command carrying a desired guild-war start time. RequirementsMet checks only for a builder
 * simulation and a player in a guild, reporting through BFDebug.Assert without filling errors.
 * Execute repeats only the simulation type check. DesiredStartTime is serialized after the version
 * number.
 */
using System.Collections.Generic;
using System.IO;
using TimeUtils = EVVONEX.Core.Time.TimeUtils;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class InitiateGuildWarCommand : UserCommand
    {
        private const ushort cVersion = 2;

        /// <summary>
        /// Stays -1 when the parameterless constructor is used, or when Load reads data older than
        /// version 2.
        /// </summary>
        private int DesiredStartTime = -1;

        public InitiateGuildWarCommand()
        {
        }

        public InitiateGuildWarCommand(int desiredStartTime)
        {
            DesiredStartTime = desiredStartTime;
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            var builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");
                return false;
            }

            // A GuildID of -1 is treated as not being in a guild.
            if (builderSim.Player.GuildID == -1)
            {
                BFDebug.Assert("Must be in a guild.");
                return false;
            }

            return true;
        }

        protected override void Execute(RTSSimulation sim)
        {
            var builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");
                return;
            }
        }

        public override void Save(Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write7BitEncodedInt32(this.DesiredStartTime);
        }

        public override void Load(Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);
            // Version 1 carried no start time, so nothing is read for it.
            if (version >= 2)
            {
                this.DesiredStartTime = reader.Read7BitEncodedInt32();
            }
        }
    }
}
