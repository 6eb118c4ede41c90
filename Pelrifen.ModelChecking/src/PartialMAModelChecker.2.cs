/*
 * Computes reachability probabilities on a state space that is only partly explored, narrowing a
 * lower and an upper bound until they are close enough. ModelCheck evaluates each property's bound
 * expressions and drops expected-reward properties. For each remaining property it creates a
 * PartialExploration and alternates between exploring more states and calling Check to compute
 * bounds. In simulation mode Check runs twice per round: once with only real target states for the
 * lower bound, and once with unexplored states counted as targets for the upper bound. In
 * exhaustive mode a single pass yields both bounds. Results go into one AnalysisDataSet per
 * property, gathered under an experiment data set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using System.Diagnostics;
using System.Globalization;

namespace Pelrifen.ModelChecking
{
    /// <summary>
    /// T is the state representation shared with the Network and the PartialExploration built for
    /// each property.
    /// </summary>
    internal sealed class PartialMAModelChecker<T> where T : struct, IState<T>
    {
        private readonly Network<T> network;
        private readonly PartialMAModelChecker.ExpressionsInfo expInfo;
        private readonly ReachabilityPropertyInfo[] properties;
        /// <summary>
        /// Indexed by a property's position in the full properties array, not by its position among
        /// the supported ones, so the two arrays must line up.
        /// </summary>
        private readonly ValueFunction<T>[] importanceFunctions;

        private readonly PartialMAModelChecker.Parameters parameters;
        private readonly ILocation documentLocation;
        /// <summary>
        /// Keys of numeric-stage messages already passed on. The set lives as long as the instance,
        /// so a message repeated across iterations or properties is reported only once.
        /// </summary>
        private readonly HashSet<string> alreadyPrintedErrors = new HashSet<string>();

        /// <summary>
        /// Only stores its arguments after null checks; no bound evaluation or exploration happens
        /// until ModelCheck is called.
        /// </summary>
        public PartialMAModelChecker(Network<T> network, PartialMAModelChecker.ExpressionsInfo expInfo, ReachabilityPropertyInfo[] properties, ValueFunction<T>[] importanceFunctions, PartialMAModelChecker.Parameters parameters, ILocation documentLocation)
        {
            if (network == null)
                throw new ArgumentNullException("network");
            if (expInfo == null)
                throw new ArgumentNullException("expInfo");
            if (properties == null)
                throw new ArgumentNullException("properties");
            // An empty property list is rejected here, although ModelCheck also reports a critical
            // error when every property is filtered out.
            if (properties.Length == 0)
                throw new ArgumentException();
            if (importanceFunctions == null)
                throw new ArgumentNullException("importanceFunctions");
            if (parameters == null)
                throw new ArgumentNullException("parameters");
            if (documentLocation == null)
                throw new ArgumentNullException("documentLocation");

            this.network = network;
            this.expInfo = expInfo;
            this.properties = properties;
            this.importanceFunctions = importanceFunctions;
            this.parameters = parameters;
            this.documentLocation = documentLocation;
        }

        /// <summary>
        /// Returns null when bound evaluation fails, when no property is supported, or when no
        /// property produced a data set. Otherwise it returns an experiment data set with one child
        /// per checked property. The operationState is always marked completed on exit.
        /// </summary>
        public AnalysisDataSet ModelCheck(string experimentString, OperationState operationState, ComponentErrorHandler ceh)
        {
            // Suffix appended to every status text. It stays empty when no experiment string is
            // given, so the status reads without a dangling "for".
            string experimentStatusString = string.Empty;
            if (experimentString.Length != 0)
                experimentStatusString = " for " + experimentString;
            operationState.Status = "Preparing partial model checking" + experimentStatusString + "...";
            // Location-level handler passed to exploration and to Check. Errors ModelCheck reports
            // itself still go through ceh with the document location.
            var leh = ceh.GetLocationErrorHandler(documentLocation);

            try
            {
                // Every property's bounds are evaluated up front, including ones later skipped as
                // unsupported. A single failure aborts the whole run before any exploration
                // starts.
                for (int i = 0; i < properties.Length; ++i)
                {
                    var property = properties[i];
                    try
                    {
                        // NaN marks an absent comparison or time bound. Check tests the time bound
                        // with IsNaN to decide whether a time-bounded technique is needed.
                        property.ComparisonValue = property.ComparisonValueExpression == null ? Double.NaN : (double) MAModelChecker.EvaluateBound(property.ComparisonValueExpression, false);
                        property.TimeBoundValue = property.TimeBoundValueExpression == null ? Double.NaN : (double) MAModelChecker.EvaluateBound(property.TimeBoundValueExpression, false);
                        // The branch-reward bound is evaluated as an integer, with -1 as the "no
                        // bound" marker.
                        property.BranchRewardBoundValue = property.BranchRewardBoundValueExpression == null ? -1 : (int) MAModelChecker.EvaluateBound(property.BranchRewardBoundValueExpression, true);
                    }
                    catch (ErrorException ex)
                    {
                        // The exception carries its own identifier and location, so the error
                        // points at the offending expression rather than the document.
                        ceh.Invoke(ex.Identifier, ex.Message, Severity.CriticalError, ex.Location);
                        return null;
                    }
                }

                // Each entry pairs a property with its index in the full array. That index selects
                // its importance function at construction of the exploration.
                var supportedProperties = new List<Pair<ReachabilityPropertyInfo, int>>();
                for (int i = 0; i < this.properties.Length; ++i)
                {
                    if (this.properties[i].RewardExpressionIndex != -1)
                    {
                        ceh.Invoke(string.Empty, "Expected-reward properties are not supported with partial model checking, skipping property \"" + this.properties[i].Property.Name + "\".", Severity.Warning, this.properties[i].Property.Location);
                        continue;
                    }
                    // Properties without a reward expression (index -1) are kept; all others were
                    // skipped with a warning above.
                    supportedProperties.Add(Pair.Create(this.properties[i], i));
                }

                // If every property was an expected-reward one, nothing can be checked, which
                // counts as a critical error rather than an empty result.
                if (supportedProperties.Count == 0)
                {
                    ceh.Invoke(string.Empty, "No properties to check.", Severity.CriticalError, documentLocation);
                    return null;
                }
                var propertyDataSets = new List<AnalysisDataSet>(supportedProperties.Count);
                // Splits the overall progress into one sub-state per supported property, in the
                // same order as supportedProperties.
                var propertyOperationStates = operationState.Bind(supportedProperties.Count);
                for (int j = 0; j < supportedProperties.Count; ++j)
                {
                    ReachabilityPropertyInfo property = supportedProperties[j].Item1;
                    var propertyDataSet = new AnalysisDataSet(property.Property.Name, null, null);

                    var propertyOperationState = propertyOperationStates[j];
                    // Once cancelled, later properties are not started. Data sets already
                    // collected are still returned.
                    if (propertyOperationState.CancellationToken.IsCancellationRequested)
                        break;
                    string propertyStatusString = "Checking property \"" + property.Property.Name + "\"" + experimentStatusString;
                    propertyOperationState.Status = propertyStatusString;

                    try
                    {
                        var stopwatchGlobal = Stopwatch.StartNew();
                        var stopwatchFirstIteration = new Stopwatch();
                        bool cancellationWasRequested = false;
                        bool errorOccurred = false;

                        // The bounds start at the widest possible probability interval. Each bound
                        // is overwritten only by a successful Check, so an early error or
                        // cancellation reports [0, 1] or the last good values.
                        double lower = 0.0, upper = 1.0;
                        int iteration = 0;
                        string stage = null;
                        OperationState subOperationState = null;

                        // In memory mode storage is null. Otherwise the configured directory is
                        // used, or, if none is set, a fresh directory named by a GUID under the
                        // system temp path.
                        var storageLocation = (parameters.StorageMode == StorageMode.Memory ? null : parameters.StorageLocation);
                        if (parameters.StorageMode != StorageMode.Memory && storageLocation == null)
                        {
                            // A GUID in "N" format has no dashes, giving a plain directory name.
                            // The directory is created before the exploration is configured to use
                            // it.
                            storageLocation = new DirectoryInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
                            storageLocation.Create();
                        }
                        var explorationConfiguration = new PartialExploration.Configuration {
                            CollectDiagnostics = parameters.CollectDiagnostics,
                            FixDeadlocks = parameters.FixDeadlocks,
                            IgnoreDeadlocks = false,
                            UseDtmcSemantics = parameters.UseDtmcSemantics,
                            StorageLocation = storageLocation
                        };
                        // The exploration is disposed at the end of each property, so its state
                        // space and storage are not reused for the next property.
                        using (var pe = new PartialExploration<T>(explorationConfiguration, network, property.AvoidPropertyIndex, property.StatePropertyIndex, importanceFunctions[supportedProperties[j].Item2], property.TimeBoundValue, expInfo.BranchRewardExpressions, expInfo.RateRewardExpressions))
                        {
                            // The callback reads iteration, stage, bounds and subOperationState
                            // from the enclosing scope at call time, so the status text follows
                            // the loop without being pushed. Before the first stage is set it
                            // shows just the plain property text.
                            using (propertyOperationState.SetStatusCallback(delegate() {
                                if (stage == null)
                                    return propertyStatusString;
                                string text = "Checking property \"" + property.Property.Name + "\" (";
                                // Width shown as "G2", for example lower 0.2 and upper 0.35 gives
                                // "0.15". It is always the absolute width, even when the stop test
                                // uses relative width.
                                text += "iteration " + iteration.ToString(CultureInfo.InvariantCulture) + ", " + Status.ShortenNumber(pe.States.Count) + " states stored, abs. width " + (upper - lower).ToString("G2", CultureInfo.InvariantCulture) + ", " + stage;
                                if (subOperationState != null)
                                    text += " (" + subOperationState.Status + ")";
                                return text + ")" + experimentStatusString;
                            })) {
                                // Exploration and calculation time are accumulated separately over
                                // all iterations and reported only when diagnostics are collected.
                                var stopwatchExploration = new Stopwatch();
                                var stopwatchCalculation = new Stopwatch();
                                {
                                    stopwatchExploration.Start();
                                    try
                                    {
                                        // Initial exploration before any bound is computed. Its
                                        // time counts toward exploration time.
                                        pe.StartExploration();
                                    }
                                    catch (ExplorationException ex)
                                    {
                                        ceh.Invoke(string.Empty, ex.Message, Severity.CriticalError, documentLocation);
                                        errorOccurred = true;
                                        break;
                                    }
                                    catch (OutOfMemoryException)
                                    {
                                        ceh.Invoke(string.Empty, "Out of memory.", Severity.CriticalError, documentLocation);
                                        errorOccurred = true;
                                        break;
                                    }
                                    stopwatchExploration.Stop();

                                    // Starts at 1.0 so the value is defined before the first width
                                    // test. The do loop body always runs at least once regardless.
                                    double localProgress = 1.0;
                                    do
                                    {
                                        {
                                            // The iteration counter is captured by the status
                                            // callback and reported as "Iterations" in simulation
                                            // mode.
                                            int i = iteration + 1;
                                            iteration = i;
                                        }

                                        // Explore some more
                                        stopwatchExploration.Start();
                                        stage = "exploration";
                                        try
                                        {
                                            subOperationState = new OperationState(propertyOperationState.CancellationToken);
                                            // The simulation budget equals the duration of the
                                            // previous calculation phase, with a floor of one
                                            // second. For example, a 3500 ms calculation gives
                                            // 3500 ms of simulation, and a 200 ms one gives 1000
                                            // ms. The conversion is checked, so a duration beyond
                                            // int range throws.
                                            int maxExplorationTime = Math.Max(1000, checked((int) stopwatchFirstIteration.ElapsedMilliseconds));
                                            if (parameters.Mode == PartialExplorationMode.Simulation) {
                                                pe.ExploreBySimulation(maxExplorationTime, ref cancellationWasRequested, "{0}", subOperationState, leh);
                                            } else {
                                                // Exhaustive exploration gets 0 as its first
                                                // argument instead of a time budget.
                                                pe.ExploreExhaustive(0, ref cancellationWasRequested, "{0}", subOperationState, leh);
                                            }
                                        }
                                        catch (ExplorationException ex)
                                        {
                                            ceh.Invoke(string.Empty, ex.Message, Severity.CriticalError, documentLocation);
                                            errorOccurred = true;
                                            break;
                                        }
                                        catch (OutOfMemoryException)
                                        {
                                            ceh.Invoke(string.Empty, "Out of memory.", Severity.CriticalError, documentLocation);
                                            errorOccurred = true;
                                            break;
                                        }
                                        finally
                                        {
                                            // Clearing subOperationState in finally stops the
                                            // status callback from showing a finished
                                            // sub-operation, whether exploration succeeded or
                                            // threw.
                                            subOperationState = null;
                                            stopwatchExploration.Stop();
                                        }

                                        // Calculate
                                        stopwatchCalculation.Start();
                                        // Restarted here and stopped in the finally below, so it
                                        // holds only the latest calculation's duration, which sets
                                        // the next exploration budget.
                                        stopwatchFirstIteration.Restart();
                                        try
                                        {
                                            // Data created during the lower-bound check is scoped
                                            // to this block, so it is released before the
                                            // upper-bound check opens its own scope.
                                            using (pe.StateSpace.OpenDataScope())
                                            {
                                                stage = "lower bound";

                                                subOperationState = new OperationState(propertyOperationState.CancellationToken);
                                                // upper = false uses only real target states, so
                                                // unexplored states count as failures and the result
                                                // is a lower bound. Per-stage details are collected
                                                // into the property data set only in exhaustive
                                                // mode.
                                                var result = Check(pe, property, false, cancellationWasRequested, parameters.Mode == PartialExplorationMode.Exhaustive ? propertyDataSet : null, subOperationState, leh);
                                                subOperationState = null;
                                                // A null result means either an error or
                                                // cancellation inside Check. Only the non-cancelled
                                                // case is an error and ends the loop. On
                                                // cancellation the loop continues, and the next
                                                // exploration or check observes the token.
                                                if (result == null)
                                                {
                                                    if ((errorOccurred = !propertyOperationState.CancellationToken.IsCancellationRequested))
                                                        break;
                                                }
                                                else
                                                {
                                                    lower = result.Value.Lower;
                                                    
                                                    // In exhaustive mode the whole state space is known,
                                                    // so one check yields both bounds and the separate
                                                    // upper-bound pass is skipped.
                                                    if (parameters.Mode == PartialExplorationMode.Exhaustive)
                                                        upper = result.Value.Upper;
                                                }
                                            }

                                            // Exhaustive mode needs exactly one iteration, since
                                            // further exploration would add nothing.
                                            if (parameters.Mode == PartialExplorationMode.Exhaustive)
                                                break;

                                            // With relative width the gap is divided by the
                                            // midpoint. For example, lower 0.2 and upper 0.3 give
                                            // 0.1 / 0.25 = 0.4, compared against twice HalfWidth.
                                            // A midpoint of zero falls back to absolute width.
                                            localProgress = upper - lower;
                                            if (parameters.IsRelativeWidth && upper + lower != 0.0)
                                                localProgress /= (upper + lower) * 0.5;
                                            // If the lower bound alone has already closed the gap
                                            // to the last upper bound, the costlier upper-bound
                                            // pass is skipped.
                                            if (localProgress <= parameters.HalfWidth * 2.0)
                                                break;

                                            using (pe.StateSpace.OpenDataScope())
                                            {
                                                stage = "upper bound";

                                                subOperationState = new OperationState(propertyOperationState.CancellationToken);
                                                // upper = true adds unexplored states to the
                                                // targets, so every unexplored state is assumed to
                                                // reach the goal, giving an upper bound.
                                                var result = Check(pe, property, true, cancellationWasRequested, null, subOperationState, leh);
                                                subOperationState = null;
                                                if (result == null)
                                                {
                                                    if ((errorOccurred = !propertyOperationState.CancellationToken.IsCancellationRequested))
                                                        break;
                                                }
                                                else
                                                {
                                                    upper = result.Value.Upper;
                                                }
                                            }
                                        }
                                        catch (OperationCanceledException)
                                        {
                                            // Cancellation by this property's own token ends the
                                            // loop. A cancellation exception without that token
                                            // set leaves the loop running into the next iteration.
                                            subOperationState = null;
                                            if (propertyOperationState.CancellationToken.IsCancellationRequested)
                                                break;
                                        }
                                        finally {
                                            stopwatchCalculation.Stop();
                                            stopwatchFirstIteration.Stop();
                                        }

                                        // Same width test as above, recomputed after both bounds
                                        // may have moved. It decides whether another
                                        // explore-and-check round is needed.
                                        localProgress = upper - lower;
                                        if (parameters.IsRelativeWidth && upper + lower != 0.0)
                                            localProgress /= (upper + lower) * 0.5;
                                    } while (localProgress > parameters.HalfWidth * 2.0);
                                    // "done" is shown only when the loop ended normally; on error
                                    // or cancellation the last stage stays in the status text.
                                    if (!errorOccurred) {
                                        if (!propertyOperationState.CancellationToken.IsCancellationRequested)
                                            stage = "done";
                                    }
                                }
                                stopwatchGlobal.Stop();

                                // The reported probability is the midpoint of the final interval.
                                // For example, [0.40, 0.42] reports 0.41.
                                propertyDataSet = propertyDataSet.MakePropertyDataSet(
                                    new AnalysisResult("Probability", (lower + upper) / 2.0)
                                );
                                // Bounds are only listed in simulation mode, where they can
                                // differ. Both ends are closed.
                                if (parameters.Mode != PartialExplorationMode.Exhaustive)
                                    propertyDataSet.AddResult(new AnalysisResult("Bounds", new DoubleInterval(new DoubleLowerBound(lower, true), new DoubleUpperBound(upper, true)).ToString(CultureInfo.InvariantCulture)));
                                if (errorOccurred)
                                    propertyDataSet.AddResult(new AnalysisResult("Status", "Error"));
                                else if (propertyOperationState.CancellationToken.IsCancellationRequested)
                                    propertyDataSet.AddResult(new AnalysisResult("Status", "Cancelled"));
                                // The importance-function note depends on the expression index in
                                // expInfo, not on which ValueFunction was passed for this
                                // property.
                                propertyDataSet.AddResult(new AnalysisResult("Mode", parameters.Mode == PartialExplorationMode.Exhaustive ? "Exhaustive" : ("Simulation-based" + (expInfo.ImportanceExpressionIndex == -1 ? string.Empty : " with importance function"))));
                                propertyDataSet.AddResult(new AnalysisResult("Time", stopwatchGlobal.Elapsed.TotalSeconds, "s"));
                                if (parameters.CollectDiagnostics)
                                {
                                    propertyDataSet.AddResult(new AnalysisResult("Time for exploration", stopwatchExploration.Elapsed.TotalSeconds, "s"));
                                    propertyDataSet.AddResult(new AnalysisResult("Time for calculation", stopwatchCalculation.Elapsed.TotalSeconds, "s"));
                                }
                                if (parameters.Mode != PartialExplorationMode.Exhaustive)
                                    propertyDataSet.AddResult(new AnalysisResult("Iterations", iteration));
                                propertyDataSet.AddResult(new AnalysisResult(parameters.Mode == PartialExplorationMode.Exhaustive ? "States" : "Stored states", pe.States.Count));
                                if (parameters.CollectDiagnostics && parameters.Mode != PartialExplorationMode.Exhaustive)
                                {
                                    long exploredStateCount;
                                    UnsafeBitSet explored;
                                    // Atomic proposition 2 is the set of unexplored states, the
                                    // same set Check adds to the targets for the upper bound.
                                    // Explored states are all stored states minus its set bits.
                                    using (pe.StateSpace.GetAtomicProposition(2, out explored))
                                    {
                                        // For example, a bitset of length 1000 with 300 set bits
                                        // gives 700 explored states.
                                        exploredStateCount = explored.Length - explored.OnesCount();
                                    }
                                    propertyDataSet.AddResult(new AnalysisResult("Explored states", exploredStateCount));
                                }

                                propertyDataSets.Add(propertyDataSet);
                                propertyOperationState.Progress = 1.0f;
                                continue;
                            }    
                        }
                    }
                    finally
                    {
                        // Each property's share of progress is closed even when its check throws
                        // or ends early.
                        propertyOperationState.MarkCompleted();
                    }
                }

                // An experiment data set is only built when at least one property produced
                // results; otherwise the caller gets null just as for an error.
                if (propertyDataSets.Count == 0)
                    return null;
                else
                    return new AnalysisDataSet(
                        string.IsNullOrEmpty(experimentString) ? string.Empty : ("Experiment " + experimentString),
                        null,
                        propertyDataSets
                    );
            }
            finally
            {
                // Ensures the caller's operation is completed on every exit path, including the
                // early null returns.
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Returns an interval for the probability of reaching the target set while avoiding atomic
        /// proposition 0, or null if end-component computation or collapsing fails. upper selects
        /// whether unexplored states count as targets. info, when given, receives per-stage data
        /// sets. Throws OperationCanceledException on cancellation.
        /// </summary>
        private Interval? Check(PartialExploration<T> pe, ReachabilityPropertyInfo property, bool upper, bool hasMarkovianState, AnalysisDataSet info, OperationState operationState, LocationErrorHandler leh)
        {
            bool hasBranchRewardBound = property.BranchRewardBoundRewardExpressionIndex != -1;
            // The time bound is only applied when hasMarkovianState is true and a bound value
            // exists (not NaN). Otherwise the unbounded or reward-bounded path below is taken.
            bool hasTimeBound = hasMarkovianState && !double.IsNaN(property.TimeBoundValue);

            // The numeric technique is fixed to interval iteration, so unbounded results come as
            // guaranteed intervals rather than single estimates.
            var stages = Stages.ConfigureStages(PropertyType.ProbabilisticReachability, hasBranchRewardBound, hasTimeBound, property.MaxMin, property.ComparisonValue, parameters.EnableProb0Precomputation, parameters.EnableProb1Precomputation, parameters.CollapseEndComponents, parameters.ReduceToEssentialStates, skipQualitativeCheck: false, MDPAnalysisTechnique.IntervalIteration, parameters.BoundedTechnique, propertyName: property.Property.Name, ceh: null);

            // prepare subtasks

            int n = 1;
            if (stages.DoS0)
                n++;
            if (stages.DoS1)
                n++;
            if (stages.DoEndComponents)
                n++;

            // One progress weight per enabled stage, in a fixed order: S0, S1 and end components
            // at 5 each, then the final numeric stage at 15. With all three enabled, the weights
            // 5, 5, 5, 15 give the final stage half the progress.
            var progressWeights = new float[n];
            int j = 0;
            if (stages.DoS0)
                progressWeights[j++] = 5f;
            if (stages.DoS1)
                progressWeights[j++] = 5f;
            if (stages.DoEndComponents)
                progressWeights[j++] = 5f;
            // The final numeric stage always gets a slot, which is why n starts at 1.
            progressWeights[j++] = 15f;

            // k walks through these sub-states in the same order the weights were filled, so every
            // later operationStates[k++] must run in that order.
            var operationStates = operationState.Bind(progressWeights);
            int k = 0;

            // execute model check

            var stateSpace = pe.StateSpace;
            operationState.CancellationToken.ThrowIfCancellationRequested();

            // Avoid states come straight from atomic proposition 0 in both the lower and the upper
            // check.
            string avoidStates = StateSpace.StateSpace.GetAtomicPropositionDataKey(0);
            string targetStates;
            if (upper)
            {
                // The combined bitmap is allocated under a fixed key each time an upper bound is
                // computed. It is filled with final states (proposition 1) OR unexplored states
                // (proposition 2).
                targetStates = "TargetOrUnexplored";
                stateSpace.AllocateBitmap(targetStates, -1, false);
                using (stateSpace.GetAtomicProposition(1, out UnsafeBitSet finalStates))
                using (stateSpace.GetAtomicProposition(2, out UnsafeBitSet unexploredStates))
                using (stateSpace.GetBitmap(targetStates, out UnsafeBitSet targetOrUnexploredStates))
                {
                    finalStates.CopyTo(targetOrUnexploredStates, 0, stateSpace.StateCount);
                    // Copying the final states first and then OR-ing in the unexplored ones gives
                    // their union without changing either proposition.
                    targetOrUnexploredStates.Or(unexploredStates);
                }
            }
            else
                targetStates = StateSpace.StateSpace.GetAtomicPropositionDataKey(1);

            // The task first refers to the raw avoid and target keys. The precomputations below
            // may swap these keys for their S0 and S1 results.
            var task = PropertyAnalysisTask.Probability(property.Property.Name, avoidStates, targetStates, property.MaxMin, collectDiagnostics: parameters.CollectDiagnostics);
            if (hasBranchRewardBound)
            {
                // The property stores an expression index. The task needs that expression's
                // position within the branch-reward list, which IndexOf provides.
                int rewardIndex = expInfo.BranchRewardExpressions.IndexOf(property.BranchRewardBoundRewardExpressionIndex);
                ValueIteration.AddBranchRewardBound(task, rewardIndex, property.BranchRewardBoundValue, parameters.BoundedTechnique);
            }

            // Precomputation outputs are stored under keys derived from the avoid and target keys
            // with "-S0" and "-S1" suffixes.
            if (stages.DoS0)
                Precomputations.AddS0Precomputation(task, avoidStates + "-S0");
            if (stages.DoS1)
                Precomputations.AddS1Precomputation(task, targetStates + "-S1");
            AnalysisDataSet precomputationInfo = null;
            if (info != null)
            {
                if (stages.DoS0 || stages.DoS1)
                    info.AddDataSet(precomputationInfo = new AnalysisDataSet("Precomputations", null, null));
            }

            // The S0 variant depends on whether the property maximizes or minimizes over
            // nondeterministic choices.
            if (stages.DoS0)
            {
                var s0Conf = Precomputations.GetS0Precomputation(task);
                if (property.MaxMin == NondeterminismResolution.Maximum)
                    Precomputations.ComputeSMax0(task, stateSpace, "{0}", precomputationInfo, operationStates[k++]);
                else
                    Precomputations.ComputeSMin0(task, stateSpace, "{0}", precomputationInfo, operationStates[k++]);

                bool noSelectedStatesAvoid;
                unsafe {
                    byte* noSelectedStatesVec;
                    // Only bit 0 of the computed S0 vector is read. If it is set, the probability
                    // is exactly 0 and the numeric stages are skipped.
                    using (stateSpace.GetData(s0Conf.S0Key, out noSelectedStatesVec))
                        noSelectedStatesAvoid = UnsafeBitSet.GetValue(noSelectedStatesVec, 0);
                }
                // An early return sets this operation's progress to complete. Later sub-states are
                // left unused.
                if (noSelectedStatesAvoid)
                {
                    operationState.Progress = 1f;
                    return new Interval(0.0, 0.0);
                }

                operationState.CancellationToken.ThrowIfCancellationRequested();
            }
            if (stages.DoS1)
            {
                var s1Conf = Precomputations.GetS1Precomputation(task);
                if (property.MaxMin == NondeterminismResolution.Maximum)
                    Precomputations.ComputeSMax1(task, stateSpace, "{0}", precomputationInfo, operationStates[k++]);
                else
                    Precomputations.ComputeSMin1(task, stateSpace, "{0}", precomputationInfo, operationStates[k++]);

                bool noSelectedStatesFinal;
                unsafe {
                    byte* noSelectedStatesVec;
                    using (stateSpace.GetData(s1Conf.S1Key, out noSelectedStatesVec))
                        noSelectedStatesFinal = UnsafeBitSet.GetValue(noSelectedStatesVec, 0);
                }
                // Likewise, a set bit 0 in the S1 vector means the probability is exactly 1.
                if (noSelectedStatesFinal)
                {
                    operationState.Progress = 1f;
                    return new Interval(1.0, 1.0);
                }

                operationState.CancellationToken.ThrowIfCancellationRequested();
            }
            // The key swap happens only after both S0 and S1 have been computed, so S1 is computed
            // against the original avoid and target sets.
            if (stages.DoS0)
            {
                var s0Conf = Precomputations.GetS0Precomputation(task);
                // From here on the task avoids the S0 states instead of proposition 0. The
                // precomputation entry is then removed so later stages do not rerun it.
                task.AvoidStatesKey = s0Conf.S0Key;
                Precomputations.RemoveS0Precomputation(task);
            }
            if (stages.DoS1)
            {
                var s1Conf = Precomputations.GetS1Precomputation(task);
                // The S1 states replace the original target set, which already includes unexplored
                // states when computing an upper bound.
                task.TargetStatesKey = s1Conf.S1Key;
                Precomputations.RemoveS1Precomputation(task);
            }

            if (stages.DoEndComponents)
            {
                AnalysisDataSet maxEcqInfo = null;
                if (info != null)
                    info.AddDataSet(maxEcqInfo = new AnalysisDataSet("End components", null, null));

                // The end-component slice is split evenly between computing and collapsing the
                // components. It is marked completed in finally even when either step fails.
                var slice = operationStates[k++];
                try
                {
                    // The two equal weights give the compute and collapse steps half of this slice
                    // each.
                    var subOperationStates = slice.Bind(1f, 1f);

                    EndComponents.AddEndComponents(task, "EndComponents", task.ExpectedRewardIndex, hasBranchRewardBound ? ValueIteration.GetBranchRewardBound(task).RewardIndex : -1, hasTimeBound);
                    if (!EndComponents.ComputeEndComponents(task, stateSpace, maxEcqInfo, "{0}", leh, subOperationStates[0]))
                        return null;

                    // Collapsing yields a new state space that all later stages must use. Null
                    // signals failure and is passed on as a null interval.
                    if ((stateSpace = EndComponents.CollapseEndComponents(task, stateSpace, maxEcqInfo, "{0}", leh, subOperationStates[1])) == null) // maximal end-components
                        return null;
                }
                finally
                {
                    slice.MarkCompleted();
                }
            }

            // Time-bounded reachability uses the configured technique with the outer HalfWidth as
            // precision. Any technique other than the two handled here throws.
            if (hasTimeBound)
            {
                if (parameters.TimeBoundedTechnique == TimeBoundedTechnique.UnifPlus)
                {
                    UnifPlus.AddUnifPlus(task, property.TimeBoundValue, parameters.HalfWidth, parameters.IsRelativeWidth, parameters.UnifPlusKappa);
                    return UnifPlus.Calculate(task, stateSpace, info, "{0}", operationStates[k++], leh);
                }
                else if (parameters.TimeBoundedTechnique == TimeBoundedTechnique.SwitchStep)
                {
                    SwitchStep.AddSwitchStep(task, property.TimeBoundValue, parameters.HalfWidth, prefixStates: false);
                    return SwitchStep.Calculate(task, stateSpace, info, "{0}", operationStates[k++], leh);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
            else
            {
                // The inner precision is a tenth of the outer HalfWidth, so numeric error stays
                // small compared to the gap that exploration must close.
                IntervalIteration.AddIntervalIteration(task, parameters.HalfWidth * 0.1, parameters.IsRelativeWidth, parameters.MaximumIterationCount);

                if (hasBranchRewardBound)
                    return IntervalIteration.IterateRewardBoundedModified(task, stateSpace, info, "{0}", delegate(string identifier, string message, Severity severity)
                    {
                        // Messages are keyed by identifier, message and severity. Only the first
                        // occurrence per instance reaches leh, which keeps repeated iterations
                        // from flooding the log.
                        if (alreadyPrintedErrors.Add(identifier + "#" + message + "#" + severity.ToString()))
                            leh(identifier, message, severity);
                    }, operationStates[k++]);
                else
                    return IntervalIteration.IterateUnbounded(task, stateSpace, info, "{0}", delegate(string identifier, string message, Severity severity)
                        {
                            if (alreadyPrintedErrors.Add(identifier + "#" + message + "#" + severity.ToString()))
                                leh(identifier, message, severity);
                        }, operationStates[k++]);
            }
        }
    }
}
