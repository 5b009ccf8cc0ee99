// Stand-in for the Unity engine: what Object.Instantiate copies. A GameObject is copied with its
// children and components; a script's serialized fields (public or [SerializeField], not
// [NonSerialized]) are copied, references into the copied hierarchy pointing at the copies;
// the engine's own components copy all their state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	static class ObjectCloner
	{
		class RefComparer : IEqualityComparer<object>
		{
			public new bool Equals(object a, object b) => ReferenceEquals(a, b);
			public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
		}

		internal static Object Clone(Object original, Transform parent, bool worldSpace, Pose? pose)
		{
			if (original is GameObject go) return CloneTree(go, parent, worldSpace, pose);
			if (original is Component c)
			{
				Dictionary<object, object> map = new Dictionary<object, object>(new RefComparer());
				CloneTree(c.gameObject, parent, worldSpace, pose, map);
				return (Object)map[c];
			}
			if (original is ScriptableObject so)
			{
				ScriptableObject copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
				CopyFields(so, copy, new Dictionary<object, object>(new RefComparer()), typeof(ScriptableObject));
				copy.name = so.name + "(Clone)";
				ScriptableObject.Register(copy);
				return copy;
			}
			Object o = original.CloneObject();
			o.name = original.name + "(Clone)";
			return o;
		}

		static GameObject CloneTree(GameObject go, Transform parent, bool worldSpace, Pose? pose)
		{
			return CloneTree(go, parent, worldSpace, pose, new Dictionary<object, object>(new RefComparer()));
		}
		static GameObject CloneTree(GameObject go, Transform parent, bool worldSpace, Pose? pose, Dictionary<object, object> map)
		{
			EngineLoop.Suspend();
			try
			{
				List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
				GameObject root = CreateCopies(go, map, pairs);
				root.name = go.name + "(Clone)";
				foreach (var p in pairs) CopyComponent(p.Key, p.Value, map);
				if (parent != null) root.transform.SetParent(parent, worldSpace);
				if (pose.HasValue) root.transform.SetPositionAndRotation(pose.Value.position, pose.Value.rotation);
				else if (parent == null || worldSpace)
				{
					root.transform.position = go.transform.position;
					root.transform.rotation = go.transform.rotation;
				}
				return root;
			}
			finally
			{
				EngineLoop.Resume();
			}
		}

		static GameObject CreateCopies(GameObject go, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
		{
			GameObject copy = new GameObject(go.name);
			copy.m_ActiveSelf = go.m_ActiveSelf;
			copy.tag = go.tag;
			copy.layer = go.layer;
			copy.isStatic = go.isStatic;
			copy.hideFlags = go.hideFlags;
			map[go] = copy;
			foreach (Component c in go.m_Components.ToArray())
			{
				if (c.m_Destroyed) continue;
				Component cc = c is Transform && c.GetType() == typeof(Transform) ? copy.transform : EngineLoop.AddComponent(copy, c.GetType(), false);
				if (cc == null) continue;
				map[c] = cc;
				pairs.Add(new KeyValuePair<Component, Component>(c, cc));
			}
			foreach (Transform child in go.transform.m_Children.ToArray())
			{
				if (child.m_Destroyed) continue;
				GameObject cg = CreateCopies(child.m_GameObject, map, pairs);
				Transform ct = cg.transform;
				ct.m_Parent = copy.transform;
				copy.transform.m_Children.Add(ct);
			}
			return copy;
		}

		static void CopyComponent(Component from, Component to, Dictionary<object, object> map)
		{
			if (from is Transform ft)
			{
				Transform tt = (Transform)to;
				tt.m_LocalPosition = ft.m_LocalPosition;
				tt.m_LocalRotation = ft.m_LocalRotation;
				tt.m_LocalScale = ft.m_LocalScale;
				CopyFields(from, to, map, typeof(Transform));
				return;
			}
			if (from is Behaviour fb) ((Behaviour)to).m_Enabled = fb.m_Enabled;
			CopyFields(from, to, map, from is MonoBehaviour ? typeof(MonoBehaviour) : from is Behaviour ? typeof(Behaviour) : typeof(Component));
		}

		static readonly Assembly s_EngineAssembly = typeof(Object).Assembly;

		// Copies the fields declared below stopType: all of them for engine types, the serialized ones for scripts.
		static void CopyFields(object from, object to, Dictionary<object, object> map, Type stopType)
		{
			(from as ISerializationCallbackReceiver)?.OnBeforeSerialize();
			for (Type t = from.GetType(); t != null && t != stopType && t != typeof(object); t = t.BaseType)
			{
				bool engine = t.Assembly == s_EngineAssembly;
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (!engine && !IsSerialized(f)) continue;
					f.SetValue(to, CopyValue(f.GetValue(from), map, engine, 0));
				}
			}
			(to as ISerializationCallbackReceiver)?.OnAfterDeserialize();
		}

		static bool IsSerialized(FieldInfo f)
		{
			if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
			if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) return false;
			return IsSerializableType(f.FieldType);
		}
		static bool IsSerializableType(Type t)
		{
			// Nested collections such as List<List<int>> or int[][] count as serialized here and
			// are copied into the clone. Unity's serializer does not serialize such fields, so
			// Unity does not carry them over to the copy.
			if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
			if (t.IsInterface || t.IsAbstract || t.IsGenericType || typeof(Delegate).IsAssignableFrom(t)) return false;
			return t.IsSerializable;
		}

		static object CopyValue(object v, Dictionary<object, object> map, bool shallow, int depth)
		{
			// A null is always copied as null. Unity's serializer has no null for custom
			// serializable classes, so Unity gives the clone a new default instance for such a
			// field.
			if (v == null) return null;
			if (v is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
			Type t = v.GetType();
			if (t.IsPrimitive || t.IsEnum || v is string) return v;
			if (v is Array arr)
			{
				if (arr.Rank != 1) return shallow ? arr.Clone() : v;
				Array copy = Array.CreateInstance(t.GetElementType(), arr.Length);
				for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map, shallow, depth + 1), i);
				return copy;
			}
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
			{
				IList list = (IList)Activator.CreateInstance(t);
				foreach (object e in (IList)v) list.Add(CopyValue(e, map, shallow, depth + 1));
				return list;
			}
			// A serializable struct is returned as it is. An Object reference inside it therefore
			// still points at the original, even when that object was copied. Unity remaps such
			// references to the copies, as it does for references held in class fields.
			if (t.IsValueType || depth > 10 || !t.IsSerializable || t.IsGenericType) return v;
			object c = RuntimeHelpers.GetUninitializedObject(t);
			ConstructorInfo ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			if (ctor != null) ctor.Invoke(c, null);
			(v as ISerializationCallbackReceiver)?.OnBeforeSerialize();
			for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
				foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (IsSerialized(f)) f.SetValue(c, CopyValue(f.GetValue(v), map, false, depth + 1));
			(c as ISerializationCallbackReceiver)?.OnAfterDeserialize();
			return c;
		}
	}
}
