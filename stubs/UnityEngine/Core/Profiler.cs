// Stand-in for the Unity engine: UnityEngine.Profiling.Profiler. It records nothing; memory figures
// come from the .NET runtime.
namespace UnityEngine.Profiling
{
	public static class Profiler
	{
		public static void BeginSample(string name) { }
		public static void EndSample() { }
		public static long GetMonoUsedSizeLong() => System.GC.GetTotalMemory(false);
		public static long GetMonoHeapSizeLong() => System.GC.GetGCMemoryInfo().HeapSizeBytes;
	}
}
