using System;
using System.IO;

namespace Pelrifen.Exploration.Compiled
{
	/// <summary>
	/// A nullable data type that serialises to a single byte.
	/// </summary>
	/// <typeparam name="T">The nullable type.</typeparam>
	public struct MutableNullable<T> : IEquatable<MutableNullable<T>>, IBinarySerializable
		where T : struct
	{
		/// <summary>
		/// Does the nullable type contain a value?
		/// </summary>
		public bool HasValue;

		/// <summary>
		/// The value stored inside the nullable type.
		/// </summary>
		public T Value;

		/// <summary>
		/// Initialises the nullable data type.
		/// </summary>
		/// <param name="value">The value to store.</param>
		public MutableNullable(T value)
		{
			this.HasValue = true;
			this.Value = value;
		}

		/// <summary>
		/// Initialises the nullable data type.
		/// </summary>
		/// <param name="reader">The reader to deserialise from.</param>
		public MutableNullable(BinaryReader reader)
		{
			this.HasValue = reader.ReadByte() != 0;
			// Only a nonzero flag byte is followed by a serialised value. When the flag is zero,
			// nothing more is read and Value is reset to default(T).
			this.Value = this.HasValue ? (T)BinarySerializable.Deserialize(reader, typeof(T)) : default(T);
		}

		/// <summary>
		/// Computes the combined hash code of both fields.
		/// </summary>
		/// <returns>The combined hash code.</returns>
		public override int GetHashCode()
		{
			// Every empty instance hashes to 0 whatever Value holds. This keeps hashing consistent
			// with Equals, which ignores Value when HasValue is false.
			if (!this.HasValue)
				return 0;

			int hash = 24765;
			// unchecked lets the multiplication wrap around instead of throwing in a checked
			// build.
			unchecked { hash = hash + 486187739 * this.Value.GetHashCode(); }
			return hash;
		}

		/// <summary>
		/// Compares the instance to another object.
		/// </summary>
		/// <param name="obj">The other object.</param>
		/// <returns>Whether the other object is equal to the current instance.</returns>
		public override bool Equals(object obj)
		{
			return obj is MutableNullable<T> && Equals((MutableNullable<T>)obj);
		}

		/// <summary>
		/// Compares the instance to another nullable.
		/// </summary>
		/// <param name="other">The other alement.</param>
		/// <returns>Whether the other object is equal to the current instance.</returns>
		public bool Equals(MutableNullable<T> other)
		{
			// Two empty instances are equal even when their Value fields differ.
			return this.HasValue == other.HasValue && (!this.HasValue || this.Value.Equals(other.Value));
		}

		/// <summary>
		/// Serialises the object's state to a base stream.
		/// </summary>
		/// <param name="writer">The writer to serialise to.</param>
		public void Serialize(BinaryWriter writer)
		{
			// Layout is one flag byte (1 or 0), followed by the value only when the flag is 1.
			if (this.HasValue)
			{
				writer.Write((byte)1);
				BinarySerializable.Serialize(writer, this.Value);
			}
			else
				writer.Write((byte)0);
		}

		/// <summary>
		/// Deserialises the object's state from a base stream.
		/// </summary>
		/// <param name="reader">The reader to deserialise from.</param>
		public void Deserialize(BinaryReader reader)
		{
			this.HasValue = reader.ReadByte() != 0;
			// Unlike the reader constructor, a zero flag leaves Value holding whatever it held
			// before.
			if (this.HasValue)
				this.Value = (T)BinarySerializable.Deserialize(reader, typeof(T));
		}
	}
}
