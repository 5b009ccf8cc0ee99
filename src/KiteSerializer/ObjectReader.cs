/*
 * Reads the root value first, then object bodies by id until EndOfObjects, then fills the waiting
 * collections. ReadValue switches on the tag and registers each TagNewObject under its id, so a
 * later TagReference gives back that same instance. ReadBody fills an object by its kind: array
 * elements, collection items, or fields by saved name through the TypeLayout from Helpers. All
 * reads share one BinaryReader, so every value must be read in exactly the order the writer wrote
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace KiteSerializer
{
	/// <summary>
	/// Reads what ObjectWriter wrote. Objects are created when first met and filled when their body
	/// comes; dictionaries and sets are filled last, once their keys hold their loaded values.
	/// </summary>
	public class ObjectReader
	{
		/// <summary>
		/// Must be assigned before ReadObjectResult is called.
		/// </summary>
		public BinaryReader reader;

		/// <summary>
		/// Indexed by the id that each TagNewObject carries; TagReference ids and the body ids at
		/// the end of the stream index into it too.
		/// </summary>
		readonly List<object> objects = new List<object>();
		/// <summary>
		/// Each collection is held with its flat item list, which alternates key and value for
		/// dictionaries; ReadObjectResult empties this list when it is done.
		/// </summary>
		readonly List<KeyValuePair<object, List<object>>> pendingCollections = new List<KeyValuePair<object, List<object>>>();

		public object ReadObjectResult()
		{
			object result = ReadValue();
			// Each id names an object that a TagNewObject already created, perhaps inside an
			// earlier body, so objects[id] is filled in place.
			for (int id = reader.ReadInt32(); id != Helpers.EndOfObjects; id = reader.ReadInt32())
			{
				ReadBody(objects[id]);
			}
			// No key's hash is computed until every body has loaded, so key objects hash on their
			// restored fields.
			foreach (KeyValuePair<object, List<object>> pending in pendingCollections)
			{
				FillCollection(pending.Key, pending.Value);
			}
			pendingCollections.Clear();
			return result;
		}

		object ReadValue()
		{
			byte tag = reader.ReadByte();
			switch (tag)
			{
				case Helpers.TagNull:
					return null;
				case Helpers.TagReference:
					return objects[reader.ReadInt32()];
				case Helpers.TagPrimitive:
					// The type code byte picks the BinaryReader call.
					return ReadRaw((TypeCode)reader.ReadByte());
				case Helpers.TagString:
					return reader.ReadString();
				case Helpers.TagType:
					return Helpers.FindType(reader.ReadString());
				case Helpers.TagEnum:
				{
					Type type = Helpers.FindType(reader.ReadString());
					// The value is stored widened to Int64 whatever the enum's underlying type,
					// and Enum.ToObject narrows it back.
					return Enum.ToObject(type, reader.ReadInt64());
				}
				case Helpers.TagDelegate:
					return ReadDelegate();
				case Helpers.TagProvided:
				{
					Type type = Helpers.FindType(reader.ReadString());
					object key = ReadValue();
					// The key is a full tagged value, read recursively, and the provider is looked
					// up on the saved type and its base types.
					return Helpers.GetObjectProvider(type).fromKey(key);
				}
				case Helpers.TagStruct:
				{
					Type type = Helpers.FindType(reader.ReadString());
					// A boxed struct lets reflection's SetValue write its fields into the box,
					// which is then the returned value.
					object boxed = Helpers.CreateInstance(type);
					ReadFields(boxed, type);
					return boxed;
				}
				case Helpers.TagNewObject:
				{
					int id = reader.ReadInt32();
					Type type = Helpers.FindType(reader.ReadString());
					object o;
					Func<object> singleton;
					if (type.IsArray)
					{
						// A rank count comes first, then one length per dimension: 2, 3, 4 makes a
						// 3 by 4 array. Its elements come later, in its body.
						int[] lengths = new int[reader.ReadInt32()];
						for (int i = 0; i < lengths.Length; i++)
						{
							lengths[i] = reader.ReadInt32();
						}
						o = Array.CreateInstance(type.GetElementType(), lengths);
					}
					else if (Helpers.singletonProviders.TryGetValue(type, out singleton))
					{
						// No new object is made here: the live instance is registered under the id
						// and its body overwrites its fields.
						o = singleton();
					}
					else
					{
						o = Helpers.CreateInstance(type);
					}
					// Ids may arrive beyond the list's end, so nulls pad it: with Count 2 and id
					// 4, slots 2 to 4 are added and slot 4 is set.
					while (objects.Count <= id)
					{
						objects.Add(null);
					}
					objects[id] = o;
					return o;
				}
			}
			throw new InvalidDataException("KiteSerializer: unknown value tag " + tag);
		}

		object ReadRaw(TypeCode code)
		{
			switch (code)
			{
				case TypeCode.Boolean: return reader.ReadBoolean();
				case TypeCode.Char: return reader.ReadChar();
				case TypeCode.SByte: return reader.ReadSByte();
				case TypeCode.Byte: return reader.ReadByte();
				case TypeCode.Int16: return reader.ReadInt16();
				case TypeCode.UInt16: return reader.ReadUInt16();
				case TypeCode.Int32: return reader.ReadInt32();
				case TypeCode.UInt32: return reader.ReadUInt32();
				case TypeCode.Int64: return reader.ReadInt64();
				case TypeCode.UInt64: return reader.ReadUInt64();
				case TypeCode.Single: return reader.ReadSingle();
				case TypeCode.Double: return reader.ReadDouble();
				case TypeCode.Decimal: return reader.ReadDecimal();
				default:
					// An unknown code skips eight bytes and gives null.
					reader.ReadInt64();
					return null;
			}
		}

		Delegate ReadDelegate()
		{
			Type type = Helpers.FindType(reader.ReadString());
			int count = reader.ReadInt32();
			Delegate result = null;
			for (int i = 0; i < count; i++)
			{
				object target = ReadValue();
				Type declaringType = Helpers.FindType(reader.ReadString());
				// The method is resolved by its metadata token in the declaring type's module, and
				// a static method binds without a target.
				MethodInfo method = (MethodInfo)declaringType.Module.ResolveMethod(reader.ReadInt32());
				// Entries join in stream order; a count of 0 gives null.
				result = Delegate.Combine(result, method.IsStatic ? Delegate.CreateDelegate(type, method) : Delegate.CreateDelegate(type, target, method));
			}
			return result;
		}

		// The fields the saved names go to: a field marked obsolete takes its old name's value when
		// the value fits it, otherwise the current field of that name does.
		void ReadFields(object o, Type type)
		{
			Helpers.TypeLayout layout = Helpers.GetLayout(type);
			int count = reader.ReadInt32();
			// A saved name that matches no field is skipped, but its value has already been read,
			// so the stream stays aligned.
			for (int n = 0; n < count; n++)
			{
				string key = reader.ReadString();
				object value = ReadValue();
				FieldInfo current;
				FieldInfo obsolete;
				layout.currentByKey.TryGetValue(key, out current);
				layout.obsoleteByKey.TryGetValue(key, out obsolete);
				if (obsolete != null && Fits(value, obsolete.FieldType))
				{
					obsolete.SetValue(o, value);
				}
				else if (current != null && Fits(value, current.FieldType))
				{
					current.SetValue(o, value);
				}
				else if (current != null && value != null && current.FieldType.IsPrimitive && value.GetType().IsPrimitive)
				{
					// A number whose field changed type is converted.
					current.SetValue(o, Convert.ChangeType(value, current.FieldType));
				}
			}
		}

		static bool Fits(object value, Type fieldType)
		{
			if (value == null)
			{
				// Null fits reference types and Nullable<T>, but no other value type.
				return !fieldType.IsValueType || Nullable.GetUnderlyingType(fieldType) != null;
			}
			return fieldType.IsInstanceOfType(value);
		}

		void ReadBody(object o)
		{
			Type type = o.GetType();
			if (type.IsArray)
			{
				Array array = (Array)o;
				Type elementType = type.GetElementType();
				int[] index = new int[array.Rank];
				// In a 2 by 3 array, flat index 4 gives 4 % 3 = 1 for the last dimension, then 1 %
				// 2 = 1 for the first, so index [1,1].
				for (int flat = 0, length = array.Length; flat < length; flat++)
				{
					// Row-major, the order the writer's enumeration gives.
					for (int d = array.Rank - 1, rest = flat; d >= 0; d--)
					{
						index[d] = rest % array.GetLength(d);
						rest /= array.GetLength(d);
					}
					// Primitive elements carry no tag, so they are read bare by the element type's
					// code.
					object element = elementType.IsPrimitive ? ReadRaw(Type.GetTypeCode(elementType)) : ReadValue();
					// An element that no longer fits the element type is dropped, and its slot
					// keeps its default.
					if (element == null || elementType.IsInstanceOfType(element))
					{
						array.SetValue(element, index);
					}
				}
			}
			else if (o is IDictionary || o is IList || Helpers.IsSequence(type))
			{
				int count = reader.ReadInt32();
				// Dictionaries store each key and value in turn, so a count of 3 reads 6 values.
				int values = o is IDictionary ? count * 2 : count;
				List<object> items = new List<object>(values);
				for (int i = 0; i < values; i++)
				{
					items.Add(ReadValue());
				}
				if (o is IList)
				{
					// Lists are filled at once; every other collection waits for
					// ReadObjectResult's last pass.
					FillCollection(o, items);
				}
				else
				{
					pendingCollections.Add(new KeyValuePair<object, List<object>>(o, items));
				}
			}
			else
			{
				ReadFields(o, type);
			}
		}

		static void FillCollection(object o, List<object> items)
		{
			if (o is IDictionary)
			{
				IDictionary dictionary = (IDictionary)o;
				for (int i = 0; i < items.Count; i += 2)
				{
					// Indexer assignment lets a duplicate key keep the last value.
					dictionary[items[i]] = items[i + 1];
				}
				return;
			}
			if (o is IList)
			{
				IList list = (IList)o;
				foreach (object item in items)
				{
					list.Add(item);
				}
				return;
			}
			Type definition = o.GetType().GetGenericTypeDefinition();
			// Sets and any other sequence use Add.
			string add = definition == typeof(Queue<>) ? "Enqueue" : definition == typeof(Stack<>) ? "Push" : definition == typeof(LinkedList<>) ? "AddLast" : "Add";
			// The method is found by its parameter type, the collection's first generic argument.
			MethodInfo method = o.GetType().GetMethod(add, new[] { o.GetType().GetGenericArguments()[0] });
			if (definition == typeof(Stack<>))
			{
				// A stack lists its top first, so it is pushed back from the bottom.
				items.Reverse();
			}
			foreach (object item in items)
			{
				method.Invoke(o, new[] { item });
			}
		}
	}
}
