using System.IO;

/// <summary>
/// A value that writes itself to a binary stream and reads itself back, with no type tag and no
/// registry. Load must read exactly the bytes Save wrote, in the same order. The
/// SerializationExtensions readers and writers (Read&lt;T&gt;, Write&lt;T&gt;, ReadList, WriteList ...)
/// and SerializationTypeRegistry both call these two members directly.
/// </summary>
public interface IStreamSerializable
{
	void Save(BinaryWriter writer);

	void Load(BinaryReader reader);
}
