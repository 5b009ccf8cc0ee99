// Stand-in for the Unity engine: UnityEngine.Input. No device is attached: it reports nothing pressed
// unless the host feeds keys, mouse buttons (KeyCode.Mouse0 on) and typed text through
// EngineLoop.SetKey and TypeText; buttons and axes stay at rest, and the pointer rests at the
// screen's centre.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public static class Input
	{
		static readonly HashSet<KeyCode> s_Fed = new HashSet<KeyCode>();
		static HashSet<KeyCode> s_Now = new HashSet<KeyCode>();
		static HashSet<KeyCode> s_Before = new HashSet<KeyCode>();
		internal static string s_FedString = "";
		static string s_InputString = "";

		internal static void Feed(KeyCode key, bool down)
		{
			if (down) s_Fed.Add(key);
			else s_Fed.Remove(key);
		}
		internal static void BeginFrame()
		{
			s_Before = s_Now;
			s_Now = new HashSet<KeyCode>(s_Fed);
			s_InputString = s_FedString;
			s_FedString = "";
		}
		internal static void ResetState()
		{
			s_Fed.Clear(); s_Now.Clear(); s_Before.Clear();
			s_FedString = s_InputString = "";
		}

		public static bool GetKey(KeyCode key) => s_Now.Contains(key);
		public static bool GetKeyDown(KeyCode key) => s_Now.Contains(key) && !s_Before.Contains(key);
		public static bool GetKeyUp(KeyCode key) => !s_Now.Contains(key) && s_Before.Contains(key);

		public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
		public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
		public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

		public static bool GetButtonDown(string buttonName) => false;
		public static float GetAxis(string axisName) => 0f;
		public static float GetAxisRaw(string axisName) => 0f;

		public static Vector3 mousePosition => new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
		public static Vector2 mouseScrollDelta => Vector2.zero;
		public static bool anyKeyDown
		{
			get
			{
				foreach (KeyCode k in s_Now) if (!s_Before.Contains(k)) return true;
				return false;
			}
		}
		public static string inputString => s_InputString;
	}
}
