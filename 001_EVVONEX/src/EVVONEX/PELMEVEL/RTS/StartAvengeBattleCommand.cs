/*
 * Starts an avenge battle against the opponent held in the simulation's AvengeNodeData. The cost
 * is the attack resource and amount of the rank that matches the player's XP; it is built on the
 * first GetCosts call and cached. Execute requires the avenge node and its builder data, refreshes
 * god powers from the associated temple, and then calls GenerateAvengeBattle. Serialization
 * carries only the version.
 */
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
	/// Used when you want to do a avenge battle.
	/// </summary>
	///--------------------------------------------------------------------
	public sealed class StartAvengeBattleCommand : UserCommand
	{
		/// <summary>
		/// Filled once by GetCosts and never cleared, so later calls return the first result even
		/// if the player's XP has changed.
		/// </summary>
		private Cost[]				mCosts;

		//bump up the cVersion when you change the serializer
		private const ushort cVersion = 1;

		public StartAvengeBattleCommand()
		{
		}

		public BuilderResourceCost Cost { get; private set; }

		public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
		{
			//first we have to check that we have the correct types
			RTSBuilderSim builderSim = sim as RTSBuilderSim;

			if ( builderSim == null )
			{
				errors.ConditionallyAdd("Incorrect simulation type.");

				return false;
			}

			return true;
		}

		/// <summary>
		/// Casts sim directly, so it must be an RTSBuilderSim here. Example: a rank with
		/// AttackResource Gold and AttackCost 200 gives a single cost of 200 Gold.
		/// </summary>
		public override Cost[] GetCosts(RTSSimulation sim)
		{
			if (mCosts == null)
			{
				ProtoPlayerRank rank = RTSData.LoadedData.GetPlayerRankForXp(((RTSBuilderSim)sim).PlayerXp);
				Cost = new BuilderResourceCost(rank.AttackResource, rank.AttackCost);
				mCosts = new Cost[1] { Cost };
			}
			return mCosts;
		}

		protected override void Execute(RTSSimulation sim)
		{
			RTSBuilderSim builderSim = sim as RTSBuilderSim;
			if (builderSim == null)
			{
				BFDebug.Assert("sim == null || Map == null");
				return;
			}
			
			// Ensure we've got the avenge node setup.
			if ( builderSim.AvengeNodeData == null )
			{
				BFDebug.Assert("AvengeNodeData is null");
                return;
			}

			if ( builderSim.AvengeNodeData.BuilderData == null)
			{
				BFDebug.Assert("Opponent data for avenge is not available");
                return;
			}

			var building = builderSim.InstanceTable.GetBuildingByInstanceID(builderSim.AssociatedTemple);
			ProtoBuilding protoBuilding = null;
			if (building != null)
				protoBuilding = building.ProtoBuilding;
			builderSim.UpdateGodPowersFromTemple(protoBuilding);

			builderSim.GenerateAvengeBattle(false);
		}

        public override void Save( EVVONEX.Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer )
        {
            base.Save( registry, writer );
            
			writer.Write( cVersion );
        }
        
        public override void Load( EVVONEX.Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader )
        {
            base.Load( registry, reader );
            
			// Only the version is read, because the command has no serialized fields.
			ushort ver = reader.ReadVersion( cVersion );
		}

	}
}
