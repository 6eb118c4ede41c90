/*
 * Computes an expression for the largest or smallest value another expression can take. It
 * rewrites the expression with one of two cached transformers: one for the maximum and one for the
 * minimum. Each transformer replaces leaves with their bounds, taken from bounded types, intervals
 * and sampling distributions. Where an operator reverses the direction, such as the right side of
 * a subtraction or division, the transformer calls the opposite transformer. Nested calls go
 * through the internal Do* methods, which let InfinityException propagate. Only the public methods
 * turn that exception into null and optimize the result.
 */
namespace Pelrifen.Expressions;

public static class ValueBoundsExtensions {
    /// <summary>
    /// Created on first use and then reused by every later call. The maximum transformer is built
    /// with getMaximum true and the minimum one with false.
    /// </summary>
    private static ValueBounds maxTransformer;
    private static ValueBounds minTransformer;

    /// <summary>
    /// Returns the bound only when it optimizes to a constant. It returns null when the bound is
    /// unbounded or still depends on something symbolic, such as a variable with no upper bound.
    /// </summary>
    public static Expression GetMaximumValue(this Expression exp) {
        Expression bound = GetMaximumValueExpression(exp);
        if (bound == null) {
            return null;
        }
        if (!bound.IsConstant) {
            return null;
        }
        return bound;
    }

    /// <summary>
    /// A distribution with no upper limit anywhere inside exp throws InfinityException, which
    /// becomes null here. A finite bound is optimized before it is returned.
    /// </summary>
    public static Expression GetMaximumValueExpression(this Expression exp) {
        if (maxTransformer == null) {
            maxTransformer = new ValueBounds(true);
        }
        Expression bound;
        try {
            bound = maxTransformer.GetValueBound(exp);
        }
        catch (ValueBounds.InfinityException) {
            return null;
        }
        return bound.Optimize();
    }

    /// <summary>
    /// Does not catch or optimize, so an InfinityException raised deep in a nested bound reaches
    /// the public caller, and a single unbounded part makes the whole result null.
    /// </summary>
    internal static Expression DoGetMaximumValueExpression(this Expression exp) {
        if (maxTransformer == null) {
            maxTransformer = new ValueBounds(true);
        }
        return maxTransformer.GetValueBound(exp);
    }

    /// <summary>
    /// Mirror of GetMaximumValue for the lower bound: it returns null for an unbounded or
    /// non-constant result.
    /// </summary>
    public static Expression GetMinimumValue(this Expression exp) {
        Expression bound = GetMinimumValueExpression(exp);
        if (bound == null) {
            return null;
        }
        if (!bound.IsConstant) {
            return null;
        }
        return bound;
    }

    /// <summary>
    /// Like GetMaximumValueExpression but bounds from below. A distribution with no lower limit,
    /// such as Normal, gives null.
    /// </summary>
    public static Expression GetMinimumValueExpression(this Expression exp) {
        if (minTransformer == null) {
            minTransformer = new ValueBounds(false);
        }
        Expression bound;
        try {
            bound = minTransformer.GetValueBound(exp);
        }
        catch (ValueBounds.InfinityException) {
            return null;
        }
        return bound.Optimize();
    }

    /// <summary>
    /// Lower-bound counterpart of DoGetMaximumValueExpression, with the same unhandled
    /// InfinityException.
    /// </summary>
    internal static Expression DoGetMinimumValueExpression(this Expression exp) {
        if (minTransformer == null) {
            minTransformer = new ValueBounds(false);
        }
        return minTransformer.GetValueBound(exp);
    }

    /// <summary>
    /// getMaximum selects the direction of every rule below. Subtraction, division and some
    /// exponents switch to the other direction by calling the opposite Do* method.
    /// </summary>
    private sealed class ValueBounds : ExpressionTransformer {
        private readonly bool getMaximum;
        /// <summary>
        /// Static, so one lock object is shared by the maximum and the minimum instances.
        /// </summary>
        private static readonly object lockObj = new object();

        public ValueBounds(bool getMaximum) {
            this.getMaximum = getMaximum;
        }

        /// <summary>
        /// Calls on both transformers are serialized by one shared lock. C# lock is reentrant, so recursive calls
        /// on the same thread do not block.
        /// </summary>
        public Expression GetValueBound(Expression exp) {
            lock (lockObj) {
                return DoTransform(exp);
            }
        }

        /// <summary>
        /// Comparisons are returned as they are, and their operands are not bounded.
        /// </summary>
        protected internal override Expression Traverse(Equal element) {
            return element;
        }

        protected internal override Expression Traverse(GreaterThan element) {
            return element;
        }

        protected internal override Expression Traverse(GreaterThanOrEqual element) {
            return element;
        }

        protected internal override Expression Traverse(LessThan element) {
            return element;
        }

        protected internal override Expression Traverse(LessThanOrEqual element) {
            return element;
        }

        protected internal override Expression Traverse(NotEqual element) {
            return element;
        }

        /// <summary>
        /// An array element is bounded by its element type's bound, when the element type is
        /// bounded and has that bound. Otherwise the access stays as it is.
        /// </summary>
        protected internal override Expression Transform(ArrayAccess element) {
            if (((ArrayType) element.Array.Type).ElementType is BoundedType boundedElementType) {
                if (getMaximum && boundedElementType.UpperBound != null) {
                    return boundedElementType.UpperBound.DoGetMaximumValueExpression();
                }
                else if (!getMaximum && boundedElementType.LowerBound != null) {
                    return boundedElementType.LowerBound.DoGetMinimumValueExpression();
                }
            }
            return element;
        }

        protected internal override Expression Transform(ConstantReference element) {
            // A constant without a value can only be bounded through a bounded type. A constant
            // with a value is bounded by bounding that value.
            if (element.Constant.Value == null) {
                if (element.Constant.Type is not BoundedType boundedType || !TransformBoundedType(boundedType, out Expression exp)) {
                    return element;
                }
                return exp;
            }
            return DoTransform(element.Constant.Value);
        }

        /// <summary>
        /// A condition that optimizes to True or False picks its branch directly. An undecided
        /// condition gives Max or Min of both branches. Example: cond ? 3 : 8 bounds to Max(3, 8)
        /// from above.
        /// </summary>
        protected internal override Expression Transform(Choice element) {
            Expression condition = element.Condition.Optimize();
            if (condition.Equals(BooleanValue.True)) {
                return element.Consequence;
            }
            if (condition.Equals(BooleanValue.False)) {
                return element.Alternative;
            }
            return new FunctionCall(getMaximum ? FunctionSymbol.Max : FunctionSymbol.Min, [element.Consequence, element.Alternative],
                element.Location);
        }

        /// <summary>
        /// Division is bounded as the dividend's bound over the divisor's opposite bound. Example
        /// for the maximum: a in [2,10] and b in [1,5] give 10 / 1 = 10.
        /// </summary>
        protected internal override Expression Traverse(Division element) {
            Expression left = getMaximum ? element.Left.DoGetMaximumValueExpression() : element.Left.DoGetMinimumValueExpression();
            Expression right = getMaximum ? element.Right.DoGetMinimumValueExpression() : element.Right.DoGetMaximumValueExpression();
            return DispatchTransform(new Division(left, right, element.Location));
        }

        /// <summary>
        /// Min and Max are nondecreasing in each argument, so they are left to the base traversal
        /// and not replaced.
        /// </summary>
        protected internal override Expression Traverse(FunctionCall element) {
            if (element.Function == FunctionSymbol.Min || element.Function == FunctionSymbol.Max) {
                return base.Traverse(element);
            }
            if (element.Function == FunctionSymbol.Pow) {
                // Pow is handled only when its base optimizes to a numeric value. Any other base
                // falls through and returns the call unchanged.
                if (element.Parameters[0].Optimize() is NumericValue baseParameter) {
                    if (baseParameter.Value > Rational.Zero) {
                        // A base above 1 makes the power increasing in its exponent, so the
                        // exponent is bounded in the same direction. A base below 1 makes it
                        // decreasing, so the opposite bound is used. Example for the maximum:
                        // 0.5^x with x in [1,3] uses x = 1.
                        if (baseParameter.Value > Rational.One) {
                            Expression exponent = DispatchTraverse(element.Parameters[1]);
                            return new FunctionCall(FunctionSymbol.Pow, [baseParameter, exponent], element.Location);
                        }
                        else if (baseParameter.Value < Rational.One) {
                            Expression exponent = getMaximum
                                ? element.Parameters[1].DoGetMinimumValueExpression()
                                : element.Parameters[1].DoGetMaximumValueExpression();
                            return new FunctionCall(FunctionSymbol.Pow, [baseParameter, exponent], element.Location);
                        }
                        else {
                            // 1 raised to any exponent is 1.
                            return new NumericValue(Rational.One, element.Location);
                        }
                    }
                    else {
                        // A base of zero or below is not bounded, and the call is kept as it is.
                        return element;
                    }
                }
            }
            else if (element.Function is UserDefinedFunctionSymbol userDefinedFunctionSymbol) {
                // A user-defined function is bounded only through a bounded return type.
                if (userDefinedFunctionSymbol.Type is BoundedType boundedType && TransformBoundedType(boundedType, out Expression exp)) {
                    return exp;
                }
            }
            return element;
        }

        protected internal override Expression Traverse(NamedExpression element) {
            // A name adds nothing to the bound, so the named expression is bounded directly.
            return DispatchTraverse(element.Expression);
        }

        /// <summary>
        /// A modulo is bounded by 0 from below and by the divisor minus one from above. Example: x
        /// % 5 gives 0 and 5 - 1.
        /// </summary>
        protected internal override Expression Transform(Modulo element) {
            if (!getMaximum) {
                return new NumericValue(Rational.Zero, element.Location);
            }
            return new Subtraction(element.Right, new NumericValue(Rational.One, element.Location), element.Location);
        }

        /// <summary>
        /// Only an interval with the needed end is bounded. The end is itself bounded further, so
        /// an end such as c + 1 with c bounded resolves too.
        /// </summary>
        protected internal override Expression Traverse(Nondeterministic element) {
            if (element.IsInterval(out ExpressionInterval interval)) {
                if (getMaximum) {
                    if (interval.Upper != null) {
                        return DispatchTransform(interval.Upper.DoGetMaximumValueExpression());
                    }
                }
                else {
                    if (interval.Lower != null) {
                        return DispatchTransform(interval.Lower.DoGetMinimumValueExpression());
                    }
                }
            }
            return element;
        }

        /// <summary>
        /// Each distribution maps to the bounds of its support, taken from its parameters or fixed
        /// numbers. A direction in which the support is unbounded throws InfinityException.
        /// </summary>
        protected internal override Expression Traverse(SamplingExpression element) {
            if (element.Distribution == ProbabilityDistributionSymbol.DiscreteUniform || element.Distribution == ProbabilityDistributionSymbol.Uniform ||
                element.Distribution == ProbabilityDistributionSymbol.Triangular) {
                if (getMaximum) {
                    return element.Parameters[1].DoGetMaximumValueExpression();
                }
                else {
                    return element.Parameters[0].DoGetMinimumValueExpression();
                }
            }
            else if (element.Distribution == ProbabilityDistributionSymbol.Bernoulli || element.Distribution == ProbabilityDistributionSymbol.Beta) {
                if (getMaximum) {
                    return new NumericValue(Rational.One, element.Location);
                }
                else {
                    return new NumericValue(Rational.Zero, element.Location);
                }
            }
            else if (element.Distribution == ProbabilityDistributionSymbol.Binomial) {
                if (getMaximum) {
                    return element.Parameters[1].DoGetMaximumValueExpression();
                }
                else {
                    return new NumericValue(Rational.Zero, element.Location);
                }
            }
            else if (element.Distribution == ProbabilityDistributionSymbol.Poisson ||
                     element.Distribution == ProbabilityDistributionSymbol.NegativeBinomial ||
                     element.Distribution == ProbabilityDistributionSymbol.ConwayMaxwellPoisson ||
                     element.Distribution == ProbabilityDistributionSymbol.FoldedNormal ||
                     element.Distribution == ProbabilityDistributionSymbol.LogNormal ||
                     element.Distribution == ProbabilityDistributionSymbol.Chi ||
                     element.Distribution == ProbabilityDistributionSymbol.ChiSquared ||
                     element.Distribution == ProbabilityDistributionSymbol.Erlang ||
                     element.Distribution == ProbabilityDistributionSymbol.Exponential ||
                     element.Distribution == ProbabilityDistributionSymbol.FisherSnedecor ||
                     element.Distribution == ProbabilityDistributionSymbol.Gamma ||
                     element.Distribution == ProbabilityDistributionSymbol.InverseGamma ||
                     element.Distribution == ProbabilityDistributionSymbol.Rayleigh ||
                     element.Distribution == ProbabilityDistributionSymbol.Weibull) {
                // These distributions have support starting at 0 with no upper limit.
                if (getMaximum) {
                    throw new InfinityException();
                }
                else {
                    return new NumericValue(Rational.Zero, element.Location);
                }
            }
            else if (element.Distribution == ProbabilityDistributionSymbol.Geometric) {
                if (getMaximum) {
                    throw new InfinityException();
                }
                else {
                    return new NumericValue(Rational.One, element.Location);
                }
            }
            else if (element.Distribution == ProbabilityDistributionSymbol.Hypergeometric) {
                if (getMaximum) {
                    // Hypergeometric: the upper bound is Min(Parameters[2], Parameters[1]). The
                    // lower bound is Max(0, Parameters[2] + Parameters[1] - Parameters[0]). Each
                    // of these is then bounded again in the same direction.
                    return new FunctionCall(FunctionSymbol.Min, [element.Parameters[2], element.Parameters[1]],
                        element.Location).DoGetMaximumValueExpression();
                }
                else {
                    return new FunctionCall(FunctionSymbol.Max,
                        [new NumericValue(Rational.Zero, element.Location), new Subtraction(new Addition(element.Parameters[2], element.Parameters[1], element.Location), element.Parameters[0], element.Location)], element.Location).DoGetMinimumValueExpression();
                }
            }
            else if (element.Distribution == ProbabilityDistributionSymbol.Zipf) {
                if (getMaximum) {
                    return element.Parameters[1].DoGetMaximumValueExpression();
                }
                else {
                    return new NumericValue(Rational.One, element.Location);
                }
            }
            else if (element.Distribution == ProbabilityDistributionSymbol.Normal || element.Distribution == ProbabilityDistributionSymbol.Cauchy ||
                     element.Distribution == ProbabilityDistributionSymbol.Laplace || element.Distribution == ProbabilityDistributionSymbol.Stable ||
                     element.Distribution == ProbabilityDistributionSymbol.StudentT) {
                // Unbounded in both directions, so the minimum and the maximum both throw.
                throw new InfinityException();
            }
            else if (element.Distribution == ProbabilityDistributionSymbol.Pareto) {
                if (getMaximum) {
                    throw new InfinityException();
                }
                else {
                    return element.Parameters[0].DoGetMinimumValueExpression();
                }
            }
            else {
                // A distribution not listed above cannot be bounded and throws.
                throw new NotImplementedException();
            }
        }

        protected internal override Expression Transform(SamplingExpression element) {
            // A sampling expression that reaches this stage throws.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Subtraction is bounded as the left side's bound minus the right side's opposite bound.
        /// Example for the maximum: a in [0,10] and b in [2,3] give 10 - 2 = 8.
        /// </summary>
        protected internal override Expression Traverse(Subtraction element) {
            Expression left = getMaximum ? element.Left.DoGetMaximumValueExpression() : element.Left.DoGetMinimumValueExpression();
            Expression right = getMaximum ? element.Right.DoGetMinimumValueExpression() : element.Right.DoGetMaximumValueExpression();
            return DispatchTransform(new Subtraction(left, right, element.Location));
        }

        /// <summary>
        /// Both negated ends are built and Max or Min picks between them, which covers either sign.
        /// Example: x in [2,7] gives a maximum of Max(-7, -2).
        /// </summary>
        protected internal override Expression Traverse(UnaryMinus element) {
            UnaryMinus newMaximumUnary = new UnaryMinus(element.Expression.DoGetMaximumValueExpression(), element.Location);
            UnaryMinus newMinimumUnary = new UnaryMinus(element.Expression.DoGetMinimumValueExpression(), element.Location);
            return new FunctionCall(getMaximum ? FunctionSymbol.Max : FunctionSymbol.Min, [newMaximumUnary, newMinimumUnary],
                element.Location);
        }

        /// <summary>
        /// A unary minus that reaches this stage throws.
        /// </summary>
        protected internal override Expression Transform(UnaryMinus element) {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// A variable is bounded by its bounded type. A clock variable has a lower bound of 0.
        /// </summary>
        protected internal override Expression Transform(VariableReference element) {
            if (element.Variable.Type is BoundedType boundedType) {
                if (TransformBoundedType(boundedType, out Expression exp)) {
                    return exp;
                }
            }
            else if (!getMaximum && ClockType.Instance.Equals(element.Variable.Type)) {
                return new NumericValue(Rational.Zero, element.Location);
            }
            return element;
        }

        /// <summary>
        /// Returns false and sets exp to null when the type lacks the bound for this direction. The
        /// caller then keeps the original element.
        /// </summary>
        private bool TransformBoundedType(BoundedType boundedType, out Expression exp) {
            if (getMaximum && boundedType.UpperBound != null) {
                exp = boundedType.UpperBound.DoGetMaximumValueExpression();
                return true;
            }
            else if (!getMaximum && boundedType.LowerBound != null) {
                exp = boundedType.LowerBound.DoGetMinimumValueExpression();
                return true;
            }
            else {
                exp = null;
                return false;
            }
        }

        /// <summary>
        /// Signals an unbounded result. The public Get*ValueExpression methods catch it and return
        /// null.
        /// </summary>
        public class InfinityException : Exception {
            public InfinityException() {}
        }
    }
}
