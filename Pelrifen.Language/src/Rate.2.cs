using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;


namespace Pelrifen.Language
{
    /// <summary>
    /// Represents an exponential rate call.
    /// </summary>
    public sealed class Rate : Construct
    {
        /// <summary>
        /// The rate expression.
        /// </summary>
        private readonly Expression rateExpression;
        /// <summary>
        /// The behaviour of the construct.
        /// </summary>
        private readonly Construct behaviour;


        /// <summary>
        /// Create a rate call.
        /// </summary>
        /// <param name="rateExpression">The rate expression.</param>
        /// <param name="behaviour">The behaviour of the construct.</param>
        /// <param name="location">The location of the construct.</param>
        public Rate(Expression rateExpression, Construct behaviour, ILocation location)
          : base(location)
        {
            // Both parts are required; the rate expression is exposed as the only child expression
            // and the behaviour as the only child construct.
            if (rateExpression == null) throw new ArgumentNullException(nameof(rateExpression));
            if (behaviour == null) throw new ArgumentNullException(nameof(behaviour));

            this.rateExpression = rateExpression;
            this.behaviour = behaviour;
        }


        /// <summary>
        /// The child constructs of the construct.
        /// </summary>
        public override IEnumerable<Construct> Children
        {
            get
            {
                // The rate expression is not a child construct; it is reported through
                // ChildExpressions instead.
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
                yield return rateExpression;
            }
        }


        /// <summary>
        /// The rate expression.
        /// </summary>
        public Expression RateExpression
        {
            get { return rateExpression; }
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
            // A rate prefix performs no assignments of its own, so the initial assignments are
            // those of the wrapped behaviour.
            return behaviour.GetAssignments(index);
        }


        /// <summary>
        /// Returns a string representation of the construct.
        /// </summary>
        public override string ToString()
        {
            // ToString gives only the construct kind, not the rate expression, so it cannot tell
            // two rates apart.
            return "rate";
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
