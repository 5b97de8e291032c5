/*
 * Defines a user command that has no fields of its own beyond a format version. RequirementsMet
 * passes whenever the simulation is an RTSBuilderSim and adds an error otherwise.
 */
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
	public sealed class RemovePVPBattleCommand : UserCommand
	{

		#region Constructor
		public RemovePVPBattleCommand()
		{

		}
        #endregion

        #region Public Properties

        #endregion

        #region Simulation Methods

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
		{
			bool ok = true;

			RTSBuilderSim builderSim = sim as RTSBuilderSim;
			if(builderSim == null)
			{
				errors.ConditionallyAdd("Incorrect simulation type.");
				ok = false;
			}

			return ok;
		}

		protected override void Execute(RTSSimulation sim)
		{
			RTSBuilderSim builderSim = sim as RTSBuilderSim; 

			if (builderSim == null)
			{
				BFDebug.Assert("builderSim == null");
				return;
			}
		}
        #endregion

        #region Serialization
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            // Only the version number follows the base data, and Load reads no further fields for
            // version 1.
            writer.Write(cVersion);
		}

		public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
		{
			base.Load(registry, reader);
			ushort version = reader.ReadVersion(cVersion);
			
			if (version >= 1)
			{
			}
		}
		#endregion

		private const ushort cVersion = (1);
	}
}
