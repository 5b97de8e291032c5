using System.IO;
using System.Collections.Generic;
using EVVONEX.Core;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The command used to acknowledge builder task completions have been received
    /// </summary>
    public sealed class AcknowledgeTaskCompletionsCommand : UserCommand
    {
        /// <summary>
        /// Version number for serialization tracking.
        /// </summary>
        private new const ushort cVersion = 1;

        #region Fields

        /// <summary>
        /// Save the number of completions processed
        /// </summary>
        public int NumberProcessed = 0;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor (for serialization)
        /// </summary>
        public AcknowledgeTaskCompletionsCommand()
            : base()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="numberProcessed"> The number of completed tasks processed by the frontend </param>
        public AcknowledgeTaskCompletionsCommand(int numberProcessed)
        {
            NumberProcessed = numberProcessed;
        }
        #endregion

        #region Overridden Methods
        /// <summary>
        /// Returns true if the simulation is currently able to execute the command.
        /// </summary>
        /// <param name="sim"> The simulation this command is to be run on. </param>
        /// <param name="errors"> Gathers the statuses indicating why requirements were not met. </param>
        /// <returns></returns>
        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            bool result = true;
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                // incorrect sim type, flag an error
                errors.ConditionallyAdd("Incorrect simulation type.");
                result = false;
            }
            else if (builderSim.RecentBuilderTaskCommandCompletions.Count < NumberProcessed)
            {//hande idiocy of sending the same task acks over and over
                errors.ConditionallyAdd("Too few completed builder tasks.");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Applies this command against the provided simulation.
        /// </summary>
        /// <param name="sim"> The simulation this command is to be run on. </param>
        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                // sim is null, flag an error
                BFDebug.Assert("builderSim == null");
                return;
            }
			if (builderSim.RecentBuilderTaskCommandCompletions == null)
            {
                BFDebug.Assert("builderSim.RecentBuilderTaskCommandCompletions == null");
                return;
            }
            builderSim.RecentBuilderTaskCommandCompletions.RemoveRange(0,NumberProcessed);
        }
        #endregion
        #region Serialization
        /// <summary>
        /// Serializes all member data to the supplied writer.
        /// </summary>
        /// <param name="writer"> Serialization writer to store this command to. </param>
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);
            writer.Write7BitEncodedInt32(NumberProcessed);
        }

        /// <summary>
        /// Deserializes all data from the supplied reader and restores it to this instance.
        /// </summary>
        /// <param name="reader"> Serialization reader to restore this command from. </param>
        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                NumberProcessed = reader.Read7BitEncodedInt32();
            }
        }
        #endregion
    }
}
