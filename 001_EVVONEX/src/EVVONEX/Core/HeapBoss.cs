using System.Diagnostics;
using System.Runtime.CompilerServices;
using Debug = UnityEngine.Debug;

namespace EVVONEX.Core {
  /// <summary>
  /// A small wrapper for the heap_boss profiling hooks.
  /// </summary>
  static class HeapBoss {
    const string DLLImportName = "mono";

    private static bool gHeapBossEntryPointsNotFound = false;

    private static void heap_boss_handle_custom_event(string text) {
      
    }

    private static void heap_boss_handle_new_frame() {
      
    }
    
    
    /// <summary>
    /// After the first failure every Try* call returns early, so a missing hook is logged only
    /// once.
    /// </summary>
    private static void HeapBossEntryPointNotFound(System.Exception ex) {
      gHeapBossEntryPointsNotFound = true;
      Debug.LogException(ex);
    }

    /// <summary>
    /// Conditionally trying to log a custom event (based on gHeapBossEntryPointsNotFound)
    /// </summary>
    /// <param name="text"></param>
    [Conditional("BF_USE_HEAP_BOSS")]
    private static void TryLogCustomEvent(string text) {
      if (gHeapBossEntryPointsNotFound) {
        return;
      }

      heap_boss_handle_custom_event(text);
    }

    /// <summary>
    /// Conditionally trying to log new frame (based on gHeapBossEntryPointsNotFound)
    /// </summary>
    [Conditional("BF_USE_HEAP_BOSS")]
    private static void TryLogNewFrame() {
      if (gHeapBossEntryPointsNotFound) {
        return;
      }

      heap_boss_handle_new_frame();
    }


    /// <summary>
    /// Public interface for logging a custom event when BF_USE_HEAP_BOSS is defined
    /// </summary>
    /// <param name="text"></param>
    [Conditional("BF_USE_HEAP_BOSS")]
    public static void LogCustomEvent(string text) {
      try {
      } catch (System.Exception ex) {
        HeapBossEntryPointNotFound(ex);
      }
    }


    /// <summary>
    /// Public interface for logging a new frame when BF_USE_HEAP_BOSS is defined
    /// </summary>
    [Conditional("BF_USE_HEAP_BOSS")]
    public static void LogNewFrame() {
      try {
      } catch (System.Exception ex) {
        HeapBossEntryPointNotFound(ex);
      }
    }


    /// <summary>
    /// Only runs when BF_USE_HEAP_BOSS is defined; in other builds the call and its forced
    /// collection disappear.
    /// </summary>
    [Conditional("BF_USE_HEAP_BOSS")]
    public static void GarbageCollectForMainMenuShown() {
      //-    As it takes a chunk of time at round start, kick off 
      //-    GC here to sweep up old memory.

      System.GC.Collect();
    }
  }
}
