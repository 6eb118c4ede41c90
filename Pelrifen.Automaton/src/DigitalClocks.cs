using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// Turns a network of (probabilistic) timed automata with closed, diagonal-free, integer clock
    /// constraints into an untimed network (digital clocks,
    /// https://link.springer.com/chapter/10.1007/978-3-642-54862-8_14). Each clock becomes an
    /// integer variable ranging from 0 to its maximal constant plus one, and time passes in unit
    /// steps: every location gets a "tick" edge, on which all automata synchronise, that increments
    /// the clocks (stopping at the maximal constant plus one) and is enabled only while the time
    /// progress condition still holds after the step. Time progress conditions are dropped.
    /// Rewards accumulated over time become rewards accumulated over the tick steps.
    /// </summary>
    public static class DigitalClocks
    {
        private const string AdditionComment = "Introduced by the digital clocks conversion.";

        /// <summary>
        /// Converts the network. Returns null, after reporting to errors, if a clock has no finite
        /// maximal constant or a property cannot be expressed in the digital clocks model. With
        /// removeUnsupportedProperties, such properties are dropped instead of reported.
        /// </summary>
        public static AutomataNetwork? ConvertToDigitalClocks(AutomataNetwork network, bool removeUnsupportedProperties, OperationState operationState, ComponentErrorHandler errors)
        {
            ArgumentNullException.ThrowIfNull(network);
            ArgumentNullException.ThrowIfNull(operationState);
            ArgumentNullException.ThrowIfNull(errors);

            if (operationState.CancellationToken.IsCancellationRequested)
                return null;

            try
            {
                var maxClockValues = network.AllExpressions.GetMaximumClockValues(null);
                var clocks = network.GlobalVariables.Concat(network.AutomataComposition.Automata.SelectMany(ar => ar.Automaton.Variables))
                    .Where(v => ClockType.Instance.Equals(v.Type));
                var result = true;
                foreach (var clock in clocks)
                {
                    if (maxClockValues.TryGetValue(clock, out var max) && max == null)
                    {
                        errors(string.Empty, "The maximal value that clock \"" + clock.Name + "\" is compared with is not a constant.", Severity.Error, clock.Location);
                        result = false;
                    }
                }
                if (!result)
                    return null;

                var converter = new DigitalClocksConverter(network, maxClockValues, removeUnsupportedProperties, errors);
                var converted = converter.Transform(network);
                if (converter.HasErrors)
                    return null;

                if (operationState.CancellationToken.IsCancellationRequested)
                    return null;

                operationState.Progress = 1f;
                return converted;
            }
            catch (ErrorException e)
            {
                errors(e.Identifier, e.Message, Severity.Error, e.Location);
                return null;
            }
        }

        private sealed class DigitalClocksConverter : AutomatonTransformer
        {
            private readonly AutomataNetwork network;
            private readonly Dictionary<VariableSymbol, Expression> maxClockValues;
            private readonly bool removeUnsupportedProperties;
            private readonly ComponentErrorHandler errors;
            private readonly EdgeLabel tickLabel;
            private readonly VariableSymbol timeStep;
            private readonly int assignmentIndex;
            // The new integer variable of each clock, with its maximal constant.
            private readonly Dictionary<VariableSymbol, Expression> digitalClockMaxima = new Dictionary<VariableSymbol, Expression>();
            private readonly List<VariableSymbol> globalDigitalClocks = new List<VariableSymbol>();
            private readonly List<VariableSymbol> localDigitalClocks = new List<VariableSymbol>();
            // The first automaton of the composition also increments the global clocks.
            private bool globalClocksOwned;
            private bool ownsGlobalClocks;

            public bool HasErrors { get; private set; }

            public DigitalClocksConverter(AutomataNetwork network, Dictionary<VariableSymbol, Expression> maxClockValues, bool removeUnsupportedProperties, ComponentErrorHandler errors)
            {
                this.network = network;
                this.maxClockValues = maxClockValues;
                this.removeUnsupportedProperties = removeUnsupportedProperties;
                this.errors = errors;

                var names = new HashSet<string>(network.EdgeLabels.Select(l => l.Name));
                var tickName = "tick";
                while (names.Contains(tickName))
                    tickName += "_";
                tickLabel = new EdgeLabel(tickName, network.Location, AdditionComment);

                var variableNames = new HashSet<string>(network.GlobalVariables.Select(v => v.Name)
                    .Concat(network.AutomataComposition.Automata.SelectMany(ar => ar.Automaton.Variables.Select(v => v.Name))));
                var timeStepName = "time_step";
                while (variableNames.Contains(timeStepName))
                    timeStepName += "_";
                timeStep = new VariableSymbol(timeStepName, IntegerType.Instance, true, network.Location, AdditionComment);

                assignmentIndex = network.AutomataComposition.Automata.Length == 0 ? 0 : network.GetMinimumAssignmentIndex();
            }

            private Expression Number(int value, ILocation location) => new NumericValue(value, location);

            // The value of a digital clock after one time unit: x <= max ? x + 1 : x.
            private Expression Increment(VariableSymbol clock, ILocation location)
            {
                var reference = new VariableReference(clock, location);
                return new Choice(new LessThanOrEqual(reference, digitalClockMaxima[clock], location),
                    new Addition(reference, Number(1, location), location), reference, location);
            }

            protected override VariableSymbol TransformVariable(VariableSymbol originalVariable, Automaton? automaton)
            {
                if (!ClockType.Instance.Equals(originalVariable.Type))
                    return base.TransformVariable(originalVariable, automaton);

                // A clock that is never compared with anything only needs to tell 0 from "more".
                var location = originalVariable.Location;
                // The maximum may name constants, which are relabelled like everything else.
                var max = maxClockValues.TryGetValue(originalVariable, out var m) && m != null ? TransformExpression(m) : Number(0, location);
                var result = new VariableSymbol(originalVariable.Name,
                    new BoundedType(IntegerType.Instance, Number(0, location), new Addition(max, Number(1, location), location).Optimize()),
                    false, location, originalVariable.Comment);
                symbolRelabeling.Add(originalVariable, result);
                digitalClockMaxima.Add(result, max);
                (automaton == null ? globalDigitalClocks : localDigitalClocks).Add(result);
                return result;
            }

            protected override AutomataNetwork TransformNetwork(AutomataNetwork network)
            {
                var result = base.TransformNetwork(network);
                // Without clocks no time passes, so a timed automata network becomes untimed.
                var modelType = result.ModelType switch
                {
                    ModelType.TA => ModelType.LTS,
                    ModelType.PTA => ModelType.MDP,
                    _ => result.ModelType,
                };
                var timeStepInitial = new Equal(new VariableReference(timeStep, network.Location), Number(0, network.Location), network.Location);
                var initialStatesRestriction = new CommentedExpression(
                    new BooleanAnd(result.InitialStatesRestriction.Expression, timeStepInitial, network.Location),
                    result.InitialStatesRestriction.SourceLocation, result.InitialStatesRestriction.Comment);
                return new AutomataNetwork(result.JaniVersion, result.Name, result.Metadata, modelType, result.Features,
                    result.EdgeLabels, result.Constants, result.GlobalVariables.Append(timeStep).ToArray(), initialStatesRestriction,
                    result.Datatypes, result.GlobalFunctions, result.Properties, result.AutomataComposition, result.Location);
            }

            protected override EdgeLabel[] TransformEdgeLabels(EdgeLabel[] originalEdgeLabels) =>
                originalEdgeLabels.Append(tickLabel).ToArray();

            protected override Property[] TransformProperties(Property[] originalProperties)
            {
                var result = new List<Property>(originalProperties.Length);
                foreach (var property in originalProperties)
                {
                    var expression = ConvertTime(property.Expression, out var unsupported);
                    if (unsupported != null)
                    {
                        if (removeUnsupportedProperties)
                            continue;
                        errors(string.Empty, "Property \"" + property.Name + "\" cannot be converted to digital clocks: " + unsupported, Severity.Error, property.Location);
                        HasErrors = true;
                        continue;
                    }
                    result.Add(new Property(property.Name, TransformExpression(expression), property.Location, property.Comment));
                }
                return result.ToArray();
            }

            /// <summary>
            /// Rewrites the reward accumulations of a property: rewards over time are taken on the
            /// tick steps (where time_step is 1), rewards over steps only on the other steps, and
            /// rewards over both on all steps (the tick edges carry the location values). A time bound
            /// of an eventually or until becomes a bound on the time_step reward over the steps.
            /// </summary>
            private Expression ConvertTime(Expression expression, out string? unsupported)
            {
                string? reason = null;
                var result = expression.Replace((Expression exp) =>
                {
                    switch (exp)
                    {
                        case PathOperator po:
                            var rewardBounds = Array.ConvertAll(po.RewardBounds, rb =>
                                new PathOperator.RewardBound(ConvertReward(rb.Expression, rb.Accumulation, rb.Location), ConvertAccumulation(rb.Accumulation), rb.Bounds, rb.Location));
                            if (po.TimeBounds.IsRealLine)
                                return po.ReplaceRewardBounds(rewardBounds);
                            // Time passes on the tick steps only, so a time bound bounds the number of ticks.
                            rewardBounds = rewardBounds.Append(new PathOperator.RewardBound(new VariableReference(timeStep, po.Location), RewardAccumulations.Steps, po.TimeBounds, po.Location)).ToArray();
                            if (po is Eventually f)
                                return new Eventually(f.Expression, f.StepBounds, ExpressionInterval.RealLine, rewardBounds, f.Location);
                            if (po is Until u)
                                return new Until(u.Left, u.Right, u.StepBounds, ExpressionInterval.RealLine, rewardBounds, u.Location);
                            reason = "time bounds are only supported on eventually and until.";
                            return exp;
                        case ExpectedValue ev:
                            if (ev.TimeInstant != null)
                                reason = "time instants are not supported.";
                            var rewardInstants = Array.ConvertAll(ev.RewardInstants, ri =>
                                new ExpectedValue.RewardInstant(ConvertReward(ri.Expression, ri.Accumulation, ri.Location), ConvertAccumulation(ri.Accumulation), ri.Instant, ri.Location));
                            return ev.Reconstruct(ConvertReward(ev.Expression, ev.Accumulation, ev.Location), ConvertAccumulation(ev.Accumulation),
                                ev.TargetStates, ev.StepInstant, ev.TimeInstant, rewardInstants, ev.Location);
                        case SteadyStateValue ssv:
                            if ((ssv.Accumulation & RewardAccumulations.Time) != 0)
                                reason = "long-run rewards over time are not supported.";
                            return exp;
                        default:
                            return exp;
                    }
                });
                unsupported = reason;
                return result;
            }

            private static RewardAccumulations ConvertAccumulation(RewardAccumulations accumulation) =>
                (accumulation & RewardAccumulations.Time) != 0 ? (accumulation & ~RewardAccumulations.Time) | RewardAccumulations.Steps : accumulation;

            private Expression ConvertReward(Expression reward, RewardAccumulations accumulation, ILocation location)
            {
                var steps = (accumulation & RewardAccumulations.Steps) != 0;
                var time = (accumulation & RewardAccumulations.Time) != 0;
                var timeStepReference = new VariableReference(timeStep, location);
                // Steps and time together: edges give the step part, ticks the time part.
                if (steps && time)
                    return reward;
                if (time)
                    return new Multiplication(reward, timeStepReference, location);
                // Steps only: the tick steps are no steps of the original model.
                if (steps)
                    return new Multiplication(reward, new Subtraction(Number(1, location), timeStepReference, location), location);
                return reward;
            }

            protected override AutomataComposition TransformComposition(AutomataComposition originalComposition)
            {
                var composition = base.TransformComposition(originalComposition);
                // All automata take their tick edges together, so time passes for all at once.
                var tickSync = new SyncVector(Array.ConvertAll(composition.Automata, _ => tickLabel), tickLabel, composition.Location, AdditionComment);
                return new AutomataComposition(composition.Automata, composition.Synchronisations.Append(tickSync).ToArray(), composition.Location, composition.Comment);
            }

            protected override Automaton TransformAutomaton(Automaton automaton)
            {
                localDigitalClocks.Clear();
                ownsGlobalClocks = !globalClocksOwned;
                globalClocksOwned = true;
                return base.TransformAutomaton(automaton);
            }

            protected override Expression TransformTimeProgressCondition(Expression invariant, TransformationState state) =>
                new BooleanValue(true, invariant.Location);

            protected override void FinaliseTransformLocation(Location loc, Location newLoc, TransformationState state)
            {
                base.FinaliseTransformLocation(loc, newLoc, state);

                var location = loc.SourceLocation;
                var clocks = ownsGlobalClocks ? localDigitalClocks.Concat(globalDigitalClocks).ToList() : localDigitalClocks.ToList();
                var increments = clocks.ToDictionary(c => c, c => Increment(c, location));

                // Time may pass for one unit only if the time progress condition still holds
                // afterwards; the conditions are convex, so it then holds throughout.
                var timeProgress = TransformExpression(loc.TimeProgress.Expression);
                var guard = timeProgress.Replace((Expression exp) =>
                    exp is VariableReference vr && increments.TryGetValue(vr.Variable, out var increment) ? increment : exp);

                var assignments = new List<Assignment>();
                foreach (var clock in clocks)
                    assignments.Add(new Assignment(new VariableReference(clock, location), increments[clock], assignmentIndex, location, AdditionComment));
                // The rates of the location are earned during the tick, as step rewards.
                assignments.AddRange(newLoc.TransientValues);
                if (ownsGlobalClocks)
                    assignments.Add(new Assignment(new VariableReference(timeStep, location), Number(1, location), assignmentIndex, location, AdditionComment));

                var tick = new Edge(tickLabel, null, new CommentedExpression(guard, loc.TimeProgress.SourceLocation),
                    new[] { new Destination(newLoc, new CommentedExpression(Number(1, location)), assignments.ToArray(), location, AdditionComment) },
                    location, AdditionComment);
                newLoc.Finalize(newLoc.TimeProgress, newLoc.TransientValues, newLoc.Edges.Append(tick).ToArray());
            }
        }
    }
}
