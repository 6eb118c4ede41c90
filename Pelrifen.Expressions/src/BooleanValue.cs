/*
 * Represents a true or false literal. It serializes as a bare Boolean rather than as an object
 * with attributes: SerializationType and the context-handler overload return the raw value, and
 * the serializer overload throws. Equality and hashing look only at the value, so literals at
 * different locations are interchangeable.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public sealed class BooleanValue : Expression
    {
        [SuppressMessage("Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate",
            Justification="JaniPackageVisitor uses reflection")]
        public static readonly BooleanValue True = new BooleanValue(true, DummyLocation.Instance);
        [SuppressMessage("Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate",
            Justification="JaniPackageVisitor uses reflection")]
        public static readonly BooleanValue False = new BooleanValue(false, DummyLocation.Instance);

        private readonly Boolean value;

        public BooleanValue(Boolean value, ILocation location) : base(location)
        {
            this.value = value;
        }

        public override Type SerializationType => typeof(Boolean);

        public override Object GetObjectData(ContextHandler handler)
        {
            return this.value;
        }

        public override void GetObjectData(ISerializer serializer)
        {
            // Literals have no attribute form, so serialization must go through the
            // context-handler overload above.
            throw new InvalidOperationException();
        }

        public override ValueSymbolType Type => BooleanType.Instance;

        public override Boolean IsValid(ComponentErrorHandler eh)
        {
            return true;
        }

        public override Int32 GetHashCode()
        {
            // Two fixed values keep the hash in step with Equals, which ignores location.
            return this.value ? -773422847 : 445554177;
        }

        public override Boolean Equals(Expression element)
        {
            if (ReferenceEquals(this, element))
            {
                return true;
            }
            if (!(element is BooleanValue c))
            {
                return false;
            }
            // new BooleanValue(true, someLocation).Equals(True) is true because only the stored
            // flag is compared.
            return c.value == this.value;
        }

        public Boolean Value => this.value;

        public override String ToString()
        {
            return this.value ? "true" : "false";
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
