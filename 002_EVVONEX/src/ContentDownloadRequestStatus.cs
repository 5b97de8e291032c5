/// <summary>
/// The states of a ContentDownloadRequest, in order. Created, Started, Retry, DownloadFailed and
/// DownloadSucceeded are passing states (the last two are set on the web client's thread and
/// turned final by ContentDownloadRequest.Update on the main thread); everything from Failed on
/// is final, which ContentDownloader tests with status &gt;= Failed.
/// </summary>
public enum ContentDownloadRequestStatus
{
	Created = 0,
	Started,
	Retry,
	DownloadFailed,
	DownloadSucceeded,
	Failed,
	Succeeded,
	Canceled,

	/// <summary>Same as Failed: the request ended with an error.</summary>
	Error = Failed,
	/// <summary>Same as Succeeded: the content is on disk.</summary>
	Loaded = Succeeded,
}
