/*
 * Rewrites a network so that reward operators flagged to remove exit rewards can be computed with
 * plain step rewards. Properties are rewritten first: each flagged reward expression r becomes r
 * plus a new transient real global exit_reward_N, and the flag is replaced by step accumulation.
 * Only if at least one such reward exists does the base converter walk the network and call the
 * overrides below. These declare the new globals and set them to zero initially, give every
 * location a self-looping edge labelled set, rename unlabelled edges to tau, and add sync vectors
 * that pair one automaton's tau with set in all the others. Extra assignments on destinations then
 * load each exit variable from its reward expression.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
    internal sealed class ExitRewardRemover : AutomatonConverter
    {
        private ModelType modelType;

        /// <summary>
        /// Distinct wrapped rewards in order of creation; the entry at position N owns the variable
        /// exit_reward_N.
        /// </summary>
        private List<ExitReward> exitRewards;

        /// <summary>
        /// Transient variables read by any wrapped reward expression; when this set is non-empty,
        /// destinations also copy the location's transient values in before the exit values are
        /// computed.
        /// </summary>
        private HashSet<VariableSymbol> transientVariablesReferencedByExitRewards;

        private bool haveExitRewardThatAlsoAccumulatesOverSteps;

        private bool haveExitRewardThatAlsoAccumulatesOverTime;

        /// <summary>
        /// Initial values of the global variables, used to reset transient variables after the exit
        /// values have read them.
        /// </summary>
        private Dictionary<VariableSymbol, Expression> globalInitialValues;

        /// <summary>
        /// Lowest and highest assignment index in the input network; the extra assignments are
        /// placed below the lowest and above the highest, so they come before and after every
        /// existing assignment.
        /// </summary>
        private int minimumAssignmentIndex;

        private int maximumAssignmentIndex;

        /// <summary>
        /// One exit variable per entry of exitRewards, in the same order; appended to the global
        /// variables and constrained to 0 in the initial states.
        /// </summary>
        private List<VariableSymbol> extraGlobalVariables;

        /// <summary>
        /// Label given to formerly unlabelled edges; each new sync vector uses it for exactly one
        /// automaton and also as its result.
        /// </summary>
        private EdgeLabel tauLabel;

        /// <summary>
        /// Label of the self-loop added to every location; an automaton that does not move in a
        /// step takes this edge.
        /// </summary>
        private EdgeLabel setLabel;

        private AutomataNetwork network;

        private const string AdditionComment = "Introduced by the conversion of exit rewards into branch rewards.";

        /// <summary>
        /// One wrapped reward: the original expression, the original accumulation (which still
        /// includes RemovesExitRewards) and the variable that holds its exit value.
        /// </summary>
        private sealed class ExitReward
        {
            public Expression Expression;

            public RewardAccumulations Accumulation;

            public VariableSymbol ExitValueVariable;

            /// <summary>
            /// True when the original accumulation includes step accumulation; rewards without it
            /// have their expression subtracted again at the end of each destination's assignments.
            /// </summary>
            public bool AlsoAccumulateOverSteps => (Accumulation & RewardAccumulations.AccumulatesOverSteps) == RewardAccumulations.AccumulatesOverSteps;

            public bool AlsoAccumulateOverTime => (Accumulation & RewardAccumulations.AccumulatesOverTime) == RewardAccumulations.AccumulatesOverTime;
        }

        /// <summary>
        /// Per-network state is kept in fields and is overwritten by each call.
        /// </summary>
        public AutomataNetwork RemoveExitRewards(AutomataNetwork network)
        {
            return TransformNetwork(network);
        }

        protected override AutomataNetwork TransformNetwork(AutomataNetwork network)
        {
            // The network field must be set before the properties are converted, because creating
            // an exit variable reads its IsPartiallyObservable.
            this.network = network;
            modelType = network.ModelType;
            globalInitialValues = network.GetGlobalInitialValues(out _);
            exitRewards = new List<ExitReward>(network.Properties.Length);
            extraGlobalVariables = new List<VariableSymbol>(network.Properties.Length);
            transientVariablesReferencedByExitRewards = [];
            // Converting the properties fills exitRewards and extraGlobalVariables as a side
            // effect, and the rest of the conversion depends on them. It therefore runs before
            // base.TransformNetwork, whose TransformProperties override returns this array.
            newProperties = Array.ConvertAll(network.Properties, TransformProperty);
            this.minimumAssignmentIndex = network.GetMinimumAssignmentIndex();
            this.maximumAssignmentIndex = network.GetMaximumAssignmentIndex();
            this.tauLabel = new EdgeLabel("tau", network.Location, AdditionComment);
            this.setLabel = new EdgeLabel("set", network.Location, AdditionComment);

            // When no reward is flagged, the input network is returned as is, with no set or tau
            // labels added.
            if (exitRewards.Count == 0)
                return network;

            return base.TransformNetwork(network);
        }

        private Expression WrapExpressionForExitReward(Expression rExp, RewardAccumulations acc)
        {
            // A reward with the same accumulation and an equal expression reuses the existing
            // variable, so repeated uses share one exit variable.
            int index = exitRewards.IndexOf(er => er.Accumulation == acc && er.Expression.Equals(rExp));

            if (index == -1)
            {
                index = exitRewards.Count;
                // The name comes from the count before adding, so the first variable is
                // exit_reward_0 and the second is exit_reward_1.
                var exitVar = new VariableSymbol("exit_reward_" + exitRewards.Count.ToString(CultureInfo.InvariantCulture), RealType.Instance, isTransient: true, isObservable: network.IsPartiallyObservable, rExp.Location);
                var er = new ExitReward() { Expression = rExp, Accumulation = acc, ExitValueVariable = exitVar };
                exitRewards.Add(er);
                extraGlobalVariables.Add(exitVar);
                haveExitRewardThatAlsoAccumulatesOverSteps |= er.AlsoAccumulateOverSteps;
                haveExitRewardThatAlsoAccumulatesOverTime |= er.AlsoAccumulateOverTime;
                // Records the transient variables the expression reads, so that
                // TransformAssignments can give them their location values when the exit value is
                // computed.
                transientVariablesReferencedByExitRewards.UnionWith(rExp.Variables.Where((v) => v.IsTransient));
            }

            // The result is r + exit_reward_N, placed at the reward's source location.
            return new Addition(rExp, new VariableReference(exitRewards[index].ExitValueVariable, rExp.Location), rExp.Location);
        }

        private Property TransformProperty(Property property)
        {
            // Example: a bound on reward r with accumulation
            // RemovesExitRewards|AccumulatesOverTime becomes r + exit_reward_0 with
            // AccumulatesOverTime|AccumulatesOverSteps. Items without the flag are kept unchanged.
            var newExpression = property.Expression.Replace((Expression exp) =>
            {
                if (exp is PathOperator po)
                    return po.ReplaceRewardBounds(Array.ConvertAll(po.RewardBounds, (rb) => (rb.Accumulation & RewardAccumulations.RemovesExitRewards) == RewardAccumulations.RemovesExitRewards
                        ? new PathOperator.RewardBound(WrapExpressionForExitReward(rb.Expression, rb.Accumulation), (rb.Accumulation & ~RewardAccumulations.RemovesExitRewards) | RewardAccumulations.AccumulatesOverSteps, rb.Bounds, rb.Location)
                        : rb
                        ));
                if (exp is ExpectedValue ev)
                {
                    var newRewardInstants = Array.ConvertAll(ev.RewardInstants, (ri) => (ri.Accumulation & RewardAccumulations.RemovesExitRewards) == RewardAccumulations.RemovesExitRewards
                        ? new ExpectedValue.RewardInstant(WrapExpressionForExitReward(ri.Expression, ri.Accumulation), (ri.Accumulation & ~RewardAccumulations.RemovesExitRewards) | RewardAccumulations.AccumulatesOverSteps, ri.Instant, ri.Location)
                        : ri
                        );
                    var expectedValueExpression = (ev.Accumulation & RewardAccumulations.RemovesExitRewards) == RewardAccumulations.RemovesExitRewards ? WrapExpressionForExitReward(ev.Expression, ev.Accumulation) : ev.Expression;
                    var expectedValueAccumulation = (ev.Accumulation & RewardAccumulations.RemovesExitRewards) == RewardAccumulations.RemovesExitRewards ? (ev.Accumulation & ~RewardAccumulations.RemovesExitRewards) | RewardAccumulations.AccumulatesOverSteps : ev.Accumulation;

                    // Any expected value that is not a MinimumExpectedValue is rebuilt as a
                    // MaximumExpectedValue; target states and instants are carried over.
                    return (ev is MinimumExpectedValue)
                        ? new MinimumExpectedValue(expectedValueExpression, expectedValueAccumulation, ev.TargetStates, ev.StepInstant, ev.TimeInstant, newRewardInstants!, ev.Location)
                        : new MaximumExpectedValue(expectedValueExpression, expectedValueAccumulation, ev.TargetStates, ev.StepInstant, ev.TimeInstant, newRewardInstants!, ev.Location);
                }
                if (exp is SteadyStateValue ssv)
                {
                    var ssvExpression = (ssv.Accumulation & RewardAccumulations.RemovesExitRewards) == RewardAccumulations.RemovesExitRewards ? WrapExpressionForExitReward(ssv.Expression, ssv.Accumulation) : ssv.Expression;
                    var ssvAccumulation = (ssv.Accumulation & RewardAccumulations.RemovesExitRewards) == RewardAccumulations.RemovesExitRewards ? (ssv.Accumulation & ~RewardAccumulations.RemovesExitRewards) | RewardAccumulations.AccumulatesOverSteps : ssv.Accumulation;
                    // Same minimum-or-maximum split as for expected values.
                    return (ssv is MinimumSteadyStateValue)
                        ? new MinimumSteadyStateValue(ssvExpression, ssvAccumulation, ssv.Location)
                        : new MaximumSteadyStateValue(ssvExpression, ssvAccumulation, ssv.Location);
                }
                return exp;
            });
            return new Property(property.Name, newExpression, property.Location, property.Comment);
        }

        /// <summary>
        /// Converted properties, computed in TransformNetwork before the base walk.
        /// </summary>
        private Property[] newProperties;

        protected override AutomataComposition TransformComposition(AutomataComposition originalComposition)
        {
            var composition = base.TransformComposition(originalComposition);

            // A null entry means the automaton does not take part in that vector; it now takes its
            // set self-loop instead.
            var originalSyncs = Array.ConvertAll(composition.Synchronisations, (SyncVector sync) =>
                new SyncVector(Array.ConvertAll(sync.Labels, (EdgeLabel l) => l ?? setLabel), sync.Result, sync.SourceLocation, sync.Comment));
            var newSyncs = new SyncVector[composition.Automata.Length];
            // One new vector per automaton: that automaton takes tau, every other automaton takes
            // set, and the result is tau. With three automata, the vector for automaton 1 is [set,
            // tau, set].
            for (var i = 0; i < newSyncs.Length; i++)
            {
                var ar = composition.Automata[i];
                var edgeLabels = new EdgeLabel[composition.Automata.Length];
                for (var j = 0; j < newSyncs.Length; j++)
                    edgeLabels[j] = (j == i) ? tauLabel : setLabel;
                newSyncs[i] = new SyncVector(edgeLabels!, tauLabel, ar.Location, AdditionComment);
            }

            var syncs = originalSyncs.Concat(newSyncs);
            return new AutomataComposition(composition.Automata, syncs, composition.Location, composition.Comment);
        }

        protected override EdgeLabel[] TransformEdgeLabels(EdgeLabel[] originalEdgeLabels)
        {
            // Declares the two new labels after the existing ones.
            return base.TransformEdgeLabels(originalEdgeLabels).Concat(new EdgeLabel[] { tauLabel, setLabel }).ToArray();
        }

        protected override VariableSymbol[] TransformVariables(VariableSymbol[] originalVariables, Automaton? automaton)
        {
            // Automaton-local variables are unchanged; the exit variables are added only at
            // network level.
            if (automaton != null)
                return originalVariables;

            return originalVariables.Concat(extraGlobalVariables).ToArray();
        }

        protected override CommentedExpression TransformInitialStatesRestriction(CommentedExpression initialStatesRestriction, Automaton? automaton)
        {
            if (automaton == null)
            {
                // Conjoins exit_reward_N = 0 for every exit variable with the existing
                // restriction. The list is not empty here, because TransformNetwork returns early
                // when there is no exit reward.
                var additions = NormalForms.ImplodeCNF(extraGlobalVariables.SelectArray((VariableSymbol v) => new Equal(new VariableReference(v, v.Location), new NumericValue(0, v.Location), v.Location)), initialStatesRestriction.SourceLocation);
                var newInitialStatesRestrictionExpression = BooleanAnd.Combine(initialStatesRestriction.Expression, additions);
                return new CommentedExpression(newInitialStatesRestrictionExpression, initialStatesRestriction.SourceLocation, initialStatesRestriction.Comment);
            }

            return initialStatesRestriction;
        }

        protected override Property[] TransformProperties(Property[] originalProperties)
        {
            return this.newProperties;
        }

        protected override Edge[] TransformEdges(Edge[] edges, TransformationState state)
        {
            // Rate 1 only for the continuous-time model types; for the others the edge has no
            // rate.
            var edgeRate = (modelType == ModelType.CTMC || modelType == ModelType.CTMDP) ? new CommentedExpression(new NumericValue(1, state.Location.SourceLocation)) : null; // Not exactly the right thing for CTMDPs...
            // Self-loop on the current location: guard true and one destination with probability 1
            // and no assignments of its own.
            var setEdge = new Edge(setLabel, edgeRate, new CommentedExpression(new BooleanValue(true, state.Location.SourceLocation)), [new Destination(state.Location, new CommentedExpression(new NumericValue(1, state.Location.SourceLocation)), [], state.Location.SourceLocation)], state.Location.SourceLocation, AdditionComment);

            var newEdges = edges.Append(setEdge);
            // The set edge goes through the base transformation together with the original edges.
            return base.TransformEdges(newEdges, state);
        }

        protected override Edge TransformEdge(Edge edge, TransformationState state)
        {
            var edg = base.TransformEdge(edge, state);

            // A rated unlabelled edge in an MA model is rejected with an error at the rate's
            // location.
            if (modelType == ModelType.MA && (edg.Rate != null) && (edg.Label == null))
                throw new ErrorException(string.Empty, "Exit rewards cannot be removed from MA models.", edg.Rate.SourceLocation!);
            else if (edg.Label != null)
                return edg;

            // Unlabelled edges become tau, so they can only fire through the new per-automaton
            // vectors, while every other automaton takes set.
            return new Edge(tauLabel, edg.Rate, edg.Guard, edg.Destinations, edg.SourceLocation, edg.Comment);
        }

        protected override Assignment[] TransformAssignments(Assignment[] assignments, TransformationState state)
        {
            var newAssignments = new List<Assignment>(assignments);
            // Exit values are assigned at the lowest existing index, or two below it when
            // transient variables are involved.
            var startIndex = minimumAssignmentIndex;

            if (transientVariablesReferencedByExitRewards.Count > 0)
            {
                startIndex -= 2;
                // Each referenced transient variable that has a value in this location is assigned
                // that value at min-3 and reset to its global initial value at min-1, around the
                // exit value assignments at min-2. With a minimum index of 0 the order is -3, -2,
                // -1, then the original assignments. The left side must be a VariableReference, or
                // the cast throws.
                foreach (var t in state.Location.TransientValues)
                {
                    var variable = ((VariableReference)t.Left).Variable;
                    if (transientVariablesReferencedByExitRewards.Contains(variable))
                    {
                        newAssignments.Add(new Assignment(t.Left, t.Right, minimumAssignmentIndex - 3, t.Location, AdditionComment));
                        newAssignments.Add(new Assignment(t.Left, globalInitialValues[variable], minimumAssignmentIndex - 1, t.Location, AdditionComment));
                    }
                }
            }

            // Every exit variable is set to its reward expression on each assignment list passed
            // in.
            foreach (var er in exitRewards)
            {
                var exitValueReference = new VariableReference(er.ExitValueVariable, er.ExitValueVariable.Location);
                newAssignments.Add(new Assignment(exitValueReference, er.Expression, startIndex, er.Expression.Location, AdditionComment));
            }

            // For rewards whose original accumulation lacks step accumulation, the expression is
            // subtracted from the exit variable again at index max+1, after all other assignments.
            foreach (var er in exitRewards)
            {
                if (er.AlsoAccumulateOverSteps == false)
                {
                    var exitValueReference = new VariableReference(er.ExitValueVariable, er.ExitValueVariable.Location);
                    newAssignments.Add(new Assignment(exitValueReference, new Subtraction(exitValueReference, er.Expression, er.Expression.Location), maximumAssignmentIndex + 1, er.Expression.Location, AdditionComment));
                }
            }

            return [.. newAssignments];
        }
    }
}
