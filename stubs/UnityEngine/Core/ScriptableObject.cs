// Stand-in for the Unity engine: UnityEngine.ScriptableObject (data objects made by CreateInstance).
using System;

namespace UnityEngine
{
	public class ScriptableObject : Object
	{
		public ScriptableObject() { }

		public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
		public static ScriptableObject CreateInstance(Type type)
		{
			if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
			{
				Debug.LogError("Instance of " + type + " couldn't be created.");
				return null;
			}
			ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
			Register(so);
			return so;
		}
		internal static void Register(ScriptableObject so)
		{
			EngineLoop.s_Assets.Add(so);
			EngineLoop.Call(so, "Awake");
			EngineLoop.Call(so, "OnEnable");
		}
	}
}
