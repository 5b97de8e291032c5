using System;
using System.Runtime.InteropServices;
using UnityEngine;

public class BFNativeAppUtility {

    [DllImport("mono")]
    private static extern long mono_gc_get_used_size();

    [DllImport("mono")]
    private static extern long mono_gc_get_heap_size();

  /// <summary>
  /// GetSystemUptime reports microseconds, so dividing by 1000 gives milliseconds: 5000 ms from
  /// elapsedRealtime becomes 5,000,000, then 5000 again.
  /// </summary>
  public static long GetSystemUptimeMilliseconds() {
    return BFNativeAppUtility.GetSystemUptime() / 1000;
  }

  public static void ShowNativeAlert(string title, string message, string buttonText, Action callback) {
    AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
    AndroidJavaObject activity = jc.GetStatic<AndroidJavaObject>("currentActivity");

    // The alert is built on the Android UI thread. The callback runs later from
    // BFPluginListener.Update when the reply message arrives.
    // The registered callback is one-shot and ignores the reply text.
    var callbackId = BFPluginListener.Instance.RegisterCallback((data) => { callback(); });
    activity.Call("runOnUiThread", new AndroidJavaRunnable(() => {
      activity.Call("showAlert", new object[] { title, message, buttonText, BFPluginListener.ListenerName, BFPluginListener.ListenerCallbackMethod, callbackId });
    }));
  }

  /// <summary>
  /// The managed heap in use. The mono_gc_* entry points belong to the Mono runtime's native
  /// library, which this runtime does not have; the GC reports the same figure.
  /// </summary>
  public static int GetMonoHeapUsedSize() {
    return ((int)GC.GetTotalMemory(false));
  }

  public static int GetMonoHeapReservedSize() {
    return ((int)GC.GetTotalMemory(false));
  }

  public static long GetUsedOSMemory() {
    return 0;
  }

  public static long GetFreeOSMemory() {
    return 0;
  }

  private static AndroidJavaClass _SystemClock = null;

  public static long GetSystemUptime() {
    // The Java class handle is created once and reused on later calls.
    BFNativeAppUtility._SystemClock = BFNativeAppUtility._SystemClock ?? new AndroidJavaClass("android.os.SystemClock");
    // elapsedRealtime is milliseconds since boot, including sleep. Multiplying by 1000 gives
    // microseconds.
    return BFNativeAppUtility._SystemClock.CallStatic<long>("elapsedRealtime") * 1000L;
  }

  public static void RegisterForMemoryWarnings(Action callback) {
  }

  public static void UnregisterForMemoryWarnings() {
  }

  public static void ConfigureLibGC() {
  }

  public static bool ShouldMuteSecondaryAudio() {
    return false;
  }

  /// <summary>
  /// Returns free bytes on the data partition, or 0 when the path cannot be read, so 0 also covers
  /// failure.
  /// </summary>
  public static long GetFreeDiskSpace() {
    AndroidJavaClass environment = new AndroidJavaClass("android.os.Environment");
    AndroidJavaObject path = environment.CallStatic<AndroidJavaObject>("getDataDirectory");
    if (path == null) {
      return 0;
    }
    string absolutePath = path.Call<string>("getAbsolutePath");
    if (absolutePath == null) {
      return 0;
    }
    AndroidJavaObject stat = new AndroidJavaObject("android.os.StatFs", new object[] { absolutePath });
    long availableBlocks = stat.Call<long>("getAvailableBlocksLong");
    long blockSize = stat.Call<long>("getBlockSizeLong");
    // For example, 1000 available blocks of 4096 bytes gives 4,096,000 bytes.
    long freeSpace = availableBlocks * blockSize;
    return freeSpace;
  }
}
