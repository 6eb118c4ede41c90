using Pelrifen.Expressions;
using Pelrifen.Modularity;


namespace Pelrifen.Language
{
    /// <summary>
    /// Represents process termination.
    /// </summary>
    public sealed class StopProcess : Construct
    {
        /// Definition of a stop process construct.
        public static readonly StopProcess Stop = new StopProcess(DummyLocation.Instance);


        /// <summary>
        /// Create the process termination construct.
        /// </summary>
        /// <param name="location">The location of the construct.</param>
        public StopProcess(ILocation location)
          : base(location)
        { }


        /// <summary>
        /// Returns a string representation of the construct.
        /// </summary>
        public override string ToString()
        {
            // Has no children, expressions, labels or assignments beyond what the base construct
            // defines.
            return "stop";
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
