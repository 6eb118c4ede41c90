/*
 * Models an l-value that names one element of an array l-value, chosen by an index expression.
 * GetObjectData writes the node with the "aa" tag and its "exp" and "index" attributes, and
 * Deserialize reads the same keys back. IsValid checks that the array side has an array type and
 * the index an integer type, and Type relies on the first of these checks. SafeEquals and
 * GetSafeHashCodeValue give a looser equality that compares array prefixes and tells elements
 * apart only when both indices are integer literals.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
	/// <summary>
	/// Represents an access to an element of an array.
	/// </summary>
	public sealed class ArrayAccess : LValue
	{
		/// <summary>
		/// The l-value being indexed. It is also returned as Prefix and supplies RootVariable.
		/// </summary>
		private readonly LValue array;
		private readonly Expression indexer;

		/// <summary>
		/// Initializes a new instance of the <see cref="ArrayAccess"/> class with the given parameters.
		/// </summary>
		/// <param name="array">The l-value of type array of this instance.</param>
		/// <param name="indexer">The index expression.</param>
		/// <param name="location">The location at which this instance was defined, if any.</param>
		public ArrayAccess(LValue array, Expression indexer, ILocation location = null)
			: base(location ?? array.Location.Merge(indexer.Location))
		{
			if (array == null)
				throw new System.ArgumentNullException("array");
			if (indexer == null)
				throw new System.ArgumentNullException("indexer");

			this.array = array;
			this.indexer = indexer;
		}
		
		/// <inheritdoc />
		public override void GetObjectData(ISerializer serializer)
		{
			// The "op" tag marks the node kind, and the "exp" and "index" keys must match those
			// that Deserialize reads.
			serializer.AddValue("op", "aa");
			serializer.AddValue("exp", array);
			serializer.AddValue("index", indexer);
		}
		
		internal static ArrayAccess Deserialize(IDeserializer deserializer, Location location)
		{
			var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
			var sourceLocation = new SerializationLocation(documentPart, location);

			// Each attribute goes through presence, read, non-null and kind checks. A missing
			// attribute is reported at the access itself; the other errors are reported at the
			// attribute's own pushed path.
			if (!deserializer.HasValue("exp"))
				throw new ErrorException(string.Empty, "An array access must have an \"exp\" attribute.", sourceLocation);
			if (!deserializer.TryGetValue<Expression>("exp", out var arrayExpression))
				throw new ErrorException(string.Empty, "Error reading the \"exp\" attribute of an array access.", new SerializationLocation(documentPart, location.PushOnPath("exp")));
			if (arrayExpression == null)
				throw new ErrorException(string.Empty, "The \"exp\" attribute of an array access must not be null.", new SerializationLocation(documentPart, location.PushOnPath("exp")));
			// The field is typed LValue, so an "exp" that reads as any other expression, such as a
			// numeric literal, is rejected here.
			if (!(arrayExpression is LValue array))
				throw new ErrorException(string.Empty, "Invalid value for the \"exp\" attribute of an array access.", new SerializationLocation(documentPart, location.PushOnPath("exp")));

			if (!deserializer.HasValue("index"))
				throw new ErrorException(string.Empty, "An array access must have a \"index\" attribute.", sourceLocation);
			if (!deserializer.TryGetValue<Expression>("index", out var indexer))
				throw new ErrorException(string.Empty, "Error reading the \"index\" attribute of an array access.", new SerializationLocation(documentPart, location.PushOnPath("index")));
			if (indexer == null)
				throw new ErrorException(string.Empty, "The \"index\" attribute of an array access must not be null.", new SerializationLocation(documentPart, location.PushOnPath("index")));
			
			// Passing sourceLocation keeps the constructor from merging the operand locations.
			return new ArrayAccess(array, indexer, sourceLocation);
		}
		
		/// <inheritdoc/>
		public override IEnumerable<Expression> Children
		{
			get
			{
				yield return array;
				yield return indexer;
			}
		}
		
		/// <inheritdoc/>
		public override VariableSymbol RootVariable
		{
			// For a nested access a[i][j], this reaches down through each array prefix to the
			// variable of a.
			get { return array.RootVariable; }
		}

		/// <inheritdoc/>
		public override IEnumerable<Expression> RValueChildren
		{
			get
			{
				// The index comes first, then whatever the array side reads. For (a[i])[j] the
				// sequence begins with j, then i.
				yield return indexer;
				foreach (var child in array.RValueChildren)
					yield return child;
			}
		}

		/// <inheritdoc />
		public override ValueSymbolType Type
		{
			// The cast throws if the array side's type is not an ArrayType, which is the case
			// IsValid reports as a type error.
			get { return ((ArrayType)array.Type).ElementType; }
		}

		/// <inheritdoc />
		public override bool IsValid(ComponentErrorHandler eh)
		{
			var baseValid = base.IsValid(eh);
			var valid = true;

			// The type checks run only when base validation passed. Both checks always run, so a
			// bad array type and a bad index are reported together.
			if (baseValid)
			{
				if (!(array.Type is ArrayType))
				{
					eh(string.Empty, "Type error: expected array type, found \"" + array.Type.ToString() + "\".", Severity.Error, array.Location);
					valid = false;
				}

				if (!IntegerType.Instance.IsAssignableFrom(indexer.Type))
				{
					eh(string.Empty, "Type error: expected \"int\", found \"" + indexer.Type.ToString() + "\".", Severity.Error, indexer.Location);
					valid = false;
				}
			}

			return baseValid && valid;
		}

		/// <inheritdoc/>
		public override int GetHashCode()
		{
			// Mixes the same two fields that Equals compares, using the multiplier 31, so equal
			// accesses hash alike.
			return (-0x9E6F2AF + array.GetHashCode()) * 31 + indexer.GetHashCode();
		}

		/// <inheritdoc/>
		public override bool Equals(Expression element)
		{
			if (ReferenceEquals(this, element))
				return true;
			
			var oe = element as ArrayAccess;
			return oe != null && array.Equals(oe.array) && indexer.Equals(oe.indexer);
		}

		/// <summary>
		/// Gets the l-value of type array of this instance.
		/// </summary>
		public LValue Array
		{
			get { return array; }
		}
		
		/// <summary>
		/// Gets the index expression of this instance.
		/// </summary>
		public Expression Indexer
		{
			get { return indexer; }
		}

		/// <inheritdoc />
		public override string ToString()
		{
			return "[]";
		}

		/// <inheritdoc/>
		public override bool SafeEquals(LValue element)
		{
			var related = element as ArrayAccess;
			if (related == null)
				return false;
			// When OverrideSafeEquality is set, the loose rule gives way to full structural
			// equality.
			if (OverrideSafeEquality)
				return Equals(related);
			if (!array.SafeEquals(related.array))
				return false;
			// Indices are compared only when both are integer literals. For example, a[2] and a[3]
			// differ, while a[2] and a[i], or a[i] and a[j], count as equal once the array
			// prefixes match.
			if (indexer is NumericValue indexNumber && indexNumber.Value.IsInteger
			    && related.indexer is NumericValue relatedIndexNumber && relatedIndexNumber.Value.IsInteger)
			{
				return indexNumber.Value == relatedIndexNumber.Value;
			}
			return true;
		}

		/// <inheritdoc/>
		protected override int GetSafeHashCodeValue()
		{
			// Leaves the index out, because SafeEquals can equate accesses with different indices,
			// such as a[2] and a[i], and these must share a hash.
			return 0x1F * array.GetSafeHashCode();
		}
		
		/// <inheritdoc/>
		public override LValue Prefix
		{
			get { return array; }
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
