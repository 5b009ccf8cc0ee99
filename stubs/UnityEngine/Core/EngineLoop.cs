// Stand-in for the Unity engine: the player loop. The host program drives it; no such class exists in Unity.
//
// Host API (all static, on UnityEngine.EngineLoop):
//   Func<string, bool> sceneBuilder  given a scene name, creates that scene's root GameObjects and returns
//                                    whether it knows the scene. Called by SceneManager.LoadScene(Async);
//                                    Awake/OnEnable of what it creates run after it returns, as in a scene load.
//   string[] sceneNames              the scenes of the build (LoadScene refuses another name).
//   Func<string, string[]> bundleScenes  given an asset bundle's file name, the paths of the scenes it
//                                    holds (AssetBundle.GetAllScenePaths), or null for none.
//   float frameLength                seconds per frame (default 1/60); Time advances exactly this much per
//                                    frame (times Time.timeScale), so runs repeat exactly.
//   void Frame()                     runs one frame: pending scene load, time, Start, FixedUpdate (at
//                                    Time.fixedDeltaTime), Update, coroutines, LateUpdate, the
//                                    canvases' rebuild (Canvas.ForceUpdateCanvases),
//                                    end-of-frame coroutines, then the destroys that are due.
//   int Run(int maxFrames)           runs frames until Application.Quit() or maxFrames; returns frames run.
//   bool quitRequested               set by Application.Quit(); the frame that sees it sends OnApplicationQuit.
//   void LoadFirstScene(string name) loads a scene at once (outside a frame), e.g. the first scene.
//   void SetKey(KeyCode, bool), TypeText(string)   feed Input; the values are seen from the next frame on.
//   void Reset()                     destroys every object and clears all engine state (for tests).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public static class EngineLoop
	{
		public static Func<string, bool> sceneBuilder;
		public static string[] sceneNames = new string[0];
		public static Func<string, string[]> bundleScenes;
		public static float frameLength = 1f / 60f;
		public static bool quitRequested;
		static bool s_QuitSent;

		static readonly List<GameObject> s_Objects = new List<GameObject>();
		static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
		internal static readonly List<Object> s_Assets = new List<Object>();
		static readonly Stack<List<MonoBehaviour>> s_Pending = new Stack<List<MonoBehaviour>>();
		static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
		static readonly List<KeyValuePair<Object, float>> s_DestroyQueue = new List<KeyValuePair<Object, float>>();
		static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();

		// ---------------- host API ----------------

		public static void Frame()
		{
			SceneManager.ProcessPending();
			Time.AdvanceFrame(frameLength);
			Input.BeginFrame();
			RunStarts();
			while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1E-05f)
			{
				Time.s_FixedTime += Time.fixedDeltaTime;
				Time.s_InFixedStep = true;
				foreach (MonoBehaviour b in s_Behaviours.ToArray()) if (Updatable(b)) Call(b, "FixedUpdate");
				Time.s_InFixedStep = false;
			}
			RunStarts();
			foreach (MonoBehaviour b in s_Behaviours.ToArray()) if (Updatable(b)) Call(b, "Update");
			RunCoroutines(false);
			foreach (MonoBehaviour b in s_Behaviours.ToArray()) if (Updatable(b)) Call(b, "LateUpdate");
			Canvas.ForceUpdateCanvases();
			RunCoroutines(true);
			// Due destroys run only here, after the canvas rebuild and the end-of-frame
			// coroutines, so both still see an object destroyed with no delay during Update. Unity
			// finishes such destroys before rendering.
			RunDestroys();
			s_Behaviours.RemoveAll(b => b.m_Destroyed);
			// Only OnApplicationQuit is sent here, and every object stays alive. Unity, on
			// quitting, also disables and destroys all objects, so they get OnDisable and
			// OnDestroy.
			if (quitRequested && !s_QuitSent)
			{
				s_QuitSent = true;
				foreach (MonoBehaviour b in s_Behaviours.ToArray()) if (!b.m_Destroyed) Call(b, "OnApplicationQuit");
				PlayerPrefs.Save();
			}
		}

		public static int Run(int maxFrames)
		{
			int frames = 0;
			while (frames < maxFrames && !quitRequested)
			{
				Frame();
				frames++;
			}
			return frames;
		}

		public static void LoadFirstScene(string name)
		{
			SceneManager.LoadScene(name);
			SceneManager.ProcessPending();
		}

		public static void SetKey(KeyCode key, bool down) { Input.Feed(key, down); }
		public static void TypeText(string text) { Input.s_FedString += text; }

		public static void Reset()
		{
			foreach (GameObject g in s_Objects.ToArray()) if (!g.m_Destroyed && g.transform.m_Parent == null) DestroyNow(g);
			foreach (Object o in s_Assets.ToArray()) DestroyNow(o);
			s_Objects.Clear();
			s_Behaviours.Clear();
			s_Assets.Clear();
			s_Pending.Clear();
			s_Coroutines.Clear();
			s_DestroyQueue.Clear();
			quitRequested = false;
			s_QuitSent = false;
			Time.ResetClock();
			Input.ResetState();
			SceneManager.ResetScenes();
			RemoteSettings.ResetState();
		}

		// ---------------- registry and search ----------------

		internal static void Register(GameObject go) { s_Objects.Add(go); }
		internal static IEnumerable<GameObject> AllGameObjects()
		{
			foreach (GameObject g in s_Objects.ToArray()) if (!g.m_Destroyed) yield return g;
		}
		internal static int RootIndex(GameObject go)
		{
			int i = 0;
			foreach (GameObject g in s_Objects)
			{
				if (g == go) return i;
				if (g.transform.m_Parent == null && g.m_SceneHandle == go.m_SceneHandle) i++;
			}
			return i;
		}
		internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
		{
			foreach (GameObject g in s_Objects.ToArray())
			{
				if (g.m_Destroyed || !(includeInactive || g.activeInHierarchy)) continue;
				if (type.IsInstanceOfType(g)) yield return g;
				foreach (Component c in g.m_Components.ToArray()) if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
			}
			foreach (Object o in s_Assets.ToArray()) if (!o.m_Destroyed && type.IsInstanceOfType(o)) yield return o;
		}

		// ---------------- components and life cycle ----------------

		internal static Component AddComponent(GameObject go, Type type) => AddComponent(go, type, true);
		internal static Component AddComponent(GameObject go, Type type, bool addRequired)
		{
			if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
			{
				Debug.LogError("AddComponent asking for invalid type " + type);
				return null;
			}
			if (addRequired) foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (Type t in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
					if (t != null && go.GetComponent(t) == null) AddComponent(go, t);
			Component c;
			try { c = (Component)Activator.CreateInstance(type, true); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
			c.m_GameObject = go;
			if (c is Transform nt)
			{
				if (go.transform.GetType() == type) return go.transform;
				Transform old = go.transform;
				old.MoveTo(nt);
				old.m_Destroyed = true;
				go.m_Components[0] = nt;
				return nt;
			}
			go.m_Components.Add(c);
			if (c is MonoBehaviour mb)
			{
				s_Behaviours.Add(mb);
				if (s_Pending.Count > 0) s_Pending.Peek().Add(mb);
				else if (go.activeInHierarchy) AwakeAndEnable(mb);
			}
			return c;
		}

		static void AwakeAndEnable(MonoBehaviour mb)
		{
			if (!mb.m_Awoken)
			{
				mb.m_Awoken = true;
				Call(mb, "Awake");
			}
			if (!mb.m_Destroyed && mb.m_Enabled && !mb.m_EnableSent && mb.m_GameObject.activeInHierarchy)
			{
				mb.m_EnableSent = true;
				Call(mb, "OnEnable");
			}
		}
		static void SendDisable(MonoBehaviour mb)
		{
			if (!mb.m_EnableSent) return;
			mb.m_EnableSent = false;
			Call(mb, "OnDisable");
		}

		// While suspended (a scene being built, a hierarchy being copied) the Awake and OnEnable of what is
		// created wait until all of it is in place; Resume sends them.
		internal static void Suspend() { s_Pending.Push(new List<MonoBehaviour>()); }
		internal static void Resume()
		{
			List<MonoBehaviour> pending = s_Pending.Pop();
			foreach (MonoBehaviour mb in pending)
				if (!mb.m_Destroyed && mb.m_GameObject.activeInHierarchy) AwakeAndEnable(mb);
		}

		internal static void OnEnabledChanged(Behaviour b)
		{
			MonoBehaviour mb = b as MonoBehaviour;
			if (mb == null || mb.m_Destroyed || mb.m_GameObject == null || !mb.m_GameObject.activeInHierarchy) return;
			if (!mb.m_Awoken)
			{
				if (s_Pending.Count > 0) s_Pending.Peek().Add(mb);
				return;
			}
			if (mb.m_Enabled) AwakeAndEnable(mb);
			else SendDisable(mb);
		}

		static void CollectActive(GameObject go, List<GameObject> into)
		{
			if (!go.m_ActiveSelf || go.m_Destroyed) return;
			into.Add(go);
			foreach (Transform c in go.transform.m_Children.ToArray()) CollectActive(c.m_GameObject, into);
		}
		internal static void OnActiveChanged(GameObject go, bool nowActive)
		{
			List<GameObject> list = new List<GameObject>();
			bool self = go.m_ActiveSelf;
			go.m_ActiveSelf = true;
			CollectActive(go, list);
			go.m_ActiveSelf = self;
			foreach (GameObject g in list)
			{
				foreach (Component c in g.m_Components.ToArray())
				{
					MonoBehaviour mb = c as MonoBehaviour;
					if (mb == null || mb.m_Destroyed) continue;
					if (nowActive)
					{
						if (!mb.m_Awoken && s_Pending.Count > 0) s_Pending.Peek().Add(mb);
						else if (g.activeInHierarchy) AwakeAndEnable(mb);
					}
					else
					{
						SendDisable(mb);
						StopCoroutines(mb, x => true);
					}
				}
			}
		}

		// ---------------- destruction ----------------

		internal static void ScheduleDestroy(Object obj, float delay)
		{
			s_DestroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.s_Time + delay));
		}
		static void RunDestroys()
		{
			if (s_DestroyQueue.Count == 0) return;
			KeyValuePair<Object, float>[] due = s_DestroyQueue.FindAll(p => p.Value <= Time.s_Time).ToArray();
			s_DestroyQueue.RemoveAll(p => p.Value <= Time.s_Time);
			foreach (var p in due) DestroyNow(p.Key);
		}

		static readonly HashSet<Object> s_Destroying = new HashSet<Object>();
		internal static void DestroyNow(Object obj)
		{
			if ((object)obj == null || obj.m_Destroyed) return;
			if (obj is GameObject go)
			{
				DestroyGameObject(go);
				return;
			}
			if (!s_Destroying.Add(obj)) return;
			if (obj is Transform t && t.m_GameObject != null && !t.m_Destroyed)
				Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
			else if (obj is Component c)
			{
				if (c is MonoBehaviour mb)
				{
					SendDisable(mb);
					if (mb.m_Awoken) Call(mb, "OnDestroy");
				}
				if (c.m_GameObject != null) c.m_GameObject.m_Components.Remove(c);
				c.m_Destroyed = true;
			}
			else
			{
				if (obj is ScriptableObject)
				{
					Call(obj, "OnDisable");
					Call(obj, "OnDestroy");
				}
				s_Assets.Remove(obj);
				obj.m_Destroyed = true;
			}
			s_Destroying.Remove(obj);
		}

		static void CollectAll(GameObject go, List<GameObject> into)
		{
			into.Add(go);
			foreach (Transform c in go.transform.m_Children.ToArray()) CollectAll(c.m_GameObject, into);
		}
		static void DestroyGameObject(GameObject go)
		{
			if (!s_Destroying.Add(go)) return;
			List<GameObject> list = new List<GameObject>();
			CollectAll(go, list);
			foreach (GameObject g in list)
				foreach (Component c in g.m_Components.ToArray())
					if (c is MonoBehaviour mb && !mb.m_Destroyed) SendDisable(mb);
			foreach (GameObject g in list)
				foreach (Component c in g.m_Components.ToArray())
					if (c is MonoBehaviour mb && !mb.m_Destroyed && mb.m_Awoken) Call(mb, "OnDestroy");
			Transform tr = go.transform;
			if (tr.m_Parent != null) tr.m_Parent.m_Children.Remove(tr);
			foreach (GameObject g in list)
			{
				s_Objects.Remove(g);
				foreach (Component c in g.m_Components) c.m_Destroyed = true;
				g.m_Destroyed = true;
			}
			s_Destroying.Remove(go);
		}

		// Destroys the root objects of one scene (for a scene change).
		internal static void DestroyScene(int sceneHandle)
		{
			foreach (GameObject g in s_Objects.ToArray())
				if (!g.m_Destroyed && g.transform.m_Parent == null && g.m_SceneHandle == sceneHandle) DestroyNow(g);
		}

		// ---------------- messages ----------------

		static MethodInfo FindMethod(Type type, string name, int argCount)
		{
			var key = (type, name, argCount);
			if (s_Methods.TryGetValue(key, out MethodInfo found)) return found;
			MethodInfo fallback = null;
			for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (m.Name != name || m.IsGenericMethodDefinition) continue;
					int n = m.GetParameters().Length;
					if (n == argCount) { found = m; break; }
					if (n == 0 && fallback == null) fallback = m;
				}
				if (found != null) break;
			}
			found = found ?? fallback;
			s_Methods[key] = found;
			return found;
		}

		// Calls a message method by name (private ones too); a method returning IEnumerator is started as a coroutine.
		internal static bool Call(Object target, string name, params object[] args)
		{
			MethodInfo m = FindMethod(target.GetType(), name, args.Length);
			if (m == null) return false;
			object result;
			try { result = m.Invoke(target, m.GetParameters().Length == 0 ? null : args); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return true; }
			// Here any message whose method returns IEnumerator becomes a coroutine, Awake and
			// Update included. Unity lets only some messages, such as Start, be coroutines and
			// logs an error for Update.
			if (result is IEnumerator routine && target is MonoBehaviour mb) StartCoroutine(mb, routine, name);
			return true;
		}

		// Calls a method by name and hands back its result (StartCoroutine(string)).
		internal static object CallMethod(Object target, string name, object[] args, bool log)
		{
			MethodInfo m = FindMethod(target.GetType(), name, args.Length);
			if (m == null) return null;
			try { return m.Invoke(target, m.GetParameters().Length == 0 ? null : args); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
		}

		internal static bool SendMessageTo(GameObject go, string name, object value)
		{
			bool any = false;
			foreach (Component c in go.m_Components.ToArray())
				if (c is MonoBehaviour mb && !mb.m_Destroyed)
					any |= value == null ? Call(mb, name) : Call(mb, name, value);
			return any;
		}

		static bool Updatable(MonoBehaviour b) => !b.m_Destroyed && b.m_Started && b.m_Enabled && b.m_GameObject.activeInHierarchy;

		static void RunStarts()
		{
			foreach (MonoBehaviour b in s_Behaviours.ToArray())
			{
				if (b.m_Destroyed || b.m_Started || !b.m_Awoken || !b.m_Enabled || !b.m_GameObject.activeInHierarchy) continue;
				b.m_Started = true;
				Call(b, "Start");
			}
		}

		// ---------------- coroutines ----------------

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
		{
			if (!owner.m_GameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
				return null;
			}
			Coroutine c = new Coroutine { m_Owner = owner, m_Routine = routine, m_MethodName = methodName };
			c.m_Stack.Push(routine);
			s_Coroutines.Add(c);
			Step(c);
			return c;
		}
		internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> which)
		{
			foreach (Coroutine c in s_Coroutines) if (c.m_Owner == owner && !c.m_Done && which(c)) c.m_Done = true;
		}
		static void Step(Coroutine c)
		{
			c.m_LastStepFrame = Time.s_FrameCount;
			c.m_Wait = null;
			while (true)
			{
				if (c.m_Stack.Count == 0) { c.m_Done = true; return; }
				IEnumerator top = c.m_Stack.Peek();
				bool moved;
				try { moved = top.MoveNext(); }
				catch (Exception e) { Debug.LogException(e); c.m_Done = true; return; }
				if (c.m_Done) return;
				if (!moved) { c.m_Stack.Pop(); continue; }
				object cur = top.Current;
				if (cur is IEnumerator nested) { c.m_Stack.Push(nested); continue; }
				if (cur is Coroutine sub && sub.m_Done) continue;
				if (cur is WaitForSeconds w) c.m_ResumeTime = Time.s_Time + w.m_Seconds;
				c.m_Wait = cur;
				return;
			}
		}
		static void RunCoroutines(bool endOfFrame)
		{
			Coroutine[] all = s_Coroutines.ToArray();
			foreach (Coroutine c in all)
			{
				if (c.m_Done) continue;
				if (c.m_Owner.m_Destroyed || !c.m_Owner.m_GameObject.activeInHierarchy) { c.m_Done = true; continue; }
				object w = c.m_Wait;
				bool ready;
				if (endOfFrame) ready = w is WaitForEndOfFrame;
				else if (w is WaitForEndOfFrame) ready = false;
				else if (c.m_LastStepFrame == Time.s_FrameCount && !(w is Coroutine)) ready = false;
				else if (w is WaitForSeconds) ready = Time.s_Time >= c.m_ResumeTime;
				else if (w is Coroutine sub) ready = sub.m_Done;
				else if (w is AsyncOperation op) ready = op.isDone;
				else ready = true;
				if (ready) Step(c);
			}
			s_Coroutines.RemoveAll(c => c.m_Done);
		}
	}
}
