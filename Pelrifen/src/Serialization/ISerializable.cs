using System;

namespace Pelrifen.Serialization
{
	/// <summary>
	/// Implementers choose one mode through SerializationType: null means the serializer calls the
	/// ISerializer overload, and a type means it calls the ContextHandler overload.
	/// </summary>
	public interface ISerializable
	{
		Type SerializationType { get; }

		// for primitives
		object GetObjectData(ContextHandler handler);

		// for simple objects
		void GetObjectData(ISerializer serializer);
	}
}
