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
	/// Call from UI when they hit 'fight' on scouting UI screen.
	/// </summary>
	public sealed class StartScoutedBattleCommand : UserCommand
	{
		private Cost[]				mCosts;

		//bump up the cVersion when you change the serializer
		private const ushort cVersion = 2;

		public StartScoutedBattleCommand()
		{
		}

		/// <summary>
		/// Set only by GetCosts for non-PvP battles; stays null for PvP.
		/// </summary>
		public BuilderResourceCost Cost { get; private set; }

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
			else if (builderSim.GeneratedBattle == null)
			{
				errors.ConditionallyAdd("Scouting should have created a GeneratedBattle.");

				res = false;
			}
			
			return res;
		}

		/// <summary>
		/// Results are cached in mCosts, so the cost is fixed the first time this is called. It
		/// assumes GeneratedBattle is set, which RequirementsMet checks.
		/// </summary>
		public override Cost[] GetCosts(RTSSimulation sim)
		{
			RTSBuilderSim builderSim = sim as RTSBuilderSim;

			if (builderSim != null)
			{
				if (mCosts == null)
				{
					// PvP battles cost nothing here and leave mCosts null, so later calls
					// recompute this.
					if (builderSim.GeneratedBattle.IsPvp == true)
					{
						return null;
					}
					else
					{
						// The price comes from the map of the generated opponent, in that map's
						// attack resource.
						int woodCost = builderSim.GeneratedBattle.OpponentData.Map.CostToAttack;
						Cost = new BuilderResourceCost(builderSim.GeneratedBattle.OpponentData.Map.ResourceToAttack, woodCost);
						mCosts = new Cost[1] { Cost };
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

			// Execute relies on GetCosts having run first. A non-PvP battle without cached costs
			// is refused.
			if( mCosts == null && builderSim.GeneratedBattle.IsPvp == false )
			{
				// No wood was specified. Fail because we won't be able to apply rewards without it.
				BFDebug.Assert( "no costs could be calculated specified" );
				return;
			}

			// What sort of places can we scout?
			if ( builderSim.GeneratedBattle.IsPvp == true )
			{
				// Scouting a burger.
				//  Can't do this anymore, were going to do this by pressing 'fight' after scouting and the fight going to a loading state wheither the data has been given or not.
			}
			else if ( builderSim.GeneratedBattle.IsPvE  == true )
			{
				// Scouting a PVE battle.
			}
		}

        public override void Save( EVVONEX.Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer )
        {
            base.Save( registry, writer );

			writer.Write( cVersion );
        }

		public override void Load( EVVONEX.Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader )
		{
			base.Load( registry, reader );
			
			ushort ver = reader.ReadVersion( cVersion );
			
			// Version 1 stored a map id and a bfid. They are read and thrown away so the stream
			// stays aligned; version 2 stores nothing of its own.
			if( ver >= 1 && ver < 2 )
			{
				reader.Read<ProtoId>();
				reader.ReadInt64();
			}
		}
	}
}
