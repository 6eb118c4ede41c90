using System;
using System.Linq;
using Pelrifen.Serialization;

namespace Pelrifen.QComp
{
	/// <summary>
	///   Represents a reference result.
	/// </summary>
	public sealed class ReferenceResult : ISerializable
	{
		/// <summary>
		///   Gets the benchmark property that the result refers to.
		/// </summary>
		public Property Property { get; }

		/// <summary>
		///   Gets the note that provides additional information about the result.
		/// </summary>
		public string? Note { get; }

		/// <summary>
		///   Gets the reference value.
		/// </summary>
		public ReferenceValue Result { get; }

		/// <summary>
		///   Initializes a new instance of the <see cref="ReferenceResult" /> class.
		/// </summary>
		/// <param name="deserializer">The deserializer that should be used to deserialize the object.</param>
		/// <param name="location">The location of the object that is currently being deserialized.</param>
		public ReferenceResult(IDeserializer deserializer, Location location)
		{
			// The enclosing Benchmark must be placed in the deserializer context under "benchmark"
			// before results are read, and its properties must already be loaded, or the lookup
			// below finds nothing.
			var benchmark = (Benchmark)deserializer.GetContextValue("benchmark");
			var propertyName = deserializer.GetNonNullString("property");
			// Matching is by exact, case-sensitive name; if names repeat, the first property in
			// the list wins.
			Property = benchmark.Properties.FirstOrDefault(p => p.Name == propertyName);

			// The error location points at the "property" key so the unknown name is reported
			// where it appears.
			if (Property == null)
				throw new SerializationException(
					$"Property \"{propertyName}\" referenced in result for benchmark \"{benchmark.ShortName}\" does not exist.",
					location.PushOnPath("property"));

			// The note is optional and stays null when it is missing.
			Note = deserializer.HasValue("note") ? deserializer.GetString("note") : null;
			Result = deserializer.GetNonNullValue<ReferenceValue>("value");
		}

		/// <summary>
		///   Writes the data of the object to the <paramref name="serializer" />.
		/// </summary>
		/// <param name="serializer">The serializer the data is written to.</param>
		public void GetObjectData(ISerializer serializer)
		{
			serializer.AddValue("property", Property.Name);
			serializer.AddValue("note", Note);
			// The cast picks the ISerializable overload; each ReferenceValue subtype then takes
			// the object or scalar path its SerializationType selects.
			serializer.AddValue("value", (ISerializable)Result);
		}

		/// <summary>
		///   Gets the a <see cref="Type" /> instance that represents the type used when serializing the object.
		/// </summary>
		public Type? SerializationType => null;

		/// <summary>
		///   Gets the data that must be serialized for the object.
		/// </summary>
		/// <param name="handler">The handler that provides context when getting the data.</param>
		/// <returns>
		///   The data that must be serialized for the object.
		/// </returns>
		public object? GetObjectData(ContextHandler handler)
		{
			throw new InvalidOperationException();
		}
	}
}
