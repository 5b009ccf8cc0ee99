// Stand-in for the Unity engine: UnityEngine.GameObject (components, activation, tag, layer, search).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> m_Components = new List<Component>();
		internal bool m_ActiveSelf = true;
		internal int m_SceneHandle;
		string m_Tag = "Untagged";
		int m_Layer;

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, new Type[0]) { }
		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			Transform t = new Transform();
			t.m_GameObject = this;
			m_Components.Add(t);
			m_SceneHandle = SceneManager.creationSceneHandle;
			EngineLoop.Register(this);
			foreach (Type c in components) AddComponent(c);
		}

		public Transform transform => (Transform)m_Components[0];
		public GameObject gameObject => this;
		public bool activeSelf => m_ActiveSelf;
		public bool activeInHierarchy
		{
			get
			{
				if (!m_ActiveSelf || m_Destroyed) return false;
				Transform p = transform.m_Parent;
				return p == null || p.m_GameObject.activeInHierarchy;
			}
		}
		public bool isStatic { get; set; }
		/// <summary>
		/// Any string is accepted as a tag here. Unity throws for a tag that is not defined.
		/// </summary>
		public string tag { get { return m_Tag; } set { m_Tag = value; } }
		public int layer
		{
			get { return m_Layer; }
			set
			{
				if (value < 0 || value > 31) Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]");
				else m_Layer = value;
			}
		}
		public Scene scene => new Scene(transform.root.m_GameObject.m_SceneHandle);
		/// <summary>
		/// Only the strings are compared here. Unity logs an error when the tag is not defined.
		/// </summary>
		public bool CompareTag(string tag) => m_Tag == tag;

		public void SetActive(bool value)
		{
			if (m_ActiveSelf == value) return;
			bool was = activeInHierarchy;
			m_ActiveSelf = value;
			if (was != activeInHierarchy) EngineLoop.OnActiveChanged(this, !was);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type componentType) => EngineLoop.AddComponent(this, componentType);

		static bool Alive(Component c) => !c.m_Destroyed;
		public T GetComponent<T>()
		{
			foreach (Component c in m_Components) if (Alive(c) && c is T t) return t;
			return default(T);
		}
		public Component GetComponent(Type type)
		{
			foreach (Component c in m_Components) if (Alive(c) && type.IsInstanceOfType(c)) return c;
			return null;
		}
		public Component GetComponent(string type)
		{
			foreach (Component c in m_Components) if (Alive(c) && c.GetType().Name == type) return c;
			return null;
		}
		public T[] GetComponents<T>()
		{
			List<T> list = new List<T>();
			GetComponents(list);
			return list.ToArray();
		}
		public void GetComponents<T>(List<T> results)
		{
			results.Clear();
			foreach (Component c in m_Components) if (Alive(c) && c is T t) results.Add(t);
		}

		IEnumerable<GameObject> SelfAndChildren(bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy) yield break;
			yield return this;
			foreach (Transform child in transform.m_Children.ToArray())
				foreach (GameObject g in child.m_GameObject.SelfAndChildren(includeInactive))
					yield return g;
		}
		public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
		public T GetComponentInChildren<T>(bool includeInactive)
		{
			foreach (GameObject g in SelfAndChildren(includeInactive))
			{
				T c = g.GetComponent<T>();
				if (c != null) return c;
			}
			return default(T);
		}
		public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<T> list = new List<T>();
			GetComponentsInChildren(includeInactive, list);
			return list.ToArray();
		}
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
		{
			results.Clear();
			foreach (GameObject g in SelfAndChildren(includeInactive))
				foreach (Component c in g.m_Components) if (Alive(c) && c is T t) results.Add(t);
		}
		IEnumerable<GameObject> SelfAndParents(bool includeInactive)
		{
			for (Transform t = transform; t != null; t = t.m_Parent)
				if (includeInactive || t.m_GameObject.activeInHierarchy) yield return t.m_GameObject;
		}
		public T GetComponentInParent<T>()
		{
			foreach (GameObject g in SelfAndParents(false))
			{
				T c = g.GetComponent<T>();
				if (c != null) return c;
			}
			return default(T);
		}
		public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
		public T[] GetComponentsInParent<T>(bool includeInactive)
		{
			List<T> list = new List<T>();
			foreach (GameObject g in SelfAndParents(includeInactive))
				foreach (Component c in g.m_Components) if (Alive(c) && c is T t) list.Add(t);
			return list.ToArray();
		}

		public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			if (!EngineLoop.SendMessageTo(this, methodName, value) && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}
		public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			bool any = false;
			foreach (GameObject g in SelfAndChildren(false)) any |= EngineLoop.SendMessageTo(g, methodName, parameter);
			if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
		}

		public static GameObject Find(string name)
		{
			if (name.Contains("/"))
			{
				string path = name.StartsWith("/") ? name.Substring(1) : name;
				int slash = path.IndexOf('/');
				string rootName = slash < 0 ? path : path.Substring(0, slash);
				foreach (GameObject g in EngineLoop.AllGameObjects())
				{
					if (g.transform.m_Parent != null || g.name != rootName || !g.activeInHierarchy) continue;
					if (slash < 0) return g;
					Transform t = g.transform.Find(path.Substring(slash + 1));
					if (t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
				}
				return null;
			}
			foreach (GameObject g in EngineLoop.AllGameObjects()) if (g.name == name && g.activeInHierarchy) return g;
			return null;
		}
	}
}
