/*
 * Expression node that truncates a numeric operand to int and is exported with the operator "trc".
 * Its static type is always int, and validation accepts only an operand of numeric type. Hashing
 * and equality use the UnaryOperator helpers together with this class's own seed.
 */
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Represents an explicit cast of a numeric value to int.
    /// This is done by truncation of digits after the decimal point.
    /// </summary>
    public sealed class IntegerCast : UnaryOperator
    {
        public IntegerCast(Expression exp, ILocation? location = null)
            : base(exp, location)
        {
        }

        protected override string JaniOperator => "trc";

        /// <summary>
        /// Static type of the expression (<code>int</code>).
        /// </summary>
        public override ValueSymbolType Type => IntegerType.Instance;
        /// <summary>
        /// The operand type is checked only after base validation succeeds, so an already invalid
        /// operand produces no extra type error.
        /// </summary>
        public override bool IsValid(ComponentErrorHandler eh)
        {
            var quantifierTypeValid = base.IsValid(eh);

            var e1Valid = true;
            if (quantifierTypeValid && !expression.Type.IsNumeric)
            {
                eh(string.Empty, "Type error: expected numeric type, found \"" + expression.Type.ToString() + "\".", Severity.Error, expression.Location);
                e1Valid = false;
            }

            return quantifierTypeValid && e1Valid;
        }

        public override int GetHashCode()
        {
            // The class-specific seed keeps this cast's hash apart from other unary operators on
            // the same operand.
            return GetHashCode(131504530);
        }

        public override bool Equals(Expression? element)
        {
            // Any element that is not an IntegerCast becomes null through "as" and compares
            // unequal.
            return Equals(element as IntegerCast);
        }

        public override string ToString() => "(int)";

        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
        {
            return computation.Compute(this, state);
        }
        protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
        {
            return transformer.Traverse(this);
        }
        protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
        {
            return transformer.Transform(this);
        }
    }
}
