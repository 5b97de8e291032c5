/*
 * Records a request to post a game feed message and replays it on a builder simulation. The
 * command carries a feed type, the user's text, optional extra key/value data and a share key. On
 * execution it posts the message through FeedManager, then fires a "share_game_feed" quest event
 * tagged with the feed type's category and subcategory. Load must read fields in the order Save
 * writes them: version, feed type reference, message, extra data as JSON text, share key.
 */
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using MiniJSON;

namespace EVVONEX.PELMEVEL.RTS
{
	public sealed class ShareGameFeedCommand : UserCommand
	{

		private const ushort cVersion = 1;
		private ProtoFeedType mFeedType;
		private string mShareKey = string.Empty;
		private string mUserMessage = string.Empty;
		private Dictionary<string, object> mAdditionalData;

		public ShareGameFeedCommand()
		{
		}

		public ShareGameFeedCommand(ProtoFeedType feedType, string userMessage, Dictionary<string, object> additionalData, string shareKey = "")
		{
			mFeedType = feedType;
			mUserMessage = userMessage;
			mShareKey = shareKey;
			mAdditionalData = additionalData;
		}

		public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
		{
			var requirementsMet = true;

			var builderSim = sim as RTSBuilderSim;
			// Simulation type is the only requirement checked, so any feed type or message is
			// accepted here.
			if (builderSim == null)
			{
				HelperExtensions.ConditionallyAdd(errors, "Incorrect simulation type.");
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

			FeedManager.PostFeedMessage(builderSim, mFeedType, mUserMessage, mAdditionalData, mShareKey);
            // Reads Category and SubCategory from mFeedType, so a feed type must be set before
            // this command runs.
            builderSim.QuestManager.OnEventFired(new EventDescription("share_game_feed", mFeedType.Category, mFeedType.SubCategory, "1"));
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
			writer.WriteProtoRef(mFeedType);
			writer.Write(mUserMessage);

			// A null mAdditionalData is written as an empty string, and Load skips deserializing
			// empty text, so null stays null after a round trip.
			var dictionary = string.Empty;
			if (mAdditionalData != null)
			{
				 dictionary = Json.Serialize(mAdditionalData);
			}
			writer.Write(dictionary);
			writer.Write(mShareKey);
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
				mFeedType = reader.ReadProtoRef<ProtoFeedType>();
				mUserMessage = reader.ReadString();

				var dictionary = reader.ReadString();
				if (!string.IsNullOrEmpty(dictionary))
				{
                    // If the JSON's top level is not an object, the cast leaves mAdditionalData
                    // null.
                    mAdditionalData = Json.Deserialize(dictionary) as Dictionary<string, object>;
				}

                mShareKey = reader.ReadString();
			}
		}
	}
}
