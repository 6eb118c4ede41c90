using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;


namespace Pelrifen.Language
{
    /// <summary>
    /// Represents an exception throw.
    /// </summary>
    public sealed class Throw : Construct
    {
        /// <summary>
        /// The exception thrown.
        /// </summary>
        private readonly ExceptionSymbol exception;


        /// <summary>
        /// Create an exception throw.
        /// </summary>
        /// <param name="exception">The exception thrown.</param>
        /// <param name="location">The location of the construct.</param>
        public Throw(ExceptionSymbol exception, ILocation location)
          : base(location)
        {
            // A thrown exception must name a declared exception; it becomes this construct's only
            // edge label.
            if (exception == null) throw new ArgumentNullException(nameof(exception));

            this.exception = exception;
        }


        /// <summary>
        /// The exception thrown.
        /// </summary>
        public ExceptionSymbol Exception
        {
            get { return exception; }
        }


        /// <summary>
        /// Compute all edge labels.
        /// </summary>
        /// <param name="visitedProcesses">The processes visited to compute the edge labels so far. This is needed to track recursion.</param>
        /// <returns>True if the set of edge labels has changed, false otherwise.</returns>
        public override bool RefineEdgeLabels(Stack<ProcessSymbol> visitedProcesses)
        {
            isEdgeLabelsComputed = true;

            // The result is true only the first time, when the label is actually inserted, so
            // repeated refinement reports no change.
            return edgeLabels.Add(exception);
        }


        /// <summary>
        /// Returns a string representation of the construct.
        /// </summary>
        public override string ToString()
        {
            return "throw(" + exception.Name + ")";
        }


        /// <summary>
        /// Returns true if the two elements are syntactically equal.
        /// </summary>
        /// <param name="element">The element to compare to.</param>
        public override bool Equals(Construct element)
        {
            if (element == (object)this)
                return true;

            if (element == null || element.GetHashCode() != GetHashCode())
                return false;

            var other = element as Throw;
            // Exceptions are compared by reference, so two throws are equal only for the same
            // symbol.
            return other != null && other.exception == exception;
        }


        /// <summary>
        /// Get the syntactic hash code value.
        /// </summary>
        protected override int GetSyntaxHashCodeValue()
        {
            unchecked { return Hashing.ExtendHashCode(base.GetSyntaxHashCodeValue(), exception); }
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
