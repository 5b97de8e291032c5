using System;
using System.Collections.Generic;
using System.Text;

namespace EVVONEX.Core {
  /// <summary>Used by instances to track code blocks.</summary>
  ///
  /// <remarks>
  /// This can track an arbitrary code block on all platforms.  The class is marked sealed for some performance gains
  /// within the class memory structure.
  /// </remarks>
  public sealed class TimedMetricTracker {
    #region Statistic Gathering
    public TimedMetricTracker() {
    }
    #endregion

    #region LogLevel

    public enum LogLevels {
      None,
      Minimal,
      Normal,
      Verbose,
    }

    public LogLevels       LogLevel             { get; set; }
    #endregion

    #region SubtypeSessionID
    public string          SessionID            { get; set; }
    #endregion

    #region LogMetric
    /// <summary>
    /// Aggregates one Type/Subtype1/Subtype2/Subtype3 combination. Min, Max, Total and Count cover
    /// every sample, while Times keeps at most the last 1024 samples for percentiles.
    /// </summary>
    private sealed class TimedMetric {

      private const int MaxTimesMaintained = 1024;

      public string Type;
      public string Subtype1;
      public string Subtype2;
      public string Subtype3;
      public int    Min;
      public int    Max;
      public int    Total;
      public int    Count;
      public List<int> Times = new List<int>(16);

      public int    Percentile90;
      public int    Percentile95;
      public int    Percentile99;

      public TimedMetric(string type_, string subtype1_, string subtype2_, string subtype3_) {
        Type = type_;
        Subtype1 = subtype1_;
        Subtype2 = subtype2_;
        Subtype3 = subtype3_; }

      /// <summary>
      /// Integer division truncates, e.g. Total 10 over Count 4 gives 2. Total is an int and can
      /// overflow on long sessions.
      /// </summary>
      public int Average { get { return Count == 0 ? 0 : Total / Count; } }

      public void AddTime(long time_) {
        // The long duration is narrowed to int; values above int.MaxValue wrap.
        int realtimeSinceStartup = (int)time_;
        if (Count == 0) {
          Min = realtimeSinceStartup;
          Max = realtimeSinceStartup;
        }
        else {
          Min = Min < realtimeSinceStartup ? Min : realtimeSinceStartup;
          Max = Max > realtimeSinceStartup ? Max : realtimeSinceStartup;
        }
        ++Count;
        if (Times.Count < MaxTimesMaintained) {
          Times.Add(realtimeSinceStartup);
        }
        else {
          // Once full, the buffer is overwritten as a ring: sample number Count goes to slot
          // (Count-1) % 1024, so sample 1025 replaces slot 0.
          Times[(Count - 1) % MaxTimesMaintained] = realtimeSinceStartup;
        }
        Total += realtimeSinceStartup;
      }

      public void Report(StringBuilder sb_) {
        if (sb_ != null) {
          CalculatePercentiles();
          sb_.Append(
            string.Format(
              @"{{ ""type"": ""{0}"", ""sub1"": ""{1}"", ""sub2"": ""{2}"", ""sub3"": ""{3}"", ""count"": {4}, ""min"": {5}, ""max"": {6}, ""avg"": {7}, ""p90"": {8}, ""p95"": {9}, ""p99"": {10} }}",
              Type, Subtype1, Subtype2, Subtype3, Count, Min, Max, Average, Percentile90, Percentile95, Percentile99
            )
          );
        }
      }

      public void CSV(Action<string> write_) {
        if (write_ != null) {
          CalculatePercentiles();
          write_(
            string.Format(
              "{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}",
              Type, Subtype1, Subtype2, Subtype3, Count, Min, Max, Average, Percentile90, Percentile95, Percentile99
            )
          );
        }
      }

      public static void CSVHeader(Action<string> write_) {
        if (write_ != null) {
          write_(
            string.Format(
              "{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}",
              "Type", "Subtype1", "Subtype2", "Subtype3", "Count", "Min", "Max", "Average", "Percentile90", "Percentile95", "Percentile99"
            )
          );
        }
      }

      public void CalculatePercentiles() {
        // Sorts a copy so the ring order in Times stays intact for further overwrites.
        var sortedTimes = new List<int>(Times);
        sortedTimes.Sort();

        Percentile90 = CalculatePercentile(0.90, sortedTimes);
        Percentile95 = CalculatePercentile(0.95, sortedTimes);
        Percentile99 = CalculatePercentile(0.99, sortedTimes);
      }

      private static int CalculatePercentile(double percent_, List<int> sortedTimes_) {
        if (sortedTimes_ == null || sortedTimes_.Count == 0) {
          // -1 marks a metric with no samples.
          return -1;
        }
        percent_ = percent_ < 0.0 ? 0.0 : percent_ > 1.0 ? 1.0 : percent_;

        // Nearest-rank with truncation: 10 samples at 0.90 gives index 9, the largest value.
        // Clamping to 1.0 would index Count and go out of range, but callers only pass 0.90 to
        // 0.99.
        int indexPercent = (int)(sortedTimes_.Count * percent_);
        return sortedTimes_[indexPercent];
      }
    }

    /// <summary>
    /// Nested by Type, then each subtype, so one TimedMetric exists per distinct four-part key.
    /// Null subtypes are stored as empty strings.
    /// </summary>
    private Dictionary<string,                        //Type
    Dictionary<string,                                //Subtype1
    Dictionary<string,                                //Subtype2
    Dictionary<string, TimedMetric>>>> _metrics =     //Subtype3
             new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, TimedMetric>>>>();

    /// <summary>
    /// Logs a specific metric (type/subtype) for DB submission at the end of a session.  Each type/subtype1 pair stores a sum, minimum, maximum
    /// and total count of metrics logged along with a 90th percentile, 95th, and 99th percentile numbers.
    /// </summary>
    /// <param name="type_">Type to log.</param>
    /// <param name="totalMilliseconds_">Duration of this logging in milliseconds denoted by this Type/Subtype1 pair.</param>
    /// <param name="subtype1_">Use this for a more detailed subtype string.  CSV exports utilize this string to make it easier to locate the timing data.</param>
    /// <param name="subtype2_">This additional subtype is included in the report for Splunk debugging.</param>
    /// <param name="subtype3_">This additional subtype is included in the report for Splunk debugging.</param>
    public void LogMetric(LogLevels logLevel_, string type_, long totalMilliseconds_, string subtype1_ = null, string subtype2_ = null, string subtype3_ = null) {
      // Levels are ordered None < Minimal < Normal < Verbose; a message is kept only when its
      // level is at or below the tracker's LogLevel.
      if (logLevel_ > LogLevel) {
        //Early out for logging levels that are not verbose enough as defined by LogLevel property
        return;
      }
      if (type_ == null) {
        return;
      }
      // Negative durations are dropped rather than skewing Min and Total.
      if (totalMilliseconds_ < 0) {
        return;
      }
      subtype1_ = subtype1_ ?? string.Empty;
      subtype2_ = subtype2_ ?? string.Empty;
      subtype3_ = subtype3_ ?? string.Empty;
      // The factory lambda runs only when the Subtype3 entry is missing, so existing metrics keep
      // their accumulated data.
      _metrics
        .GetOrCreate(type_)
        .GetOrCreate(subtype1_)
        .GetOrCreate(subtype2_)
        .GetOrCreate(subtype3_, () => new TimedMetric(type_, subtype1_, subtype2_, subtype3_))
        .AddTime(totalMilliseconds_);
    }

    /// <summary>
    /// Builds one JSON object with a "list" array. Strings are not escaped, so quotes in type or
    /// subtype values produce invalid JSON.
    /// </summary>
    public string Report() {
      if (_metrics == null) {
        return null;
      }
      var sb = new StringBuilder();
      bool anyAdded = false;
      sb.Append(@"{ ""list"": [");
      foreach (var kvpSubtype in _metrics.Values) {
        foreach (var kvpSubtype1 in kvpSubtype.Values) {
          foreach (var kvpSubtype2 in kvpSubtype1.Values) {
            foreach (var metric in kvpSubtype2.Values) {
              metric.Report(sb);
              sb.Append(", ");
              anyAdded = true;
            }
          }
        }
      }

      if (anyAdded) {
        // Strips the trailing ", " after the last entry.
        sb.Remove(sb.Length - 2, 2);
      }
      sb.Append(@"] }");

      // Returns null rather than an empty list when nothing has been logged.
      return anyAdded ? sb.ToString() : null;
    }

    #endregion

    #region CSV
    /// <summary>
    /// The header is always written, even when there are no rows. Fields are not quoted, so commas
    /// in a type or subtype shift the columns.
    /// </summary>
    public void CSV(Action<string> write_) {
      if (write_ != null) {
        TimedMetric.CSVHeader(write_);
        foreach (var kvpSubtype in _metrics.Values) {
          foreach (var kvpSubtype1 in kvpSubtype.Values) {
            foreach (var kvpSubtype2 in kvpSubtype1.Values) {
              foreach (var metric in kvpSubtype2.Values) {
                metric.CSV(write_);
              }
            }
          }
        }
      }
    }
    #endregion
  }
}
