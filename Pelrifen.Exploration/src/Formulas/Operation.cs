/*
 * Represents a unary or binary operator node in a formula tree and carries it through every stage
 * the formula supports. Validated construction feeds binary serialization, evaluation over
 * Rational and bool values, and compilation into a LINQ expression tree. Rewrites cover bottom-up
 * replacement, constant folding, negation normal form and CNF/DNF clause extraction, and Format
 * prints the node using the precedence, associativity and position rules of an OperatorInfo. Most
 * operations recurse into the operands and rebuild nodes, but Optimize writes the optimized
 * children back into the existing operands array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Pelrifen.Exploration.Formulas
{
    using Serialization;

    public sealed class Operation : Formula
    {
        private readonly Operator op;
        /// <summary>
        /// Holds the array passed to the constructor itself, not a copy, so Optimize's in-place
        /// writes are seen by every holder of this array, including callers of Operands.
        /// </summary>
        private readonly Formula[] operands;

        /// <summary>
        /// Checks arity per operator: Not, Der, Sqrt and SampleExp need exactly one non-null
        /// operand, and every other listed operator needs exactly two. Any other value throws
        /// ArgumentException, including an operator byte from Deserialize that matches no case.
        /// </summary>
        public Operation(Operator op, params Formula[] operands)
        {
            this.op = op;
            this.operands = operands ?? throw new ArgumentNullException(nameof(operands));

            switch (op)
            {
                case Operator.Not:
                case Operator.Der:
                case Operator.Sqrt:
                case Operator.SampleExp:
                    if (operands.Length != 1 || operands[0] == null)
                        throw new ArgumentException();
                    break;

                case Operator.Eq:
                case Operator.Neq:
                case Operator.Lt:
                case Operator.Lte:
                case Operator.Gt:
                case Operator.Gte:
                case Operator.And:
                case Operator.Or:
                case Operator.Add:
                case Operator.Sub:
                case Operator.Mul:
                case Operator.Div:
                case Operator.Max:
                case Operator.Min:
                case Operator.SampleUni:
                    if (operands.Length != 2 || operands[0] == null || operands[1] == null)
                        throw new ArgumentException();
                    break;

                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Writes a type tag byte, the operator byte, the operand count as Int32, and then each
        /// operand recursively in order, so a tree is emitted in prefix order.
        /// </summary>
        public override void Serialize(BinaryWriter writer)
        {
            writer.Write((byte)FormulaType.Operation);
            writer.Write((byte)op);
            writer.Write(operands.Length);
            foreach (var operand in operands)
                operand.Serialize(writer);
        }

        /// <summary>
        /// Starts reading at the operator byte, so the caller must already have consumed the type
        /// tag that Serialize writes first. The rebuilt node passes through the constructor, so a
        /// stored operand count that does not fit the operator throws ArgumentException.
        /// </summary>
        public new static Formula Deserialize(BinaryReader reader)
        {
            var op = (Operator)reader.ReadByte();
            var operands = new Formula[reader.ReadInt32()];
            for (int i = 0; i < operands.Length; i++)
                operands[i] = Formula.Deserialize(reader);
            return new Operation(op, operands);
        }
        
        /// <summary>
        /// Concatenates the operands' indices without removing duplicates, so x + x yields the
        /// index of x twice.
        /// </summary>
        public override IEnumerable<int> Variables => operands.SelectMany(operand => operand.Variables);

        /// <summary>
        /// True when this node or any node below it uses the operator; the search stops at the
        /// first match.
        /// </summary>
        public override bool Contains(Operator op) => (this.op == op || operands.Any(operand => operand.Contains(op)));

        public override bool ContainsInterval => operands.Any(operand => operand.ContainsInterval);

        /// <summary>
        /// Works bottom-up: every operand is replaced first, a new node is built from the results,
        /// and the replacement function then sees that new node, never this instance.
        /// </summary>
        public override Formula Replace(Func<Formula, Formula> replacement)
        {
            return replacement(new Operation(op, operands.SelectArray(operand => operand.Replace(replacement))));
        }

        /// <summary>
        /// Arithmetic and ordering operators cast both results to Rational, and the logical
        /// operators cast to bool, so an operand of another type throws InvalidCastException. And
        /// and Or short-circuit, so the right operand is not evaluated once the left one decides
        /// the result. Der, the sampling operators and Sqrt, which falls to the default branch,
        /// throw InvalidOperationException.
        /// </summary>
        public override object Evaluate(Func<int, object> variableValues)
        {
            switch (Operator)
            {
                case Operator.Add:
                    return (Rational)operands[0].Evaluate(variableValues) + (Rational)operands[1].Evaluate(variableValues);
                case Operator.And:
                    return (bool)operands[0].Evaluate(variableValues) && (bool)operands[1].Evaluate(variableValues);
                case Operator.Der:
                    throw new InvalidOperationException();
                case Operator.Div:
                    return (Rational)operands[0].Evaluate(variableValues) / (Rational)operands[1].Evaluate(variableValues);
                case Operator.Eq:
                    // Uses object.Equals on the boxed results, so booleans and numbers both
                    // compare by value, and results of different types count as unequal instead of
                    // throwing.
                    return object.Equals(operands[0].Evaluate(variableValues), operands[1].Evaluate(variableValues));
                case Operator.Gt:
                    return (Rational)operands[0].Evaluate(variableValues) > (Rational)operands[1].Evaluate(variableValues);
                case Operator.Gte:
                    return (Rational)operands[0].Evaluate(variableValues) >= (Rational)operands[1].Evaluate(variableValues);
                case Operator.Lt:
                    return (Rational)operands[0].Evaluate(variableValues) < (Rational)operands[1].Evaluate(variableValues);
                case Operator.Lte:
                    return (Rational)operands[0].Evaluate(variableValues) <= (Rational)operands[1].Evaluate(variableValues);
                case Operator.Mul:
                    return (Rational)operands[0].Evaluate(variableValues) * (Rational)operands[1].Evaluate(variableValues);
                case Operator.Neq:
                    return !object.Equals(operands[0].Evaluate(variableValues), operands[1].Evaluate(variableValues));
                case Operator.Not:
                    return !(bool)operands[0].Evaluate(variableValues);
                case Operator.Or:
                    return (bool)operands[0].Evaluate(variableValues) || (bool)operands[1].Evaluate(variableValues);
                case Operator.Sub:
                    return (Rational)operands[0].Evaluate(variableValues) - (Rational)operands[1].Evaluate(variableValues);
                case Operator.Max:
                    return Rational.Max((Rational)operands[0].Evaluate(variableValues), (Rational)operands[1].Evaluate(variableValues));
                case Operator.Min:
                    return Rational.Min((Rational)operands[0].Evaluate(variableValues), (Rational)operands[1].Evaluate(variableValues));
                case Operator.SampleExp:
                case Operator.SampleUni:
                    throw new InvalidOperationException();
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Builds an expression tree from the compiled operands, and the Expression factory methods
        /// throw if the two operand types do not support the operator. Add, Sub and Mul use checked
        /// nodes, so integer overflow raises OverflowException when the compiled code runs. And and
        /// Or become AndAlso and OrElse, keeping short-circuit evaluation.
        /// </summary>
        public override Expression Compile(Func<int, Expression> getVariableAccessExpression)
        {
            switch (Operator)
            {
                case Operator.Add:
                    return Expression.AddChecked(operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.And:
                    return Expression.AndAlso(operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Der:
                    throw new InvalidOperationException();
                case Operator.Div:
                    // Divide has no checked form; for int operands it truncates toward zero and
                    // throws DivideByZeroException on a zero divisor at run time.
                    return Expression.Divide(operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Eq:
                    return Expression.Equal(operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Gt:
                    return Expression.GreaterThan(operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Gte:
                    return Expression.GreaterThanOrEqual(operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Lt:
                    return Expression.LessThan(operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Lte:
                    return Expression.LessThanOrEqual(operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Mul:
                    return Expression.MultiplyChecked(operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Neq:
                    return Expression.NotEqual(operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Not:
                    return Expression.Not(operands[0].Compile(getVariableAccessExpression));
                case Operator.Or:
                    return Expression.OrElse(operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Sub:
                    return Expression.SubtractChecked(operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Max:
                    Expression left = operands[0].Compile(getVariableAccessExpression);
                    Expression right = operands[1].Compile(getVariableAccessExpression);
                    // Calls Math.Max(int, int) only when both sides are int. Any other pair is
                    // passed to the public static Rational.Max, whose parameters must accept the
                    // operand types.
                    if (typeof(int).Equals(left.Type) && typeof(int).Equals(right.Type))
                    {
                        return Expression.Call(null, typeof(Math).GetMethod("Max", new[] { typeof(int), typeof(int) }), left, right);
                    }
                    return Expression.Call(null, typeof(Rational).GetMethod("Max", BindingFlags.Static | BindingFlags.Public), left, right);
                case Operator.Min:
                    Expression left2 = operands[0].Compile(getVariableAccessExpression);
                    Expression right2 = operands[1].Compile(getVariableAccessExpression);
                    if (typeof(int).Equals(left2.Type) && typeof(int).Equals(right2.Type))
                    {
                        return Expression.Call(null, typeof(Math).GetMethod("Min", new[] { typeof(int), typeof(int) }), left2, right2);
                    }
                    return Expression.Call(null, typeof(Rational).GetMethod("Min", BindingFlags.Static | BindingFlags.Public), left2, right2);
                case Operator.SampleExp:
                case Operator.SampleUni:
                    throw new InvalidOperationException();
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Adds the conjuncts of this subtree to the given set and returns false when the subtree
        /// could not be split. For And, both sides write into the same set, and because &amp;&amp;
        /// short-circuits, the right side is not visited once the left side fails.
        /// </summary>
        protected internal override bool GetCNFClauses(HashSet<Formula> clauses)
        {
            // traverse the syntax tree
            switch (op)
            {
                case Operator.And:
                    return operands[0].GetCNFClauses(clauses) && operands[1].GetCNFClauses(clauses);

                // Distributes Or over the clauses of both sides. For example, (a && b) || c gives
                // left {a, b} and right {c}, and the cross product adds a || c and b || c.
                case Operator.Or:
                    {
                        var left = new HashSet<Formula>();
                        var leftOK = operands[0].GetCNFClauses(left);

                        var right = new HashSet<Formula>();
                        var rightOK = operands[1].GetCNFClauses(right);

                        if (leftOK && rightOK)
                        {
                            foreach (var a in left)
                            {
                                foreach (var b in right)
                                    clauses.Add(new Operation(Operator.Or, new[] { a, b }));
                            }
                            return true;
                        }
                        else if (leftOK || rightOK)
                        {
                            clauses.UnionWith(leftOK ? left : right);
                            return true;
                        }
                        else
                        {
                            // Empties the caller's set as well, discarding clauses that sibling
                            // branches may already have added.
                            clauses.Clear();
                            return false;
                        }
                    }

                // Any other operator, including Not and the comparisons, is kept whole as a single
                // clause.
                default:
                    clauses.Add(this);
                    return true;
            }
        }

        /// <summary>
        /// Mirrors GetCNFClauses with the two connectives swapped. For example, (a || b) &amp;&amp;
        /// c gives left {a, b} and right {c}, so the set receives a &amp;&amp; c and b &amp;&amp;
        /// c.
        /// </summary>
        protected internal override bool GetDNFClauses(HashSet<Formula> clauses)
        {
            // traverse the syntax tree
            switch (op)
            {
                case Operator.Or:
                    return operands[0].GetDNFClauses(clauses) && operands[1].GetDNFClauses(clauses);

                case Operator.And:
                    {
                        var left = new HashSet<Formula>();
                        var leftOK = operands[0].GetDNFClauses(left);

                        var right = new HashSet<Formula>();
                        var rightOK = operands[1].GetDNFClauses(right);

                        if (leftOK && rightOK)
                        {
                            foreach (var a in left)
                            {
                                foreach (var b in right)
                                    clauses.Add(new Operation(Operator.And, new[] { a, b }));
                            }
                            return true;
                        }
                        else if (leftOK || rightOK)
                        {
                            clauses.UnionWith(leftOK ? left : right);
                            return true;
                        }
                        else
                        {
                            clauses.Clear();
                            return false;
                        }
                    }

                default:
                    clauses.Add(this);
                    return true;
            }
        }

        /// <summary>
        /// Pushes negation toward the leaves. And and Or swap under negation by De Morgan's laws,
        /// and Not flips the flag and disappears. For example, !(a &amp;&amp; !b) becomes !a || b:
        /// And under negate turns into Or, a turns into Not(a), and !b turns into b.
        /// </summary>
        public override Formula ToNNF(bool negate = false)
        {
            if (op == Operator.And)
            {
                var a = operands[0].ToNNF(negate);
                var b = operands[1].ToNNF(negate);
                if (negate)
                    return new Operation(Operator.Or, new[] { a, b });
                return new Operation(Operator.And, new[] { a, b });
            }
            else if (op == Operator.Or)
            {
                var a = operands[0].ToNNF(negate);
                var b = operands[1].ToNNF(negate);
                if (negate)
                    return new Operation(Operator.And, new[] { a, b });
                return new Operation(Operator.Or, new[] { a, b });
            }
            else if (op == Operator.Not)
            {
                return operands[0].ToNNF(!negate);
            }
            else if (negate == false)
            {
                return this;
            }
            else
            {
                // Any other node is wrapped in Not and then optimized, which turns a negated
                // comparison into its complement, such as !(x < y) into x >= y.
                return new Operation(Operator.Not, new[] { (Formula)this }).Optimize();
            }
        }

        public override int GetHashCode()
        {
            // Folds operand hashes with multiplier 31 in unchecked arithmetic, so the order of
            // operands matters. With operands hashing to p and q, h = ((943620874 + hash(op)) * 31
            // + p) * 31 + q.
            var h = 943620874 + op.GetHashCode();
            foreach (var operand in operands)
                h = h * 31 + operand.GetHashCode();
            return h;
        }

        public override bool Equals(Formula other)
        {
            // Structural equality: the same operator and an element-wise equal operand sequence of
            // the same length.
            return other is Operation a && a.op == op && a.operands.SequenceEqual(operands);
        }

        /// <summary>
        /// Optimizes the children first and stores the results back into the operands array, then
        /// applies at most one local rewrite to this node. It returns this when no rule matches, so
        /// the result may be this node, one of its operands, or a new node.
        /// </summary>
        public override Formula Optimize()
        {
            for (int i = 0; i < operands.Length; ++i)
                operands[i] = operands[i].Optimize();

            switch (op)
            {
                case Operator.Eq:
                    {
                        // v == v --> true
                        if (operands[0].Equals(operands[1]))
                            return Boolean.True;
                        break;
                    }

                case Operator.Neq:
                    {
                        // v != v --> false
                        if (operands[0].Equals(operands[1]))
                            return Boolean.False;
                        break;
                    }

                case Operator.And:
                    {
                        // true && x --> x, x && false --> false
                        if (ReferenceEquals(operands[0], Boolean.True) || ReferenceEquals(operands[1], Boolean.False))
                            return operands[1];
                        // false && x --> false, x && true --> x
                        else if (ReferenceEquals(operands[0], Boolean.False) || ReferenceEquals(operands[1], Boolean.True))
                            return operands[0];
                        break;
                    }

                case Operator.Or:
                    {
                        // false || x --> x, x || true --> true
                        if (ReferenceEquals(operands[0], Boolean.False) || ReferenceEquals(operands[1], Boolean.True))
                            return operands[1];
                        // true || x --> true, x || false --> x
                        else if (ReferenceEquals(operands[0], Boolean.True) || ReferenceEquals(operands[1], Boolean.False))
                            return operands[0];
                        break;
                    }

                case Operator.Not:
                    {
                        if (ReferenceEquals(operands[0], Boolean.False))
                            return Boolean.True;
                        else if (ReferenceEquals(operands[0], Boolean.True))
                            return Boolean.False;
                        // Negating a comparison yields the complementary comparison built over the
                        // same operand array. Negations of other operations stay as they are.
                        if (operands[0] is Operation op_operand)
                        {
                            if (op_operand.op == Operator.Eq)
                                return new Operation(Operator.Neq, op_operand.operands);
                            else if (op_operand.op == Operator.Neq)
                                return new Operation(Operator.Eq, op_operand.operands);
                            else if (op_operand.op == Operator.Lt)
                                return new Operation(Operator.Gte, op_operand.operands);
                            else if (op_operand.op == Operator.Lte)
                                return new Operation(Operator.Gt, op_operand.operands);
                            else if (op_operand.op == Operator.Gt)
                                return new Operation(Operator.Lte, op_operand.operands);
                            else if (op_operand.op == Operator.Gte)
                                return new Operation(Operator.Lt, op_operand.operands);
        }
                        break;
                    }

                case Operator.Add:
                    {
                        // 0 + x --> x
                        if (operands[0] is Number num0 && num0.Value == Rational.Zero)
                            return operands[1];
                        else if (operands[1] is Number num1 && num1.Value == Rational.Zero)
                            return operands[0];
                        // x + y --> z
                        else if (operands[0] is Number numX && operands[1] is Number numY)
                            return new Number(numX.Value + numY.Value);
                        break;
                    }

                case Operator.Sub:
                    {
                        // x - 0 --> x
                        if (operands[1] is Number num0 && num0.Value == Rational.Zero)
                            return operands[0];
                        // x - y --> z
                        else if (operands[0] is Number numX && operands[1] is Number numY)
                            return new Number(numX.Value - numY.Value);
                        break;
                    }

                case Operator.Mul:
                    {
                        // 1 * x --> x
                        if (operands[0] is Number num0 && num0.Value == Rational.One)
                            return operands[1];
                        else if (operands[1] is Number num1 && num1.Value == Rational.One)
                            return operands[0];
                        // x * y --> z
                        else if (operands[0] is Number numX && operands[1] is Number numY)
                            return new Number(numX.Value* numY.Value);
                        break;
                    }

                case Operator.Div:
                    {
                        // x / 1 --> x
                        if (operands[1] is Number num1 && num1.Value == Rational.One)
                            return operands[0];
                        // x / y --> z
                        else if (operands[0] is Number numX && operands[1] is Number numY)
                            return new Number(numX.Value / numY.Value);
                        break;
                    }

                case Operator.Max:
                    {
                        // Returns one of the existing Number nodes instead of a new one, and picks
                        // the left one on a tie.
                        if (operands[0] is Number left && operands[1] is Number right)
                            return ((left.Value >= right.Value) ? left : right);
                        break;
                    }

                case Operator.Min:
                    {
                        if (operands[0] is Number left && operands[1] is Number right)
                            return ((left.Value <= right.Value) ? left : right);
                        break;
                    }

                case Operator.Sqrt:
                    {
                        // Only sqrt(1) is folded, to Number.One; other constant arguments stay
                        // unevaluated.
                        if (operands[0] is Number num && num.Value == 1)
                            return Number.One;
                        break;
                    }

                case Operator.SampleUni:
                    {
                        // A uniform sample whose two bounds are the same number collapses to that
                        // number.
                        if (operands[0] is Number left && operands[1] is Number right && left.Value == right.Value)
                            return left;
                        break;
                    }
            }

            return this;
        }

        /// <summary>
        /// Chooses the layout from opInfo.GetPosition. Prefix writes the operator name followed by
        /// the comma-separated operands, so max(a, b) prints as "max(a, b)" because a multi-operand
        /// prefix operator is always bracketed. Not(a &amp;&amp; b) prints as "!(a &amp;&amp; b)",
        /// since And's precedence -5 is not above Not's 0.
        /// </summary>
        public override void Format(ITextStream stream, OperatorInfo opInfo, Func<int, string> getVariableName, Func<int, string> getConstantName, IFormatProvider provider)
        {
            switch (opInfo.GetPosition(op))
            {
                case OperatorPosition.Prefix:
                    {
                        stream.Write(opInfo.ToString(op));

                        bool brackets = NeedsBrackets(operands[0], left: false);
                        if (brackets)
                            stream.Write('(');

                        for (int i = 0; i < operands.Length; ++i)
                        {
                            if (i != 0)
                                stream.Write(", ");
                            operands[i].Format(stream, opInfo, getVariableName, getConstantName, provider);
                        }

                        if (brackets)
                            stream.Write(')');
                        break;
                    }

                // Used for Der: the operands come first, then the operator text, so Der(a + b)
                // prints as "(a + b)'".
                case OperatorPosition.Postfix:
                    {
                        bool brackets = NeedsBrackets(operands[0], left: true);
                        if (brackets)
                            stream.Write('(');

                        for (int i = 0; i < operands.Length; ++i)
                        {
                            if (i != 0)
                                stream.Write(", ");
                            operands[i].Format(stream, opInfo, getVariableName, getConstantName, provider);
                        }

                        if (brackets)
                            stream.Write(')');
                        stream.Write(opInfo.ToString(op));
                        break;
                    }

                case OperatorPosition.Infix:
                    {
                        // Infix layout supports only two operands; any other count throws.
                        if (operands.Length != 2)
                            throw new InvalidOperationException();

                        bool leftBrackets = NeedsBrackets(operands[0], left: true);
                        if (leftBrackets)
                            stream.Write('(');
                        operands[0].Format(stream, opInfo, getVariableName, getConstantName, provider);
                        if (leftBrackets)
                            stream.Write(')');

                        stream.Write(' ')
                            .Write(opInfo.ToString(op))
                            .Write(' ');

                        bool rightBrackets = NeedsBrackets(operands[1], left: false);
                        if (rightBrackets)
                            stream.Write('(');
                        operands[1].Format(stream, opInfo, getVariableName, getConstantName, provider);
                        if (rightBrackets)
                            stream.Write(')');

                        break;
                    }

                default:
                    {
                        throw new InvalidOperationException();
                    }
            }

            // Decides whether an operand is wrapped in brackets, and for prefix and postfix nodes
            // that choice covers the whole operand list. A child with strictly higher precedence
            // needs none. A child with the same operator needs none only if the operator
            // associates on that side, so a - b - c stays bare while a - (b - c) keeps its
            // brackets. Any other child Operation is bracketed, such as (a + b) - c, where Add and
            // Sub share precedence.
            bool NeedsBrackets(Formula subFormula, bool left)
            {
                if (operands.Length != 1 && opInfo.GetPosition(op) != OperatorPosition.Infix)
                    return true;
                if (subFormula is Operation subOp)
                {
                    if (opInfo.GetPrecedence(subOp.op) > opInfo.GetPrecedence(op))
                        return false;
                    else if (op == subOp.op)
                        return left ? !opInfo.IsLeftAssociative(op) : !opInfo.IsRightAssociative(op);
                    return true;
                }
                // Children that are not Operation nodes, such as variables and numbers, are never
                // bracketed.
                return false;
            }
        }

        /// <summary>
        /// Returns the internal array itself, so changes made by a caller alter this node.
        /// </summary>
        public Formula[] Operands => operands;

        public Operator Operator => op;
    }
}
