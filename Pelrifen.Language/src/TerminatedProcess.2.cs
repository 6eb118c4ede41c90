using Pelrifen.Expressions;
using Pelrifen.Modularity;


namespace Pelrifen.Language
{
    /// <summary>
    /// Represents process termination.
    /// </summary>
    public sealed class TerminatedProcess : Construct
    {
        /// Definition of a termination construct.
        public static readonly TerminatedProcess Termination = new TerminatedProcess(DummyLocation.Instance);


        /// <summary>
        /// Create the process termination construct.
        /// </summary>
        /// <param name="location">The location of the construct.</param>
        public TerminatedProcess(ILocation location)
          : base(location)
        { }


        /// <summary>
        /// Returns a string representation of the construct.
        /// </summary>
        public override string ToString()
        {
            // Displayed as a check mark; the construct itself has no children, labels or
            // assignments beyond the base defaults.
            return "✓";
        }


        /// <summary>
        /// Accept a construct visitor to traverse the construct tree.
        /// </summary>
        /// <param name="transformer">The transformer to accept.</param>
        protected internal override Construct AcceptTraverse(SyntaxTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        /// <summary>
        /// Accept a transformer to transform the construct tree.
        /// </summary>
        /// <param name="transformer">The transformer to accept.</param>
        protected internal override Construct AcceptTransform(SyntaxTransformer transformer)
        {
            return transformer.Transform(this);
        }
    }
}
