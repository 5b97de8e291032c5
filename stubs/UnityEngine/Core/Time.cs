// Stand-in for the Unity engine: Time, the frame clock that Engine.Step advances.
using System.Diagnostics;

namespace UnityEngine
{
	/// <summary>Frame time, game time (scaled by timeScale) and real time since start.</summary>
	public static class Time
	{
		static readonly Stopwatch s_Clock = Stopwatch.StartNew();
		static float s_Time;
		static float s_DeltaTime;
		static float s_UnscaledDeltaTime;
		static float s_SmoothDeltaTime;
		static float s_TimeScale = 1f;
		static int s_FrameCount;

		/// <summary>Scaled seconds of the last frame.</summary>
		public static float deltaTime
		{
			get { return s_DeltaTime; }
		}

		public static float unscaledDeltaTime
		{
			get { return s_UnscaledDeltaTime; }
		}

		public static float smoothDeltaTime
		{
			get { return s_SmoothDeltaTime; }
		}

		/// <summary>Scaled game seconds at the start of this frame.</summary>
		public static float time
		{
			get { return s_Time; }
		}

		/// <summary>Real (wall-clock) seconds since the engine started.</summary>
		public static float realtimeSinceStartup
		{
			get { return (float)s_Clock.Elapsed.TotalSeconds; }
		}

		public static int frameCount
		{
			get { return s_FrameCount; }
		}

		public static float timeScale
		{
			get { return s_TimeScale; }
			set { s_TimeScale = value < 0f ? 0f : value; }
		}

		public static float maximumDeltaTime { get; set; } = 0.3333333f;

		internal static void BeginFrame(float unscaledDelta)
		{
			if (unscaledDelta < 0f)
				unscaledDelta = 0f;
			s_FrameCount++;
			s_UnscaledDeltaTime = unscaledDelta;
			float clamped = unscaledDelta > maximumDeltaTime ? maximumDeltaTime : unscaledDelta;
			s_DeltaTime = clamped * s_TimeScale;
			s_SmoothDeltaTime = s_FrameCount == 1 ? s_DeltaTime : s_SmoothDeltaTime + (s_DeltaTime - s_SmoothDeltaTime) * 0.2f;
			s_Time += s_DeltaTime;
		}

		internal static void ResetClock()
		{
			s_Time = 0f;
			s_DeltaTime = 0f;
			s_UnscaledDeltaTime = 0f;
			s_SmoothDeltaTime = 0f;
			s_TimeScale = 1f;
			s_FrameCount = 0;
		}
	}
}
