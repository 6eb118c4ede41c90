/*
 * An open constant by index. It serializes as its kind byte plus the index, prints the name the
 * caller supplies for that index, and compares and hashes by index alone.
 */
using System;
using System.IO;

namespace Pelrifen.Exploration.Formulas
{
    /// <summary>
    /// Reference to an open constant by index. Its value is unknown, so it cannot be evaluated
    /// or compiled.
    /// </summary>
    public sealed class Constant : Formula
    {
        private readonly int index;

        public Constant(int index)
        {
            this.index = index;
        }

        public override void Serialize(BinaryWriter writer)
        {
            writer.Write((byte)FormulaType.Constant);
            writer.Write(index);
        }

        /// <summary>
        /// Reads only the Int32 index, because Formula.Deserialize has already consumed the kind
        /// byte.
        /// </summary>
        public new static Formula Deserialize(BinaryReader reader)
        {
            return new Constant(reader.ReadInt32());
        }

        public override Formula Optimize() => this;

        public override object Evaluate(Func<int, object> variableValues)
        {
            // Throws for any variable values, because only variables are looked up and a constant
            // has no value here.
            throw new InvalidOperationException();
        }

        public override System.Linq.Expressions.Expression Compile(Func<int, System.Linq.Expressions.Expression> getVariableAccessExpression)
        {
            throw new InvalidOperationException();
        }

        public override void Format(ITextStream stream, OperatorInfo opInfo, Func<int, string> getVariableName, Func<int, string> getConstantName, IFormatProvider provider)
        {
            // The printed name comes from the caller's getConstantName for this index.
            stream.Write(getConstantName(index));
        }

        /// <summary>
        /// Derived from the index only, so two constants with equal indices hash alike, matching
        /// Equals.
        /// </summary>
        public override int GetHashCode() => (index + 580196537) * 31;

        public override bool Equals(Formula other) => other is Constant constant && constant.index == index;

        public int Index => index;
    }
}
