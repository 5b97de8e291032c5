/*
 * Debug command that places a building the same way DebugPlaceBuildingCommand does, then assigns
 * it sandbox troops: a unit proto, a unit count and a team. Execute resolves or creates the card,
 * then places the building either by card or by FillBuilding. If a building is returned, Execute
 * writes the three sandbox values onto it. RequirementsMet checks the simulation type and that any
 * non-null unit proto is a ProtoUnit, while the building proto is checked only in Execute. Version
 * 4 added the sandbox fields to the stream.
 */
using EVVONEX.Core;
using EVVONEX.Core.Math;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// A command to place a building with sandbox troops assigned to it
    /// </summary>
    public sealed class DebugPlaceSandboxBuildingCommand : UserCommand
    {
        /// <summary>
        /// Each version appends fields at the end of Save, and Load reads versions 1 to 4 in order,
        /// so any new field has to follow UnitTeam.
        /// </summary>
        const ushort cVersion = 4;

        /// <summary>
        /// May be ProtoId.Null: RequirementsMet accepts a null unit proto and rejects only a
        /// non-null one of the wrong type.
        /// </summary>
        public ProtoData.ProtoId UnitProtoId = ProtoData.ProtoId.Null;
        public ProtoData.ProtoId BuildingProtoId = ProtoData.ProtoId.Null;
        public int UnitCount;
        public FVector2 Location;

        public int CardInventoryIdx;

        public bool UseRawProto;
        /// <summary>
        /// Private, and set only by the constructor or by Load; it is serialized as its integer
        /// value.
        /// </summary>
        Team UnitTeam;

        /// <summary>
        /// Default constructor for deserialization
        /// </summary>
        public DebugPlaceSandboxBuildingCommand() : base() { }

        /// <summary>
        /// Constructor for when player wants to place building
        /// </summary>
        /// <param name="buildingProtoId">Building type</param>
        /// <param name="unitProtoId">Troop type</param>
        /// <param name="team">Team of the placed building</param>
        /// <param name="location">Placement location</param>
        /// <param name="cidIdx">Inventory index of the building card</param>
        /// <param name="useRawProto">Use the building's own star count for a new card</param>
        /// <param name="count">Number of sandbox troops</param>
        public DebugPlaceSandboxBuildingCommand(ProtoData.ProtoId buildingProtoId, ProtoData.ProtoId unitProtoId, Team team, FVector2 location, int cidIdx, bool useRawProto = false, int count = 1)
        {
            BuildingProtoId = buildingProtoId;
            Location = location;
            CardInventoryIdx = cidIdx;
            UseRawProto = useRawProto;
            UnitProtoId = unitProtoId;
            UnitTeam = team;
            UnitCount = count;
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
            else if (UnitProtoId.IsNotNull && UnitProtoId.ProtoType != typeof(ProtoData.ProtoUnit))
            {
                errors.ConditionallyAdd("Bad UnitProtoId: " + UnitProtoId);
                retval = false;
            }

            return retval;
        }

        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            // The building proto is validated here rather than in RequirementsMet; a failure
            // asserts and places nothing.
            if (builderSim == null || BuildingProtoId.IsNull || !(BuildingProtoId.Proto is ProtoData.ProtoBuilding))
            {
                BFDebug.Assert("builderSim == null || BuildingProtoId.IsNull || !(BuildingProtoId.Proto is ProtoBuilding)");
                return;
            }

            CheatStat.ForBuilder("PlaceBuilding", BuildingProtoId.Name, 0).Log(builderSim);
            ProtoData.ProtoBuilding protoBuilding = BuildingProtoId.Proto as ProtoData.ProtoBuilding;

            RTSCardInstanceData cardInstace = builderSim.CardManager.GetInstance(CardInventoryIdx);
            if (cardInstace == null)
            {
                ProtoData.ProtoCard protoCard = protoBuilding.AssociatedProtoCard;
                if (protoCard != null)
                {
                    cardInstace = new RTSCardInstanceData(protoCard.Id);
                    // With UseRawProto a new card takes the building's Stars; otherwise it gets
                    // one star.
                    cardInstace.SetStar(UseRawProto ? protoBuilding.Stars : 1, builderSim);
                    builderSim.CardManager.AddCardInstance(cardInstace);
                }

            }

            // Holds the building returned by either placement path, so the sandbox values can be
            // applied to it below.
            RTSBuilderObject newBuilding;
            if (cardInstace != null)
            {
                newBuilding = builderSim.PlaceBuildingCard(cardInstace.mInventoryIdx, true, Location, false, false, false);
            }
            else
            {
                newBuilding = builderSim.FillBuilding(new ProtoData.RuntimeCardReference(BuildingProtoId, 1, 1), Location);
            }

            // If placement returns null, the unit proto, count and team are dropped and no error
            // is raised.
            if (newBuilding != null)
            {
                newBuilding.SandboxUnitProto = UnitProtoId;
                newBuilding.SandboxUnitCount = UnitCount;
                // The team is set on the building itself, after placement, replacing whatever team
                // placement gave it.
                newBuilding.Team = UnitTeam;
            }

        }

        public override void Save(Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);
            writer.Write(BuildingProtoId);
            writer.Write(Location);
            writer.Write7BitEncodedInt32(CardInventoryIdx);
            writer.Write(UseRawProto);
            writer.Write(UnitProtoId);
            writer.Write7BitEncodedInt32(UnitCount);
            // The Team enum is cast to int and 7-bit encoded, and Load casts the int back, so the
            // enum's numeric values must stay stable for stored commands to load correctly.
            writer.Write7BitEncodedInt32((int)UnitTeam);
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
            if (version >= 2)
            {
                CardInventoryIdx = reader.Read7BitEncodedInt32();
            }
            if (version >= 3)
            {
                UseRawProto = reader.ReadBoolean();
            }
            // Streams older than version 4 leave UnitProtoId, UnitCount and UnitTeam as they were
            // before Load.
            if (version >= 4)
            {
                UnitProtoId = reader.Read<ProtoData.ProtoId>();
                UnitCount = reader.Read7BitEncodedInt32();
                UnitTeam = (Team)reader.Read7BitEncodedInt32();
            }
        }
    }
}
