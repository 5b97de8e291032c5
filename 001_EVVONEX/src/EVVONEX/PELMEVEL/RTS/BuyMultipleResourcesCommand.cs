using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Command to buy multiple resources.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public sealed class BuyMultipleResourcesCommand : UserCommand
    {
        /// <summary>
        /// Serialization version, must be incremented when fields are added or removed.
        /// </summary>
        private new const ushort cVersion = 1;

        #region Fields

        private Cost[] mCosts;
        /// <summary>
        /// The resource bought.
        /// </summary>
        private List<int> Resources = null;

        /// <summary>
        /// The amounts to buy.
        /// </summary>
        private List<FixedPointNumber> Amounts = null;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public BuyMultipleResourcesCommand()
            : base()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="resource"> The resource to buy. </param>
        /// <param name="amount"> The amount of the resource to buy. </param>
        public BuyMultipleResourcesCommand(List<int> resource, List<FixedPointNumber> amount)
            : base()
        {
            Resources = resource;
            Amounts = amount;
        }
        #endregion
        #region Base class implementation

        /// <summary>
        /// Returns true if the simulation is currently able to execute the command.
        /// </summary>
        /// <param name="sim"> The simulation this command is to be run on. </param>
        /// <param name="errors"> Gathers the statuses indicating why requirements were not met. </param>
        /// <returns> True if the requirements for this command are met. </returns>
        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            // check the sim and cast it to RTSBuilderSim
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                // incorrect sim type, flag an error
                BFDebug.Assert("Incorrect simulation type.");
                return false;
            }

            if (Resources == null || Amounts == null || Resources.Count != Amounts.Count)
            {
                errors.ConditionallyAdd("Resource and amount lists do not match.");
                return false;
            }

            FixedPointNumber zero = FixedPointNumber.Create(0);
            for (int i = 0; i < Resources.Count; i++)
            {
                if (!IsPurchasable((RTSResource)Resources[i]))
                {
                    errors.ConditionallyAdd("Resource (" + Resources[i] + ") cannot be bought.");
                    return false;
                }
                if (Amounts[i] < zero)
                {
                    errors.ConditionallyAdd("Invalid amount for resource (" + Resources[i] + ").");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true if the resource has a premium currency price.
        /// </summary>
        private static bool IsPurchasable(RTSResource resource)
        {
            return resource == RTSResource.Gold || resource == RTSResource.GoldShard ||
                   resource == RTSResource.Food || resource == RTSResource.QuestKey;
        }

        /// <summary>
        /// Calculates the Costs to this user action, as know as the player
        /// has to pay for this command.
        /// </summary>
        /// <param name="sim"> The simulation this command is to be run on.</param>
        /// <returns> An array of Cost objects representing the costs. </returns>
        public override Cost[] GetCosts(RTSSimulation sim)
        {
            if (mCosts == null)
            {
                List<Cost> temp = new List<Cost>();
                for (int i = 0; i < Resources.Count; i++)
                {
                    int ItemGemCost = 0;
                    ProtoPropertyBag ShopPropertyBag = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("gem_conversion_rates", false);

                    if ((RTSResource)Resources[i] == RTSResource.Gold || (RTSResource)Resources[i] == RTSResource.GoldShard)
                    {
                        ItemGemCost = ((RTSBuilderSim)sim).GetPremiumCostForGold(Amounts[i]).ToInt();
                    }
                    else if ((RTSResource)Resources[i] == RTSResource.Food)
                    {
                        ItemGemCost = (Amounts[i] / ShopPropertyBag.GetInt("food_per_gem", 1) + 1).ToInt();
                    }
                    else if ((RTSResource)Resources[i] == RTSResource.QuestKey)
                    {
                        ItemGemCost = ((RTSBuilderSim)sim).GetPremiumCostForKeys(Amounts[i]).ToInt();
                    }
                    FixedPointNumber tempA = FixedPointNumber.Create(ItemGemCost);
                    temp.Add(new BuilderResourceCost(RTSResource.Gems, tempA));
                }
                mCosts = temp.ToArray();
            }
            return mCosts;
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
            for (int i = 0; i < Resources.Count; i++)
            {
                builderSim.AddResource((RTSResource)Resources[i], Amounts[i]);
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
            writer.WriteList(Resources);
            writer.WriteList<FixedPointNumber>(Amounts);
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
                Resources = reader.ReadList(Resources);
                Amounts = reader.ReadList<FixedPointNumber>(Amounts);
            }
        }
        #endregion
    }
}
