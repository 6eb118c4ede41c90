using Pelrifen.Exploration.Formulas;
using System;

namespace Pelrifen.Hybrid
{
    /// <summary>
    /// Branch of an edge in a symbolic description.
    /// </summary>
    internal sealed class SymbolicBranch
    {
        /// <summary>
        /// Probability is kept as a formula and is not checked against other branches here, so
        /// branch probabilities are not checked to sum to one.
        /// </summary>
        private readonly Formula probability;
        /// <summary>
        /// The array is stored by reference, so changes made by the caller afterwards show through
        /// Updates.
        /// </summary>
        private readonly Update[] updates;
        /// <summary>
        /// The target may be a location whose edges are still unset, which allows cyclic graphs to
        /// be built.
        /// </summary>
        private readonly SymbolicLocation target;

        /// <summary>
        /// Creates a symbolic branch.
        /// </summary>
        /// <param name="probability">Probability.</param>
        /// <param name="updates">Updates.</param>
        /// <param name="target">Target location.</param>
        public SymbolicBranch(Formula probability, Update[] updates, SymbolicLocation target)
        {
            if (probability == null)
            {
                throw new ArgumentNullException(nameof(probability));
            }
            if (updates == null)
            {
                throw new ArgumentNullException(nameof(updates));
            }
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            this.probability = probability;
            this.updates = updates;
            this.target = target;
        }

        /// <summary>
        /// Gets the probability.
        /// </summary>
        public Formula Probability
        {
            get
            {
                return probability;
            }
        }

        /// <summary>
        /// Gets the updates.
        /// </summary>
        public Update[] Updates
        {
            get
            {
                return updates;
            }
        }

        /// <summary>
        /// Gets the target location.
        /// </summary>
        public SymbolicLocation Target
        {
            get
            {
                return target;
            }
        }
    }

    /// <summary>
    /// Edge in a symbolic description.
    /// </summary>
    internal sealed class SymbolicEdge
    {
        private readonly Formula guard;
        /// <summary>
        /// Branches are stored as given; an empty array is accepted and gives an edge with no
        /// outcomes.
        /// </summary>
        private readonly SymbolicBranch[] branches;

        /// <summary>
        /// Creates a symbolic edge.
        /// </summary>
        /// <param name="guard">Guard.</param>
        /// <param name="branches">Branches.</param>
        public SymbolicEdge(Formula guard, SymbolicBranch[] branches)
        {
            if (guard == null)
            {
                throw new ArgumentNullException(nameof(guard));
            }
            if (branches == null)
            {
                throw new ArgumentNullException(nameof(branches));
            }

            this.guard = guard;
            this.branches = branches;
        }

        /// <summary>
        /// Gets the guard.
        /// </summary>
        public Formula Guard
        {
            get
            {
                return guard;
            }
        }

        /// <summary>
        /// Gets the branches.
        /// </summary>
        public SymbolicBranch[] Branches
        {
            get
            {
                return branches;
            }
        }
    }

    /// <summary>
    /// Exception of which it is known that, although the modelled system is not supported, no further stages in the tool chain should be executed.
    /// </summary>
    internal class SymbolicErrorException : Exception
    {
        private readonly string identifier;

        /// <summary>
        /// Creates an exception.
        /// </summary>
        /// <param name="identifier">Identifier.</param>
        /// <param name="message">Message.</param>
        public SymbolicErrorException(string identifier, string message) : base(message)
        {
            if (identifier == null)
            {
                throw new ArgumentNullException(nameof(identifier));
            }

            this.identifier = identifier;
        }

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        public string Identifier
        {
            get
            {
                return identifier;
            }
        }
    }

    /// <summary>
    /// Location in a symbolic description.
    /// </summary>
    internal sealed class SymbolicLocation
    {
        /// <summary>
        /// Edges and expression values may be omitted at construction and supplied once later. This
        /// lets locations be created before the edges that point to them.
        /// </summary>
        private readonly Formula invariant;
        private SymbolicEdge[] edges;
        private Formula[] expressionValues;

        /// <summary>
        /// Creates a symbolic location.
        /// </summary>
        /// <param name="invariant">Invariant.</param>
        /// <param name="edges">Edges.</param>
        /// <param name="expressionValues">Expression values.</param>
        public SymbolicLocation(Formula invariant, SymbolicEdge[] edges = null, Formula[] expressionValues = null)
        {
            if (invariant == null)
            {
                throw new ArgumentNullException(nameof(invariant));
            }

            this.invariant = invariant;
            this.edges = edges;
            this.expressionValues = expressionValues;
        }

        /// <summary>
        /// Sets the edges.
        /// </summary>
        /// <param name="edges">Edges.</param>
        public void SetEdges(SymbolicEdge[] edges)
        {
            // Each setter works only once: the value must be non-null and not already set, whether
            // it came from the constructor or an earlier call.
            if (edges == null)
            {
                throw new ArgumentNullException(nameof(edges));
            }
            if (this.edges != null)
            {
                throw new InvalidOperationException();
            }

            this.edges = edges;
        }

        /// <summary>
        /// Sets the expression values.
        /// </summary>
        /// <param name="expressionValues">Expression values.</param>
        public void SetExpressionValues(Formula[] expressionValues)
        {
            if (expressionValues == null)
            {
                throw new ArgumentNullException(nameof(expressionValues));
            }
            if (this.expressionValues != null)
            {
                throw new InvalidOperationException();
            }

            this.expressionValues = expressionValues;
        }

        /// <summary>
        /// Gets the invariant.
        /// </summary>
        public Formula Invariant
        {
            get
            {
                return invariant;
            }
        }

        /// <summary>
        /// Gets the edges.
        /// </summary>
        public SymbolicEdge[] Edges
        {
            // Null while the edges have not yet been set.
            get
            {
                return edges;
            }
        }

        /// <summary>
        /// Gets the expression values.
        /// </summary>
        public Formula[] ExpressionValues
        {
            // Null while the expression values have not yet been set.
            get
            {
                return expressionValues;
            }
        }
    }
}
