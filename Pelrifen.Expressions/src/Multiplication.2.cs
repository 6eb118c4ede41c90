using System;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// A multiplication exression.
    /// </summary>
    public sealed class Multiplication : NumericBinaryOperator
    {
        #region Construcstors
        /// <summary>
        /// Creates a new multiplication operation.
        /// </summary>
        /// <param name="left">The left expression.</param>
        /// <param name="right">The right expression.</param>
        /// <param name="location">The textual location of this element.</param>
        public Multiplication(Expression left, Expression right, ILocation location = null) : base(left, right, location)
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
                return "*";
            }
        }
        #endregion

        #region Flags
        /// <summary>
        /// Gets whether this operation is commutative (œa,bœ. op(a,b) = op(b,a)).
        /// </summary>
        public override bool IsCommutative
        {
            get
            {
                // Being commutative allows the operands to be reordered.
                return true;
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
            // Type checking is left to the shared numeric rule; the result type is not overridden
            // here.
            return this.IsValidNumeric(eh);
        }
        #endregion

        #region Comparisons and Hash Code
        /// <summary>
        /// Gets a hash code for this object.
        /// </summary>
        /// <returns>A hash code for this object.</returns>
        public override int GetHashCode()
        {
            // The seed keeps this node apart from other binary operators over the same operands.
            return this.GetHashCode(537608598);
        }

        /// <summary>
        /// Determines equality to a specified expression.
        /// </summary>
        /// <param name="element">Any expression.</param>
        /// <returns><c>true</c> if this expression is the same as the specified expression; otherwise, <c>false</c>.</returns>
        public override bool Equals(Expression element)
        {
            return this.Equals(element as Multiplication);
        }
        #endregion

        #region Accessors
        /// <summary>
        /// Gets a string representation of this object.
        /// </summary>
        /// <returns>A string representation of this object.</returns>
        public override string ToString()
        {
            return "*";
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
