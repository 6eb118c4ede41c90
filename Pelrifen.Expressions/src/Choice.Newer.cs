/*
 * Models a conditional expression with a condition and two branches, serialized under the tag
 * "ite" with "if", "then" and "else" attributes. Deserialize reads the three attributes in that
 * order and builds the node at the object's location. The result type is the most general type of
 * the two branches. IsValid reports when no such type exists, and also when the condition is not
 * bool; in the first case the Type getter throws. Equality and hashing are structural over the
 * three children in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
	/// <summary>
	/// A conditional expression.
	/// </summary>
	public sealed class Choice : Expression
	{
		/// <summary>
		/// Condition, then-branch and else-branch expressions. All three are checked for null on
		/// construction.
		/// </summary>
		private readonly Expression condition;
		private readonly Expression consequence;
		private readonly Expression alternative;

		/// <summary>
		/// Creates a new <see cref="Choice"/> instance.
		/// </summary>
		/// <param name="condition">The boolean condition of the conditional expression.</param>
		/// <param name="consequence">The consequence of the conditional expression.</param>
		/// <param name="alternative">The alternative of the conditional expression.</param>
		/// <param name="location">The location of the element in the source file.</param>
		public Choice(Expression condition, Expression consequence, Expression alternative, ILocation? location = null)
			: base(location ?? condition.Location.Merge(consequence.Location).Merge(alternative.Location))
		{
			// Without an explicit location, the base call has already merged the condition,
			// consequence and alternative locations.
			if (condition == null)
			{
				throw new ArgumentNullException(nameof(condition));
			}

			if (consequence == null)
			{
				throw new ArgumentNullException(nameof(consequence));
			}

			if (alternative == null)
			{
				throw new ArgumentNullException(nameof(alternative));
			}

			this.condition = condition;
			this.consequence = consequence;
			this.alternative = alternative;
		}

		/// <inheritdoc />
		public override void GetObjectData(ISerializer serializer)
		{
			// Writes the operator tag and the three children under the names that Deserialize
			// reads back.
			serializer.AddValue("op", "ite");
			serializer.AddValue("if", this.condition);
			serializer.AddValue("then", this.consequence);
			serializer.AddValue("else", this.alternative);
		}

		/// <summary>
		/// Attempts to deserializes a conditional expression.
		/// </summary>
		/// <param name="deserializer">A <see cref="IDeserializer"/> object from which the data about the operator is read.</param>
		/// <param name="location">The location from which deserialized data are read.</param>
		/// <returns>The deserialized expression.</returns>
		/// <exception cref="ErrorException">If the data is invalid.</exception>
		internal static Choice Deserialize(IDeserializer deserializer, Location location)
		{
			// Checks each attribute fully before the next, in the order if, then, else. A missing
			// attribute is reported at the object's location, while unreadable or null values are
			// reported at the path extended with the attribute name.
			var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part")!;
			var documentLocation = new SerializationLocation(documentPart, location);

			if (!deserializer.HasValue("if"))
			{
				throw new ErrorException(string.Empty, "A conditional must have an \"if\" attribute.", documentLocation);
			}

			if (!deserializer.TryGetValue<Expression>("if", out var c))
			{
				throw new ErrorException(string.Empty, "Error reading the \"if\" attribute of a conditional.", new SerializationLocation(documentPart, location.PushOnPath("if")));
			}

			if (c == null)
			{
				throw new ErrorException(string.Empty, "The \"if\" attribute of a conditional must not be null.", new SerializationLocation(documentPart, location.PushOnPath("if")));
			}

			if (!deserializer.HasValue("then"))
			{
				throw new ErrorException(string.Empty, "A conditional must have a \"then\" attribute.", documentLocation);
			}

			if (!deserializer.TryGetValue<Expression>("then", out var t))
			{
				throw new ErrorException(string.Empty, "Error reading the \"then\" attribute of a conditional.", new SerializationLocation(documentPart, location.PushOnPath("then")));
			}

			if (t == null)
			{
				throw new ErrorException(string.Empty, "The \"then\" attribute of a conditional must not be null.", new SerializationLocation(documentPart, location.PushOnPath("then")));
			}

			if (!deserializer.HasValue("else"))
			{
				throw new ErrorException(string.Empty, "A conditional must have an \"else\" attribute.", documentLocation);
			}

			if (!deserializer.TryGetValue<Expression>("else", out var e))
			{
				throw new ErrorException(string.Empty, "Error reading the \"else\" attribute of a conditional.", new SerializationLocation(documentPart, location.PushOnPath("else")));
			}

			if (e == null)
			{
				throw new ErrorException(string.Empty, "The \"else\" attribute of a conditional must not be null.", new SerializationLocation(documentPart, location.PushOnPath("else")));
			}

			return new Choice(c, t, e, documentLocation);
		}

		/// <inheritdoc />
		public override IEnumerable<Expression> Children
		{
			get
			{
				// Children come in the order condition, consequence, alternative.
				yield return this.condition;
				yield return this.consequence;
				yield return this.alternative;
			}
		}

		/// <inheritdoc />
		public override ValueSymbolType Type => ValueSymbolType.GetMostGeneralType([this.consequence.Type, this.alternative.Type]) ?? throw new InvalidOperationException();

		/// <inheritdoc />
		public override bool IsValid(ComponentErrorHandler eh)
		{
			var isValid1 = base.IsValid(eh);
			var isValid2 = true;

			// Type checks run only after the base check passed. Both checks are evaluated, so a
			// bad condition and incompatible branches are reported together.
			if (isValid1)
			{
				// The condition must be assignable to bool, and a failure is reported at the
				// condition's location.
				if (!BooleanType.Instance.IsAssignableFrom(this.condition.Type))
				{
					eh(string.Empty, "Type error: expected \"bool\", found \"" + this.condition.Type.ToString() + "\".", Severity.Fatal, this.condition.Location);
					isValid2 = false;
				}

				// The branches need a most general type. Without one, the error spans both branch
				// locations, and reading Type would throw InvalidOperationException.
				if (ValueSymbolType.GetMostGeneralType([this.consequence.Type, this.alternative.Type]) == null)
				{
					eh(string.Empty, "Incompatible types \"" + this.consequence.Type.ToString() + "\" and \"" + this.alternative.Type.ToString() + "\".", Severity.Fatal, this.consequence.Location.Merge(this.alternative.Location));
					isValid2 = false;
				}
			}

			return isValid1 && isValid2;
		}

		/// <inheritdoc />
		public override int GetHashCode()
		{
			// With child hashes c, t and e this computes ((seed + c) * 31 + t) * 31 + e, so the
			// order of the children matters.
			return (((((-646331612 + this.condition.GetHashCode()) * 31) + this.consequence.GetHashCode()) * 31) + this.alternative.GetHashCode());
		}

		/// <inheritdoc />
		public override bool Equals(Expression element)
		{
			// The same reference is equal at once. Otherwise a Choice must match child by child,
			// and locations are not compared.
			if (this == element)
			{
				return true;
			}

			return element is Choice element2
				&& this.condition.Equals(element2.condition)
				&& this.consequence.Equals(element2.consequence)
				&& this.alternative.Equals(element2.alternative);
		}

		/// <summary>
		/// Gets the condition of the conditional expression.
		/// </summary>
		public Expression Condition => this.condition;

		/// <summary>
		/// Gets the consequence of the conditional expression.
		/// </summary>
		public Expression Consequence => this.consequence;

		/// <summary>
		/// Gets the alternative of the conditional expression.
		/// </summary>
		public Expression Alternative => this.alternative;

		/// <inheritdoc />
		public override string ToString()
		{
			// Returns a fixed operator symbol, not the children.
			return "?:";
		}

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
