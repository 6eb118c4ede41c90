/*
 * Wraps a behaviour with a delay made of an expression, a condition, and variable references for a
 * clock and a sampled value. The behaviour is the only child construct. The four expressions are
 * ChildExpressions, so the base equality and hash compare and fold them in the order expression,
 * condition, clock, sample. GetAssignments combines the assignments the delay makes itself with
 * those of its behaviour.
 */
namespace Pelrifen.Language
{
    using Pelrifen.Expressions;
    using Pelrifen.Modularity;
    using System.Collections.Generic;

    public sealed class Delay : Construct
    {
        private readonly Expression expression;
        private readonly Expression condition;
        private readonly Construct behaviour;
        private readonly VariableReference clockVariable;
        private readonly VariableReference sampleVariable;

        public Delay(
            Expression expression,
            Expression condition,
            Construct behaviour,
            VariableReference clockVariable,
            VariableReference sampleVariable,
            ILocation location)
            : base(location)
        {
            // All five parts are required, so none of the stored fields is ever null.
            if (expression == null)
            {
                throw new System.ArgumentNullException(nameof(expression));
            }

            if (condition == null)
            {
                throw new System.ArgumentNullException(nameof(condition));
            }

            if (behaviour == null)
            {
                throw new System.ArgumentNullException(nameof(behaviour));
            }

            if (clockVariable == null)
            {
                throw new System.ArgumentNullException(nameof(clockVariable));
            }

            if (sampleVariable == null)
            {
                throw new System.ArgumentNullException(nameof(sampleVariable));
            }

            this.expression = expression;
            this.condition = condition;
            this.behaviour = behaviour;
            this.clockVariable = clockVariable;
            this.sampleVariable = sampleVariable;
        }

        public override IEnumerable<Construct> Children
        {
            get
            {
                yield return this.behaviour;
            }
        }

        public override IEnumerable<Expression> ChildExpressions
        {
            get
            {
                yield return this.expression;
                yield return this.condition;
                yield return this.clockVariable;
                yield return this.sampleVariable;
            }
        }

        /// <summary>
        /// Used by GetAssignments to decide whether the delay value must also be stored in the
        /// sample variable.
        /// </summary>
        public bool IsConstantDelay
        {
            get { return this.expression.IsConstant; }
        }

        public Expression Expression
        {
            get
            {
                return this.expression;
            }
        }

        public Expression Condition
        {
            get
            {
                return this.condition;
            }
        }

        public Construct Behaviour
        {
            get { return this.behaviour; }
        }

        public VariableReference ClockVariable
        {
            get { return this.clockVariable; }
        }

        public VariableReference SampleVariable
        {
            get { return this.sampleVariable; }
        }

        public override IEnumerable<Assignment> GetAssignments(int index = 0)
        {
            // The clock variable is always reset to zero at the given index, located at this
            // delay.
            var clockAssignment = new Assignment(
                    left: this.clockVariable,
                    right: new NumericValue(Rational.Zero, Location),
                    index, Location);
            // A constant delay needs no sampling; otherwise the delay expression is also assigned
            // to the sample variable. For a non-constant expression x the set is clock := 0,
            // sample := x; for a constant one it is only clock := 0.
            var extendedSet = IsConstantDelay ?
                new Assignment[] { clockAssignment } :
                new Assignment[]
                {
                    clockAssignment,
                    new Assignment(this.sampleVariable, this.expression, index, Location)
                };
            // The delay's own set is the receiver of Sequence, and the behaviour's assignments at
            // the same index are its argument.
            return extendedSet.Sequence(
                this.behaviour.GetAssignments(index));
        }

        public override string ToString()
        {
            return "delay";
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
