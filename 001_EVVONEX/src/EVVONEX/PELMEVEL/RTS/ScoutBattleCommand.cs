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
	/// Command that is setup when we want to prepare to scout a PVP or PVE map.
	/// </summary>
	public sealed class ScoutBattleCommand : UserCommand
	{
		/// <summary>
		/// Exactly one of mMapId and OpponentBfid may be set: a map for PvE, a bfid for PvP.
		/// </summary>
		private ProtoId			mMapId = ProtoId.Null;
		public Cost[]			mCosts;
		public long				OpponentBfid = -1;
		public int				mWorldMapBattleId = -1;

		//bump up the cVersion when you change the serializer
		private const ushort cVersion = 2;

		public ScoutBattleCommand()
		{
		}

		/// <summary>
		/// Command to scout a battle
		/// </summary>
		/// <param name="bfid"> required to start a PvP fight </param>
		public ScoutBattleCommand(int worldMapBattleId, long bfid)
		{
			mWorldMapBattleId = worldMapBattleId;
			OpponentBfid	= bfid;
			mMapId			= ProtoId.Null;
		}

		/// <summary>
		/// Command to scout a battle
		/// </summary>
		/// <param name="map"> required to start a PvE fight </param>
		public ScoutBattleCommand(int worldMapBattleId, ProtoMap map)
		{
			BFDebug.Assert(map != null, "map == null");
			mWorldMapBattleId = worldMapBattleId;
			mMapId			= map.Id;
			OpponentBfid	= -1;
		}

		public ProtoMap Map
		{
			get
			{
				return (ProtoMap)mMapId.Proto;
			}
		}

		public BuilderResourceCost Cost { get; private set; }

		public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
		{
			bool res = true;
			
			//first we have to check that we have the correct types
			RTSBuilderSim builderSim = sim as RTSBuilderSim;

			if ( builderSim == null )
			{
				errors.ConditionallyAdd("Incorrect simulation type.");
				
				res = false;
			}
            
			// This check runs even when the simulation type is wrong, so errors can hold more than
			// one message.
			if ( mMapId.IsNull == false 
				&& OpponentBfid != -1)
            {
				errors.ConditionallyAdd("Can't specify both map and bfid.");
				
				res = false;                
            }
			else if ( mMapId.IsNull == true
				&& OpponentBfid == -1)
            {
				errors.ConditionallyAdd("No map OR bfid specified.");
				
				res = false;                
            }
			
			return res;
		}

		/// <summary>
		/// Only bfid scouting has a cost, taken from the player's rank for the current XP; map
		/// scouting returns null. The first computed cost is cached.
		/// </summary>
		public override Cost[] GetCosts(RTSSimulation sim)
		{
			RTSBuilderSim builderSim = sim as RTSBuilderSim;

			if (builderSim != null)
			{
				if (mCosts == null)
				{
					if (OpponentBfid != -1)
					{
						ProtoPlayerRank rank = RTSData.LoadedData.GetPlayerRankForXp(builderSim.PlayerXp);
						Cost = new BuilderResourceCost(rank.AttackResource, rank.AttackCost);
						mCosts = new Cost[1]{Cost};
					}
					else
					{
						return null;
					}
				}
			}
			else
			{
				BFDebug.Assert("Incorrect simulation type in StartScoutedBattleCommand.");
			}

			return mCosts;
		}

		protected override void Execute(RTSSimulation sim)
		{
			RTSBuilderSim builderSim = sim as RTSBuilderSim;
			if (builderSim == null)
			{
				BFDebug.Assert("sim == null");
				return;
			}

			// What sort of places can we scout?
			if ( mMapId.IsNull == true
				&& OpponentBfid == -1)
            {
				// nothing specified... can't scout
				BFDebug.Assert("no map or bfid specified");
				return;
			}

			// Temple god powers are refreshed before the battle is generated. A missing temple
			// passes null through.
			var building = builderSim.InstanceTable.GetBuildingByInstanceID(builderSim.AssociatedTemple);
			ProtoBuilding protoBuilding = null;
			if (building != null)
				protoBuilding = building.ProtoBuilding;
			builderSim.UpdateGodPowersFromTemple(protoBuilding);


			// "Scout" doesn't seem to be all that useful any longer.  It was going to launch Pvp/Pve battles.
			//  They are launched from their appropariate commands now which also pass battle names and build
			//  the AI opponents.
            if ( OpponentBfid != -1)
			{
				// Scouting a burger.
				//  Can't do this anymore, were going to do this by pressing 'fight' after scouting and the fight going to a loading state wheither the data has been given or not.
				BFDebug.Assert("No longer allowing scouting of pvp battles.  implement protoMapNodeId");
			}
			else
			{
				// Only the map path generates a battle; the bfid path just asserts.
				builderSim.GeneratePveBattle(Map, true, false);
			}

		}

        public override void Save( EVVONEX.Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer )
        {
            base.Save( registry, writer );

			writer.Write( cVersion );
			writer.Write<ProtoId>(mMapId);

			writer.Write(OpponentBfid);
			// The battle id is written 7-bit encoded, so Load must read it back with the matching
			// reader.
			writer.Write7BitEncodedInt32(mWorldMapBattleId);
		}
		
        public override void Load( EVVONEX.Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader )
        {
            base.Load( registry, reader );
            
			ushort ver = reader.ReadVersion( cVersion );

			if (ver >= 1)
            {
				mMapId = reader.Read<ProtoId>();
                OpponentBfid = reader.ReadInt64();
            }
            // Saves from version 1 have no battle id, so mWorldMapBattleId stays -1.
            if (ver >= 2)
            {
				mWorldMapBattleId = reader.Read7BitEncodedInt32();
            }
        }
	}
}
