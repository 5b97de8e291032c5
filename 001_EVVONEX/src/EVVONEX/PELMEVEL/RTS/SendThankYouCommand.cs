/*
 * A user command that empties the army's friend card slot after the player thanks the friend whose
 * card is in it. RequirementsMet only passes when the simulation is a builder sim, the friend has
 * a record in SharedCardUsageList and that friend is the one currently in the slot. Execute then
 * writes the same empty state (-1 and a null card reference) that SetFriendCardCommand accepts.
 */
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
	public sealed class SendThankYouCommand : UserCommand
	{
		public long FriendBFID;
		private const ushort cVersion = 1;

		public SendThankYouCommand()
		{
		}

		public SendThankYouCommand(long friendBFID)
		{
			this.FriendBFID = friendBFID;
		}

		/// <summary>
		/// Each check reports one error and returns at once, so at most one error message is added.
		/// </summary>
		public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
		{
			bool result = true;
			RTSBuilderSim builderSim = sim as RTSBuilderSim;
			if (builderSim == null)
			{
				errors.ConditionallyAdd("Incorrect simulation type.", true);
				return false;
			}
			if (!builderSim.SharedCardUsageList.ContainsKey(this.FriendBFID))
			{
				errors.ConditionallyAdd("Nothing to thank friend for.", true);
				return false;
			}
			// -1 is the empty-slot id that Execute writes below.
			if (this.FriendBFID == -1L)
			{
				errors.ConditionallyAdd("No Friend to thank", true);
				return false;
			}
			if (builderSim.Army.FriendCardBFID != this.FriendBFID)
			{
				errors.ConditionallyAdd("Trying to thank wrong friend.", true);
				return false;
			}
			return result;
		}

		protected override void Execute(RTSSimulation sim)
		{
			RTSBuilderSim builderSim = sim as RTSBuilderSim;
			if (builderSim == null)
			{
				BFDebug.Assert("builderSim == null");
				return;
			}
			builderSim.Army.FriendCardBFID = -1L;
			builderSim.Army.FriendCardRef = RuntimeCardReference.Null;
		}

		public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
		{
			base.Save(registry, writer);
			writer.Write(cVersion);
			writer.Write7BitEncodedInt64(this.FriendBFID);
		}

		public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
		{
			base.Load(registry, reader);
			// The version read here must match cVersion, and the fields must be read in the same
			// order Save writes them.
			reader.ReadVersion(1, null);
			this.FriendBFID = reader.Read7BitEncodedInt64();
		}
	}
}
