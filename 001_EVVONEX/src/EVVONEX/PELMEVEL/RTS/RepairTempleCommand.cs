/*
 * Queues a repair task on one building, chosen by instance id, in the builder simulation.
 * RequirementsMet rejects the command only when the simulation is not a builder simulation or when
 * the building exists and is busy. Execute looks the building up again, asserts and stops if it is
 * missing, and otherwise queues the Repairing task command that the building creates. GetCosts
 * returns the mCosts field, which the BuildingInstanceId setter resets to null. Save and Load
 * store only the instance id after a version number.
 */
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class RepairTempleCommand : UserCommand
    {
        //Errors
        public const string cTempleAlreadySet = "This temple is already the active temple";
        public const string cBuilderSimNotSet = "Builder Sim Not Set";
        public const string cGodTooWrathful = "God is too wrathful";
        public const string cTempleCurrentlyBusy = "Citizens are working here, can't switch Gods";
        public const string cTempleCurrentlySwitching = "Temple on cooldown from switching";
        public const string cBuildingLevelNotHighEnough = "Upgrade your temple to be able to unlock more gods";

        #region Privates
        /// <summary>
        /// Instance id of the building to repair, looked up through the simulation's InstanceTable.
        /// It is -1 until the constructor or Load sets it.
        /// </summary>
        private int mBuildingInstanceId = -1;
        private Cost[] mCosts = null;
        #endregion

        #region Constructors
        public RepairTempleCommand()
        { }

        public RepairTempleCommand(int buildingInstanceId)
        {
            this.BuildingInstanceId = buildingInstanceId;
        }
        #endregion

        #region Savings
        const ushort cVersion = 1;    
        #endregion

        #region Properties
        public int BuildingInstanceId
        {
            get { return mBuildingInstanceId; }
            set
            {
                mBuildingInstanceId = value;
                mCosts = null;
            }
        }
        #endregion
        #region Methods
        public override Cost[] GetCosts(RTSSimulation sim)
        {
            // Returns the cached field as it stands. Nothing in this class assigns it apart from
            // the setter's reset to null.
            return mCosts;
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            bool canBePurchased = true;
            if (builderSim == null)
            {
                errors.ConditionallyAdd(cBuilderSimNotSet, true);
                return false;
            }

            // A missing building passes this check, because only a building that is present and
            // busy blocks the command.
            var favorHut = builderSim.InstanceTable.GetBuildingByInstanceID(mBuildingInstanceId);

            //Can't Repair if already busy.
            if (favorHut != null && favorHut.IsBusy)
            {
                errors.ConditionallyAdd(cTempleCurrentlyBusy, true);
                canBePurchased = false;
            }

            return canBePurchased;
        }

        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");
                return;
            }
            
            // A missing building is skipped here, since RequirementsMet does not guard against a missing
            // building.
            RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(mBuildingInstanceId);
            if (building == null)
            {
                BFDebug.Assert("building == null");
                return;
            }

            // The building creates its own task command for Repairing. The command is handed to
            // builderSim.QueueCommand instead of being run here.
            RTSBuildingTaskCommand taskCommand = building.CreateBuildingTaskCommand(RTSBuildingTask.Repairing);
            builderSim.QueueCommand(taskCommand, false);
        }

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            // The id is written 7-bit encoded. Load reads it back the same way without branching
            // on version, because only version 1 exists.
            writer.Write7BitEncodedInt32(this.mBuildingInstanceId);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);

            this.mBuildingInstanceId = reader.Read7BitEncodedInt32();
        }
        #endregion
    }
}
