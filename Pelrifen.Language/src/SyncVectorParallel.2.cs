using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;


namespace Pelrifen.Language
{
    /// <summary>
    /// Represents a synchronisation vector parallel composition.
    /// </summary>
    public sealed class SyncVectorParallel : Construct
    {
        /// <summary>
        /// The behaviours running in parallel.
        /// </summary>
        private readonly Construct[] behaviours;
        /// <summary>
        /// The synchornisation rules for parallel execution.
        /// </summary>
        private readonly PelrifenSyncVector[] syncVectors;


        /// <summary>
        /// Create a synchronisation vector parallel construct.
        /// </summary>
        /// <param name="behaviours">The behaviours running in parallel.</param>
        /// <param name="syncVectors">The synchornisation rules for parallel execution.</param>
        /// <param name="location">The location of the construct.</param>
        public SyncVectorParallel(Construct[] behaviours, PelrifenSyncVector[] syncVectors, ILocation location)
          : base(location)
        {
            if (behaviours == null) throw new ArgumentNullException(nameof(behaviours));
            if (syncVectors == null) throw new ArgumentNullException(nameof(syncVectors));
            // Every vector needs one label slot per parallel behaviour, addressed by position.
            if (syncVectors.Any(sv => sv.Labels.Length != behaviours.Length)) throw new ArgumentException();

            this.behaviours = behaviours;
            this.syncVectors = syncVectors;
        }


        /// <summary>
        /// The child constructs of the construct.
        /// </summary>
        public override IEnumerable<Construct> Children
        {
            get
            {
                return behaviours;
            }
        }


        /// <summary>
        /// The behaviours running in parallel.
        /// </summary>
        public Construct[] Behaviours
        {
            get { return behaviours; }
        }

        /// <summary>
        /// The synchornisation rules for parallel execution.
        /// </summary>
        public PelrifenSyncVector[] SyncVectors
        {
            get { return syncVectors; }
        }


        /// <summary>
        /// Gets the sequential assignments performed in the construct as an expression. If there are multiple assignment, it is an e-assignment.
        /// </summary>
        /// <param name="index">The index of the general assignment parts, needed when e-assignments are assigned.</param>
        /// <returns>The assignments as an expression.</returns>
        public override IEnumerable<Assignment> GetAssignments(int index = 0)
        {
            // Initial assignments of all parallel components are concatenated in component order.
            return behaviours.SelectMany(beh => beh.GetAssignments(index));
        }


        /// <summary>
        /// Returns a string representation of the construct.
        /// </summary>
        public override string ToString()
        {
            return  "|sv|";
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

            var other = element as SyncVectorParallel;
            // Behaviours are compared in order because vector slots refer to them by position; the
            // vectors themselves are an unordered set.
            return other != null && other.behaviours.SequenceEqual(behaviours) && Equality.UnsequencedEquals(other.syncVectors, syncVectors);
        }


        /// <summary>
        /// Get the syntactic hash code value.
        /// </summary>
        protected override int GetSyntaxHashCodeValue()
        {
            unchecked
            {
                int hash = 752789969;
                foreach (var b in behaviours)
                    hash = hash * 31 + b.GetHashCode();
                foreach (var sv in syncVectors)
                    hash += sv.GetHashCode();
                return hash;
            }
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
