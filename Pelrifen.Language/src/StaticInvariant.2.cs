using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;


namespace Pelrifen.Language
{
    /// <summary>
    /// Represents a static invariant.
    /// </summary>
    public sealed class StaticInvariant : Construct
    {
        /// <summary>
        /// The condition of the static invariant.
        /// </summary>
        private readonly Expression condition;
        /// <summary>
        /// The behaviour of the construct.
        /// </summary>
        private readonly Construct behaviour;


        /// <summary>
        /// Create a static invariant.
        /// </summary>
        /// <param name="condition">The condition of the static invariant.</param>
        /// <param name="behaviour">The behaviour of the construct.</param>
        /// <param name="location">The location of the construct.</param>
        public StaticInvariant(Expression condition, Construct behaviour, ILocation location)
          : base(location)
        {
            // Both parts are required; the condition is reported as a child expression and the
            // behaviour as the only child construct.
            if (condition == null) throw new ArgumentNullException(nameof(condition));
            if (behaviour == null) throw new ArgumentNullException(nameof(behaviour));

            this.condition = condition;
            this.behaviour = behaviour;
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
        /// The child expressions of the construct.
        /// </summary>
        public override IEnumerable<Expression> ChildExpressions
        {
            get
            {
                // The invariant condition is an expression child, so expression visitors reach it
                // while construct traversal goes only to the behaviour.
                yield return condition;
            }
        }


        /// <summary>
        /// The condition of the static invariant.
        /// </summary>
        public Expression Condition
        {
            get { return condition; }
        }

        /// <summary>
        /// The behaviour of the construct.
        /// </summary>
        public Construct Behaviour
        {
            get { return behaviour; }
        }


        /// <summary>
        /// Gets the sequential assignments performed in the construct as an expression. If there are multiple assignment, it is an e-assignment.
        /// </summary>
        /// <param name="index">The index of the general assignment parts, needed when e-assignments are assigned.</param>
        /// <returns>The assignments as an expression.</returns>
        public override IEnumerable<Assignment> GetAssignments(int index = 0)
        {
            // The invariant adds no assignments of its own, so the initial assignments are those
            // of the constrained behaviour.
            return behaviour.GetAssignments(index);
        }


        /// <summary>
        /// Returns a string representation of the construct.
        /// </summary>
        public override string ToString()
        {
            // ToString gives only the construct kind with empty braces, not the condition.
            return "constrain{}";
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
