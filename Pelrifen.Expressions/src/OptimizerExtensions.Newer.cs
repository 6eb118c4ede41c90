/*
 * Simplifies expression trees by folding literals and applying algebraic and logical identities.
 * This is exposed as Optimize extension methods on Expression and Assignment, both of which call
 * one shared Optimizer. The Optimizer is an ExpressionTransformer whose Transform overloads each
 * rewrite one kind of node and return it unchanged when no rule fits. Several rules build new
 * nodes and pass them back through DoTransform or Transform, so those nodes are simplified too.
 * Comparisons and most function folds act only on precise numeric literals, which
 * TryGetPreciseNumericValue finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Expressions
{
    public static class OptimizerExtensions
    {
        /// <summary>
        /// Has only a private constructor, so Instance is the one object that every Optimize call
        /// uses.
        /// </summary>
        sealed class Optimizer : ExpressionTransformer
        {
            private Optimizer()
            {
            }

            public static readonly Optimizer Instance = new Optimizer();

            /// <summary>
            /// Hands the element to the inherited DoTransform. The overloads below supply the
            /// rewrite for each node type.
            /// </summary>
            public Expression Optimize(Expression element)
            {
                return this.DoTransform(element);
            }

            /// <summary>
            /// Succeeds only for a NumericValue whose Rational is precise. Anything else, including
            /// an imprecise literal, yields false and a null nv.
            /// </summary>
            private static bool TryGetPreciseNumericValue(Expression expression, out NumericValue nv)
            {
                var valElem = expression as NumericValue;

                if (valElem != null && valElem.Value.IsPrecise)
                {
                    nv = valElem;
                    return true;
                }
                else
                {
                    nv = null;
                    return false;
                }
            }

            protected internal override Expression Transform(ConstantReference element)
            {
                // A constant with a value is replaced by that value, which is itself passed
                // through DoTransform so that it is simplified too. A constant without a value
                // stays a reference.
                if (element.Constant.Value != null)
                {
                    return this.DoTransform(element.Constant.Value);
                }
                else
                {
                    return element;
                }
            }

            protected internal override Expression Transform(Choice element)
            {
                // Rules are tried in order: a literal condition, then identical branches, then
                // Boolean branches.
                if (element.Condition.Equals(BooleanValue.True))
                {
                    return element.Consequence;
                }
                else if (element.Condition.Equals(BooleanValue.False))
                {
                    return element.Alternative;
                }
                else if (element.Consequence.Equals(element.Alternative))
                {
                    return element.Consequence;
                }
                else if (BooleanType.Instance.IsAssignableFrom(element.Consequence.Type) && BooleanType.Instance.IsAssignableFrom(element.Alternative.Type))
                {                 
                    // Boolean branches are rewritten as (c && a) || (!c && b) with merged
                    // locations, then optimized again so the And, Or and Not rules can fold
                    // constant parts. For example, c ? d : false becomes (c && d) || (!c && false)
                    // before that pass.
                    var x = new BooleanAnd(element.Condition, element.Consequence, element.Condition.Location.Merge(element.Consequence.Location));
                    var y = new BooleanAnd(new BooleanNot(element.Condition, element.Condition.Location), element.Alternative, element.Condition.Location.Merge(element.Alternative.Location));
                    var z = new BooleanOr(x, y, x.Location.Merge(y.Location));
                    return this.DoTransform(z);
                }
                else
                {
                    // A non-Boolean choice with a non-literal condition and differing branches is
                    // kept.
                    return element;
                }
            }

            protected internal override Expression Transform(Equal element)
            {
                // Both lookups run first. Each leaves its out value null when its side is not a
                // precise literal, and the code below relies on those nulls to tell the sides
                // apart.
                NumericValue valueRight;
                TryGetPreciseNumericValue(element.Right, out valueRight);
                NumericValue valueLeft;
                TryGetPreciseNumericValue(element.Left, out valueLeft);

                if (valueLeft != null && valueRight != null)
                {
                    // Two precise literals fold to a Boolean literal; for example, 2 == 4/2 gives
                    // true.
                    return new BooleanValue(valueLeft.Value == valueRight.Value, element.Location);
                }

                var boolLeft = element.Left as BooleanValue;
                var boolRight = element.Right as BooleanValue;

                if (boolLeft != null && boolRight != null)
                {
                    return new BooleanValue(boolLeft.Value == boolRight.Value, element.Location);
                }

                // With one Boolean literal, the equality reduces to the other side or its
                // negation: e == true becomes e, and e == false becomes !e.
                if (boolLeft != null)
                {
                    if (!boolLeft.Value)
                    {
                        return new BooleanNot(element.Right, element.Location);
                    }
                    else
                    {
                        return element.Right;
                    }
                }
                else if (boolRight != null)
                {
                    if (!boolRight.Value)
                    {
                        return new BooleanNot(element.Left, element.Location);
                    }
                    else
                    {
                        return element.Left;
                    }
                }

                // From here on, the code tries to solve for the non-literal side. It keeps this
                // invariant: the equality holds exactly when unknownExpression equals knownValue -
                // constantOffset. With no precise literal on either side, unknownExpression stays
                // null, none of the later rules match, and the element is returned unchanged.
                Expression unknownExpression = null;
                Rational knownValue = 0;
                if (valueLeft != null)
                {
                    knownValue = valueLeft.Value;
                    unknownExpression = element.Right;
                }
                else if (valueRight != null)
                {
                    knownValue = valueRight.Value;
                    unknownExpression = element.Left;
                }

                Rational constantOffset = 0;
                // A precise literal operand of a top-level addition or subtraction is moved into
                // constantOffset. For example, 10 - e == 3 sets knownValue to -3 and
                // constantOffset to -10, giving the target 7 for e, while e - 10 == 3 gives
                // constantOffset -10 and the target 13.
                if (unknownExpression is Subtraction || unknownExpression is Addition)
                {
                    var binaryOperator = unknownExpression as BinaryOperator;
                    var add = unknownExpression is Subtraction ? -1 : 1;
                    NumericValue left;
                    if (TryGetPreciseNumericValue(binaryOperator.Left, out left))
                    {
                        // knownValue is negated only when the literal is on the left of a
                        // subtraction, because there e carries a minus sign.
                        if (unknownExpression is Subtraction) knownValue = -knownValue;
                        constantOffset += add * left.Value;
                        unknownExpression = binaryOperator.Right;
                    }
					else
					{
                        NumericValue right;
                        if (TryGetPreciseNumericValue(binaryOperator.Right, out right))
                        {
                            constantOffset += add * right.Value;
                            unknownExpression = binaryOperator.Left;
                        } else
						{
                            // Neither operand is a precise literal, so no further solving is
                            // attempted and the element comes back unchanged.
                            unknownExpression = null;
                        }
                    }
                }

                // An integer cast can only equal an integer, so a non-integer knownValue -
                // constantOffset makes the equality false. Otherwise the cast is peeled off and
                // hasCast remembers it.
                var cast = unknownExpression as IntegerCast;
                bool hasCast = false;
                if (cast != null)
                {
                    if ((knownValue - constantOffset).IsInteger)
                    {
                        hasCast = true;
                        unknownExpression = cast.Expression;
                    }
                    else
                    {
                        // For example, (int)e + 1 == 2.5 has the target 1.5, so the equality folds
                        // to false.
                        return new BooleanValue(false, element.Location);
                    }
                }

                // (k^x = i) <=> (x = log_k(i))
                var function = unknownExpression as FunctionCall;
                if (function != null && function.Function == FunctionSymbol.Pow)
                {
                    // Only a literal base is handled. It must be a positive integer, and the
                    // exponent then becomes the expression to solve for.
                    var factor = function.Parameters[0] as NumericValue;
                    if (factor != null)
                    {
                        if (factor.Value.IsInteger)
                        {
                            unknownExpression = function.Parameters[1];
                            Rational rest;
                            var factorInt = factor.Value.Numerator;
                            if (factorInt > 0)
                            {
                                Rational add = 0;
                                var sign = 1;
                                // A precise literal term in the exponent is peeled off in the same
                                // way, recording add and sign so that the variable equals sign *
                                // (log - add). For example, an exponent c - v gives add = c and
                                // sign = -1, so v = c - log, while v - c gives add = -c and sign =
                                // 1, so v = log + c.
                                if (unknownExpression is Subtraction || unknownExpression is Addition)
                                {
                                    var binaryOperator = unknownExpression as BinaryOperator;
                                    var addd = unknownExpression is Subtraction ? -1 : 1;
                                    NumericValue left;
                                    if (TryGetPreciseNumericValue(binaryOperator.Left, out left))
                                    {
                                        add += left.Value;
                                        sign = addd;
                                        unknownExpression = binaryOperator.Right;
                                    }
                                    else
                                    {
                                        NumericValue right;
                                        if (TryGetPreciseNumericValue(binaryOperator.Right, out right))
                                        {
                                            add += addd * right.Value;
                                            unknownExpression = binaryOperator.Left;
                                        }
                                        else
                                        {
                                            // An exponent that is a sum or difference with no
                                            // precise literal term stops the rewrite.
                                            unknownExpression = null;
                                        }
                                    }
                                }


                                // Only a plain variable reference is solved for. Other exponent
                                // shapes leave the equality as it is.
                                if (unknownExpression != null && unknownExpression is VariableReference)
                                {
                                    var variable = (unknownExpression as VariableReference).Variable;
                                    var inputValue = knownValue - constantOffset;
                                    // Only an integer-typed variable with an integer target is
                                    // decided. If either test fails, the equality is returned
                                    // unchanged rather than false.
                                    if (IntegerType.Instance.IsAssignableFrom(variable.Type)
                                        && inputValue.IsInteger)
                                    {
                                        // The target is narrowed to int for Utilities.Log. For
                                        // example, 2^(v + 1) == 8 has add 1 and sign 1, so if
                                        // Utilities.Log(2, 8) yields 3, the result is v == 2.
                                        var res = Utilities.Log(factorInt, (int)inputValue);
                                        if (res.HasValue)
                                        {
                                            // rest = sign * (res - add). The rewritten equality is
                                            // returned only when rest is an integer, and the
                                            // integer form of rest is used when a cast was peeled
                                            // off.
                                            rest = sign * (res.Value - add);
                                            if (rest.IsInteger)
                                            {
                                                return new Equal(unknownExpression, hasCast ? new NumericValue((int)rest, element.Location) : new NumericValue(rest, element.Location), element.Location);
                                            }
                                        }

                                        // Reached when Utilities.Log yields no value or when rest
                                        // is not an integer. Both cases fold the equality to
                                        // false.
                                        return new BooleanValue(false, element.Location);
                                    }
                                }
                            }
                        }
                    }
                }
                // Every shape not matched above falls through to the original element.
                return element;
            }

            protected internal override Expression Transform(NotEqual element)
            {
                NumericValue valueLeft, valueRight;
                // The && short-circuits, so the right side is looked up only when the left side is
                // a precise literal, and the fold needs both.
                if (TryGetPreciseNumericValue(element.Left, out valueLeft) && TryGetPreciseNumericValue(element.Right, out valueRight))
                {
                    return new BooleanValue(valueLeft.Value != valueRight.Value, element.Location);
                }

                var boolLeft = element.Left as BooleanValue;
                var boolRight = element.Right as BooleanValue;

                if (boolLeft != null && boolRight != null)
                {
                    return new BooleanValue(boolLeft.Value != boolRight.Value, element.Location);
                }

                // These rules mirror the Equal rules with the sense inverted: e != true becomes
                // !e, and e != false becomes e.
                if (boolLeft != null)
                {
                    if (boolLeft.Value)
                    {
                        return new BooleanNot(element.Right, element.Location);
                    }
                    else
                    {
                        return element.Right;
                    }
                }
                else if (boolRight != null)
                {
                    if (boolRight.Value)
                    {
                        return new BooleanNot(element.Left, element.Location);
                    }
                    else
                    {
                        return element.Left;
                    }
                }

                // Unlike Equal, no attempt is made here to solve for a non-literal side.
                return element;
            }

            protected internal override Expression Transform(LessThan element)
            {
                NumericValue valueLeft, valueRight;
                // Order comparisons fold only when both sides are precise literals; for example,
                // 1/3 < 1/2 becomes true. A comparison involving an imprecise literal is kept.
                if (TryGetPreciseNumericValue(element.Left, out valueLeft) && TryGetPreciseNumericValue(element.Right, out valueRight))
                {
                    return new BooleanValue(valueLeft.Value < valueRight.Value, element.Location);
                }
                return element;
            }

            protected internal override Expression Transform(LessThanOrEqual element)
            {
                NumericValue valueLeft, valueRight;
                if (TryGetPreciseNumericValue(element.Left, out valueLeft) && TryGetPreciseNumericValue(element.Right, out valueRight))
                {
                    return new BooleanValue(valueLeft.Value <= valueRight.Value, element.Location);
                }
                return element;
            }

            protected internal override Expression Transform(GreaterThan element)
            {
                NumericValue valueLeft, valueRight;
                if (TryGetPreciseNumericValue(element.Left, out valueLeft) && TryGetPreciseNumericValue(element.Right, out valueRight))
                {
                    return new BooleanValue(valueLeft.Value > valueRight.Value, element.Location);
                }
                return element;
            }

            protected internal override Expression Transform(GreaterThanOrEqual element)
            {
                NumericValue valueLeft, valueRight;
                if (TryGetPreciseNumericValue(element.Left, out valueLeft) && TryGetPreciseNumericValue(element.Right, out valueRight))
                {
                    return new BooleanValue(valueLeft.Value >= valueRight.Value, element.Location);
                }
                return element;
            }


            protected internal override Expression Transform(Addition element)
            {
                // A zero on either side is dropped. Two literals, precise or not, are added into
                // one literal.
                if (element.Left.Equals(NumericValue.Zero))
                {
                    return element.Right;
                }
                else if (element.Right.Equals(NumericValue.Zero))
                {
                    return element.Left;
                }
                else
                {
                    var reallyLeft = element.Left as NumericValue;
                    if (reallyLeft != null)
                    {
                        var reallyRight = element.Right as NumericValue;
                        if (reallyRight != null)
                        {
                            return new NumericValue(reallyLeft.Value + reallyRight.Value, element.Location);
                        }
                    }
                }
                return element;
            }

            protected internal override Expression Transform(Division element)
            {
                // Division by the literal one returns the dividend, and a zero dividend gives 0.
                // Two literals fold only when the divisor is nonzero, so 6/0 stays as written.
                if (element.Right.Equals(NumericValue.One))
                {
                    return element.Left;
                }
                else if (element.Left.Equals(NumericValue.Zero))
                {
                    return new NumericValue(0, element.Location);
                }
                else
                {
                    var reallyLeft = element.Left as NumericValue;
                    if (reallyLeft != null)
                    {
                        var reallyRight = element.Right as NumericValue;
                        if (reallyRight != null && reallyRight.Value != 0)
                        {
                            return new NumericValue(reallyLeft.Value / reallyRight.Value, element.Location);
                        }
                    }
                }
                return element;
            }
            protected internal override Expression Transform(Modulo element)
            {
                // A zero divisor is checked first and left as it is, so the later zero-dividend
                // rule never folds 0 % 0.
                if (element.Right.Equals(NumericValue.Zero))
                {
                    return element;
                }
                else if (element.Right.Equals(NumericValue.One))
                {
                    // Anything modulo one is 0, and so is 0 modulo a nonzero divisor.
                    return new NumericValue(0, element.Location);
                }
                else if (element.Left.Equals(NumericValue.Zero))
                {
                    return new NumericValue(0, element.Location);
                }
                else
                {
                    var reallyLeft = element.Left as NumericValue;
                    if (reallyLeft != null)
                    {
                        var reallyRight = element.Right as NumericValue;
                        if (reallyRight != null)
                        {
                            // Only integer literals fold. They are converted to long and combined
                            // by Modulo.Calculate; for example, 7 % 3 folds to the result of
                            // Modulo.Calculate(7, 3).
                            if (reallyLeft.Value.IsInteger && reallyRight.Value.IsInteger)
                            {
                                return new NumericValue(Modulo.Calculate((long)reallyLeft.Value, (long)reallyRight.Value), element.Location);
                            }
                        }
                    }
                }
                return element;
            }
            protected internal override Expression Transform(Multiplication element)
            {
                // A one on either side is an identity. Zero is checked only on the left, and
                // otherwise two literals are multiplied.
                if (element.Left.Equals(NumericValue.One))
                {
                    return element.Right;
                }
                else if (element.Right.Equals(NumericValue.One))
                {
                    return element.Left;
                }
                else if (element.Left.Equals(NumericValue.Zero))
                {
                    return new NumericValue(0, element.Location);
                }
                else
                {
                    var reallyLeft = element.Left as NumericValue;
                    if (reallyLeft != null)
                    {
                        var reallyRight = element.Right as NumericValue;
                        if (reallyRight != null)
                        {
                            return new NumericValue(reallyLeft.Value * reallyRight.Value, element.Location);
                        }
                    }
                }
                return element;
            }
            protected internal override Expression Transform(Subtraction element)
            {
                if (element.Left.Equals(NumericValue.Zero))
                {
                    // 0 - e is turned into -e and passed straight to the UnaryMinus overload, so a
                    // literal is negated at once: 0 - 5 becomes -5.
                    return this.Transform(new UnaryMinus(element.Right, element.Location));
                }
                else if (element.Right.Equals(NumericValue.Zero))
                {
                    return element.Left;
                }
                else if (element.Left.Equals(element.Right))
                {
                    return new NumericValue(0, element.Location);
                }
                else
                {
                    var reallyLeft = element.Left as NumericValue;
                    if (reallyLeft != null)
                    {
                        var reallyRight = element.Right as NumericValue;
                        if (reallyRight != null)
                        {
                            return new NumericValue((reallyLeft.Value - reallyRight.Value), element.Location);
                        }
                    }
                }
                return element;
            }
            protected internal override Expression Transform(UnaryMinus element)
            {
                // A literal is negated directly, and a double negation is removed: -(-e) becomes
                // e.
                var num = element.Expression as NumericValue;
                if (num != null)
                {
                    return new NumericValue(-num.Value, element.Location);
                }

                var neg = element.Expression as UnaryMinus;
                if(neg != null)
                {
                    return neg.Expression;
                }

                return element;
            }

            protected internal override Expression Transform(ArrayAccess element)
            {
                // Indexing is folded only when both the array and the index are literals and the
                // index's numerator is below the element count.
                var arrayValue = element.Array as ArrayValue;
                if (arrayValue != null)
                {
                    var num = element.Indexer as NumericValue;
                    if (num != null)
                    {
                        if (arrayValue.Elements.Length > num.Value.Numerator)
                        {
                            return arrayValue.Elements[num.Value.Numerator];
                        }
                    }
                }
                return element;
            }
            protected internal override Expression Transform(BooleanAnd element)
            {
                // False on either side absorbs the whole conjunction, true is an identity, and a
                // && a becomes a.
                if (element.Left.Equals(BooleanValue.False) || element.Right.Equals(BooleanValue.False))
                {
                    return new BooleanValue(false, element.Location);
                }
                if (element.Left.Equals(BooleanValue.True))
                {
                    return element.Right;
                }
                else if (element.Right.Equals(BooleanValue.True))
                {
                    return element.Left;
                }
                else if (element.Left.Equals(element.Right))
                {
                    return element.Left;
                }
                return element;
            }

            protected internal override Expression Transform(BooleanNot element)
            {
                // Removes a double negation, inverts a Boolean literal, and pushes a negation into
                // a comparison through its Negate method, so no BooleanNot node remains in those
                // cases.
                if (element.Expression is BooleanNot)
                {
                    return (element.Expression as BooleanNot).Expression;
                }
                else if (element.Expression is BooleanValue)
                {
                    if (!(element.Expression as BooleanValue).Value)
                    {
                        return new BooleanValue(true, element.Location);
                    }
                    else
                    {
                        return new BooleanValue(false, element.Location);
                    }
                }

                var comparison = element.Expression as Comparison;
                if(comparison != null)
                {
                    return comparison.Negate();
                }

                return element;
            }

            protected internal override Expression Transform(BooleanOr element)
            {
                // These are the duals of the BooleanAnd rules: true absorbs, false is an identity,
                // and a || a becomes a.
                if (element.Left.Equals(BooleanValue.True) || element.Right.Equals(BooleanValue.True))
                {
                    return new BooleanValue(true, element.Location);
                }
                else if (element.Left.Equals(BooleanValue.False))
                {
                    return element.Right;
                }
                else if (element.Right.Equals(BooleanValue.False))
                {
                    return element.Left;
                }
                else if (element.Left.Equals(element.Right))
                {
                    return element.Left;
                }
                return element;
            }

            protected internal override Expression Transform(FunctionCall element)
            {
                // Two-argument functions fold when both arguments are literals, precise or not.
                if (element.Function == FunctionSymbol.Max 
                    || element.Function == FunctionSymbol.Min 
                    || element.Function == FunctionSymbol.Pow
                    || element.Function == FunctionSymbol.Log)
                {
                    var val1 = element.Parameters[0] as NumericValue;
                    if (val1 != null)
                    {
                        var val2 = element.Parameters[1] as NumericValue;
                        if (val2 != null)
                        {
                            Rational res;
                            if (element.Function == FunctionSymbol.Max)
                            {
                                res = Rational.Max(val1.Value, val2.Value);
                            }
                            else if (element.Function == FunctionSymbol.Min)
                            {
                                res = Rational.Min(val1.Value, val2.Value);
                            }
                            else if (element.Function == FunctionSymbol.Pow)
                            {
                                res = Rational.Pow(val1.Value, val2.Value);
                            }
                            else if (element.Function == FunctionSymbol.Log)
                            {
                                // Log is computed in doubles with Math.Log, which takes the first
                                // argument as the value and the second as the base.
                                res = new Rational(Math.Log(val1.Value.Value, val2.Value.Value));
                            }
                            else
                            {
                                throw new InvalidOperationException();
                            }

                            // The folded value is kept unless precision was lost. Precise inputs
                            // with an imprecise result leave the call in place, while an input
                            // that is already imprecise allows an imprecise result.
                            if (res.IsPrecise || !val1.Value.IsPrecise || !val2.Value.IsPrecise)
                            {
                                return new NumericValue(res, element.Location);
                            }
                        }
                    }
                }
                else if (element.Function == FunctionSymbol.Ceil
                    || element.Function == FunctionSymbol.Floor
                    || element.Function == FunctionSymbol.Abs 
                    || element.Function == FunctionSymbol.Sign)
                {
                    NumericValue valElem;
                    // Ceil, Floor, Abs and Sign fold for any precise literal argument.
                    if (TryGetPreciseNumericValue(element.Parameters[0], out valElem))
                    {
                        return new NumericValue(
                            element.Function == FunctionSymbol.Ceil ? Rational.Ceil(valElem.Value)
                            : element.Function == FunctionSymbol.Floor ? Rational.Floor(valElem.Value)
                            : element.Function == FunctionSymbol.Abs ? Rational.Abs(valElem.Value)
                            : Rational.Sign(valElem.Value), element.Location);
                    }
                }
                else if(element.Function == FunctionSymbol.Exp
                    || element.Function == FunctionSymbol.Sin
                    || element.Function == FunctionSymbol.Cos 
                    || element.Function == FunctionSymbol.Tan
                    || element.Function == FunctionSymbol.Asin
                    || element.Function == FunctionSymbol.Acos
                    || element.Function == FunctionSymbol.Atan
                    || element.Function == FunctionSymbol.Sinh
                    || element.Function == FunctionSymbol.Cosh
                    || element.Function == FunctionSymbol.Tanh)
                {
                    NumericValue valElem;
                    if (TryGetPreciseNumericValue(element.Parameters[0], out valElem))
                    {
                        // These functions fold only at exactly known points: exp, cos and cosh of
                        // 0 give 1; sin, tan, asin, atan, sinh and tanh of 0 give 0; and acos of 1
                        // gives 0. Every other argument leaves the call as it is.
                        if(valElem.Value == 0)
                        {
                            if (element.Function == FunctionSymbol.Exp 
                                || element.Function == FunctionSymbol.Cos
                                || element.Function == FunctionSymbol.Cosh)
                            {
                                return new NumericValue(1, element.Location);
                            }
                            else if(element.Function == FunctionSymbol.Sin
                                || element.Function == FunctionSymbol.Tan
                                || element.Function == FunctionSymbol.Asin
                                || element.Function == FunctionSymbol.Atan
                                || element.Function == FunctionSymbol.Sinh
                                || element.Function == FunctionSymbol.Tanh)
                            {
                                return new NumericValue(0, element.Location);
                            }
                        }
                        else if(valElem.Value == 1)
                        {
                            if(element.Function == FunctionSymbol.Acos)
                            {
                                return new NumericValue(0, element.Location);
                            }
                        }
                    }
                }
                else
                {
                    NumericValue valElem;
                    if (element.Function == FunctionSymbol.Sqrt && TryGetPreciseNumericValue(element.Parameters[0], out valElem))
                    {
                        if(!valElem.Value.IsPrecise)
                        {
                            return new NumericValue(new Rational(Math.Sqrt(valElem.Value.Value)), element.Location);
                        }
                        else if (valElem.Value.IsInteger)
                        {
                            try //case temporary infinity
                            {
                                // For a precise integer, only perfect squares fold: sqrt(49) gives
                                // 7, while sqrt(50) fails the square check and the call stays.
                                // Exceptions from the conversions are swallowed, which also leaves
                                // the call unchanged.
                                long long_val = (long)Math.Sqrt(valElem.Value.Value);
                                if (long_val * long_val == (long)valElem.Value)
                                {
                                    return new NumericValue(long_val, element.Location);
                                }
                            } catch { }
                        }
                    }
                }

                // Max and Min also get structural rules. Identical arguments collapse, and nested
                // calls of the same function are flattened and rebuilt without repeated arguments.
                if(element.Function == FunctionSymbol.Max || element.Function == FunctionSymbol.Min)
                {
                    if(element.Parameters[0].Equals(element.Parameters[1]))
                    {
                        return element.Parameters[0];
                    }

                    var leaves = new LinkedList<Expression>();
                    // The returned count includes duplicates, while leaves holds each distinct
                    // argument once, so the call is rebuilt only when something was repeated. For
                    // example, max(max(a, b), a) counts 3 leaves but keeps [a, b], and so becomes
                    // max(a, b).
                    if (TransformMinMaxChain(element, leaves) > leaves.Count)
                    {
                        // reconstruction of element
                        Expression el = null;
                        // Leaves are folded into a left-nested chain in first-seen order, so [a,
                        // b, c] becomes f(f(a, b), c) with the outer call's location.
                        foreach (var leaf in leaves)
                        {
                            if (el == null) el = leaf;
                            else el = new FunctionCall(element.Function, new Expression[] { el, leaf }, element.Location);
                        }
                        return el;
                    }
                }

                return element;
            }

            // returns number of leaves seen, duplicates included
            int TransformMinMaxChain(FunctionCall element, LinkedList<Expression> leavesSeen)
            {
                int constants = 0;
                var leftCall = element.Parameters[0] as FunctionCall;
                var rightCall = element.Parameters[1] as FunctionCall;

                if (leftCall != null && leftCall.Function != element.Function) leftCall = null;
                if (rightCall != null && rightCall.Function != element.Function) rightCall = null;
                
                if (leftCall != null && rightCall != null)
                {
                    constants += TransformMinMaxChain(leftCall, leavesSeen);
                    constants += TransformMinMaxChain(rightCall, leavesSeen);
                }
                else if(leftCall == null && rightCall == null)
                {
                    // When both arguments are leaves, each is added if it is new, and both are
                    // counted.
                    if(!leavesSeen.Contains(element.Parameters[0])) leavesSeen.AddLast(element.Parameters[0]);
                    if(!leavesSeen.Contains(element.Parameters[1])) leavesSeen.AddLast(element.Parameters[1]);
                    constants += 2;
                }
                else if(leftCall != null)
                {
                    // When only the left side is a chain, the right leaf is counted here but added
                    // after the left subtree's leaves, which keeps left-to-right order.
                    constants++;
                    constants += TransformMinMaxChain(leftCall, leavesSeen);
                    if (!leavesSeen.Contains(element.Parameters[1])) leavesSeen.AddLast(element.Parameters[1]);
                }
                else if(rightCall != null)
                {
                    // When only the right side is a chain, the left leaf is added before the right
                    // subtree is walked.
                    if (!leavesSeen.Contains(element.Parameters[0])) leavesSeen.AddLast(element.Parameters[0]);
                    constants++;
                    constants += TransformMinMaxChain(rightCall, leavesSeen);
                }
                return constants;
            }

            protected internal override Expression Transform(SamplingExpression element)
            {
                // A uniform or discrete uniform distribution over two equal bounds has a single
                // outcome, so it becomes that bound.
                if (element.Distribution == ProbabilityDistributionSymbol.DiscreteUniform || element.Distribution == ProbabilityDistributionSymbol.Uniform)
                {
                    if (element.Parameters.Length == 2 && element.Parameters[0].Equals(element.Parameters[1]))
                    {
                        return element.Parameters[0];
                    }
                }
                else if (element.Distribution == ProbabilityDistributionSymbol.Geometric && element.Parameters.Length == 1)
                {
                    // A geometric distribution whose parameter is literally 1 or 0 folds to the
                    // literal 0, placed at the parameter's location.
                    if(element.Parameters[0].Equals(NumericValue.One) || element.Parameters[0].Equals(NumericValue.Zero))
                    {
                        return new NumericValue(0, element.Parameters[0].Location);
                    }
                }

                return element;
            }

            protected internal override Expression Transform(IntegerCast element)
            {
                // A cast is dropped when its operand's type is already integer-assignable. A
                // literal integer simply loses the cast, and a non-integer literal becomes the
                // literal produced by converting its Rational to long.
                if (IntegerType.Instance.IsAssignableFrom(element.Expression.Type))
                {
                    return element.Expression;
                }
                else if (element.Expression is NumericValue)
                {
                    if ((element.Expression as NumericValue).Value.IsInteger)
                    {
                        return element.Expression;
                    }
                    else
                    {
                        return new NumericValue((long)(element.Expression as NumericValue).Value, element.Location);
                    }
                }
                return element;
            }
        }

        /// <summary>
        /// Optimizes an expression with the shared Optimizer instance.
        /// </summary>
        public static Expression Optimize(this Expression element)
	    {
            return Optimizer.Instance.Optimize(element);
	    }

        public static Assignment Optimize(this Assignment element)
        {
            // Both sides are optimized separately. The optimized left side must still be an
            // LValue, or the cast throws InvalidCastException. The index and location are carried
            // over unchanged.
            return new Assignment((LValue)Optimizer.Instance.Optimize(element.Left), Optimizer.Instance.Optimize(element.Right), element.Index, element.Location);
        }
    }
}
