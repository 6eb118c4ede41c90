using System;
using Pelrifen.Serialization;

namespace Pelrifen.QComp
{
	/// <summary>
	/// This is the base of reference results. The Deserialize overloads build the concrete kind
	/// from an object, a boolean, an integer, a double or a string.
	/// </summary>
	public abstract class ReferenceValue : ISerializable
	{
		/// <summary>
		/// Deserializes and gets an unspecified reference value.
		/// </summary>
		/// <param name="deserializer">The deserializer.</param>
		/// <param name="location">The location of the deserialized object.</param>
		/// <returns>The deserialized reference value object.</returns>
		public static ReferenceValue Deserialize(IDeserializer deserializer, Location location)
		{
			// num and den are checked first, so an object that has both num and lower becomes a
			// rational value. An object with neither pair is rejected.
			if (deserializer.HasValue("num") || deserializer.HasValue("den"))
				return new RationalReferenceValue(deserializer, location);
			else if (deserializer.HasValue("lower") || deserializer.HasValue("upper"))
				return new IntervalReferenceValue(deserializer, location);
			else
				throw new SerializationException("Invalid reference result value.", location);
		}

		/// <summary>
		/// Deserializes and gets a reference value that is known to be a Boolean.
		/// </summary>
		/// <param name="value">The value to deserialize.</param>
		/// <param name="_1">Unused.</param>
		/// <param name="_2">Unused.</param>
		/// <returns>The deserialized reference value.</returns>
		public static ReferenceValue Deserialize(bool value, ContextHandler _1, Location _2)
		{
			return new BooleanReferenceValue(value);
		}

		/// <summary>
		/// Deserializes and gets a reference value that is known to be an integer.
		/// </summary>
		/// <param name="value">The value to deserialize.</param>
		/// <param name="_1">Unused.</param>
		/// <param name="_2">Unused.</param>
		/// <returns>The deserialized reference value.</returns>
		public static ReferenceValue Deserialize(System.Numerics.BigInteger value, ContextHandler _1, Location _2)
		{
			return new IntegerReferenceValue(value);
		}

		/// <summary>
		/// Deserializes and gets a reference value that is known to be a floating-point number.
		/// </summary>
		/// <param name="value">The value to deserialize.</param>
		/// <param name="_1">Unused.</param>
		/// <param name="_2">Unused.</param>
		/// <returns>The deserialized reference value.</returns>
		public static ReferenceValue Deserialize(double value, ContextHandler _1, Location _2)
		{
			return new DoubleReferenceValue(value);
		}

		/// <summary>
		/// Deserializes and gets a reference value that is known to be a floating-point number.
		/// </summary>
		/// <param name="value">The value to deserialize.</param>
		/// <param name="_1">Unused.</param>
		/// <param name="location">The location of the value.</param>
		/// <returns>The deserialized reference value.</returns>
		public static ReferenceValue Deserialize(string value, ContextHandler _1, Location location)
		{
			// Only the infinity symbols are accepted as text, with or without a plus sign. Any
			// other string, even a number, fails.
			if (value == "∞" || value == "+∞")
				return new DoubleReferenceValue(double.PositiveInfinity);
			else if (value == "-∞")
				return new DoubleReferenceValue(double.NegativeInfinity);
			else
				throw new SerializationException("Could not parse value.", location);
		}

		public abstract void GetObjectData(ISerializer serializer);

		public abstract Type SerializationType { get; }

		public abstract object GetObjectData(ContextHandler handler);
	}
}
