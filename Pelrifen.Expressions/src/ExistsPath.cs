/*
 * Models the existential path quantifier as a boolean unary operator over one operand. It
 * serializes under the operator symbol "∃" and always reports itself as non-constant and as
 * containing a property operator. It dispatches to computations, traversers and transformers
 * through their overloads for this type.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Serialization;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// A property operator that yields that there is a probable path along which the given expression is true.
    /// </summary>
    public sealed class ExistsPath : BooleanUnaryOperator
    {
        /// <summary>
        /// The location may be omitted and is passed to the base unchanged.
        /// </summary>
        public ExistsPath(Expression expression, ILocation location = null) : base(expression, location)
        {
        }

        protected override string JaniOperator
        {
            get { return "∃"; }
        }

        /// <summary>
        /// Returns false.
        /// </summary>
        public override bool IsConstant
        {
            // Returns false even when the operand is constant.
            get { return false; }
        }

        ///<inheritdoc cref="Expression.ComputeLocalExpressionClass"/>
        protected override ExpressionClasses ComputeLocalExpressionClass(HashSet<VariableSymbol> excludeVariables, HashSet<UserDefinedFunctionSymbol> functionsSeen)
        {
            return ExpressionClasses.ContainsPropertyOperator;
        }

        public override int GetHashCode()
        {
            return GetHashCode(-479087237);
        }

        public override bool Equals(Expression element)
        {
            // An element of another type becomes null under the as cast and is handed to the typed
            // Equals as null.
            return this.Equals(element as ExistsPath);
        }

        public override string ToString()
        {
            // Yields only the symbol "E", without the operand.
            return "E";
        }

        // implementation of method "Accept"
        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
        {
            // Double dispatch: selects the computation's overload for ExistsPath, and the two
            // methods below do the same for the transformer.
            return computation.Compute(this, state);
        }

        // implementation of method "AcceptTraverse"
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
