// Part of the host: fills the serialized fields of the components a scene holds, as loading a saved
// scene does (Unity's serialization rules): a string is "" rather than null, an array or list is empty,
// a [Serializable] class or struct of the game is there with its defaults. References that the
// designers assigned get objects: a GameObject field a child object named after the field (under an
// inactive "Prefabs" child when the field names a prefab or template), a component field a child with
// that component (a class that keeps its one instance in a static field gets the existing instance),
// a ScriptableObject field one asset of that class with its defaults, an asset field (clip, mesh,
// material) an empty asset (a material with a blank texture: the game's decals size themselves by
// it). A child of the same name already built by the scene table is reused.
// No game logic: it sets no value of its own.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

static class SceneFiller
{
	const int MaxDepth = 3;
	const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
	static readonly Assembly stubs = typeof(GameObject).Assembly;
	static readonly Dictionary<Type, ScriptableObject> assets = new Dictionary<Type, ScriptableObject>();
	static GameObject assetPrefabs;

	internal static void Fill(Component component)
	{
		GameObject owner = component.gameObject;
		Fill(component, component.GetType(), () => owner, 0);
	}

	// The child of parent named name, made (with a RectTransform under a UI object) when missing.
	internal static GameObject Child(Transform parent, string name)
	{
		Transform found = parent.Find(name);
		if (found != null)
		{
			return found.gameObject;
		}
		GameObject child = new GameObject(name);
		if (parent is RectTransform)
		{
			child.AddComponent<RectTransform>();
		}
		child.transform.SetParent(parent, false);
		return child;
	}

	// owner gives the object whose children the references become; a nested class or struct gets a
	// child of its own, named after its field, made only when one of its references needs it.
	static void Fill(object target, Type type, Func<GameObject> owner, int depth)
	{
		for (Type t = type; t != null && t.Assembly == Scenes.game; t = t.BaseType)
		{
			foreach (FieldInfo field in t.GetFields(Fields))
			{
				if (field.IsInitOnly || field.IsLiteral || field.IsNotSerialized || !(field.IsPublic || field.IsDefined(typeof(SerializeField), true)))
				{
					continue;
				}
				object value = field.GetValue(target);
				object filled = Value(field.FieldType, field.Name, value, owner, depth);
				// A struct comes back as a filled copy and is written back even when it is the same box.
				if (!ReferenceEquals(filled, value) || field.FieldType.IsValueType)
				{
					field.SetValue(target, filled);
				}
			}
		}
	}

	static object Value(Type type, string name, object value, Func<GameObject> owner, int depth)
	{
		if (type == typeof(string))
		{
			return value ?? "";
		}
		if (type.IsArray)
		{
			return value ?? (type.GetArrayRank() == 1 ? Array.CreateInstance(type.GetElementType(), 0) : null);
		}
		if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
		{
			return value ?? Activator.CreateInstance(type);
		}
		if (typeof(Object).IsAssignableFrom(type))
		{
			return (value as Object) != null ? value : Reference(type, name, owner, depth);
		}
		bool serializable = type.IsDefined(typeof(SerializableAttribute), false) && !type.IsAbstract && !type.IsGenericTypeDefinition
			&& (type.Assembly == Scenes.game || type.Assembly == stubs) && !type.IsPrimitive && !type.IsEnum;
		if (!serializable || depth >= MaxDepth)
		{
			return value;
		}
		if (value == null)
		{
			try
			{
				value = Activator.CreateInstance(type, true);
			}
			catch (Exception)
			{
				return null;
			}
		}
		if (type.Assembly == Scenes.game)
		{
			GameObject own = null;
			Fill(value, type, () => own ?? (own = Child(owner().transform, Capital(name))), depth + 1);
		}
		return value;
	}

	static object Reference(Type type, string name, Func<GameObject> owner, int depth)
	{
		bool prefab = name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("template", StringComparison.OrdinalIgnoreCase) >= 0;
		if (type == typeof(GameObject))
		{
			return Named(owner(), name, prefab);
		}
		if (typeof(Component).IsAssignableFrom(type))
		{
			if (IsSingleton(type))
			{
				return Object.FindObjectOfType(type);
			}
			if (type.IsAbstract || type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour) || depth >= MaxDepth)
			{
				return null;
			}
			GameObject child = Named(owner(), name, prefab);
			Component component = child.GetComponent(type);
			if (component == null)
			{
				component = child.AddComponent(type);
				if (component != null && type.Assembly == Scenes.game)
				{
					Fill(component, type, () => child, depth + 1);
				}
			}
			return component;
		}
		if (typeof(ScriptableObject).IsAssignableFrom(type))
		{
			if (type.IsAbstract || depth >= MaxDepth)
			{
				return null;
			}
			if (!assets.TryGetValue(type, out ScriptableObject asset) || asset == null)
			{
				asset = ScriptableObject.CreateInstance(type);
				asset.name = type.Name;
				assets[type] = asset;
				Fill(asset, type, AssetPrefabs, depth + 1);
			}
			return asset;
		}
		if (type == typeof(Material))
		{
			return new Material(Shader.Find("Standard")) { name = name, mainTexture = new Texture2D(64, 64) };
		}
		if (type != typeof(Object) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
		{
			try
			{
				Object asset = (Object)Activator.CreateInstance(type);
				asset.name = name;
				return asset;
			}
			catch (TargetInvocationException)
			{
			}
		}
		return null;
	}

	// A child named like the field ("text" -> "Text"); prefabs stand under an inactive "Prefabs" child.
	internal static string Capital(string field) => char.ToUpperInvariant(field[0]) + field.Substring(1);

	static GameObject Named(GameObject owner, string field, bool prefab)
	{
		string name = Capital(field);
		Transform holder = owner.transform.Find("Prefabs");
		if (!prefab && holder != null && holder.Find(name) != null)
		{
			return holder.Find(name).gameObject;
		}
		if (!prefab)
		{
			return Child(owner.transform, name);
		}
		if (holder == null)
		{
			holder = Child(owner.transform, "Prefabs").transform;
			holder.gameObject.SetActive(false);
		}
		return Child(holder, name);
	}

	// The prefabs that assets refer to live under one inactive root that outlasts scene loads.
	static GameObject AssetPrefabs()
	{
		if (assetPrefabs == null)
		{
			assetPrefabs = new GameObject("Assets");
			assetPrefabs.SetActive(false);
			Object.DontDestroyOnLoad(assetPrefabs);
		}
		return assetPrefabs;
	}

	// A class that keeps its one instance in a static field or property of its own type.
	static bool IsSingleton(Type type)
	{
		for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
		{
			foreach (MemberInfo member in t.GetMembers(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
			{
				Type memberType = (member as FieldInfo)?.FieldType ?? (member as PropertyInfo)?.PropertyType;
				if (memberType != null && memberType.IsAssignableFrom(type) && memberType != typeof(object) && string.Equals(member.Name, "instance", StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
		}
		return false;
	}
}
