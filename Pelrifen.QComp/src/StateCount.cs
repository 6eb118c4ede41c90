using System;
using Pelrifen.Serialization;

namespace Pelrifen.QComp
{
	/// <summary>
	/// Describes a state count.
	/// </summary>
	public sealed class StateCount : ISerializable
	{
		/// <summary>
		/// Gets the note associated to this state count (may be <see langword="null"/>).
		/// </summary>
		public string Note { get; }

		/// <summary>
		/// Gets a value indicating whether this is infinity.
		/// </summary>
		public bool IsInfinity { get; }

		/// <summary>
		/// Gets the number of states.
		/// </summary>
		public long Value { get; }

		/// <summary>
		/// Constructs a new instance of the <see cref="StateCount"/> class.
		/// </summary>
		/// <param name="deserializer">The deserializer.</param>
		/// <param name="location">The location of the deserialized object.</param>
		public StateCount(IDeserializer deserializer, Location location)
		{
			if (deserializer.HasValue("note"))
				Note = deserializer.GetNonNullString("note");
			// An integer is tried first. Only the exact string "∞" counts as infinity, and Value
			// then holds -1, so check IsInfinity before using Value.
			if (deserializer.TryGetInt64("number", out var number))
			{
				IsInfinity = false;
				Value = number;
			}
			else if (deserializer.GetNonEmptyString("number") == "∞")
			{
				IsInfinity = true;
				Value = -1;
			}
		}

		public void GetObjectData(ISerializer serializer)
		{
			// The note is written only when present, so a missing note reads back as null.
			if (Note != null)
				serializer.AddValue("note", Note);
			if (IsInfinity)
				serializer.AddValue("number", "∞");
			else
				serializer.AddValue("number", Value);
		}

		public Type SerializationType => null;

		public object GetObjectData(ContextHandler handler)
		{
			throw new InvalidOperationException();
		}
	}
}
