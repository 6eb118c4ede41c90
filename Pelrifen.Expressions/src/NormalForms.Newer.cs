/*
 * Rewrites boolean expression trees into negation, conjunctive and disjunctive normal form, and
 * splits or rebuilds chains of one binary operator. ToCNF and ToDNF first push negations down to
 * the literals with ToNNF. They then recursively collect clauses into a HashSet, and finally fold
 * the set back into one expression with BooleanAnd.Combine or BooleanOr.Combine, using true or
 * false when the set is empty. The restrictTo flags limit which nodes are split; any node outside
 * them is kept whole as a single clause. The private converters return false when the whole form
 * collapses to its absorbing constant: false for CNF, true for DNF.
 */
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Expressions
{
    public static class NormalForms
    {
        /// <summary>
        /// Returns the leaves of a tree of T nodes in reverse left-to-right order. For example, for
        /// (a T b) T c the stack pops c first, then splits a T b and pops b, then a, giving [c, b,
        /// a].
        /// </summary>
        public static Expression[] Explode<T>(this Expression expression)
            where T : BinaryOperator
        {
            var operands = new List<Expression>();
            expression.Explode<T>(operands);
            return operands.ToArray();
        }

        private static void Explode<T>(this Expression expression, ICollection<Expression> clauses)
            where T : BinaryOperator
        {
            // An explicit stack keeps long operator chains from deepening the call stack.
            var stack = new Stack<Expression>();
            stack.Push(expression);

            while (stack.Count != 0)
            {
                var expr = stack.Pop();
                // Only nodes that are T, or derive from it, are split; any other operator,
                // including another BinaryOperator, becomes a leaf.
                if (expr is T op)
                {
                    stack.Push(op.Left);
                    stack.Push(op.Right);
                }
                else
                {
                    clauses.Add(expr);
                }
            }
        }

        #region CNF/DNF

        public static Expression ImplodeCNF(this IEnumerable<Expression> expressions, ILocation? defaultLocation)
        {
            // An empty clause list gives true, the value of an empty conjunction, placed at the
            // given location.
            return expressions.Implode(BooleanAnd.Combine) ?? new BooleanValue(true, defaultLocation);
        }

        public static Expression ImplodeDNF(this IEnumerable<Expression> expressions, ILocation? defaultLocation)
        {
            // An empty list gives false, the value of an empty disjunction.
            return expressions.Implode(BooleanOr.Combine) ?? new BooleanValue(false, defaultLocation);
        }

        /// <summary>
        /// Left fold: [a, b, c] becomes combine(combine(a, b), c). A single element is returned
        /// without calling combine, and an empty sequence gives null.
        /// </summary>
        public static Expression? Implode(this IEnumerable<Expression> expressions, Func<Expression, Expression, Expression> combine)
        {
            Expression? result = null;
            foreach (var expr in expressions)
            {
                if (result == null)
                {
                    result = expr;
                }
                else
                {
                    result = combine(result, expr);
                }
            }

            return result;
        }

        #endregion

        public static Expression ToCNF(this Expression expression, ExpressionClasses restrictTo = ExpressionClasses.None)
        {
            // The expression's own location is used only for the true fallback when no clauses
            // remain.
            return expression.ToCNFClauses(restrictTo).ImplodeCNF(expression.Location);
        }

        public static IEnumerable<Expression> ToCNFClauses(this Expression expression, ExpressionClasses restrictTo = ExpressionClasses.None)
        {
            // After NNF no BooleanAnd or BooleanOr sits under a BooleanNot, so the converter can
            // treat any BooleanNot as a literal.
            expression = expression.ToNNF();

            var clauses = new HashSet<Expression>();

            // A false result means the expression is false. The set was cleared, so the result
            // becomes {false}. A true expression leaves the set empty, which ImplodeCNF turns into
            // true.
            if (!expression.ConvertToCNF(clauses, restrictTo))
            {
                clauses.Add(new BooleanValue(false, expression.Location));
            }

            return clauses;
        }

        /// <summary>
        /// Adds the CNF clauses of an NNF expression to clauses and returns true. On false it
        /// clears the shared set and returns false. Because &amp;&amp; short-circuits, a false left
        /// child of an And skips the right child and also wipes clauses added earlier, matching x
        /// and false being false.
        /// </summary>
        private static bool ConvertToCNF(this Expression expression, HashSet<Expression> clauses, ExpressionClasses restrictTo)
        {
            // True is the identity of a conjunction, so it adds no clause.
            if (BooleanValue.True.Equals(expression))
            {
                return true;
            }

            if (BooleanValue.False.Equals(expression))
            {
                clauses.Clear();
                return false;
            }

            // With restrictTo None every node may be split; otherwise the node's class must share
            // a flag with restrictTo.
            if (restrictTo == ExpressionClasses.None || (expression.ExpressionClass & restrictTo) != 0)
            {
                if (expression is BooleanAnd and)
                {
                    // An And is split only when both children are in the restricted classes.
                    // Otherwise it falls through and is added whole as one clause.
                    if ((restrictTo == ExpressionClasses.None || ((and.Left.ExpressionClass & restrictTo) != 0 && (and.Right.ExpressionClass & restrictTo) != 0)))
                    {
                        return and.Left.ConvertToCNF(clauses, restrictTo) && and.Right.ConvertToCNF(clauses, restrictTo);
                    }
                }

                // Or is distributed over the children's clauses without checking the children's
                // classes. For example, (a and b) or (c and d) gives left {a, b} and right {c, d},
                // and so the clauses a or c, a or d, b or c and b or d.
                if (expression is BooleanOr or)
                {
                    var leftClauses = new HashSet<Expression>();
                    var leftSuccess = or.Left.ConvertToCNF(leftClauses, restrictTo);

                    var rightClauses = new HashSet<Expression>();
                    var rightSuccess = or.Right.ConvertToCNF(rightClauses, restrictTo);

                    // If one atom is false, the or evaluates to the other clauses directly
                    // If both atoms are non-empty, the or evaluates to the cross product of the clauses
                    // If both atoms are true, the or evaluates to true and we add no new clause
                    if (leftSuccess && rightSuccess)
                    {
                        foreach (var leftClause in leftClauses)
                        {
                            foreach (var rightClause in rightClauses)
                            {
                                clauses.Add(BooleanOr.Combine(leftClause, rightClause));
                            }
                        }
                        // If either side was true and produced no clauses, the product is empty
                        // and nothing is added, matching x or true being true.
                        return true;
                    }
                    else if (leftSuccess || rightSuccess)
                    {
                        clauses.UnionWith(leftSuccess ? leftClauses : rightClauses);
                        return true;
                    }
                    else
                    {
                        // Both sides false makes the Or false, so the shared set is cleared as for
                        // a false literal.
                        clauses.Clear();
                        return false;
                    }
                }
            }

            // Literals, BooleanNot nodes and any And or Or left unsplit by restrictTo each become
            // a single clause.
            clauses.Add(expression);
            return true;
        }

        public static Expression ToDNF(this Expression expression, ExpressionClasses restrictTo = ExpressionClasses.None)
        {
            return expression.ToDNFClauses(restrictTo).ImplodeDNF(expression.Location);
        }

        public static IEnumerable<Expression> ToDNFClauses(this Expression expression, ExpressionClasses restrictTo = ExpressionClasses.None)
        {
            expression = expression.ToNNF();

            var clauses = new HashSet<Expression>();

            if (!expression.ConvertToDNF(clauses, restrictTo))
            {
                // A false result means the expression is true, giving {true}. A false expression
                // leaves the set empty, which ImplodeDNF turns into false.
                clauses.Add(new BooleanValue(true, expression.Location));
            }

            return clauses;
        }

        /// <summary>
        /// Dual of ConvertToCNF: false is the identity and adds nothing, while true absorbs
        /// everything and clears the shared set.
        /// </summary>
        private static bool ConvertToDNF(this Expression expression, HashSet<Expression> clauses, ExpressionClasses restrictTo)
        {
            if (BooleanValue.False.Equals(expression))
            {
                return true;
            }

            if (BooleanValue.True.Equals(expression))
            {
                clauses.Clear();
                return false;
            }

            if (restrictTo == ExpressionClasses.None || (expression.ExpressionClass & restrictTo) != 0)
            {
                if (expression is BooleanOr orExpression)
                {
                    if ((restrictTo == ExpressionClasses.None || ((orExpression.Left.ExpressionClass & restrictTo) != 0 && (orExpression.Right.ExpressionClass & restrictTo) != 0)))
                    {
                        return orExpression.Left.ConvertToDNF(clauses, restrictTo) && orExpression.Right.ConvertToDNF(clauses, restrictTo);
                    }
                }

                // And is distributed over the children's DNF terms. For example, (a or b) and c
                // gives the terms a and c, and b and c.
                if (expression is BooleanAnd andExpression)
                {
                    var leftClauses = new HashSet<Expression>();
                    var leftSuccess = andExpression.Left.ConvertToDNF(leftClauses, restrictTo);

                    var rightClauses = new HashSet<Expression>();
                    var rightSuccess = andExpression.Right.ConvertToDNF(rightClauses, restrictTo);

                    // If one atom is true, the and evaluates to the other atom, directly
                    // If both atoms are non-trivial, the and evaluates to the cross product of the clauses
                    // If one atom is false, the and evaluates to false, and we add no new clauses
                    if (leftSuccess && rightSuccess)
                    {
                        foreach (var leftClause in leftClauses)
                        {
                            foreach (var rightClause in rightClauses)
                            {
                                clauses.Add(BooleanAnd.Combine(leftClause, rightClause));
                            }
                        }
                        return true;
                    }
                    else if (leftSuccess || rightSuccess)
                    {
                        clauses.UnionWith(leftSuccess ? leftClauses : rightClauses);
                        return true;
                    }
                    else
                    {
                        clauses.Clear();
                        return false;
                    }
                }
            }

            clauses.Add(expression);
            return true;
        }

        #region NNF

        public static Expression ToNNF(this Expression expression)
        {
            return expression.ToNNF(false);
        }

        /// <summary>
        /// negate carries the parity of the enclosing Nots, and De Morgan swaps And and Or under
        /// it. For example, not(not x or y) calls ToNNF(or, true), which gives And(x, not y).
        /// </summary>
        private static Expression ToNNF(this Expression expression, bool negate)
        {
            if (expression is BooleanAnd and)
            {
                var left = and.Left.ToNNF(negate);
                var right = and.Right.ToNNF(negate);

                if (negate)
                {
                    return new BooleanOr(left, right, and.Location);
                }
                else
                {
                    return new BooleanAnd(left, right, and.Location);
                }
            }
            else if (expression is BooleanOr or)
            {
                var left = or.Left.ToNNF(negate);
                var right = or.Right.ToNNF(negate);

                if (negate)
                {
                    return new BooleanAnd(left, right, or.Location);
                }
                else
                {
                    return new BooleanOr(left, right, or.Location);
                }
            }
            else if (expression is BooleanNot not)
            {
                // Each Not flips the parity, so a double negation cancels without building any
                // node.
                return not.Expression.ToNNF(!negate);
            }
            else
            {
                return negate ? expression.NegatedLiteralToNNF() : expression;
            }
        }

        /// <summary>
        /// A negated literal becomes a flipped BooleanValue or the Comparison's own Negate result.
        /// Anything else stays wrapped in a BooleanNot at its location.
        /// </summary>
        private static Expression NegatedLiteralToNNF(this Expression literal)
        {
            if (literal is BooleanValue value)
            {
                return new BooleanValue(!value.Value, value.Location);
            }
            else if (literal is Comparison comparison)
            {
                return comparison.Negate();
            }
            else
            {
                // Just keep it as a not expression
                return new BooleanNot(literal, literal.Location);
            }
        }

        #endregion

        #region Utilities

        private static bool IsLeaf(this Expression expression)
        {
            // Leaf means neither a boolean binary nor a boolean unary operator.
            return expression.IsAtomic() && expression is not BooleanUnaryOperator;
        }

        private static bool IsAtomic(this Expression expression)
        {
            // Atomic means anything that is not a boolean binary operator, so a BooleanNot counts
            // as atomic.
            return expression is not BooleanBinaryOperator;
        }

        #endregion
    }
}
