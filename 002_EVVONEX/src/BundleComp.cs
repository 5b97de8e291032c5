/*
 * Queues archive-unpack requests and runs them one at a time on a single background thread,
 * calling into a native Android library. UnpackArchiveAsync enqueues under a lock on the queue and
 * by default starts the worker, which polls the queue and calls Execute on each request it takes.
 * Execute creates a native context and maps it to the request so the native per-file callback can
 * append output filenames, then unpacks synchronously, unmaps and frees the context. Stopping only
 * sets a flag the worker checks between requests, and StartUnpackThread joins a stopped worker
 * before creating a new one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

public class BundleComp
{
	/// <summary>
	/// Native signature for the per-file callback: it passes back the context pointer that Execute
	/// created and a pointer to the extracted filename string.
	/// </summary>
	private delegate void UnpackArchiveCallbackDelegate(IntPtr context, IntPtr filename);
	
	private const string DLLImportName = "bundlecomp_android";
	
	private static Thread _unpackThread = null;
	/// <summary>
	/// Checked by the worker loop once per iteration; set by StopUnpackThread and cleared only
	/// inside StartUnpackThread after the old worker has been joined.
	/// </summary>
	private static bool _stopUnpackThread = false;
	
	[DllImport (DLLImportName, EntryPoint="bcunity_create_unpack_bundle_archive_context")]
	private static extern System.IntPtr bcunity_create_unpack_bundle_archive_context(UnpackArchiveCallbackDelegate callback);

	[DllImport (DLLImportName, EntryPoint="bcunity_free")]
	private static extern void bcunity_free(System.IntPtr ptr);

	[DllImport (DLLImportName, EntryPoint="bcunity_unpack_archive")]
	private static extern bool bcunity_unpack_archive(string inputPath, string outputPath, System.IntPtr context);
	
	[DllImport (DLLImportName, EntryPoint="HelloFromBundleComp")]
	static public extern int HelloFromBundleComp(int a_);

	/// <summary>
	/// Execute moves a request from Created to Unpacking, then to Succeeded or Failed depending on
	/// the native return value.
	/// </summary>
	public enum UnpackResult
	{
		Created = 0,
		Unpacking,
		Succeeded,
		Failed,
	}
	
	public class UnpackRequest {
		public readonly string inputPath;
		public readonly string outputPath;
		/// <summary>
		/// Appended to by the native callback while Execute runs, so it is filled on the worker
		/// thread.
		/// </summary>
		public List<string> outputFilenames;
		
		public UnpackResult status;
		
		public UnpackRequest(string inputPath, string outputPath) {
			this.inputPath = inputPath;
			this.outputPath = outputPath;
			outputFilenames = new List<string>();
			status = UnpackResult.Created;
		}
		
		public void Execute() {
			// Only a Created request runs, so calling Execute a second time does nothing.
			if(status == UnpackResult.Created) {
				status = UnpackResult.Unpacking;
				
				IntPtr context = bcunity_create_unpack_bundle_archive_context(_unpackArchiveCallback);
				// Registration must happen before the unpack call because the callback finds its
				// request through this context pointer.
				_unpackRequestsByContext[context] = this;
				
				bool success = bcunity_unpack_archive(inputPath, outputPath, context);
				
				// The mapping is removed before the context is freed, so a later context that
				// reuses the same pointer value cannot reach this request.
				_unpackRequestsByContext.Remove(context);
				
				bcunity_free(context);
				
				status = success ? UnpackResult.Succeeded : UnpackResult.Failed;
			}
		}
		
		/// <summary>
		/// Marks the static method so an ahead-of-time compiled Unity build can hand it to native
		/// code as a callback.
		/// </summary>
		[AOT.MonoPInvokeCallback(typeof(UnpackArchiveCallbackDelegate))]
		private static void HandleUnpackArchiveCallback(IntPtr context, IntPtr filename) {
			// Throws KeyNotFoundException if the native side reports a context that Execute did
			// not register.
			_unpackRequestsByContext[context].outputFilenames.Add(Marshal.PtrToStringAuto(filename));
		}

		private static Dictionary<IntPtr, UnpackRequest> _unpackRequestsByContext = new Dictionary<IntPtr, UnpackRequest>();

		/// <summary>
		/// Held in a static field so the delegate passed to native code stays reachable and is not
		/// garbage collected between calls.
		/// </summary>
		private static readonly UnpackArchiveCallbackDelegate _unpackArchiveCallback = HandleUnpackArchiveCallback;
	}
	
	private static Queue<UnpackRequest> _unpackRequests = new Queue<UnpackRequest>();
	
	public static UnpackRequest UnpackArchiveAsync(string inputPath, string outputPath) {
		var req = new UnpackRequest(inputPath, outputPath);
		
		lock(_unpackRequests) {
			_unpackRequests.Enqueue(req);
		}
		
		// When this flag is false the caller must call StartUnpackThread itself, or queued
		// requests stay in Created.
		if(AutoStartUnpackThread) {
			StartUnpackThread();
		}
		
		return req;
	}
	
	public static bool AutoStartUnpackThread = true;
	
	public static int NumUnpackRequests { get {
		lock(_unpackRequests) {
			return _unpackRequests.Count;
		}
	} }
	
	/// <summary>
	/// Also true while the worker is idle and sleeping on an empty queue.
	/// </summary>
	public static bool IsUnpacking { get { return _unpackThread != null && !_stopUnpackThread; } }
	
	public static void StartUnpackThread() {
		// After a stop request, Join blocks until the worker finishes whatever request it is
		// currently executing.
		if(_stopUnpackThread) {
			if(_unpackThread != null) {
				_unpackThread.Join();
				_unpackThread = null;
			}
			_stopUnpackThread = false;
		}
		
		if(_unpackThread == null) {
			_unpackThread = new Thread(() => {
				UnpackRequest cur = null;
				while(!_stopUnpackThread) {
					lock(_unpackRequests) {
						cur = _unpackRequests.Count > 0 ? _unpackRequests.Dequeue() : null;
					}

					if(cur == null) {
						// An empty queue is polled every 200 ms, so a newly queued request can
						// wait up to that long before it starts.
						Thread.Sleep (200);
					} else {
						cur.Execute();
					}
				}
			});
			_unpackThread.Name = "bundlecomp";
			_unpackThread.Start();
		}
	}
	
	
	public static void StopUnpackThread() {
		// A request already running is not interrupted; the worker exits after it returns.
		_stopUnpackThread = true;
	}
	
	/// <summary>
	/// Requests removed here stay in Created status, and a request the worker has already dequeued
	/// still runs to completion.
	/// </summary>
	public static void CancelAllUnpackRequests() {
		StopUnpackThread();
		
		lock(_unpackRequests) {
			_unpackRequests.Clear();
		}
	}
}
