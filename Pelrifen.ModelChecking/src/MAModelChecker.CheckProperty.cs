/*
 * Checks one reachability, expected-reward or long-run-average property of a Markov automaton on
 * an explored state space, and builds the explorer that produces that space. StateSpaceExplorer
 * turns the model-checking parameters into an exploration configuration and decides from
 * atomic-proposition values whether a state is terminating. CheckProperty first settles which
 * analysis technique to use. It then runs the stages chosen by Stages.ConfigureStages in a fixed
 * order: early exits, S0/S1 precomputations, end-component collapse, essential-state reduction,
 * topological sorting, the numerical solver and scheduler output. A stage may replace the working
 * state space with one it creates; the method owns and disposes such spaces, and each stage
 * consumes the next slot of a weighted progress split.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using Pelrifen.Schedulers;
using Pelrifen.Expressions;

namespace Pelrifen.ModelChecking
{
    /// <summary>
    /// Contains a model checker for Markov automata.
    /// </summary>
    internal sealed partial class MAModelChecker<T>
        where T : struct, IState<T>
    {
        /// <summary>
        /// The network and serialized expression tables are handed on to exploration; expInfo is
        /// also read by GetRewardIndex and by the reward-bound setup to turn expression indices
        /// into reward positions.
        /// </summary>
        private readonly Network<T> network;
        private readonly MAModelChecker.ExpressionsInfo expInfo;
        private readonly ReachabilityPropertyInfo[] properties;
        private readonly MAModelChecker.Parameters parameters;
        /// <summary>
        /// Used as the error location for stages that report no property location: end components,
        /// essential states, SCCs, sorting and the solvers.
        /// </summary>
        private readonly ILocation documentLocation;

        /// <summary>
        /// Constructs a Markov automaton model checker.
        /// </summary>
        /// <param name="network">A network to explore and interpret. </param>
        /// <param name="expInfo">Serialized expressions information.</param>
        /// <param name="properties">Properties to analyze.</param>
        /// <param name="parameters">Parameter set for model checking.</param>
        /// <param name="documentLocation">Location to report errors for without location information.</param>
        public MAModelChecker(Network<T> network,
            MAModelChecker.ExpressionsInfo expInfo,
            ReachabilityPropertyInfo[] properties,
            MAModelChecker.Parameters parameters,
            ILocation documentLocation)
        {
            // Each argument is checked before any field is assigned, so a null throws
            // ArgumentNullException and leaves no partly built checker.
            ArgumentNullException.ThrowIfNull(network);
            ArgumentNullException.ThrowIfNull(expInfo);
            ArgumentNullException.ThrowIfNull(properties);
            ArgumentNullException.ThrowIfNull(parameters);
            ArgumentNullException.ThrowIfNull(documentLocation);

            // The property array is stored as passed, not copied.
            this.network = network;
            this.expInfo = expInfo;
            this.properties = properties;
            this.parameters = parameters;
            this.documentLocation = documentLocation;
        }

        /// <summary>
        /// Captures the exploration settings from the parameters at construction, so
        /// ExploreStateSpace can later run with those fixed values.
        /// </summary>
        private sealed class StateSpaceExplorer
        {
            private readonly Network<T> network;
            private readonly MAModelChecker.ExpressionsInfo expInfo;
            /// <summary>
            /// The outer array is a conjunction and each inner array a disjunction of
            /// atomic-proposition indices, as evaluated by IsTerminating.
            /// </summary>
            private readonly int[][] terminatingStateExpressions;
            private readonly bool fixDeadlocks, useDtmcSemantics, compressStateChains, isContinuousTimeMarkovModel, useRationalValues, collectDiagnostics;
            /// <summary>
            /// Remains null unless partitioning is enabled and the expressions include a
            /// partitioning expression (index 0 or higher).
            /// </summary>
            private readonly StateSpaceExploration<T>.StatePartitionGetter getPartition;
            private readonly DirectoryInfo? storageLocation;
            private readonly StorageMode storageMode;
            private readonly ICompressionAlgorithm compression;
            private readonly Scheduler<T> scheduler;

            /// <summary>
            /// Takes the exploration settings from the parameters. The partition getter evaluates
            /// the partitioning expression, if any; the compression follows the storage compression
            /// mode.
            /// </summary>
            public StateSpaceExplorer(Network<T> network, MAModelChecker.ExpressionsInfo expInfo, int[][] terminatingStateExpressions, MAModelChecker.Parameters parameters)
            {
                this.network = network;
                this.expInfo = expInfo;
                this.terminatingStateExpressions = terminatingStateExpressions;
                this.fixDeadlocks = parameters.FixDeadlocks;
                this.useDtmcSemantics = parameters.UseDtmcSemantics;
                this.compressStateChains = parameters.CompressStateChains;
                this.isContinuousTimeMarkovModel = parameters.IsContinuousTimeMarkovModel;
                // Any non-default precision, rounding or FPU setting switches exploration to
                // rational values. Only double precision with default rounding and FPU keeps plain
                // doubles. On a rational-valued space, CheckDoubleStateSpace later rejects the
                // solvers that need doubles.
                this.useRationalValues = parameters.FpPrecision != FpPrecision.Double || parameters.FpRounding != FpRounding.Default || parameters.Fpu != Fpu.Default;
                this.collectDiagnostics = parameters.CollectDiagnostics;
                // Without partitioning, no storage directory is passed on and the space is kept in
                // memory, whatever storage settings were configured.
                this.storageLocation = parameters.EnablePartitioning ? parameters.StorageLocation : null;
                this.storageMode = parameters.EnablePartitioning ? parameters.StorageMode : StorageMode.Memory;
                // Only LZ4HighCompression sets the high-compression flag; every other mode except
                // None uses plain LZ4.
                this.compression = parameters.StorageCompressionMode == CompressionMode.None ? null : new LZ4Compression(parameters.StorageCompressionMode == CompressionMode.LZ4HighCompression);
                if (parameters.EnablePartitioning && expInfo.PartitioningExpressionIndex >= 0)
                {
                    var index = expInfo.PartitioningExpressionIndex;
                    // The index is copied to a local so the lambda evaluates that expression on
                    // the state passed by reference.
                    this.getPartition = (ref T state) => network.GetExpressionValue(ref state, index);
                }
            }

            /// <summary>
            /// Passes the stored settings, the atomic-proposition and reward expression tables, and
            /// IsTerminating as the terminating-state test to the generic exploration. It returns
            /// the partitioned state space together with a dictionary of state sets keyed by int.
            /// </summary>
            public Tuple<PartitionedStateSpace, Dictionary<int, StateSet<T>>> ExploreStateSpace(StateSpaceExploration.Diagnostics diagnostics,
                string experimentString,
                OperationState operationState,
                LocationErrorHandler leh)
            {
                // IgnoreDeadlocks and RejectNegativeRewards are fixed here and not taken from the
                // parameters; the remaining settings come from the constructor.
                var config = new StateSpaceExploration.Configuration()
                {
                    CollectDiagnostics = this.collectDiagnostics,
                    FixDeadlocks = this.fixDeadlocks,
                    IgnoreDeadlocks = false,
                    RejectNegativeRewards = true,
                    UseDtmcSemantics = this.useDtmcSemantics,
                    CompressStateChains = this.compressStateChains,
                    IsContinuousTimeMarkovModel = this.isContinuousTimeMarkovModel,
                    UseRationalValues = this.useRationalValues,
                    StorageLocation = this.storageLocation,
                    StorageMode = this.storageMode,
                    Compression = this.compression
                };

                return StateSpaceExploration<T>.ExploreStateSpace(this.network,
                    this.getPartition,
                    this.expInfo.AtomicPropositionExpressions,
                    this.expInfo.BranchRewardExpressions,
                    this.expInfo.RateRewardExpressions,
                    this.IsTerminating,
                    this.scheduler,
                    config,
                    diagnostics,
                    experimentString,
                    operationState, leh);
            }

            /// <summary>
            /// Returns true only when every clause has at least one index whose atomic proposition
            /// holds. Example: clauses [[0,2],[1]] with aps [true,false,false]: the first clause
            /// holds through 0, the second fails on 1, so the result is false. A null table gives
            /// false, an empty outer array gives true, and any empty clause makes the result false.
            /// </summary>
            private bool IsTerminating(bool[] aps)
            {
                if (this.terminatingStateExpressions == null)
                    return false;

                foreach (var expressions in this.terminatingStateExpressions)
                {
                    bool satisfied = false;
                    foreach (var exp in expressions)
                    {
                        // Indices are used directly as positions in aps, so every index must be
                        // below aps.Length.
                        if (aps[exp])
                        {
                            satisfied = true;
                            break;
                        }
                    }

                    // One unsatisfied clause decides the result, and the remaining clauses are not
                    // examined.
                    if (!satisfied)
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Represents the result of model checking one property.
        /// </summary>
        public sealed class PropertyResult
        {
            /// <summary>
            /// Represents no result (pending or not computed).
            /// </summary>
            public static readonly PropertyResult None = new();

            /// <summary>
            /// interval holds the numeric outcome, Result a Boolean one, and
            /// intervalRepresentative, when not NaN, the point value TheValue reports in place of
            /// the midpoint.
            /// </summary>
            private readonly DoubleInterval? interval;
            private readonly double intervalRepresentative;

            public DoubleInterval? Interval => this.interval;

            /// <summary>
            /// Result has a public setter, so a Boolean verdict can be attached after a numeric
            /// result has been built.
            /// </summary>
            public bool? Result { get; set; }

            /// <summary>
            /// No interval and a NaN representative leave None with neither a number nor a verdict.
            /// </summary>
            private PropertyResult() : this(default(DoubleInterval?), double.NaN)
            {
            }

            public PropertyResult(bool result)
            {
                // A Boolean result carries no interval, so TheValue is null for it.
                this.interval = default(DoubleInterval?);
                this.Result = result;
                this.intervalRepresentative = double.NaN;
            }

            public PropertyResult(double value)
            {
                // NaN maps to no interval, so PropertyResult(double.NaN) holds no number, like
                // None. Any other value, including positive infinity for unreachable rewards,
                // becomes a point interval.
                this.interval = !double.IsNaN(value) ? new DoubleInterval(value) : default(DoubleInterval?);
                this.Result = default(bool?);
                this.intervalRepresentative = double.NaN;
            }

            public PropertyResult(DoubleInterval? interval)
            {
                this.interval = interval;
                this.Result = default(bool?);
                this.intervalRepresentative = double.NaN;
            }

            /// <summary>
            /// Used when a solver supplies a preferred point estimate, such as the lower bound from
            /// value iteration.
            /// </summary>
            public PropertyResult(DoubleInterval? interval, double representativeValue)
            {
                this.interval = interval;
                this.Result = default(bool?);
                this.intervalRepresentative = representativeValue;
            }

            /// <summary>
            /// Prefers the representative, then the midpoint of the interval, and otherwise null.
            /// Example: interval [0.2, 0.4] with a NaN representative gives 0.3; the same interval
            /// with representative 0.25 gives 0.25.
            /// </summary>
            public double? TheValue =>
                !double.IsNaN(this.intervalRepresentative) ? this.intervalRepresentative :
                    this.Interval is DoubleInterval interval ? (interval.LowerBound!.Value + interval.UpperBound!.Value) * 0.5 : default(double?);
        }

        /// <summary>
        /// Returns a computed PropertyResult. It returns PropertyResult.None when no analysis fits,
        /// the property is unsupported, or a StopAnalysisPhases flag ends the run. It returns null
        /// when a stage fails or onProbabilityNotZeroOrOne reports that the comparison is decided.
        /// The stateSpace passed in is never disposed here; only spaces created by stages are.
        /// previousBoundedIterationInfo carries reusable data from one call to the next for
        /// reward-bounded state elimination.
        /// </summary>
        private PropertyResult? CheckProperty(StateSpace.StateSpace stateSpace,
            ReachabilityPropertyInfo prop,
            string? avoidStatesKey,
            string targetStatesKey,
            StateSet<T> stateSet,
            ref IDisposable? previousBoundedIterationInfo,
            Func<bool /* doS0Precomp */, bool /* doS1Precomp */, bool> onProbabilityNotZeroOrOne,
            string propertyStatusString,
            AnalysisDataSet info,
            OperationState operationState,
            ComponentErrorHandler ceh)
        {
            {
                // A local copy, so the fallbacks below affect only this property and leave the
                // parameters unchanged.
                MDPAnalysisTechnique technique = this.parameters.AnalysisTechnique;

                // some analyses are compatible with only some property types/parameters
                switch (technique)
                {
                    case MDPAnalysisTechnique.ValueIteration:
                    case MDPAnalysisTechnique.LinearProgramming:
                        break;

                    default:
                        // For step-bounded reachability, any technique other than value iteration
                        // or linear programming falls back to value iteration, reported with minor
                        // severity.
                        if (prop.PropertyType == PropertyType.ProbabilisticReachability && prop.StepBoundValue != -1)
                        {
                            ceh(string.Empty, $"Using value iteration for step-bounded probabilistic reachability property \"{prop.Property.Name}\".", Severity.Minor, prop.Property.Location);
                            technique = MDPAnalysisTechnique.ValueIteration;
                        }
                        break;
                }

                // Because && binds tighter than ||, the fallback fires when the property is
                // neither reachability nor expected reward, or when any step, time or reward bound
                // is set. Example: unbounded expected reward keeps optimistic value iteration,
                // while a long-run-average property or one with TimeBoundValue 5 switches to value
                // iteration.
                if (technique == MDPAnalysisTechnique.OptimisticValueIteration &&
                    (prop.PropertyType != PropertyType.ProbabilisticReachability &&
                    prop.PropertyType != PropertyType.ExpectedAccumulatedReward ||
                    prop.StepBoundValue != -1 ||
                    !double.IsNaN(prop.TimeBoundValue) ||
                    prop.BranchRewardBoundRewardExpressionIndex != -1))
                {
                    ceh(string.Empty, $"Optimistic value iteration is only implemented for unbounded probabilistic reachability and expected-reward properties, using value iteration for property \"{prop.Property.Name}\".", Severity.Major, prop.Property.Location);
                    technique = MDPAnalysisTechnique.ValueIteration;
                }
                else if (technique == MDPAnalysisTechnique.SoundValueIteration &&
                    (prop.PropertyType != PropertyType.ProbabilisticReachability &&
                    prop.PropertyType != PropertyType.ExpectedAccumulatedReward ||
                    prop.StepBoundValue != -1 ||
                    !double.IsNaN(prop.TimeBoundValue) ||
                    prop.BranchRewardBoundRewardExpressionIndex != -1))
                {
                    // Same applicability test as for optimistic value iteration, applied to sound
                    // value iteration.
                    ceh(string.Empty, $"Sound value iteration is only implemented for unbounded probabilistic reachability and expected-reward properties, using value iteration for property \"{prop.Property.Name}\".", Severity.Major, prop.Property.Location);
                    technique = MDPAnalysisTechnique.ValueIteration;
                }
                else if (technique == MDPAnalysisTechnique.LinearProgramming &&
                    (prop.PropertyType != PropertyType.ProbabilisticReachability &&
                    prop.PropertyType != PropertyType.ExpectedAccumulatedReward ||
                    prop.StepBoundValue != -1 ||
                    !double.IsNaN(prop.TimeBoundValue) ||
                    prop.BranchRewardBoundRewardExpressionIndex != -1))
                {
                    // The default branch of the switch above does not cover linear programming, so
                    // here is where a bounded or long-run property under linear programming falls
                    // back, with major severity.
                    ceh(string.Empty, $"Linear programming is only implemented for unbounded probabilistic reachability and expected-reward properties, using value iteration for property \"{prop.Property.Name}\".", Severity.Major, prop.Property.Location);
                    technique = MDPAnalysisTechnique.ValueIteration;
                }

                // Absence of a bound is encoded as -1 for steps, NaN for time and -1 for the
                // reward expression index.
                bool isStepBounded = (prop.StepBoundValue != -1);
                bool isTimeBounded = !double.IsNaN(prop.TimeBoundValue);
                bool isRewardBounded = (prop.BranchRewardBoundRewardExpressionIndex != -1);

                /* For each of the analysis stages, set all appropriate conjuncts.
                 */
                var analysisStages = Stages.ConfigureStages(
                   prop.PropertyType,
                   isStepBounded: isStepBounded,
                   isTimeBounded: isTimeBounded,
                   isRewardBounded: isRewardBounded,
                   nd: prop.MaxMin,
                   comparisonValue: prop.ComparisonValue,
                   requestS0: this.parameters.EnableProb0Precomputation,
                   requestS1: this.parameters.EnableProb1Precomputation,
                   requestEndComponents: this.parameters.CollapseEndComponents,
                   requestEssentialStates: this.parameters.ReduceToEssentialStates,
                   requestTopological: this.parameters.UseTopologicalAlgorithm,
                   requestScheduler: this.parameters.ComputeScheduler,
                   mdpAlg: technique,
                   boundedAlg: this.parameters.BoundedTechnique,
                   propertyName: prop.Property.Name,
                   leh: ceh.GetLocationErrorHandler(prop.Property.Location));

                // if there is no valid analysis, return None
                if (analysisStages == null)
                {
                    // Returning here happens before the progress split is bound, so no stage slot
                    // is created or reported.
                    return PropertyResult.None;
                }

                /* OPERATION STATE
                 * Build an array of operation weights - works in a specific order, hence 
                 * the individual ifs.
                 */
                // start with 1 for the loop
                int weights = 1;
                // One slot per selected stage plus one for the solver. Example: with S0, S1 and
                // scheduler selected, weights ends at 4.
                if (analysisStages.DoS0)
                    weights += 1;
                if (analysisStages.DoS1)
                    weights += 1;
                if (analysisStages.DoEndComponents)
                    weights += 1;
                if (analysisStages.DoEssentialStates)
                    weights += 1;
                if (analysisStages.DoTopological)
                    weights += 1;
                if (analysisStages.DoComputeScheduler)
                    weights += 1;

                // The order of entries must match the order in which the stages below take
                // operationStates[opCounter++]: S0, S1, end components, essential states,
                // topological sort, solver, scheduler. Example: with S0, S1 and a scheduler, w =
                // [5, 5, 40, 1], so the solver gets 40/51 of the progress.
                float[] w = new float[weights];
                int pointer = 0;

                // set operation states according to which conjuncts are selected
                if (analysisStages.DoS0)
                    w[pointer++] = 5;
                if (analysisStages.DoS1)
                    w[pointer++] = 5;
                if (analysisStages.DoEndComponents)
                    w[pointer++] = 5;
                if (analysisStages.DoEssentialStates)
                    w[pointer++] = 5;
                if (analysisStages.DoTopological)
                    w[pointer++] = 5;
                // always require a loop weight
                w[pointer++] = 40;
                // The scheduler weight comes after the solver weight because the scheduler is
                // written only after solving.
                if (analysisStages.DoComputeScheduler)
                    w[pointer++] = 1;

                // split operation state into constituents
                var operationStates = operationState.Bind(w);

                //temporarily store the state spaces...
                StateSpace.StateSpace? temp_stateSpace = null;
                // temp_stateSpace holds a space created by collapsing end components, and
                // temp_newStateSpace one created by essential-state reduction or topological
                // sorting. Whichever is still set is disposed in the finally block.
                StateSpace.StateSpace? temp_newStateSpace = null;

                int opCounter = 0; // to match each conjunct with its respective
                                   // operation state
                try
                {
                    /* ANALYSIS START
                     * Initiate each of the analysis stages for the specific model.
                     */

                    operationState.CancellationToken.ThrowIfCancellationRequested();

                    // handle invalid property which we only find now
                    if (isRewardBounded && prop.PropertyType == PropertyType.ExpectedAccumulatedReward)
                    {
                        // The combination is only reported as critical here, after stage
                        // configuration and the progress split, and the method then returns None.
                        ceh(string.Empty, $"Analysis of reward-bounded expected-reward properties is not supported.", Severity.Critical, prop.Property.Location);

                        return PropertyResult.None;
                    }

                    // early termination if already reached targets (!! only applicable if boundedness does not matter)
                    if (prop.PropertyType == PropertyType.ProbabilisticReachability && targetStatesKey != null)
                    {
                        bool targetStateInTargetStates;
                        // Entry 0 of the bitmap is treated as the initial state. If it is already
                        // a target, the probability is 1, unless a step bound below 0 ("[S<0]")
                        // leaves no step to reach it in.
                        using (stateSpace.GetBitmap(targetStatesKey, out var bitmap))
                            targetStateInTargetStates = bitmap[0];

                        // Progress is forced to 1 so callers see the property as finished though
                        // no stage ran; finally still marks the operation completed.
                        if (targetStateInTargetStates)
                        {
                            operationState.Progress = 1;

                            return new PropertyResult(isStepBounded && prop.StepBoundValue < 0 ? 0 : 1);
                        }
                    }

                    // early termination if already reached avoid-states (!! only applicable if boundedness does not matter)
                    if (prop.PropertyType == PropertyType.ProbabilisticReachability || prop.PropertyType == PropertyType.ExpectedAccumulatedReward)
                    {
                        // A null avoidStatesKey means the property has no avoid condition, so this
                        // check is skipped.
                        if (avoidStatesKey != null)
                        {
                            bool initialStateInAvoidStates;
                            using (stateSpace.GetBitmap(avoidStatesKey, out var bitmap))
                                initialStateInAvoidStates = bitmap[0];

                            if (initialStateInAvoidStates)
                            {
                                operationState.Progress = 1;
                                // Starting in an avoid state makes the target unreachable: the
                                // probability is 0 and the expected reward is infinite.
                                return new PropertyResult(prop.PropertyType == PropertyType.ExpectedAccumulatedReward ? double.PositiveInfinity : 0);
                            }
                        }
                    }

                    // The task refers to state sets by bitmap key and carries the reward position
                    // from GetRewardIndex; the Add calls below attach stage configurations to it.
                    PropertyAnalysisTask analysisTask;
                    switch (prop.PropertyType)
                    {
                        case PropertyType.ProbabilisticReachability:
                            analysisTask = PropertyAnalysisTask.Probability(prop.Property.Name, avoidStatesKey, targetStatesKey, prop.MaxMin, this.parameters.CollectDiagnostics);
                            break;

                        case PropertyType.ExpectedAccumulatedReward:
                            analysisTask = PropertyAnalysisTask.ExpectedReward(prop.Property.Name, targetStatesKey, this.GetRewardIndex(prop), prop.MaxMin, this.parameters.CollectDiagnostics);
                            break;

                        case PropertyType.LongRunAverageReward:
                            analysisTask = PropertyAnalysisTask.LongRunAverageReward(prop.Property.Name, this.GetRewardIndex(prop), prop.MaxMin, this.parameters.CollectDiagnostics);
                            break;

                        default:
                            throw new NotImplementedException();
                    }

                    if (isRewardBounded)
                    {
                        // Converts the reward expression index into its position in
                        // BranchRewardExpressions, the numbering the bound configuration uses.
                        var idx = ((IList<int>)this.expInfo.BranchRewardExpressions).IndexOf(prop.BranchRewardBoundRewardExpressionIndex);
                        ValueIteration.AddBranchRewardBound(analysisTask, idx, prop.BranchRewardBoundValue, this.parameters.BoundedTechnique, true);
                    }

                    if (analysisStages.DoComputeScheduler)
                    {
                        // Action distributions are recorded in the scheduler only when
                        // SchedulerInformation asks for labels and distributions.
                        MAModelChecker.AddComputeScheduler(analysisTask, "Scheduler", this.parameters.SchedulerInformation == SchedulerInformation.LabelsAndDistributions);
                    }

                    if (analysisStages.DoS0)
                    {
                        // Result bitmap keys are built by suffixing the input keys; for example,
                        // avoid key "A" gives "A-S0".
                        Precomputations.AddS0Precomputation(analysisTask, avoidStatesKey + "-S0");
                    }

                    if (analysisStages.DoS1)
                    {
                        Precomputations.AddS1Precomputation(analysisTask, targetStatesKey + "-S1");
                    }

                    AnalysisDataSet? precomputationDataSet = null;

                    // The Precomputations data set is appended when S0 or S1 runs, and also for
                    // sound value iteration on expected rewards. Otherwise precomputationDataSet
                    // stays null.
                    if (analysisStages.DoS0 || analysisStages.DoS1 || technique == MDPAnalysisTechnique.SoundValueIteration && prop.PropertyType == PropertyType.ExpectedAccumulatedReward)
                    {
                        info.AddDataSet(
                            precomputationDataSet = new AnalysisDataSet("Precomputations", null, null),
                            AnalysisDataSet.Position.Append);
                    }

                    if (analysisStages.DoS0)
                    {
                        var s0cfg = Precomputations.GetS0Precomputation(analysisTask);

                        // The stage configuration, through DoPrecompMax, picks the max or min
                        // variant; prop.MaxMin is not consulted here.
                        if (analysisStages.DoPrecompMax)
                            Precomputations.ComputeSMax0(analysisTask, stateSpace, propertyStatusString + " ({0})...", precomputationDataSet, operationStates[opCounter++]);
                        else
                            Precomputations.ComputeSMin0(analysisTask, stateSpace, propertyStatusString + " ({0})...", precomputationDataSet, operationStates[opCounter++]);

                        // Bit 0 is the initial state; if it lies in S0, the result is settled
                        // without solving.
                        if (stateSpace.GetBitmapValue(s0cfg.S0Key, 0))
                        {
                            // early termination; result will mostly be zero
                            operationState.Progress = 1;
                            return new PropertyResult((prop.PropertyType == PropertyType.ExpectedAccumulatedReward ? double.PositiveInfinity : 0));
                        }

                        // From here on, S0 serves as the avoid set, and its precomputation
                        // configuration is removed from the task once consumed.
                        analysisTask.AvoidStatesKey = s0cfg.S0Key;
                        Precomputations.RemoveS0Precomputation(analysisTask);

                        operationState.CancellationToken.ThrowIfCancellationRequested();
                    }

                    if (analysisStages.DoS1)
                    {
                        var s1cfg = Precomputations.GetS1Precomputation(analysisTask);

                        if (analysisStages.DoPrecompMax)
                        {
                            Precomputations.ComputeSMax1(analysisTask, stateSpace, propertyStatusString + " ({0})...", precomputationDataSet, operationStates[opCounter++]);
                        }
                        else
                        {
                            Precomputations.ComputeSMin1(analysisTask, stateSpace, propertyStatusString + " ({0})...", precomputationDataSet, operationStates[opCounter++]);
                        }

                        // Whether the initial state belongs to S1; its meaning differs between
                        // probabilities and expected rewards, as the two branches below show.
                        var s1Result = stateSpace.GetBitmapValue(s1cfg.S1Key, 0);

                        // early termination for this check; initial state will have probability one
                        if (prop.PropertyType != PropertyType.ExpectedAccumulatedReward && s1Result)
                        {
                            operationState.Progress = 1;
                            return new PropertyResult(1);
                        }
                        // infinite expected reward
                        else if (prop.PropertyType == PropertyType.ExpectedAccumulatedReward && !s1Result)
                        {
                            operationState.Progress = 1;
                            return new PropertyResult(double.PositiveInfinity);
                        }

                        // don't simplify this case into the one above, it aims to
                        // eliminate possible complications for later stages
                        if (prop.PropertyType != PropertyType.ExpectedAccumulatedReward)
                        {
                            // For probabilities, S1 states become the targets. For expected
                            // rewards, the original target key stays and the S1 configuration
                            // remains attached to the task.
                            analysisTask.TargetStatesKey = s1cfg.S1Key;
                            Precomputations.RemoveS1Precomputation(analysisTask);
                        }

                        operationState.CancellationToken.ThrowIfCancellationRequested();
                    }

                    if (prop.PropertyType == PropertyType.ExpectedAccumulatedReward &&
                        prop.MaxMin == NondeterminismResolution.Minimum &&
                        !analysisStages.DoEndComponents)
                    {
                        // Only a warning; the analysis continues without the end-component check.
                        ceh(string.Empty, $"Computing minimum expected reward in property \"{prop.Property.Name}\" without checking for zero-reward end components.", Severity.Major, prop.Property.Location);
                    }

                    // early termination if the comparison is already decided
                    if (!isRewardBounded && prop.PropertyType != PropertyType.ExpectedAccumulatedReward &&
                        onProbabilityNotZeroOrOne(analysisStages.DoS0, analysisStages.DoS1))
                    {
                        // Null rather than None tells the caller that its own callback has settled
                        // the result from the precomputation outcome.
                        operationState.Progress = 1;
                        return null;
                    }

                    // Each StopAnalysisPhases flag ends the run after its phase with None and full
                    // progress; the finally block still disposes any temporary spaces.
                    if (this.parameters.StopAnalysisPhases.HasFlag(StopAnalysisPhases.Precomputations))
                    {
                        operationState.Progress = 1;
                        return PropertyResult.None;
                    }

                    /* COLLAPSING END COMPONENTS
                     * Collapse maximal end components into a single state.
                     */
                    if (analysisStages.DoEndComponents)
                    {
                        // The data set is appended before the stage runs, so the counts and times
                        // it records appear in the report even if a later step fails.
                        var data = new AnalysisDataSet("End components", null, null);
                        {
                            info.AddDataSet(data, AnalysisDataSet.Position.Append);

                            var operationState_ = operationStates[opCounter++];

                            try
                            {
                                var stopwatch = Stopwatch.StartNew();
                                // Splits this stage's progress into two equal parts: computing the
                                // end components and collapsing them.
                                var opStates = operationState_.Bind(1, 1);

                                // The end-component analysis receives the expected-reward
                                // position, the bounded reward position (-1 if none) and whether a
                                // time bound applies.
                                EndComponents.AddEndComponents(analysisTask, "EndComponents",
                                    analysisTask.ExpectedRewardIndex,
                                    isRewardBounded ? ValueIteration.GetBranchRewardBound(analysisTask).RewardIndex : -1,
                                    isTimeBounded);

                                using (var scope = stateSpace.OpenDataScope())
                                {
                                    // Both steps run inside a data scope opened on the current
                                    // space; a false or null result ends the method with null.
                                    if (!EndComponents.ComputeEndComponents(analysisTask, stateSpace, data, propertyStatusString + " ({0})...", ceh.GetLocationErrorHandler(this.documentLocation), opStates[0]))
                                        return null;

                                    if ((temp_stateSpace = EndComponents.CollapseEndComponents(analysisTask, stateSpace, data, propertyStatusString + " ({0})...", ceh.GetLocationErrorHandler(this.documentLocation), opStates[1])) == null)
                                        return null;
                                }

                                // If collapsing returned the same instance, the temp reference is
                                // cleared so that finally does not dispose a space that may be the
                                // caller's.
                                var oldSS = stateSpace;
                                if ((stateSpace = temp_stateSpace) == oldSS)
                                    temp_stateSpace = null;

                                stopwatch.Stop();
                                // The recorded time covers both steps and is reported in seconds.
                                data.AddResult(new AnalysisResult("Time", stopwatch.Elapsed.TotalSeconds, "s"), AnalysisDataSet.Position.Append);
                            }
                            finally
                            {
                                // Runs on every exit from this stage, including early returns and
                                // exceptions, so the stage's progress slot is always completed.
                                operationState_.MarkCompleted();
                            }
                        }
                    }

                    if (this.parameters.StopAnalysisPhases.HasFlag(StopAnalysisPhases.MaximalEndComponents))
                    {
                        operationState.Progress = 1;
                        return PropertyResult.None;
                    }

                    /* COMPUTING ESSENTIAL STATES
                     * Computes essential states from graph-based equations.
                     */
                    if (analysisStages.DoEssentialStates)
                    {
                        // Same pattern as the end-component stage: a data set, two equal progress
                        // parts, a data scope, and null on failure.
                        var data = new AnalysisDataSet("Essential states", null, null);
                        {
                            info.AddDataSet(data, AnalysisDataSet.Position.Append);

                            var operationState_ = operationStates[opCounter++];

                            try
                            {
                                var stopwatch = Stopwatch.StartNew();
                                var opStates = operationState_.Bind(1, 1);

                                using (var scope = stateSpace.OpenDataScope())
                                {
                                    // register the essential states analysis
                                    EssentialStates.AddEssentialStates(analysisTask,
                                        "EssentialStates", "EssentialExpectedRewards",
                                        analysisTask.ExpectedRewardIndex,
                                        isRewardBounded ? ValueIteration.GetBranchRewardBound(analysisTask).RewardIndex : -1,
                                        isTimeBounded);

                                    // traverse the state space, find essential states
                                    // and precompute probabilities for mandatory checks
                                    if (!EssentialStates.ComputeEssentialStates(analysisTask, stateSpace, data,
                                        propertyStatusString + " ({0})...", ceh.GetLocationErrorHandler(this.documentLocation), opStates[0]))
                                    {
                                        return null;
                                    }

                                    // reduce the state space to keep essential states, 
                                    // including non-determinism information
                                    if ((temp_newStateSpace = EssentialStates.ReduceToEssentialStates(analysisTask, stateSpace, data,
                                        propertyStatusString + " ({0})...", ceh.GetLocationErrorHandler(this.documentLocation), opStates[1])) == null)
                                    {
                                        return null;
                                    }
                                }

                                // If reduction produced a new space, any end-component space is no
                                // longer needed and is disposed at once. If reduction returned the
                                // current space, the temp reference is cleared so finally leaves
                                // it alone.
                                var oldSS = stateSpace;
                                if ((stateSpace = temp_newStateSpace) == oldSS)
                                    temp_newStateSpace = null;
                                else if (temp_stateSpace != null)
                                {
                                    temp_stateSpace.Dispose();
                                    temp_stateSpace = null;
                                }

                                stopwatch.Stop();
                                data.AddResult(new AnalysisResult("Time", stopwatch.Elapsed.TotalSeconds, "s"), AnalysisDataSet.Position.Append);
                            }
                            finally
                            {
                                operationState_.MarkCompleted();
                            }
                        }
                    }

                    if (this.parameters.StopAnalysisPhases.HasFlag(StopAnalysisPhases.EssentialStates))
                    {
                        operationState.Progress = 1;
                        return PropertyResult.None;
                    }

                    /* COMPUTING THE TOPOLOGICAL ORDER
                     * Compute the strongly connected components and sort the state
                     * space topologically.
                     */
                    if (analysisStages.DoTopological)
                    {
                        var operationState_ = operationStates[opCounter++];

                        try
                        {
                            // Registers SCC computation on the task and asks for the number of
                            // components to be reported.
                            StronglyConnectedComponents.AddStronglyConnectedComponents(analysisTask, "SCCs", reportSccCount: true);

                            // Only Tarjan's algorithm is handled; any other choice throws
                            // NotImplementedException, with the slot still completed in finally.
                            if (this.parameters.SccAlgorithm == SccAlgorithm.Tarjan)
                            {
                                // Two progress parts: computing the SCCs, then sorting by them.
                                var opState = operationState_.Bind(2);

                                var topData2 = StronglyConnectedComponents.ComputeSCCs(analysisTask, stateSpace,
                                    this.parameters.CollectDiagnostics, propertyStatusString + " ({0})...",
                                    ceh.GetLocationErrorHandler(this.documentLocation), opState[0]);

                                if (topData2 == null)
                                    return null;

                                // The SCC data set is appended only after computation succeeds; a
                                // null result ends the method with null.
                                info.AddDataSet(topData2, AnalysisDataSet.Position.Append);

                                var (sortedStateSpace, topData) = TopologicalSort.SortTopologically(analysisTask, stateSpace,
                                    parameters.CollectDiagnostics, propertyStatusString + " ({0})...",
                                    ceh.GetLocationErrorHandler(this.documentLocation), opState[1]);

                                if (sortedStateSpace == null || topData == null)
                                    return null;

                                // The sorted copy replaces the current space, which is disposed
                                // here if it is a temporary one.
                                var oldSS = stateSpace;
                                stateSpace = sortedStateSpace;
                                // The space passed in by the caller is never disposed: oldSS is
                                // set to null when it matches neither temporary.
                                if (oldSS == temp_newStateSpace) temp_newStateSpace = null;
                                else if (oldSS == temp_stateSpace) temp_stateSpace = null;
                                else oldSS = null;
                                oldSS?.Dispose();
                                // The sorted copy becomes the owned temporary, so finally disposes
                                // it whatever the outcome of solving.
                                temp_newStateSpace = sortedStateSpace;

                                info.AddDataSet(topData, AnalysisDataSet.Position.Append);
                            }
                            else
                                throw new NotImplementedException();
                        }
                        finally
                        {
                            operationState_.MarkCompleted();
                        }
                    }

                    if (this.parameters.StopAnalysisPhases.HasFlag(StopAnalysisPhases.StronglyConnectedComponents))
                    {
                        operationState.Progress = 1;
                        return PropertyResult.None;
                    }

                    /* SOLVING EQUATION SYSTEM
                     * Iterate the result of the current state until sufficient accuracy has been achieved.
                     * Some iteration types are (currently) incompatible with specific analysis properties (e.g., rewards).
                     */
                    double stateSpaceValue = double.NaN;
                    // Solver errors are reported at the document location, not at the property's
                    // location.
                    var leh = ceh.GetLocationErrorHandler(this.documentLocation);

                    // Called before each solver that needs double values. On a rational-valued
                    // space it reports a critical error, and the solver call is skipped, leaving a
                    // null or NaN result. The wording names sequential interval iteration when the
                    // parameters request it, and otherwise the non-default floating-point
                    // settings.
                    bool CheckDoubleStateSpace()
                    {
                        if (stateSpace.UseRationalValues)
                        {
                            leh(string.Empty, (this.parameters.AnalysisTechnique == MDPAnalysisTechnique.SequentialIntervalIteration ? "Sequential interval iteration is" : "Non-default floating-point precision, instruction sets, or rounding behaviours are") + " not compatible with property \"" + prop.Property.Name + "\".", Severity.Critical);
                        
                            return false;
                        }

                        return true;
                    }

                    switch (prop.PropertyType)
                    {
                        case PropertyType.ProbabilisticReachability:
                            {
                                DoubleInterval? result;
                                // Step bounds are checked first, then time bounds, then reward
                                // bounds with state elimination; only when none of these applies
                                // does the unbounded technique run.
                                if (isStepBounded)
                                {
                                    // Runs with the configured thread count and does not report
                                    // cancellation as an error.
                                    StepBoundedValueIteration.AddStepBoundedValueIteration(analysisTask, prop.StepBoundValue,
                                        this.parameters.ReturnPartialResults, reportCancellation: false, this.parameters.ThreadCount);

                                    result = CheckDoubleStateSpace() ? StepBoundedValueIteration.Solve(analysisTask, stateSpace, info,
                                        propertyStatusString + " ({0})...", operationStates[opCounter++], leh) : null;
                                }
                                else if (isTimeBounded)
                                {
                                    // Only the UnifPlus and SwitchStep time-bounded techniques are
                                    // handled; any other value throws NotImplementedException.
                                    if (this.parameters.TimeBoundedTechnique == TimeBoundedTechnique.UnifPlus)
                                    {
                                        UnifPlus.AddUnifPlus(analysisTask, prop.TimeBoundValue, this.parameters.HalfWidth,
                                            this.parameters.IsRelativeWidth, this.parameters.UnifPlusKappa,
                                            this.parameters.ReturnPartialResults, reportCancellation: true);

                                        result = CheckDoubleStateSpace() ? UnifPlus.Calculate(analysisTask, stateSpace, info, propertyStatusString + " ({0})...",
                                            operationStates[opCounter++], leh) : null;
                                    }
                                    else if (this.parameters.TimeBoundedTechnique == TimeBoundedTechnique.SwitchStep)
                                    {
                                        SwitchStep.AddSwitchStep(analysisTask, prop.TimeBoundValue, this.parameters.HalfWidth, reportCancellation: true);

                                        result = CheckDoubleStateSpace() ? SwitchStep.Calculate(analysisTask, stateSpace, info, propertyStatusString + " ({0})...",
                                            operationStates[opCounter++], leh) : null;
                                    }
                                    else
                                    {
                                        throw new NotImplementedException();
                                    }
                                }
                                else if (isRewardBounded && this.parameters.BoundedTechnique == RewardBoundedTechnique.StateElimination)
                                {
                                    // Value iteration uses the configured epsilon; any other
                                    // technique runs state elimination with epsilon 0 and an
                                    // absolute criterion.
                                    if (technique == MDPAnalysisTechnique.ValueIteration)
                                    {
                                        ValueIteration.AddValueIteration(analysisTask, this.parameters.ConvergenceEpsilon,
                                            this.parameters.IsRelativeEpsilon, this.parameters.MaximumIterationCount,
                                            this.parameters.ReturnPartialResults);
                                    }
                                    else
                                    {
                                        ValueIteration.AddValueIteration(analysisTask, 0, false,
                                            this.parameters.MaximumIterationCount, this.parameters.ReturnPartialResults);
                                    }

                                    // a little bit of fancy footwork so that we can reuse info
                                    double value = CheckDoubleStateSpace() ? ValueIteration.IterateRewardBoundedElimination(analysisTask, stateSpace,
                                        ref previousBoundedIterationInfo, info, propertyStatusString + " ({0})...", leh, operationStates[opCounter++]) : double.NaN;

                                    // A NaN value, whether from a skipped or a failed iteration,
                                    // becomes no interval.
                                    result = !double.IsNaN(value) ? new DoubleInterval(value) : default(DoubleInterval?);
                                }
                                else
                                {
                                    if (technique == MDPAnalysisTechnique.OptimisticValueIteration)
                                    {
                                        OptimisticValueIteration.AddOptimisticValueIteration(analysisTask, this.parameters.HalfWidth,
                                            this.parameters.IsRelativeWidth, this.parameters.ConvergenceEpsilon,
                                            this.parameters.IsRelativeEpsilon, this.parameters.MaximumIterationCount,
                                            this.parameters.ReturnPartialResults, reportCancellation: false);

                                        // The solver returns an interval and a flag. When the
                                        // space is rejected, the fallback is no interval and
                                        // false.
                                        var tempResult = CheckDoubleStateSpace() ? OptimisticValueIteration.IterateUnbounded(analysisTask, stateSpace, info,
                                            propertyStatusString + " ({0})...", leh, operationStates[opCounter++]) : (Interval.None, false);

                                        result = (DoubleInterval?)tempResult.Item1;

                                        // The flag selects the lower bound as the representative;
                                        // otherwise the center is used. Example: [0.40, 0.42]
                                        // gives 0.40 with the flag set and 0.41 without it.
                                        if (tempResult.Item1.HasValue)
                                            stateSpaceValue = tempResult.Item2 ? tempResult.Item1.Lower : tempResult.Item1.Center;
                                    }
                                    else if (technique == MDPAnalysisTechnique.SoundValueIteration)
                                    {
                                        SoundValueIteration.AddSoundValueIteration(analysisTask, this.parameters.HalfWidth,
                                            this.parameters.IsRelativeWidth, this.parameters.MaximumIterationCount,
                                            this.parameters.ReturnPartialResults, reportCancellation: false);

                                        result = CheckDoubleStateSpace() ? SoundValueIteration.IterateUnbounded(analysisTask, stateSpace, info,
                                            propertyStatusString + " ({0})...", leh, operationStates[opCounter++]) : null;
                                    }
                                    else if (technique == MDPAnalysisTechnique.IntervalIteration || technique == MDPAnalysisTechnique.SequentialIntervalIteration)
                                    {
                                        IntervalIteration.AddIntervalIteration(analysisTask, this.parameters.HalfWidth,
                                            this.parameters.IsRelativeWidth, this.parameters.MaximumIterationCount,
                                            this.parameters.ReturnPartialResults, reportCancellation: false,
                                            this.parameters.Fpu, this.parameters.FpPrecision, this.parameters.FpRounding,
                                            technique == MDPAnalysisTechnique.SequentialIntervalIteration);

                                        // Reward-bounded interval iteration requires doubles.
                                        // Unbounded interval iteration on a rational-valued space
                                        // goes to Native.IntervalIteration and is not rejected,
                                        // the only solver call in this method that runs on
                                        // rational values.
                                        if (isRewardBounded)
                                        {
                                            result = CheckDoubleStateSpace() ? IntervalIteration.IterateRewardBoundedModified(analysisTask, stateSpace, info, propertyStatusString + " ({0})...", leh,
                                            operationStates[opCounter++]) : null;
                                        }
                                        else if (stateSpace.UseRationalValues)
                                        {
                                            result = Native.IntervalIteration(analysisTask, stateSpace, info, propertyStatusString + " ({0})...", leh, operationStates[opCounter++]);
                                        }
                                        else
                                        {
                                            result = IntervalIteration.IterateUnbounded(analysisTask, stateSpace, info, propertyStatusString + " ({0})...", leh, operationStates[opCounter++]);
                                        }
                                    }
                                    else if (technique == MDPAnalysisTechnique.ValueIteration)
                                    {
                                        ValueIteration.AddValueIteration(analysisTask, this.parameters.ConvergenceEpsilon,
                                            this.parameters.IsRelativeEpsilon, this.parameters.MaximumIterationCount,
                                            this.parameters.ReturnPartialResults);

                                        if (isRewardBounded)
                                        {
                                            result = CheckDoubleStateSpace() ? ValueIteration.IterateRewardBoundedModified(analysisTask, stateSpace, info,
                                                propertyStatusString + " ({0})...", leh, operationStates[opCounter++]) : null;
                                        }
                                        else
                                        {
                                            result = CheckDoubleStateSpace() ? ValueIteration.IterateUnbounded(analysisTask, stateSpace, info,
                                                propertyStatusString + " ({0})...", leh, operationStates[opCounter++]) : null;
                                        }

                                        // The lower bound from value iteration becomes the
                                        // representative, so TheValue reports it rather than the
                                        // midpoint.
                                        if (result != null)
                                            stateSpaceValue = result.Value.LowerBound!.Value;
                                    }
                                    else if (technique == MDPAnalysisTechnique.LinearProgramming)
                                    {
                                        // The linear program receives the configured solver and
                                        // the topological-algorithm flag.
                                        LinearProgramming.AddLinearProgramming(analysisTask, this.parameters.LPSolver, this.parameters.UseTopologicalAlgorithm);
                                        
                                        var tempResult = CheckDoubleStateSpace() ? LinearProgramming.SolveUnbounded(analysisTask, stateSpace, info,
                                            propertyStatusString + " ({0})...", leh, operationStates[opCounter++]) : double.NaN;

                                        result = tempResult.HasValue ? new DoubleInterval(tempResult.Value) : default(DoubleInterval?);
                                    }
                                    else
                                    {
                                        throw new NotImplementedException();
                                    }
                                }

                                // The scheduler is written from the final working space after
                                // solving, using the last progress slot.
                                if (analysisStages.DoComputeScheduler)
                                {
                                    var operationState_ = operationStates[opCounter++];

                                    WriteSchedulerToFile(stateSpace, prop, stateSet, isRewardBounded, propertyStatusString, operationState_, analysisTask, ceh);
                                }

                                // Progress is set to 1 only when no cancellation is pending;
                                // finally marks the operation completed in either case.
                                if (!operationState.CancellationToken.IsCancellationRequested)
                                {
                                    operationState.Progress = 1;
                                }

                                // result may be null if the solver was skipped, and
                                // stateSpaceValue stays NaN unless a solver branch set it.
                                return new PropertyResult(result, stateSpaceValue);
                            }

                        // No step, time or reward bound is consulted in this branch;
                        // reward-bounded expected rewards have already returned None.
                        case PropertyType.ExpectedAccumulatedReward:
                            {
                                DoubleInterval? result;

                                if (technique == MDPAnalysisTechnique.OptimisticValueIteration)
                                {
                                    OptimisticValueIteration.AddOptimisticValueIteration(analysisTask, this.parameters.HalfWidth,
                                        this.parameters.IsRelativeWidth, this.parameters.ConvergenceEpsilon,
                                        this.parameters.IsRelativeEpsilon, this.parameters.MaximumIterationCount,
                                        this.parameters.ReturnPartialResults, reportCancellation: false);

                                    var tempResult = CheckDoubleStateSpace() ? OptimisticValueIteration.IterateUnbounded(analysisTask, stateSpace, info,
                                        propertyStatusString + " ({0})...", leh, operationStates[opCounter++]) : (Interval.None, false);

                                    result = (DoubleInterval?)tempResult.Item1;

                                    if (tempResult.Item1.HasValue)
                                        stateSpaceValue = tempResult.Item2 ? tempResult.Item1.Lower : tempResult.Item1.Center;
                                }
                                else if (technique == MDPAnalysisTechnique.SoundValueIteration)
                                {
                                    SoundValueIteration.AddSoundValueIteration(analysisTask, this.parameters.HalfWidth,
                                        this.parameters.IsRelativeWidth, this.parameters.MaximumIterationCount,
                                        this.parameters.ReturnPartialResults, reportCancellation: false);

                                    result = CheckDoubleStateSpace() ? SoundValueIteration.IterateUnbounded(analysisTask, stateSpace, info,
                                        propertyStatusString + " ({0})...", leh, operationStates[opCounter++]) : null;
                                }
                                else if (technique == MDPAnalysisTechnique.IntervalIteration || technique == MDPAnalysisTechnique.SequentialIntervalIteration)
                                {
                                    IntervalIteration.AddIntervalIteration(analysisTask, this.parameters.HalfWidth,
                                        this.parameters.IsRelativeWidth, this.parameters.MaximumIterationCount,
                                        this.parameters.ReturnPartialResults, reportCancellation: false,
                                        this.parameters.Fpu, this.parameters.FpPrecision, this.parameters.FpRounding,
                                        technique == MDPAnalysisTechnique.SequentialIntervalIteration);
                                    
                                    // Unlike reachability, interval iteration for expected rewards
                                    // rejects a rational-valued space, because it goes through
                                    // CheckDoubleStateSpace.
                                    result = CheckDoubleStateSpace() ? IntervalIteration.IterateUnbounded(analysisTask, stateSpace, info,
                                        propertyStatusString + " ({0})...", leh, operationStates[opCounter++]) : null;
                                }
                                else if (technique == MDPAnalysisTechnique.ValueIteration)
                                {
                                    ValueIteration.AddValueIteration(analysisTask, this.parameters.ConvergenceEpsilon,
                                        this.parameters.IsRelativeEpsilon, this.parameters.MaximumIterationCount,
                                        this.parameters.ReturnPartialResults);

                                    result = CheckDoubleStateSpace() ? ValueIteration.IterateUnbounded(analysisTask, stateSpace, info,
                                        propertyStatusString + " ({0})...", leh, operationStates[opCounter++]) : null;

                                    // As for reachability, the value-iteration lower bound becomes
                                    // the representative value.
                                    if (result != null)
                                        stateSpaceValue = result.Value.LowerBound!.Value;
                                }
                                else if (technique == MDPAnalysisTechnique.LinearProgramming)
                                {
                                    LinearProgramming.AddLinearProgramming(analysisTask, this.parameters.LPSolver, this.parameters.UseTopologicalAlgorithm);

                                    var tempResult = CheckDoubleStateSpace() ? LinearProgramming.SolveUnbounded(analysisTask, stateSpace, info,
                                        propertyStatusString + " ({0})...", leh, operationStates[opCounter++]) : double.NaN;

                                    result = tempResult.HasValue ? new DoubleInterval(tempResult.Value) : default(DoubleInterval?);
                                }
                                else
                                {
                                    throw new NotImplementedException();
                                }

                                if (analysisStages.DoComputeScheduler)
                                {
                                    var operationState_ = operationStates[opCounter++];

                                    WriteSchedulerToFile(stateSpace, prop, stateSet, isRewardBounded, propertyStatusString, operationState_, analysisTask, ceh);
                                }

                                if (!operationState.CancellationToken.IsCancellationRequested)
                                {
                                    operationState.Progress = 1;
                                }

                                return new PropertyResult(result, stateSpaceValue);
                            }
                        
                        case PropertyType.LongRunAverageReward:
                            {
                                // Long-run averages use the half width, whether the reward is a
                                // rate reward, and the configured long-run technique.
                                LongRunAverage.AddLongRunAverage(analysisTask, this.parameters.HalfWidth,
                                    prop.RewardIsRateReward, this.parameters.LongRunTechnique,
                                    true);

                                var lra = CheckDoubleStateSpace() ? LongRunAverage.Calculate(analysisTask, stateSpace, info, propertyStatusString + " ({0})...",
                                    operationStates[opCounter++], leh) : default(double?);

                                // No representative is passed, so TheValue returns the midpoint of
                                // this point interval, which equals the computed average.
                                var result = lra != null ? new DoubleInterval(lra.Value) : default(DoubleInterval?);

                                if (analysisStages.DoComputeScheduler)
                                {
                                    var operationState_ = operationStates[opCounter++];

                                    WriteSchedulerToFile(stateSpace, prop, stateSet, isRewardBounded, propertyStatusString, operationState_, analysisTask, ceh);
                                }

                                if (!operationState.CancellationToken.IsCancellationRequested)
                                {
                                    operationState.Progress = 1;
                                }

                                return new PropertyResult(result);
                            } 

                        default:
                            // Property types other than the three handled here throw, and the
                            // finally block still runs.
                            throw new NotImplementedException();
                    }
                }
                finally
                {
                    // free up temporary state space, if any
                    temp_stateSpace?.Dispose();
                    // Runs on every exit, including early returns and exceptions; only spaces
                    // created by stages are disposed here.
                    temp_newStateSpace?.Dispose();

                    // Marks the whole operation completed even when a stage failed or the run
                    // stopped early.
                    operationState.MarkCompleted();
                }
            }
        }

        /// <summary>
        /// Rewards are numbered with all branch rewards first and all rate rewards after them.
        /// Example: with three branch reward expressions and rate expressions [7, 9], rate
        /// expression 9 maps to 3 + 1 = 4, and branch expressions map to positions 0 to 2. An
        /// expression index of -1 means no reward.
        /// </summary>
        private int GetRewardIndex(ReachabilityPropertyInfo prop)
        {
            if (prop.RewardExpressionIndex == -1)
                return -1;

            if (prop.RewardIsRateReward)
                return this.expInfo.BranchRewardExpressions.Length + ((IList<int>)this.expInfo.RateRewardExpressions).IndexOf(prop.RewardExpressionIndex);

            return ((IList<int>)this.expInfo.BranchRewardExpressions).IndexOf(prop.RewardExpressionIndex);
        }
    }
}
