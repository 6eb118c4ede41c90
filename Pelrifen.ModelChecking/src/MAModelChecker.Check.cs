/*
 * Runs one experiment: it explores the network into partitions, merges them into one flat state
 * space, reports its size and timing, then checks each property in turn and wraps the per-property
 * data sets in one experiment data set. The operation state is split into exploration, merging and
 * checking parts, and the checking part is split again per property. The merged state space and
 * the partition state sets are disposed in a finally block after all checks, so the optional
 * export and every property check must run before ModelCheck returns. Errors are reported through
 * the component error handler rather than thrown. Exploration errors and cancellation outside the
 * property loop give null. ExportStateSpace writes the state space as text, Dot, GEXF or IMCA, and
 * WriteSchedulerToFile appends the chosen transition of each state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking
{
    /// <summary>
    /// The entry of the Markov automaton model checker: explores the state space, builds the flat
    /// state space and checks each property on it.
    /// </summary>
    internal sealed partial class MAModelChecker<T>
    {
        /// <summary>
        /// Explores the network, checks every property and returns one data set per property
        /// (inside one labelled data set for the experiment). Returns null on an error or on
        /// cancellation during exploration.
        /// </summary>
        public AnalysisDataSet ModelCheck(string experimentString, OperationState operationState, ComponentErrorHandler ceh)
        {
            try
            {
                // An empty or null experiment string gives an empty suffix, so status texts carry
                // no " for " part.
                var experimentStatusString = string.IsNullOrEmpty(experimentString) ? string.Empty : " for " + experimentString;
                var leh = ceh.GetLocationErrorHandler(this.documentLocation);
                // Splits the progress into three parts with weights 10, 1 and 89, used in that
                // order for exploration, partition merging and property checking.
                var opStates = operationState.Bind(10f, 1f, 89f);

                // Exploration
                var explorer = new StateSpaceExplorer(this.network, this.expInfo, this.GetTerminatingStateExpressions(), this.parameters);
                var diagnostics = new StateSpaceExploration.Diagnostics();
                var stopwatch = Stopwatch.StartNew();
                // A null result means exploration did not produce a state space, and the
                // experiment returns null without data.
                var explored = explorer.ExploreStateSpace(diagnostics, experimentStatusString, opStates[0], leh);
                if (explored == null)
                    return null;

                StateSpace.StateSpace stateSpace;
                StateSet<T> stateSet;
                try
                {
                    // The partitioned result is disposed whether or not merging succeeds, because
                    // only the merged state space is used afterwards.
                    stateSpace = explored.Item1.MergePartitions(opStates[1], experimentStatusString);
                }
                finally
                {
                    explored.Item1.Dispose();
                }
                // Orders the per-partition state sets by key. A single set is used directly, and
                // several are wrapped in one StateSetSet so that states can be looked up by index.
                var partitionSets = explored.Item2.OrderBy(kvp => kvp.Key).Select(kvp => kvp.Value).ToArray();
                stateSet = partitionSets.Length == 1 ? partitionSets[0] : new StateSetSet<T>(partitionSets);
                // The measured time covers exploration and merging together.
                stopwatch.Stop();

                try
                {
                    var explorationData = new AnalysisDataSet("State space exploration", null, null);
                    explorationData.AddResult(new AnalysisResult("States", stateSpace.StateCount));
                    explorationData.AddResult(new AnalysisResult("Transitions", stateSpace.TransitionCount));
                    explorationData.AddResult(new AnalysisResult("Branches", stateSpace.BranchCount));
                    explorationData.AddResult(new AnalysisResult("Time", stopwatch.Elapsed.TotalSeconds, "s"));

                    // Export needs both the flag and a file. IO errors are reported inside
                    // ExportStateSpace and do not stop the analysis.
                    if (this.parameters.ExportStateSpace && this.parameters.StateSpaceFile != null)
                        this.ExportStateSpace(stateSpace, stateSet, leh);

                    // When analysis stops after exploration, only the exploration statistics are
                    // returned and no property is checked.
                    if (this.parameters.StopAnalysisPhases.HasFlag(StopAnalysisPhases.Exploration))
                        return new AnalysisDataSet(string.IsNullOrEmpty(experimentString) ? string.Empty : "Experiment " + experimentString, null, new[] { explorationData });

                    var dataSets = new List<AnalysisDataSet>();
                    // At least one part is bound, so the split stays valid even when there are no
                    // properties.
                    var propertyStates = opStates[2].Bind(Math.Max(1, this.properties.Length));
                    // Passed by ref to every CheckProperty call, so one property's bounded
                    // iteration data can carry over to the next. The last value is disposed after
                    // the loop, even when it ends by an exception.
                    IDisposable previousBoundedIterationInfo = null;
                    try
                    {
                        for (var i = 0; i < this.properties.Length; i++)
                        {
                            var prop = this.properties[i];
                            var propertyState = propertyStates[i];
                            // Once a property's token is cancelled, the loop stops and the
                            // remaining properties get no data set at all.
                            if (propertyState.CancellationToken.IsCancellationRequested)
                                break;
                            var propertyStatusString = "Checking property \"" + prop.Property.Name + "\"" + experimentStatusString;
                            propertyState.Status = propertyStatusString + "...";
                            var info = new AnalysisDataSet("Details", null, null);
                            var propertyStopwatch = Stopwatch.StartNew();
                            PropertyResult result;
                            // Each property is checked inside its own data scope of the state
                            // space, which ends right after the check.
                            using (stateSpace.OpenDataScope())
                            {
                                try
                                {
                                    // The avoid and target propositions are passed as data keys,
                                    // built from index -1 when the property lacks one. The last
                                    // callback always answers false.
                                    result = this.CheckProperty(stateSpace, prop,
                                        StateSpace.StateSpace.GetAtomicPropositionDataKey(this.GetAtomicPropositionIndex(prop.AvoidPropertyIndex)),
                                        StateSpace.StateSpace.GetAtomicPropositionDataKey(this.GetAtomicPropositionIndex(prop.StatePropertyIndex)),
                                        stateSet, ref previousBoundedIterationInfo, (doS0, doS1) => false,
                                        propertyStatusString, info, propertyState, ceh);
                                }
                                catch (OperationCanceledException)
                                {
                                    // Cancelling one property does not end the experiment: the
                                    // loop goes on and checks the next property's own token.
                                    result = PropertyResult.None;
                                }
                                catch (ErrorException ex)
                                {
                                    ceh(string.Empty, ex.Message, Severity.Error, ex.Location);
                                    // A null result makes MakePropertyDataSet report the status
                                    // "Error".
                                    result = null;
                                }
                                catch (NotSupportedException ex)
                                {
                                    // Raised where the algorithms meet a property that they cannot handle.
                                    ceh(string.Empty, ex.Message, Severity.Error, prop.Property.Location);
                                    // As with ErrorException, the message is reported and the
                                    // property is marked as failed, but here it is located at the
                                    // property.
                                    result = null;
                                }
                            }
                            propertyStopwatch.Stop();
                            // A data set is added for every property reached, including failed and
                            // cancelled ones.
                            dataSets.Add(this.MakePropertyDataSet(prop, result, info, propertyStopwatch, propertyState));
                        }
                    }
                    finally
                    {
                        previousBoundedIterationInfo?.Dispose();
                    }

                    // The exploration statistics are placed first, ahead of the property data
                    // sets.
                    dataSets.Insert(0, explorationData);
                    return new AnalysisDataSet(string.IsNullOrEmpty(experimentString) ? string.Empty : "Experiment " + experimentString, null, dataSets);
                }
                finally
                {
                    // Disposal waits until every property is checked, since all checks share this
                    // state space and state set.
                    stateSpace.Dispose();
                    foreach (var set in partitionSets)
                        set.Dispose();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation during exploration or merging gives null. Cancellation inside a
                // property check is caught earlier.
                return null;
            }
            catch (ExplorationException ex)
            {
                // A deadlock or a faulty model found during exploration is reported, as component
                // exploration does.
                ceh(string.Empty, ex.Message, Severity.Error, ex.Location ?? this.documentLocation);
                // Falls back to the document location when the exception carries none.
                return null;
            }
            finally
            {
                // The operation is marked completed on every exit path, including early returns
                // and errors.
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// The data set of one property: its value (probability or expected/long-run reward), the
        /// bounds when the result is an interval, the comparison's outcome, the time and details.
        /// </summary>
        private AnalysisDataSet MakePropertyDataSet(ReachabilityPropertyInfo prop, PropertyResult result, AnalysisDataSet info, Stopwatch stopwatch, OperationState operationState)
        {
            // Reachability probabilities are labelled "Probability"; expected and long-run rewards
            // are labelled "Value".
            var label = prop.PropertyType == PropertyType.ProbabilisticReachability ? "Probability" : "Value";
            var results = new List<AnalysisResult>();
            AnalysisResult main = null;
            // A null result comes from a reported error.
            if (result == null)
                results.Add(new AnalysisResult("Status", "Error"));
            else if (result.TheValue is double value)
            {
                // With a comparison, the main result is its true or false outcome, and the number
                // is listed among the other results.
                if (prop.ComparisonValueExpression != null)
                {
                    main = new AnalysisResult("Result", Compare(value, prop.ComparisonOperator, prop.ComparisonValue));
                    results.Add(new AnalysisResult(label, value));
                }
                else
                    main = new AnalysisResult(label, value);
                // Bounds are listed only for a real interval. Equal bounds mean the value is
                // exact.
                if (result.Interval is DoubleInterval interval && interval.LowerBound != interval.UpperBound)
                    results.Add(new AnalysisResult("Bounds", interval.ToString(CultureInfo.InvariantCulture)));
            }
            else if (result.Result is bool b)
                main = new AnalysisResult("Result", b);
            else
                results.Add(new AnalysisResult("Status", operationState.CancellationToken.IsCancellationRequested ? "Cancelled" : "Not computed"));
            results.Add(new AnalysisResult("Time", stopwatch.Elapsed.TotalSeconds, "s"));
            // The details set is attached only if the check put results or data sets into it;
            // otherwise null is passed.
            var dataSets = info.DataSets.Any() || info.Results.Any() ? new[] { info } : null;
            // Uses the constructor with a main result only when there is one, so error and
            // status-only sets have none.
            return main != null
                ? new AnalysisDataSet(prop.Property.Name, main, results, dataSets)
                : new AnalysisDataSet(prop.Property.Name, results, dataSets);
        }

        private static bool Compare(double value, ComparisonOperator op, double comparisonValue)
        {
            switch (op)
            {
                case ComparisonOperator.LessThan: return value < comparisonValue;
                case ComparisonOperator.LessThanOrEqual: return value <= comparisonValue;
                case ComparisonOperator.GreaterThan: return value > comparisonValue;
                case ComparisonOperator.GreaterThanOrEqual: return value >= comparisonValue;
                case ComparisonOperator.Equal: return value == comparisonValue;
                // Any operator not matched above is treated as not-equal.
                default: return value != comparisonValue;
            }
        }

        /// <summary>
        /// The position of an expression among the atomic propositions of the state space, or -1.
        /// </summary>
        private int GetAtomicPropositionIndex(int expressionIndex)
        {
            // Gives -1 for a negative expression index, and Array.IndexOf also gives -1 when the
            // expression is not among the atomic propositions.
            return expressionIndex < 0 ? -1 : Array.IndexOf(this.expInfo.AtomicPropositionExpressions, expressionIndex);
        }

        /// <summary>
        /// When target states are made terminating, a state terminates if, for every property, it
        /// is a target or avoid state of that property. Long-run averages need the whole state
        /// space, so then no state terminates.
        /// </summary>
        private int[][] GetTerminatingStateExpressions()
        {
            // Null means exploration makes no state terminating.
            if (!this.parameters.MakeTargetStatesTerminating)
                return null;
            var clauses = new List<int[]>();
            foreach (var prop in this.properties)
            {
                // A single long-run average property, or a property without a target proposition,
                // turns termination off for all properties.
                if (prop.PropertyType == PropertyType.LongRunAverageReward || prop.StatePropertyIndex < 0)
                    return null;
                // Each clause lists the target and, if present, the avoid proposition. For
                // example, P1 with target a and avoid b, and P2 with target c, give clauses [a, b]
                // and [c].
                var clause = new List<int> { this.GetAtomicPropositionIndex(prop.StatePropertyIndex) };
                if (prop.AvoidPropertyIndex >= 0)
                    clause.Add(this.GetAtomicPropositionIndex(prop.AvoidPropertyIndex));
                clauses.Add(clause.ToArray());
            }
            return clauses.ToArray();
        }

        /// <summary>
        /// Writes the scheduler computed for the property: for every state with a choice, the
        /// state and the index of the chosen transition (with its distribution if requested).
        /// </summary>
        private unsafe void WriteSchedulerToFile(StateSpace.StateSpace stateSpace, ReachabilityPropertyInfo prop, StateSet<T> stateSet, bool isRewardBounded, string propertyStatusString,
            OperationState operationState, PropertyAnalysisTask analysisTask, ComponentErrorHandler ceh)
        {
            try
            {
                // The status is set before the configuration checks, so even an early return
                // passes through the finally block that marks completion.
                operationState.Status = propertyStatusString + " (writing scheduler)...";
                var config = MAModelChecker.GetComputeScheduler(analysisTask);
                if (config == null || this.parameters.SchedulerFile == null)
                    return;
                // Reward-bounded schedulers hold one layer per bound value from 0 to the bound.
                // For example, a bound of 3 gives 4 layers; otherwise there is a single layer.
                var layers = isRewardBounded ? ValueIteration.GetBranchRewardBound(analysisTask).BoundValue + 1 : 1;
                // Opened in append mode, so schedulers of several properties accumulate in one
                // file.
                using (var writer = new StreamWriter(this.parameters.SchedulerFile.FullName, true))
                using (stateSpace.GetStates(out var states))
                using (stateSpace.GetTransitions(out var transitions))
                using (stateSpace.GetBranches(out var branches))
                using (stateSpace.GetDoubleProbabilities(out var probabilities))
                using (stateSpace.GetData(config.SchedulerKey, out int* schedulers))
                {
                    writer.WriteLine("Property \"" + prop.Property.Name + "\":");
                    for (var layer = 0; layer < layers; layer++)
                    {
                        if (isRewardBounded)
                            writer.WriteLine("  Reward bound " + layer.ToString(CultureInfo.InvariantCulture) + ":");
                        for (long s = 0; s < stateSpace.StateCount; s++)
                        {
                            // Schedulers are stored layer after layer, with StateCount entries per
                            // layer. A negative entry means no choice was recorded.
                            var choice = schedulers[layer * stateSpace.StateCount + s];
                            // Bounds above the one where bounded value iteration converged are not
                            // computed: they take the choice of the highest bound below.
                            for (var below = layer - 1; choice < 0 && below >= 0; below--)
                                choice = schedulers[below * stateSpace.StateCount + s];
                            // States with no recorded choice, or with fewer than two transitions,
                            // have nothing to choose and are skipped.
                            if (choice < 0 || states[s].TransitionCount < 2)
                                continue;
                            // States beyond the state set's count are written by their number
                            // only.
                            var stateText = s < stateSet.Count ? stateSet[(int)s].ToString(null, CultureInfo.InvariantCulture) : s.ToString(CultureInfo.InvariantCulture);
                            writer.Write("  " + stateText + ": transition " + choice.ToString(CultureInfo.InvariantCulture));
                            if (config.WriteDistributions)
                            {
                                // The choice is an offset from the state's first transition, so
                                // the transition index is that start plus the choice.
                                var t = states[s].TransitionIndex + choice;
                                writer.Write(" {");
                                for (var b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
                                    writer.Write((b == transitions[t].BranchIndex ? " " : ", ") + probabilities[b].ToString(CultureInfo.InvariantCulture) + " -> " + branches[b].TargetStateIndex.ToString(CultureInfo.InvariantCulture));
                                writer.Write(" }");
                            }
                            writer.WriteLine();
                        }
                    }
                }
                // Progress is set to complete only after the whole file has been written.
                operationState.Progress = 1;
            }
            catch (IOException ex)
            {
                // Write errors are reported to the component error handler instead of propagating.
                ceh(string.Empty, "Error writing to scheduler file: " + ex.Message, Severity.Error, this.documentLocation);
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Writes the state space in the chosen format. Probabilistic transitions are drawn with an
        /// intermediate node unless the export is compact.
        /// </summary>
        private unsafe void ExportStateSpace(StateSpace.StateSpace stateSpace, StateSet<T> stateSet, LocationErrorHandler leh)
        {
            var ic = CultureInfo.InvariantCulture;
            try
            {
                // Opened without append, so each export replaces the previous file.
                using (var w = new StreamWriter(this.parameters.StateSpaceFile.FullName, false))
                using (stateSpace.GetStates(out var states))
                using (stateSpace.GetTransitions(out var transitions))
                using (stateSpace.GetBranches(out var branches))
                using (stateSpace.GetDoubleProbabilities(out var probabilities))
                using (stateSpace.GetExitRates(out var exitRates))
                {
                    // Uses the state's formatted value when the state set has it, otherwise its
                    // number.
                    string StateText(long s) => s < stateSet.Count ? stateSet[(int)s].ToString(null, ic) : s.ToString(ic);
                    var format = this.parameters.StateSpaceExportFormat;
                    switch (format)
                    {
                        case ExportFormat.Dot: w.WriteLine("digraph StateSpace {"); break;
                        // GEXF lists all nodes first, then opens the edge section that the branch
                        // loop fills.
                        case ExportFormat.Gexf: w.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<gexf xmlns=\"http://gexf.net/1.3\" version=\"1.3\"><graph defaultedgetype=\"directed\"><nodes>"); break;
                        // IMCA output names s0 as the single initial state and leaves the goal
                        // section empty.
                        case ExportFormat.IMCA: w.WriteLine("#INITIALS\ns0\n#GOALS\n#TRANSITIONS"); break;
                    }
                    if (format == ExportFormat.Gexf)
                    {
                        for (long s = 0; s < stateSpace.StateCount; s++)
                            w.WriteLine("<node id=\"s" + s.ToString(ic) + "\" label=\"" + System.Security.SecurityElement.Escape(StateText(s)) + "\"/>");
                        w.WriteLine("</nodes><edges>");
                    }
                    long edge = 0;
                    for (long s = 0; s < stateSpace.StateCount; s++)
                    {
                        // A state counts as Markovian here only if exit rates exist and its rate
                        // is not NaN.
                        var markovian = exitRates != null && !double.IsNaN(exitRates[s]);
                        if (format == ExportFormat.Text)
                            w.WriteLine("State " + s.ToString(ic) + ": " + StateText(s) + (markovian ? " (exit rate " + exitRates[s].ToString(ic) + ")" : string.Empty));
                        else if (format == ExportFormat.Dot)
                            w.WriteLine("  s" + s.ToString(ic) + " [label=\"" + StateText(s).Replace("\"", "\\\"") + "\"];");
                        for (int k = 0; k < states[s].TransitionCount; k++)
                        {
                            var t = states[s].TransitionIndex + k;
                            if (format == ExportFormat.IMCA)
                                w.WriteLine("s" + s.ToString(ic) + " " + (markovian ? "!" : "t" + k.ToString(ic)));
                            else if (format == ExportFormat.Text)
                                w.WriteLine("  Transition " + k.ToString(ic) + ":");
                            else if (format == ExportFormat.Dot && !this.parameters.StateSpaceExportCompact)
                                w.WriteLine("  t" + t.ToString(ic) + " [shape=point]; s" + s.ToString(ic) + " -> t" + t.ToString(ic) + " [arrowhead=none];");
                            for (var b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++)
                            {
                                var p = probabilities[b].ToString(ic);
                                var target = branches[b].TargetStateIndex.ToString(ic);
                                switch (format)
                                {
                                    case ExportFormat.Text: w.WriteLine("    " + p + " -> " + target); break;
                                    case ExportFormat.Dot: w.WriteLine("  " + (this.parameters.StateSpaceExportCompact ? "s" + s.ToString(ic) : "t" + t.ToString(ic)) + " -> s" + target + " [label=\"" + p + "\"];"); break;
                                    // The edge counter runs across all states, so GEXF edge ids
                                    // stay unique in the whole file.
                                    case ExportFormat.Gexf: w.WriteLine("<edge id=\"e" + (edge++).ToString(ic) + "\" source=\"s" + s.ToString(ic) + "\" target=\"s" + target + "\" label=\"" + p + "\"/>"); break;
                                    // IMCA needs rates for Markovian states, so the branch
                                    // probability is multiplied by the exit rate. For example,
                                    // 0.25 with exit rate 4 gives rate 1.
                                    case ExportFormat.IMCA: w.WriteLine("* s" + target + " " + (markovian ? (probabilities[b] * exitRates[s]).ToString(ic) : p)); break;
                                }
                            }
                        }
                    }
                    // Text and IMCA need no closing lines.
                    switch (format)
                    {
                        case ExportFormat.Dot: w.WriteLine("}"); break;
                        case ExportFormat.Gexf: w.WriteLine("</edges></graph></gexf>"); break;
                    }
                }
            }
            catch (IOException ex)
            {
                // IO errors are reported to the location handler and do not stop the analysis.
                leh(string.Empty, "Error writing the state space to file: " + ex.Message, Severity.Error);
            }
        }
    }
}
