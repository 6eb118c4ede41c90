using System;
using Pelrifen.Serialization;

namespace Pelrifen.QComp
{
	/// <summary>
	///   A property of a benchmark.
	/// </summary>
	public sealed class Property : ISerializable
	{
		/// <summary>
		///   Gets the short name of the property.
		/// </summary>
		public string Name { get; }

		/// <summary>
		///   Gets the type of the property.
		/// </summary>
		public string Type { get; }

		/// <summary>
		///   Gets a description of the property.
		/// </summary>
		public string Description { get; }

		/// <summary>
		///   Initializes a new instance of the <see cref="Property" /> class.
		/// </summary>
		/// <param name="deserializer">The deserializer that should be used to deserialize the object.</param>
		/// <param name="location">The location of the object that is currently being deserialized.</param>
		public Property(IDeserializer deserializer, Location location)
		{
			// The name must be non-empty because ReferenceResult looks properties up by name; type
			// and description may be empty strings.
			Name = deserializer.GetNonEmptyString("name");
			Type = deserializer.GetNonNullString("type");
			Description = deserializer.GetNonNullString("description");
		}

		/// <summary>
		///   Writes the data of the object to the <paramref name="serializer" />.
		/// </summary>
		/// <param name="serializer">The serializer the data is written to.</param>
		public void GetObjectData(ISerializer serializer)
		{
			// Writes the same three keys the constructor reads, so a saved property loads back
			// unchanged.
			serializer.AddValue("name", Name);
			serializer.AddValue("type", Type);
			serializer.AddValue("description", Description);
		}

		/// <summary>
		///   Gets the a <see cref="System.Type" /> instance that represents the type used when serializing the object.
		/// </summary>
		public System.Type SerializationType => null;

		/// <summary>
		///   Gets the data that must be serialized for the object.
		/// </summary>
		/// <param name="handler">The handler that provides context when getting the data.</param>
		/// <returns>
		///   The data that must be serialized for the object.
		/// </returns>
		public object GetObjectData(ContextHandler handler)
		{
			// Properties are always written as objects through the ISerializer overload, since
			// SerializationType is null; this overload is never meant to be reached.
			throw new InvalidOperationException();
		}

		/// <summary>
		///   Gets the abbreviated form of the property's type.
		/// </summary>
		public string ShortType
			=> Type switch
			{
				"prob-reach" => "P",
				"prob-reach-step-bounded" => "Pb",
				"prob-reach-time-bounded" => "Pb",
				"prob-reach-reward-bounded" => "Pb",
				"exp-steps" => "E",
				"exp-steps-step-bounded" => "Eb",
				"exp-steps-time-bounded" => "Eb",
				"exp-steps-reward-bounded" => "Eb",
				"exp-time" => "E",
				"exp-time-step-bounded" => "Eb",
				"exp-time-time-bounded" => "Eb",
				"exp-time-reward-bounded" => "Eb",
				"exp-reward" => "E",
				"exp-reward-step-bounded" => "Eb",
				"exp-reward-time-bounded" => "Eb",
				"exp-reward-reward-bounded" => "Eb",
				"exp-reward-step-instant" => "Ei",
				"exp-reward-time-instant" => "Ei",
				"exp-reward-reward-instant" => "Ei",
				"steady-state-prob" => "S",
				"steady-state-reward" => "S",
				_ => Type
			};
	}
}
