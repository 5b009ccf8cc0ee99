using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace KiteSerializer
{
	/// <summary>
	/// The rules the object writer and reader share, and the stream's value tags.
	/// TransientTypes: values of these types are saved as null and fields of these types are left
	/// out. FieldsNonSerialized: the fields these types (and their base types) declare are left out
	/// of their subclasses' saves. Object providers save an object as a key and find it again by
	/// the key on load; a singleton provider gives the live object whose fields a load restores.
	/// </summary>
	public static class Helpers
	{
		public static readonly List<Type> TransientTypes = new List<Type>();
		public static readonly List<Type> FieldsNonSerialized = new List<Type>();

		internal class ObjectProvider
		{
			internal Func<object, object> toKey;
			internal Func<object, object> fromKey;
		}

		internal static readonly Dictionary<Type, ObjectProvider> objectProviders = new Dictionary<Type, ObjectProvider>();
		internal static readonly Dictionary<Type, Func<object>> singletonProviders = new Dictionary<Type, Func<object>>();

		// Value tags.
		internal const byte TagNull = 0;
		internal const byte TagReference = 1;
		internal const byte TagNewObject = 2;
		internal const byte TagPrimitive = 3;
		internal const byte TagString = 4;
		internal const byte TagEnum = 5;
		internal const byte TagStruct = 6;
		internal const byte TagProvided = 7;
		internal const byte TagType = 8;
		internal const byte TagDelegate = 9;
		// Ends the list of object bodies.
		internal const int EndOfObjects = -1;

		public static void AddObjectProvider<T, TKey>(Func<T, TKey> toKey, Func<TKey, T> fromKey)
		{
			objectProviders[typeof(T)] = new ObjectProvider { toKey = o => toKey((T)o), fromKey = k => fromKey((TKey)k) };
		}

		public static void AddSingletonObjectProvider<T>(Func<T> provider) where T : class
		{
			singletonProviders[typeof(T)] = provider;
		}

		public static void AddSingletonObjectProvider(Type type, Func<object> provider)
		{
			singletonProviders[type] = provider;
		}

		// The provider of the type or of its nearest base type that has one.
		internal static ObjectProvider GetObjectProvider(Type type)
		{
			for (Type t = type; t != null; t = t.BaseType)
			{
				ObjectProvider provider;
				if (objectProviders.TryGetValue(t, out provider))
				{
					return provider;
				}
			}
			return null;
		}

		internal static bool IsTransientType(Type type)
		{
			for (int i = 0; i < TransientTypes.Count; i++)
			{
				if (TransientTypes[i].IsAssignableFrom(type))
				{
					return true;
				}
			}
			return false;
		}

		// The generic collections (other than lists and dictionaries) that are saved as their items:
		// sets, queues, stacks and linked lists.
		internal static bool IsSequence(Type type)
		{
			if (!type.IsGenericType)
			{
				return false;
			}
			Type definition = type.GetGenericTypeDefinition();
			return definition == typeof(HashSet<>) || definition == typeof(SortedSet<>) || definition == typeof(Queue<>)
				|| definition == typeof(Stack<>) || definition == typeof(LinkedList<>);
		}

		/// <summary>
		/// What a save holds of a type: its fields (those of base types too) without transient ones
		/// and those FieldsNonSerialized types declare, each with the name it is saved under and, for
		/// obsolete fields, their attribute. A base-type field hidden by a field of the same name
		/// nearer the object's type is saved under "DeclaringType:name".
		/// </summary>
		internal class TypeLayout
		{
			internal readonly List<FieldInfo> fields = new List<FieldInfo>();
			internal readonly List<string> keys = new List<string>();
			internal readonly List<ObsoleteAttribute> obsolete = new List<ObsoleteAttribute>();
			// Saved name to field, for current and for obsolete fields (by their original name).
			internal readonly Dictionary<string, FieldInfo> currentByKey = new Dictionary<string, FieldInfo>();
			internal readonly Dictionary<string, FieldInfo> obsoleteByKey = new Dictionary<string, FieldInfo>();
			internal int writtenCount;
		}

		static readonly Dictionary<Type, TypeLayout> layoutCache = new Dictionary<Type, TypeLayout>();
		static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();

		internal static TypeLayout GetLayout(Type type)
		{
			TypeLayout layout;
			if (layoutCache.TryGetValue(type, out layout))
			{
				return layout;
			}
			layout = new TypeLayout();
			for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
			{
				if (IsFieldsNonSerialized(t))
				{
					continue;
				}
				foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (field.IsDefined(typeof(TransientAttribute), false) || IsTransientType(field.FieldType))
					{
						continue;
					}
					string key = layout.fields.Exists(f => f.Name == field.Name) ? field.DeclaringType.Name + ":" + field.Name : field.Name;
					ObsoleteAttribute attribute = (ObsoleteAttribute)field.GetCustomAttribute(typeof(ObsoleteAttribute), false);
					layout.fields.Add(field);
					layout.keys.Add(key);
					layout.obsolete.Add(attribute);
					if (attribute == null)
					{
						layout.currentByKey[key] = field;
						layout.writtenCount++;
					}
					else
					{
						layout.obsoleteByKey[attribute.OriginalName ?? field.Name] = field;
					}
				}
			}
			layoutCache[type] = layout;
			return layout;
		}

		static bool IsFieldsNonSerialized(Type declaringType)
		{
			for (int i = 0; i < FieldsNonSerialized.Count; i++)
			{
				if (declaringType.IsAssignableFrom(FieldsNonSerialized[i]))
				{
					return true;
				}
			}
			return false;
		}

		internal static string GetTypeName(Type type)
		{
			return type.FullName;
		}

		internal static Type FindType(string name)
		{
			Type type;
			if (typeCache.TryGetValue(name, out type))
			{
				return type;
			}
			type = Type.GetType(name);
			if (type == null)
			{
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					type = assembly.GetType(name);
					if (type != null)
					{
						break;
					}
				}
			}
			if (type == null)
			{
				throw new InvalidOperationException("KiteSerializer: unknown type " + name);
			}
			typeCache[name] = type;
			return type;
		}

		// A new object of the type: through its parameterless constructor when it has one, so
		// transient fields get their initial values; otherwise without running a constructor.
		internal static object CreateInstance(Type type)
		{
			if (type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
			{
				return Activator.CreateInstance(type, true);
			}
			return RuntimeHelpers.GetUninitializedObject(type);
		}
	}
}
