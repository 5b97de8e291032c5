/*
 * Debug command that places a building of a given proto at a location in the builder simulation.
 * Execute first looks for the card at CardInventoryIdx in the card manager. If none is there, it
 * creates a card from the building's associated proto card, adds it to the manager and places that
 * card. Only when the building has no associated card does it fall back to FillBuilding with a
 * runtime card reference for BuildingProtoId. Load reads each later field only when the stream's
 * version is high enough.
 */
using EVVONEX.Core;
using EVVONEX.Core.Math;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Places a building in the simulation, creating a card instance for it if none exists
    /// </summary>
    public sealed class DebugPlaceBuildingCommand : UserCommand
    {
        /// <summary>
        /// Version 1 wrote the proto and location, version 2 added the inventory index, and version
        /// 3 added UseRawProto; Load follows the same steps.
        /// </summary>
        const ushort cVersion = 3;
        public ProtoData.ProtoId BuildingProtoId = ProtoData.ProtoId.Null;
        public FVector2 Location;

        /// <summary>
        /// Looked up in the card manager; an index with no instance causes a new card to be made
        /// from the building's proto card.
        /// </summary>
        public int CardInventoryIdx;

        /// <summary>
        /// When true, a newly made card takes the building's Stars; otherwise it gets one star. It
        /// has no effect when an existing card is found.
        /// </summary>
        public bool UseRawProto;

        /// <summary>
        /// Default constructor for deserialization
        /// </summary>
        public DebugPlaceBuildingCommand() : base() { }


        /// <summary>
        /// Constructor for when player wants to place building
        /// </summary>
        /// <param name="buildingProtoId">Building type</param>
        /// <param name="location">Placement location</param>
        /// <param name="cidIdx">Inventory index of the building card</param>
        /// <param name="useRawProto">Use the building's own star count for a new card</param>
        public DebugPlaceBuildingCommand(ProtoData.ProtoId buildingProtoId, FVector2 location, int cidIdx, bool useRawProto = false)
        {
            BuildingProtoId = buildingProtoId;
            Location = location;
            CardInventoryIdx = cidIdx;
            UseRawProto = useRawProto;
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            bool retval = true;

            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if(builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");
                retval = false; 
            }

            return retval;
        }

        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            // RequirementsMet checks only the simulation type, so the proto is validated here: a
            // null ID, or one whose proto isn't a ProtoBuilding, asserts and places nothing.
            if (builderSim == null || BuildingProtoId.IsNull || !(BuildingProtoId.Proto is ProtoData.ProtoBuilding))
            {
                BFDebug.Assert("builderSim == null || BuildingProtoId.IsNull || !(BuildingProtoId.Proto is ProtoBuilding)");
                return;
            }

            CheatStat.ForBuilder("PlaceBuilding", BuildingProtoId.Name, 0).Log(builderSim);
            ProtoData.ProtoBuilding protoBuilding = BuildingProtoId.Proto as ProtoData.ProtoBuilding;
            
            RTSCardInstanceData cardInstace = builderSim.CardManager.GetInstance(CardInventoryIdx);
            if(cardInstace == null)
            {
                ProtoData.ProtoCard protoCard = protoBuilding.AssociatedProtoCard;
                if(protoCard != null)
                {
                    cardInstace = new RTSCardInstanceData(protoCard.Id);
                    // Example: for a building proto with Stars 3, UseRawProto gives a 3-star card,
                    // and without it the card gets 1 star.
                    cardInstace.SetStar(UseRawProto ? protoBuilding.Stars : 1, builderSim);
                    // The card is added to the manager before PlaceBuildingCard is called with its
                    // mInventoryIdx.
                    builderSim.CardManager.AddCardInstance(cardInstace);
                }

            }

            if (cardInstace != null)
            {
                // Placement goes through the card's inventory index, so a newly made card and an
                // existing one take the same path.
                builderSim.PlaceBuildingCard(cardInstace.mInventoryIdx, true, Location, false, false, false);
            }
            else
            {
                // Reached only when no card instance exists at the index and the building has no
                // associated proto card.
                builderSim.FillBuilding(new ProtoData.RuntimeCardReference(BuildingProtoId, 1, 1), Location);
            }

        }

        public override void Save(Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);
            writer.Write(BuildingProtoId);
            writer.Write(Location);
            // 7-bit encoded, unlike BuildingId-style plain ints, so Load must read it back with
            // Read7BitEncodedInt32.
            writer.Write7BitEncodedInt32(CardInventoryIdx);
            writer.Write(UseRawProto);
        }

        public override void Load(Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);

            ushort version = reader.ReadVersion(cVersion);

            if (version >= 1)
            {
                BuildingProtoId = reader.Read<ProtoData.ProtoId>();
                Location = reader.Read<FVector2>();
            }
            // A version 1 stream stops here, and Load leaves CardInventoryIdx and UseRawProto
            // unchanged.
            if (version >= 2)
            {
                CardInventoryIdx = reader.Read7BitEncodedInt32();
            }
            if(version >= 3)
            {
                UseRawProto = reader.ReadBoolean();
            }
        }
    }
}
