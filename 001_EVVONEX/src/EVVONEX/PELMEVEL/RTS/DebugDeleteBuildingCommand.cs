/*
 * Debug command that removes one building, or every building, from the builder simulation by
 * unregistering it. A BuildingId equal to AllBuildings selects all buildings. Any other value must
 * name a building in the instance table: RequirementsMet checks this, and Execute checks it again
 * before acting. The ID is the only payload, written as a plain Int32 after the version.
 */
using EVVONEX.Core;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Deletes an RTSBuilderObject from the simulation and removes it from simulation land
    /// </summary>
    public sealed class DebugDeleteBuildingCommand : UserCommand
    {
        const ushort cVersion = 1;

        /// <summary>
        /// This is also BuildingId's field default, so a command made with the parameterless
        /// constructor and never loaded targets all buildings.
        /// </summary>
        public const int AllBuildings = -1;

        /// <summary>
        /// The ID of the RTSBuilderObject to be destroyed
        /// </summary>
        public int BuildingId = -1;

        /// <summary>
        /// Default constructor only exists for deserialization
        /// </summary>
        public DebugDeleteBuildingCommand() : base() { }

        /// <summary>
        /// OK, we'll be here once in a while
        /// </summary>
        /// <param name="buildingId">The ID of the RTSBuilderObject to be destroyed</param>
        public DebugDeleteBuildingCommand(int buildingId)
        {
            BuildingId = buildingId;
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
            else if (BuildingId != AllBuildings && builderSim.InstanceTable.GetBuildingByInstanceID(BuildingId) == null)
            {
                errors.ConditionallyAdd("Failed getting building by id.");
                retval = false;
            }

            return retval;
        }

        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");
                return;
            }

            if (BuildingId == AllBuildings)
            {
                // Iterates a copy of Buildings, so the loop works over a fixed list whatever
                // UnregisterBuilding does to the collection.
                List<RTSBuilderObject> buildings = new List<RTSBuilderObject>(builderSim.Buildings);

                foreach (RTSBuilderObject building in buildings)
                {
                    // Null entries in the snapshot are skipped rather than passed to
                    // UnregisterBuilding.
                    if (building == null)
                        continue;

                    builderSim.UnregisterBuilding(building);
                }
                return;
            }

            RTSBuilderObject rtsBuildingObject = builderSim.InstanceTable.GetBuildingByInstanceID(BuildingId);
            // Guards the single-building case again: a missing building asserts and leaves the
            // simulation unchanged.
            if (rtsBuildingObject == null)
            {
                BFDebug.Assert("building == null");
                return;
            }

            //remove it from the sim
            builderSim.UnregisterBuilding(rtsBuildingObject);
        }

        public override void Save(Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            // Written with Write(int), so Load must use ReadInt32 and not the 7-bit reader.
            writer.Write(BuildingId);
        }

        public override void Load(Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                BuildingId = reader.ReadInt32();
            }
        }
    }
}
