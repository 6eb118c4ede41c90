using System;
using System.Numerics;
using Pelrifen.Serialization;

namespace Pelrifen.QComp
{
	/// <summary>
	/// A <see cref="ReferenceValue"/> that contains an integer value.
	/// </summary>
	public sealed class IntegerReferenceValue : ReferenceValue
	{
		/// <summary>
		/// Gets the value.
		/// </summary>
		public BigInteger Value { get; }

		/// <summary>
		/// Constructs a new instance of the <see cref="IntegerReferenceValue"/> class.
		/// </summary>
		/// <param name="value">The value</param>
		public IntegerReferenceValue(BigInteger value)
		{
			Value = value;
		}

		public override void GetObjectData(ISerializer serializer)
		{
			throw new InvalidOperationException();
		}

		/// <summary>
		/// BigInteger keeps integers of any size exact. The value is written as a plain value
		/// through the ContextHandler overload, not through ISerializer.
		/// </summary>
		public override Type SerializationType => typeof(BigInteger);

		public override object GetObjectData(ContextHandler handler)
		{
			return Value;
		}
	}
}
