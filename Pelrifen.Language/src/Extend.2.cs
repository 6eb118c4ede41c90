/*
 * Adds a fixed list of edge labels to a behaviour's own labels. The actions array is not a child.
 * It enters the edge-label set through the first RefineEdgeLabels call, and equality and hashing
 * treat it as an unordered collection combined with the base hash of the type and behaviour.
 */
namespace Pelrifen.Language
{
    using Pelrifen.Expressions;
    using Pelrifen.Modularity;
    using System;
    using System.Collections.Generic;

    public sealed class Extend : Construct
    {
        private readonly PelrifenEdgeLabel[] actions;
        private readonly Construct behaviour;

        public Extend(PelrifenEdgeLabel[] actions, Construct behaviour, ILocation location)
            : base(location)
        {
            if (actions == null)
            {
                throw new ArgumentNullException(nameof(actions));
            }

            if (behaviour == null)
            {
                throw new ArgumentNullException(nameof(behaviour));
            }

            this.actions = actions;
            this.behaviour = behaviour;
        }

        public override IEnumerable<Construct> Children
        {
            get
            {
                yield return this.behaviour;
            }
        }

        public PelrifenEdgeLabel[] Actions
        {
            get
            {
                return this.actions;
            }
        }

        public Construct Behaviour
        {
            get
            {
                return this.behaviour;
            }
        }

        /// <summary>
        /// The first call seeds the set with the listed actions and the fully refined behaviour's
        /// labels, and reports a change. Later calls defer to the base, which merges the
        /// behaviour's labels again only when it reports a change. The listed actions remain
        /// because nothing removes them here.
        /// </summary>
        public override bool RefineEdgeLabels(Stack<ProcessSymbol> visitedProcesses)
        {
            bool wasComputed = this.isEdgeLabelsComputed;
            this.isEdgeLabelsComputed = true;
            if (!wasComputed)
            {
                this.edgeLabels.UnionWith(this.actions);
                // Refining first marks the behaviour as computed, so reading its EdgeLabels next
                // uses this result instead of running a separate fixpoint loop.
                behaviour.RefineEdgeLabels(visitedProcesses);
                this.edgeLabels.UnionWith(behaviour.EdgeLabels);
                return true;
            }
            else
            {
                return base.RefineEdgeLabels(visitedProcesses);
            }
        }

        public override IEnumerable<Assignment> GetAssignments(int index = 0)
            => this.behaviour.GetAssignments(index);

        public override string ToString()
        {
            string result = "";

            foreach (PelrifenEdgeLabel action in this.actions)
            {
                result += ", " + action.Name;
            }

            // Each action contributes a leading ", ", and Substring(2) strips it from the front.
            // Actions named a and b give "extend {a, b}".
            return "extend {" + result.Substring(2) + "}";
        }

        public override bool Equals(Construct element)
        {
            if (element == this)
            {
                return true;
            }

            if (element == null || element.GetHashCode() != this.GetHashCode())
            {
                return false;
            }

            if (element is Extend e)
            {
                // The behaviour must be equal, while the actions are compared without regard to
                // order.
                return e.Behaviour.Equals(this.behaviour) && Equality.UnsequencedEquals(e.actions, this.actions);
            }

            return false;

        }

        protected override int GetSyntaxHashCodeValue()
        {
            int baseHash = base.GetSyntaxHashCodeValue();

            // Combines the base hash of the type and behaviour with a set hash of the actions, to
            // match the comparison in Equals.
            int actionsHash =
                Hashing.GetHashCodeUnorderedSet(this.actions);

            return Hashing.CombineHashCodes(baseHash, actionsHash);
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
