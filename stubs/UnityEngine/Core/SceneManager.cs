// Stand-in for the Unity engine: UnityEngine.SceneManagement. A scene's objects come from the host's
// scene table (EngineLoop.sceneBuilder); loads happen at the start of the next frame, as in Unity.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode
	{
		Single = 0,
		Additive = 1
	}

	public struct Scene : IEquatable<Scene>
	{
		readonly int m_Handle;
		internal Scene(int handle) { m_Handle = handle; }

		SceneManager.SceneData Data => SceneManager.Find(m_Handle);
		public int handle => m_Handle;
		public string name => Data?.name;
		public bool isLoaded => Data != null && Data.isLoaded;
		public GameObject[] GetRootGameObjects()
		{
			List<GameObject> list = new List<GameObject>();
			GetRootGameObjects(list);
			return list.ToArray();
		}
		public void GetRootGameObjects(List<GameObject> rootGameObjects)
		{
			rootGameObjects.Clear();
			foreach (GameObject g in EngineLoop.AllGameObjects())
				if (g.transform.m_Parent == null && g.m_SceneHandle == m_Handle) rootGameObjects.Add(g);
		}

		public bool Equals(Scene other) => m_Handle == other.m_Handle;
		public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
		public override int GetHashCode() => m_Handle;
	}

	public static class SceneManager
	{
		internal class SceneData
		{
			internal string name;
			internal int buildIndex;
			internal int handle;
			internal bool isLoaded;
		}
		class PendingLoad
		{
			internal string name;
			internal LoadSceneMode mode;
			internal AsyncOperation op;
		}

		const int DontDestroyHandle = -1;
		static readonly SceneData s_DontDestroy = new SceneData { name = "DontDestroyOnLoad", buildIndex = -1, handle = DontDestroyHandle, isLoaded = true };
		static readonly List<SceneData> s_Loaded = new List<SceneData>();
		static readonly List<PendingLoad> s_Pending = new List<PendingLoad>();
		static SceneData s_Active;
		static SceneData s_Building;
		static int s_NextHandle;

		public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
		public static event UnityAction<Scene> sceneUnloaded;
		public static event UnityAction<Scene, Scene> activeSceneChanged;

		static SceneData Active
		{
			get
			{
				if (s_Active == null)
				{
					// A Unity player starts in the scene at build index 0, but here a nameless
					// scene with build index -1 is made the first time any scene is needed.
					s_Active = new SceneData { name = "", buildIndex = -1, handle = ++s_NextHandle, isLoaded = true };
					s_Loaded.Add(s_Active);
				}
				return s_Active;
			}
		}
		internal static int creationSceneHandle => (s_Building ?? Active).handle;
		internal static SceneData Find(int handle)
		{
			if (handle == DontDestroyHandle) return s_DontDestroy;
			foreach (SceneData d in s_Loaded) if (d.handle == handle) return d;
			return null;
		}

		public static int sceneCount => s_Loaded.Count;
		public static Scene GetActiveScene() => new Scene(Active.handle);
		public static bool SetActiveScene(Scene scene)
		{
			SceneData d = Find(scene.handle);
			if (d == null || !d.isLoaded || d == s_DontDestroy) return false;
			SceneData old = Active;
			s_Active = d;
			if (old != d) activeSceneChanged?.Invoke(new Scene(old.handle), scene);
			return true;
		}
		public static Scene GetSceneAt(int index) => new Scene(s_Loaded[index].handle);
		public static Scene GetSceneByName(string name)
		{
			foreach (SceneData d in s_Loaded) if (d.name == name) return new Scene(d.handle);
			return new Scene(0);
		}

		public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
		public static void LoadScene(string sceneName, LoadSceneMode mode) { Queue(sceneName, mode); }
		public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
		public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Queue(sceneName, mode);

		public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
		public static AsyncOperation UnloadSceneAsync(Scene scene)
		{
			SceneData d = Find(scene.handle);
			if (d == null || d == s_DontDestroy || !d.isLoaded || s_Loaded.Count < 2)
			{
				Debug.LogError("Scene to unload is invalid");
				return null;
			}
			Unload(d);
			if (s_Active == d) s_Active = s_Loaded[0];
			if (s_Active != d) activeSceneChanged?.Invoke(scene, new Scene(s_Active.handle));
			// In Unity the unload runs over later frames and sceneUnloaded comes then; here the
			// objects are destroyed, sceneUnloaded is raised and the operation is finished before
			// the call returns.
			AsyncOperation op = new AsyncOperation();
			op.Finish();
			return op;
		}

		internal static void MoveToDontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject ?? (target as Component)?.gameObject;
			if (go == null) return;
			// Unity warns and keeps nothing when DontDestroyOnLoad gets a non-root object; here
			// the whole hierarchy above the object moves to the DontDestroyOnLoad scene.
			go.transform.root.m_GameObject.m_SceneHandle = DontDestroyHandle;
		}

		static AsyncOperation Queue(string sceneName, LoadSceneMode mode)
		{
			if (sceneName == null || (EngineLoop.sceneNames.Length > 0 && Array.IndexOf(EngineLoop.sceneNames, sceneName) < 0))
			{
				Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
				return null;
			}
			AsyncOperation op = new AsyncOperation();
			s_Pending.Add(new PendingLoad { name = sceneName, mode = mode, op = op });
			return op;
		}

		// Runs the loads asked for since the last frame, in order; one held back by allowSceneActivation waits.
		internal static void ProcessPending()
		{
			while (s_Pending.Count > 0)
			{
				PendingLoad p = s_Pending[0];
				if (!p.op.allowSceneActivation)
				{
					p.op.progress = 0.9f;
					return;
				}
				s_Pending.RemoveAt(0);
				Load(p.name, p.mode);
				p.op.Finish();
			}
		}

		static void Unload(SceneData d)
		{
			EngineLoop.DestroyScene(d.handle);
			d.isLoaded = false;
			s_Loaded.Remove(d);
			sceneUnloaded?.Invoke(new Scene(d.handle));
		}

		static void Load(string name, LoadSceneMode mode)
		{
			SceneData old = Active;
			if (mode == LoadSceneMode.Single)
				foreach (SceneData d in s_Loaded.ToArray()) Unload(d);
			SceneData scene = new SceneData { name = name, buildIndex = Array.IndexOf(EngineLoop.sceneNames, name), handle = ++s_NextHandle };
			s_Loaded.Add(scene);
			if (mode == LoadSceneMode.Single)
			{
				s_Active = scene;
				Time.s_LevelLoadTime = Time.s_Time;
			}
			SceneData outer = s_Building;
			s_Building = scene;
			EngineLoop.Suspend();
			bool known = false;
			try
			{
				known = EngineLoop.sceneBuilder != null && EngineLoop.sceneBuilder(name);
			}
			finally
			{
				EngineLoop.Resume();
				s_Building = outer;
			}
			if (!known) Debug.LogWarning("The host's scene table has no scene '" + name + "'; it is loaded empty.");
			scene.isLoaded = true;
			sceneLoaded?.Invoke(new Scene(scene.handle), mode);
			if (mode == LoadSceneMode.Single && old != scene) activeSceneChanged?.Invoke(new Scene(old.handle), new Scene(scene.handle));
		}

		internal static void ResetScenes()
		{
			s_Loaded.Clear();
			s_Pending.Clear();
			s_Active = null;
			s_Building = null;
		}
	}
}
