using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace KiteSerializer
{
	/// <summary>
	/// Writes an object graph to writer. Every object is written once and later uses refer to it,
	/// so shared objects stay shared after loading. Values are written with their types and fields
	/// with their names, so a save still loads after fields are added, dropped or renamed (see
	/// ObsoleteAttribute). The root comes first; the objects it reaches follow as bodies, either at
	/// once or, for a save spread over frames, a time slice per FlushObjectQueuePartBasedOnTime
	/// call. The end mark follows the last body.
	/// </summary>
	public class ObjectWriter
	{
		public BinaryWriter writer;

		// Milliseconds of writing per FlushObjectQueuePartBasedOnTime call.
		const double flushBudgetMilliseconds = 5.0;

		readonly Dictionary<object, int> ids = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
		readonly Queue<object> queue = new Queue<object>();

		// Objects reached but not yet written.
		public int QueueCount { get { return queue.Count; } }

		/// <summary>
		/// Writes o. With flush the whole graph and the end mark are written now; without, the
		/// bodies wait for FlushObjectQueuePartBasedOnTime.
		/// </summary>
		public void WriteObject(object o, bool flush)
		{
			WriteValue(o);
			if (flush)
			{
				while (queue.Count > 0)
				{
					WriteBody(queue.Dequeue());
				}
			}
			if (queue.Count == 0)
			{
				writer.Write(Helpers.EndOfObjects);
			}
		}

		public void FlushObjectQueuePartBasedOnTime()
		{
			if (queue.Count == 0)
			{
				return;
			}
			Stopwatch stopwatch = Stopwatch.StartNew();
			while (queue.Count > 0 && stopwatch.Elapsed.TotalMilliseconds < flushBudgetMilliseconds)
			{
				WriteBody(queue.Dequeue());
			}
			if (queue.Count == 0)
			{
				writer.Write(Helpers.EndOfObjects);
			}
		}

		void WriteValue(object o)
		{
			if (o == null || (o is UnityEngine.Object && (UnityEngine.Object)o == null))
			{
				writer.Write(Helpers.TagNull);
				return;
			}
			Type type = o.GetType();
			if (o is Type)
			{
				writer.Write(Helpers.TagType);
				writer.Write(Helpers.GetTypeName((Type)o));
			}
			else if (type.IsPrimitive || type == typeof(decimal))
			{
				writer.Write(Helpers.TagPrimitive);
				WritePrimitive(o);
			}
			else if (type == typeof(string))
			{
				writer.Write(Helpers.TagString);
				writer.Write((string)o);
			}
			else if (type.IsEnum)
			{
				writer.Write(Helpers.TagEnum);
				writer.Write(Helpers.GetTypeName(type));
				writer.Write(Enum.GetUnderlyingType(type) == typeof(ulong) ? unchecked((long)Convert.ToUInt64(o)) : Convert.ToInt64(o));
			}
			else if (o is Delegate)
			{
				WriteDelegate((Delegate)o);
			}
			else if (Helpers.IsTransientType(type))
			{
				writer.Write(Helpers.TagNull);
			}
			else if (Helpers.GetObjectProvider(type) != null)
			{
				writer.Write(Helpers.TagProvided);
				writer.Write(Helpers.GetTypeName(type));
				WriteValue(Helpers.GetObjectProvider(type).toKey(o));
			}
			else if (type.IsValueType)
			{
				writer.Write(Helpers.TagStruct);
				writer.Write(Helpers.GetTypeName(type));
				WriteFields(o, type);
			}
			else
			{
				int id;
				if (ids.TryGetValue(o, out id))
				{
					writer.Write(Helpers.TagReference);
					writer.Write(id);
					return;
				}
				id = ids.Count;
				ids.Add(o, id);
				writer.Write(Helpers.TagNewObject);
				writer.Write(id);
				writer.Write(Helpers.GetTypeName(type));
				if (type.IsArray)
				{
					Array array = (Array)o;
					writer.Write(array.Rank);
					for (int i = 0; i < array.Rank; i++)
					{
						writer.Write(array.GetLength(i));
					}
				}
				queue.Enqueue(o);
			}
		}

		void WritePrimitive(object o)
		{
			TypeCode code = Type.GetTypeCode(o.GetType());
			writer.Write((byte)code);
			WriteRaw(code, o);
		}

		void WriteRaw(TypeCode code, object o)
		{
			switch (code)
			{
				case TypeCode.Boolean: writer.Write((bool)o); break;
				case TypeCode.Char: writer.Write((char)o); break;
				case TypeCode.SByte: writer.Write((sbyte)o); break;
				case TypeCode.Byte: writer.Write((byte)o); break;
				case TypeCode.Int16: writer.Write((short)o); break;
				case TypeCode.UInt16: writer.Write((ushort)o); break;
				case TypeCode.Int32: writer.Write((int)o); break;
				case TypeCode.UInt32: writer.Write((uint)o); break;
				case TypeCode.Int64: writer.Write((long)o); break;
				case TypeCode.UInt64: writer.Write((ulong)o); break;
				case TypeCode.Single: writer.Write((float)o); break;
				case TypeCode.Double: writer.Write((double)o); break;
				case TypeCode.Decimal: writer.Write((decimal)o); break;
				default:
					// IntPtr and UIntPtr have no meaning in another run.
					writer.Write(0L);
					break;
			}
		}

		void WriteDelegate(Delegate d)
		{
			Delegate[] calls = d.GetInvocationList();
			writer.Write(Helpers.TagDelegate);
			writer.Write(Helpers.GetTypeName(d.GetType()));
			writer.Write(calls.Length);
			foreach (Delegate call in calls)
			{
				WriteValue(call.Target);
				writer.Write(Helpers.GetTypeName(call.Method.DeclaringType));
				writer.Write(call.Method.MetadataToken);
			}
		}

		void WriteFields(object o, Type type)
		{
			Helpers.TypeLayout layout = Helpers.GetLayout(type);
			writer.Write(layout.writtenCount);
			for (int i = 0; i < layout.fields.Count; i++)
			{
				if (layout.obsolete[i] == null)
				{
					writer.Write(layout.keys[i]);
					WriteValue(layout.fields[i].GetValue(o));
				}
			}
		}

		// An object's content: the id it was given, then its elements or fields.
		void WriteBody(object o)
		{
			writer.Write(ids[o]);
			Type type = o.GetType();
			if (type.IsArray)
			{
				Array array = (Array)o;
				Type elementType = type.GetElementType();
				bool raw = elementType.IsPrimitive;
				foreach (object element in array)
				{
					if (raw)
						WriteRaw(Type.GetTypeCode(elementType), element);
					else
						WriteValue(element);
				}
			}
			else if (o is IDictionary)
			{
				IDictionary dictionary = (IDictionary)o;
				writer.Write(dictionary.Count);
				foreach (DictionaryEntry entry in dictionary)
				{
					WriteValue(entry.Key);
					WriteValue(entry.Value);
				}
			}
			else if (o is IList || Helpers.IsSequence(type))
			{
				List<object> items = new List<object>();
				foreach (object item in (IEnumerable)o)
				{
					items.Add(item);
				}
				writer.Write(items.Count);
				foreach (object item in items)
				{
					WriteValue(item);
				}
			}
			else
			{
				WriteFields(o, type);
			}
		}
	}
}
