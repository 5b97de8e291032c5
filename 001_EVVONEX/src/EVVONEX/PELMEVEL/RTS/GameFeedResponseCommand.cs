using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;


namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Command used for game feeds triggered by an in-game conditions
    /// </summary>
    public sealed class GameFeedResponseCommand : UserCommand
    {
        /// <summary>
        /// The version of the file format written by this command.
        /// </summary>
        private const ushort cVersion = 1;

        private string mFeedId = string.Empty;
        private long mFeedBFID = -1;
        private long mFeedTimeStamp;
        private string mType = string.Empty;
        private string mMessage = string.Empty;
        private string mKey = string.Empty;
        private string mMsgType = "user";
        private string mMsgType2 = "";

        public GameFeedResponseCommand() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="GameFeedResponseCommand"/> class.
        /// </summary>
        public GameFeedResponseCommand(string feedId, long feedBFID, long feedTimeStamp, string type, string message, string msgType, string msgType2, string key)
        {
            mFeedId = feedId;
            mFeedBFID = feedBFID;
            mFeedTimeStamp = feedTimeStamp;
            mType = type;
            mMessage = message;
            mKey = key;
            mMsgType = msgType;
            mMsgType2 = msgType2;
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            bool requirementsMet = true;

            var builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                HelperExtensions.ConditionallyAdd(errors, "Incorrect simulation type.");
                return false;
            }
            
            //if player has already responded, dont let them
            if (mType == "like" && builderSim.HaveRespondedToGameFeed(mFeedId, mType))
            {
                HelperExtensions.ConditionallyAdd(errors, "Already liked.");
                requirementsMet = false;
            }

            if (mType == "like" && builderSim.Player.BFID == mFeedBFID)
            {
                HelperExtensions.ConditionallyAdd(errors, "Cannot like your own post.");
                requirementsMet = false;
            }

            if (mFeedTimeStamp < builderSim.Now.ToMillisecondsSinceUnixEpoch() - FeedManager.FEED_LIFETIME)
            {
                HelperExtensions.ConditionallyAdd(errors, "Game Feed too old to publish a response.");
                requirementsMet = false;
            }

            return requirementsMet;
        }

        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");
                return;
            }

            builderSim.AddGameFeedResponse(mFeedId, mFeedTimeStamp, mType);
            if (mType == "like")
            {
                builderSim.SimStats.StoreGamefeedLike();
            }
            else if (mType == "reshare")
            {
                builderSim.SimStats.StoreGamefeedShare();
            }
		}
        #region Serialization

        /// <summary>
        /// Stores the contents of the command into a BinaryWriter.
        /// </summary>
        /// <param name="registry">Registry to use to serialize object references.</param>
        /// <param name="writer">Writer to store the data in.</param>
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);

            writer.Write(mFeedId ?? string.Empty);
            writer.Write7BitEncodedInt64(mFeedBFID);
            writer.Write7BitEncodedInt64(mFeedTimeStamp);
            writer.Write(mType ?? string.Empty);
            writer.Write(mMessage ?? string.Empty);
            writer.Write(mKey ?? string.Empty);
            writer.Write(mMsgType ?? string.Empty);
            writer.Write(mMsgType2 ?? string.Empty);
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
                mFeedId = reader.ReadString();
                mFeedBFID = reader.Read7BitEncodedInt64();
                mFeedTimeStamp = reader.Read7BitEncodedInt64();
                mType = reader.ReadString();
                mMessage = reader.ReadString();
                mKey = reader.ReadString();
                mMsgType = reader.ReadString();
                mMsgType2 = reader.ReadString();
            }

        }

        #endregion

    }
}
