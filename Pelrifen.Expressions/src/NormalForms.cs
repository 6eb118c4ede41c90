/*
 * Converts boolean expressions into negation, conjunctive and disjunctive normal forms and
 * flattens or rebuilds operator chains. ToCNF and ToDNF run ToNNF, then collect clauses into a
 * HashSet through the recursive converters, then fold the set back together. While folding,
 * constants are simplified and an empty set becomes true (CNF) or false (DNF). Nodes created while
 * distributing or folding get a null location; only the NNF rewrite keeps the original node
 * locations. The restrictTo flags decide which nodes may be split, and every node outside them
 * stays whole as one clause.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions {
    public static class NormalForms {
        /// <summary>
        /// Gives the non-T leaves of a chain of T nodes; for x T (y T z) the stack pops y T z first
        /// and the result is [z, y, x].
        /// </summary>
        public static Expression[] Explode<T>(this Expression expression) where T : BinaryOperator {
            List<Expression> clauses = new List<Expression>();
            Explode<T>(expression, clauses);
            return clauses.ToArray();
        }
        private static void Explode<T>(Expression expression, ICollection<Expression> clauses) where T : BinaryOperator {
            Stack<Expression> stack = new Stack<Expression>();
            stack.Push(expression);
            while(stack.Count != 0) {
                Expression e = stack.Pop();
                // The as-cast means only T or derived nodes are split; every other node, including
                // other binary operators, is a leaf.
                T op = e as T;
                if(op == null) clauses.Add(e);
                else {
                    stack.Push(op.Left);
                    stack.Push(op.Right);
                }
            }
        }
        /// <summary>
        /// Folds clauses with And while simplifying constants. For example, [x, true, y] gives
        /// And(x, y), because combine(x, true) returns x. By contrast, [x, false, y] gives false,
        /// because combine(x, false) returns false and false then absorbs y.
        /// </summary>
        public static Expression ImplodeCNF(this IEnumerable<Expression> expressions, ILocation defaultLocation = null) {
            return Implode(
                expressions,
                delegate(Expression e1, Expression e2) {
                    // A false left side absorbs the right side, and a true right side is dropped,
                    // so the left side is kept.
                    if(
                        BooleanValue.False.Equals(e1) ||
                        BooleanValue.True.Equals(e2)
                    ) return e1;
                    if(
                        BooleanValue.True.Equals(e1) ||
                        BooleanValue.False.Equals(e2)
                    ) return e2;
                    // Combined nodes carry no location.
                    return new BooleanAnd(e1, e2, null);
                }
            ) ?? new BooleanValue(true, defaultLocation);
        }
        /// <summary>
        /// Dual of ImplodeCNF: true absorbs and false is dropped. [x, false, y] gives Or(x, y), and
        /// an empty list gives false.
        /// </summary>
        public static Expression ImplodeDNF(this IEnumerable<Expression> expressions, ILocation defaultLocation = null) {
            return Implode(
                expressions,
                delegate(Expression e1, Expression e2) {
                    if(
                        BooleanValue.True.Equals(e1) ||
                        BooleanValue.False.Equals(e2)
                    ) return e1;
                    if(
                        BooleanValue.False.Equals(e1) ||
                        BooleanValue.True.Equals(e2)
                    ) return e2;
                    return new BooleanOr(e1, e2, null);
                }
            ) ?? new BooleanValue(false, defaultLocation);
        }
        /// <summary>
        /// Left fold that returns null on an empty sequence; a single element is returned without
        /// calling combine.
        /// </summary>
        public static Expression Implode(this IEnumerable<Expression> expressions, Func<Expression, Expression, Expression> combine) {
            Expression result = null;
            foreach(Expression e in expressions) {
                if(result == null) result = e;
                else result = combine(result, e);
            }
            return result;
        }
        public static Expression ToCNF(this Expression expression, ExpressionClasses restrictTo = ExpressionClasses.None) {
            return ImplodeCNF(ToCNFClauses(expression, restrictTo), expression.Location);
        }
        public static IEnumerable<Expression> ToCNFClauses(this Expression expression, ExpressionClasses restrictTo = ExpressionClasses.None) {
            // After NNF, negation wraps only literals, so the converter never needs to look inside
            // a BooleanNot.
            expression = ToNNF(expression);
            HashSet<Expression> result = new HashSet<Expression>();
            // A false result means the whole expression is false; the set was cleared, so the
            // result is exactly {false}.
            if(!ConvertToCNF(expression, result, restrictTo)) result.Add(new BooleanValue(false, expression.Location));
            return result;
        }
        /// <summary>
        /// Returns true after adding CNF clauses of expression to the caller's set. Returns false,
        /// with the set cleared, when the expression is false. A false right child of an And
        /// therefore also discards clauses the left child already added.
        /// </summary>
        private static bool ConvertToCNF(Expression expression, HashSet<Expression> clauses, ExpressionClasses restrictTo) {
            // True adds no clause, being the identity of a conjunction.
            if(BooleanValue.True.Equals(expression)) return true;
            if(BooleanValue.False.Equals(expression)) {
                clauses.Clear();
                return false;
            }
            if(restrictTo == ExpressionClasses.None || (expression.ExpressionClass & restrictTo) != ExpressionClasses.None) {
                BooleanAnd and = expression as BooleanAnd;
                if(and != null) {
                    // && binds tighter than ||, so this reads: no restriction, or both children in
                    // the restricted classes.
                    if(restrictTo == ExpressionClasses.None || (and.Left.ExpressionClass & restrictTo) != ExpressionClasses.None && (and.Right.ExpressionClass & restrictTo) != ExpressionClasses.None) {
                        return ConvertToCNF(and.Left, clauses, restrictTo) && ConvertToCNF(and.Right, clauses, restrictTo);
                    }
                }
                BooleanOr or = expression as BooleanOr;
                if(or != null) {
                    HashSet<Expression> left = new HashSet<Expression>();
                    // Each side of an Or gets its own set, so a false side only clears its own set
                    // and not the caller's.
                    bool cnfLeft = ConvertToCNF(or.Left, left, restrictTo);
                    HashSet<Expression> right = new HashSet<Expression>();
                    bool cnfRight = ConvertToCNF(or.Right, right, restrictTo);
                    if(cnfLeft && cnfRight) {
                        foreach(Expression l in left) {
                            foreach(Expression r in right) {
                                // Cross product: left {a, b} and right {c} give the clauses a or c
                                // and b or c. A side with no clauses (true) gives none, matching x
                                // or true.
                                clauses.Add(new BooleanOr(l, r, null));
                            }
                        }
                        return true;
                    }
                    if(cnfLeft | cnfRight) {
                        // Exactly one side is false here, so the Or equals the other side and its
                        // clauses are taken unchanged.
                        clauses.UnionWith(cnfLeft ? left : right);
                        return true;
                    }
                    clauses.Clear();
                    return false;
                }
            }
            // Literals, BooleanNot nodes and unsplit And or Or nodes are kept as single clauses.
            clauses.Add(expression);
            return true;
        }

        public static Expression ToDNF(this Expression expression, ExpressionClasses restrictTo = ExpressionClasses.None) {
            return ImplodeDNF(ToDNFClauses(expression, restrictTo), expression.Location);
        }
        public static IEnumerable<Expression> ToDNFClauses(this Expression expression, ExpressionClasses restrictTo = ExpressionClasses.None) {
            expression = ToNNF(expression);
            HashSet<Expression> result = new HashSet<Expression>();
            // A false result means the expression is true, so the result is {true}. An empty set
            // means false once ImplodeDNF folds it.
            if(!ConvertToDNF(expression, result, restrictTo)) result.Add(new BooleanValue(true, expression.Location));
            return result;
        }
        /// <summary>
        /// Dual of ConvertToCNF: false adds nothing, true clears the set and returns false, Or
        /// children share the set, and And children are multiplied out.
        /// </summary>
        private static bool ConvertToDNF(Expression expression, HashSet<Expression> clauses, ExpressionClasses restrictTo) {
            if(BooleanValue.False.Equals(expression)) return true;
            if(BooleanValue.True.Equals(expression)) {
                clauses.Clear();
                return false;
            }
            if(restrictTo == ExpressionClasses.None || (expression.ExpressionClass & restrictTo) != ExpressionClasses.None) {
                BooleanOr or = expression as BooleanOr;
                if(or != null) {
                    if(restrictTo == ExpressionClasses.None || (or.Left.ExpressionClass & restrictTo) != ExpressionClasses.None && (or.Right.ExpressionClass & restrictTo) != ExpressionClasses.None) {
                        return ConvertToDNF(or.Left, clauses, restrictTo) && ConvertToDNF(or.Right, clauses, restrictTo);
                    }
                }
                BooleanAnd and = expression as BooleanAnd;
                if(and != null) {
                    HashSet<Expression> left = new HashSet<Expression>();
                    bool dnfLeft = ConvertToDNF(and.Left, left, restrictTo);
                    HashSet<Expression> right = new HashSet<Expression>();
                    bool dnfRight = ConvertToDNF(and.Right, right, restrictTo);
                    if(dnfLeft && dnfRight) {
                        foreach(Expression l in left) {
                            foreach(Expression r in right) {
                                // For example, (a or b) and c yields the terms a and c, and b and
                                // c, each with a null location.
                                clauses.Add(new BooleanAnd(l, r, null));
                            }
                        }
                        return true;
                    }
                    if(dnfLeft | dnfRight) {
                        clauses.UnionWith(dnfLeft ? left : right);
                        return true;
                    }
                    clauses.Clear();
                    return false;
                }
            }
            clauses.Add(expression);
            return true;
        }

        public static Expression ToNNF(this Expression expression) {
            return ToNNF(expression, false);
        }
        /// <summary>
        /// negate records whether an odd number of Nots encloses the node. Under negation And and
        /// Or swap and the children are negated; for example, not(x and not y) becomes Or(not x,
        /// y).
        /// </summary>
        private static Expression ToNNF(this Expression expression, bool negate) {
            BooleanAnd and = expression as BooleanAnd;
            if(and != null) {
                Expression left = ToNNF(and.Left, negate);
                Expression right = ToNNF(and.Right, negate);
                if(negate) return new BooleanOr(left, right, and.Location);
                else return new BooleanAnd(left, right, and.Location);
            }
            BooleanOr or = expression as BooleanOr;
            if(or != null) {
                Expression left = ToNNF(or.Left, negate);
                Expression right = ToNNF(or.Right, negate);
                if(negate) return new BooleanAnd(left, right, or.Location);
                else return new BooleanOr(left, right, or.Location);
            }
            BooleanNot not = expression as BooleanNot;
            // A Not is dropped and flips the parity, so not not x returns x itself.
            if(not != null) return ToNNF(not.Expression, !negate);
            if(!negate) return expression;
            // Reached only for a non-And, non-Or, non-Not node under negation.
            return NegatedLiteralToNNF(expression);
        }
        private static Expression NegatedLiteralToNNF(this Expression literal) {
            BooleanValue value = literal as BooleanValue;
            if(value != null) return new BooleanValue(!value.Value, value.Location);
            Comparison comparison = literal as Comparison;
            // Comparisons negate themselves; other literals are wrapped in a BooleanNot at their
            // own location.
            if(comparison != null) return comparison.Negate();
            return new BooleanNot(literal, literal.Location);
        }
        private static bool IsLeaf(this Expression expression) {
            // True for nodes that are neither boolean binary nor boolean unary operators.
            return expression.IsAtomic() && !(expression is BooleanUnaryOperator);
        }
        private static bool IsAtomic(this Expression expression) {
            // A BooleanNot counts as atomic here, since only boolean binary operators are
            // excluded.
            return !(expression is BooleanBinaryOperator);
        }
    }
}
