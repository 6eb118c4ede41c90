/*
 * Supplies Operation.Format with the operator symbols, precedence levels, associativity and
 * position (prefix, infix or postfix) that decide how formulas print and where brackets go. Each
 * virtual method switches over every Operator value and throws ArgumentException for values it
 * does not list. A derived class can override any of them to change notation, and
 * Operation.NeedsBrackets combines precedence and associativity to decide bracketing.
 */
using System;

namespace Pelrifen.Exploration.Formulas
{
    /// <summary>
    /// Enables the configuration of mappings from operators to strings, and associativity and precedence rules, for the formatting of formulas.
    /// </summary>
    public class OperatorInfo
    {
        /// <summary>
        /// Gets the default mappings and rules.
        /// </summary>
        public static readonly OperatorInfo Default = new OperatorInfo();

        /// <summary>
        /// Allows instantiation only from this type and derived types.
        /// </summary>
        protected OperatorInfo()
        {
        }

        /// <summary>
        /// Hands formatting back to the interval itself, passing null instead of this OperatorInfo.
        /// </summary>
        public virtual void FormatInterval(Interval interval, ITextStream stream, Func<int, string> getVariableName, Func<int, string> getConstantName, IFormatProvider provider)
        {
            interval.Format(stream, null, getVariableName, getConstantName, provider);
        }

        /// <summary>
        /// Gives the text written for each operator; prefix operators such as max and Exponential
        /// are followed by a bracketed operand list.
        /// </summary>
        public virtual string ToString(Operator op)
        {
            switch (op)
            {
                case Operator.Eq:
                    return "==";

                case Operator.Neq:
                    return "!=";

                case Operator.Lt:
                    return "<";

                case Operator.Lte:
                    return "<=";

                case Operator.Gt:
                    return ">";

                case Operator.Gte:
                    return ">=";

                case Operator.And:
                    return "&&";

                case Operator.Or:
                    return "||";

                case Operator.Not:
                    return "!";

                case Operator.Add:
                    return "+";

                case Operator.Sub:
                    return "-";

                case Operator.Mul:
                    return "*";

                case Operator.Div:
                    return "/";

                case Operator.Der:
                    return "'";

                case Operator.Max:
                    return "max";

                case Operator.Min:
                    return "min";

                case Operator.Sqrt:
                    return "sqrt";

                case Operator.SampleExp:
                    return "Exponential";

                case Operator.SampleUni:
                    return "Uniform";

                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Higher values bind tighter. In a + b * c, Mul (-1) is above Add (-2), so b * c gets no
        /// brackets. In (a + b) * c, the Add child is below Mul and is bracketed.
        /// </summary>
        public virtual int GetPrecedence(Operator op)
        {
            switch (op)
            {
                case Operator.Max:
                case Operator.Min:
                case Operator.Sqrt:
                case Operator.SampleExp:
                case Operator.SampleUni:
                    return 2;

                case Operator.Der:
                    return 1;

                case Operator.Not:
                    return 0;

                case Operator.Mul:
                case Operator.Div:
                    return -1;

                case Operator.Add:
                case Operator.Sub:
                    return -2;

                case Operator.Lt:
                case Operator.Lte:
                case Operator.Gt:
                case Operator.Gte:
                    return -3;

                case Operator.Eq:
                case Operator.Neq:
                    return -4;

                case Operator.And:
                    return -5;

                case Operator.Or:
                    return -6;

                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Consulted only when a left operand uses the same operator. For example, (a == b) == c
        /// keeps its brackets because Eq returns false, while (a &amp;&amp; b) &amp;&amp; c prints
        /// as a &amp;&amp; b &amp;&amp; c.
        /// </summary>
        public virtual bool IsLeftAssociative(Operator outer)
        {
            switch (outer)
            {
                case Operator.And:
                case Operator.Or:
                case Operator.Add:
                case Operator.Sub:
                case Operator.Mul:
                case Operator.Div:
                    return true;

                case Operator.Eq:
                case Operator.Neq:
                case Operator.Lt:
                case Operator.Lte:
                case Operator.Gt:
                case Operator.Gte:
                case Operator.Not:
                case Operator.Der:
                case Operator.Max:
                case Operator.Min:
                case Operator.Sqrt:
                case Operator.SampleExp:
                case Operator.SampleUni:
                    return false;

                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Consulted only when a right operand uses the same operator. Because Not returns true,
        /// Not(Not(x)) prints as "!!x". Because Sub returns false, a - (b - c) keeps its brackets.
        /// </summary>
        public virtual bool IsRightAssociative(Operator outer)
        {
            switch (outer)
            {
                case Operator.And:
                case Operator.Or:
                case Operator.Not:
                case Operator.Add:
                case Operator.Mul:
                    return true;

                case Operator.Eq:
                case Operator.Neq:
                case Operator.Lt:
                case Operator.Lte:
                case Operator.Gt:
                case Operator.Gte:
                case Operator.Sub:
                case Operator.Div:
                case Operator.Der:
                case Operator.Max:
                case Operator.Min:
                case Operator.Sqrt:
                case Operator.SampleExp:
                case Operator.SampleUni:
                    return false;

                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Picks the branch of Operation.Format. Der is the only postfix operator, and the
        /// comparisons, logical connectives and arithmetic operators are infix.
        /// </summary>
        public virtual OperatorPosition GetPosition(Operator op)
        {
            switch (op)
            {
                case Operator.Der:
                    return OperatorPosition.Postfix;

                case Operator.Not:
                case Operator.Max:
                case Operator.Min:
                case Operator.Sqrt:
                case Operator.SampleExp:
                case Operator.SampleUni:
                    return OperatorPosition.Prefix;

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
                    return OperatorPosition.Infix;

                default:
                    throw new ArgumentException();
            }
        }
    }
}
