/*
 * Attaches a wall card from the card inventory to the town's walls in the builder simulation.
 * RequirementsMet checks only the simulation type and that the card index resolves to an instance.
 * Execute fills the builder with expansions and foundations and releases any previously attached
 * wall card. It then records the new card's index as AssociatedWall and rebuilds the walls. Next
 * it gives every exterior wall the card's proto and resets disabled wall foundations to the plain
 * foundation proto. Finally it fires a socketWall quest event and a wall-change event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class SocketWallCardCommand : UserCommand
    {
        #region Privates
        const ushort cVersion = 1;
        /// <summary>
        /// Inventory index of the wall card to attach, passed to CardManager.GetInstance. It is -1
        /// until set.
        /// </summary>
        int mWallCard = -1;   
        #endregion

        #region Constructors
        public SocketWallCardCommand()
        { }

        public SocketWallCardCommand(int wallCard)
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
                    // Attempting to equip an invalid wall card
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

            // Called first, before the old card is released and before UpdateWalls rebuilds the
            // walls.
            builderSim.FillBuilderWithExpansionsAndFoundations();

            // Release current wall card if we have one
            if (builderSim.AssociatedWall != -1)
            {
                // AssociatedWall holds a card inventory index, because it is set from
                // mInventoryIdx below. The old card is unlinked even when the same card is
                // socketed again, and the loop then links it back.
                RTSCardInstanceData wallCard = builderSim.CardManager.GetInstance(builderSim.AssociatedWall);
                wallCard.mAssociatedInstanceId = -1;
            }

            RTSCardInstanceData newWallCard = builderSim.CardManager.GetInstance(mWallCard);
            if (newWallCard == null)
                return;

            // AssociatedWall is recorded before the proto check. A card without a building proto
            // therefore becomes the associated wall, but no wall buildings change.
            builderSim.AssociatedWall = newWallCard.mInventoryIdx;

            ProtoBuilding newWallCardProto = newWallCard.GetAssociatedProtoBuilding();
            if (newWallCardProto == null)
            {
                return;
            }

            // The foundation proto is looked up by the name the wall card's proto gives. The loop
            // touches only buildings whose proto is this foundation or whose family contains
            // "wall".
            ProtoBuilding foundationProto = RTSData.LoadedData.GetProtoObject<ProtoBuilding>(newWallCardProto.FoundationName, false);

            // Walls are rebuilt before the proto swap, so the loop works on the updated set of
            // buildings.
            RTSWallBuilder.UpdateWalls(builderSim, true, true);

            foreach (RTSBuilderObject building in builderSim.Buildings)
            {
                ProtoBuilding existingBuildingProto = building.ProtoBuilding;
                // only process foundations or walls
                if (existingBuildingProto != foundationProto && !existingBuildingProto.Family.Contains("wall"))
                {
                    continue;
                }

                if (building.IsDisabledWallFoundation)
                {
                    // Change the prototype to the foundation, as all disabled wall foundations currently represent non-attached wall foundations
                    building.AssociatedCardIdx = -1;
                    // Disabled wall foundations lose their card link and go back to the plain
                    // foundation proto.
                    building.ModifyProto(foundationProto);
                }
                else if (building.IsWall && !building.IsInteriorWall)
                {
                    // Each exterior wall points at the card's inventory index and takes its proto,
                    // while interior walls keep theirs. mAssociatedInstanceId is overwritten for
                    // every wall, so after the loop it holds the id of the last exterior wall
                    // visited, which is the id sent in the wall-change event below.
                    building.AssociatedCardIdx = newWallCard.mInventoryIdx;
                    building.ModifyProto(newWallCard.GetAssociatedProto());
                    newWallCard.mAssociatedInstanceId = building.InstanceID;
                }
            }

            // The quest event uses the key socketWall with the wall card's proto name as its
            // value.
            builderSim.QuestManager.OnEventFired(new EventDescription(
                                                       "socketWall",
                                                       newWallCard.Proto.Name));            

            // Let the builder know their current wall card is now attached to the sim instance object.
            RTSBuilderEvents.SimEventWallChange(builderSim, newWallCard.mAssociatedInstanceId);
        }

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            // The card index is written 7-bit encoded, and Load reads it back without branching on
            // version.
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
