using System;
using System.Numerics;
using Pelrifen.Serialization;

namespace Pelrifen.QComp
{
	/// <summary>
	///   Represents a reference property value.
	/// </summary>
	/// <remarks>
	///   Reference values may have one of multiple subtypes. This class stands for all of them.
	/// </remarks>
	public abstract class ReferenceValue : ISerializable
	{
		/// <summary>
		///   Writes the data of the object to the <paramref name="serializer" />.
		/// </summary>
		/// <param name="serializer">The serializer the data is written to.</param>
		public abstract void GetObjectData(ISerializer serializer);

		/// <summary>
		///   Gets a <see cref="Type" /> instance that represents the type used when serializing the object.
		/// </summary>
		public abstract Type? SerializationType { get; }

		/// <summary>
		///   Gets the data that must be serialized for the object.
		/// </summary>
		/// <param name="handler">The handler that provides context when getting the data.</param>
		/// <returns>
		///   The data that must be serialized for the object.
		/// </returns>
		public abstract object? GetObjectData(ContextHandler handler);

		/// <summary>
		///   Deserializes a <see cref="ReferenceValue" /> instance.
		/// </summary>
		/// <param name="deserializer">The deserializer that should be used to deserialize the object.</param>
		/// <param name="location">The location of the object that is currently being deserialized.</param>
		/// <returns>The instance of <see cref="ReferenceValue" /> that was deserialized.</returns>
		public static ReferenceValue Deserialize(IDeserializer deserializer, Location location)
		{
			// Object-shaped values are told apart by their keys: either "num" or "den" selects a
			// fraction, checked before the interval keys, so an object carrying both kinds loads
			// as a fraction.
			if (deserializer.HasValue("num") || deserializer.HasValue("den"))
				return new RationalReferenceValue(deserializer, location);

			if (deserializer.HasValue("lower") || deserializer.HasValue("upper"))
				return new IntervalReferenceValue(deserializer, location);

			// An object with none of the four keys cannot be any object-shaped subtype.
			throw new SerializationException("Invalid reference result value.", location);
		}

		/// <summary>
		///   Deserializes a <see cref="ReferenceValue" /> instance.
		/// </summary>
		/// <param name="value">The value that was deserialized.</param>
		/// <param name="handler">The handler that provides context when deserializing the object.</param>
		/// <param name="location">The location of the object that is currently being deserialized.</param>
		/// <returns>The instance of <see cref="ReferenceValue" /> that was deserialized.</returns>
		public static ReferenceValue Deserialize(bool value, ContextHandler handler, Location location)
		{
			return new BooleanReferenceValue(value);
		}

		/// <summary>
		///   Deserializes a <see cref="ReferenceValue" /> instance.
		/// </summary>
		/// <param name="value">The value that was deserialized.</param>
		/// <param name="handler">The handler that provides context when deserializing the object.</param>
		/// <param name="location">The location of the object that is currently being deserialized.</param>
		/// <returns>The instance of <see cref="ReferenceValue" /> that was deserialized.</returns>
		public static ReferenceValue Deserialize(BigInteger value, ContextHandler handler, Location location)
		{
			return new IntegerReferenceValue(value);
		}

		/// <summary>
		///   Deserializes a <see cref="ReferenceValue" /> instance.
		/// </summary>
		/// <param name="value">The value that was deserialized.</param>
		/// <param name="handler">The handler that provides context when deserializing the object.</param>
		/// <param name="location">The location of the object that is currently being deserialized.</param>
		/// <returns>The instance of <see cref="ReferenceValue" /> that was deserialized.</returns>
		public static ReferenceValue Deserialize(double value, ContextHandler handler, Location location)
		{
			return new DoubleReferenceValue(value);
		}

		/// <summary>
		///   Deserializes a <see cref="ReferenceValue" /> instance.
		/// </summary>
		/// <param name="value">The value that was deserialized.</param>
		/// <param name="handler">The handler that provides context when deserializing the object.</param>
		/// <param name="location">The location of the object that is currently being deserialized.</param>
		/// <returns>The instance of <see cref="ReferenceValue" /> that was deserialized.</returns>
		public static ReferenceValue Deserialize(string value, ContextHandler handler, Location location)
		{
			// Infinite results are stored as strings, because a JSON-style number cannot hold
			// infinity; "∞" and "+∞" both mean positive infinity.
			if (value == "∞" || value == "+∞")
				return new DoubleReferenceValue(double.PositiveInfinity);

			if (value == "-∞")
				return new DoubleReferenceValue(double.NegativeInfinity);

			// Any other string, including a decimal written as text, is rejected rather than
			// parsed.
			throw new SerializationException("Could not parse value.", location);
		}
	}

	/// <summary>
	///   Represents a boolean reference value.
	/// </summary>
	public sealed class BooleanReferenceValue : ReferenceValue
	{
		/// <summary>
		///   Gets the value of the reference.
		/// </summary>
		public bool Value { get; }

		/// <summary>
		///   Initializes a new instance of the <see cref="BooleanReferenceValue" /> class.
		/// </summary>
		/// <param name="value">The value of the reference.</param>
		public BooleanReferenceValue(bool value)
		{
			Value = value;
		}

		/// <summary>
		///   Writes the data of the object to the <paramref name="serializer" />.
		/// </summary>
		/// <param name="serializer">The serializer the data is written to.</param>
		public override void GetObjectData(ISerializer serializer)
		{
			// Boolean values are written as a bare scalar through the ContextHandler overload
			// selected by SerializationType, never as an object.
			throw new InvalidOperationException();
		}

		/// <summary>
		///   Gets the a <see cref="Type" /> instance that represents the type used when serializing the object.
		/// </summary>
		public override Type SerializationType => typeof(bool);

		/// <summary>
		///   Gets the data that must be serialized for the object.
		/// </summary>
		/// <param name="handler">The handler that provides context when getting the data.</param>
		/// <returns>
		///   The data that must be serialized for the object.
		/// </returns>
		public override object GetObjectData(ContextHandler handler)
		{
			// Returned boxed so the serializer writes it as a plain boolean.
			return Value;
		}
	}

	/// <summary>
	///   Represents an integer reference value.
	/// </summary>
	public sealed class IntegerReferenceValue : ReferenceValue
	{
		/// <summary>
		///   Gets the value of the reference.
		/// </summary>
		public BigInteger Value { get; }

		/// <summary>
		///   Initializes a new instance of the <see cref="IntegerReferenceValue" /> class.
		/// </summary>
		/// <param name="value">The value of the reference.</param>
		public IntegerReferenceValue(BigInteger value)
		{
			Value = value;
		}

		/// <summary>
		///   Writes the data of the object to the <paramref name="serializer" />.
		/// </summary>
		/// <param name="serializer">The serializer the data is written to.</param>
		public override void GetObjectData(ISerializer serializer)
		{
			// Integer values are written as a bare scalar via SerializationType, never as an
			// object.
			throw new InvalidOperationException();
		}

		/// <summary>
		///   Gets the a <see cref="Type" /> instance that represents the type used when serializing the object.
		/// </summary>
		public override Type SerializationType => typeof(BigInteger);

		/// <summary>
		///   Gets the data that must be serialized for the object.
		/// </summary>
		/// <param name="handler">The handler that provides context when getting the data.</param>
		/// <returns>
		///   The data that must be serialized for the object.
		/// </returns>
		public override object GetObjectData(ContextHandler handler)
		{
			// Kept as BigInteger so results beyond the range of long are written exactly.
			return Value;
		}
	}

	/// <summary>
	///   Represents a floating-point reference value.
	/// </summary>
	public sealed class DoubleReferenceValue : ReferenceValue
	{
		/// <summary>
		///   Gets the value of the reference.
		/// </summary>
		public double Value { get; }

		/// <summary>
		///   Initializes a new instance of the <see cref="DoubleReferenceValue" /> class.
		/// </summary>
		/// <param name="value">The value of the reference.</param>
		public DoubleReferenceValue(double value)
		{
			Value = value;
		}

		/// <summary>
		///   Writes the data of the object to the <paramref name="serializer" />.
		/// </summary>
		/// <param name="serializer">The serializer the data is written to.</param>
		public override void GetObjectData(ISerializer serializer)
		{
			// Floating-point values are written as a bare scalar via SerializationType, never as
			// an object.
			throw new InvalidOperationException();
		}

		/// <summary>
		///   Gets the a <see cref="Type" /> instance that represents the type used when serializing the object.
		/// </summary>
		public override Type SerializationType => !double.IsInfinity(Value) ? typeof(double) : typeof(string);

		/// <summary>
		///   Gets the data that must be serialized for the object.
		/// </summary>
		/// <param name="handler">The handler that provides context when getting the data.</param>
		/// <returns>
		///   The data that must be serialized for the object.
		/// </returns>
		public override object GetObjectData(ContextHandler handler)
		{
			// Infinities are written as the same strings the string Deserialize overload accepts,
			// so they load back as DoubleReferenceValue; this must agree with SerializationType
			// reporting string for infinite values.
			if (double.IsPositiveInfinity(Value))
				return "∞";
			if (double.IsNegativeInfinity(Value))
				return "-∞";

			// NaN is not special-cased and is returned as a double.
			return Value;
		}
	}

	/// <summary>
	///   Represents a rational reference value.
	/// </summary>
	public sealed class RationalReferenceValue : ReferenceValue
	{
		/// <summary>
		///   Gets the approximate value of the result.
		/// </summary>
		public double ApproximateValue { get; }

		/// <summary>
		///   Gets the numerator of the result's rational value.
		/// </summary>
		public BigInteger Numerator { get; }

		/// <summary>
		///   Gets the denominator of the result's rational value.
		/// </summary>
		public BigInteger Denominator { get; }

		/// <summary>
		///   Initializes a new instance of the <see cref="RationalReferenceValue" /> class.
		/// </summary>
		/// <param name="deserializer">The deserializer that should be used to deserialize the object.</param>
		/// <param name="location">The location of the object that is currently being deserialized.</param>
		public RationalReferenceValue(IDeserializer deserializer, Location location)
		{
			// Both parts are required; Deserialize picks this type if either key is present, so a
			// missing one fails here.
			Numerator = deserializer.GetBigInteger("num");
			Denominator = deserializer.GetBigInteger("den");

			// An explicit approximation takes precedence; otherwise it is computed, e.g. num 1,
			// den 3 gives about 0.3333. A den of 0 yields infinity or NaN rather than an
			// exception, and very large parts may convert to infinity before dividing.
			if (deserializer.HasValue("approx"))
				ApproximateValue = deserializer.GetDouble("approx");
			else
				ApproximateValue = (double)Numerator / (double)Denominator;
		}

		/// <summary>
		///   Writes the data of the object to the <paramref name="serializer" />.
		/// </summary>
		/// <param name="serializer">The serializer the data is written to.</param>
		public override void GetObjectData(ISerializer serializer)
		{
			// The approximation is always written, even when it was computed, so a reloaded value
			// keeps the same double.
			serializer.AddValue("approx", ApproximateValue);
			serializer.AddValue("num", Numerator);
			serializer.AddValue("den", Denominator);
		}

		/// <summary>
		///   Gets the a <see cref="Type" /> instance that represents the type used when serializing the object.
		/// </summary>
		public override Type? SerializationType => null;

		/// <summary>
		///   Gets the data that must be serialized for the object.
		/// </summary>
		/// <param name="handler">The handler that provides context when getting the data.</param>
		/// <returns>
		///   The data that must be serialized for the object.
		/// </returns>
		public override object? GetObjectData(ContextHandler handler)
		{
			// Fractions have no scalar form; they are always written as objects through the
			// ISerializer overload.
			throw new InvalidOperationException();
		}
	}

	/// <summary>
	///   Represents a floating-point interval reference value.
	/// </summary>
	public sealed class IntervalReferenceValue : ReferenceValue
	{
		/// <summary>
		///   Gets the lower bound of the reference value.
		/// </summary>
		public double? LowerBound { get; }

		/// <summary>
		///   Gets the upper bound of the reference value.
		/// </summary>
		public double? UpperBound { get; }

		/// <summary>
		///   Initializes a new instance of the <see cref="IntervalReferenceValue" /> class.
		/// </summary>
		/// <param name="lowerBound">The lower bound of the value.</param>
		/// <param name="upperBound">The upper bound of the value.</param>
		public IntervalReferenceValue(double? lowerBound, double? upperBound)
		{
			// At least one bound is required; a missing bound leaves that side of the interval
			// open.
			if (lowerBound == null && upperBound == null)
				throw new ArgumentException(
					"An interval reference result must have a lower bound or an upper bound.");

			// Equal bounds are allowed, giving a single-point interval.
			if (lowerBound.HasValue && upperBound.HasValue && lowerBound.Value > upperBound.Value)
				throw new ArgumentException(
					"The lower bound of an interval reference result must be less than or equal to its upper bound.");

			LowerBound = lowerBound;
			UpperBound = upperBound;
		}

		/// <summary>
		///   Initializes a new instance of the <see cref="IntervalReferenceValue" /> class.
		/// </summary>
		/// <param name="deserializer">The deserializer that should be used to deserialize the object.</param>
		/// <param name="location">The location of the object that is currently being deserialized.</param>
		public IntervalReferenceValue(IDeserializer deserializer, Location location)
		{
			// Only the bounds present in the input are set; an absent key leaves that bound null.
			if (deserializer.HasValue("lower"))
				LowerBound = deserializer.GetDouble("lower");

			if (deserializer.HasValue("upper"))
				UpperBound = deserializer.GetDouble("upper");

			// Unlike the other constructor, loaded bounds are not checked for order, so a lower
			// bound above the upper bound is accepted here.
			if (LowerBound == null && UpperBound == null)
				throw new SerializationException(
					"An interval reference result must have a lower bound or an upper bound.", location);
		}

		/// <summary>
		///   Writes the data of the object to the <paramref name="serializer" />.
		/// </summary>
		/// <param name="serializer">The serializer the data is written to.</param>
		public override void GetObjectData(ISerializer serializer)
		{
			// A null bound is omitted rather than written as null, matching how the constructor
			// treats an absent key.
			if (LowerBound != null)
				serializer.AddValue("lower", LowerBound.Value);

			if (UpperBound != null)
				serializer.AddValue("upper", UpperBound.Value);
		}

		/// <summary>
		///   Gets the a <see cref="Type" /> instance that represents the type used when serializing the object.
		/// </summary>
		public override Type? SerializationType => null;

		/// <summary>
		///   Gets the data that must be serialized for the object.
		/// </summary>
		/// <param name="handler">The handler that provides context when getting the data.</param>
		/// <returns>
		///   The data that must be serialized for the object.
		/// </returns>
		public override object? GetObjectData(ContextHandler handler)
		{
			// Intervals have no scalar form; they are always written as objects through the
			// ISerializer overload.
			throw new InvalidOperationException();
		}
	}
}
