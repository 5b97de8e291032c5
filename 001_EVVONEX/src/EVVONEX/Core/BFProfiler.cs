/*
 * Profiling hooks: BeginSample and EndSample calls are dropped at compile time unless
 * ENABLE_BF_PROFILER is defined, and UseSample hands back a default SampleDisposer for use in a
 * using block.
 */
using System;
using System.Diagnostics;

namespace EVVONEX.Core
{
    public static class BFProfiler
    {
        [Conditional("ENABLE_BF_PROFILER")]
        public static void BeginSample(string name)
        {
        }

        public static SampleDisposer UseSample(string name)
        {
            return default(SampleDisposer);
        }

        [Conditional("ENABLE_BF_PROFILER")]
        public static void EndSample()
        {
        }

        public struct SampleDisposer : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
