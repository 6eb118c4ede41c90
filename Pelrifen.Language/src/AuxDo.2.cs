/*
 * Pairs a behaviour with a Loop as two children, in that order. Edge labels, equality and hashing
 * come from the base Construct, so both children count there. GetAssignments reports only the
 * first behaviour's assignments, not the loop's.
 */
namespace Pelrifen.Language
{
    using Pelrifen.Expressions;
    using Pelrifen.Modularity;
    using System.Collections.Generic;

    public sealed class AuxDo : Construct
    {
        private readonly Construct behaviour;
        /// <summary>
        /// Typed as Loop, so its edge labels have the break action removed (see
        /// Loop.RefineEdgeLabels) before they are merged into this node's set.
        /// </summary>
        private readonly Loop loopBehaviour;

        public AuxDo(Construct behaviour, Loop loopBehaviour, ILocation location)
            : base(location)
        {
            if (behaviour == null)
            {
                throw new System.ArgumentNullException(nameof(behaviour));
            }

            if (loopBehaviour == null)
            {
                throw new System.ArgumentNullException(nameof(loopBehaviour));
            }

            this.behaviour = behaviour;
            this.loopBehaviour = loopBehaviour;
        }

        public override IEnumerable<Construct> Children
        {
            get
            {
                yield return this.behaviour;
                // The loop comes second, and the base equality and hashing depend on this order.
                yield return this.loopBehaviour;
            }
        }

        public Construct Behaviour
        {
            get { return this.behaviour; }
        }

        public Loop LoopBehaviour
        {
            get { return this.loopBehaviour; }
        }

        public override string ToString()
        {
            return "auxdo";
        }

        public override IEnumerable<Assignment> GetAssignments(int index = 0)
            => this.behaviour.GetAssignments(index);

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
