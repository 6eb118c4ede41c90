using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Represents a canonical form of a convex clock constraint.
    /// </summary>
    public sealed class
ConvexClockConstraint
    {
        /// <summary>
        /// Gets the guard that accompanies the clock constraint.
        /// </summary>
        public Expression ClockFreeConstraint { get; }

        /// <summary>
        /// Gets the clock constraints that this convex clock constraint represents.
        /// </summary>
        public AtomicClockConstraint[] ClockConstraints { get; }

        /// <summary>
        /// Constructs a new convex clock constraint.
        /// </summary>
        /// <param name="clockFreeConstraint">The guard that accompanies the convex clock constraint.</param>
        /// <param name="clockConstraints">The clock constraints of this convex clock constraint.</param>
        public ConvexClockConstraint(Expression clockFreeConstraint, AtomicClockConstraint[] clockConstraints)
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
            // The atomic constraints are joined by conjunction, and the clock-free part is then
            // joined to that conjunction by a further conjunction.
            var clockConstraints = NormalForms.ImplodeCNF(this.ClockConstraints.Select(acc => acc.ToExpression()), this.ClockFreeConstraint.Location);
            if (!BooleanValue.True.Equals(this.ClockFreeConstraint))
            {
                return new BooleanAnd(this.ClockFreeConstraint, clockConstraints);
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
        internal static ConvexClockConstraint Parse(Expression element, bool treatContinuousVariablesLikeClocks)
        {
            // Here the clock-free part is the conjunction of the clauses that contain no clock
            // variable.
            var cnfClauses = NormalForms.ToCNFClauses(element, ExpressionClasses.None);
            var expClassToCheck = ExpressionClasses.ContainsClockVariable;
            if (treatContinuousVariablesLikeClocks)
            {
                expClassToCheck |= ExpressionClasses.ContainsContinuousVariable;
            }

            var clockConstraints = cnfClauses.Where(exp => (exp.ExpressionClass & expClassToCheck) != 0).ToList();
            var clockFreeConstraint = NormalForms.ImplodeCNF(cnfClauses.Where(exp => (exp.ExpressionClass & expClassToCheck) == 0), element.Location).Optimize();

            // Confirm that the constraint is really a false constraint.
            if (BooleanValue.False.Equals(clockFreeConstraint))
            {
                return new ConvexClockConstraint(clockFreeConstraint, new AtomicClockConstraint[0]);
            }

            var atomicConstraints = new List<AtomicClockConstraint>();
            foreach (var clockConstraint in clockConstraints)
            {
                // A single clause that is not atomic makes the whole convex parse fail.
                var atomicConstraint = AtomicClockConstraint.Parse(clockConstraint, treatContinuousVariablesLikeClocks);
                if (atomicConstraint == null)
                {
                    return null;
                }

                atomicConstraints.Add(atomicConstraint);
            }

            return new ConvexClockConstraint(clockFreeConstraint, atomicConstraints.ToArray());
        }

        /// <summary>
        /// Gets a value that indicates if this is a closed convex clock constraint.
        /// A closed clock constraint is a constraint in which only ==, geq and
        /// leq constraints on clocks occur.
        /// </summary>
        public bool IsClosed
        {
            get
            {
                return this.ClockConstraints.All(acc => acc.IsClosed);
            }
        }

        /// <summary>
        /// Gets a value that indicates if this is a diagonal-free convex clock
        /// constraint. A diagonal-free convex clock constraint is a constraint
        /// in which no diagonal constraints occur.
        /// </summary>
        public bool IsDiagonalFree
        {
            get
            {
                return this.ClockConstraints.All(acc => !acc.IsDiagonal);
            }
        }

        /// <summary>
        /// Gets a value that indicates if all values are integer-valued.
        /// </summary>
        public bool IsInteger
        {
            get
            {
                return this.ClockConstraints.All(acc => acc.IsInteger);
            }
        }
    }
}
