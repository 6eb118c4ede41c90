using System;
using Pelrifen.Serialization;

namespace Pelrifen.QComp
{
	/// <summary>
	/// Describes a benchmark property.
	/// </summary>
	public sealed class Property : ISerializable
	{
		/// <summary>
		/// Gets the property name.
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// Gets the property type.
		/// </summary>
		public string Type { get; }

		/// <summary>
		/// Gets the property description.
		/// </summary>
		public string Description { get; }

		/// <summary>
		/// Constructs a new instance of the <see cref="Property"/> class.
		/// </summary>
		/// <param name="deserializer">The deserializer.</param>
		/// <param name="location">The location of the deserialized object.</param>
		public Property(IDeserializer deserializer, Location location)
		{
			// The name must not be empty. The type and description must only be non-null.
			Name = deserializer.GetNonEmptyString("name");
			// The type may be any string. ShortType maps known ones, for example
			// "exp-time-reward-bounded" to "Eb", and shows unknown ones unchanged.
			Type = deserializer.GetNonNullString("type");
			Description = deserializer.GetNonNullString("description");
		}

		public void GetObjectData(ISerializer serializer)
		{
			serializer.AddValue("name", Name);
			serializer.AddValue("type", Type);
			serializer.AddValue("description", Description);
		}

		public Type SerializationType => null;

		public object GetObjectData(ContextHandler handler)
		{
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Gets the shortened version of the type (aligned with the markdown table).
		/// </summary>
		public string ShortType => Type switch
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
			_ => Type,
		};
	}
}
