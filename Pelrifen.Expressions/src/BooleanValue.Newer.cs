/*
 * Boolean literal expression whose type is always bool and which always passes validation. It
 * serializes as a plain bool through the ContextHandler overload of GetObjectData, while the
 * ISerializer overload throws InvalidOperationException.
 */
using System;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public sealed class BooleanValue : Expression
    {
        private readonly bool value;

        /// <summary>
        /// Shared constants at a placeholder location. The Combine methods of the Boolean operators
        /// compare against these by value.
        /// </summary>
        public static readonly BooleanValue True = new BooleanValue(true, DummyLocation.Instance);
        public static readonly BooleanValue False = new BooleanValue(false, DummyLocation.Instance);

		public BooleanValue(bool value, ILocation? location)
			: base(location)
		{
			this.value = value;
		}

		public override Type SerializationType => typeof(bool);

		public override object GetObjectData(ContextHandler handler)
        {
            return this.value;
        }

        public override void GetObjectData(ISerializer serializer)
        {
            throw new InvalidOperationException();
        }

        public override ValueSymbolType Type
        {
            get { return BooleanType.Instance; }
        }

		public override bool IsValid(ComponentErrorHandler eh)
        {
            return true;
        }

        /// <summary>
        /// One fixed hash per value, consistent with Equals, which does not compare locations.
        /// </summary>
        public override int GetHashCode()
        {
            return this.value ? -773422847 : 445554177;
        }

        public override bool Equals(Expression element)
        {
            // Any BooleanValue with the same value is equal, whatever its location, so a parsed
            // true literal equals True.
            if (element is BooleanValue element2)
            {
                return element == this || element2.value == this.value;
            }

            return false;
        }

        public bool Value => this.value;

        public override string ToString()
        {
            return this.value ? "true" : "false";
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
