using System;
using EVVONEX.Core.Math;

namespace EVVONEX.Core.Time
{
	/// <summary>
	/// Conversions between the sim's fixed-point seconds, TimeSpan, and Unix epoch times.
	/// The fixed-point conversions use integer arithmetic only, so the sim's timers give the same
	/// result on every device. ToTimeSpan, ToFixedPointNumber and ToMillisecondsSinceUnixEpoch
	/// are extension methods, and are called both ways (TimeUtils.ToTimeSpan(fp) and fp.ToTimeSpan()).
	/// </summary>
	public static class TimeUtils
	{
		private static readonly DateTime sUnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// 1970-01-01 00:00:00 UTC.
		/// </summary>
		public static DateTime UnixEpoch
		{
			get { return sUnixEpoch; }
		}

		#region FixedPointNumber seconds <-> TimeSpan

		/// <summary>
		/// A fixed-point number of seconds as a TimeSpan. The whole seconds and the fraction are
		/// converted apart, so large values do not overflow; the fraction rounds to the nearest
		/// tick, so ToFixedPointNumber gives the same number back. Example: 1.5 (raw 6144) gives 00:00:01.5.
		/// </summary>
		public static TimeSpan ToTimeSpan(this FixedPointNumber seconds)
		{
			long raw = seconds.Raw;
			long wholeSeconds = raw / FixedPointNumber.OneRawValue;
			long fraction = raw % FixedPointNumber.OneRawValue;
			long ticks = wholeSeconds * TimeSpan.TicksPerSecond + (fraction * TimeSpan.TicksPerSecond + System.Math.Sign(fraction) * FixedPointNumber.OneRawValue / 2) / FixedPointNumber.OneRawValue;
			return new TimeSpan(ticks);
		}

		/// <summary>
		/// A TimeSpan as a fixed-point number of seconds, rounded to the nearest 1/4096 s as
		/// (FixedPointNumber)timeSpan.TotalSeconds is. Example: 00:00:02.25 gives 2.25.
		/// </summary>
		public static FixedPointNumber ToFixedPointNumber(this TimeSpan timeSpan)
		{
			long ticks = timeSpan.Ticks;
			long wholeSeconds = ticks / TimeSpan.TicksPerSecond;
			long remainder = ticks % TimeSpan.TicksPerSecond;
			long raw = wholeSeconds * FixedPointNumber.OneRawValue + (remainder * FixedPointNumber.OneRawValue + System.Math.Sign(remainder) * TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond;
			return FixedPointNumber.CreateRaw(raw);
		}

		#endregion

		#region TimeSpan helpers

		public static TimeSpan FromSeconds(int seconds)
		{
			return new TimeSpan(seconds * TimeSpan.TicksPerSecond);
		}

		public static TimeSpan FromMinutes(int minutes, int seconds)
		{
			return new TimeSpan(minutes * TimeSpan.TicksPerMinute + seconds * TimeSpan.TicksPerSecond);
		}

		/// <summary>
		/// Whole seconds of a TimeSpan, truncated toward zero. Example: 00:00:09.9 gives 9.
		/// </summary>
		public static int IntSeconds(TimeSpan timeSpan)
		{
			return (int)(timeSpan.Ticks / TimeSpan.TicksPerSecond);
		}

		#endregion

		#region Unix epoch

		/// <summary>
		/// Milliseconds from the Unix epoch. A local time (DateTime.Now) is converted to UTC first;
		/// a time of unspecified kind is taken as UTC, as the sim's times are.
		/// </summary>
		public static long ToMillisecondsSinceUnixEpoch(this DateTime time)
		{
			return ToUtc(time).Subtract(sUnixEpoch).Ticks / TimeSpan.TicksPerMillisecond;
		}

		/// <summary>
		/// A UTC time from milliseconds since the Unix epoch.
		/// </summary>
		public static DateTime FromMillisecondsSinceUnixEpoch(long milliseconds)
		{
			return sUnixEpoch.AddTicks(milliseconds * TimeSpan.TicksPerMillisecond);
		}

		/// <summary>
		/// A UTC time from seconds since the Unix epoch.
		/// </summary>
		public static DateTime FromSecondsSinceUnixEpoch(long seconds)
		{
			return sUnixEpoch.AddTicks(seconds * TimeSpan.TicksPerSecond);
		}

		/// <summary>
		/// The index of the time chunk (of secondsInTimeChunk seconds) that holds the given time,
		/// counted from the Unix epoch, with chunk boundaries moved by timeOffsetHours hours.
		/// Example: a one-day chunk with an offset of -6 starts each day at 06:00 UTC
		/// (midnight UTC-6). Times before the epoch give negative indices (floor).
		/// </summary>
		public static long AbsoluteTimeChunkFromUnixEpoch(DateTime time, int secondsInTimeChunk, int timeOffsetHours)
		{
			long seconds = ToMillisecondsSinceUnixEpoch(time) / 1000L + timeOffsetHours * 60L * 60L;
			long chunk = seconds / secondsInTimeChunk;
			if (seconds < 0 && seconds % secondsInTimeChunk != 0)
			{
				chunk--;
			}
			return chunk;
		}

		private static DateTime ToUtc(DateTime time)
		{
			if (time.Kind == DateTimeKind.Local)
			{
				return time.ToUniversalTime();
			}
			return time;
		}

		#endregion
	}
}
