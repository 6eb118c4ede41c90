using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Represents a canonical form of a clock constraint.
    /// </summary>
    public sealed class ClockConstraint
    {
        /// <summary>
        /// Gets the guard that accompanies the clock constraint.
        /// </summary>
        public Expression ClockFreeConstraint { get; }

        /// <summary>
        /// Gets the clock constraints that this clock constraint represents, in which
        /// the order of the clocks represent the order of the constraints as given in
        /// disjunctive normal form.
        /// </summary>
        public ConvexClockConstraint[] ClockConstraints { get; }

        /// <summary>
        /// Constructs a new clock constraint.
        /// </summary>
        /// <param name="clockFreeConstraint">The guard that accompanies the clock constraint.</param>
        /// <param name="clockConstraints">The clock constraints of this clock constraint.</param>
        public ClockConstraint(Expression clockFreeConstraint, ConvexClockConstraint[] clockConstraints)
        {
            if (clockFreeConstraint == null)
            {
                throw new ArgumentNullException(nameof(clockFreeConstraint));
            }

            if (clockConstraints == null)
            {
                throw new ArgumentNullException(nameof(clockConstraints));
            }

            this.ClockFreeConstraint = clockFreeConstraint;
            this.ClockConstraints = clockConstraints;
        }

        /// <summary>
        /// Gets the expression represented by this clock constraint.
        /// </summary>
        /// <returns>
        /// The expression represented by this clock constraint.
        /// </returns>
        public Expression ToExpression()
        {
            var clockConstraints = NormalForms.ImplodeDNF(this.ClockConstraints.Select(ccc => ccc.ToExpression()), this.ClockFreeConstraint.Location);

            if (!BooleanValue.False.Equals(this.ClockFreeConstraint))
            {
                return new BooleanOr(this.ClockFreeConstraint, clockConstraints);
            }

            return clockConstraints;
        }

        /// <summary>
        /// Parses an expression to a clock constraint.
        /// </summary>
        /// <param name="element">Expression to be parsed.</param>
        /// <param name="treatContinuousVariablesLikeClocks">Treat continuous variables the same way as clock variables.</param>
        /// <returns>
        /// A clock constraint equivalent to the constraint given by
        /// <paramref name="element" />, or <c>null</c> if
        /// <paramref name="element" /> cannot be parsed as a clock constraint.
        /// </returns>
        public static ClockConstraint Parse(Expression element, bool treatContinuousVariablesLikeClocks = false)
        {
            var expClassToCheck = ExpressionClasses.ContainsClockVariable;
            if (treatContinuousVariablesLikeClocks)
            {
                expClassToCheck |= ExpressionClasses.ContainsContinuousVariable;
            }

            // The expression is split into disjuncts. Clock-free disjuncts are merged into one
            // accompanying constraint, and each disjunct that involves clocks must parse as a
            // convex constraint.
            var dnfClauses = NormalForms.ToDNFClauses(element, expClassToCheck);
            var clockConstraints = dnfClauses.Where(exp => (exp.ExpressionClass & expClassToCheck) != 0).ToList();
            var clockFreeConstraint = NormalForms.ImplodeDNF(dnfClauses.Where(exp => (exp.ExpressionClass & expClassToCheck) == 0), element.Location).Optimize();

            // Confirm that the constraint is not trivially true.
            if (BooleanValue.True.Equals(clockFreeConstraint))
            {
                return new ClockConstraint(clockFreeConstraint, new ConvexClockConstraint[0]);
            }

            var convexConstraints = new List<ConvexClockConstraint>();
            foreach (var clockConstraint in clockConstraints)
            {
                var convexConstraint = ConvexClockConstraint.Parse(clockConstraint, treatContinuousVariablesLikeClocks);
                if (convexConstraint == null)
                {
                    return null;
                }

                // A convex part whose clock-free conjunct is False is unsatisfiable, so it adds
                // nothing to the disjunction and is left out.
                if (!BooleanValue.False.Equals(convexConstraint.ClockFreeConstraint))
                {
                    convexConstraints.Add(convexConstraint);
                }
            }

            return new ClockConstraint(clockFreeConstraint, convexConstraints.ToArray());
        }

        /// <summary>
        /// Gets a value that indicates if this is a closed clock constraint.
        /// A closed clock constraint is a constraint in which only ==, geq and
        /// leq constraints on clocks occur.
        /// </summary>
        public bool IsClosed
        {
            get
            {
                // On a clock constraint with no convex parts, All returns true, so such a
                // constraint counts as closed, diagonal-free and integer.
                return this.ClockConstraints.All(ccc => ccc.IsClosed);
            }
        }

        /// <summary>
        /// Gets a value that indicates if this is a diagonal-free clock
        /// constraint. A diagonal-free clock constraint is a constraint in
        /// which no diagonal constraints occur.
        /// </summary>
        public bool IsDiagonalFree
        {
            get
            {
                return this.ClockConstraints.All(ccc => ccc.IsDiagonalFree);
            }
        }

        /// <summary>
        /// Gets a value that indicates if all values are integer-valued.
        /// </summary>
        public bool IsInteger
        {
            get
            {
                return this.ClockConstraints.All(ccc => ccc.IsInteger);
            }
        }
    }
}
