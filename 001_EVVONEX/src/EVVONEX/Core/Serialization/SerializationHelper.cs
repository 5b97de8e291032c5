using System;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.Core.Serialization
{
	/// <summary>
	/// The reader and writer SerializationTypeRegistry uses for one element type T: list and linked
	/// list elements, dictionary keys and values, and Read&lt;T&gt;/Write&lt;T&gt;.
	///
	/// A pair set with Register wins. SerializationTypeRegistry.RegisterSerializationHelpers sets
	/// the pairs for the primitive types; SerializationTypeRegistry.Register&lt;T&gt; and
	/// RegisterHelpers&lt;T&gt; set the tagged pair for registered types. Any other T gets its pair on
	/// first use:
	/// - IRegisteredSerializable: type id (7-bit) then the object's own Save; the id of
	///   SerializationTypeRegistry.Null stands for a null reference.
	/// - IStreamSerializable: the value's own Save with no tag, exactly what the
	///   SerializationExtensions Read&lt;T&gt;/Write&lt;T&gt; pair reads and writes.
	/// - List&lt;X&gt;, LinkedList&lt;X&gt;, Dictionary&lt;K, V&gt;: the registry's own list and dictionary
	///   layout, so collections nest.
	/// - enums: the value as a 7-bit encoded Int64.
	/// </summary>
	public static class SerializationHelper<T>
	{
		public delegate T ReadHandler(SerializationTypeRegistry registry, BinaryReader reader);
		public delegate void WriteHandler(SerializationTypeRegistry registry, BinaryWriter writer, T value);

		private static ReadHandler sRead;
		private static WriteHandler sWrite;

		/// <summary>
		/// Replaces the pair for T. Both handlers must describe the same byte layout.
		/// </summary>
		public static void Register(ReadHandler read, WriteHandler write)
		{
			if (read == null) { throw new ArgumentNullException("read"); }
			if (write == null) { throw new ArgumentNullException("write"); }
			sRead = read;
			sWrite = write;
		}

		public static T Read(SerializationTypeRegistry registry, BinaryReader reader)
		{
			if (sRead == null)
			{
				Resolve();
			}
			return sRead(registry, reader);
		}

		public static void Write(SerializationTypeRegistry registry, BinaryWriter writer, T value)
		{
			if (sWrite == null)
			{
				Resolve();
			}
			sWrite(registry, writer, value);
		}

		/// <summary>
		/// Picks the pair for a T nobody registered. An unsupported T throws here, on first use, with
		/// the type's name.
		/// </summary>
		private static void Resolve()
		{
			Type type = typeof(T);

			if (typeof(IRegisteredSerializable).IsAssignableFrom(type))
			{
				Register(ReadRegistered, WriteRegistered);
				return;
			}

			if (typeof(IStreamSerializable).IsAssignableFrom(type))
			{
				Register(ReadStream, WriteStream);
				return;
			}

			if (type.IsEnum)
			{
				Register(ReadEnum, WriteEnum);
				return;
			}

			if (type.IsGenericType)
			{
				Type definition = type.GetGenericTypeDefinition();
				Type[] arguments = type.GetGenericArguments();
				Type host = null;
				if (definition == typeof(List<>))
				{
					host = typeof(ListHandlers<>).MakeGenericType(arguments);
				}
				else if (definition == typeof(LinkedList<>))
				{
					host = typeof(LinkedListHandlers<>).MakeGenericType(arguments);
				}
				else if (definition == typeof(Dictionary<,>))
				{
					host = typeof(DictionaryHandlers<,>).MakeGenericType(arguments);
				}

				if (host != null)
				{
					var read = (ReadHandler)Delegate.CreateDelegate(typeof(ReadHandler), host.GetMethod("Read"));
					var write = (WriteHandler)Delegate.CreateDelegate(typeof(WriteHandler), host.GetMethod("Write"));
					Register(read, write);
					return;
				}
			}

			throw new NotSupportedException(string.Format("SerializationHelper<{0}>: no reader/writer is registered for this type", type.FullName));
		}

		internal static T ReadRegistered(SerializationTypeRegistry registry, BinaryReader reader)
		{
			object obj = registry.ReadObject(reader);
			if (obj == null)
			{
				return default(T);
			}
			if (!(obj is T))
			{
				throw new InvalidDataException(string.Format("Expected a {0} in the stream, found a {1}", typeof(T).FullName, obj.GetType().FullName));
			}
			return (T)obj;
		}

		internal static void WriteRegistered(SerializationTypeRegistry registry, BinaryWriter writer, T value)
		{
			registry.WriteObject(writer, (IRegisteredSerializable)(object)value);
		}

		private static T ReadStream(SerializationTypeRegistry registry, BinaryReader reader)
		{
			// Boxed once, so a struct's Load changes the box that is unboxed below.
			var item = (IStreamSerializable)Activator.CreateInstance(typeof(T), true);
			item.Load(reader);
			return (T)item;
		}

		private static void WriteStream(SerializationTypeRegistry registry, BinaryWriter writer, T value)
		{
			((IStreamSerializable)(object)value).Save(writer);
		}

		private static T ReadEnum(SerializationTypeRegistry registry, BinaryReader reader)
		{
			return (T)Enum.ToObject(typeof(T), reader.Read7BitEncodedInt64());
		}

		private static void WriteEnum(SerializationTypeRegistry registry, BinaryWriter writer, T value)
		{
			writer.Write7BitEncodedInt64(Convert.ToInt64(value));
		}
	}

	/// <summary>
	/// Closed per element type by SerializationHelper for List&lt;T&gt; elements of lists and
	/// dictionaries.
	/// </summary>
	internal static class ListHandlers<T>
	{
		public static List<T> Read(SerializationTypeRegistry registry, BinaryReader reader)
		{
			return registry.ReadList<T>(reader);
		}

		public static void Write(SerializationTypeRegistry registry, BinaryWriter writer, List<T> value)
		{
			registry.WriteList(writer, value);
		}
	}

	internal static class LinkedListHandlers<T>
	{
		public static LinkedList<T> Read(SerializationTypeRegistry registry, BinaryReader reader)
		{
			return registry.ReadLinkedList<T>(reader);
		}

		public static void Write(SerializationTypeRegistry registry, BinaryWriter writer, LinkedList<T> value)
		{
			registry.WriteLinkedList(writer, value);
		}
	}

	internal static class DictionaryHandlers<TKey, TValue>
	{
		public static Dictionary<TKey, TValue> Read(SerializationTypeRegistry registry, BinaryReader reader)
		{
			return registry.ReadDictionary<TKey, TValue>(reader);
		}

		public static void Write(SerializationTypeRegistry registry, BinaryWriter writer, Dictionary<TKey, TValue> value)
		{
			registry.WriteDictionary(writer, value);
		}
	}
}
