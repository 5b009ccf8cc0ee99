// Stand-in for the Unity engine: UnityEngine.Screen, Resolution, Display and Cursor. There is no
// window; the values are what the game set, starting from a 1920x1080 display.
using System;

namespace UnityEngine
{
	public struct Resolution
	{
		public int width { get; set; }
		public int height { get; set; }
		public int refreshRate { get; set; }
		public override string ToString() => string.Format("{0} x {1} @ {2}Hz", width, height, refreshRate);
	}

	public enum FullScreenMode
	{
		ExclusiveFullScreen = 0,
		FullScreenWindow = 1,
		MaximizedWindow = 2,
		Windowed = 3
	}

	public static class Screen
	{
		static int s_Width = 1920;
		static int s_Height = 1080;
		static readonly int[,] s_Modes = { { 1024, 768 }, { 1280, 720 }, { 1280, 1024 }, { 1366, 768 }, { 1600, 900 }, { 1920, 1080 } };

		public static int width => s_Width;
		public static int height => s_Height;
		public static bool fullScreen { get; set; } = true;
		public static Resolution currentResolution => new Resolution { width = 1920, height = 1080, refreshRate = 60 };
		public static Resolution[] resolutions
		{
			get
			{
				Resolution[] r = new Resolution[s_Modes.GetLength(0)];
				for (int i = 0; i < r.Length; i++) r[i] = new Resolution { width = s_Modes[i, 0], height = s_Modes[i, 1], refreshRate = 60 };
				return r;
			}
		}
		public static void SetResolution(int width, int height, bool fullscreen) { SetResolution(width, height, fullscreen, 0); }
		public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
		{
			// Width and height change at once and the refresh rate is ignored, whereas Unity
			// applies a resolution change at the end of the frame.
			s_Width = width;
			s_Height = height;
			fullScreen = fullscreen;
		}
	}

	public class Display
	{
		public static Display[] displays { get; } = { new Display() };
	}

	public enum CursorLockMode
	{
		None = 0,
		Locked = 1,
		Confined = 2
	}

	public enum CursorMode
	{
		Auto = 0,
		ForceSoftware = 1
	}

	public static class Cursor
	{
		public static bool visible { get; set; } = true;
		public static CursorLockMode lockState { get; set; }
		internal static Texture2D s_Texture;
		public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { s_Texture = texture; }
	}

	public static class SystemInfo
	{
		// No graphics device is present (as in Unity's batch mode).
		public static string graphicsDeviceName => "Null Device";
		public static string graphicsDeviceVendor => "Unity Technologies";
		public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
		public static int graphicsMemorySize => 0;
		/// <summary>
		/// This gives the process architecture name, such as X64, whereas Unity reports the
		/// processor's model name.
		/// </summary>
		public static string processorType => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
		public static int processorCount => Environment.ProcessorCount;
		public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
		/// <summary>
		/// This gives the machine's network name, whereas Unity reports the hardware model.
		/// </summary>
		public static string deviceModel => Environment.MachineName;
	}
}
