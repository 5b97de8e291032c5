using System.Collections.Generic;
using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using System.IO;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// A command that allows a player to purchase a Pandora's Box.
    /// </summary>
    public sealed class PurchasePandorasBoxCommand : UserCommand
    {
        private int Quantity = 1;

        /// <summary>
        /// Whether the user is choosing to purchase gold rolls or gems
        /// </summary>
        private bool GemRoll;

        /// <summary>
        /// Whether the user is choosing to utilize gems or not
        /// </summary>
        public bool UseGems;

        /// <summary>
        /// Whether the user receives this prize for free or not
        /// </summary>
        private bool Free;

        /// <summary>
        /// The version of the file format written by this command.
        /// </summary>
        private const ushort cVersion = 1;

        /// <summary>
        /// Default constructor.  Only for deserialization.
        /// </summary>
        public PurchasePandorasBoxCommand()
        {
        }

        public PurchasePandorasBoxCommand(bool gemRoll, int quantity, bool gemUse, bool free = false)
        {
            GemRoll = gemRoll;
            Quantity = quantity;
            UseGems = gemUse;
            Free = free;
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            bool requirementsMet = true;

            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                HelperExtensions.ConditionallyAdd(errors, "Incorrect simulation type.  Only available in build mode.");
                requirementsMet = false;
            }

            if (Quantity != 1 && Quantity != 10 && !Free)
            {
                HelperExtensions.ConditionallyAdd(errors, "Invalid purchase quantity.  Must be either 1 or 10.");
                requirementsMet = false;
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
            var costs = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("pandoras_box_costs");
            Cost[] newCost = null;
            if (Free)
            {
                newCost = new Cost[] { };
            }
            else if (GemRoll)
            {
                var amount = FixedPointNumber.Create(costs.GetInt(string.Format("gem_cost{0}", Quantity)).Value);
                newCost = new Cost[] { new BuilderResourceCost(RTSResource.gems, amount) };
            }
            else
            {
                var amount = FixedPointNumber.Create(costs.GetInt(string.Format("gold_cost{0}", Quantity)).Value);
                newCost = new Cost[] { new BuilderResourceCost(RTSResource.gold, amount, UseGems) };
            }

            return newCost;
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
            
            Stats.StatsTracking.BumpEventID();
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
            writer.Write7BitEncodedInt32(Quantity);
            writer.Write(UseGems);
            writer.Write(GemRoll);
            writer.Write(Free);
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
            Quantity = reader.Read7BitEncodedInt32();
            UseGems = reader.ReadBoolean();
            GemRoll = reader.ReadBoolean();
            Free = reader.ReadBoolean();
        }
    }
}
