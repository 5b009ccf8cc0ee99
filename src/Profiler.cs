using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// The game's frame profiler: named sections timed with the Stopwatch and totalled per client or
/// server frame. CycleProfileMode steps Off -> Client -> Server -> Off; only the sections of the
/// profiled frame kind measure. Samples are also passed to Unity's profiler.
/// </summary>
public static class Profiler
{
	public enum Frame
	{
		Client,
		Server
	}

	enum Mode
	{
		Off,
		Client,
		Server
	}

	static Mode mode = Mode.Off;
	static readonly List<Section> sections = new List<Section>();

	internal static bool Enabled
	{
		get { return mode != Mode.Off; }
	}

	internal static void CycleProfileMode()
	{
		mode = (Mode)(((int)mode + 1) % 3);
		lock (sections)
		{
			foreach (Section section in sections)
			{
				section.Clear();
			}
		}
	}

	/// <summary>
	/// Closes a frame of the given kind: each of its sections keeps the time and call count of the
	/// frame just ended and starts again from zero.
	/// </summary>
	internal static void FrameEnd(Frame frame)
	{
		lock (sections)
		{
			foreach (Section section in sections)
			{
				if (section.frame == frame)
				{
					section.EndFrame();
				}
			}
		}
	}

	internal static void BeginSample(string name)
	{
		UnityEngine.Profiling.Profiler.BeginSample(name);
	}

	internal static void EndSample()
	{
		UnityEngine.Profiling.Profiler.EndSample();
	}

	internal static long GetMonoUsedSizeLong()
	{
		return UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong();
	}

	internal static long GetMonoHeapSizeLong()
	{
		return UnityEngine.Profiling.Profiler.GetMonoHeapSizeLong();
	}

	public sealed class Section
	{
		internal readonly string name;
		internal readonly Frame frame;
		long startTick;
		long frameTicks;
		int frameCalls;
		internal double lastFrameMs;
		internal int lastFrameCalls;

		internal Section(string name, Frame frame)
		{
			this.name = name;
			this.frame = frame;
			lock (sections)
			{
				sections.Add(this);
			}
		}

		bool measuring
		{
			get { return (int)mode == (int)frame + 1; }
		}

		internal void Begin()
		{
			if (measuring)
			{
				startTick = Stopwatch.GetTimestamp();
			}
		}

		internal void End()
		{
			if (measuring && startTick != 0)
			{
				frameTicks += Stopwatch.GetTimestamp() - startTick;
				frameCalls++;
				startTick = 0;
			}
		}

		internal void EndFrame()
		{
			lastFrameMs = FromTickToMs(frameTicks);
			lastFrameCalls = frameCalls;
			frameTicks = 0;
			frameCalls = 0;
		}

		internal void Clear()
		{
			startTick = 0;
			EndFrame();
		}

		internal static double FromTickToMs(long ticks)
		{
			return ticks * 1000.0 / Stopwatch.Frequency;
		}
	}
}
