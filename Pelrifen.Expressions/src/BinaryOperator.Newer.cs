/*
 * Base classes for operators with two operand expressions. BinaryOperator holds the operands and
 * serializes them under "left" and "right", with the subclass's JaniOperator as "op". It rebuilds
 * them from serialized data through a caller-supplied constructor and supplies positional hash and
 * equality helpers. NumericBinaryOperator derives an integer or real result type and offers a
 * numeric operand check, while BooleanBinaryOperator fixes the type to bool and checks both
 * operands for bool. Concrete operators supply the operator symbol, commutativity, a hash seed and
 * visitor dispatch.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public abstract class BinaryOperator : Expression
    {
        protected readonly Expression left, right;

        public sealed override IEnumerable<Expression> Children
        {
            get
            {
                yield return this.left;
                yield return this.right;
            }
        }

        protected abstract string JaniOperator { get; }

        public abstract bool IsCommutative { get; }

		/// <summary>
		/// When no location is given, the operator's location is the merge of its operands'
		/// locations.
		/// </summary>
		protected BinaryOperator(Expression left, Expression right, ILocation? location)
			: base(location ?? left.Location.Merge(right.Location))
        {
            if (left == null)
            {
                throw new ArgumentNullException(nameof(left));
            }

            if (right == null)
            {
                throw new ArgumentNullException(nameof(right));
            }

            this.left = left;
            this.right = right;
        }

        public override void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("op", this.JaniOperator);
            serializer.AddValue("left", this.left);
            serializer.AddValue("right", this.right);
        }

        /// <summary>
        /// Reads "left" completely (present, readable, non-null) before "right", so the first
        /// failing check is the one reported. The n argument is appended to the article in
        /// messages: n "n" gives "An ..." and an empty n gives "A ...". The constructor delegate
        /// builds the concrete operator from the two operands and the object's location.
        /// </summary>
        internal static Expression Deserialize(IDeserializer deserializer, Location location, Func<Expression, Expression, ILocation, Expression> constructor, string n, string name)
        {
            var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part")!;
            var documentLocation = new SerializationLocation(documentPart, location);

            if (!deserializer.HasValue("left"))
            {
                throw new ErrorException(string.Empty, $"A{n} {name} must have a \"left\" attribute.", documentLocation);
            }

            if (!deserializer.TryGetValue<Expression>("left", out var l))
            {
                throw new ErrorException(string.Empty, $"Error reading the \"left\" attribute of a{n} {name}.", new SerializationLocation(documentPart, location.PushOnPath("left")));
            }

            if (l == null)
            {
                throw new ErrorException(string.Empty, $"The \"left\" attribute of a{n} {name} must not be null.", new SerializationLocation(documentPart, location.PushOnPath("left")));
            }

            if (!deserializer.HasValue("right"))
            {
                throw new ErrorException(string.Empty, $"A{n} {name} must have a \"right\" attribute.", documentLocation);
            }

            if (!deserializer.TryGetValue<Expression>("right", out var r))
            {
                throw new ErrorException(string.Empty, $"Error reading the \"right\" attribute of a{n} {name}.", new SerializationLocation(documentPart, location.PushOnPath("right")));
            }

            if (r == null)
            {
                throw new ErrorException(string.Empty, $"The \"right\" attribute of a{n} {name} must not be null.", new SerializationLocation(documentPart, location.PushOnPath("right")));
            }

            return constructor(l, r, documentLocation);
        }

        /// <summary>
        /// Mixes a subclass-specific seed with the left and then the right operand hash. Swapping
        /// the operands therefore usually changes the hash, matching Equals, which compares
        /// operands by position even for commutative operators.
        /// </summary>
        protected int GetHashCode(int result)
        {
            result = (result * 31) + this.left.GetHashCode();
            result = (result * 31) + this.right.GetHashCode();
            return result;
        }

        /// <summary>
        /// A null argument, as produced when a subclass's type test fails, yields false.
        /// </summary>
        protected bool Equals(BinaryOperator? other)
        {
            return other != null && this.left.Equals(other.left) && this.right.Equals(other.right);
        }

        public Expression Left => this.left;

        public Expression Right => this.right;
    }

    public abstract class NumericBinaryOperator : BinaryOperator
    {
		protected NumericBinaryOperator(Expression left, Expression right, ILocation? location)
			: base(left, right, location)
		{
            // Rejects a null location after the base constructor has run, so numeric operators
            // need an explicit location.
            _ = location ?? throw new ArgumentNullException(nameof(location));
		}

		public override ValueSymbolType Type
        {
            get
            {
				// The result is integer only when both operand types are assignable to integer.
				// Any other combination, for example an integer and a real operand, gives real.
				return IntegerType.Instance.IsAssignableFrom(this.left.Type) && IntegerType.Instance.IsAssignableFrom(this.right.Type) ? IntegerType.Instance : RealType.Instance;
			}
        }

        /// <summary>
        /// Not an override of IsValid; it checks operands only where a derived class calls it. Each
        /// non-numeric operand is reported separately at its own location, and only when the base
        /// check passed.
        /// </summary>
        protected bool IsValidNumeric(ComponentErrorHandler eh)
        {
            var isValid1 = base.IsValid(eh);
            var isValid2 = true;

			if (isValid1)
			{
				if (!this.left.Type.IsNumeric)
				{
					eh(string.Empty, "Type error: expected numeric type, found \"" + this.left.Type.ToString() + "\".", Severity.Fatal, this.left.Location);
					isValid2 = false;
				}

				if (!this.right.Type.IsNumeric)
				{
					eh(string.Empty, "Type error: expected numeric type, found \"" + this.right.Type.ToString() + "\".", Severity.Fatal, this.right.Location);
					isValid2 = false;
				}
			}

			return isValid1 && isValid2;
		}
    }

    public abstract class BooleanBinaryOperator : BinaryOperator
    {
		protected BooleanBinaryOperator(Expression left, Expression right, ILocation? location)
			: base(left, right, location)
		{
			// As in NumericBinaryOperator, a null location is rejected.
			_ = location ?? throw new ArgumentNullException(nameof(location));
		}

		public override ValueSymbolType Type
        {
            get { return BooleanType.Instance; }
        }

		/// <summary>
		/// Both operands must be assignable to bool. Each failure is reported at that operand's
		/// location, and both are checked so that two errors can be raised, but only after the base
		/// check passed.
		/// </summary>
		public override bool IsValid(ComponentErrorHandler eh)
		{
			var isValid1 = base.IsValid(eh);
			var isValid2 = true;

			if (isValid1)
			{
				if (!BooleanType.Instance.IsAssignableFrom(this.left.Type))
				{
					eh(string.Empty, "Type error: expected \"bool\", found \"" + this.left.Type.ToString() + "\".", Severity.Fatal, this.left.Location);
					isValid2 = false;
				}

				if (!BooleanType.Instance.IsAssignableFrom(this.right.Type))
				{
					eh(string.Empty, "Type error: expected \"bool\", found \"" + this.right.Type.ToString() + "\".", Severity.Fatal, this.right.Location);
					isValid2 = false;
				}
			}

			return isValid1 && isValid2;
		}
    }
}
