using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;

namespace EVVONEX.PELMEVEL.RTS
{
	/// <summary>
	/// Claims the available social reward points of the last period as gold.
	/// </summary>
	public sealed class CollectSocialRewardCommand : UserCommand
	{

		private const ushort cVersion = 1;

		/// <summary>
		/// Initializes a new instance of the <see cref="CollectSocialRewardCommand" /> class.
		/// </summary>
		public CollectSocialRewardCommand()
		{
		}

		/// <summary>
		/// Returns true if there are unclaimed reward points for the last period.
		/// </summary>
		public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
		{
			var requirementsMet = true;

			var builderSim = sim as RTSBuilderSim;
			if (builderSim == null)
			{
				HelperExtensions.ConditionallyAdd(errors, "Incorrect simulation type.");
				return false;
			}

            
			var timePeriod = (int)FeedManager.GetCurrentTimePeriodForSocialReward(sim);
            var maxPeriodAdvanced = timePeriod - 1;
			if (builderSim.LastDaySocialRewardClaimed >= maxPeriodAdvanced)
			{
				HelperExtensions.ConditionallyAdd(errors, "Already claimed.");
				requirementsMet = false;
			}

			if (builderSim.SocialRewardPointsAvailable <= 0)
			{
				HelperExtensions.ConditionallyAdd(errors, "No rewards to claim.");
				requirementsMet = false;
			}

			if (builderSim.SocialRewardPointsDay != maxPeriodAdvanced)
			{
				HelperExtensions.ConditionallyAdd(errors, "Reward points not updated on the server yet.");
				requirementsMet = false;
			}

			return requirementsMet;
		}

        

		protected override void Execute(RTSSimulation sim)
		{
			var builderSim = sim as RTSBuilderSim;
			if (builderSim == null)
			{
				BFDebug.Assert("builderSim == null");
				return;
			}

			var timePeriod = (int)FeedManager.GetCurrentTimePeriodForSocialReward(sim);
            var maxPeriodAdvanced = timePeriod - 1;

			builderSim.AddResource(RTSResource.gold, FixedPointNumber.Create(builderSim.SocialRewardPointsAvailable), true);

			builderSim.SocialRewardPointsAvailable = 0;
			builderSim.LastDaySocialRewardClaimed = maxPeriodAdvanced;
		}


		/// <summary>
		/// Stores the contents of the command into a BinaryWriter.
		/// </summary>
		/// <param name="registry">Registry to use to serialize object references.</param>
		/// <param name="writer">Writer to store the data in.</param>
		public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
		{
			base.Save(registry, writer);
			writer.Write(cVersion);
		}

		/// <summary>
		/// Populates the contents of the Command from a BinaryReader.
		/// </summary>
		/// <param name="registry">Registry to use to deserialize object references.</param>
		/// <param name="reader">BinaryReader containing data previously written with Save.</param>
		public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
		{
			base.Load(registry, reader);
			var version = reader.ReadVersion(cVersion);

			if (version >= 1)
			{

			}
		}
	}
}
