/*
 * Attaches a condition expression to a behaviour. The behaviour is the only child construct and
 * the condition is the only child expression. Base equality and hashing cover both, while edge
 * labels and assignments come from the behaviour alone.
 */
namespace Pelrifen.Language
{
    using Pelrifen.Expressions;
    using Pelrifen.Modularity;
    using System.Collections.Generic;

    public sealed class Guard : Construct
    {
        /// <summary>
        /// Reached through ChildExpressions, which the base hash folds in after the behaviour's
        /// hash.
        /// </summary>
        private readonly Expression condition;
        private readonly Construct behaviour;

        public Guard(Expression condition, Construct behaviour, ILocation location)
            : base(location)
        {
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
        /// The condition makes no assignments, so only the behaviour's assignments are reported,
        /// with the index passed through.
        /// </summary>
        public override IEnumerable<Assignment> GetAssignments(int index = 0)
            => this.behaviour.GetAssignments(index);

        public override string ToString()
        {
            return "when";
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
