/*
 * The two boolean formula constants. The constructor is private, so the only instances are True
 * and False, and deserializing maps back to them.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Pelrifen.Exploration.Formulas
{
    /// <summary>
    /// The constants true and false. There are only the two instances True and False.
    /// </summary>
    public sealed class Boolean : Formula
    {
        public static readonly Boolean True = new Boolean(true);

        public static readonly Boolean False = new Boolean(false);

        private readonly bool value;

        private Boolean(bool value)
        {
            this.value = value;
        }

        public override void Serialize(BinaryWriter writer)
        {
            writer.Write((byte)FormulaType.Boolean);
            // One kind byte, then the value as a single bool.
            writer.Write(value);
        }

        /// <summary>
        /// Reads only the bool, because Formula.Deserialize has already consumed the kind byte.
        /// </summary>
        public new static Formula Deserialize(BinaryReader reader)
        {
            return reader.ReadBoolean() ? True : False;
        }

        public override Formula Optimize() => this;

        public override object Evaluate(Func<int, object> variableValues) => value;

        public override System.Linq.Expressions.Expression Compile(Func<int, System.Linq.Expressions.Expression> getVariableAccessExpression)
        {
            return System.Linq.Expressions.Expression.Constant(value);
        }

        /// <summary>
        /// True adds no clause; false makes the conjunction unsatisfiable.
        /// </summary>
        protected internal override bool GetCNFClauses(HashSet<Formula> clauses) => value;

        /// <summary>
        /// False adds no clause; true makes the disjunction valid.
        /// </summary>
        protected internal override bool GetDNFClauses(HashSet<Formula> clauses) => !value;

        public override Formula ToNNF(bool negate = false)
        {
            // The result is True exactly when value and negate differ. For example, True with
            // negate set gives False, and False with negate set gives True.
            return (value != negate) ? True : False;
        }

        public override void Format(ITextStream stream, OperatorInfo opInfo, Func<int, string> getVariableName, Func<int, string> getConstantName, IFormatProvider provider)
        {
            stream.Write(value ? "true" : "false");
        }

        /// <summary>
        /// Fixed, distinct hash codes for the two values, consistent with Equals comparing only
        /// value.
        /// </summary>
        public override int GetHashCode() => value ? 1231 : 1237;

        public override bool Equals(Formula other) => other is Boolean boolean && boolean.value == value;

        public bool Value => value;
    }
}
