/*
 * Models an action followed by a choice among weighted outcomes, each with a weight expression, a
 * list of assignments and a behaviour. WeightedAlternative is a plain value holder, not a
 * Construct. Its weight and assignment sides are exposed through the owner's ChildExpressions, and
 * its behaviour becomes a child construct after the action. GetAssignments is not overridden, so
 * the base returns Assignments.None and the outcomes' assignments are not reported through it.
 * Equality and hashing compare the action exactly and the outcomes without regard to order.
 */
namespace Pelrifen.Language
{
    using Pelrifen.Expressions;
    using Pelrifen.Modularity;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Holds one outcome of a probabilistic choice. Its location is exposed through ISourceElement
    /// but is left out of equality and hashing.
    /// </summary>
    public sealed class WeightedAlternative : IEquatable<WeightedAlternative>, ISourceElement
    {
        private readonly Expression weight;
        /// <summary>
        /// The order of the assignments does not affect equality: they are compared with
        /// UnsequencedEquals and hashed as an unordered bag.
        /// </summary>
        private readonly Assignment[] assignments;
        private readonly Construct behaviour;
        private readonly ILocation location;

        public WeightedAlternative(Expression weight, Assignment[] assignments, Construct behaviour, ILocation location)
        {
            if (location == null)
            {
                throw new System.ArgumentNullException(nameof(location));
            }

            if (weight == null)
            {
                throw new System.ArgumentNullException(nameof(weight));
            }

            if (assignments == null)
            {
                throw new System.ArgumentNullException(nameof(assignments));
            }

            if (behaviour == null)
            {
                throw new System.ArgumentNullException(nameof(behaviour));
            }

            this.weight = weight;
            this.assignments = assignments;
            this.behaviour = behaviour;
            this.location = location;
        }

        public Expression Weight
        {
            get
            {
                return this.weight;
            }
        }

        public Assignment[] Assignments
        {
            get
            {
                return this.assignments;
            }
        }

        public Construct Behaviour
        {
            get
            {
                return this.behaviour;
            }
        }

        public ILocation Location
        {
            get
            {
                return this.location;
            }
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as WeightedAlternative);
        }

        public bool Equals(WeightedAlternative other)
        {
            if (other == this)
            {
                return true;
            }

            // Unlike Construct, this class recomputes its hash on every call, so this early check
            // hashes both sides in full (each behaviour's hash is cached).
            if (other == null || other.GetHashCode() != this.GetHashCode())
            {
                return false;
            }

            return
                other.weight.Equals(this.weight) &&
                Equality.UnsequencedEquals(other.assignments, this.assignments) &&
                other.behaviour.Equals(this.behaviour);
        }

        public override int GetHashCode()
        {
            int weighthHash = this.weight.GetHashCode();
            int assignmentsHash =
                Hashing.GetHashCodeUnorderedBag(this.assignments);
            int behaviourHash = this.behaviour.GetHashCode();
            // Unchecked lets the fold wrap around on overflow instead of throwing, even when the
            // project enables checked arithmetic.
            unchecked
            {
                int result = 93846716 + weighthHash;     // (DISTINGUISHING SEED)
                // The seed plus the weight hash is extended with multiplier 31 for each further
                // part: ((s + w)·31 + a)·31 + b.
                result = result * 31 + assignmentsHash;
                result = result * 31 + behaviourHash;
                return result;
            }
        }
    }

    public sealed class ProbabilisticAlternative : Construct
    {
        private readonly ActionCall action;
        private readonly WeightedAlternative[] weightedAlternatives;

        public ProbabilisticAlternative(ActionCall a, WeightedAlternative[] weightedAlternatives, ILocation location)
            : base(location)
        {
            if (a == null)
            {
                throw new System.ArgumentNullException(nameof(a));
            }

            if (weightedAlternatives == null)
            {
                throw new System.ArgumentNullException(nameof(weightedAlternatives));
            }

            // At least one weighted outcome is required; the action alone is not accepted.
            if (weightedAlternatives.Length == 0)
            {
                throw new ArgumentException();
            }

            this.action = a;
            this.weightedAlternatives = weightedAlternatives;
        }

        public override IEnumerable<Construct> Children
        {
            get
            {
                // The action call is the first child, so base logic that walks Children, such as
                // Descendants, visits it before the outcomes.
                yield return this.Action;

                foreach (var weightedAlternative in this.weightedAlternatives)
                {
                    yield return weightedAlternative.Behaviour;
                }
            }
        }

        public override IEnumerable<Expression> ChildExpressions
        {
            get
            {
                // Yields each outcome in order: its weight, then the left and right side of every
                // assignment. Two outcomes with one assignment each yield w1, l1, r1, w2, l2, r2.
                foreach (var weightedAlternative in this.weightedAlternatives)
                {
                    yield return weightedAlternative.Weight;
                    foreach (var assgn in weightedAlternative.Assignments)
                    {
                        yield return assgn.Left;
                        yield return assgn.Right;
                    }
                }
            }
        }

        public ActionCall Action
        {
            get
            {
                return this.action;
            }
        }

        public WeightedAlternative[] WeightedAlternatives
        {
            get
            {
                return this.weightedAlternatives;
            }
        }

        /// <summary>
        /// Follows the base pattern explicitly: the action and then each outcome's behaviour are
        /// refined, and their labels are merged on the first pass or whenever they report a change.
        /// Weights and assignments add no labels.
        /// </summary>
        public override bool RefineEdgeLabels(Stack<ProcessSymbol> visitedProcesses)
        {
            bool wasComputed = this.isEdgeLabelsComputed;
            this.isEdgeLabelsComputed = true;

            bool hasBeenRefined = false;
            if (this.action.RefineEdgeLabels(visitedProcesses) || !wasComputed)
            {
                this.edgeLabels.UnionWith(action.EdgeLabels);
                hasBeenRefined = true;
            }

            foreach (var alt in this.weightedAlternatives)
            {
                if (alt.Behaviour.RefineEdgeLabels(visitedProcesses) || !wasComputed)
                {
                    this.edgeLabels.UnionWith(alt.Behaviour.EdgeLabels);
                    hasBeenRefined = true;
                }
            }

            return hasBeenRefined;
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

            if (element is ProbabilisticAlternative pa)
            {
                // Outcomes are matched in any order through WeightedAlternative.Equals, and the
                // action must also be equal.
                return action.Equals(pa.action) && Equality.UnsequencedEquals(this.weightedAlternatives, pa.weightedAlternatives);
            }

            return false;
        }

        protected override int GetSyntaxHashCodeValue()
        {
            int typeHash = this.GetType().GetHashCode();
            int actionHash = this.action.GetHashCode();

            // Hashes from the type, the action and an unordered bag of the outcomes, each
            // contributing WeightedAlternative.GetHashCode. The base fold over Children and
            // ChildExpressions is not used.
            int alternativesHash =
                Hashing.GetHashCodeUnorderedBag(this.weightedAlternatives);

            return Hashing.CombineHashCodes(
                typeHash, actionHash, alternativesHash);
        }

        public override string ToString()
        {
            return "palt";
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
