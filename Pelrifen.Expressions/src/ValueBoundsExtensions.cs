/*
 * Computes upper or lower bounds of expressions by rewriting them. Variables, constants and array
 * elements are replaced by the bounds of their declared types, and arithmetic is rebuilt with each
 * operand bounded in whichever direction pushes the result the desired way. Sampled values are
 * replaced by the ends of their distribution's range. The public extension methods keep one lazily
 * created ValueBounds per direction, while recursive steps call the internal Do methods, which can
 * switch direction, so the two instances call into each other under one shared lock. An unbounded
 * part throws InfinityException, which only the public Expression methods catch, turning it into
 * null.
 */
namespace Pelrifen.Expressions
{
    using System;

    public static class ValueBoundsExtensions
    {
        /// <summary>
        /// Created on first use and then shared; both instances serialize their transformations
        /// through one shared lock, but the lazy creation itself is not locked.
        /// </summary>
        private static ValueBounds maxTransformer;
        /// <summary>
        /// Counterpart of maxTransformer, created with false so that it computes lower bounds.
        /// </summary>
        private static ValueBounds minTransformer;

        /// <summary>
        /// Keeps the result of GetMaximumValueExpression only when it is constant. It returns null
        /// both when no finite bound exists and when the bound still depends on something, such as
        /// a variable whose type declares no upper bound.
        /// </summary>
        public static Expression GetMaximumValue(this Expression exp)
        {
            Expression bound = GetMaximumValueExpression(exp);
            if (bound == null)
            {
                return null;
            }
            if (bound.IsConstant)
            {
                return bound;
            }
            return null;
        }

        /// <summary>
        /// Public entry point for the upper bound. An InfinityException thrown anywhere in the
        /// recursion becomes null, and a finite bound is optimized before it is returned. Example:
        /// for x - y with x declared in [0, 10] and y in [2, 4], the bound is built as 10 - 2
        /// before Optimize is applied.
        /// </summary>
        public static Expression GetMaximumValueExpression(this Expression exp)
        {
            if (maxTransformer == null)
            {
                // Created with true, so this instance computes upper bounds.
                maxTransformer = new ValueBounds(true);
            }

            Expression maximumValue;

            try
            {
                maximumValue = maxTransformer.GetValueBound(exp);
            }
            catch (ValueBounds.InfinityException)
            {
                return null;
            }

            return maximumValue.Optimize();
        }

        /// <summary>
        /// Recursive form used inside the transformer. It neither optimizes nor catches
        /// InfinityException, so an unbounded sub-expression found at any depth abandons the whole
        /// outer computation, and the outermost public call reports that as null.
        /// </summary>
        internal static Expression DoGetMaximumValueExpression(this Expression exp)
        {
            if (maxTransformer == null)
            {
                maxTransformer = new ValueBounds(true);
            }
            return maxTransformer.GetValueBound(exp);
        }

        /// <summary>
        /// Lower-bound mirror of GetMaximumValue: it returns null unless the bound is a constant.
        /// </summary>
        public static Expression GetMinimumValue(this Expression exp)
        {
            Expression bound = GetMinimumValueExpression(exp);
            if (bound == null)
            {
                return null;
            }
            if (bound.IsConstant)
            {
                return bound;
            }
            return null;
        }

        /// <summary>
        /// Public entry point for the lower bound, with the same null-on-infinity and Optimize
        /// handling as the maximum.
        /// </summary>
        public static Expression GetMinimumValueExpression(this Expression exp)
        {
            if (minTransformer == null)
            {
                minTransformer = new ValueBounds(false);
            }

            Expression minimumValue;

            try
            {
                minimumValue = minTransformer.GetValueBound(exp);
            }
            catch (ValueBounds.InfinityException)
            {
                return null;
            }

            return minimumValue.Optimize();
        }

        /// <summary>
        /// Recursive lower-bound form; like DoGetMaximumValueExpression, it lets InfinityException
        /// propagate and returns the bound unoptimized.
        /// </summary>
        internal static Expression DoGetMinimumValueExpression(this Expression exp)
        {
            if (minTransformer == null)
            {
                minTransformer = new ValueBounds(false);
            }
            return minTransformer.GetValueBound(exp);
        }

        /// <summary>
        /// Expression transformer whose overrides replace the nodes they handle with an expression
        /// for their bound, in the direction fixed at construction.
        /// </summary>
        private sealed class ValueBounds : ExpressionTransformer
        {
            /// <summary>
            /// True computes upper bounds and false computes lower bounds; it is fixed for the life
            /// of the instance.
            /// </summary>
            private readonly bool getMaximum;
            /// <summary>
            /// Static, so the maximum and minimum instances take the same lock.
            /// </summary>
            private static readonly object lockObj = new object();

            public ValueBounds(bool getMaximum)
            {
                this.getMaximum = getMaximum;
            }

            /// <summary>
            /// The lock is shared by both instances and reentrant, so nested calls on either
            /// instance from one thread do not deadlock.
            /// </summary>
            public Expression GetValueBound(Expression exp)
            {
                lock (lockObj)
                {
                    return DoTransform(exp);
                }
            }

            /// <summary>
            /// Comparisons are returned as they are, without their operands being bounded; the same
            /// holds for the five overrides that follow.
            /// </summary>
            protected internal override Expression Traverse(Equal element)
            {
                return element;
            }

            protected internal override Expression Traverse(GreaterThan element)
            {
                return element;
            }

            protected internal override Expression Traverse(GreaterThanOrEqual element)
            {
                return element;
            }

            protected internal override Expression Traverse(LessThan element)
            {
                return element;
            }

            protected internal override Expression Traverse(LessThanOrEqual element)
            {
                return element;
            }

            protected internal override Expression Traverse(NotEqual element)
            {
                return element;
            }

            /// <summary>
            /// An array element is bounded by the array's element type when that type is a
            /// BoundedType declaring a bound on the needed side; otherwise the access stays
            /// unchanged. The declared bound is itself passed through the same bounding in the same
            /// direction.
            /// </summary>
            protected internal override Expression Transform(ArrayAccess element)
            {
                ArrayType type = (ArrayType)element.Array.Type;
                if (type.ElementType is BoundedType)
                {
                    BoundedType elementType = (BoundedType)type.ElementType;
                    if (getMaximum && (elementType.UpperBound != null))
                    {
                        return elementType.UpperBound.DoGetMaximumValueExpression();
                    }

                    if (!getMaximum && (elementType.LowerBound != null))
                    {
                        return elementType.LowerBound.DoGetMinimumValueExpression();
                    }
                }

                return element;
            }

            /// <summary>
            /// A constant that has a value is bounded through that value. One without a value falls
            /// back to its declared bounded type, and it stays as a reference when there is no such
            /// type or no bound on the needed side.
            /// </summary>
            protected internal override Expression Transform(ConstantReference element)
            {
                if (element.Constant.Value != null)
                {
                    return DoTransform(element.Constant.Value);
                }

                if (!(element.Constant.Type is BoundedType))
                {
                    return element;
                }

                Expression exp;

                if (!TransformBoundedType((BoundedType)element.Constant.Type, out exp))
                {
                    return element;
                }

                return exp;
            }

            /// <summary>
            /// When the optimized condition is literally true or false, only that branch can be
            /// taken and it is returned. Otherwise both branches are possible and the result is
            /// their Max or Min. Example: c ? 3 : 7 with an unknown c gives Max(3, 7) as the upper
            /// bound.
            /// </summary>
            protected internal override Expression Transform(Choice element)
            {
                var cond = element.Condition.Optimize();

                if (cond.Equals(BooleanValue.True))
                {
                    return element.Consequence;
                }

                if (cond.Equals(BooleanValue.False))
                {
                    return element.Alternative;
                }

                return new FunctionCall(getMaximum ? FunctionSymbol.Max : FunctionSymbol.Min, new[] { element.Consequence, element.Alternative }, element.Location);
            }

            /// <summary>
            /// For the maximum, the numerator takes its upper bound and the denominator its lower
            /// bound, and the reverse for the minimum. Example: a in [2, 6] and b in [1, 3] give 6
            /// / 1 as the upper bound and 2 / 3 as the lower bound.
            /// </summary>
            protected internal override Expression Traverse(Division element)
            {
                var left = getMaximum ? element.Left.DoGetMaximumValueExpression() : element.Left.DoGetMinimumValueExpression();
                var right = getMaximum ? element.Right.DoGetMinimumValueExpression() : element.Right.DoGetMaximumValueExpression();

                return DispatchTransform(new Division(left, right, element.Location));
            }

            protected internal override Expression Traverse(FunctionCall element)
            {
                // Min and Max calls are handed to the base traversal; every other function except
                // Pow is returned unchanged at the end.
                if (element.Function == FunctionSymbol.Min || element.Function == FunctionSymbol.Max)
                {
                    return base.Traverse(element);
                }

                if (element.Function == FunctionSymbol.Pow)
                {
                    // Only a base that optimizes to a numeric literal is handled; for any other
                    // base, as yields null and the call is returned unchanged.
                    var first = element.Parameters[0].Optimize() as NumericValue;
                    if (first != null)
                    {
                        if (first.Value > 0)
                        {
                            // A base above 1 makes the power grow with the exponent, so the
                            // exponent is bounded in the same direction. Example: 2^k with k in
                            // [0, 3] gives 2^3 as the upper bound.
                            if (first.Value > 1)
                            {
                                Expression second = DispatchTraverse(element.Parameters[1]);
                                return new FunctionCall(FunctionSymbol.Pow, new[] { first, second }, element.Location);
                            }
                            else if (first.Value < 1)
                            {
                                // A base between 0 and 1 makes the power shrink as the exponent
                                // grows, so the exponent's opposite bound is used. Example: 0.5^k
                                // with k in [0, 3] has 0.5^0 as its upper bound.
                                var second = getMaximum ? element.Parameters[1].DoGetMinimumValueExpression() : element.Parameters[1].DoGetMaximumValueExpression();
                                return new FunctionCall(FunctionSymbol.Pow, new[] { first, second }, element.Location);
                            }
                            else
                            {
                                // A base of exactly 1 gives 1 whatever the exponent is.
                                return new NumericValue(1, element.Location);
                            }
                        }
                        else
                        {
                            // Bases of 0 or below are left unbounded and returned as they are.
                            return element;
                        }
                    }
                }

                return element;
            }

            protected internal override Expression Traverse(NamedExpression element)
            {
                // The name is dropped; only the inner expression is bounded.
                return DispatchTraverse(element.Expression);
            }

            /// <summary>
            /// A modulo is bounded using only its right operand: the lower bound is 0 and the upper
            /// bound is right - 1, so x % 5 gives the range 0 to 5 - 1.
            /// </summary>
            protected internal override Expression Transform(Modulo element)
            {
                if (!getMaximum)
                {
                    return new NumericValue(0, element.Location);
                }

                // The divisor is used as written, not replaced by its own bound.
                return new Subtraction(element.Right, new NumericValue(1, element.Location), element.Location);
            }

            /// <summary>
            /// Only interval-shaped nondeterminism is bounded, through the interval end on the
            /// needed side. Any other form, or an interval missing that end, is returned unchanged.
            /// </summary>
            protected internal override Expression Traverse(Nondeterministic element)
            {
                ExpressionInterval interval;

                if (element.IsInterval(out interval))
                {
                    if (getMaximum)
                    {
                        if (interval.Upper != null)
                        {
                            return DispatchTransform(interval.Upper.DoGetMaximumValueExpression());
                        }
                    }
                    else
                    {
                        if (interval.Lower != null)
                        {
                            return DispatchTransform(interval.Lower.DoGetMinimumValueExpression());
                        }
                    }
                }

                return element;
            }

            /// <summary>
            /// Replaces a sampled value by an end of its distribution's range, chosen per
            /// distribution. Parameters are read by position, and each parameter used is bounded
            /// again in the same direction.
            /// </summary>
            protected internal override Expression Traverse(SamplingExpression element)
            {
                if ((element.Distribution == ProbabilityDistributionSymbol.DiscreteUniform) ||
                    (element.Distribution == ProbabilityDistributionSymbol.Uniform) ||
                    (element.Distribution == ProbabilityDistributionSymbol.Triangular))
                {
                    // Discrete uniform, uniform and triangular: parameter 0 gives the lower end
                    // and parameter 1 gives the upper end.
                    if (getMaximum)
                    {
                        return element.Parameters[1].DoGetMaximumValueExpression();
                    }
                    else
                    {
                        return element.Parameters[0].DoGetMinimumValueExpression();
                    }
                }
                else if ((element.Distribution == ProbabilityDistributionSymbol.Bernoulli) ||
                         (element.Distribution == ProbabilityDistributionSymbol.Beta))
                {
                    // Bernoulli and Beta values lie between 0 and 1.
                    if (getMaximum)
                    {
                        return new NumericValue(1, element.Location);
                    }
                    else
                    {
                        return new NumericValue(0, element.Location);
                    }
                }
                else if (element.Distribution == ProbabilityDistributionSymbol.Binomial)
                {
                    // Binomial runs from 0 up to the bound of parameter 1.
                    if (getMaximum)
                    {
                        return element.Parameters[1].DoGetMaximumValueExpression();
                    }
                    else
                    {
                        return new NumericValue(0, element.Location);
                    }
                }
                else if ((element.Distribution == ProbabilityDistributionSymbol.Poisson) ||
                         (element.Distribution == ProbabilityDistributionSymbol.NegativeBinomial) ||
                         (element.Distribution == ProbabilityDistributionSymbol.ConwayMaxwellPoisson) ||
                         (element.Distribution == ProbabilityDistributionSymbol.LogNormal) ||
                         (element.Distribution == ProbabilityDistributionSymbol.FoldedNormal) ||
                         (element.Distribution == ProbabilityDistributionSymbol.Chi) ||
                         (element.Distribution == ProbabilityDistributionSymbol.ChiSquared) ||
                         (element.Distribution == ProbabilityDistributionSymbol.Erlang) ||
                         (element.Distribution == ProbabilityDistributionSymbol.Exponential) ||
                         (element.Distribution == ProbabilityDistributionSymbol.FisherSnedecor) ||
                         (element.Distribution == ProbabilityDistributionSymbol.Gamma) ||
                         (element.Distribution == ProbabilityDistributionSymbol.InverseGamma) ||
                         (element.Distribution == ProbabilityDistributionSymbol.Rayleigh) ||
                         (element.Distribution == ProbabilityDistributionSymbol.Weibull))
                {
                    // These distributions have no upper end, so the maximum aborts through
                    // InfinityException, while the minimum is 0.
                    if (getMaximum)
                    {
                        throw new InfinityException();
                    }
                    else
                    {
                        return new NumericValue(0, element.Location);
                    }
                }
                else if (element.Distribution == ProbabilityDistributionSymbol.Geometric)
                {
                    // Geometric has no upper end and a minimum of 1.
                    if (getMaximum)
                    {
                        throw new InfinityException();
                    }
                    else
                    {
                        return new NumericValue(1, element.Location);
                    }
                }
                else if (element.Distribution == ProbabilityDistributionSymbol.Hypergeometric)
                {
                    // Hypergeometric: the upper end is Min(p2, p1) and the lower end is Max(0, p2
                    // + p1 - p0). Example: with p0 = 10, p1 = 4 and p2 = 8, this gives Min(8, 4) =
                    // 4 and Max(0, 8 + 4 - 10) = 2, and each expression is then bounded again.
                    if (getMaximum)
                    {
                        return new FunctionCall(FunctionSymbol.Min, new[] { element.Parameters[2], element.Parameters[1] }, element.Location).DoGetMaximumValueExpression();
                    }
                    else
                    {
                        var max = new FunctionCall(FunctionSymbol.Max, new Expression[] { new NumericValue(0, element.Location), new Subtraction(new Addition(element.Parameters[2], element.Parameters[1], element.Location), element.Parameters[0], element.Location) }, element.Location);
                        return max.DoGetMinimumValueExpression();
                    }
                }
                else if (element.Distribution == ProbabilityDistributionSymbol.Zipf)
                {
                    // Zipf runs from 1 up to the bound of parameter 1.
                    if (getMaximum)
                    {
                        return element.Parameters[1].DoGetMaximumValueExpression();
                    }
                    else
                    {
                        return new NumericValue(1, element.Location);
                    }
                }
                else if ((element.Distribution == ProbabilityDistributionSymbol.Normal) ||
                         (element.Distribution == ProbabilityDistributionSymbol.Cauchy) ||
                         (element.Distribution == ProbabilityDistributionSymbol.Laplace) ||
                         (element.Distribution == ProbabilityDistributionSymbol.Stable) ||
                         (element.Distribution == ProbabilityDistributionSymbol.StudentT))
                {
                    // These distributions have no end in either direction, so both bounds throw
                    // InfinityException.
                    throw new InfinityException();
                }
                else if (element.Distribution == ProbabilityDistributionSymbol.Pareto)
                {
                    // Pareto has no upper end; its lower end is the bound of parameter 0.
                    if (getMaximum)
                    {
                        throw new InfinityException();
                    }
                    else
                    {
                        return element.Parameters[0].DoGetMinimumValueExpression();
                    }
                }
                else
                {
                    // Any distribution not listed above throws NotImplementedException.
                    throw new NotImplementedException();
                }
            }

            /// <summary>
            /// Sampling gets its bound from the Traverse override above; this Transform override
            /// throws instead of producing one.
            /// </summary>
            protected internal override Expression Transform(SamplingExpression element)
            {
                throw new InvalidOperationException();
            }

            /// <summary>
            /// The maximum subtracts the right operand's lower bound from the left operand's upper
            /// bound, and the minimum does the opposite. Example: a in [2, 6] and b in [1, 3] give
            /// 6 - 1 = 5 as the upper bound and 2 - 3 = -1 as the lower bound.
            /// </summary>
            protected internal override Expression Traverse(Subtraction element)
            {
                var left = getMaximum ? element.Left.DoGetMaximumValueExpression() : element.Left.DoGetMinimumValueExpression();
                var right = getMaximum ? element.Right.DoGetMinimumValueExpression() : element.Right.DoGetMaximumValueExpression();

                return DispatchTransform(new Subtraction(left, right, element.Location));
            }

            /// <summary>
            /// Negating the operand's two bounds and taking their Max or Min gives the bound of the
            /// negation. Example: x in [2, 5] yields -5 and -2, so the upper bound is Max(-5, -2)
            /// and the lower bound is Min(-5, -2).
            /// </summary>
            protected internal override Expression Traverse(UnaryMinus element)
            {
                var min = new UnaryMinus(element.Expression.DoGetMaximumValueExpression(), element.Location);
                var max = new UnaryMinus(element.Expression.DoGetMinimumValueExpression(), element.Location);
                return new FunctionCall(getMaximum ? FunctionSymbol.Max : FunctionSymbol.Min, new[] { min, max }, element.Location);
            }

            /// <summary>
            /// Unary minus is bounded entirely by the Traverse override above; this Transform
            /// override throws instead.
            /// </summary>
            protected internal override Expression Transform(UnaryMinus element)
            {
                throw new InvalidOperationException();
            }

            /// <summary>
            /// A variable is replaced by its declared bound when its type is a BoundedType with a
            /// bound on the needed side.
            /// </summary>
            protected internal override Expression Transform(VariableReference element)
            {
                if (element.Variable.Type is BoundedType)
                {
                    var varType = (BoundedType)element.Variable.Type;

                    Expression exp;

                    if (TransformBoundedType(varType, out exp))
                    {
                        return exp;
                    }
                }

                // A clock variable gets 0 as its lower bound, while its upper bound stays the
                // variable itself. Any other unbounded variable is returned unchanged.
                if (getMaximum == false && ClockType.Instance.Equals(element.Variable.Type))
                {
                    return new NumericValue(0, element.Location);
                }

                return element;
            }

            /// <summary>
            /// Returns true with the declared bound, bounded again in the same direction, when the
            /// type declares the needed side. Otherwise it returns false and sets exp to null.
            /// </summary>
            private bool TransformBoundedType(BoundedType boundedType, out Expression exp)
            {
                if (getMaximum && (boundedType.UpperBound != null))
                {
                    exp = boundedType.UpperBound.DoGetMaximumValueExpression();

                    return true;
                }

                if (!getMaximum && (boundedType.LowerBound != null))
                {
                    exp = boundedType.LowerBound.DoGetMinimumValueExpression();
                }
                else
                {
                    exp = null;
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Signals that the bound on the needed side is infinite; only the public Expression
            /// methods catch it.
            /// </summary>
            public class InfinityException : Exception
            {

            }
        }
    }
}
