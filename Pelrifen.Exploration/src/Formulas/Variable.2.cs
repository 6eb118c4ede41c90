/*
 * Represents a leaf formula that refers to a variable by integer index. Every index-based
 * operation is delegated to the caller: Evaluate asks the supplied value lookup, Compile asks the
 * supplied expression factory, and Format asks the supplied name function. The node never changes,
 * so Optimize returns it unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;

namespace Pelrifen.Exploration.Formulas
{
    public sealed class Variable : Formula
    {
        private readonly int index;

        public Variable(int index)
        {
            this.index = index;
        }

        /// <summary>
        /// Writes the Kind.Variable tag byte and then the index as Int32. Deserialize reads only
        /// the index, so the caller must consume the tag first.
        /// </summary>
        public override void Serialize(BinaryWriter writer)
        {
            writer.Write((byte)Kind.Variable);
            writer.Write(index);
        }

        public static Formula Deserialize(BinaryReader reader)
        {
            return new Variable(reader.ReadInt32());
        }

        public override Formula Optimize() => this;

        /// <summary>
        /// Yields exactly one index, this variable's own.
        /// </summary>
        public override IEnumerable<int> Variables { get { yield return index; } }

        public override void Format(ITextStream stream, OperatorInfo opInfo, Func<int, string> getVariableName, IFormatProvider provider) => stream.Write(getVariableName(index));

        public override object Evaluate(Func<int, object> variableValues) => variableValues(index);

        public override Expression Compile(Func<int, Expression> getVariableAccessExpression) => getVariableAccessExpression(index);

        /// <summary>
        /// Depends only on the index, so two Variables with the same index hash alike, matching
        /// Equals.
        /// </summary>
        public override int GetHashCode() => (index + 772561286) * 31;

        public override bool Equals(Formula other) => other is Variable variable && variable.index == index;

        public int Index => index;
    }
}
