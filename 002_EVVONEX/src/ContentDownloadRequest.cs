/*
 * Downloads one URL to a file path, either by copying a local file synchronously or through an
 * asynchronous WebClient. The WebClient callbacks and BeginDownload only record an intermediate
 * status (Retry, DownloadFailed or DownloadSucceeded). The owner's per-frame Update then acts on
 * that status: it retries, or promotes the request to Failed or Succeeded and deletes files that
 * should not remain. Start begins the work, and Notify delivers the result to the callback a
 * single time.
 */
using UnityEngine;
using System;
using System.ComponentModel;
using System.Net;
using System.IO;
using EVVONEX.Unity;


/// <summary>
/// Manages a single asynchronous web content download.
/// </summary>
public class ContentDownloadRequest
{
	public readonly Uri url;
	public readonly string outputPath;

	private WebClient _webClient;
	private Action<ContentDownloadRequest> _callback;
	/// <summary>
	/// Retries left after the first attempt; with 2, a request gets three attempts before it
	/// becomes DownloadFailed.
	/// </summary>
	private int _numRetries = 2;

	/// <summary>
	/// Matched as a substring of the exception's full ToString, so an inner exception carrying this
	/// text also counts.
	/// </summary>
	private static string diskFullError = "System.IO.IOException: Disk full";

	public ContentDownloadRequest(string url, string outputPath, long numBytesExpected, Action<ContentDownloadRequest> callback)
	{
		this.url = new Uri(url);
		this.outputPath = outputPath;
		status = ContentDownloadRequestStatus.Created;
		_callback = callback;
		this.numBytesExpected = numBytesExpected;
	}

	public ContentDownloadRequestStatus status { get; private set; }

	public Exception error { get; private set; }

	public long numBytesExpected { get; private set; }

	public long numBytesDownloaded { get; private set; }

	public long numBytesToDownload { get; private set; }

	public static bool IsDiskFullException(Exception e)
	{
		if (e == null)
		{
			return false;
		}
		if (e.ToString().Contains(diskFullError))
		{
			return true;
		}
		return false;
	}

	internal void Start()
	{
		// Only a freshly created request starts; repeated calls do nothing.
		if (status == ContentDownloadRequestStatus.Created)
		{
			BeginDownload();
		}
	}

	private void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
	{
		numBytesDownloaded = e.BytesReceived;
		numBytesToDownload = e.TotalBytesToReceive;
	}

	private void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
	{
		if (e.Error != null)
		{
			// A full disk fails at once without using the retry budget.
			if (IsDiskFullException(e.Error))
			{
				error = e.Error;
				status = ContentDownloadRequestStatus.DownloadFailed;
			}
			else if (_numRetries > 0)
			{
				// Update sees Retry, decrements the counter and begins again; the counter goes 2,
				// 1, 0, and a third error lands in the else branch.
				status = ContentDownloadRequestStatus.Retry;
			}
			else
			{
				error = e.Error;
				status = ContentDownloadRequestStatus.DownloadFailed;
			}
		}
		else if (!e.Cancelled)
		{
			VerifyDownloadedFile();
		}
	}

	private void VerifyDownloadedFile()
	{
		if (File.Exists(outputPath))
		{
			var fileInfo = new FileInfo(outputPath);

			// Because the file might have a read only attribute set, 
			// set as writable before returning
			fileInfo.IsReadOnly = false;

			numBytesDownloaded = fileInfo.Length;
			// Zero expected bytes skips the size check; otherwise, for example, 500 expected but
			// 480 on disk fails with a mismatch error.
			if (numBytesExpected == 0 || numBytesDownloaded == numBytesExpected)
			{
				status = ContentDownloadRequestStatus.DownloadSucceeded;
			}
			else
			{
				var errorMessage = string.Format("File size mismatch for {0}. Expected:{1} Received:{2}", url, numBytesExpected, numBytesDownloaded);
				error = new Exception(errorMessage);
				status = ContentDownloadRequestStatus.DownloadFailed;
			}
		}
		else
		{
			status = ContentDownloadRequestStatus.DownloadFailed;
		}
	}

	private void BeginDownload()
	{
		if (AssetManager.EnableLog)
		{
			Debug.LogFormat("Beginning download {0} -> {1}", url, outputPath);
		}

		// Drops the client from any earlier attempt so its completion events cannot reach this
		// request.
		CleanupWebClient();

		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
			// File URLs are copied and verified synchronously, so status goes straight to
			// DownloadSucceeded or DownloadFailed and never passes through Started.
			if (url.IsFile)
			{
				if (!File.Exists(url.LocalPath))
				{
					throw new FileNotFoundException("Content download failed.", url.LocalPath);
				}
				File.Copy(url.LocalPath, outputPath, true);
				VerifyDownloadedFile();
			}
			else
			{
				_webClient = new WebClient();
				_webClient.DownloadFileCompleted += OnDownloadFileCompleted;
				_webClient.DownloadProgressChanged += OnDownloadProgressChanged;
				_webClient.DownloadFileAsync(url, outputPath);
				status = ContentDownloadRequestStatus.Started;
			}
		}
		catch (Exception e)
		{
			error = new Exception(string.Format("Unable to start file download {0} -> {1}\n{2}", url, outputPath, e.ToString()));
			status = ContentDownloadRequestStatus.DownloadFailed;
		}
	}

	private void CleanupWebClient()
	{
		if (_webClient != null)
		{
			// Remove DownloadFileAsync event notification
			_webClient.DownloadFileCompleted -= OnDownloadFileCompleted;
			_webClient.DownloadProgressChanged -= OnDownloadProgressChanged;

			// Cancel DownloadFileAsync if still active
			_webClient.CancelAsync();
			_webClient.Dispose();
			_webClient = null;
		}
	}

	private void Cleanup()
	{
		CleanupWebClient();

		// Make sure only successfully downloaded file remains
		// by deleting any partially downloaded files
		if (status != ContentDownloadRequestStatus.Succeeded &&
			File.Exists(outputPath))
		{
			File.Delete(outputPath);
		}
	}

	internal void Update()
	{
		switch (status)
		{
			case ContentDownloadRequestStatus.Retry:
				if (AssetManager.EnableLog)
				{
					Debug.LogFormat("Retrying download {0} -> {1}", url, outputPath);
				}
				_numRetries--;
				BeginDownload();
				break;

			case ContentDownloadRequestStatus.DownloadFailed:
				if (AssetManager.EnableLog)
				{
					Debug.LogFormat("Download failed {0} -> {1}", url, outputPath);
				}
				// Status is set before Cleanup because Cleanup keeps the output file only when
				// status is Succeeded.
				status = ContentDownloadRequestStatus.Failed;
				Cleanup();
				break;

			case ContentDownloadRequestStatus.DownloadSucceeded:
				if (AssetManager.EnableLog)
				{
					Debug.LogFormat("Download succeeded {0} -> {1}", url, outputPath);
				}
				status = ContentDownloadRequestStatus.Succeeded;
				Cleanup();
				break;
		}
	}

	public void Cancel()
	{
		// Canceled is not Succeeded, so any partial or finished file at outputPath is deleted.
		status = ContentDownloadRequestStatus.Canceled;
		Cleanup();
	}

	internal void Notify()
	{
		// Notify the callback owner their request is filled
		if (_callback != null)
		{
			// The callback is cleared before it runs, so it fires at most once even if Notify is
			// called again.
			var callback = _callback;
			_callback = null;
			callback(this);
		}
	}
}
