/*
 * Represents a for-all-paths operator over one operand: it serializes with the operator name "∀",
 * prints as "A", is never constant and is always classed as containing a property operator. Its
 * visitor methods dispatch to the ExpressionComputation and ExpressionTransformer overloads for
 * this exact type.
 */
using System.Collections.Generic;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    public sealed class ForAllPaths : BooleanUnaryOperator
    {
        public ForAllPaths(Expression expression, ILocation location = null) : base(expression, location)
        { }

        protected override string JaniOperator => "∀";

        public override bool IsConstant => false;

        protected override ExpressionClasses ComputeLocalExpressionClass(HashSet<VariableSymbol> excludeVariables, HashSet<UserDefinedFunctionSymbol> functionsSeen)
        {
            // The class is fixed, whatever the operand, so any expression holding this operator is
            // marked as containing a property operator.
            return ExpressionClasses.ContainsPropertyOperator;
        }

        public override int GetHashCode()
        {
            // The fixed seed keeps this operator's hash apart from other unary operators that wrap
            // the same operand.
            return GetHashCode(-94427516);
        }

        public override bool Equals(Expression element)
        {
            // The as-cast turns any other expression type into null before the typed comparison
            // runs.
            return Equals(element as ForAllPaths);
        }

        public override string ToString()
        {
            return "A";
        }

        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
        {
            // Double dispatch: the overload that matches ForAllPaths is chosen at compile time
            // here.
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
