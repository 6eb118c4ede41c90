/*
 * Wraps a Rational as a leaf formula. It serializes as the kind byte followed by the Rational,
 * evaluates to the Rational itself, is already optimal, and compiles to a constant expression.
 */
using System;
using System.IO;

namespace Pelrifen.Exploration.Formulas
{
    /// <summary>
    /// A rational number.
    /// </summary>
    public sealed class Number : Formula
    {
        /// <summary>
        /// A shared instance for the value 1.
        /// </summary>
        public static readonly Number One = new Number(1);

        private readonly Rational value;

        public Number(Rational value)
        {
            this.value = value;
        }

        public override void Serialize(BinaryWriter writer)
        {
            writer.Write((byte)FormulaType.Number);
            value.Serialize(writer);
        }

        /// <summary>
        /// Reads the Rational that follows the kind byte, mirroring Serialize.
        /// </summary>
        public new static Formula Deserialize(BinaryReader reader)
        {
            return new Number(Rational.Deserialize(reader));
        }

        public override Formula Optimize() => this;

        public override object Evaluate(Func<int, object> variableValues) => value;

        /// <summary>
        /// Integers that fit an Int32 become int constants, all other values Rational constants.
        /// </summary>
        public override System.Linq.Expressions.Expression Compile(Func<int, System.Linq.Expressions.Expression> getVariableAccessExpression)
        {
            // For example, 7 compiles to an int constant, while 7/2, or an integer outside the
            // Int32 range such as 2^40, compiles to a Rational constant. The compiled expression's
            // type therefore depends on the value.
            if (value.IsInteger && value.Numerator >= int.MinValue && value.Numerator <= int.MaxValue)
                return System.Linq.Expressions.Expression.Constant((int)value.Numerator);
            return System.Linq.Expressions.Expression.Constant(value);
        }

        public override void Format(ITextStream stream, OperatorInfo opInfo, Func<int, string> getVariableName, Func<int, string> getConstantName, IFormatProvider provider)
        {
            stream.Write(value.ToString(provider));
        }

        /// <summary>
        /// Mixes the value's hash with a fixed offset, so equal values give equal hashes, as Equals
        /// requires.
        /// </summary>
        public override int GetHashCode() => value.GetHashCode() * 31 + 318036457;

        public override bool Equals(Formula other) => other is Number number && number.value == value;

        public Rational Value => value;
    }
}
