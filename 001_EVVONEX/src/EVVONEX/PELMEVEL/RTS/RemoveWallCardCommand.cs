using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Detaches the wall card, clears interior walls, unsockets every gatehouse back to its
    /// foundation, and then rebuilds exterior walls.
    /// </summary>
    public sealed class RemoveWallCardCommand : UserCommand
    {
        #region Privates
        const ushort cVersion = 1;
        int mWallCard = -1;
        #endregion

        #region Constructors
        public RemoveWallCardCommand()
        { }

        public RemoveWallCardCommand( int wallCard)
        {
            mWallCard = wallCard;
        }
        #endregion

        #region Methods
        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            bool isValid = true;

            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.", true);
                isValid = false;
            }
            else
            {
                RTSCardInstanceData wallCard = builderSim.CardManager.GetInstance(mWallCard);
                if (wallCard == null)
                {
                    // Attempting to remove an invalid wall card
                    errors.ConditionallyAdd("Wall CardInstance is null.  index:" + mWallCard, true);
                    isValid = false;
                }
            }
            return isValid;
        }

        protected override void Execute(RTSSimulation sim)
        {
            var builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                return;
            }

            RTSCardInstanceData wallCardInstanceToRemove = builderSim.CardManager.GetInstance(mWallCard);
            if (wallCardInstanceToRemove == null)
                return;

            ProtoBuilding wallCardProto = wallCardInstanceToRemove.GetAssociatedProtoBuilding();
            if (wallCardProto == null)
                return;

            // The old instance id is captured before it is reset, for the change event at the end.
            int associatedWallInstanceId = builderSim.AssociatedWall;

            wallCardInstanceToRemove.mAssociatedInstanceId = -1;
            builderSim.AssociatedWall = -1;

            // interior walls should be removed when removing the associated wall card
            builderSim.InteriorWallsEast.Clear();
            builderSim.InteriorWallsWest.Clear();
            builderSim.InteriorWallsNorth.Clear();
            builderSim.InteriorWallsSouth.Clear();

            // We must first get a second list for removal so that we aren't causing errors from
            // modifying the foratch list while iterating over it.
            List<RTSBuilderObject> gatehouseList = new List<RTSBuilderObject>();
            foreach (RTSBuilderObject existingBuilding in builderSim.Buildings)
            {
                if (!existingBuilding.IsGatehouse)
                {
                    continue;
                }

                gatehouseList.Add(existingBuilding);
            }


            // unlink gatehouse(s) from wall
            foreach (RTSBuilderObject gatehouse in gatehouseList)
            {
                // Every gatehouse must have a valid AssociatedCardIdx, because the card is
                // dereferenced without a check.
                RTSCardInstanceData gatehouseCard = builderSim.CardManager.GetInstance(gatehouse.AssociatedCardIdx);

                // unlink the card instance from the gatehouse
                gatehouseCard.mAssociatedInstanceId = -1;

                // unlink the card instance from the gatehouse
                gatehouse.AssociatedCardIdx = -1;

                // replace the gatehouse
                ProtoBuilding whiteWall = gatehouse.ProtoBuilding.Foundation;
                

                // set position for non-socketed location
                // reposition gate relative to grid square before replacing it in the grid

                Vec2i16 socketedPosition = gatehouse.Position.ToVec2i16();
                // The position is computed from the gatehouse proto before the proto is replaced,
                // since the socket offset depends on both protos.
                Vec2i16 unsocketedPosition = ProtoBuilding.CalculateSocketPosition(socketedPosition, 
                                                                                   gatehouse.ProtoBuilding, 
                                                                                   whiteWall);
                gatehouse.Position = unsocketedPosition.ToFVector2();

                // A gatehouse whose position does not change stays in the grid, and Add below runs
                // on it regardless.
                if (unsocketedPosition != socketedPosition)
                {
                    builderSim.Grid.Remove(gatehouse);
                }

                gatehouse.SetRuntimeCardData(new RuntimeCardReference(whiteWall, 1, 1));
                
                // gatehouse moved and foundation changed.  resubmit
                builderSim.Grid.Add(gatehouse);
                RTSBuilderEvents.SimEventFoundationChange(builderSim, gatehouse.InstanceID);
            }

            // update all exterior walls to reflect removal of attached wall
            RTSWallBuilder.UpdateWalls(builderSim, false, false);

            // Let the builder know their current wall card is now detached from the sim instance object.
            RTSBuilderEvents.SimEventWallChange(builderSim, associatedWallInstanceId);
        }

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write7BitEncodedInt32(this.mWallCard);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            var version = reader.ReadVersion( cVersion);

            this.mWallCard = reader.Read7BitEncodedInt32();
        }
        #endregion
    } 
}
