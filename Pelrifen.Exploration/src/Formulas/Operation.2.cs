/*
 * Represents an operator applied to operand formulas as one node in a formula tree. It provides
 * recursive serialization, evaluation over Rational and bool values, and compilation to LINQ
 * expression trees. It also supports normal-form conversion (CNF and DNF clause sets, NNF) and
 * constant-folding simplification, as well as text formatting driven by an OperatorInfo table for
 * precedence, associativity and position. Each recursive method walks the operands and defers to
 * their own overrides. Optimize rewrites the operands array in place, and that array is the same
 * one the constructor received and Operands returns.
 */
using Pelrifen.Collections;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

namespace Pelrifen.Exploration.Formulas
{
    public sealed class Operation : Formula
    {
        /// <summary>
        /// Fixed when the node is built, and checked against the operand count in the constructor.
        /// </summary>
        private readonly Operator op;

        /// <summary>
        /// Kept by reference, not copied. Changes made through the caller's array, Operands or
        /// Optimize are visible in this node.
        /// </summary>
        private readonly Formula[] operands;

        /// <summary>
        /// Enforces arity: Not and Der take exactly one operand, the comparison, logical,
        /// arithmetic, Max and Min operators take exactly two, and any other operator value throws
        /// ArgumentException. Null operands throws ArgumentNullException, but null elements are not
        /// checked.
        /// </summary>
        public Operation(Operator op, Formula[] operands)
        {
            if (operands == null) throw new ArgumentNullException(nameof(operands));

            this.op = op;
            this.operands = operands;

            switch (op)
            {
                case Operator.Not:
                case Operator.Der:
                    if (operands.Length != 1)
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
                    if (operands.Length != 2)
                        throw new ArgumentException();
                    break;

                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Writes the Kind.Operation tag byte, the operator as one byte, the operand count as
        /// Int32, and then each operand recursively in order.
        /// </summary>
        public override void Serialize(BinaryWriter writer)
        {
            writer.Write((byte)Kind.Operation);
            writer.Write((byte)op);
            writer.Write(operands.Length);

            foreach (var operand in operands)
                operand.Serialize(writer);
        }

        /// <summary>
        /// Starts at the operator byte, so the Kind tag written by Serialize must already have been
        /// read by the caller. The count read here passes through the constructor, so a bad count
        /// throws ArgumentException only after all operands have been read.
        /// </summary>
        public static Formula Deserialize(BinaryReader reader)
        {
            var op = (Operator)reader.ReadByte();
            var operands = new Formula[reader.ReadInt32()];

            for (int i = 0; i < operands.Length; i++)
                operands[i] = Formula.Deserialize(reader);

            return new Operation(op, operands);
        }

        /// <summary>
        /// Concatenates the operands' variable indices without removing duplicates. For example, x
        /// + x yields x's index twice.
        /// </summary>
        public override IEnumerable<int> Variables => operands.SelectMany(operand => operand.Variables);

        /// <summary>
        /// True if this node or any node below it uses the given operator.
        /// </summary>
        public override bool Contains(Operator op)
        {
            return this.op == op || operands.Any(operand => operand.Contains(op));
        }

        /// <summary>
        /// This node adds nothing of its own: the result is true only if some operand reports an
        /// interval.
        /// </summary>
        public override bool ContainsInterval => operands.Any(operand => operand.ContainsInterval);

        /// <summary>
        /// Rebuilds the tree bottom-up. Each operand is replaced first, then the callback is
        /// applied to a new Operation made from the replaced operands, so it sees children that
        /// have already been replaced.
        /// </summary>
        public override Formula Replace(Func<Formula, Formula> replacement)
        {
            return replacement(new Operation(op, operands.SelectArray(operand => operand.Replace(replacement))));
        }

        /// <summary>
        /// Evaluates both operands eagerly, except that And and Or short-circuit through &amp;&amp;
        /// and ||. Arithmetic and ordering cast each result to Rational and logic casts to bool, so
        /// a value of another type throws InvalidCastException. Der cannot be evaluated and throws.
        /// </summary>
        public override object Evaluate(Func<int, object> variableValues)
        {
            switch (Operator)
            {
                case Operator.Add    : return (Rational)operands[0].Evaluate(variableValues) +  (Rational)operands[1].Evaluate(variableValues);
                case Operator.And    : return (bool)    operands[0].Evaluate(variableValues) && (bool)    operands[1].Evaluate(variableValues);
                case Operator.Der    : throw new InvalidOperationException();
                case Operator.Div    : return (Rational)operands[0].Evaluate(variableValues) /  (Rational)operands[1].Evaluate(variableValues);
                // Uses object.Equals on the boxed results, so a Rational compared with a bool, or
                // values of different types, gives false rather than throwing.
                case Operator.Eq     : return        Equals(operands[0].Evaluate(variableValues),     operands[1].Evaluate(variableValues));
                case Operator.Gt     : return (Rational)operands[0].Evaluate(variableValues) >  (Rational)operands[1].Evaluate(variableValues);
                case Operator.Gte    : return (Rational)operands[0].Evaluate(variableValues) >= (Rational)operands[1].Evaluate(variableValues);
                case Operator.Lt     : return (Rational)operands[0].Evaluate(variableValues) <  (Rational)operands[1].Evaluate(variableValues);
                case Operator.Lte    : return (Rational)operands[0].Evaluate(variableValues) <= (Rational)operands[1].Evaluate(variableValues);
                case Operator.Mul    : return (Rational)operands[0].Evaluate(variableValues) *  (Rational)operands[1].Evaluate(variableValues);
                case Operator.Neq    : return       !Equals(operands[0].Evaluate(variableValues),     operands[1].Evaluate(variableValues));
                case Operator.Not    : return       !(bool)operands[0].Evaluate(variableValues);
                case Operator.Or     : return        (bool)operands[0].Evaluate(variableValues) || (bool)operands[1].Evaluate(variableValues);
                case Operator.Sub    : return (Rational)operands[0].Evaluate(variableValues) -  (Rational)operands[1].Evaluate(variableValues);
                case Operator.Max    : return Rational.Max((Rational)operands[0].Evaluate(variableValues), (Rational)operands[1].Evaluate(variableValues));
                case Operator.Min    : return Rational.Min((Rational)operands[0].Evaluate(variableValues), (Rational)operands[1].Evaluate(variableValues));
                default              : throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Builds an expression tree from the variable-access expressions the caller supplies. Add,
        /// Sub and Mul use the checked factories, so integer overflow raises OverflowException at
        /// run time; Div is not checked. The operand expression types must suit each factory, which
        /// throws at build time otherwise.
        /// </summary>
        public override Expression Compile(Func<int, Expression> getVariableAccessExpression)
        {
            switch (Operator)
            {
                case Operator.Add    : return Expression.AddChecked         (operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.And    : return Expression.AndAlso            (operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Der    : throw new InvalidOperationException();
                case Operator.Div    : return Expression.Divide             (operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Eq     : return Expression.Equal              (operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Gt     : return Expression.GreaterThan        (operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Gte    : return Expression.GreaterThanOrEqual (operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Lt     : return Expression.LessThan           (operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Lte    : return Expression.LessThanOrEqual    (operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Mul    : return Expression.MultiplyChecked    (operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Neq    : return Expression.NotEqual           (operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Not    : return Expression.Not                (operands[0].Compile(getVariableAccessExpression));
                case Operator.Or     : return Expression.OrElse             (operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                case Operator.Sub    : return Expression.SubtractChecked    (operands[0].Compile(getVariableAccessExpression), operands[1].Compile(getVariableAccessExpression));
                // When both sides compile to int, Math.Max(int, int) is called. Any other types go
                // to Rational's public static Max, so those operands must match that method's
                // parameters.
                case Operator.Max    : {
                    var left  = operands[0].Compile(getVariableAccessExpression);
                    var right = operands[1].Compile(getVariableAccessExpression);
                    return typeof(int).Equals(left.Type) && typeof(int).Equals(right.Type)
                        ? Expression.Call(null, typeof(Math).GetMethod("Max", new Type[] { typeof(int), typeof(int) }), left, right)
                        : Expression.Call(null, typeof(Rational).GetMethod("Max", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static), left, right);
                }
                // Same type dispatch as Max: Math.Min for two ints, otherwise Rational's public
                // static Min.
                case Operator.Min    : {
                    var left  = operands[0].Compile(getVariableAccessExpression);
                    var right = operands[1].Compile(getVariableAccessExpression);
                    return typeof(int).Equals(left.Type) && typeof(int).Equals(right.Type)
                        ? Expression.Call(null, typeof(Math).GetMethod("Min", new Type[] { typeof(int), typeof(int) }), left, right)
                        : Expression.Call(null, typeof(Rational).GetMethod("Min", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static), left, right);
                }
                default              : throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Collects clauses whose conjunction stands for this formula, treating any node that is
        /// neither And nor Or as a single clause. Returns false after clearing the set when no
        /// clauses could be produced.
        /// </summary>
        protected internal override bool GetCNFClauses(HashSet<Formula> clauses)
        {
            if (op == Operator.And)
            {
                // Both sides add to the same set. Because && short-circuits, the right side is not
                // visited once the left side fails.
                return operands[0].GetCNFClauses(clauses) && operands[1].GetCNFClauses(clauses);
            }
            if (op == Operator.Or)
            {
                // Each side is collected into its own set so the two sets can be distributed
                // pairwise. For example, (a && b) || c gives left {a, b} and right {c}, which
                // become the clauses a || c and b || c.
                var left = new HashSet<Formula>();
                var success0 = operands[0].GetCNFClauses(left);

                var right = new HashSet<Formula>();
                var success1 = operands[1].GetCNFClauses(right);

                if (success0 && success1)
                {
                    foreach (var leftClause in left)
                        foreach (var rightClause in right)
                            clauses.Add(new Operation(Operator.Or, new[] { leftClause, rightClause }));
                    return true;
                }
                else if (success0 || success1)
                {
                    // When only one side produced clauses, only that side's clauses are added.
                    clauses.UnionWith(success0 ? left : right);
                    return true;
                }
                else
                {
                    clauses.Clear();
                    return false;
                }
            }
            else
            {
                // Leaves, comparisons and all other operators go in unchanged as one clause.
                clauses.Add(this);
                return true;
            }
        }

        /// <summary>
        /// Mirrors GetCNFClauses with the roles of And and Or swapped. The set holds disjuncts, And
        /// is distributed over the two sides' sets, and other nodes are single terms.
        /// </summary>
        protected internal override bool GetDNFClauses(HashSet<Formula> clauses)
        {
            if (op == Operator.Or)
            {
                return operands[0].GetDNFClauses(clauses) && operands[1].GetDNFClauses(clauses);
            }
            if (op == Operator.And)
            {
                var left = new HashSet<Formula>();
                var success0 = operands[0].GetDNFClauses(left);

                var right = new HashSet<Formula>();
                var success1 = operands[1].GetDNFClauses(right);

                if (success0 && success1)
                {
                    foreach (var leftClause in left)
                        foreach (var rightClause in right)
                            clauses.Add(new Operation(Operator.And, new[] { leftClause, rightClause }));
                    return true;
                }
                else if (success0 || success1)
                {
                    clauses.UnionWith(success0 ? left : right);
                    return true;
                }
                else
                {
                    clauses.Clear();
                    return false;
                }
            }
            else
            {
                clauses.Add(this);
                return true;
            }
        }

        /// <summary>
        /// Pushes negation down to the leaves using De Morgan's laws. The negate flag tracks
        /// whether an odd number of Nots lies above this node. For example, !(a &lt; b &amp;&amp; c
        /// == d) becomes (a &gt;= b) || (c != d), because each negated comparison leaf is wrapped
        /// in Not and then optimized into its complement.
        /// </summary>
        public override Formula ToNNF(bool negate = false)
        {
            if (op == Operator.And)
            {
                var left = operands[0].ToNNF(negate);
                var right = operands[1].ToNNF(negate);
                return negate
                    ? (Formula)new Operation(Operator.Or,  new[] { left, right })
                    : (Formula)new Operation(Operator.And, new[] { left, right });
            }
            else if (op == Operator.Or)
            {
                var left = operands[0].ToNNF(negate);
                var right = operands[1].ToNNF(negate);
                return negate
                    ? (Formula)new Operation(Operator.And, new[] { left, right })
                    : (Formula)new Operation(Operator.Or,  new[] { left, right });
            }
            else if (op == Operator.Not)
            {
                // A Not node disappears: its operand is converted with the flag flipped, so a
                // double negation cancels.
                return operands[0].ToNNF(!negate);
            }
            else
            {
                // Other nodes are kept whole. When negated, Optimize turns Not of a comparison
                // into the complementary comparison; any other node stays wrapped in Not.
                return negate
                    ? (Formula)new Operation(Operator.Not, new[] { this }).Optimize()
                    : (Formula)this;
            }
        }

        /// <summary>
        /// Seeds with a constant plus the operator's hash, then folds in each operand as hash * 31
        /// + operandHash in order. Operand order therefore matters, and nodes that Equals considers
        /// equal get the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 943620874;

            hashCode += op.GetHashCode();

            foreach (var operand in operands)
                hashCode = hashCode * 31 + operand.GetHashCode();

            return hashCode;
        }

        /// <summary>
        /// Structural equality: same operator and pairwise-equal operands in the same order, so a +
        /// b and b + a are not equal.
        /// </summary>
        public override bool Equals(Formula other)
        {
            return other is Operation operation && operation.op == op && operation.operands.SequenceEqual(operands);
        }

        /// <summary>
        /// Simplifies bottom-up. The children are optimized first and written back into the shared
        /// operands array, and then only this node is checked for one local rewrite. When no rule
        /// applies, this same node is returned.
        /// </summary>
        public override Formula Optimize()
        {
            for (int i = 0; i < operands.Length; i++)
                operands[i] = operands[i].Optimize();

            switch (op)
            {
                case Operator.Eq:
                    // Structurally identical sides are taken as equal without evaluating them, so
                    // x == x becomes True and x != x becomes False.
                    if (operands[0].Equals(operands[1]))
                        return Boolean.True;
                    break;

                case Operator.Neq:
                    if (operands[0].Equals(operands[1]))
                        return Boolean.False;
                    break;

                case Operator.And:
                    // The first test catches True && b and a && False, returning the right operand
                    // (b, or False). The second catches False && b and a && True, returning the
                    // left operand. Or below is the dual.
                    if (operands[0] == Boolean.True || operands[1] == Boolean.False)
                        return operands[1];
                    if (operands[0] == Boolean.False || operands[1] == Boolean.True)
                        return operands[0];
                    break;

                case Operator.Or:
                    if (operands[0] == Boolean.False || operands[1] == Boolean.True)
                        return operands[1];
                    if (operands[0] == Boolean.True || operands[1] == Boolean.False)
                        return operands[0];
                    break;

                case Operator.Not:
                    if (operands[0] == Boolean.False)
                        return Boolean.True;
                    if (operands[0] == Boolean.True)
                        return Boolean.False;
                    // Removes a Not over a comparison by switching to its complement. For example,
                    // !(x < 3) becomes x >= 3. The new node shares the inner node's operands
                    // array.
                    if (operands[0] is Operation innerOperation)
                    {
                        switch (innerOperation.op)
                        {
                            case Operator.Eq  : return new Operation(Operator.Neq, innerOperation.operands);
                            case Operator.Neq : return new Operation(Operator.Eq,  innerOperation.operands);
                            case Operator.Lt  : return new Operation(Operator.Gte, innerOperation.operands);
                            case Operator.Lte : return new Operation(Operator.Gt,  innerOperation.operands);
                            case Operator.Gt  : return new Operation(Operator.Lte, innerOperation.operands);
                            case Operator.Gte : return new Operation(Operator.Lt,  innerOperation.operands);
                        }
                    }
                    break;

                case Operator.Add:
                    // Drops an additive zero on either side, and folds two numbers into one. For
                    // example, 2 + 3 becomes Number(5).
                    if (operands[0] is Number left0 && left0.Value == 0)
                        return operands[1];
                    if (operands[1] is Number right0 && right0.Value == 0)
                        return operands[0];
                    if (operands[0] is Number rationalAdd0 && operands[1] is Number rationalAdd1)
                        return new Number(rationalAdd0.Value + rationalAdd1.Value);
                    break;

                case Operator.Sub:
                    // Only a right-hand zero is dropped, since 0 - x is not x.
                    if (operands[1] is Number right1 && right1.Value == 0)
                        return operands[0];
                    if (operands[0] is Number rationalSub0 && operands[1] is Number rationalSub1)
                        return new Number(rationalSub0.Value - rationalSub1.Value);
                    break;

                case Operator.Mul:
                    if (operands[0] is Number left2 && left2.Value == 1)
                        return operands[1];
                    if (operands[1] is Number right2 && right2.Value == 1)
                        return operands[0];
                    if (operands[0] is Number leftMul && operands[1] is Number rightMul)
                        return new Number(leftMul.Value * rightMul.Value);
                    break;

                case Operator.Div:
                    if (operands[1] is Number right3 && right3.Value == 1)
                        return operands[0];
                    // Folds two numeric constants using Rational division. For example, 6 / 3
                    // becomes Number(2).
                    if (operands[0] is Number left3 && operands[1] is Number right4)
                        return new Number(left3.Value / right4.Value);
                    break;

                case Operator.Max:
                    // Returns one of the existing Number operands rather than a new one; on a tie
                    // the left operand is returned.
                    if (operands[0] is Number left5 && operands[1] is Number right5)
                        return left5.Value >= right5.Value ? left5 : right5;
                    break;

                case Operator.Min:
                    if (operands[0] is Number left6 && operands[1] is Number right6)
                        return left6.Value <= right6.Value ? left6 : right6;
                    break;
            }

            return this;
        }

        /// <summary>
        /// Writes the operator text where OperatorInfo places it, adding brackets only where the
        /// child's precedence and the associativity rules require them.
        /// </summary>
        public override void Format(ITextStream stream, OperatorInfo opInfo, Func<int, string> getVariableName, IFormatProvider provider)
        {
            // Decides whether one operand must be bracketed when this node is written. With two
            // operands and prefix or postfix placement, such as max and min, it always says yes,
            // giving max(a, b). Otherwise only an Operation child can need brackets.
            bool needsBrackets(Formula subFormula, bool left)
            {
                if (operands.Length == 1 || opInfo.GetPosition(op) == OperatorPosition.Infix)
                {
                    // A child of lower or equal precedence needs brackets. For example, in (a + b)
                    // * c the Add child (-2) sits under Mul (-1).
                    if (subFormula is Operation operation && opInfo.GetPrecedence(operation.op) <= opInfo.GetPrecedence(op))
                    {
                        // When the child has the same operator, associativity on that side
                        // decides. a * b * c stays unbracketed on the left because Mul is
                        // left-associative, and a + (b + c) prints as a + b + c because Add is
                        // also right-associative.
                        if (op == operation.op)
                            return left ? !opInfo.IsLeftAssociative(op) : !opInfo.IsRightAssociative(op);
                        else
                            return true;
                    }
                    return false;
                }
                return true;
            }

            bool brackets;
            switch (opInfo.GetPosition(op))
            {
                case OperatorPosition.Prefix:
                    // Prefix form, for example !(a && b) or max(a, b). Only the first operand is
                    // passed to needsBrackets, and the brackets wrap the whole comma-separated
                    // list.
                    stream.Write(opInfo.ToString(op));

                    brackets = needsBrackets(operands[0], false);
                    if (brackets)
                        stream.Write('(');

                    for (int i = 0; i < operands.Length; i++)
                    {
                        if (i != 0)
                            stream.Write(", ");
                        operands[i].Format(stream, opInfo, getVariableName, provider);
                    }

                    if (brackets)
                        stream.Write(')');
                    break;

                case OperatorPosition.Postfix:
                    // Postfix form, used for Der. A single operand is bracketed only if it is an
                    // operation of precedence at most Der's, so x' stays plain and (x + y)' is
                    // bracketed.
                    brackets = needsBrackets(operands[0], true);
                    if (brackets)
                        stream.Write('(');

                    for (int i = 0; i < operands.Length; i++)
                    {
                        if (i != 0)
                            stream.Write(", ");
                        operands[i].Format(stream, opInfo, getVariableName, provider);
                    }

                    if (brackets)
                        stream.Write(')');

                    stream.Write(opInfo.ToString(op));
                    break;

                case OperatorPosition.Infix:
                    // Infix needs exactly two operands. This check only fails when an OperatorInfo
                    // subclass marks a unary operator as infix.
                    if (operands.Length != 2)
                        throw new InvalidOperationException();

                    brackets = needsBrackets(operands[0], true);
                    if (brackets)
                        stream.Write('(');
                    operands[0].Format(stream, opInfo, getVariableName, provider);
                    if (brackets)
                        stream.Write(')');

                    // The operator text is padded with single spaces, as in a + b.
                    stream.Write(' ').Write(opInfo.ToString(op)).Write(' ');

                    brackets = needsBrackets(operands[1], false);
                    if (brackets)
                        stream.Write('(');
                    operands[1].Format(stream, opInfo, getVariableName, provider);
                    if (brackets)
                        stream.Write(')');
                    break;

                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Returns the internal array itself, not a copy, so writes to it change this node.
        /// </summary>
        public Formula[] Operands => operands;

        public Operator Operator => op;
    }
}
