using System.IO;

namespace EVVONEX.Core.Serialization
{
	/// <summary>
	/// An object saved through a SerializationTypeRegistry. The registry writes the object's type
	/// id in front of its data, so a reader can create the right concrete type before it calls
	/// Load. The registry is passed on so that nested registered objects, lists and dictionaries
	/// are written the same way.
	/// </summary>
	public interface IRegisteredSerializable
	{
		void Save(SerializationTypeRegistry registry, BinaryWriter writer);

		void Load(SerializationTypeRegistry registry, BinaryReader reader);
	}
}
