/*
 * Represents the empty value of an option type, serialized as nothing more than op "empty". It
 * carries no data. Its type is OptionType.None and it is always valid. All instances share one
 * hash, and any two instances are equal whatever their location, so the shared Empty instance can
 * stand in for any of them.
 */
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public sealed class EmptyOption : Expression
    {
        /// <summary>
        /// A shared instance with a placeholder location, for cases where no source position
        /// applies.
        /// </summary>
        public static readonly EmptyOption Empty = new EmptyOption(DummyLocation.Instance);

        public EmptyOption(ILocation location)
            : base(location)
        {
        }

        public override void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("op", "empty");
        }

        public static EmptyOption Deserialize(IDeserializer deserializer, Location location)
        {
            return new EmptyOption(new SerializationLocation((IDocumentPart)deserializer.GetContextValue("document-part"), location));
        }

        public override ValueSymbolType Type
        {
            get { return OptionType.None; }
        }

        public override bool IsValid(ComponentErrorHandler eh)
        {
            return true;
        }

        public override int GetHashCode()
        {
            return 36352939;
        }

        public override bool Equals(Expression element)
        {
            // The location is ignored, which matches the constant hash above.
            return element is EmptyOption;
        }

        public override string ToString()
        {
            return "none";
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
