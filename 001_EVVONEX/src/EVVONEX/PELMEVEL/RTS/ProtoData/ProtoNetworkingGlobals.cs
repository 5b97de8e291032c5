using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Collections;
using EVVONEX.Server;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Section of ProtoGlobals: connection settings. RTSData.DeserializeFromBytes applies them
    /// once the globals are chosen: the general ones to the app and the sims, the request ones to
    /// RequestManager. The defaults are RequestManager's own.
    /// </summary>
    public sealed class ProtoNetworkingGlobals
    {
        /// <summary>
        /// Whether a long pause of the app (its session most likely expired) restarts it.
        /// </summary>
        public bool ApplicationPausedTimeThresholdForRestartEnabled = false;

        /// <summary>
        /// How long the app may stay paused before it restarts.
        /// </summary>
        public TimeSpan ApplicationPausedTimeThresholdForRestart = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Whether the sims' server-side log lines are kept.
        /// </summary>
        public bool ServerLoggingEnabled = true;

        /// <summary>
        /// Retries of a failed asynchronous request; must stay below the number of retry delays.
        /// </summary>
        public int NonSynchronousRequestMaxRetries = 3;

        /// <summary>
        /// Seconds the request queue waits before each retry of an asynchronous request.
        /// </summary>
        public List<float> NonSynchronousRequestRetryDelays = new List<float> { 0f, 0.1f, 2f, 5f };

        /// <summary>
        /// Seconds before an asynchronous request times out.
        /// </summary>
        public float NonSynchronousRequestTimeoutDelay = 70f;

        /// <summary>
        /// Seconds between retries of a synchronous request.
        /// </summary>
        public float SynchronousRequestRetryDelay = 2f;

        /// <summary>
        /// Time before a synchronous request times out (which needs a session restart).
        /// </summary>
        public TimeSpan SynchronousRequestTimeOutDelay = TimeSpan.FromSeconds(20);

        /// <summary>
        /// RequestCategory values sent through the synchronous bucket (Sim and App unless set).
        /// </summary>
        public BitVector32 SynchronousRequestCategories = DefaultSynchronousRequestCategories();

        public ProtoNetworkingGlobals()
        {
        }

        private static BitVector32 DefaultSynchronousRequestCategories()
        {
            var categories = new BitVector32();
            categories[(int)RequestCategory.Sim] = true;
            categories[(int)RequestCategory.App] = true;
            return categories;
        }

        /// <summary>
        /// Applies the settings that are not RequestManager's: the restart after a long pause and
        /// the sims' server logging.
        /// </summary>
        public void ApplyGeneralSettings()
        {
            EVVONEX.Anvil.Anvil.ApplicationPausedTimeThresholdForRestartEnabled = ApplicationPausedTimeThresholdForRestartEnabled;
            EVVONEX.Anvil.Anvil.ApplicationPausedTimeThresholdForRestart = ApplicationPausedTimeThresholdForRestart;

            AttackRecordManager.ServerLoggingEnabled = ServerLoggingEnabled;
            RTSWorldManager.ServerLoggingEnabled = ServerLoggingEnabled;
            QuestManager.ServerLoggingEnabled = ServerLoggingEnabled;
            SimStats.ServerLoggingEnabled = ServerLoggingEnabled;
        }

        /// <summary>
        /// Applies the retry, time-out and category settings to RequestManager. With no retry
        /// delays the manager keeps its own; more retries than delays are cut down to fit.
        /// </summary>
        public void ApplyRequestManagerSettings()
        {
            if (NonSynchronousRequestRetryDelays != null && NonSynchronousRequestRetryDelays.Count > 0)
            {
                RequestManager.NonSynchronousRequestRetryDelays = NonSynchronousRequestRetryDelays.ToArray();
            }

            int maxRetries = NonSynchronousRequestMaxRetries;
            int delayCount = RequestManager.NonSynchronousRequestRetryDelays.Length;
            if (maxRetries >= delayCount)
            {
                BFDebug.Assert("NonSynchronousRequestMaxRetries ({0}) must stay below the number of retry delays ({1})", maxRetries, delayCount);
                maxRetries = delayCount - 1;
            }
            RequestManager.NonSynchronousRequestMaxRetries = (maxRetries > 0) ? maxRetries : 0;

            RequestManager.NonSynchronousRequestTimeoutDelay = NonSynchronousRequestTimeoutDelay;
            RequestManager.SynchronousRequestRetryDelay = SynchronousRequestRetryDelay;
            RequestManager.SynchronousRequestTimeOutDelay = SynchronousRequestTimeOutDelay;
            RequestManager.SynchronousRequestCategories = SynchronousRequestCategories;
        }

        /// <summary>
        /// Reads the general settings, then the request settings, in declaration order: bool,
        /// time (7-bit ticks), bool, 7-bit int, float list (count then 4-byte floats), float,
        /// float, time, BitVector32.
        /// </summary>
        public void Load(BinaryReader reader)
        {
            ApplicationPausedTimeThresholdForRestartEnabled = reader.ReadBoolean();
            ApplicationPausedTimeThresholdForRestart = reader.ReadTimeSpan();
            ServerLoggingEnabled = reader.ReadBoolean();

            NonSynchronousRequestMaxRetries = reader.ReadPositiveInt32();
            NonSynchronousRequestRetryDelays = reader.ReadList(NonSynchronousRequestRetryDelays);
            NonSynchronousRequestTimeoutDelay = reader.ReadSingle();
            SynchronousRequestRetryDelay = reader.ReadSingle();
            SynchronousRequestTimeOutDelay = reader.ReadTimeSpan();
            SynchronousRequestCategories = reader.Read<BitVector32>();
        }
    }
}
