/*
 * Static debug services for game code: numbered log channels, client-side log entries, asserts
 * with an optional report callback, device output kept in PlayerPrefs, and a small observable
 * value type. AddLogChannel hands out channel IDs, and the channel overloads of Log, LogWarning
 * and LogError use those IDs to index the shared channel list. The server channel is a separate ID
 * set through SetServerChannel and checked against the list bounds on each use. Every Log,
 * LogWarning, LogError, LogServer and LogServerError overload carries
 * [Conditional("ENABLE_BF_LOG")], so without that symbol the calls and their argument expressions
 * vanish from the caller's build. Assert, Verify and DebugUtils all funnel into AssertImpl, which
 * prints to the console and then hands a hex hash of the report to ClientAssertCallback when one
 * is set, while device output appends lines to a PlayerPrefs string and, once RTS proto data is
 * loaded, trims the oldest lines down to DebugDeviceOutputMaxLines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using EVVONEX.Core;

using Debug = UnityEngine.Debug;

/// <summary>
/// Forwards each overload unchanged to the matching BFDebug.Assert, so failures take the same
/// AssertImpl path and the same callback.
/// </summary>
public static class DebugUtils
{
    public static void Assert(bool condition) { BFDebug.Assert(condition); }

    public static void Assert(string message) { BFDebug.Assert(message); }

    public static void Assert(bool condition, string message) { BFDebug.Assert(condition, message); }

    public static void Assert(string format, params object[] args) { BFDebug.Assert(format, args); }

    public static void Assert(bool condition, string format, params object[] args) { BFDebug.Assert(condition, format, args); }
}

/// <summary>
/// A simple debugging utility for game code.  Supports printfs, asserts, and sets up a handy context
/// for developers who need simple debugging output.
/// </summary>
public static class BFDebug
{
    /// <summary>
    /// Channels in creation order; a channel's ID is its index here, so Log and its variants depend
    /// on entries never being removed or reordered. Null until the first AddLogChannel.
    /// </summary>
    private static List<BFLog> sLogChannels;
    /// <summary>
    /// Entries appended by StoreEntry and created on first use; GetLastEntryID and GetLogEntries
    /// treat positions in this list as entry IDs.
    /// </summary>
    private static List<BFLogEntry> sLogEntries;

    /// <summary>
    /// AppStart is fixed once, when the class is first used, and every BFLogEntry timestamp is
    /// measured from it.
    /// </summary>
    static BFDebug()
    {
        AppStart = DateTime.UtcNow;
    }

    #region Logging
    public enum ChannelTypes
    {
        SmartConsole = 0,
    }

    /// <summary>
    /// An instance of a Debug Log channel.  Handles message collection, duplication as well as different output targets.
    /// The variables in this class match the XML - please do not change the variable names.
    /// </summary>
    public sealed class BFLog
    {
        public int mChannel;
        public string mChannelName;

        public bool mStore;

        public bool mHasError;

        public string mFilepath;
        public bool mDeleteAtSessionStart;

        public bool mFileDeleted;

        public BFLog() { }  // empty default constructor to aid with instantiation from xml

        /// <summary>
        /// Resets every field for a console-only channel with no file path and nothing to delete;
        /// mStore copies EnableBfLog, which is false, so mStore ends up false.
        /// </summary>
        public void InitAsSmartConsole(int channel, string channelName)
        {
            mChannel = channel;
            mChannelName = channelName;
            mFilepath = null;
            mDeleteAtSessionStart = false;
            mFileDeleted = false;
            mStore = EnableBfLog;
            mHasError = false;
        }
    }

    /// <summary>
    /// Fixed at false; InitAsSmartConsole reads it to set mStore.
    /// </summary>
    public static bool EnableBfLog
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// -1 means no player; both setters map a null sim or a negative ID to it, and LogServer stamps
    /// the current value into each message.
    /// </summary>
    public static long sPlayerBfid = -1;

    public static void SetPlayerBfid(EVVONEX.PELMEVEL.RTS.RTSBuilderSim sim)
    {
        sPlayerBfid = sim != null ? sim.BFID : -1;
    }
    
    public static void SetPlayerBfid(long bfid)
    {
        sPlayerBfid = bfid >= 0 ? bfid : -1;
    }

    /// <summary>
    /// Creates an instance of SmartConsoleChannel log channel and adds it to the management list.
    /// </summary>
    /// <returns>ID of the newly created channel</returns>
    public static int AddLogChannel(ChannelTypes channelType, string channelName, string filename = null)
    {
        if (sLogChannels == null)
        {
            sLogChannels = new List<BFLog>();
        }

        int logIndex = sLogChannels.Count;

        {
            var logChannel = new BFLog();
            switch (channelType)
            {
                case ChannelTypes.SmartConsole:
                    logChannel.InitAsSmartConsole(logIndex, channelName);
                    break;

                default:
                    UnityEngine.Debug.LogError("Unknown Channel Type");
                    break;
            }

            sLogChannels.Add(logChannel);
        }

        return logIndex;
    }

    // This can technically be called before AddLogChannel
    static int sServerChannel = -1;

    /// <summary>
    /// Stores the ID only; LogServer and LogServerError compare it with the channel list on every
    /// call, so an ID set early becomes usable once that many channels exist.
    /// </summary>
    public static void SetServerChannel(int channel)
    {
        sServerChannel = channel;
    }

    #region Channel Watching Functions

    /// <summary>
    /// Sets the channel's bit in sLogFilter. C# masks an int shift count to its low five bits, so
    /// channel 32 lands on bit 0 and channel 33 on bit 1.
    /// </summary>
    public static void AddChannelToWatch(int channel)
    {
        sLogFilter |= 1 << channel;
    }

    public static void AddChannelsToWatch(int[] channels)
    {
        for (int i = 0; i < channels.Length; ++i)
        {
            AddChannelToWatch(channels[i]);
        }
    }

    /// <summary>
    /// Subtracts the bit only when it is set, which clears it; without the check the subtraction
    /// would borrow from higher bits and change other channels.
    /// </summary>
    public static void RemoveChannelToWatch(int channel)
    {
        if ((sLogFilter & (1 << channel)) != 0)
        {
            sLogFilter -= (1 << channel);
        }
    }

    public static void RemoveChannelsToWatch(int[] channels)
    {
        for (int i = 0; i < channels.Length; ++i)
        {
            RemoveChannelToWatch(channels[i]);
        }
    }

    /// <summary>
    /// Watched-channel mask; the default 0x0FFFFFFF watches channels 0 through 27.
    /// </summary>
    static int sLogFilter = 0x0FFFFFFF;

    /// <summary>
    /// Replaces the whole mask, discarding any earlier AddChannelToWatch or RemoveChannelToWatch
    /// calls.
    /// </summary>
    public static void SetLogMask(int mask)
    {
        sLogFilter = mask;
    }
    #endregion

    [Conditional("ENABLE_BF_LOG")]
    public static void Log(int channel, BFLogType type, string format, params object[] args)
    {
        string str = string.Format(format, args);

        switch (type)
        {
            case BFLogType.Info: break;
            case BFLogType.Warning: break;
            case BFLogType.Error: break;
        }
    }

    [Conditional("ENABLE_BF_LOG")]
    public static void Log(int channel, BFLogType type, string message)
    {
        switch (type)
        {
            case BFLogType.Info: break;
            case BFLogType.Warning: break;
            case BFLogType.Error: break;
        }
    }

    [Conditional("ENABLE_BF_LOG")]
    public static void Log(int channel, string format, params object[] args)
    {
        string str = string.Format(format, args);
    }

    /// <summary>
    /// channel must be an ID from AddLogChannel: once any channel exists, an ID outside the list
    /// throws from the list indexer, while before the first channel the call returns without
    /// looking anything up.
    /// </summary>
    [Conditional("ENABLE_BF_LOG")]
    public static void Log(int channel, string message)
    {
        if (sLogChannels != null)
        {
            var log = sLogChannels[channel];

            if (log.mFilepath != null)
            {
            }

            if (log.mStore)
            {
            }
        }
    }

    /// <summary>
    /// A log line not tied to a channel, echoed to the console; left out unless ENABLE_BF_LOG is
    /// defined, like the channel logs.
    /// </summary>
    [Conditional("ENABLE_BF_LOG")]
    public static void Log(string message)
    {
        DumpToConsole(message);
    }

    [Conditional("ENABLE_BF_LOG")]
    public static void Log(string format, params object[] args)
    {
        DumpToConsole(string.Format(format, args));
    }

    [Conditional("ENABLE_BF_LOG")]
    public static void LogError(string message)
    {
        DumpToErrorConsole(message);
    }

    [Conditional("ENABLE_BF_LOG")]
    public static void LogWarning(int channel, string format, params object[] args)
    {
        string str = string.Format(format, args);
    }

    [Conditional("ENABLE_BF_LOG")]
    public static void LogWarning(int channel, string message)
    {
        DumpToWarningConsole(message);

        if (sLogChannels != null)
        {
            var log = sLogChannels[channel];

            log.mHasError = true;

            if (log.mFilepath != null)
            {
            }

            if (log.mStore)
            {
            }
        }
    }

    [Conditional("ENABLE_BF_LOG")]
    public static void LogError(int channel, string format, params object[] args)
    {
        string str = string.Format(format, args);
    }

    [Conditional("ENABLE_BF_LOG")]
    public static void LogError(int channel, string message)
    {
        DumpToErrorConsole(message);

        if (sLogChannels != null)
        {
            var log = sLogChannels[channel];

            log.mHasError = true;

            if (log.mFilepath != null)
            {
            }

            if (log.mStore)
            {
            }
        }
    }

    // log to the server channel
    [Conditional("ENABLE_BF_LOG")]
    public static void LogServer(string format, params object[] args)
    {
        string str = string.Format(format, args);
    }

    // log to the server channel
    [Conditional("ENABLE_BF_LOG")]
    public static void LogServer(string message)
    {
        {
            long bfid = sPlayerBfid;
            message = string.Format("BFID {0}.  {1}  [{2}]", bfid, message, DateTime.UtcNow);
        }

        if (sLogChannels != null && sServerChannel >= 0 && sLogChannels.Count > sServerChannel)
        {
            var log = sLogChannels[sServerChannel];

            if (log.mFilepath != null)
            {
            }

            if (log.mStore)
            {
            }
        }
    }

    [Conditional("ENABLE_BF_LOG")]
    public static void LogServerError(string format, params object[] args)
    {
        string str = string.Format(format, args);
    }

    [Conditional("ENABLE_BF_LOG")]
    public static void LogServerError(string message)
    {
        // Echoes the message without the BFID prefix, then applies the same server-channel bounds
        // check as LogServer.
        DumpToErrorConsole(message);

        if (sLogChannels != null && sServerChannel >= 0 && sLogChannels.Count > sServerChannel)
        {
            var log = sLogChannels[sServerChannel];

            if (log.mFilepath != null)
            {
            }

            if (log.mStore)
            {
            }
        }
    }

    #region Client-Side Log Storage
    public static DateTime AppStart { get; private set; }

    /// <summary>
    /// Immutable record of one stored line: its channel, its text and the time elapsed since
    /// AppStart.
    /// </summary>
    public sealed class BFLogEntry
    {
        const int cFramesToSkipDefault = 3;

        readonly int mChannel;
        readonly string mMessage;
        readonly TimeSpan mTimeStamp;
        public BFLogEntry(int channel, string message, bool isError = false)
        {
            mChannel = channel;
            mMessage = message;
            mTimeStamp = DateTime.UtcNow - AppStart;
        }

        public int GetChannel()
        {
            return mChannel;
        }

        public string GetString(bool showTimeStamp = true)
        {
            if (showTimeStamp)
            {
                // TotalSeconds with at least three integer digits and exactly three fractional
                // digits, so 3.5 seconds becomes "[003.500] msg"; past 999 seconds the integer
                // part simply grows.
                return string.Format("[{0:000.000}] {1}", mTimeStamp.TotalSeconds, mMessage);
            }
            else
            {
                return mMessage;
            }
        }
    }

    [Conditional("ENABLE_BF_LOG")]
    static void StoreEntry(BFLog log, string message, bool isError = false)
    {
        if (sLogEntries == null)
        {
            sLogEntries = new List<BFLogEntry>();
        }

        sLogEntries.Add(new BFLogEntry(log.mChannel, message, isError));
    }
    #endregion

    /// <summary>
    /// Plain console echoes shared by the logging and assert paths; the warning and error variants
    /// add a fixed prefix before the message.
    /// </summary>
    static void DumpToConsole(string message)
    {
        Console.WriteLine(message);
    }

    static void DumpToWarningConsole(string message)
    {
        Console.WriteLine("BFDebugLog WARNING: {0}", message);
    }

    static void DumpToErrorConsole(string message)
    {
        Console.WriteLine("BFDebugLog ERROR: {0}", message);
    }

    [Conditional("ENABLE_BF_LOG")]
    static void LogToFile(BFLog log, string message)
    {
    }
    #endregion

    #region Non-Logging Functions
    /// <summary>
    /// Returns the live channel list rather than a copy, and null before the first AddLogChannel.
    /// </summary>
    public static List<BFLog> GetLogs()
    {
        return sLogChannels;
    }

    // Don't call per frame
    public static List<BFLogEntry> GetLogEntries(int startIndex)
    {
        // GetRange returns a new list holding the entries from startIndex to the end. Returns null
        // when no list exists, startIndex is negative, or nothing sits at or after it; with 8
        // entries, startIndex 5 gives 3.
        if (sLogEntries != null && sLogEntries.Count > startIndex && startIndex >= 0)
        {
            return sLogEntries.GetRange(startIndex, sLogEntries.Count - startIndex);
        }

        return null;
    }

    /// <summary>
    /// Returns the count, which is the index the next entry will take, so a caller can save it and
    /// later pass it to GetLogEntries to read only the newer entries. Returns -1 before any entry
    /// exists, and GetLogEntries answers -1 with null.
    /// </summary>
    public static int GetLastEntryID()
    {
        if (sLogEntries == null)
            return -1;

        return sLogEntries.Count;
    }
    #endregion

    #region Asserts

    public delegate void AssertMessageBoxDelegate(string message, string callstack, int hashCode, Action<bool> callback);
    public static AssertMessageBoxDelegate AssertMessageBoxCallback = null;

    public delegate bool ClientAssertDelegate(string code, string exception, string simState = null, string uxState = null, string replayStream = null, List<string> recordedLogs = null);
    /// <summary>
    /// AssertImpl passes only the hex code and the report text; the other parameters stay at their
    /// defaults and the return value is ignored.
    /// </summary>
    public static ClientAssertDelegate ClientAssertCallback = null;

    /// <summary>
    /// On failure, prints the message, a blank line and the formatted stack, then reports to
    /// ClientAssertCallback if one is set and call_callback is true. With no exception,
    /// StackTrace(2, true) skips AssertImpl and the public wrapper that called it.
    /// </summary>
    private static void AssertImpl(bool condition, string message, Exception exception = null, bool call_callback = true)
    {
        if (!condition)
        {
            var trace = exception != null ? new StackTrace(exception, true) : new StackTrace(2, true);
            string stack_trace_str = ExtractFormattedStackTrace(trace);

            Console.WriteLine(message);
            Console.WriteLine();
            Console.WriteLine(stack_trace_str);

            if (ClientAssertCallback != null && call_callback)
            {
                string assert_msg = string.Format("ClientAssert: {0}  callstack: {1}", message, stack_trace_str);
                // The code handed to the callback is GetDeterministicHashCode of the full report,
                // written as uppercase hex. ExtractFormattedStackTrace returns the same text for
                // every trace, so the report text depends only on the message.
                var hashCode = assert_msg.GetDeterministicHashCode().ToString("X");
                ClientAssertCallback(hashCode, assert_msg);
            }
        }
    }

    public static void Assert(bool condition) { AssertImpl(condition, "Assert Failed"); }

    /// <summary>
    /// Unconditional failure: this overload always reports.
    /// </summary>
    public static void Assert(string message) { AssertImpl(false, message); }

    public static void Assert(bool condition, string message) { AssertImpl(condition, message); }

    /// <summary>
    /// Always fails, and the arguments are formatted up front.
    /// </summary>
    public static void Assert(string format, params object[] args) { AssertImpl(false, string.Format(format, args)); }

    /// <summary>
    /// Formats only when the condition fails, so asserts that pass pay no string.Format cost.
    /// </summary>
    public static void Assert(bool condition, string format, params object[] args)
    {
        if (!condition)
        {
            AssertImpl(false, string.Format(format, args));
        }
    }

    /// <summary>
    /// With an exception, the printed trace comes from the exception itself; passing call_callback
    /// as false prints the report without sending it.
    /// </summary>
    public static void AssertWithException(bool condition, string message, Exception exception, bool call_callback) { AssertImpl(condition, message, exception, call_callback); }

    public static void AssertWithException(string message, Exception exception, bool call_callback = true) { AssertImpl(false, message, exception, call_callback); }

    /// <summary>
    /// Asserts like Assert(bool) and hands the condition back, so a caller can both report and
    /// branch on it: if (BFDebug.Verify(sim != null)) { ... }.
    /// </summary>
    public static bool Verify(bool condition)
    {
        if (!condition)
        {
            AssertImpl(false, "Verify Failed");
        }
        return condition;
    }

    /// <summary>
    /// A warning not tied to a log channel; always echoed to the console.
    /// </summary>
    public static void Warning(string message)
    {
        DumpToWarningConsole(message);
    }

    /// <summary>
    /// A developer note; echoed to the console.
    /// </summary>
    public static void DevLog(string message)
    {
        DumpToConsole(message);
    }
    #endregion

    #region Memory Debugging
    /// <summary>
    /// Prints how many bytes the reader consumed since position, then moves position to the
    /// stream's current offset. Starting from 100 with the stream at 116, it prints "      16:
    /// name" and sets position to 116. Removed unless ENABLE_BF_DEBUGMEM is defined.
    /// </summary>
    [System.Diagnostics.Conditional("ENABLE_BF_DEBUGMEM")]
    public static void DebugMem(string name, BinaryReader reader, ref long position)
    {
        long new_position = reader.BaseStream.Position;

        Console.WriteLine(string.Format("{0,8}: {1}", (new_position - position), name));

        position = new_position;
    }
    #endregion

    #region Callstack

    /// <summary>
    /// Returns the same fixed text for any trace, so AssertImpl's printout and report carry no
    /// frame details.
    /// </summary>
    public static string ExtractFormattedStackTrace(StackTrace trace)
    {
        return "<no-debug-info>";
    }
    #endregion

    #region Device Output
    /// <summary>
    /// The whole device output, stored as one PlayerPrefs string of newline-terminated lines; null
    /// when unset or cleared.
    /// </summary>
    public static string DeviceOutputLines
    {
        get
        {
            return UnityEngine.PlayerPrefs.GetString("DebugDeviceOutputLines", null);
        }

        set
        {
            UnityEngine.PlayerPrefs.SetString("DebugDeviceOutputLines", value);
        }
    }

    public static bool DeviceOutputEnabled
    {
        get
        {
            // Stored as 1 or 0; any positive stored int reads as enabled.
            return (UnityEngine.PlayerPrefs.GetInt("DebugDeviceOutputEnabled", 0) > 0);
        }

        set
        {
            UnityEngine.PlayerPrefs.SetInt("DebugDeviceOutputEnabled", value ? 1 : 0);
        }
    }

    public static int DeviceOutputLinesCount
    {
        get
        {
            // Counts newline-terminated, non-empty lines: "a\n\nb\n" gives 2 because the empty
            // segment has length 0, and text after the last newline is not counted.
            int count = 0;

            var lines = DeviceOutputLines;
            if (String.IsNullOrEmpty(lines))
                return count;

            int start = 0;
            int nextline = 0;
            while ((nextline = lines.IndexOf('\n', start)) > 0)
            {
                int length = nextline - start;
                start = nextline + 1;
                if (length <= 0)
                    continue;

                count++;
            }

            return count;
        }
    }

    /// <summary>
    /// Removes the first lineCount newline-terminated segments, empty ones included. For
    /// "a\nb\nc\n" with lineCount 1, the loop stops after the first newline with removeUpToIndex 2,
    /// leaving "b\nc\n".
    /// </summary>
    public static void DeviceOutputTrimLines(int lineCount)
    {
        var lines = DeviceOutputLines;
        if (String.IsNullOrEmpty(lines))
            return;

        // find the last newline that we need to remove
        int removeUpToIndex = -1;
        int start = 0;
        int nextline = 0;
        // IndexOf runs before the decrement, and the loop ends as soon as lineCount reaches zero.
        while ((nextline = lines.IndexOf('\n', start)) > 0 && lineCount-- > 0)
        {
            removeUpToIndex = nextline + 1;
            start = nextline + 1;
        }

        // If the cut would reach the end of the text, or no newline was found, the whole store is
        // set to null rather than to an empty string.
        if (removeUpToIndex > 0 && removeUpToIndex < lines.Length)
        {
            lines = lines.Remove(0, removeUpToIndex);
            DeviceOutputLines = lines;
        }
        else
        {
            DeviceOutputLines = null;
        }
    }

    public static void ClearDeviceOutput()
    {
        DeviceOutputLines = null;
    }

    /// <summary>
    /// Returns at once unless output is enabled, and every call rewrites the entire PlayerPrefs
    /// string. output must be non-null, because EndsWith is called on it.
    /// </summary>
    public static void LogDeviceOutput(string output)
    {
        if (!DeviceOutputEnabled)
            return;

        // Guarantees a trailing newline, so the next append starts a new line and counting and
        // trimming treat this line as terminated.
        if (!output.EndsWith("\n"))
        {
            output = output + "\n";
        }

        string allOutput = DeviceOutputLines ?? string.Empty;
        allOutput = allOutput + output;
        DeviceOutputLines = allOutput;

        // Until RTS proto data is loaded there is no line limit and the store keeps growing;
        // trimming begins with the first call after loading.
        if (EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.LoadedData == null)
            return; // wait until data has been loaded

        var proto_globals = EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.ProtoGlobals;
        if (proto_globals == null)
            return; // wait until data has been loaded

        int count = DeviceOutputLinesCount;
        if (count <= proto_globals.DebugDeviceOutputMaxLines)
            return;

        // Drops only the excess, oldest first: with a limit of 100 and 103 counted lines, 3 lines
        // are trimmed.
        int lines = count - proto_globals.DebugDeviceOutputMaxLines;
        DeviceOutputTrimLines(lines);
    }

    public static void LogDeviceOutput(string format, params object[] args)
    {
        // Skips formatting entirely when output is disabled.
        if (!DeviceOutputEnabled)
            return;

        string str = string.Format(format, args);
        LogDeviceOutput(str);
    }
    #endregion

    #region Device Output Testing
    public static void DeviceOutputTest()
    {
        DeviceOutputEnabled = true;
        ClearDeviceOutput();

        var proto_globals = EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.ProtoGlobals;

        for (int l = 1; l <= proto_globals.DebugDeviceOutputMaxLines + 1; l++)
        {
            LogDeviceOutput("Line {0}", l);
        }
    }
    #endregion
}

/// <summary>
/// Holds one value and notifies subscribers on each assignment.
/// </summary>
public class BFBindable<T>
{
    //we keep the original source values private
    private T _value;

    public BFBindable () { }

    public T Value
    {
        get
        {
            return _value;
        }
        set
        {
            // Notifies on every set, even when the new value equals the old one, and passes the
            // new value.
            _value = value;
            if (_onPropertyChanged != null)
                _onPropertyChanged(value);
        }
    }

    private Action<T> _onPropertyChanged;

    /// <summary>
    /// Multicast delegate: subscribing the same handler twice makes it run twice, and Unsubscribe
    /// removes one occurrence.
    /// </summary>
    public void Subscribe(Action<T> response)
    {
        _onPropertyChanged += response;
    }

    public void Unsubscribe(Action<T> response)
    {
        _onPropertyChanged -= response;
    }
}
