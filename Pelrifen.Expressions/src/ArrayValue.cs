/*
 * Models an array literal whose elements are arbitrary expressions, with serialization under the
 * tag "av", type inference, validation and structural equality. The element array is kept as
 * passed in and is exposed directly through Children, RValueChildren and Elements. Type and
 * IsValid run the same pairwise fold over element types. Type wraps the fold's result in an
 * ArrayType, while IsValid reports the element at which the fold finds no common type. As an
 * LValue it has no root variable and no prefix, and its safe equality and hashing reuse the
 * ordinary ones.
 */
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
	/// <summary>
	/// Represents an array value.
	/// </summary>
	public sealed class ArrayValue : LValue
	{
		/// <summary>
		/// Element expressions in source order. The constructor rejects a null array but does not
		/// look at its entries; Deserialize additionally rejects null entries.
		/// </summary>
		private readonly Expression[] elements;

		/// <summary>
		/// Initializes a new instance of the <see cref="ArrayValue"/> class with the given elements expressions.
		/// </summary>
		/// <param name="elements">A list of expressions each one corresponding to an array element.</param>
		/// <param name="location">The location at which this instance was defined, if any.</param>
		public ArrayValue(Expression[] elements, ILocation location)
			: base(location)
		{
			if (elements == null)
				throw new System.ArgumentNullException("elements");
			this.elements = elements;
		}
		
		/// <inheritdoc />
		public override void GetObjectData(ISerializer serializer)
		{
			// Writes the operator tag and the element array, the two values Deserialize reads
			// back.
			serializer.AddValue("op", "av");
			serializer.AddValue("elements", elements);
		}

		/// <summary>
		/// Reads an array value from serialized data. The "elements" attribute must be present,
		/// readable as an expression array, non-null and free of null entries, checked in that
		/// order. A missing attribute is reported at the object's location, and the other three
		/// failures point at the path extended with "elements".
		/// </summary>
		internal static ArrayValue Deserialize(IDeserializer deserializer, Location location)
		{
			var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
			var sourceLocation = new SerializationLocation(documentPart, location);

			if (!deserializer.HasValue("elements"))
				throw new ErrorException(string.Empty, "An array value must have an \"elements\" attribute.", sourceLocation);
			if (!deserializer.TryGetValue<Expression[]>("elements", out var elements))
				throw new ErrorException(string.Empty, "Error reading the \"elements\" attribute of an array value.", new SerializationLocation(documentPart, location.PushOnPath("elements")));
			if (elements == null)
				throw new ErrorException(string.Empty, "The \"elements\" attribute of an array value must not be null.", new SerializationLocation(documentPart, location.PushOnPath("elements")));
			if (elements.Any(ae => ae == null))
				throw new ErrorException(string.Empty, "The \"elements\" attribute of an array value must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("elements")));
			
			return new ArrayValue(elements, sourceLocation);
		}
		
		/// <inheritdoc/>
		public override IEnumerable<Expression> Children
		{
			get { return elements; }
		}
		
		/// <inheritdoc/>
		public override VariableSymbol RootVariable
		{
			get { return null; }
		}

		/// <inheritdoc/>
		public override IEnumerable<Expression> RValueChildren
		{
			get { return elements; }
		}
		
		/// <inheritdoc />
		public override ValueSymbolType Type
		{
			get
			{
				// Folds the element types left to right, starting from the first element, so at
				// least one element is required. Each step keeps the current type when the next
				// element's type is the same or assignable to it, and widens to the next type when
				// the current one is assignable to that. For types T and U where
				// U.IsAssignableFrom(T), the elements [T, U, T] give T, then U, then U, so the
				// result is an array of U.
				var type = elements[0].Type;
				for (var i = 1; i < elements.Length; i++)
					type = type == elements[i].Type || type.IsAssignableFrom(elements[i].Type)
						? type
						: elements[i].Type.IsAssignableFrom(type)
							? elements[i].Type
							: null;
				return new ArrayType(type, Location);
			}
		}
		
		/// <inheritdoc />
		public override bool IsValid(ComponentErrorHandler eh)
		{
			var baseValid = base.IsValid(eh);
			var valid = true;

			// An empty array is an error by itself, and the type fold is then skipped.
			if (elements.Length == 0)
			{
				eh(string.Empty, "An array value must have at least one element.", Severity.Error, Location);
				valid = false;
			}
			else if (baseValid)
			{
				// Same fold as in Type, but it stops at the first element whose type fits neither
				// way and reports that element's location, so at most one such error is emitted.
				// It runs only for a non-empty array whose base check passed.
				var type = elements[0].Type;
				for (var i = 1; i < elements.Length; i++)
				{
					type = type == elements[i].Type || type.IsAssignableFrom(elements[i].Type)
						? type
						: elements[i].Type.IsAssignableFrom(type)
							? elements[i].Type
							: null;
					if (type == null)
					{
						eh(string.Empty, "Could not determine a common type for the elements of an array value.", Severity.Error, elements[i].Location);
						valid = false;
						break;
					}
				}
			}

			return baseValid && valid;
		}
		
		/// <inheritdoc/>
		public override int GetHashCode()
		{
			// Mixes a fixed seed with each element's hash in order, so permuted elements usually
			// hash differently, matching the order-sensitive comparison in Equals. An empty array
			// hashes to the seed.
			int result = unchecked((int)0x2BA2A434);
			foreach (var element in elements)
				result = result * 31 + element.GetHashCode();
			return result;
		}
		
		/// <inheritdoc/>
		public override bool Equals(Expression element)
		{
			if (ReferenceEquals(this, element))
				return true;
			
			// A non-array expression gives null from the cast and compares unequal. Otherwise the
			// elements are compared pairwise in order, and locations are not compared.
			var oe = element as ArrayValue;
			return oe != null && elements.SequenceEqual(oe.elements);
		}

		/// <summary>
		/// Gets a list of expressions each one corresponding to an array element.
		/// </summary>
		public Expression[] Elements
		{
			get { return elements; }
		}
		
		/// <inheritdoc/>
		public override string ToString()
		{
			// Returns a fixed operator symbol, not the element contents.
			return "[,,]";
		}

		/// <inheritdoc/>
		public override bool SafeEquals(LValue element)
		{
			return Equals(element);
		}

		/// <inheritdoc/>
		protected override int GetSafeHashCodeValue()
		{
			return GetHashCode();
		}

		/// <inheritdoc/>
		public override LValue Prefix
		{
			get { return null; }
		}

		/// <inheritdoc/>
		protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
		{
			return computation.Compute(this, state);
		}
		
		/// <inheritdoc/>
		protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
		{
			return transformer.Traverse(this);
		}
		
		/// <inheritdoc/>
		protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
		{
			return transformer.Transform(this);
		}
	}
}
