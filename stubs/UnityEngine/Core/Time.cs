// Stand-in for the Unity engine: UnityEngine.Time, driven by EngineLoop at a fixed frame length.
namespace UnityEngine
{
	public static class Time
	{
		internal static float s_Time;
		internal static float s_UnscaledTime;
		internal static float s_DeltaTime;
		internal static float s_UnscaledDeltaTime;
		internal static float s_FixedTime;
		internal static int s_FrameCount;
		internal static bool s_InFixedStep;
		internal static float s_LevelLoadTime;
		static float s_TimeScale = 1f;

		public static float time => s_InFixedStep ? s_FixedTime : s_Time;
		public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;
		public static float unscaledTime => s_UnscaledTime;
		public static float unscaledDeltaTime => s_UnscaledDeltaTime;
		/// <summary>
		/// This moves only by the fixed frame length when a frame advances, so it stays the same
		/// within a frame, while Unity reads the real clock.
		/// </summary>
		public static float realtimeSinceStartup => s_UnscaledTime;
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static float maximumDeltaTime { get; set; } = 0.3333333f;
		public static float timeSinceLevelLoad => s_Time - s_LevelLoadTime;
		public static int frameCount => s_FrameCount;
		public static float timeScale
		{
			get { return s_TimeScale; }
			set
			{
				if (value < 0f) Debug.LogError("Time.timeScale is out of range. Needs to be between 0 and 100.");
				else s_TimeScale = value;
			}
		}

		internal static void AdvanceFrame(float frameLength)
		{
			s_FrameCount++;
			s_UnscaledDeltaTime = frameLength;
			s_UnscaledTime += frameLength;
			s_DeltaTime = System.Math.Min(frameLength, maximumDeltaTime) * s_TimeScale;
			s_Time += s_DeltaTime;
		}
		internal static void ResetClock()
		{
			s_Time = s_UnscaledTime = s_DeltaTime = s_UnscaledDeltaTime = s_FixedTime = s_LevelLoadTime = 0f;
			s_FrameCount = 0;
			s_InFixedStep = false;
			s_TimeScale = 1f;
			fixedDeltaTime = 0.02f;
		}
	}
}
