using System.Collections.Generic;
using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using System.IO;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Updates the unlocked progress of a campaign.
    /// </summary>
    public sealed class UpdateCampaignCelebrationCommand : UserCommand
    {
        /// <summary>
        /// Error message for incorrect simulation type.
        /// </summary>
        public const string cError_IncorrectSimType = "Incorrect simulation type.";
        /// <summary>
        /// The version of the file format written by this command.
        /// </summary>
        private const ushort cVersion = 1;

        
        private ProtoId _campaignId;
        private int _progress;
        /// <summary>
        /// Default constructor.  Only for deserialization.
        /// </summary>
        public UpdateCampaignCelebrationCommand()
        {
        }

        public UpdateCampaignCelebrationCommand(ProtoId campaignId, int progress)
        {
            _campaignId = campaignId;
            _progress = progress;
        }
        /// <summary>
        /// Returns true if the command can be executed on the given sim.
        /// </summary>
        /// <param name="sim">The sim.</param>
        /// <param name="errors">List of strings that, if not null, will be filled with all places where requirements were not met.</param>
        /// <returns></returns>
        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            bool requirementsMet = true;
            if (sim as RTSBuilderSim == null)
            {
                errors.ConditionallyAdd(cError_IncorrectSimType);
                return false;
            }
            if (_campaignId.IsNull)
            {
                errors.ConditionallyAdd("This campaign doesn't exist");
                return false;
            }
            return requirementsMet;
        }

        /// <summary>
        /// Gets the costs associated with this command, if any
        /// </summary>
        /// <param name="sim"></param>
        /// <returns></returns>
        public override Cost[] GetCosts(RTSSimulation sim)
        {
            return null;
        }

        /// <summary>
        /// Executes the command
        /// </summary>
        /// <param name="sim">The sim.</param>
        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");
                return;
            }
            builderSim.UpdateUnlockedCampaignProgress(_campaignId, _progress);
        }

        /// <summary>
        /// Stores the contents of the command into a BinaryWriter.
        /// </summary>
        /// <param name="registry">Registry to use to serialize object references.</param>
        /// <param name="writer">Writer to store the data in.</param>
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write<ProtoId>(_campaignId);
            writer.Write7BitEncodedInt32(_progress);
        }

        /// <summary>
        /// Populates the contents of the Command from a BinaryReader.
        /// </summary>
        /// <param name="registry">Registry to use to deserialize object references.</param>
        /// <param name="reader">BinaryReader containing data previously written with Save.</param>
        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            reader.ReadVersion(cVersion);
            _campaignId = reader.Read<ProtoId>();
            _progress = reader.Read7BitEncodedInt32();
        }
    }
}
