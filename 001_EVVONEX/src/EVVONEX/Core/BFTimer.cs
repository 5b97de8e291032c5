/*
 * Named, re-entrant stopwatches for timing regions of code. BFTimer keeps one Timer per name along
 * with a nesting count, so only the outermost Start/Stop pair starts and stops its Stopwatch, and
 * time accumulates across pairs until Clear. TimerDisposer starts a timer when constructed and
 * stops it in Dispose, for use in a using block. BFTimers wraps a single shared BFTimer for static
 * calls, and all of its methods except Use are dropped unless ENABLE_BF_PROFILER is defined.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace EVVONEX.Core
{
    public static class BFTimers
    {
        /// <summary>
        /// Single instance behind every BFTimers call, so the same name used in different places
        /// refers to one timer.
        /// </summary>
        private static BFTimer _timer_ = new BFTimer();

        public static BFTimer.TimerDisposer Use(string name_, bool log_ = false)
        {
            return _timer_.Use(name_, false);
        }

        [Conditional("ENABLE_BF_PROFILER")]
        public static void Start(string name_)
        {
            _timer_.Start(name_);
        }

        [Conditional("ENABLE_BF_PROFILER")]
        public static void Stop(string name_, bool log_ = false)
        {
            _timer_.Stop(name_, log_);
        }

        [Conditional("ENABLE_BF_PROFILER")]
        public static void Log(string name_)
        {
            _timer_.Log(name_);
        }

        [Conditional("ENABLE_BF_PROFILER")]
        public static void Elapsed(string name_, ref double elapsed_)
        {
            _timer_.Elapsed(name_, ref elapsed_);
        }

        [Conditional("ENABLE_BF_PROFILER")]
        public static void Elapsed(ref Dictionary<string, double> elapsed_)
        {
            _timer_.Elapsed(ref elapsed_);
        }

        [Conditional("ENABLE_BF_PROFILER")]
        public static void Clear()
        {
            _timer_.Clear();
        }
    }

    /// <summary>
    /// Timer
    /// </summary>
    public class BFTimer
    {
        /// <summary>
        /// Starts timing in its constructor and stops in Dispose, so Dispose must run exactly once
        /// per instance to keep the name's nesting count balanced. Start and Stop are Conditional,
        /// so without ENABLE_BF_PROFILER here the constructor and Dispose make no timer calls.
        /// </summary>
        public struct TimerDisposer : IDisposable
        {
            private readonly BFTimer _timer;
            private readonly string _name;
            private readonly bool _log;
            public TimerDisposer(BFTimer timer_, string name_, bool log_)
            {
                _timer = timer_;
                _name = name_;
                _log = log_;
                _timer.Start(_name);
            }

            public void Dispose()
            {
                _timer.Stop(_name, _log);
            }
        }

        public BFTimer()
        {
        }

        public TimerDisposer Use(string name_, bool log_ = false)
        {
            return new TimerDisposer(this, name_, log_);
        }

        [Conditional("ENABLE_BF_PROFILER")]
        public void Start(string name_)
        {
            Timer timer = _timers.GetOrCreate(name_);
            // Post-increment: only the change from 0 to 1 starts the stopwatch. Two Starts
            // followed by one Stop leave it running, and the second Stop halts it.
            if (timer.count++ == 0)
            {
                timer.stopwatch.Start();
            }
        }

        [Conditional("ENABLE_BF_PROFILER")]
        public void Stop(string name_, bool log_ = false)
        {
            Timer timer = _timers.GetOrCreate(name_);
            // Only the call that brings the count back to 0 stops the watch. Stopwatch.Stop keeps
            // the accumulated time, so a later Start resumes adding to it.
            if (--timer.count == 0)
            {
                timer.stopwatch.Stop();
                if (log_)
                {
                    UnityEngine.Debug.Log(String.Format("{0}: {1}s", name_, timer.stopwatch.Elapsed.TotalSeconds));
                }
            }
        }

        [Conditional("ENABLE_BF_PROFILER")]
        public void Log(string name_)
        {
            // Stopwatch.Elapsed includes the current run while the timer is still going.
            UnityEngine.Debug.Log(String.Format("{0}: {1}s", name_, _timers.GetOrCreate(name_).stopwatch.Elapsed.TotalSeconds));
        }

        [Conditional("ENABLE_BF_PROFILER")]
        public void Elapsed(string name_, ref double elapsed_)
        {
            elapsed_ = _timers.GetOrCreate(name_).stopwatch.Elapsed.TotalSeconds;
        }

        [Conditional("ENABLE_BF_PROFILER")]
        public void Elapsed(ref Dictionary<string, double> elapsed_)
        {
            // The caller must pass a null reference; a non-null dictionary throws rather than
            // being filled.
            if (elapsed_ != null)
                throw new ArgumentException("elapsed_ != null");
            // Snapshot of the total seconds for each name at this moment.
            elapsed_ = new Dictionary<string, double>(_timers.Count);
            foreach (KeyValuePair<string, Timer> timer in _timers)
                elapsed_.Add(timer.Key, timer.Value.stopwatch.Elapsed.TotalSeconds);
        }

        [Conditional("ENABLE_BF_PROFILER")]
        public void Clear()
        {
            // Drops every timer along with its count, so stopping a name after Clear no longer
            // pairs with a Start made before it.
            _timers.Clear();
        }

        private class Timer
        {
            /// <summary>
            /// Nesting depth: Start calls not yet matched by a Stop.
            /// </summary>
            public int count = 0;
            public Stopwatch stopwatch = new Stopwatch();
        }
        private Dictionary<string, Timer> _timers = new Dictionary<string, Timer>();
    }
}
