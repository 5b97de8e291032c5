using System.IO;
using System.Collections.Generic;
using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The command used to acknowledge suggested game feeds have been received
    /// </summary>
    public sealed class AcknowledgeSuggestGameFeedsCommand : UserCommand
    {
        /// <summary>
        /// Version number for serialization tracking.
        /// </summary>
        private new const ushort cVersion = 1;

        /// <summary>
        /// The proto ids of the acknowledged game feeds
        /// </summary>
        public List<ProtoId> ProtoIds;

        /// <summary>
        /// Constructor (for serialization)
        /// </summary>
        public AcknowledgeSuggestGameFeedsCommand()
            : base()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ids"> The building core ids acknowledged </param>
        public AcknowledgeSuggestGameFeedsCommand(List<ProtoId> ids)
        {
            ProtoIds = ids;
        }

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
            else if (builderSim.QuestManager.mSuggestGameFeeds.Count < ProtoIds.Count)
            {
                errors.ConditionallyAdd(string.Format("Too few SuggestGameFeeds. have {0} ack {1}",
                                                      builderSim.QuestManager.mSuggestGameFeeds.Count,
                                                      ProtoIds.Count));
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
            foreach(var id in ProtoIds)
            {
                builderSim.QuestManager.mSuggestGameFeeds.Remove(id);
            }
        }

        /// <summary>
        /// Serializes all member data to the supplied writer.
        /// </summary>
        /// <param name="writer"> Serialization writer to store this command to. </param>
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);
            writer.WriteList(ProtoIds);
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
                ProtoIds = reader.ReadList<ProtoId>();
            }
        }
    }
}
