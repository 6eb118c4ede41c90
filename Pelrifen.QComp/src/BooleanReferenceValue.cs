using System;
using Pelrifen.Serialization;

namespace Pelrifen.QComp
{
	/// <summary>
	/// A <see cref="ReferenceValue"/> that contains an Boolean value.
	/// </summary>
	public sealed class BooleanReferenceValue : ReferenceValue
	{
		/// <summary>
		/// Gets the value.
		/// </summary>
		public bool Value { get; }

		/// <summary>
		/// Constructs a new instance of the <see cref="BooleanReferenceValue"/> class.
		/// </summary>
		/// <param name="value">The value</param>
		public BooleanReferenceValue(bool value)
		{
			this.Value = value;
		}

		public override void GetObjectData(ISerializer serializer)
		{
			throw new InvalidOperationException();
		}

		/// <summary>
		/// This is written as a plain bool through the ContextHandler overload. The ISerializer
		/// overload is not supported.
		/// </summary>
		public override Type SerializationType => typeof(bool);

		public override object GetObjectData(ContextHandler handler)
		{
			return this.Value;
		}
	}
}
