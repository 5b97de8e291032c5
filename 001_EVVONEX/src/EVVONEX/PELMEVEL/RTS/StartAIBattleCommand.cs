/*
 * Starts an AI battle for the quest stored in Quest. The only requirement is a builder simulation;
 * Execute refreshes god powers from the associated temple and then generates the AI battle.
 * Save/Load persist the quest id.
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
	/// <summary>
	/// Call when we want to start a AI battle.
	/// </summary>
	public sealed class StartAIBattleCommand : UserCommand
	{

		//bump up the cVersion when you change the serializer
		private const ushort cVersion = 3;

		/// <summary>
		/// Written as a ProtoId; data older than version 3 lacks it, so it keeps its default.
		/// </summary>
		public ProtoId Quest;

		public StartAIBattleCommand()
		{
		}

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

			return res;
		}

		protected override void Execute(RTSSimulation sim)
		{
			RTSBuilderSim builderSim = sim as RTSBuilderSim;
			if (builderSim == null)
			{
				BFDebug.Assert("sim == null");
				return;
			}

			// When no building matches AssociatedTemple, UpdateGodPowersFromTemple is still
			// called, with null.
			var building = builderSim.InstanceTable.GetBuildingByInstanceID(builderSim.AssociatedTemple);
			ProtoBuilding protoBuilding = null;
			if (building != null)
				protoBuilding = building.ProtoBuilding;
			builderSim.UpdateGodPowersFromTemple(protoBuilding);

			builderSim.GenerateAIBattle(Quest);
		}

        public override void Save( EVVONEX.Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer )
        {
            base.Save( registry, writer );

			writer.Write( cVersion );
   
            writer.Write<ProtoId>(Quest);
        }
		
        public override void Load( EVVONEX.Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader )
        {
            base.Load( registry, reader );
            
			ushort ver = reader.ReadVersion( cVersion );

			// Versions 1 and 2 stored a string where the quest id now goes; it is read and
			// discarded to keep the stream aligned.
			if ( ver <= 2 )
			{
				reader.ReadString();
			}

			if (ver >= 3)
			{
				Quest = reader.Read<ProtoId>();
        	}
		}
	}
}
