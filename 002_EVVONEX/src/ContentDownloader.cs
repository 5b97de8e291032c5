/*
 * A singleton component that queues ContentDownloadRequests and runs at most
 * MaxConcurrentDownloads of them at a time. Each frame, unless paused, it updates the active
 * requests, moves finished ones to a completed queue and notifies their callbacks. It then starts
 * pending requests to fill the free slots. Static members all go through the instance set in Awake
 * and return null, zero or do nothing when there is no instance.
 */
using System.Collections.Generic;
using System;

using UnityEngine;

public class ContentDownloader : MonoBehaviour
{
	private static ContentDownloader _instance;	

	private Queue<ContentDownloadRequest> _completedRequests = new Queue<ContentDownloadRequest>();

	private Queue<ContentDownloadRequest> _pendingRequests = new Queue<ContentDownloadRequest>();

	private List<ContentDownloadRequest> _activeRequests = new List<ContentDownloadRequest>();

	/// <summary>
	/// Bytes of requests that have left the active list; ResetStats zeroes it, while
	/// _numRequestedBytes keeps growing.
	/// </summary>
	private long _numCompletedBytes;

	private long _numRequestedBytes;

	public int MaxConcurrentDownloads = 1;

	public static long NumCompletedBytes
	{
		get
		{
			if (_instance)
			{
				long numBytesCompleted = _instance._numCompletedBytes;
				int numActiveRequests = _instance._activeRequests.Count;
				for (int i = 0; i < numActiveRequests; i++)
				{
					// Adds the live progress of active requests; for example, 1000 finished bytes
					// plus 250 in flight gives 1250.
					numBytesCompleted += _instance._activeRequests[i].numBytesDownloaded;
				}
				return numBytesCompleted;
			}
			else
			{
				return 0;
			}
		}
	}

	public static long NumRequestedBytes { get { return _instance == null ? 0 : _instance._numRequestedBytes; } }

	public static bool IsPaused { get; set; }

	public static bool IsAvailable
	{
		get
		{
			return _instance != null && _instance.enabled;
		}
	}

	public static bool IsDownloading
	{
		get
		{
			return _instance != null && (_instance._pendingRequests.Count > 0 || _instance._activeRequests.Count > 0);
		}
	}

	private void Awake()
	{
		_instance = this;
	}

	private void Update()
	{
		if (IsPaused)
		{
			return;
		}

		int numActiveRequests = _activeRequests.Count;

		// Update all active requests
		for (int i = 0; i < numActiveRequests; i++)
		{
			_activeRequests[i].Update();
		}

		// Iterate in reverse and move completed requests out
		for (int i = numActiveRequests - 1; i >= 0; i--)
		{
			var req = _activeRequests[i];
			// Statuses ordered at or after Failed count as finished.
			if (req.status >= ContentDownloadRequestStatus.Failed)
			{
				_numCompletedBytes += req.numBytesDownloaded;
				_activeRequests.RemoveAt(i);
				_completedRequests.Enqueue(req);
			}
		}

		// Process all completed requests
		while (_completedRequests.Count > 0)
		{
			// Dequeue and notify callback owner content is ready
			var req = _completedRequests.Dequeue();
			req.Notify();
		}

		// Start requests until max concurrent downloads are active
		while (_pendingRequests.Count > 0 && _activeRequests.Count < MaxConcurrentDownloads)
		{
			var req = _pendingRequests.Dequeue();
			req.Start();
			_activeRequests.Add(req);
		}
	}

	public static void ResetStats()
	{
		if (_instance != null)
		{
			_instance._numCompletedBytes = 0;
		}
	}

	public static ContentDownloadRequest QueueDownload(string url, string outputPath, long numBytesExpected, Action<ContentDownloadRequest> callback)
	{
		if (_instance == null)
		{
			return null;
		}

		var req = new ContentDownloadRequest(url, outputPath, numBytesExpected, callback);
		_instance._pendingRequests.Enqueue(req);
		// Counts expected bytes, so requests queued with zero expected bytes add nothing.
		_instance._numRequestedBytes += numBytesExpected;
		return req;
	}

	public static void CancelAllDownloads()
	{
		if (_instance == null)
		{
			return;
		}

		int numActiveRequests = _instance._activeRequests.Count;
		for (int i = 0; i < numActiveRequests; i++)
		{
			var req = _instance._activeRequests[i];
			req.Cancel();
		}

		// Cancelled requests are dropped without Notify, so their callbacks never run.
		_instance._activeRequests.Clear();
		_instance._completedRequests.Clear();

		while (_instance._pendingRequests.Count > 0)
		{
			var req = _instance._pendingRequests.Dequeue();
			req.Cancel();
		}
	}
}
