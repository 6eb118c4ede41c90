/*
 * A leaf construct with no children or expressions. Its edge labels are empty, it makes no
 * assignments, and any two instances are equal under the base type-and-children equality, whatever
 * their locations.
 */
namespace Pelrifen.Language
{
    using Pelrifen.Modularity;

    public sealed class ErrorProcess : Construct
    {
        public ErrorProcess(ILocation location)
            : base(location)
        {
        }

        public override string ToString()
        {
            return "abort";
        }

        protected internal override Construct AcceptTraverse(SyntaxTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        protected internal override Construct AcceptTransform(SyntaxTransformer transformer)
        {
            return transformer.Transform(this);
        }
    }
}
