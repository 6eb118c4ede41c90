/*
 * Lvalue node that names a variable directly. It serializes as a plain string obtained from a
 * "variable-names" function that the caller places in the serialization context. The ISerializer
 * form throws because no object layout is written. Its expression class records a variable read,
 * with extra flags for clock and continuous variables, unless the variable is in the excluded set.
 * Equality, hashing and the safe variants all reduce to comparing the variable symbol with ==.
 */
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public sealed class VariableReference : LValue
    {
        private readonly VariableSymbol variable;

        public VariableReference(VariableSymbol sym, ILocation location) : base(location)
        {
            if (sym == null)
                throw new System.ArgumentNullException("sym");

            variable = sym;
        }

        public override System.Type SerializationType => typeof(string);

        public override object GetObjectData(ContextHandler handler)
        {
            // The context value must be a Func<VariableSymbol, string>; otherwise this cast
            // throws.
            var varKeys = (System.Func<VariableSymbol, string>)handler.GetContextValue("variable-names");
            return varKeys(variable);
        }

        public override void GetObjectData(ISerializer serializer)
        {
            throw new System.InvalidOperationException();
        }

        public override VariableSymbol RootVariable => variable;

        /// <summary>
        /// A bare variable has no sub-expressions that are evaluated as values.
        /// </summary>
        public override IEnumerable<Expression> RValueChildren => Enumerable.Empty<Expression>();

        public override bool IsConstant => false;

        protected override ExpressionClasses ComputeLocalExpressionClass(System.Collections.Generic.HashSet<VariableSymbol> excludeVariables, System.Collections.Generic.HashSet<UserDefinedFunctionSymbol> functionsSeen)
        {
            // An excluded variable contributes no class at all, so the reference counts as if no
            // variable were read here.
            if (excludeVariables.Contains(this.variable))
                return ExpressionClasses.None;

            ExpressionClasses result = ExpressionClasses.ContainsVariable;
            // For example, a clock variable yields ContainsVariable | ContainsClockVariable, while
            // an int variable yields only ContainsVariable.
            if (ClockType.Instance.Equals(this.variable.Type))
                result |= ExpressionClasses.ContainsClockVariable;
            if (ContinuousType.Instance.Equals(this.variable.Type))
                result |= ExpressionClasses.ContainsContinuousVariable;

            return result;
        }

        public override ValueSymbolType Type => variable.Type;

        public override bool IsValid(ComponentErrorHandler eh)
        {
            // The constructor already requires a non-null symbol, and there is nothing else to
            // check.
            return true;
        }

        public override int GetHashCode()
        {
            return -565870427 + variable.GetHashCode();
        }

        public override bool Equals(Expression element)
        {
            if (element == this)
                return true;

            var element2 = element as VariableReference;
            return element2 != null && element2.variable == variable;
        }

        public VariableSymbol Variable => variable;

        public override string ToString()
        {
            return variable.Name;
        }

        public override bool SafeEquals(LValue element)
        {
            var ast = element as VariableReference;
            if (ast == null)
                return false;
            return variable == ast.variable;
        }

        protected override int GetSafeHashCodeValue()
        {
            // This uses a different constant from GetHashCode and pairs with SafeEquals, which
            // also compares only the variable.
            return 31 + variable.GetHashCode();
        }

        /// <summary>
        /// There is no prefix lvalue; RootVariable is the referenced variable itself.
        /// </summary>
        public override LValue Prefix => null;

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
