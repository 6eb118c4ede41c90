using System;
using System.Linq;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Represents an atomic clock constraint.
    /// </summary>
    public sealed class AtomicClockConstraint
    {
        /// <summary>
        /// Gets the clock-free constraint that accompanies this atomic clock constraint.
        /// </summary>
        public Expression ClockFreeConstraint { get; }

        /// <summary>
        /// Gets the first clock that is used in the clock constraint.
        /// </summary>
        public VariableReference ClockOne { get; }

        /// <summary>
        /// Gets the second clock that is used in the clock constraint.
        /// If the clock constraint is a clock value constraint, the
        /// second clock is <c>null</c>.
        /// If the clock constraint is a diagonal constraint, the second clock
        /// is not <c>null</c>.
        /// </summary>
        public VariableReference ClockTwo { get; }

        /// <summary>
        /// Gets the operator that is used in the clock constraint.
        /// </summary>
        public ComparisonOperator Operator { get; }

        /// <summary>
        /// Gets the expression (not containing any clocks) that the value
        /// or difference of the clocks is compared to in the clock constraint.
        /// </summary>
        public Expression Value { get; }

        /// <summary>
        /// Gets the location of this atomic clock constraint in source text.
        /// </summary>
        public ILocation Location { get; }

        /// <summary>
        /// Constructs a new atomic clock constraint.
        /// </summary>
        /// <param name="clockFreeConstraint">The clock-free constraint that accompanies this atomic clock constraint.</param>
        /// <param name="clockOne">The first clock of this atomic clock constraint.</param>
        /// <param name="clockTwo">The second clock of this atomic clock constraint, or <c>null</c> if the second clock does not exist.</param>
        /// <param name="op">The comparison operator in this atomic clock constraint.</param>
        /// <param name="value">The clock-free expression in this atomic clock constraint.</param>
        /// <param name="location">The location of this atomic clock constraint in source text.</param>
        public AtomicClockConstraint(Expression clockFreeConstraint, VariableReference clockOne, VariableReference clockTwo, ComparisonOperator op, Expression value, ILocation location)
        {
            if (clockFreeConstraint == null)
            {
                throw new ArgumentNullException(nameof(clockFreeConstraint));
            }

            if (clockOne == null)
            {
                throw new ArgumentNullException(nameof(clockOne));
            }

            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            if (location == null)
            {
                throw new ArgumentNullException(nameof(location));
            }

            this.ClockFreeConstraint = clockFreeConstraint;
            this.ClockOne = clockOne;
            this.ClockTwo = clockTwo;
            this.Operator = op;
            this.Value = value;
            this.Location = location;
        }

        /// <summary>
        /// Gets the expression represented by this clock constraint.
        /// </summary>
        /// <returns>
        /// The expression represented by this clock constraint.
        /// </returns>
        public Expression ToExpression()
        {
            Expression constraint;

            if (this.ClockTwo != null)
            {
                constraint = new Subtraction(this.ClockOne, this.ClockTwo, this.ClockOne.Location.Merge(this.ClockTwo.Location));
            }
            else
            {
                constraint = this.ClockOne;
            }

            var clockConstraint = Comparison.Create(constraint, this.Value, this.Operator, this.Location);

            // A False clock-free part is the identity of disjunction and is dropped. Otherwise the
            // result is clockFree || clock comparison.
            if (!BooleanValue.False.Equals(this.ClockFreeConstraint))
            {
                return new BooleanOr(this.ClockFreeConstraint, clockConstraint);
            }

            return clockConstraint;
        }

        /// <summary>
        /// Parses an expression to an atomic clock constraint.
        /// </summary>
        /// <param name="element">Expression to be parsed.</param>
        /// <param name="treatContinuousVariablesLikeClocks">Treat continuous variables the same way as clock variables.</param>
        /// <returns>
        /// An atomic clock constraint equivalent to the constraint given by
        /// <paramref name="element" />, or <c>null</c> if
        /// <paramref name="element" /> cannot be parsed as an atomic clock
        /// constraint.
        /// </returns>
        public static AtomicClockConstraint Parse(Comparison element, bool treatContinuousVariablesLikeClocks = false)
        {
            var expClassToCheck = ExpressionClasses.ContainsClockVariable;
            if (treatContinuousVariablesLikeClocks)
            {
                expClassToCheck |= ExpressionClasses.ContainsContinuousVariable;
            }

            // This public overload returns null quickly when the comparison mentions no clock (or
            // continuous) variable at all.
            if ((element.ExpressionClass & expClassToCheck) == 0)
            {
                return null;
            }

            return Parse((Expression)element, treatContinuousVariablesLikeClocks);
        }

        /// <summary>
        /// Parses an expression to an atomic clock constraint.
        /// </summary>
        /// <param name="element">Expression to be parsed.</param>
        /// <param name="treatContinuousVariablesLikeClocks">Treat continuous variables the same way as clock variables.</param>
        /// <returns>
        /// An atomic clock constraint equivalent to the constraint given by
        /// <paramref name="element" />, or <c>null</c> if
        /// <paramref name="element" /> cannot be parsed as an atomic clock
        /// constraint.
        /// </returns>
        internal static AtomicClockConstraint Parse(Expression element, bool treatContinuousVariablesLikeClocks)
        {
            var expClassToCheck = ExpressionClasses.ContainsClockVariable;
            if (treatContinuousVariablesLikeClocks)
            {
                expClassToCheck |= ExpressionClasses.ContainsContinuousVariable;
            }

            // The expression is split into a disjunction of parts. Exactly one part may involve
            // clocks, and the remaining clock-free parts are joined back into the accompanying
            // constraint.
            var cnfClauses = NormalForms.Explode<BooleanOr>(element);
            var clockConstraint = cnfClauses.Where(exp => (exp.ExpressionClass & expClassToCheck) != 0).ToList();

            if (clockConstraint.Count != 1)
            {
                // The constraint does not match this form, because it has multiple clock constraints.
                return null;
            }

            element = clockConstraint[0];
            var clockFreeConstraint = NormalForms.ImplodeDNF(cnfClauses.Where(exp => (exp.ExpressionClass & expClassToCheck) == 0), element.Location).Optimize();

            var comparison = element as Comparison;
            if (comparison == null)
            {
                // Not an atomic clock value constraint.
                return null;
            }

            var clockOne = comparison.Left as VariableReference;
            // With the flag set, a continuous variable counts as a clock wherever clock types are
            // tested.
            var isClockOne = clockOne != null && (ClockType.Instance.Equals(clockOne.Variable.Type) || (treatContinuousVariablesLikeClocks && ContinuousType.Instance.Equals(clockOne.Variable.Type)));
            var clockTwo = comparison.Right as VariableReference;
            var isClockTwo = clockTwo != null && (ClockType.Instance.Equals(clockTwo.Variable.Type) || (treatContinuousVariablesLikeClocks && ContinuousType.Instance.Equals(clockTwo.Variable.Type)));

            // Two clock operands, as in x <= y, are stored as the diagonal x - y <= 0.
            if (isClockOne && isClockTwo)
            {
                // Looks like this is a diagonal constraint with value zero.
                return new AtomicClockConstraint(clockFreeConstraint, clockOne, clockTwo, comparison.Operator, new NumericValue(Rational.Zero, element.Location), comparison.Location);
            }

            if (isClockOne || isClockTwo)
            {
                // Looks like this is a clock value constraint.
                if (isClockTwo)
                {
                    // A clock on the right only is flipped so the clock always ends up on the
                    // left, for example 5 < x becomes x > 5.
                    comparison = comparison.Flip();
                    clockOne = clockTwo;
                }

                // The compared value must be free of clocks, continuous variables, derivatives,
                // nondeterminism and sampling; otherwise parsing fails.
                if (!CheckValue(comparison.Right))
                {
                    return null;
                }

                return new AtomicClockConstraint(clockFreeConstraint, clockOne, null, comparison.Operator, comparison.Right, comparison.Location);
            }

            // Neither of the two operands are clocks.
            if ((comparison.Right.ExpressionClass & expClassToCheck) != 0)
            {
                comparison = comparison.Flip();
            }

            if (comparison.Left is Subtraction subtraction)
            {
                clockOne = subtraction.Left as VariableReference;
                clockTwo = subtraction.Right as VariableReference;

                // Only a difference of two plain clock references forms a diagonal constraint. Any
                // other arithmetic on clocks cannot be parsed.
                if (clockOne == null ||
                    clockTwo == null ||
                    (!ClockType.Instance.Equals(clockOne.Variable.Type) && (!treatContinuousVariablesLikeClocks || !ContinuousType.Instance.Equals(clockOne.Variable.Type))) ||
                    (!ClockType.Instance.Equals(clockTwo.Variable.Type) && (!treatContinuousVariablesLikeClocks || !ContinuousType.Instance.Equals(clockTwo.Variable.Type))))
                {
                    return null;
                }

                if (!CheckValue(comparison.Right))
                {
                    return null;
                }

                return new AtomicClockConstraint(clockFreeConstraint, clockOne, clockTwo, comparison.Operator, comparison.Right, comparison.Location);
            }

            return null;
        }

        /// <summary>
        /// Checks if an expression is suited to be the right-hand side of an
        /// atomic clock constraint.
        /// </summary>
        /// <param name="right">Expression to be tested.</param>
        /// <returns>
        /// Returns <c>true</c> if the given expression is suited to be the
        /// right-hand side of an atomic clock constraint.
        /// </returns>
        private static bool CheckValue(Expression right)
        {
            var expClassToCheck =
                ExpressionClasses.ContainsClockVariable |
                ExpressionClasses.ContainsContinuousVariable |
                ExpressionClasses.ContainsDerivative |
                ExpressionClasses.ContainsNondeterminism |
                ExpressionClasses.ContainsSampling;

            return (right.ExpressionClass & expClassToCheck) == 0;
        }

        /// <summary>
        /// Gets a value that indicates if this atomic clock constraint is closed.
        /// These types of atomic clock constraints compare a clock with either
        /// leq, geq or ==.
        /// </summary>
        public bool IsClosed
        {
            get
            {
                return this.Operator == ComparisonOperator.LessThanOrEqual || this.Operator == ComparisonOperator.GreaterThanOrEqual || this.Operator == ComparisonOperator.Equal;
            }
        }

        /// <summary>
        /// Gets a value that indicates if this atomic clock constraint is
        /// diagonal. These types of atomic clock constraints compare a
        /// difference of two clocks with a clock-free expression.
        /// </summary>
        public bool IsDiagonal
        {
            get
            {
                return this.ClockTwo != null;
            }
        }

        /// <summary>
        /// Gets a value that indicates if the value of this atomic clock
        /// constraint is integer-valued.
        /// </summary>
        public bool IsInteger
        {
            get
            {
                // This checks the value's type, not the number it evaluates to.
                return IntegerType.Instance.IsAssignableFrom(this.Value.Type);
            }
        }
    }
}
