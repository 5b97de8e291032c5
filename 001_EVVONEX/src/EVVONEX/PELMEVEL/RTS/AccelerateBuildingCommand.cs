/*
 * Defines a user command that pays gems to hurry the task a building is running in a builder
 * simulation. RequirementsMet checks the simulation type, that BuildingId resolves to a building
 * and that the building has a TaskCommand. GetCosts prices the building's remaining task time in
 * gems through the simulation's premium-time rate. Execute passes that same task command to the
 * simulation's UpdateCommandToCurrentRealTime. BuildingId is the only state, and Save and Load
 * carry it after the version number.
 */
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
	//Accelerates the current tasks for a Builder
	public sealed class AccelerateBuildingCommand : UserCommand
	{

		#region Constructor
		public AccelerateBuildingCommand()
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

            RTSBuilderObject bo = builderSim.InstanceTable.GetBuildingByInstanceID(BuildingId);
            if (bo == null)
            {
                BFDebug.Assert("Building was null.");
                return false;
            }

            // A null TaskCommand means there is nothing to hurry, so this case adds a
            // player-facing error to the list instead of asserting.
            if (bo.TaskCommand == null)
            {
                errors.ConditionallyAdd("Building isn't busy!");
                return false;
            }


			return true;
		}

      

        /// <summary>
        /// Relies on RequirementsMet having passed, because it checks neither the cast nor the
        /// building lookup. The price follows TaskTimeRemaining at the moment of the call, so it
        /// shrinks as the task runs.
        /// </summary>
        public override Cost[] GetCosts(RTSSimulation sim)
        {
            Cost[] costs = null;

			RTSBuilderSim builderSim = sim as RTSBuilderSim;

            RTSBuilderObject bo = builderSim.InstanceTable.GetBuildingByInstanceID(BuildingId);
            FixedPointNumber cost = builderSim.GetPremiumCostForTime(TimeUtils.ToFixedPointNumber(bo.TaskTimeRemaining));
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
            RTSBuilderObject bo = builderSim.InstanceTable.GetBuildingByInstanceID(BuildingId);
            if (bo != null)
            {
                if (bo.TaskCommand != null)
                {
                    RTSBuildingTaskCommand command = bo.TaskCommand;

                    builderSim.UpdateCommandToCurrentRealTime(command);
                }
            }
        }
        #endregion

        #region Serialization
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);
            writer.Write(BuildingId);
		}

		public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
		{
			base.Load(registry, reader);
			ushort version = reader.ReadVersion(cVersion);

            if (version >= 1)
            {
            }

            // Streams written at version 1 carry no building id, so BuildingId keeps its default
            // of -1.
            if (version >= 2)
            {
                BuildingId = reader.ReadInt32();
            }
		}
		#endregion

		private const ushort cVersion = (2);
        /// <summary>
        /// Instance id of the target building; it stays -1 until a caller or Load sets it.
        /// </summary>
        public int BuildingId  = -1;

	}
}
