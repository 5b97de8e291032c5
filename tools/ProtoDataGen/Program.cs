// Writes the game's prototype data (Assets/Resources/protoData_app.bytes) in the binary form that
// RTSData.Load reads (001_EVVONEX/src/EVVONEX/PELMEVEL/RTS/ProtoData/RTSData.cs): the category
// names in the game's registration order, the proto names of each pool, each proto's body, the
// postprocess block and a trailing offset. Each Write* method below mirrors one class's Load,
// field for field; the file then is read back with RTSData.DeserializeFromBytes as a check.
//
// usage: dotnet run --project tools/ProtoDataGen [OUTPUT_FILE]
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace ProtoDataGen
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			string output = args.Length > 0 ? args[0] : Path.Combine(FindRoot(), "001_EVVONEX", "src", "Assets", "Resources", "protoData_app.bytes");

			// The category order is the game's own (RTSData.RegisterProtoTypes sorts the proto classes).
			RTSData.RegisterProtoTypes();
			var categories = new List<string>();
			foreach (Type type in RTSData.RegisteredProtoTypes)
				categories.Add(RTSData.GetProtoTypeInfo(type).CategoryName);

			var file = new ProtoFile(categories);
			Content.Define(file);
			byte[] bytes = file.ToBytes(Content.WritePostprocess);
			File.WriteAllBytes(output, bytes);
			Console.WriteLine("ProtoDataGen: wrote " + bytes.Length + " bytes, " + file.ProtoCount + " protos in " + categories.Count + " categories to " + output);

			// Read it back the way the game does and check every byte was read.
			var stream = new CheckedStream(bytes);
			RTSData data = RTSData.DeserializeFromBytes(stream);
			if (stream.PositionAtClose != bytes.Length)
				throw new InvalidDataException("RTSData.Load read " + stream.PositionAtClose + " of " + bytes.Length + " bytes");
			Console.WriteLine("ProtoDataGen: read back, globals '" + RTSData.ProtoGlobals.Name + "', homeworld '" + ProtoMap.HomeworldMap.Name
				+ "' (" + ProtoMap.HomeworldMap.PlacedBuildings.Count + " buildings), " + data.GetProtoInstances<ProtoBuilding>().Count + " buildings, "
				+ data.GetProtoInstances<ProtoUnit>().Count + " units, " + data.GetProtoInstances<ProtoCard>().Count + " cards");
			return 0;
		}

		/// <summary>The repository root: the nearest folder up from here that holds EVVONEX.sln.</summary>
		static string FindRoot()
		{
			foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
			{
				for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
				{
					if (File.Exists(Path.Combine(dir.FullName, "EVVONEX.sln")))
						return dir.FullName;
				}
			}
			throw new DirectoryNotFoundException("EVVONEX.sln not found above " + Directory.GetCurrentDirectory());
		}

		/// <summary>A memory stream that remembers where the reader stopped when it closed the stream.</summary>
		sealed class CheckedStream : MemoryStream
		{
			public long PositionAtClose = -1;

			public CheckedStream(byte[] bytes) : base(bytes, false)
			{
			}

			protected override void Dispose(bool disposing)
			{
				if (PositionAtClose < 0)
					PositionAtClose = Position;
				base.Dispose(disposing);
			}
		}
	}

	/// <summary>
	/// The protos of the file, by category, in the order they were added (the index of a proto in
	/// its pool is its position), and the writing of the whole file.
	/// </summary>
	public sealed class ProtoFile
	{
		readonly List<string> mCategories;
		readonly List<List<KeyValuePair<string, Action<Body>>>> mPools = new List<List<KeyValuePair<string, Action<Body>>>>();

		public ProtoFile(List<string> categories)
		{
			mCategories = categories;
			foreach (string category in categories)
				mPools.Add(new List<KeyValuePair<string, Action<Body>>>());
		}

		public int ProtoCount { get; private set; }

		/// <summary>Adds a proto: its category, its name, and the writer of its body.</summary>
		public void Add(string category, string name, Action<Body> body)
		{
			int type = mCategories.IndexOf(category);
			if (type < 0)
				throw new ArgumentException("unknown category " + category);
			mPools[type].Add(new KeyValuePair<string, Action<Body>>(name, body));
			ProtoCount++;
		}

		/// <summary>The type index and pool index of "category/name".</summary>
		public void Find(string path, out int type, out int index)
		{
			int slash = path.LastIndexOf('/');
			type = mCategories.IndexOf(path.Substring(0, slash));
			string name = path.Substring(slash + 1);
			index = type < 0 ? -1 : mPools[type].FindIndex(p => p.Key == name);
			if (index < 0)
				throw new ArgumentException("no proto " + path);
		}

		public byte[] ToBytes(Action<Body> postprocess)
		{
			using (var memory = new MemoryStream())
			{
				using (var writer = new BinaryWriter(memory))
				{
					var body = new Body(writer, this);
					// 1. the categories
					body.Int(mCategories.Count);
					foreach (string category in mCategories)
						body.Str(category);
					// 2. the names of each pool
					body.Int(mPools.Count);
					foreach (var pool in mPools)
					{
						body.Int(pool.Count);
						foreach (var proto in pool)
							body.Str(proto.Key);
					}
					// 3. the bodies of each pool
					foreach (var pool in mPools)
					{
						body.Int(pool.Count);
						foreach (var proto in pool)
							proto.Value(body);
					}
					// 4. the postprocess block, 5. no trailing block
					postprocess(body);
					writer.Write((uint)0);
				}
				return memory.ToArray();
			}
		}
	}

	/// <summary>
	/// Writes the values the readers of SerializationExtensions read: Int is the 7-bit form,
	/// Ref the database form of a ProtoId (present flag, type index, index), Fixed/Bits/Vec the
	/// value types' own Save.
	/// </summary>
	public sealed class Body
	{
		readonly BinaryWriter mWriter;
		readonly ProtoFile mFile;

		public Body(BinaryWriter writer, ProtoFile file)
		{
			mWriter = writer;
			mFile = file;
		}

		public void Int(int value) { mWriter.Write7BitEncodedInt32(value); }
		public void Long(long value) { mWriter.Write7BitEncodedInt64(value); }
		public void Bool(bool value) { mWriter.Write(value); }
		public void Byte(byte value) { mWriter.Write(value); }
		public void Float(float value) { mWriter.Write(value); }
		public void UShort(ushort value) { mWriter.Write(value); }
		public void Str(string value) { mWriter.Write(value ?? ""); }
		/// <summary>ReadStringOrEmpty: a flag, then the string if it is not empty.</summary>
		public void StrOrEmpty(string value) { mWriter.WriteStringOrEmpty(value); }
		/// <summary>ReadId / ReadNullableString: a flag, then the string if it is not null.</summary>
		public void Id(string value) { mWriter.WriteId(value); }
		public void Time(TimeSpan value) { mWriter.Write(value); }
		public void Seconds(double seconds) { Time(TimeSpan.FromSeconds(seconds)); }
		public void Fixed(FixedPointNumber value) { value.Save(mWriter); }
		public void Fixed(int value) { Fixed((FixedPointNumber)value); }
		public void Vec(int x, int y) { new Vec2i16(x, y).Save(mWriter); }
		public void V3(int x, int y, int z) { new FVector3(x, y, z).Save(mWriter); }

		/// <summary>A BitVector32 with the given bits set.</summary>
		public void Bits(params int[] bits)
		{
			var vector = new BitVector32();
			foreach (int bit in bits)
				vector[bit] = true;
			vector.Save(mWriter);
		}

		/// <summary>A ProtoId ("category/name") or, for null, ProtoId.Null.</summary>
		public void Ref(string path)
		{
			Bool(path != null);
			if (path == null)
				return;
			int type, index;
			mFile.Find(path, out type, out index);
			Int(type);
			Int(index);
		}

		public void Refs(params string[] paths)
		{
			Int(paths.Length);
			foreach (string path in paths)
				Ref(path);
		}

		public void Strs(params string[] values)
		{
			Int(values.Length);
			foreach (string value in values)
				Str(value);
		}

		/// <summary>ReadList(List&lt;int&gt;): a count, then 4-byte ints.</summary>
		public void Int32s(params int[] values)
		{
			Int(values.Length);
			foreach (int value in values)
				mWriter.Write(value);
		}

		public void Floats(params float[] values)
		{
			Int(values.Length);
			foreach (float value in values)
				Float(value);
		}
	}
}
