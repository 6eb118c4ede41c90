/*
 * Represents a use of a named constant symbol. It serializes as a plain string: GetObjectData asks
 * the context for a naming function and returns the name that function gives the symbol, while the
 * serializer overload throws. Type comes from the symbol, and equality is by symbol identity, with
 * location ignored.
 */
using System;

using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public sealed class ConstantReference : Expression
    {
        private readonly ConstantSymbol constant;

        public ConstantReference(ConstantSymbol sym, ILocation location) : base(location)
        {
            if (sym == null)
            {
                throw new ArgumentNullException("sym");
            }
            this.constant = sym;
        }

        public override Type SerializationType => typeof(String);

        public override Object GetObjectData(ContextHandler handler)
        {
            // The serialization context must supply a function under "constant-names"; the name it
            // writes may differ from the symbol's own Name, which ToString uses.
            var f = (Func<ConstantSymbol, String>)handler.GetContextValue("constant-names");
            return f(this.constant);
        }

        public override void GetObjectData(ISerializer serializer)
        {
            throw new InvalidOperationException();
        }

        public override ValueSymbolType Type => this.constant.Type;

        public override Boolean IsValid(ComponentErrorHandler eh)
        {
            return true;
        }

        public override Int32 GetHashCode()
        {
            // Hash of the symbol plus a class seed, so it ignores location, as Equals does.
            return -648108938 + this.constant.GetHashCode();
        }

        public override Boolean Equals(Expression element)
        {
            if (ReferenceEquals(this, element))
            {
                return true;
            }

            if (!(element is ConstantReference c))
            {
                return false;
            }

            // Identity, not name: two distinct symbols that share a name are different constants
            // here.
            return ReferenceEquals(c.constant, this.constant);
        }

        public ConstantSymbol Constant => this.constant;

        public override String ToString()
        {
            return this.constant.Name;
        }

        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation,
            TState state)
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
