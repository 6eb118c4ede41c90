using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;


namespace Pelrifen.Language
{
    /// <summary>
    /// Represents an urgency specifier.
    /// </summary>
    public sealed class Urgent : Construct
    {
        /// <summary>
        /// The condition for when the behaviour is urgent.
        /// </summary>
        private readonly Expression condition;
        /// <summary>
        /// The urgent behaviour.
        /// </summary>
        private readonly Construct behaviour;


        /// <summary>
        /// Create an urgency specifier.
        /// </summary>
        /// <param name="condition">The condition for when the behaviour is urgent.</param>
        /// <param name="behaviour">The behaviour of the construct.</param>
        /// <param name="location">The location of the construct.</param>
        public Urgent(Expression condition, Construct behaviour, ILocation location)
          : base(location)
        {
            // Both parts are required; the urgency condition is exposed only as a child
            // expression.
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
                // The urgency condition is an expression child, so expression visitors reach it
                // while construct traversal goes only to the behaviour.
                yield return condition;
            }
        }


        /// <summary>
        /// The condition for when the behaviour is urgent.
        /// </summary>
        public Expression Condition
        {
            get { return condition; }
        }

        /// <summary>
        /// The urgent behaviour.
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
            // Urgency adds no assignments of its own, so the initial assignments are those of the
            // wrapped behaviour.
            return behaviour.GetAssignments(index);
        }


        /// <summary>
        /// Returns a string representation of the construct.
        /// </summary>
        public override string ToString()
        {
            // ToString gives only the construct kind, not the condition.
            return "urgent";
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
