using System;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// A numeric type cast to int that extracts the integer part of a number (round towards zero).
    /// </summary>
    public sealed class IntegerCast : UnaryOperator
    {
        #region Constructors
        /// <summary>
        /// Creates a new integer cast expression.
        /// </summary>
        /// <param name="exp">The expression to cast.</param>
        /// <param name="location">The textual location of this element.</param>
        public IntegerCast(Expression exp, ILocation location = null) : base(exp, location)
        {
        }
        #endregion

        #region Operator Strings
        // This property returns the operator string for the JANI model format.
        // See the JANI specification for details.
        protected override string JaniOperator
        {
            get
            {
                // "trc" (truncate) matches the rounding toward zero in the class summary: 2.7
                // gives 2 and -2.7 gives -2.
                return "trc";
            }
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
                // The result is always int, whatever the operand's numeric type.
                return IntegerType.Instance;
            }
        }
        #endregion

        #region String Representation
        /// <summary>
        /// Gets a string representation of this object.
        /// </summary>
        public override string ToString()
        {
            return "(int)";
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
            var success = base.IsValid(eh);
            bool types_ok = true;

            // The operand type is checked only after the base check succeeded, so no type error is
            // added to an operand that is already invalid.
            if ( success && !this.expression.Type.IsNumeric )
            {
                eh(string.Empty, "Type error: expected numeric type, found \"" + this.expression.Type.ToString() + "\".", Severity.Error, this.expression.Location);
                types_ok = false;
            }

            return success & types_ok;
        }
        #endregion

        #region Comparisons and Hash Code
        /// <summary>
        /// Gets a hash code for this object.
        /// </summary>
        /// <returns>A hash code for this object.</returns>
        public override int GetHashCode()
        {
            // The seed keeps this node apart from other unary operators over the same operand.
            return this.GetHashCode(131504530);
        }

        /// <summary>
        /// Determines equality to a specified expression.
        /// </summary>
        /// <param name="element">Any expression.</param>
        /// <returns><c>true</c> if this expression is the same as the specified expression; otherwise, <c>false</c>.</returns>
        public override bool Equals(Expression element)
        {
            // Another node type becomes null through the as cast and is handled by the base
            // Equals.
            return this.Equals(element as IntegerCast);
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
