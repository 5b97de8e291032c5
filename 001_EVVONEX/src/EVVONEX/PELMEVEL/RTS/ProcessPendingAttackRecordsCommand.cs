/*
 * Makes the builder simulation's attack record manager process the player's pending attack
 * records. RequirementsMet and Execute both require a builder simulation that has a manager, and
 * serialization carries nothing but the version.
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
	/// Processes the pending attack records of the player.
	/// </summary>
	public sealed class ProcessPendingAttackRecordsCommand : UserCommand
	{
		//bump up the cVersion when you change the serializer
		private const ushort cVersion = 1;

		public ProcessPendingAttackRecordsCommand()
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

			// Runs only when the type check passed, so a wrong simulation type yields a single
			// error.
			if ( builderSim != null && builderSim.AttackRecordManager == null )
			{
				errors.ConditionallyAdd("Missing Attack Record Manager.");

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

			// Execute repeats the checks from RequirementsMet, asserting and returning rather than
			// calling into a missing manager.
			if ( builderSim.AttackRecordManager == null )
			{
				BFDebug.Assert("builderSim.AttackRecordManager == null");
				return;
			}

			builderSim.AttackRecordManager.ProcessAttackRecords();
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
			
			// Version 1 has no payload beyond the base data.
			if ( ver >= 1 )
			{
			}
		}

	}
}
