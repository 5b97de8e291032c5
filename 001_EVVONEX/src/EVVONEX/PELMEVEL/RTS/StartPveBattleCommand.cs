/*
 * Starts a PvE battle on a chosen map. Setting Map derives the single attack cost from that map,
 * and GetCosts returns the cached array. RequirementsMet checks the simulation type, that a map is
 * set, that the army's team cost fits under the map's star limit, and that no battle is already
 * generated. Execute consumes a ready shared friend card, refreshes god powers from the temple,
 * and generates the battle. Save writes the map id and battle name; Load sets the map through its
 * id, so the cost is rebuilt.
 */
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
	///--------------------------------------------------------------------
	/// <summary>
	/// Command to launch a pve battle.
	/// </summary>
	///--------------------------------------------------------------------
	public sealed class StartPveBattleCommand : UserCommand
	{
		/// <summary>
		/// Set only through the Map property so that Cost and mCosts stay in step with it.
		/// </summary>
		private ProtoMap		mMap;
		/// <summary>
		/// Not serialized, so it is false after Load; it is passed on to GeneratePveBattle.
		/// </summary>
		public bool				FTUEBattle;
		private Cost[]			mCosts;

		//bump up the cVersion when you change the serializer
		private const ushort cVersion = 4;

		public StartPveBattleCommand()
		{
		}

		public StartPveBattleCommand(ProtoMap map, string battleName = null, OpponentBuilderData hackData = null )
		{
            BFDebug.Assert(map != null, "map == null");
			Map = map;
			if ( battleName != null )
				BattleName = battleName;
		}

		public ProtoMap Map
		{
			get
			{
				return mMap;
			}

			set
			{
				mMap = value;

				// Example: a map with ResourceToAttack Wood and CostToAttack 50 yields one
				// BuilderResourceCost of 50 Wood; a null map clears both fields.
				if ( mMap != null )
				{
					Cost = new BuilderResourceCost(mMap.ResourceToAttack, mMap.CostToAttack);
					mCosts = new Cost[1]{Cost};
				}
				else
				{
					Cost = null;
					mCosts = null;
				}
			}
		}

		public BuilderResourceCost Cost { get; private set; }
		public string BattleName = string.Empty;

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

			if ( Map == null )
			{
				errors.ConditionallyAdd("No map specified.");

				res = false;
			}

			// A StarLimit of 0 or less means no limit; with a limit of 10, an army team cost of 12
			// fails and 10 passes.
			if ( Map != null && builderSim != null
				&& Map.StarLimit > 0 
				&& Map.StarLimit < builderSim.Army.TeamCost )
			{
				errors.ConditionallyAdd(string.Format("Cannot enter battle with deck over star limit of {0}", Map.StarLimit));

				res = false;
			}
			
			if ( builderSim != null && builderSim.GeneratedBattle != null )
			{
				errors.ConditionallyAdd(string.Format("Cannot enter battle before finishing battle"));
				
				res = false;
			}
             
			return res;
		}
        
		public override Cost[] GetCosts(RTSSimulation sim)
		{
			return mCosts;
		}

		protected override void Execute(RTSSimulation sim)
		{
			RTSBuilderSim builderSim = sim as RTSBuilderSim;
			if( builderSim == null || Map == null )
			{
				BFDebug.Assert("sim == null || Map == null");
                return;
			}

			builderSim.PVEFTUEBattle = string.Empty;

			// Setup this deck to use a shared card.
			if ( builderSim.Army.FriendCardBFID != -1)
			{
				if ( builderSim.Army.FriendCardRef == RuntimeCardReference.Null )
				{
					builderSim.Army.FriendCardBFID = -1;
				}
				else
				{
					var card = builderSim.SharedCardUsageList[ builderSim.Army.FriendCardBFID ];
					if ( card != null )
					{
						if ( card.Ready == true )
						{
							card.Ready = false;
							if ( card != null && card.NumUses == 1 )
							{
								card.FirstUseTimestamp = builderSim.Now;
							}
						}
						else
						{
							// Follower is not ready.  Deactivate it.
							builderSim.Army.FriendCardRef = RuntimeCardReference.Null;
							builderSim.Army.FriendCardBFID = -1;
						}
					}
				}
			}

			var building = builderSim.InstanceTable.GetBuildingByInstanceID(builderSim.AssociatedTemple);
			ProtoBuilding protoBuilding = null;
			if (building != null)
				protoBuilding = building.ProtoBuilding;
			builderSim.UpdateGodPowersFromTemple(protoBuilding);

			builderSim.GeneratePveBattle(Map, false, false, BattleName, FTUEBattle);
		}

        public override void Save( EVVONEX.Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer )
        {
            base.Save( registry, writer );

			writer.Write( cVersion );

			// Map must be non-null here because its Id is written.
			writer.Write<ProtoId>(Map.Id);
			writer.Write( BattleName);
		}

		public override void Load( EVVONEX.Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader )
		{
			base.Load( registry, reader );
			
			ushort ver = reader.ReadVersion( cVersion );

			if ( ver >= 1 )
			{
				ProtoId mapId = reader.Read<ProtoId>();
				// Assigning through the Map setter rebuilds Cost and mCosts from the loaded map.
				Map = (ProtoMap)mapId.Proto;
			}

			// Only version 2 stored opponent builder data; it is read and discarded.
			if ( ver >= 2 && ver < 3 )
			{
				registry.Read<OpponentBuilderData>( reader );
			}

			// Below version 4 there is no name, so BattleName stays the empty string.
			if ( ver >= 4 )
			{
				BattleName = reader.ReadString();
			}
		}

	}
}
