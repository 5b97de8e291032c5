// Stand-in for the Unity engine: Debug, logging to the console (standard output) and to
// Application.logMessageReceived, as Unity's player log does.
using System;
using System.Diagnostics;
using System.Globalization;

namespace UnityEngine
{
	/// <summary>The kind of a log message.</summary>
	public enum LogType
	{
		Error = 0,
		Assert = 1,
		Warning = 2,
		Log = 3,
		Exception = 4,
	}

	/// <summary>Logging.</summary>
	public static class Debug
	{
		static readonly object s_Lock = new object();

		/// <summary>When false, nothing is written to the console (handlers still get the messages).</summary>
		public static bool consoleOutput { get; set; } = true;

		static string Text(object message)
		{
			if (message == null)
				return "Null";
			IFormattable f = message as IFormattable;
			return f != null ? f.ToString(null, CultureInfo.InvariantCulture) : message.ToString();
		}

		/// <summary>Writes the message to the console and hands it to Application.logMessageReceived.</summary>
		internal static void Write(LogType type, string message, string stackTrace)
		{
			if (consoleOutput)
			{
				string prefix;
				switch (type)
				{
					case LogType.Warning:
						prefix = "Warning: ";
						break;
					case LogType.Error:
						prefix = "Error: ";
						break;
					case LogType.Assert:
						prefix = "Assert: ";
						break;
					case LogType.Exception:
						prefix = "Exception: ";
						break;
					default:
						prefix = "";
						break;
				}
				lock (s_Lock)
				{
					Console.Out.WriteLine(prefix + message);
					if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace))
						Console.Out.WriteLine(stackTrace);
					Console.Out.Flush();
				}
			}
			Application.RaiseLog(message, stackTrace ?? "", type);
		}

		static string CurrentStack()
		{
			return new StackTrace(2, false).ToString();
		}

		public static void Log(object message)
		{
			Write(LogType.Log, Text(message), "");
		}

		public static void LogFormat(string format, params object[] args)
		{
			Write(LogType.Log, string.Format(format, args), "");
		}

		public static void LogWarning(object message)
		{
			Write(LogType.Warning, Text(message), "");
		}

		public static void LogWarningFormat(string format, params object[] args)
		{
			Write(LogType.Warning, string.Format(format, args), "");
		}

		public static void LogWarningFormat(Object context, string format, params object[] args)
		{
			Write(LogType.Warning, string.Format(format, args), "");
		}

		public static void LogError(object message)
		{
			Write(LogType.Error, Text(message), CurrentStack());
		}

		public static void LogError(object message, Object context)
		{
			Write(LogType.Error, Text(message), CurrentStack());
		}

		public static void LogErrorFormat(string format, params object[] args)
		{
			Write(LogType.Error, string.Format(format, args), CurrentStack());
		}

		public static void LogErrorFormat(Object context, string format, params object[] args)
		{
			Write(LogType.Error, string.Format(format, args), CurrentStack());
		}

		public static void LogException(Exception exception)
		{
			LogException(exception, null);
		}

		public static void LogException(Exception exception, Object context)
		{
			if (exception == null)
				return;
			Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "");
			if (exception.InnerException != null)
				Write(LogType.Exception, "Inner " + exception.InnerException.GetType().FullName + ": " + exception.InnerException.Message, exception.InnerException.StackTrace ?? "");
		}
	}
}
