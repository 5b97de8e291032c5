/*
 * Defines a user command that pays gems to finish the harvest of an ambient object early. Handle
 * is the key into the simulation's AmbientManager.AmbientObjects collection. RequirementsMet asks
 * that the entry exists and is BeingHarvested, GetCosts turns the object's remaining harvest time
 * into a gem price, and Execute calls AccelerateHarvest on it. Handle is the only persisted field.
 */
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
	//Accelerates the current harvest of an ambient object
	public sealed class AccelerateHarvestableCommand : UserCommand
	{

		#region Constructor
		public AccelerateHarvestableCommand()
		{

		}
        #endregion

        #region Public Properties

        #endregion

        #region Simulation Methods

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
		{
			RTSBuilderSim builderSim = sim as RTSBuilderSim;

			if (builderSim == null)
			{
				BFDebug.Assert("Incorrect simulation type.");
				return false;
			}

            AmbientObjectInstance aoi;
            if(!builderSim.AmbientManager.AmbientObjects.TryGetValue(Handle, out aoi))
            {
                string errorStr = string.Format("Harvestable was null.  Handle:{0}", Handle);
                BFDebug.Assert(errorStr);
                return false;
            }

			if (!aoi.BeingHarvested)
			{
				errors.ConditionallyAdd("Harvestable object is not being harvested!");
				return false;
			}

			return true;
		}

      

        /// <summary>
        /// Reads the entry by indexer with no existence check, so it relies on RequirementsMet
        /// having found the handle first. The cost is recomputed on each call from the current
        /// remaining time.
        /// </summary>
        public override Cost[] GetCosts(RTSSimulation sim)
        {
            Cost[] costs = null;

			RTSBuilderSim builderSim = sim as RTSBuilderSim;

			AmbientObjectInstance aoi = builderSim.AmbientManager.AmbientObjects[Handle];

            FixedPointNumber remainingHarvestTime = aoi.GetRemainingHarvestTime(builderSim);

            FixedPointNumber cost = builderSim.GetPremiumCostForTime(remainingHarvestTime);
            costs = new Cost[] { new BuilderResourceCost(RTSResource.gems, cost) };
            
            return  costs;
        }

        protected override void Execute(RTSSimulation sim)
		{
            RTSBuilderSim builderSim = sim as RTSBuilderSim;

			if (builderSim == null)
			{
				BFDebug.Assert("builderSim == null");
				return;
			}

            AmbientObjectInstance aoi;
            // A missing handle here returns quietly, whereas RequirementsMet asserts on the same
            // case.
            if(!builderSim.AmbientManager.AmbientObjects.TryGetValue(Handle, out aoi))
            {
                return;
            }

            // BeingHarvested is checked again so that an object whose harvest ended after
            // validation is left alone.
            if (aoi != null && aoi.BeingHarvested)
			{
				// accelerate current task
				aoi.AccelerateHarvest(builderSim);
			}

		}
        #endregion

        #region Serialization
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);
            writer.Write(Handle);
		}

		public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
		{
			base.Load(registry, reader);
			ushort version = reader.ReadVersion(cVersion);

            // Handle is read for every version, so the stream always holds it right after the
            // version number.
            Handle = reader.ReadInt32();
		}
		#endregion

		private const ushort cVersion = (1);
        public int Handle = -1;
	}
}
