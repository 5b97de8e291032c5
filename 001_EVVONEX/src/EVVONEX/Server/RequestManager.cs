/*
 * Queues server requests into two buckets, each sending at most one request at a time through
 * Unity coroutines on a single GameObject. Failed sends are retried after delays, and the code
 * keeps per-category counts of queued requests. Initialize must run first: it creates the
 * component, whose constructor builds the static buckets and the count array, and it loads any
 * response errors saved in PlayerPrefs. QueueRequest sends each request to the Synchronous or
 * NonSynchronous bucket according to its category, and the component's Update drives both buckets,
 * which time out, start or retry the head of their queue. Failures set static flags for connection
 * waits, out-of-sync replies and session restart, and QueueRequest and StartNonQueuedRequest check
 * these flags before accepting work.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using EVVONEX;
using EVVONEX.Core.Time;
using MiniJSON;
using EVVONEX.Core;
using EVVONEX.Core.Collections;

namespace EVVONEX.Server
{
	public class RequestManager : MonoBehaviour
	{
		/// <summary>
		/// Record of one failed request attempt, kept in a capped list and written to PlayerPrefs
		/// as JSON strings so it survives between runs.
		/// </summary>
		public sealed class SavedResponseError
		{
			public SavedResponseError(string url, Response.ErrorType error, string errorMsg)
			{
				TimeStamp = DateTime.UtcNow;
				Url = url;
				Error = error;
				ErrorMessage = errorMsg;
			}

			/// <summary>
			/// Rebuilds a record from a parsed JSON object using only the short keys ts, url, err
			/// and msg. A missing key, or a value that is not a string, leaves that field at its
			/// default. A missing or unparsable timestamp becomes the Unix epoch rather than
			/// DateTime.MinValue.
			/// </summary>
			public SavedResponseError(Dictionary<string, object> jsonData)
			{
				object jsonObj;
				string jsonStr;

				if (jsonData.TryGetValue("ts", out jsonObj))
				{
					jsonStr = jsonObj as string;
					if (jsonStr != null)
					{
						long ts;
						// The timestamp is stored as a string of milliseconds since the Unix
						// epoch, matching what ToJsonData writes.
						if (Int64.TryParse(jsonStr, out ts))
							TimeStamp = TimeUtils.FromMillisecondsSinceUnixEpoch(ts);
					}
				}

				if (jsonData.TryGetValue("url", out jsonObj))
				{
					jsonStr = jsonObj as string;
					if (jsonStr != null)
						Url = jsonStr;
				}

				if (TimeStamp == DateTime.MinValue)
					TimeStamp = TimeUtils.UnixEpoch;

				if (jsonData.TryGetValue("err", out jsonObj))
				{
					jsonStr = jsonObj as string;
					if (jsonStr != null)
						jsonStr.TryParseEnum(out Error, true);
				}

				if (jsonData.TryGetValue("msg", out jsonObj))
				{
					jsonStr = jsonObj as string;
					if (jsonStr != null)
						ErrorMessage = jsonStr;
				}
			}

			public DateTime TimeStamp = DateTime.MinValue;
			public string Url;
			public Response.ErrorType Error;
			public string ErrorMessage;

			/// <summary>
			/// Every value is written as a string, including the millisecond timestamp; only the
			/// short key names (the default) are read back by the dictionary constructor.
			/// </summary>
			public Dictionary<string, string> ToJsonData(bool useMiniKeyNames = true)
			{
				var jsonData = new Dictionary<string, string>();

				jsonData.Add(useMiniKeyNames ? "ts" : "timestamp", TimeUtils.ToMillisecondsSinceUnixEpoch(TimeStamp).ToString());
				jsonData.Add("url", Url);
				jsonData.Add(useMiniKeyNames ? "err" : "error", Error.ToString());
				jsonData.Add(useMiniKeyNames ? "msg" : "message", ErrorMessage);

				return jsonData;
			}

			public override string ToString()
			{
				return string.Format("[{0}] {1} - {2}: {3}", TimeStamp, Url, Error, ErrorMessage);
			}
		}

		/// <summary>
		/// Queue entry pairing a request with its callback and the errors from its failed attempts.
		/// StartTime is both the time the current attempt began and, after a failure, the earliest
		/// time the bucket may retry it.
		/// </summary>
		private class RequestCallback
		{
			public Request Request;
			public Action<Response> Callback;
			public List<KeyValuePair<Response.ErrorType,string>> Errors;

			public int ErrorCount
			{
				get { return Errors != null ? Errors.Count : 0; }
			}

			public float RequestTime;
			public float StartTime;

			/// <summary>
			/// Deadline for a non-synchronous attempt: 70 seconds after StartTime with the default
			/// NonSynchronousRequestTimeoutDelay.
			/// </summary>
			public float NonSynchronousTimeOutTime
			{
				get { return StartTime + NonSynchronousRequestTimeoutDelay; }
			}

			/// <summary>
			/// Records a failed attempt, moves StartTime into the future so the bucket waits before
			/// retrying, and persists the error. Synchronous entries always wait
			/// SynchronousRequestRetryDelay (2 s). Non-synchronous entries use
			/// NonSynchronousRequestRetryDelays indexed by the new error count; for example, the
			/// second failure gives ErrorCount 2 and a 2 s wait. With the default three retries the
			/// index runs from 1 to 3, all inside the four-entry array.
			/// </summary>
			public void AddError(RequestBucketType bucketType, Response.ErrorType type, string error)
			{
				if (Errors == null)
					Errors = new List<KeyValuePair<Response.ErrorType, string>>();
				var errorKvp = new KeyValuePair<Response.ErrorType, string>(type, error);
				Errors.Add(errorKvp);

				if (bucketType == RequestBucketType.Synchronous)
					StartTime = Time.realtimeSinceStartup + SynchronousRequestRetryDelay;
				else if (bucketType == RequestBucketType.NonSynchronous && ErrorCount < NonSynchronousRequestRetryDelays.Length)
					StartTime = Time.realtimeSinceStartup + NonSynchronousRequestRetryDelays[ErrorCount];

				SaveResponseError(this, errorKvp);
			}

			/// <summary>
			/// Resets the retry count so the entry gets a fresh set of retries once the connection
			/// returns.
			/// </summary>
			public void ClearErrors()
			{
				Errors = null;
			}
		}

		/// <summary>
		/// cMaxCount is the number of buckets and bounds every loop over sRequestBuckets.
		/// </summary>
		private enum RequestBucketType
		{
			Synchronous,
			NonSynchronous,
			cMaxCount,
		}

		/// <summary>
		/// FIFO of requests for one bucket type. Current is the head entry while it is being sent
		/// and null otherwise. The head is dequeued only when its request completes, so a failed
		/// attempt leaves it in place to be retried.
		/// </summary>
		private sealed class RequestsBucket
		{
			public RequestBucketType BucketType;
			public Queue<RequestCallback> Requests;
			public RequestCallback Current;
			
			public RequestsBucket(RequestBucketType type)
			{
				BucketType = type;
				Requests = new Queue<RequestCallback>();
				Current = null;
			}

			public int RequestCount
			{
				get { return Requests != null ? Requests.Count : 0; }
			}

			/// <summary>
			/// True while the head entry waits out a retry delay set by AddError; PumpQueue starts
			/// nothing until that entry's StartTime has passed.
			/// </summary>
			public bool IsDelayingRequestQueue
			{
				get { return Current == null && Requests != null && Requests.Count > 0 && Requests.Peek().StartTime > Time.realtimeSinceStartup; }
			}

			/// <summary>
			/// Aborts the request in flight before dropping all queued entries; category counts are
			/// reset separately by ClearRequestQueue.
			/// </summary>
			public void Clear()
			{
				if (Current != null)
				{
					Current.Request.Abort();
					Current = null;
				}
				Requests.Clear();
			}

			/// <summary>
			/// RequestTime keeps the queueing time, whereas StartTime is overwritten for each
			/// attempt.
			/// </summary>
			public void QueueRequest(Request req, Action<Response> callback)
			{
				Requests.Enqueue(new RequestCallback
				{
					Request = req,
					Callback = callback,
					RequestTime = Time.realtimeSinceStartup
				});
				UpdateQueuedRequestCategoryCounts(req, true);
			}

			/// <summary>
			/// Runs each frame from RequestManager.Update. The type-specific check runs first, so a
			/// timed-out request is marked before PumpQueue looks for a free slot.
			/// </summary>
			public void Update()
			{
				switch (BucketType)
				{
					case RequestBucketType.Synchronous:
						SynchronousUpdate();
						break;
					case RequestBucketType.NonSynchronous:
						NonSynchronousUpdate();
						break;
					default:
						BFDebug.Assert("Unreachable: " + BucketType);
						break;
				}

				PumpQueue();				
			}

			private void SynchronousUpdate()
			{
			}

			private void NonSynchronousUpdate()
			{
				// Only a running request past its deadline is marked. Current is not cleared here,
				// so the bucket stays busy until a completion handler or Clear resets it.
				if(Current != null && Current.Request.Running && Current.NonSynchronousTimeOutTime < Time.realtimeSinceStartup)
				{
					MarkRequestAsTimedOut(Current.Request);
				}
			}

			/// <summary>
			/// Starts the head entry only if the bucket is idle, not in a retry delay and not
			/// globally paused; the NonSynchronous bucket also waits while
			/// IsWaitingForActiveConnection is set. The entry is peeked, not dequeued, and its
			/// StartTime is set to now for the timeout check.
			/// </summary>
			private void PumpQueue()
			{
				if (Current != null || IsDelayingRequestQueue || PauseRequestQueue)
					return;

				if (BucketType == RequestBucketType.NonSynchronous && IsWaitingForActiveConnection)
					return;
				
				if (Requests.Count > 0 && sInstance.gameObject != null)
				{
					Current = Requests.Peek();
					Current.StartTime = Time.realtimeSinceStartup;

					switch (BucketType)
					{
						case RequestBucketType.Synchronous:
							sInstance.StartCoroutine(Current.Request.Start(SynchronousRequestComplete));
							break;
						case RequestBucketType.NonSynchronous:
							sInstance.StartCoroutine(Current.Request.Start(NonSynchronousRequestComplete));
							break;
						default:
							BFDebug.Assert("Unreachable: " + BucketType);
							break;
					}
				}
			}

			/// <summary>
			/// Synchronous requests are never dropped on network failure. A connection error, or a
			/// transport error not caused by a timeout, records the error, sets
			/// IsWaitingToSendRequiredRequests and frees the slot, so the same head entry is
			/// retried after 2 s. If that flag stays set for SynchronousRequestTimeOutDelay (20 s),
			/// RequestManager.Update asks for a session restart.
			/// </summary>
			private void SynchronousRequestComplete(Response res)
			{
				if (res.Error == Response.ErrorType.Connection)
				{
					IsWaitingToSendRequiredRequests = true;
					Current.AddError(BucketType, res.Error, res.ErrorMessage);
					Current = null;
				}
				else if (res.Error == Response.ErrorType.Transport && !res.Request.TimedOut)
				{
					IsWaitingToSendRequiredRequests = true;
					Current.AddError(BucketType, res.Error, res.ErrorMessage);
					Current = null;
				}
				else
				{
					// Any response that completes the request clears the wait flag, since the
					// request was delivered.
					if (IsWaitingToSendRequiredRequests)
					{
						IsWaitingToSendRequiredRequests = false;
					}

					// A server error whose message contains OutOfSync sets the static flag, which
					// the next RequestManager.Update turns into a session restart; the response
					// still goes to the caller.
					if (res.Error == Response.ErrorType.Server && !string.IsNullOrEmpty(res.ErrorMessage) && res.ErrorMessage.Contains("OutOfSync"))
					{
						OutOfSync = true;
					}

					RequestCompleted(res);
				}
			}

			/// <summary>
			/// Connection failures are retried up to NonSynchronousRequestMaxRetries times with
			/// growing delays. After that the retry count is cleared and the whole bucket waits for
			/// connectivity instead of dropping the request.
			/// </summary>
			private void NonSynchronousRequestComplete(Response res)
			{
				//If the error is a connection issue, set the connection flag and re-queue it
				//Perform this check first to ensure that the timed out flag is honored if internet connectivity is lost
				if (res.Error == Response.ErrorType.Connection || Application.internetReachability == NetworkReachability.NotReachable)
				{
					// Example with the default of 3: failures one to three are recorded with
					// delays of 0.1, 2 and 5 s, and the fourth failure finds ErrorCount at 3 and
					// switches to waiting for a connection.
					if (Current.ErrorCount < NonSynchronousRequestMaxRetries)
					{
						string errorMsg = res.ErrorMessage;
						if (string.IsNullOrEmpty(errorMsg))
						{
							if (Application.internetReachability == NetworkReachability.NotReachable)
								errorMsg = "Internet not reachable";
							else
								errorMsg = "NO ERROR MESSAGE PROVIDED";
						}

						//The requestComplete fails for a variety of reasons, so calling it again when the connection is resumed is dangerous
						Current.AddError(BucketType, res.Error, errorMsg);
					}
					else
					{
						Current.ClearErrors();
						IsWaitingForActiveConnection = true;
					}

					Current = null;
				}
				else if (res.Error == Response.ErrorType.Transport && !res.Request.TimedOut && Current.ErrorCount < NonSynchronousRequestMaxRetries && IsRetryCode(res.ErrorResponseCode))
				{
					Current.AddError(BucketType, res.Error, res.ErrorMessage);
					Current = null;
				}
				else
				{
					RequestCompleted(res);
				}
			}

			/// <summary>
			/// Current is the queue head here because PumpQueue peeks it, so Dequeue removes
			/// exactly this entry. The slot is freed before the callback runs, so a callback may
			/// queue new requests. An exception from the callback goes to ResponseExceptionHandler,
			/// or is swallowed if none is set, so it cannot stop the queue.
			/// </summary>
			private void RequestCompleted(Response res)
			{
				RequestCallback callData = Current;
				Current = null;
				Requests.Dequeue();
				UpdateQueuedRequestCategoryCounts(callData.Request, false);
				if (callData.Callback != null)
				{
					try
					{
						callData.Callback(res);
					}
					catch (Exception e)
					{
						if (ResponseExceptionHandler != null)
							ResponseExceptionHandler(res, e);
					}
				}
			}
		}

		private const string GAME_OBJECT_NAME = "_RequestManager_Instance_";
		
		private static bool gIsUnsupportedClient = false;
		/// <summary>
		/// When true, QueueRequest, StartNonQueuedRequest and the component's Update all return
		/// early, freezing the queues.
		/// </summary>
		public static bool IsUnsupportedClient
		{
			get	{ return gIsUnsupportedClient; }
			set
			{
				var oldIsUnsupported = gIsUnsupportedClient;
				if (oldIsUnsupported == value)
					return;

				gIsUnsupportedClient = value;
			}
		}  
		/// <summary>
		/// Set by the synchronous bucket on an OutOfSync server error and cleared only by
		/// OnGameAppReset.
		/// </summary>
		public static bool OutOfSync { get; private set; }
		/// <summary>
		/// Stops both buckets from starting new attempts; requests already sending continue and can
		/// still time out.
		/// </summary>
		public static bool PauseRequestQueue { get; set; }
		public static Action<Response, Exception> ResponseExceptionHandler { get; set; }
		/// <summary>
		/// Total queued entries over both buckets, including any entry currently sending, because
		/// the head stays queued until it completes.
		/// </summary>
		public static int RequestCount
		{
			get 
			{
				int countSum = 0;
				for (RequestBucketType type = RequestBucketType.Synchronous; type < RequestBucketType.cMaxCount; type++)
				{
					countSum += sRequestBuckets[(int)type].RequestCount;
				}
				return countSum;
			}
		}

		/// <summary>
		/// Used only by the non-synchronous bucket. Each retry reads
		/// NonSynchronousRequestRetryDelays at the new error count, so if that array has no entry
		/// for a count, that retry starts without added delay.
		/// </summary>
		public static int NonSynchronousRequestMaxRetries = 3;
		// After first retry will block the queue an increasingly long amount of time
		public static float[] NonSynchronousRequestRetryDelays = { 0f, 0.1f, 2f, 5f };
		/// <summary>
		/// Seconds a non-synchronous attempt may run before it is marked timed out.
		/// </summary>
		public static float NonSynchronousRequestTimeoutDelay = 70;
		
		/// <summary>
		/// Seconds between synchronous retries; the next field is how long the synchronous bucket
		/// may keep failing before a restart is requested.
		/// </summary>
		public static float SynchronousRequestRetryDelay = 2;
		public static TimeSpan SynchronousRequestTimeOutDelay = TimeUtils.FromSeconds(20);
		/// <summary>
		/// Categories whose requests go to the Synchronous bucket; entries 1 and 2 are set by the
		/// static constructor.
		/// </summary>
		public static BitVector32 SynchronousRequestCategories = new BitVector32();

		private static RequestManager sInstance;
		private static RequestsBucket[] sRequestBuckets;
		/// <summary>
		/// Queued-request counts per RequestCategory value. The constructor sizes the array at 7,
		/// so every category must convert to an index below 7.
		/// </summary>
		public static ushort[] sQueuedRequestCategoryCounts;
		private static bool sIsWaitingToSendRequiredRequests = false;
		private static DateTime sIsWaitingToSendRequiredRequestsStartTime = DateTime.MinValue;
		/// <summary>
		/// The setter stamps the start time on a false-to-true change and resets it on
		/// true-to-false, so repeated sets to true keep the original time.
		/// </summary>
		public static bool IsWaitingForActiveConnection
		{
			get	{ return sIsWaitingForActiveConnection; }
			private set
			{
				var oldIsWaitingForActiveConnection = sIsWaitingForActiveConnection;
				if (oldIsWaitingForActiveConnection == value)
					return;

				if (value)
					sIsWaitingForActiveConnectionStartTime = DateTime.UtcNow;
				else
					sIsWaitingForActiveConnectionStartTime = DateTime.MinValue;

				sIsWaitingForActiveConnection = value;
			}
		}

		private static bool sIsWaitingForActiveConnection = false;
		private static DateTime sIsWaitingForActiveConnectionStartTime = DateTime.MinValue;
		public static TimeSpan TimeSpentWaitingForActiveConnection
		{
			get
			{
				if (sIsWaitingForActiveConnection)
					return DateTime.UtcNow - sIsWaitingForActiveConnectionStartTime;

				return TimeSpan.Zero;
			}
		}
		
		/// <summary>
		/// Same start-time handling as IsWaitingForActiveConnection; Update compares the elapsed
		/// wait with SynchronousRequestTimeOutDelay.
		/// </summary>
		public static bool IsWaitingToSendRequiredRequests
		{
			get { return sIsWaitingToSendRequiredRequests; }
			private set
			{
				var oldIsWaitingToSendRequiredRequests = sIsWaitingToSendRequiredRequests;
				if (oldIsWaitingToSendRequiredRequests == value)
					return;

				if (value)
					sIsWaitingToSendRequiredRequestsStartTime = DateTime.UtcNow;
				else
					sIsWaitingToSendRequiredRequestsStartTime = DateTime.MinValue;

				sIsWaitingToSendRequiredRequests = value;
			}
		}
		public static TimeSpan TimeSpentWaitingToSendRequiredRequests
		{
			get
			{
				if (sIsWaitingToSendRequiredRequests)
					return DateTime.UtcNow - sIsWaitingToSendRequiredRequestsStartTime;

				return TimeSpan.Zero;
			}
		}

		private static bool sSessionRequiresRestart = false;
		
		/// <summary>
		/// Keep track of whether the session should be restarted to flush the stalled queue.
		/// This will be set to true if: we are out of sync, or connection issues and sending required requests are keep happening.
		/// </summary>
		public static bool SessionRequiresRestart
		{
			get { return sSessionRequiresRestart; }
		}

		public static Action<SessionRequiresRestartReason> SessionRequiresRestartHandler;

		/// <summary>
		/// Latches the flag and calls the handler once. Later calls are ignored until
		/// OnGameAppReset clears the flag, so the handler receives only the first reason.
		/// </summary>
		public static void SetSessionRequiresRestart(SessionRequiresRestartReason reason)
		{
			if (SessionRequiresRestart)
				return;

			sSessionRequiresRestart = true;

			if (SessionRequiresRestartHandler != null)
				SessionRequiresRestartHandler(reason);
		}

		static RequestManager()
		{
			SynchronousRequestCategories[1] = true;
			SynchronousRequestCategories[2] = true;
		}

		/// <summary>
		/// Request manager handles two buckets of requests that get queued and chewed on: Synchronous and Non-Synchronous
		/// </summary>
		public RequestManager()
		{
			// Runs for each component instance and replaces the static buckets, so Initialize must
			// create the single instance before any static member reads sRequestBuckets or the
			// counts array.
			sRequestBuckets = new RequestsBucket[(int)RequestBucketType.cMaxCount];
			for (RequestBucketType type = RequestBucketType.Synchronous; type < RequestBucketType.cMaxCount; type++)
			{
				sRequestBuckets[(int)type] = new RequestsBucket(type);
			}

			sQueuedRequestCategoryCounts = new ushort[7];
		}

		/// <summary>
		/// Checks if there are Synchronous Requests in the Queue
		/// </summary>
		private static bool HasSynchronousRequests
		{
			get
			{
				// True if any synchronous category has a nonzero queued count; the scan covers
				// only the seven indices of the counts array.
				bool hasSynchronous = false;
				for (var i = 0; i < sQueuedRequestCategoryCounts.Length; ++i)
				{
					var isSynchronousCategory = SynchronousRequestCategories[i];
					if (!isSynchronousCategory)
						continue;

					var queuedRequestCount = sQueuedRequestCategoryCounts[i];
					if (queuedRequestCount <= 0)
						continue;

					hasSynchronous = true;
					break;
				}
				return hasSynchronous;
			}
		}

		/// <summary>
		/// Initializes this instance. Creates a new RequestManager object if no previous instance was found.
		/// </summary>
		public static void Initialize()
		{
			if (sInstance == null)
			{
				// Reuses a GameObject with the fixed name if one exists and adds the component
				// only if it is missing, so repeated calls leave a single instance.
				var go = GameObject.Find(GAME_OBJECT_NAME) ?? new GameObject(GAME_OBJECT_NAME);
				sInstance = go.GetComponent<RequestManager>();
				if (sInstance == null) sInstance = go.AddComponent<RequestManager>();
				LoadResponseErrorsFromUnityPrefs();
			}
		}

		public static void ClearRequestQueue()
		{
			// Aborts each bucket's in-flight request and empties the queues, then zeroes every
			// category count, because Clear does not decrement counts per entry.
			for (RequestBucketType type = RequestBucketType.Synchronous; type < RequestBucketType.cMaxCount; type++)
			{
				sRequestBuckets[(int)type].Clear();
			}
			Array.Clear(sQueuedRequestCategoryCounts, 0, sQueuedRequestCategoryCounts.Length);
		}

		/// <summary>
		/// Starts a fresh, non-queued request. Expects the caller to be responsible for so things like sending requests to the dustbin
		/// </summary>
		public static void StartNonQueuedRequest(Request req, Action<Response> callback)
		{
			// Sends at once on the manager's coroutine runner, outside both buckets, so there is
			// no retry, timeout, category count or pause. Only requests still in the Pending state
			// start, and a rejected request never calls back.
			if (IsUnsupportedClient)
				return;

			if (SessionRequiresRestart)
				return;

			if (sInstance == null)
				return;

			if (req.CurrentState != Request.State.Pending)
				return;

			sInstance.StartCoroutine(req.Start(res =>
			{
				callback(res);
			}));
		}

		/// <summary>
		/// Put the request onto a queue to be run, sending one at a time per bucket using sInstance
		/// </summary>
		public static void QueueRequest(Request req, Action<Response> callback)
		{
			// The request is dropped without a callback when the client is unsupported, a restart
			// is pending or Initialize has not run.
			if (IsUnsupportedClient)
				return;

			if (SessionRequiresRestart)
				return;

			if (sInstance == null)
				return;

			RequestBucketType bucketType = RequestBucketType.NonSynchronous;
			// The bucket choice depends only on the request's category flag in
			// SynchronousRequestCategories.
			if (RequestRequiresRestartOnTimeOut(req))
			{
				bucketType = RequestBucketType.Synchronous;
			}

			sRequestBuckets[(int)bucketType].QueueRequest(req, callback);
		}

		private static void MarkRequestAsTimedOut(Request request)
		{
			// Removes the timed-out request from its category count and flags the request itself.
			UpdateQueuedRequestCategoryCounts(request, false);
			request.MarkAsTimedOut();
		}

		private static void UpdateQueuedRequestCategoryCounts(Request request, bool increment)
		{
			// Adjusts one category's count within 0 to ushort.MaxValue; a step past either end is
			// logged and skipped, leaving the count unchanged.
			ushort count = sQueuedRequestCategoryCounts[(int)request.Category];
			if (increment)
			{
				if (count == ushort.MaxValue)
				{
					Debug.LogErrorFormat("RequestManager: Failed incrementing counts for {0} on {1}, hit ushort.MaxCount", request.Category, request.URL);
					return;
				}
				sQueuedRequestCategoryCounts[(int)request.Category] = ++count;
			}
			else
			{
				if (count == 0)
				{
					Debug.LogErrorFormat("RequestManager: Failed decrementing counts for {0} on {1}, count==0 already", request.Category, request.URL);
					return;
				}
				sQueuedRequestCategoryCounts[(int)request.Category] = --count;
			}
		}
		
		//One or more scenes reload, so we need to restart the queue from scratch
		internal static void OnGameAppReset()
		{
			// Resets only the status flags, while queued requests and category counts are kept.
			// The waiting properties are set through their setters, which also resets their start
			// times.
			sSessionRequiresRestart = false;
			IsWaitingForActiveConnection = false;
			IsWaitingToSendRequiredRequests = false;
			PauseRequestQueue = false;
			OutOfSync = false;
		}

		void Update()
		{
			// Order matters: the connectivity check runs first so the NonSynchronous bucket can
			// pump in the same frame, and the restart checks run before the buckets update.
			// Buckets still update after a restart is requested; only new QueueRequest calls are
			// refused.
			if (IsUnsupportedClient)
				return;

			if (IsWaitingForActiveConnection)
			{
				// Clears the wait as soon as reachability reports anything other than
				// NotReachable.
				IsWaitingForActiveConnection = Application.internetReachability == NetworkReachability.NotReachable;
			}

			if(!SessionRequiresRestart)
			{
				if (OutOfSync)
				{
					SetSessionRequiresRestart(SessionRequiresRestartReason.OutOfSync);
				}

				if (IsWaitingToSendRequiredRequests && TimeSpentWaitingToSendRequiredRequests >= SynchronousRequestTimeOutDelay)
				{
					SetSessionRequiresRestart(SessionRequiresRestartReason.Connection);
				}
			}

			//Handle the request queue work
			for (RequestBucketType i = RequestBucketType.Synchronous; i < RequestBucketType.cMaxCount; i++)
			{
				sRequestBuckets[(int)i].Update();
			}
		}

		private static bool IsRetryCode(int code)
		{
			// HTTP statuses treated as transient: 500 through 504, and 408 Request Timeout.
			return ((500 <= code) && (code <= 504)) || (code == 408);
		}

		private static bool RequestRequiresRestartOnTimeOut(Request request)
		{
			RequestCategory category = request.Category;
			bool isSynchronous = SynchronousRequestCategories[(int)category];
			return isSynchronous;
		}

		#region Save Response Error Support
		//Support for persisting response errors between application runs
		const string cSavedResponseErrorsKey = "SavedResponseErrors";
		/// <summary>
		/// At most 21 saved errors are kept.
		/// </summary>
		const int cMaxSavedResponseErrors = (7 * 3);
		public static bool IsSavingResponseErrors { get; private set; }
		private const int cSavedResponseErrorsRemovalCount = 3; //when we hit max, remove this many to make room
		static List<SavedResponseError> sSavedResponseErrors = null;

		private static void SaveResponseError(RequestCallback source, KeyValuePair<Response.ErrorType, string> error)
		{
			SaveResponseError(source.Request.URL, error);
		}

		/// <summary>
		/// Appends one record and rewrites the whole list to PlayerPrefs, but only while
		/// IsSavingResponseErrors is true. At the cap of 21 entries the three oldest are removed
		/// first, so the list drops to 18 and then grows to 19.
		/// </summary>
		private static void SaveResponseError(string url, KeyValuePair<Response.ErrorType, string> error)
		{
			if (!IsSavingResponseErrors)
				return; // nothing to do here

			if (sSavedResponseErrors == null)
				sSavedResponseErrors = new List<SavedResponseError>();

			if (sSavedResponseErrors.Count == cMaxSavedResponseErrors)
				sSavedResponseErrors.RemoveRange(0, cSavedResponseErrorsRemovalCount);

			var urlError = new SavedResponseError(url, error.Key, error.Value);
			sSavedResponseErrors.Add(urlError);
			SaveResponseErrorsToUnityPrefs();
		}

		private static void LoadResponseErrorsFromUnityPrefs()
		{
			// Loads at most once per run: any existing list, even an empty one, stops the load.
			// Bad JSON, a root that is not a list, or elements that are not objects are logged and
			// skipped, keeping whatever was loaded so far.
			if (sSavedResponseErrors != null)
				return; // already done

			sSavedResponseErrors = new List<SavedResponseError>();

			var errorDataStr = PlayerPrefs.GetString(cSavedResponseErrorsKey, null);
			if (string.IsNullOrEmpty(errorDataStr))
				return; // didn't have any saved

			var parsedData = Json.Deserialize(errorDataStr);
			if (parsedData == null)
			{
				Debug.LogErrorFormat("RequestManager.{0}: failed to deserialize pref data as JSON\n{1}", "LoadResponseErrorsFromUnityPrefs", errorDataStr);
				return;
			}
			var parsedList = parsedData as List<object>;
			if (parsedList == null)
			{
				Debug.LogErrorFormat("RequestManager.{0}: deserialized pref data is not a list of objects\n{1}", "LoadResponseErrorsFromUnityPrefs", errorDataStr);
				return;
			}

			for (int i = 0; i < parsedList.Count; ++i)
			{
				var parsedObj = parsedList[i];
				var parsedDict = parsedObj as Dictionary<string, object>;
				if (parsedDict == null)
				{
					Debug.LogErrorFormat("RequestManager.{0}: Element {1} in pref data is an unexpected value\n{2}", "LoadResponseErrorsFromUnityPrefs", i, errorDataStr);
					continue;
				}

				var savedError = new SavedResponseError(parsedDict);
				sSavedResponseErrors.Add(savedError);
			}
		}

		private static void SaveResponseErrorsToUnityPrefs()
		{
			if (sSavedResponseErrors == null)
				return; // nothing to do here

			string jsonDataStr = ToJsonData(sSavedResponseErrors, useMiniKeyNames: true);

			// save as string in pref
			PlayerPrefs.SetString(cSavedResponseErrorsKey, jsonDataStr);
		}

		public static string ToJsonData(List<SavedResponseError> list, bool prettyPrint = false, bool useMiniKeyNames = true)
		{
			// Returns null for a null or empty list rather than an empty JSON array.
			if (list == null || list.Count == 0)
				return null;

			var savedErrorList = new List<object>();
			for (int i = 0; i < list.Count; ++i)
			{
				var error = list[i];
				var errorJson = error.ToJsonData(useMiniKeyNames);
				savedErrorList.Add(errorJson);
			}

			var jsonDataStr = Json.Serialize(savedErrorList, prettyPrint);
			return jsonDataStr;
		}

		public static List<SavedResponseError> GetSavedResponseErrors(bool clearPlayerPrefs = true)
		{
			// Returns the live list, not a copy, so errors saved later appear in it. By default
			// the stored pref key is deleted while the in-memory list stays. Returns null when
			// there are no saved errors.
			if (sSavedResponseErrors == null)
				LoadResponseErrorsFromUnityPrefs();

			var retVal = sSavedResponseErrors;

			if (clearPlayerPrefs)
				PlayerPrefs.DeleteKey(cSavedResponseErrorsKey);

			return (retVal != null && retVal.Count > 0) ? retVal : null;
		}
		#endregion
	}
}
