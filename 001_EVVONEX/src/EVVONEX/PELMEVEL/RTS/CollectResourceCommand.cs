#define USE_SERVER
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
	/// <summary>
	/// Collects the resource produced by a building.
	/// </summary>
	public sealed class CollectResourceCommand : UserCommand
	{
		//bump up the cVersion when you change the serializer
		private const ushort cVersion = 1;

		/// <summary>
		/// Instance id of the building to collect from; -1 means none was given, and the lookup
		/// then fails the requirement check.
		/// </summary>
		public int BuildingId = -1;

		public CollectResourceCommand()
		{
		}
		
		public CollectResourceCommand(int buildingId)
		{
			BuildingId = buildingId;
		}

		/// <summary>
		/// Fails on the wrong simulation type or an unknown building; otherwise the building itself
		/// decides whether collection is allowed.
		/// </summary>
		public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
		{
			bool res = true;
			
			//first we have to check that we have the correct types
			RTSBuilderSim builderSim = sim as RTSBuilderSim;
			
			if (builderSim == null)
			{
				errors.ConditionallyAdd("Incorrect simulation type.");
				
				res = false;
			}
			else
			{
				RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(BuildingId);
                if ( building == null )
                {
                    errors.ConditionallyAdd( "Failed getting building by id." );
					
                    res = false;
                }
                else
                {
	                // Passing errors through lets the building add its own reasons for refusing.
	                res = building.CanCollectResource(false, errors);
                }
			}

			return res;
		}
				
		/// <summary>
		/// Assumes RequirementsMet already passed, so it only re-checks the lookups that would
		/// otherwise throw.
		/// </summary>
		protected override void Execute(RTSSimulation sim)
		{
			RTSBuilderSim builderSim = sim as RTSBuilderSim;
			
			if (builderSim == null)
			{
				BFDebug.Assert("builderSim == null");
				return;
			}

			// All checks for whether or not this is valid are in RequirementsMet now.
			// This just collects it.
			RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(BuildingId);
			if( building == null )
			{
				BFDebug.Assert("building == null");
				return;
			}
			
			building.CollectResource();
		}

		public override void Save( EVVONEX.Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer )
		{
			base.Save( registry, writer );

			// The version is written after the base data, so Load must read the base first and
			// then the version.
			writer.Write( cVersion );

			writer.Write( BuildingId );
		}

		public override void Load( EVVONEX.Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader )
		{
			base.Load( registry, reader );
			
			ushort ver = reader.ReadVersion( cVersion );
			
			// Version 1 is the first format that has a building id; anything older leaves
			// BuildingId at -1.
			if( ver >= 1 )
			{
				BuildingId = reader.ReadInt32();
			}
		}

	}
}
