using System;
using Pelrifen.Serialization;

namespace Pelrifen.QComp
{
	/// <summary>
	///   The count of states or transitions of a benchmark.
	/// </summary>
	public sealed class StateCount : ISerializable
	{
		/// <summary>
		///   Gets the note that provides more information about the count.
		/// </summary>
		public string Note { get; }

		/// <summary>
		///   Gets a value indicating whether the count is unspecified.
		/// </summary>
		public bool IsInfinity { get; }

		/// <summary>
		///   Gets the value indicating the number of elements which the count refers to.
		/// </summary>
		public long Value { get; }

		/// <summary>
		///   Initializes a new instance of the <see cref="StateCount" /> class.
		/// </summary>
		/// <param name="deserializer">The deserializer that should be used to deserialize the object.</param>
		/// <param name="location">The location of the object that is currently being deserialized.</param>
		public StateCount(IDeserializer deserializer, Location location)
		{
			if (deserializer.HasValue("note"))
				Note = deserializer.GetNonNullString("note");

			// A plain integer is tried first; only when "number" is not an integer is it read as a
			// string such as "∞".
			if (deserializer.TryGetInt64("number", out var value))
			{
				IsInfinity = false;
				Value = value;
				return;
			}

			// A non-empty string other than "∞" leaves IsInfinity false and Value at 0, so such a
			// count loads as zero.
			var text = deserializer.GetNonEmptyString("number");
			if (text == "∞")
			{
				IsInfinity = true;
				// Value is -1 whenever IsInfinity is true, so callers must check IsInfinity before
				// using Value.
				Value = -1;
			}
		}

		/// <summary>
		///   Writes the data of the object to the <paramref name="serializer" />.
		/// </summary>
		/// <param name="serializer">The serializer the data is written to.</param>
		public void GetObjectData(ISerializer serializer)
		{
			if (Note != null)
				serializer.AddValue("note", Note);

			// The "∞" string mirrors the constructor, so an unspecified count survives a save and
			// reload.
			if (IsInfinity)
				serializer.AddValue("number", "∞");
			else
				serializer.AddValue("number", Value);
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
