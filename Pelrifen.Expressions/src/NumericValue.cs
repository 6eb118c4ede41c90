using System;
using System.Globalization;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// A numeric value expression (rational number).
    /// </summary>
    public sealed class NumericValue : Expression
    {
        #region Fields
        /// <summary>
        /// Zero and One below use a placeholder location, so the constants must not be used where a
        /// real source location is needed.
        /// </summary>
        private readonly Rational value;

        /// <summary>
        /// Gets the value 0.
        /// </summary>
        public static readonly NumericValue Zero = new NumericValue(Rational.Zero, DummyLocation.Instance);

        /// <summary>
        /// Gets the value 1.
        /// </summary>
        public static readonly NumericValue One = new NumericValue(Rational.One, DummyLocation.Instance);

        /// <summary>
        /// Gets the value -1.
        /// </summary>
        public static readonly NumericValue MinusOne = new NumericValue((Rational)(-1), DummyLocation.Instance);
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new constant value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="location">The textual location of this element.</param>
        public NumericValue(Rational value, ILocation location) : base(location)
        {
            this.value = value;
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Gets the data type to be used for serialization.
        /// </summary>
        public override System.Type SerializationType
        {
            get
            {
                // Precise integers are written as decimal and imprecise values as double. A
                // precise fraction returns null and is written by GetObjectData(ISerializer) as a
                // division.
                if ( this.value.IsPrecise )
                    return this.value.IsInteger ? typeof(decimal) : null;
                else
                    return typeof(double);
            }
        }

        /// <summary>
        /// Resolves an element to its data to be serialized or returns the element itself if no conversion is needed.
        /// Returns <c>null</c> to indicate that the element will serialize itself.
        /// </summary>
        /// <param name="handler">The context handler of the serializer.</param>
        /// <returns>The object to receive the serialization. <c>null</c> to indicate that the element will serialize itself.</returns>
        public override object GetObjectData(ContextHandler handler)
        {
            if ( this.value.IsPrecise )
            {
                if ( !this.value.IsInteger )
                    throw new InvalidOperationException(); // Impossible case. SerializationType returns null here.
            }

            // For an integer the denominator is 1, so the decimal division gives the integer
            // exactly, for example 5/1 is 5. The casts need the numerator and denominator to fit
            // in decimal.
            if ( !this.value.IsPrecise )
                return this.value.Value;
            else
                return (decimal)this.value.Numerator / (decimal)this.value.Denominator;
        }

        /// <summary>
        /// Reads data from a serializer a prepares serialization of an object.
        /// </summary>
        /// <param name="serializer">The serializer that receives the object data.</param>
        public override void GetObjectData(ISerializer serializer)
        {
            // This path is only valid for precise fractions; the other cases are covered by the
            // handler overload above.
            if ( !this.value.IsPrecise || this.value.IsInteger )
                throw new InvalidOperationException();

            // Example: 3/4 is written as the division node 3 / 4 of two integer constants. Both
            // keep this location.
            var replacement = new Division(new NumericValue((Rational)this.value.Numerator, this.Location), new NumericValue((Rational)this.value.Denominator, this.Location), this.Location);
            replacement.GetObjectData(serializer);
        }
        #endregion

        #region Type
        /// <summary>
        /// Gets the type of this expression.
        /// </summary>
        public override ValueSymbolType Type
        {
            get
            {
                // A value is typed int only when it is integral; 2/1 is int and 1/2 is real.
                return this.value.IsInteger ? IntegerType.Instance : RealType.Instance;
            }
        }
        #endregion

        #region Validation
        /// <summary>
        /// Validates this element.
        /// </summary>
        /// <param name="eh">A component error handler that collects errors during validation.</param>
        /// <returns><c>true</c> if this element is valid; otherwise, <c>false</c>.</returns>
        public override bool IsValid(ComponentErrorHandler eh)
        {
            // A constant has no children and no type rules, so it is always valid.
            return true;
        }
        #endregion

        #region Comparisons and Hash Code
        /// <summary>
        /// Gets a hash code for this object.
        /// </summary>
        /// <returns>A hash code for this object.</returns>
        public override int GetHashCode()
        {
            return 276764559 + this.value.GetHashCode();
        }

        /// <summary>
        /// Determines equality to a specified expression.
        /// </summary>
        /// <param name="element">Any expression.</param>
        /// <returns><c>true</c> if this expression is the same as the specified expression; otherwise, <c>false</c>.</returns>
        public override bool Equals(Expression element)
        {
            if ( (object)element == this )
                return true;

            // Values are compared with the == of Rational; locations are ignored.
            return (element is NumericValue cst) && cst.value == this.value;
        }
        #endregion

        #region Accessors
        /// <summary>
        /// Gets the numeric value.
        /// </summary>
        public Rational Value
        {
            get
            {
                return this.value;
            }
        }

        /// <summary>
        /// Gets a string representation of this object.
        /// </summary>
        /// <returns>A string representation of this object.</returns>
        public override string ToString()
        {
            // Integers are printed as the invariant-culture numerator, with no separators or
            // fraction.
            if ( this.value.IsInteger )
                return this.value.Numerator.ToString(NumberFormatInfo.InvariantInfo);
            else
                return this.value.ToString();
        }
        #endregion

        #region Expression Computation/Visiting
        /// <summary>
        /// Accepts the expression computation with no expression transformation.
        /// </summary>
        /// <typeparam name="TState">The state type of the expression computation.</typeparam>
        /// <typeparam name="TResult">The result type of the expression computation.</typeparam>
        /// <param name="computation">The expression computation.</param>
        /// <param name="state">An arbitrary value that is passed on to all node computation operations.</param>
        /// <returns>The computation result at the root of the expression.</returns>
        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
        {
            return computation.Compute(this, state);
        }

        /// <summary>
        /// Accepts an expression transformer for a bottom-up transformation of the expression.
        /// </summary>
        /// <param name="transformer">The expression transformer.</param>
        /// <returns>The transformed expression.</returns>
        protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        /// <summary>
        /// Accepts an expression transformer for a naive but fast transformation of this expression.
        /// </summary>
        /// <param name="transformer">The expression transformer.</param>
        /// <returns>The transformed expression.</returns>
        protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
        {
            return transformer.Transform(this);
        }
        #endregion
    }
}
