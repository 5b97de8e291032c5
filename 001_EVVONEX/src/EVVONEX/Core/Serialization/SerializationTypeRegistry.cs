using System;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.Core.Serialization
{
	/// <summary>
	/// Writes and reads object graphs of IRegisteredSerializable types. Every registered type gets
	/// a type id, in registration order: Null is id 0, the first Register&lt;T&gt; call id 1, and so on.
	/// An id therefore only means the same type to a writer and a reader that registered the same
	/// types in the same order.
	///
	/// Layout (all through BinaryWriter, little-endian):
	/// - registered object: type id as a 7-bit encoded Int32 (Write7BitEncodedInt32), then the
	///   object's own Save. A null reference is the id of Null with nothing after it.
	/// - list / linked list: element count as a fixed Int32 (-1 for a null list), then each element.
	/// - dictionary: entry count as a fixed Int32 (-1 for a null dictionary), then key, value, key,
	///   value ... in the dictionary's enumeration order.
	/// - elements, keys and values go through SerializationHelper&lt;T&gt;: registered types as above,
	///   IStreamSerializable types with their own Save and no tag, primitives as BinaryWriter writes
	///   them (int 4 bytes, long 8 bytes, string length-prefixed UTF-8, ...), DateTime and TimeSpan
	///   as 7-bit ticks, nested List/LinkedList/Dictionary in this same layout.
	/// </summary>
	public class SerializationTypeRegistry
	{
		/// <summary>
		/// Stands for a null reference in the stream. It is always registered first, as id 0.
		/// </summary>
		public sealed class Null
		{
			private Null()
			{
			}
		}

		private readonly List<Type> mTypes = new List<Type>();
		private readonly Dictionary<Type, int> mTypeHashes = new Dictionary<Type, int>();

		private static bool sSerializationHelpersRegistered;

		public SerializationTypeRegistry()
		{
			RegisterSerializationHelpers();
			AddType(typeof(Null));
		}

		/// <summary>
		/// Starts with the ids of import, in the same order; types registered afterwards get the ids
		/// that follow. import itself is left unchanged.
		/// </summary>
		public SerializationTypeRegistry(SerializationTypeRegistry import)
		{
			RegisterSerializationHelpers();
			if (import == null)
			{
				AddType(typeof(Null));
				return;
			}
			for (int i = 0; i < import.mTypes.Count; ++i)
			{
				AddType(import.mTypes[i]);
			}
		}

		#region Registration

		/// <summary>
		/// Sets the SerializationHelper readers and writers for the primitive element types. Runs
		/// once; later calls do nothing.
		/// </summary>
		public static void RegisterSerializationHelpers()
		{
			if (sSerializationHelpersRegistered)
			{
				return;
			}
			sSerializationHelpersRegistered = true;

			SerializationHelper<bool>.Register((reg, r) => r.ReadBoolean(), (reg, w, v) => w.Write(v));
			SerializationHelper<byte>.Register((reg, r) => r.ReadByte(), (reg, w, v) => w.Write(v));
			SerializationHelper<sbyte>.Register((reg, r) => r.ReadSByte(), (reg, w, v) => w.Write(v));
			SerializationHelper<short>.Register((reg, r) => r.ReadInt16(), (reg, w, v) => w.Write(v));
			SerializationHelper<ushort>.Register((reg, r) => r.ReadUInt16(), (reg, w, v) => w.Write(v));
			SerializationHelper<int>.Register((reg, r) => r.ReadInt32(), (reg, w, v) => w.Write(v));
			SerializationHelper<uint>.Register((reg, r) => r.ReadUInt32(), (reg, w, v) => w.Write(v));
			SerializationHelper<long>.Register((reg, r) => r.ReadInt64(), (reg, w, v) => w.Write(v));
			SerializationHelper<ulong>.Register((reg, r) => r.ReadUInt64(), (reg, w, v) => w.Write(v));
			SerializationHelper<float>.Register((reg, r) => r.ReadSingle(), (reg, w, v) => w.Write(v));
			SerializationHelper<double>.Register((reg, r) => r.ReadDouble(), (reg, w, v) => w.Write(v));
			SerializationHelper<char>.Register((reg, r) => r.ReadChar(), (reg, w, v) => w.Write(v));
			SerializationHelper<string>.Register((reg, r) => r.ReadString(), (reg, w, v) => w.Write(v));
			SerializationHelper<DateTime>.Register((reg, r) => r.ReadDateTime(), (reg, w, v) => w.Write(v));
			SerializationHelper<TimeSpan>.Register((reg, r) => r.ReadTimeSpan(), (reg, w, v) => w.Write(v));
		}

		/// <summary>
		/// Gives T the next type id, so it can be written as a registered object and created again
		/// when read. T needs a parameterless constructor (it may be private). Registering a type
		/// twice keeps its first id.
		/// </summary>
		public void Register<T>() where T : IRegisteredSerializable
		{
			Type type = typeof(T);
			if (type.IsAbstract || type.IsInterface)
			{
				throw new ArgumentException(string.Format("{0} cannot be created; use RegisterHelpers for base types", type.FullName));
			}
			if (mTypeHashes.ContainsKey(type))
			{
				BFDebug.Assert("SerializationTypeRegistry: {0} is registered twice", type.FullName);
				return;
			}
			AddType(type);
			RegisterHelpers<T>();
		}

		/// <summary>
		/// Lets T, usually an abstract base, be used as a declared type in Read, ReadList and
		/// ReadDictionary: each object is still tagged with the id of its concrete type. Takes no
		/// type id.
		/// </summary>
		public void RegisterHelpers<T>() where T : IRegisteredSerializable
		{
			SerializationHelper<T>.Register(SerializationHelper<T>.ReadRegistered, SerializationHelper<T>.WriteRegistered);
		}

		private void AddType(Type type)
		{
			mTypeHashes[type] = mTypes.Count;
			mTypes.Add(type);
		}

		/// <summary>
		/// The id written in front of objects of this exact type.
		/// </summary>
		public int GetTypeHash(Type type)
		{
			int typeHash;
			if (type == null || !mTypeHashes.TryGetValue(type, out typeHash))
			{
				throw new InvalidOperationException(string.Format("Type {0} is not registered for serialization", type));
			}
			return typeHash;
		}

		/// <summary>
		/// The type registered under an id read from a stream.
		/// </summary>
		public Type GetType(int typeHash)
		{
			if (typeHash < 0 || typeHash >= mTypes.Count)
			{
				throw new InvalidDataException(string.Format("Unknown serialization type id {0} ({1} types registered)", typeHash, mTypes.Count));
			}
			return mTypes[typeHash];
		}

		#endregion

		#region Registered objects

		/// <summary>
		/// Type id of the value's own type, then its Save; a null value is the Null id alone.
		/// </summary>
		public void Write<T>(BinaryWriter writer, T value)
		{
			SerializationHelper<T>.Write(this, writer, value);
		}

		/// <summary>
		/// Reads what Write wrote. The object is created from the type id in the stream, so it may
		/// be a subclass of T; an object that is not a T throws InvalidDataException.
		/// </summary>
		public T Read<T>(BinaryReader reader)
		{
			return SerializationHelper<T>.Read(this, reader);
		}

		internal void WriteObject(BinaryWriter writer, IRegisteredSerializable value)
		{
			if (value == null)
			{
				writer.Write7BitEncodedInt32(GetTypeHash(typeof(Null)));
				return;
			}
			writer.Write7BitEncodedInt32(GetTypeHash(value.GetType()));
			value.Save(this, writer);
		}

		internal object ReadObject(BinaryReader reader)
		{
			int typeHash = reader.Read7BitEncodedInt32();
			Type type = GetType(typeHash);
			if (type == typeof(Null))
			{
				return null;
			}
			var obj = (IRegisteredSerializable)Activator.CreateInstance(type, true);
			obj.Load(this, reader);
			return obj;
		}

		#endregion

		#region Lists

		public void WriteList<T>(BinaryWriter writer, IList<T> list)
		{
			WriteCollection(writer, list);
		}

		/// <summary>
		/// Reads into targetList when one is given (cleared first when clearList is set, else the
		/// items are appended) and returns it; otherwise returns a new list. A list written as null
		/// reads back as null, or as targetList when one is given.
		/// </summary>
		public List<T> ReadList<T>(BinaryReader reader, bool clearList = true, List<T> targetList = null)
		{
			return ReadCollection<List<T>, T>(reader, clearList, targetList, capacity => new List<T>(capacity));
		}

		public void WriteLinkedList<T>(BinaryWriter writer, LinkedList<T> list)
		{
			WriteCollection(writer, list);
		}

		/// <summary>
		/// Same rules as ReadList; items are added at the end, in stream order.
		/// </summary>
		public LinkedList<T> ReadLinkedList<T>(BinaryReader reader, bool clearList = true, LinkedList<T> targetList = null)
		{
			return ReadCollection<LinkedList<T>, T>(reader, clearList, targetList, capacity => new LinkedList<T>());
		}

		/// <summary>
		/// The list layout shared by WriteList and WriteLinkedList: count (-1 for null), then each
		/// element in enumeration order.
		/// </summary>
		private void WriteCollection<T>(BinaryWriter writer, ICollection<T> collection)
		{
			if (collection == null)
			{
				writer.Write(-1);
				return;
			}
			writer.Write(collection.Count);
			foreach (T item in collection)
			{
				SerializationHelper<T>.Write(this, writer, item);
			}
		}

		/// <summary>
		/// Reads what WriteCollection wrote, adding at the end (ICollection.Add) of targetList or of
		/// the collection create makes for the count read.
		/// </summary>
		private TCollection ReadCollection<TCollection, T>(BinaryReader reader, bool clearList, TCollection targetList, Func<int, TCollection> create)
			where TCollection : class, ICollection<T>
		{
			int count = reader.ReadInt32();
			if (targetList != null && clearList)
			{
				targetList.Clear();
			}
			if (count < 0)
			{
				return targetList;
			}
			if (targetList == null)
			{
				targetList = create(SerializationExtensions.InitialCapacity(reader, count));
			}
			for (int i = 0; i < count; ++i)
			{
				targetList.Add(SerializationHelper<T>.Read(this, reader));
			}
			return targetList;
		}

		#endregion

		#region Dictionaries

		public void WriteDictionary<TKey, TValue>(BinaryWriter writer, IDictionary<TKey, TValue> dictionary)
		{
			if (dictionary == null)
			{
				writer.Write(-1);
				return;
			}
			writer.Write(dictionary.Count);
			foreach (KeyValuePair<TKey, TValue> entry in dictionary)
			{
				SerializationHelper<TKey>.Write(this, writer, entry.Key);
				SerializationHelper<TValue>.Write(this, writer, entry.Value);
			}
		}

		/// <summary>
		/// Reads into targetDictionary when one is given (cleared first when clearDictionary is set;
		/// otherwise read entries replace entries with the same key) and returns it; otherwise returns
		/// a new dictionary. A dictionary written as null reads back as null, or as targetDictionary
		/// when one is given.
		/// </summary>
		public Dictionary<TKey, TValue> ReadDictionary<TKey, TValue>(BinaryReader reader, bool clearDictionary = true, Dictionary<TKey, TValue> targetDictionary = null)
		{
			int count = reader.ReadInt32();
			if (targetDictionary != null && clearDictionary)
			{
				targetDictionary.Clear();
			}
			if (count < 0)
			{
				return targetDictionary;
			}
			if (targetDictionary == null)
			{
				targetDictionary = new Dictionary<TKey, TValue>(SerializationExtensions.InitialCapacity(reader, count));
			}
			for (int i = 0; i < count; ++i)
			{
				TKey key = SerializationHelper<TKey>.Read(this, reader);
				TValue value = SerializationHelper<TValue>.Read(this, reader);
				targetDictionary[key] = value;
			}
			return targetDictionary;
		}

		/// <summary>
		/// Clears destDict, reads into it and returns it (a new dictionary when destDict is null).
		/// </summary>
		public Dictionary<TKey, TValue> ReadDictionary<TKey, TValue>(BinaryReader reader, Dictionary<TKey, TValue> destDict)
		{
			return ReadDictionary<TKey, TValue>(reader, true, destDict);
		}

		#endregion

		#region Base64

		/// <summary>
		/// Runs serialize on a fresh in-memory writer and returns the bytes as Base64.
		/// </summary>
		public string SerializeAndBase64Encode(Action<SerializationTypeRegistry, BinaryWriter> serialize)
		{
			using (var stream = new MemoryStream())
			{
				using (var writer = new BinaryWriter(stream))
				{
					serialize(this, writer);
					writer.Flush();
					return Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length);
				}
			}
		}

		/// <summary>
		/// Decodes base64 and hands a reader over the bytes to deserialize. Null or empty text gives
		/// default(T); so does a failed decode, which is reported through BFDebug.
		/// </summary>
		public T Base64DecodeAndDeserialize<T>(string base64, Func<SerializationTypeRegistry, BinaryReader, T> deserialize)
		{
			if (string.IsNullOrEmpty(base64))
			{
				return default(T);
			}
			try
			{
				byte[] bytes = Convert.FromBase64String(base64);
				using (var stream = new MemoryStream(bytes, false))
				{
					using (var reader = new BinaryReader(stream))
					{
						return deserialize(this, reader);
					}
				}
			}
			catch (Exception e)
			{
				BFDebug.AssertWithException(string.Format("Base64DecodeAndDeserialize<{0}> failed: {1}", typeof(T).Name, e.Message), e, true);
				return default(T);
			}
		}

		#endregion
	}
}
