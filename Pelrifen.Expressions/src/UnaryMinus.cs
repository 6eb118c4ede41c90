/*
 * Arithmetic negation node over one numeric operand. Its type is integer when the operand is
 * assignable to integer, and real otherwise. It is serialized in the binary form 0 - operand, with
 * "op", "left" and "right" attributes, instead of the unary "exp" layout. Because of that
 * override, the serialization path does not read JaniOperator, which throws if called. Validation
 * adds a numeric-type check after the base checks, and equality, hashing and visitor dispatch
 * follow the unary-operator pattern.
 */
using System;
using Pelrifen;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public sealed class UnaryMinus : UnaryOperator
    {
        public UnaryMinus(Expression exp, ILocation location = null) : base(exp, location)
        {
        }

        public override void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("op", "-");
            // The literal 0 as left operand makes the written form read as subtraction from zero.
            serializer.AddValue("left", 0);
            serializer.AddValue("right", this.expression);
        }

        protected override string JaniOperator => throw new InvalidOperationException();

        /// <summary>
        /// An int operand gives int. Any other type gives real, including a non-numeric one that
        /// validation would reject.
        /// </summary>
        public override ValueSymbolType Type => IntegerType.Instance.IsAssignableFrom(expression.Type) ? IntegerType.Instance : RealType.Instance;

        public override bool IsValid(ComponentErrorHandler eh)
        {
            bool result = base.IsValid(eh);

            bool ok = true;
            // The numeric check runs only when the base checks passed, so an invalid operand is
            // not reported twice.
            if (result && !expression.Type.IsNumeric)
            {
                eh(string.Empty, "Type error: expected numeric type, found \"" + expression.Type.ToString() + "\".", Severity.Error, expression.Location);
                ok = false;
            }

            return result && ok;
        }

        public override int GetHashCode()
        {
            return GetHashCode(744626667);
        }

        public override bool Equals(Expression element)
        {
            return Equals(element as UnaryMinus);
        }

        public override string ToString()
        {
            return "-";
        }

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
