/*
 * Places a condition over a behaviour and prints as "constrain". It has the same shape as Guard:
 * one child construct and one child expression. Edge labels, assignments, equality and hashing are
 * all derived through the base class from those two parts.
 */
namespace Pelrifen.Language
{
    using Pelrifen.Expressions;
    using Pelrifen.Modularity;
    using System.Collections.Generic;

    public sealed class Invariant : Construct
    {
        private readonly Expression condition;
        private readonly Construct behaviour;

        public Invariant(Expression condition, Construct behaviour, ILocation location)
            : base(location)
        {
            // Both parts are required; a null condition or behaviour throws before anything is
            // stored.
            if (condition == null)
            {
                throw new System.ArgumentNullException(nameof(condition));
            }

            if (behaviour == null)
            {
                throw new System.ArgumentNullException(nameof(behaviour));
            }

            this.condition = condition;
            this.behaviour = behaviour;
        }

        public override IEnumerable<Construct> Children
        {
            get { yield return this.behaviour; }
        }

        /// <summary>
        /// Base equality compares the behaviour first and then this condition, following the order
        /// of Children and ChildExpressions.
        /// </summary>
        public override IEnumerable<Expression> ChildExpressions
        {
            get { yield return this.condition; }
        }

        public Expression Condition
        {
            get { return this.condition; }
        }

        public Construct Behaviour
        {
            get { return this.behaviour; }
        }

        /// <summary>
        /// Assignments come only from the behaviour, at the same index.
        /// </summary>
        public override IEnumerable<Assignment> GetAssignments(int index = 0)
            => this.behaviour.GetAssignments(index);

        public override string ToString()
        {
            return "constrain";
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
