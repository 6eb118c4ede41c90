using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;


namespace Pelrifen.Language
{
    /// <summary>
    /// Represents a restriction.
    /// </summary>
    public sealed class Restrict : Construct
    {
        /// <summary>
        /// The behaviour of the construct.
        /// </summary>
        private readonly Construct behaviour;
        /// <summary>
        /// The labels to restrict.
        /// </summary>
        private readonly PelrifenEdgeLabel[] labels;
        /// <summary>
        /// The required synchronisation roles.
        /// </summary>
        private readonly SyncRole[] syncRoles;


        /// <summary>
        /// Create a restriction.
        /// </summary>
        /// <param name="behaviour">The behaviour of the construct.</param>
        /// <param name="labels">The labels to encapsulate.</param>
        /// <param name="syncRoles">The required synchronisation roles.</param>
        /// <param name="location">The location of the construct.</param>
        public Restrict(Construct behaviour, PelrifenEdgeLabel[] labels, SyncRole[] syncRoles, ILocation location)
          : base(location)
        {
            if (behaviour == null) throw new ArgumentNullException(nameof(behaviour));
            if (labels == null) throw new ArgumentNullException(nameof(labels));
            if (syncRoles == null) throw new ArgumentNullException(nameof(syncRoles));
            // Each label is paired by index with its synchronisation role.
            if (labels.Length != syncRoles.Length) throw new ArgumentException();

            this.behaviour = behaviour;
            this.labels = labels;
            this.syncRoles = syncRoles;
        }


        /// <summary>
        /// The child constructs of the construct.
        /// </summary>
        public override IEnumerable<Construct> Children
        {
            get
            {
                yield return behaviour;
            }
        }


        /// <summary>
        /// The behaviour of the construct.
        /// </summary>
        public Construct Behaviour
        {
            get { return behaviour; }
        }

        /// <summary>
        /// The labels to encapsulate.
        /// </summary>
        public PelrifenEdgeLabel[] Labels
        {
            get { return labels; }
        }

        /// <summary>
        /// The required synchronisation roles.
        /// </summary>
        public SyncRole[] Roles
        {
            get { return syncRoles; }
        }


        /// <summary>
        /// Gets the sequential assignments performed in the construct as an expression. If there are multiple assignment, it is an e-assignment.
        /// </summary>
        /// <param name="index">The index of the general assignment parts, needed when e-assignments are assigned.</param>
        /// <returns>The assignments as an expression.</returns>
        public override IEnumerable<Assignment> GetAssignments(int index = 0)
        {
            return behaviour.GetAssignments(index);
        }


        /// <summary>
        /// Returns a string representation of the construct.
        /// </summary>
        public override string  ToString()
        {
            return "restrict";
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

            var other = element as Restrict;
            if (other == null || !other.behaviour.Equals(behaviour))
                return false;

            // Labels and roles are compared as unordered collections of (label, role) pairs, so
            // ordering in the declaration does not matter.
            return Equality.UnsequencedEquals(other.labels.Select((l, i) => Pair.Create(l, other.syncRoles[i])), labels.Select((l, i) => Pair.Create(l, syncRoles[i])));
        }


        /// <summary>
        /// Get the syntactic hash code value.
        /// </summary>
        protected override int GetSyntaxHashCodeValue()
        {
            unchecked
            {
                // Sums make the hash independent of label and role order, matching the unordered
                // comparison in Equals; the multiply by 31 separates label contributions from role
                // contributions.
                int hash = 752789969;
                hash += behaviour.GetHashCode();
                foreach (var l in labels)
                    hash += l.GetHashCode();
                hash = hash * 31;
                foreach(var sr in syncRoles)
                    hash += sr.GetHashCode();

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
