/*
 * Represents a formula leaf that refers to a variable by its integer index. Values come from
 * caller-supplied lookups, and equality and hashing depend only on that index.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Pelrifen.Exploration.Formulas
{
    using Serialization;

    public sealed class Variable : Formula
    {
        private readonly int index;

        public Variable(int index)
        {
            this.index = index;
        }

        /// <summary>
        /// Writes the Variable type tag and then the index as Int32. Deserialize reads only the
        /// index, so the tag must already have been consumed.
        /// </summary>
        public override void Serialize(BinaryWriter writer)
        {
            writer.Write((byte)FormulaType.Variable);
            writer.Write(index);
        }

        public new static Formula Deserialize(BinaryReader reader)
        {
            return new Variable(reader.ReadInt32());
        }

        public override Formula Optimize()
        {
            return this;
        }

        public override IEnumerable<int> Variables
        {
            get { yield return index; }
        }

        public override void Format(ITextStream stream, OperatorInfo opInfo, Func<int, string> getVariableName, Func<int, string> getConstantName, IFormatProvider provider)
        {
            stream.Write(getVariableName(index));
        }

        /// <summary>
        /// The negated form is Not wrapping this leaf, without a call to Optimize.
        /// </summary>
        public override Formula ToNNF(bool negate = false)
        {
            if (negate == false)
                return this;
            else
                return new Operation(Operator.Not, new Formula[] { this });
        }

        public override object Evaluate(Func<int, object> variableValues)
        {
            return variableValues(index);
        }

        public override System.Linq.Expressions.Expression Compile(Func<int, System.Linq.Expressions.Expression> getVariableAccessExpression)
        {
            return getVariableAccessExpression(index);
        }

        /// <summary>
        /// The addition and multiplication wrap in the default unchecked context instead of
        /// throwing, so every index yields a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return (index + 772561286) * 31;
        }

        /// <summary>
        /// Two variables are equal exactly when their indices match.
        /// </summary>
        public override bool Equals(Formula other)
        {
            return (other is Variable variable && variable.index == index);
        }

        public int Index => index;
    }
}
