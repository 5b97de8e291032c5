/*
 * Holds feed type names and a feed lifetime. PostFeedMessage assembles a feed data dictionary from
 * a user message and any extra parameters. GetCurrentTimePeriodForSocialReward turns the
 * simulation's current time into a daily period number through TimeUtils.
 */
using EVVONEX;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System.Collections.Generic;
using UnityEngine;

public sealed class FeedManager
{
	public const string FeedTypeLike = "like";
	public const string FeedTypeComment = "comment";
	public const string FeedTypeView = "view";
	public const string FeedTypeReshare = "reshare";

	/// <summary>
	/// 14 days in milliseconds: 14 × 24 × 60 × 60 × 1000 = 1,209,600,000.
	/// </summary>
	public static long FEED_LIFETIME = 14L * 24L * 60L * 60L * 1000L;

	public static void PostFeedMessage(RTSBuilderSim sim, ProtoFeedType feedType, string userMessage, Dictionary<string, object> additionalData, string shareKey = "")
	{
		Dictionary<string, object> feedData = new Dictionary<string, object>();

		// Every '|' becomes a space, so the stored message never contains a pipe.
		string sanitazedMessage = userMessage.Replace('|' , ' ');
		feedData.Add("msg", sanitazedMessage );

		//inject more additional parameter into the data
		if (additionalData != null)
		{
			foreach(KeyValuePair<string, object> parameter in additionalData)
			{
				// The indexer assigns rather than adds, so extra parameters overwrite keys that
				// are already set, including "msg", and never throw on a duplicate key.
				feedData[parameter.Key] = parameter.Value;
			}
		}
	}

	public static long GetCurrentTimePeriodForSocialReward(RTSSimulation sim)
	{
		const int HOURS_IN_A_DAY = 24;
		// 60 × 60 × 24 = 86,400 seconds, so each period is one day long.
		int secondsInTimeChunk = 60 * 60 * HOURS_IN_A_DAY;
		int timeOffset = -6;

		return TimeUtils.AbsoluteTimeChunkFromUnixEpoch(sim.Now, secondsInTimeChunk, timeOffset);
	}
}
