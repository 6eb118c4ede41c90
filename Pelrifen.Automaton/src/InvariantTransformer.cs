/*
 * Rewrites clock comparisons in an expression according to whether they sit under an even or an
 * odd number of boolean negations. Under even polarity a strict < becomes <=. Under odd polarity a
 * >= becomes >. A != under even polarity or an == under odd polarity raises an error. The polarity
 * is held in one instance flag, which Traverse toggles around each negation. TransformDeadline
 * sets the flag and wraps the deadline in a negation before dispatching. Comparisons without
 * clocks, and those with clocks on both sides, are returned unchanged.
 */
using System;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
    [Obsolete]
    internal sealed class InvariantTransformer
        : ExpressionTransformer
    {
        /// <summary>
        /// Transforms the given comparison expression.
        /// </summary>
        /// <param name="element">A comparison expression.</param>
        /// <returns>The transformed expression.</returns>
        protected override Expression Transform(Comparison element)
        {
            // The bitwise test requires every bit of VariableClock to be set in the side's
            // expression class.
            if ((element.Left.ExpressionClass & ExpressionClass.VariableClock) == ExpressionClass.VariableClock)
            {
                if ((element.Right.ExpressionClass & ExpressionClass.VariableClock) == ExpressionClass.VariableClock)
                {
                    return TransformDiagonal(element);
                }
                else
                {
                    return TransformSimpleClockConstraint(element);
                }
            }
            else if ((element.Right.ExpressionClass & ExpressionClass.VariableClock) == ExpressionClass.VariableClock)
            {
                // Only the right side is a clock here, so the comparison is flipped and passed on
                // to the same rules as the clock-on-left case.
                return TransformSimpleClockConstraint(element.Flip());
            }
            else
            {
                return element;
            }
        }

        public Expression TransformDeadline(Expression deadline)
        {
            lock (lockObj)
            {
                // The previous flag value is restored in finally, so an exception or a nested call
                // leaves the polarity as it was.
                bool oldValue = evenNumberOfNegations;
                evenNumberOfNegations = true;

                try
                {
                    // The deadline is wrapped in a negation, so it is seen under odd polarity. For
                    // example, x >= 5 becomes !(x > 5), while x < 5 stays !(x < 5).
                    return DoTransform(new BooleanNot(deadline, deadline.Location)).Optimize();
                }
                finally
                {
                    evenNumberOfNegations = oldValue;
                }
            }
        }

        /// <summary>
        /// Traverses the given boolean not expression.
        /// </summary>
        /// <param name="element">A boolean not expression.</param>
        /// <returns>The transformed expression.</returns>
        protected override Expression Traverse(BooleanNot element)
        {
            bool hasChanged = false;

            // The flag is toggled only while the operand is traversed and then toggled back, so
            // sibling subexpressions still see the outer polarity.
            evenNumberOfNegations = !evenNumberOfNegations;
            Expression result = DispatchTraverse(element.Expression, ref hasChanged);
            evenNumberOfNegations = !evenNumberOfNegations;

            // A new negation node is built only when the operand changed; either way the node
            // still goes through DispatchTransform.
            return DispatchTransform(hasChanged ? new BooleanNot(result, element.Location) : element);
        }

        private Expression TransformSimpleClockConstraint(Comparison element)
        {
            // Example: under even polarity, x < c is returned as x <= c with the same operands and
            // location.
            if (evenNumberOfNegations && element is LessThan)
            {
                return new LessThanOrEqual(element.Left, element.Right, element.Location);
            }
            else if (!evenNumberOfNegations && element is GreaterThanOrEqual)
            {
                return new GreaterThan(element.Left, element.Right, element.Location);
            }
            else if ((evenNumberOfNegations && element is NotEqual) || (!evenNumberOfNegations && element is Equal))
            {
                // Under these polarities the comparison cannot be expressed by a single relaxed
                // bound, so it is reported with the comparison's location.
                throw new ErrorException(string.Empty, "Inequality comparisons in clock constraints are not supported.", element.Location);
            }
            else
            {
                return element;
            }
        }

        private Expression TransformDiagonal(Comparison element)
        {
            return element;
        }

        /// <summary>
        /// Defaults to false, so a traversal not started through TransformDeadline treats the top
        /// level as lying under an odd number of negations.
        /// </summary>
        private bool evenNumberOfNegations;

        private readonly object lockObj = new object();
    }
}
