// Stand-in for the Unity engine: UnityEngine.Input. No device is attached: it reports nothing pressed
// unless the host feeds keys, buttons, axes and the mouse through EngineLoop.SetKey and its neighbours.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public static class Input
	{
		static readonly HashSet<KeyCode> s_Fed = new HashSet<KeyCode>();
		static HashSet<KeyCode> s_Now = new HashSet<KeyCode>();
		static HashSet<KeyCode> s_Before = new HashSet<KeyCode>();
		static readonly HashSet<string> s_FedButtons = new HashSet<string>();
		static HashSet<string> s_ButtonsNow = new HashSet<string>();
		static HashSet<string> s_ButtonsBefore = new HashSet<string>();
		internal static readonly Dictionary<string, float> s_FedAxes = new Dictionary<string, float>();
		internal static Vector3 s_FedMousePosition;
		internal static string s_FedString = "";
		static Vector3 s_MousePosition;
		static Vector3 s_LastMousePosition;
		static string s_InputString = "";

		internal static void Feed(KeyCode key, bool down)
		{
			if (down) s_Fed.Add(key);
			else s_Fed.Remove(key);
		}
		internal static void FeedButton(string name, bool down)
		{
			if (down) s_FedButtons.Add(name);
			else s_FedButtons.Remove(name);
		}
		internal static void BeginFrame()
		{
			s_Before = s_Now;
			s_Now = new HashSet<KeyCode>(s_Fed);
			s_ButtonsBefore = s_ButtonsNow;
			s_ButtonsNow = new HashSet<string>(s_FedButtons);
			s_LastMousePosition = s_MousePosition;
			s_MousePosition = s_FedMousePosition;
			s_InputString = s_FedString;
			s_FedString = "";
		}
		internal static void ResetState()
		{
			s_Fed.Clear(); s_Now.Clear(); s_Before.Clear();
			s_FedButtons.Clear(); s_ButtonsNow.Clear(); s_ButtonsBefore.Clear();
			s_FedAxes.Clear();
			s_FedMousePosition = s_MousePosition = s_LastMousePosition = Vector3.zero;
			s_FedString = s_InputString = "";
		}

		public static bool GetKey(KeyCode key) => s_Now.Contains(key);
		public static bool GetKeyDown(KeyCode key) => s_Now.Contains(key) && !s_Before.Contains(key);
		public static bool GetKeyUp(KeyCode key) => !s_Now.Contains(key) && s_Before.Contains(key);
		public static bool GetKey(string name) => GetKey(KeyFromName(name));
		public static bool GetKeyDown(string name) => GetKeyDown(KeyFromName(name));
		public static bool GetKeyUp(string name) => GetKeyUp(KeyFromName(name));
		static KeyCode KeyFromName(string name)
		{
			if (name.Length == 1 && name[0] >= 'a' && name[0] <= 'z') return (KeyCode)name[0];
			if (name.Length == 1 && name[0] >= '0' && name[0] <= '9') return KeyCode.Alpha0 + (name[0] - '0');
			if (Enum.TryParse(name.Replace(" ", ""), true, out KeyCode k)) return k;
			throw new ArgumentException("Input Key named: " + name + " is unknown");
		}

		public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
		public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
		public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

		public static bool GetButton(string buttonName) => s_ButtonsNow.Contains(buttonName);
		public static bool GetButtonDown(string buttonName) => s_ButtonsNow.Contains(buttonName) && !s_ButtonsBefore.Contains(buttonName);
		public static bool GetButtonUp(string buttonName) => !s_ButtonsNow.Contains(buttonName) && s_ButtonsBefore.Contains(buttonName);
		public static float GetAxis(string axisName)
		{
			if (axisName == "Mouse X") return s_MousePosition.x - s_LastMousePosition.x;
			if (axisName == "Mouse Y") return s_MousePosition.y - s_LastMousePosition.y;
			return s_FedAxes.TryGetValue(axisName, out float v) ? v : 0f;
		}
		public static float GetAxisRaw(string axisName) => GetAxis(axisName);

		public static Vector3 mousePosition => s_MousePosition;
		public static Vector2 mouseScrollDelta => new Vector2(0f, GetAxis("Mouse ScrollWheel"));
		public static bool mousePresent => false;
		public static bool anyKey => s_Now.Count > 0;
		public static bool anyKeyDown
		{
			get
			{
				foreach (KeyCode k in s_Now) if (!s_Before.Contains(k)) return true;
				return false;
			}
		}
		public static string inputString => s_InputString;
		public static string compositionString => "";
		public static int touchCount => 0;
		public static bool touchSupported => false;
		public static string[] GetJoystickNames() => new string[0];
		public static void ResetInputAxes()
		{
			s_Now.Clear();
			s_Before.Clear();
		}
	}
}
