/*
 * Holds the formatting rules that Operation.Format uses: the text for each operator, a precedence
 * where higher numbers bind tighter, associativity for each side, and whether the operator is
 * written prefix, infix or postfix. Default is a shared instance, and the constructor is
 * protected, so other rule sets come only from subclasses overriding these virtual methods. Each
 * method throws ArgumentException for an operator value it does not list. Interval formatting is
 * also routed through here so that subclasses can change it.
 */
using System;

namespace Pelrifen.Exploration.Formulas
{
    public class OperatorInfo
    {
        public static readonly OperatorInfo Default = new OperatorInfo();

        protected OperatorInfo()
        {
        }

        public virtual void FormatInterval(Interval interval, ITextStream stream, Func<int, string> getVariableName, IFormatProvider provider)
        {
            // Passes null as the operator table, so the interval formats itself without these
            // rules.
            interval.Format(stream, null, getVariableName, provider);
        }

        public virtual string ToString(Operator op)
        {
            switch (op)
            {
                case Operator.Eq    : return "==";
                case Operator.Neq   : return "!=";
                case Operator.Lt    : return "<";
                case Operator.Lte   : return "<=";
                case Operator.Gt    : return ">";
                case Operator.Gte   : return ">=";
                case Operator.And   : return "&&";
                case Operator.Or    : return "||";
                case Operator.Not   : return "!";
                case Operator.Add   : return "+";
                case Operator.Sub   : return "-";
                case Operator.Mul   : return "*";
                case Operator.Div   : return "/";
                case Operator.Der   : return "'";
                case Operator.Max   : return "max";
                case Operator.Min   : return "min";
                default             : throw new ArgumentException();
            }
        }

        /// <summary>
        /// Max and Min rank highest at 2, then Der, Not, Mul and Div, Add and Sub, the comparisons,
        /// equality and inequality, And, and finally Or at -6. For example, a || b &amp;&amp; c
        /// needs no brackets around b &amp;&amp; c, because And (-5) outranks Or (-6).
        /// </summary>
        public virtual int GetPrecedence(Operator op)
        {
            switch (op)
            {
                case Operator.Max     : return 2;
                case Operator.Min     : return 2;
                case Operator.Der     : return 1;
                case Operator.Not     : return 0;
                case Operator.Mul     : return -1;
                case Operator.Div     : return -1;
                case Operator.Add     : return -2;
                case Operator.Sub     : return -2;
                case Operator.Lt      : return -3;
                case Operator.Lte     : return -3;
                case Operator.Gt      : return -3;
                case Operator.Gte     : return -3;
                case Operator.Eq      : return -4;
                case Operator.Neq     : return -4;
                case Operator.And     : return -5;
                case Operator.Or      : return -6;
                default               : throw new ArgumentException();
            }
        }

        /// <summary>
        /// Returns true for And, Or, Add, Sub, Mul and Div. Every other label falls through to the
        /// default case, which throws ArgumentException.
        /// </summary>
        public virtual bool IsLeftAssociative(Operator outer)
        {
            switch (outer)
            {
                case Operator.And     :
                case Operator.Or      :
                case Operator.Add     :
                case Operator.Sub     :
                case Operator.Mul     :
                case Operator.Div     : return true;
                case Operator.Eq      :
                case Operator.Neq     :
                case Operator.Lt      :
                case Operator.Lte     :
                case Operator.Gt      :
                case Operator.Gte     :
                case Operator.Not     :
                case Operator.Der     :
                case Operator.Max     :
                case Operator.Min     :
                default               : throw new ArgumentException();
            }
        }

        /// <summary>
        /// Returns true for And, Or, Not, Add and Mul. The comparisons, Sub, Div, Max, Min and
        /// unlisted values share the throwing default case.
        /// </summary>
        public virtual bool IsRightAssociative(Operator outer)
        {
            switch (outer)
            {
                case Operator.Eq      :
                case Operator.Neq     :
                case Operator.Lt      :
                case Operator.Lte     :
                case Operator.Gt      :
                case Operator.Gte     :
                case Operator.Sub     :
                case Operator.Div     :
                case Operator.Max     :
                case Operator.Min     :
                default               : throw new ArgumentException();
                case Operator.And     : return true;
                case Operator.Or      : return true;
                case Operator.Not     : return true;
                case Operator.Add     : return true;
                case Operator.Mul     : return true;
            }
        }

        /// <summary>
        /// The comparison, logical and arithmetic binary operators are written infix. Der is
        /// postfix. Not, Max and Min are prefix, and for Max and Min this produces the
        /// function-call form max(a, b).
        /// </summary>
        public virtual OperatorPosition GetPosition(Operator op)
        {
            switch (op)
            {
                case Operator.Eq      :
                case Operator.Neq     :
                case Operator.Lt      :
                case Operator.Lte     :
                case Operator.Gt      :
                case Operator.Gte     :
                case Operator.And     :
                case Operator.Or      :
                case Operator.Add     :
                case Operator.Sub     :
                case Operator.Mul     :
                case Operator.Div     :
                    return OperatorPosition.Infix;
                case Operator.Der     :
                    return OperatorPosition.Postfix;
                case Operator.Not     :
                case Operator.Max     :
                case Operator.Min     :
                    return OperatorPosition.Prefix;
                default               : throw new ArgumentException();
            }
        }
    }
}
