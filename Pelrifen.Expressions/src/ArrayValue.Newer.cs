using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
	/// <summary>
	/// Represents an array value, which consists of a sequence of element expressions.
	/// </summary>
	public sealed class ArrayValue : LValue
	{
		/// <summary>
		/// Kept as passed in and handed out by Elements, not copied, so the array must not be
		/// changed after construction.
		/// </summary>
		private readonly Expression[] elements;

		/// <summary>
		/// Creates a new array value.
		/// </summary>
		/// <param name="elements">The elements of the array.</param>
		/// <param name="location">The location of the element in the source.</param>
		public ArrayValue(Expression[] elements, ILocation location)
			: base(location)
		{
			// Only the array itself is checked here. Null entries are rejected by Deserialize, not
			// by this constructor.
			if (elements == null)
			{
				throw new ArgumentNullException(nameof(elements));
			}

			this.elements = elements;
		}

		/// <inheritdoc />
		public override void GetObjectData(ISerializer serializer)
		{
			// Written as op "av" with the elements in order. Deserialize reads the same attribute
			// name back.
			serializer.AddValue("op", "av");
			serializer.AddValue("elements", this.elements);
		}

		/// <summary>
		/// Attempts to deserializes an array value.
		/// </summary>
		/// <param name="deserializer">A <see cref="IDeserializer"/> object from which the data about the operator is read.</param>
		/// <param name="location">The location from which deserialized data are read.</param>
		/// <returns>The deserialized expression.</returns>
		/// <exception cref="ErrorException">If the data is invalid.</exception>
		internal static ArrayValue Deserialize(IDeserializer deserializer, Location location)
		{
			var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part")!;
			var documentLocation = new SerializationLocation(documentPart, location);

			if (!deserializer.HasValue("elements"))
			{
				throw new ErrorException(string.Empty, "An array value must have an \"elements\" attribute.", documentLocation);
			}

			if (!deserializer.TryGetValue<Expression[]>("elements", out var elements))
			{
				throw new ErrorException(string.Empty, "Error reading the \"elements\" attribute of an array value.", new SerializationLocation(documentPart, location.PushOnPath("elements")));
			}

			if (elements == null)
			{
				throw new ErrorException(string.Empty, "The \"elements\" attribute of an array value must not be null.", new SerializationLocation(documentPart, location.PushOnPath("elements")));
			}

			// Checked here because the constructor accepts arrays that hold null.
			if (elements.Any(ae => ae == null))
			{
				throw new ErrorException(string.Empty, "The \"elements\" attribute of an array value must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("elements")));
			}

			return new ArrayValue(elements, documentLocation);
		}

		/// <inheritdoc />
		public override IEnumerable<Expression> Children => this.elements;

		/// <inheritdoc />
		public override VariableSymbol? RootVariable => null;

		/// <inheritdoc />
		public override IEnumerable<Expression> RValueChildren => this.elements;

		/// <inheritdoc />
		public override ValueSymbolType Type => new ArrayType(ValueSymbolType.GetMostGeneralType(this.elements.SelectArray(element => element.Type))!, this.Location);

		/// <inheritdoc />
		public override bool IsValid(ComponentErrorHandler eh)
		{
			var isValid1 = base.IsValid(eh);
			var isValid2 = true;

			// The empty check runs even when the children are invalid, so it is always reported.
			if (this.elements.Length == 0)
			{
				eh(string.Empty, "An array value must have at least one element.", Severity.Fatal, this.Location);
				isValid2 = false;
			}
			else if (isValid1)
			{
				// Type suppresses a null result of this same call, so Type should only be read
				// after this check has passed.
				if (ValueSymbolType.GetMostGeneralType(this.elements.SelectArray(element => element.Type)) == null)
				{
					eh(string.Empty, "Could not determine a common type for the elements of an array value.", Severity.Fatal, this.Location);
					isValid2 = false;
				}
			}

			return isValid1 && isValid2;
		}

		/// <inheritdoc />
		public override int GetHashCode()
		{
			// Order-sensitive: each element is folded in as result * 31 + hash, so [a, b] and [b,
			// a] usually hash differently. This matches the ordered comparison in Equals.
			var result = 732079156;

			foreach (var element in this.elements)
			{
				result = (result * 31) + element.GetHashCode();
			}

			return result;
		}

		/// <inheritdoc />
		public override bool Equals(Expression element)
		{
			if (this == element)
			{
				return true;
			}

			// Compares element by element, in order, and the lengths must match.
			return element is ArrayValue element2 && this.elements.SequenceEqual(element2.elements);
		}

		/// <summary>
		/// Gets the elements of the array.
		/// </summary>
		public Expression[] Elements => this.elements;

		/// <inheritdoc />
		public override string ToString()
		{
			return "[,,]";
		}

		/// <inheritdoc />
		public override bool SafeEquals(LValue element)
		{
			// Safe equality and safe hashing fall back to the structural ones.
			return this.Equals(element);
		}

		/// <inheritdoc />
		protected override int GetSafeHashCodeValue()
		{
			return this.GetHashCode();
		}

		/// <summary>
		/// Gets always <c>null</c>.
		/// </summary>
		public override LValue? Prefix => null;

		/// <inheritdoc />
		protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
		{
			return computation.Compute(this, state);
		}

		/// <inheritdoc />
		protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
		{
			return transformer.Traverse(this);
		}

		/// <inheritdoc />
		protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
		{
			return transformer.Transform(this);
		}
	}
}
