/*
 * Builds a partial state space by expanding a network state by state, on demand. StartExploration
 * must run first: it places the initial state at index 0 and tags it as target, avoid or
 * unexplored. After that, either ExploreExhaustive sweeps every pending state in index order, or
 * ExploreBySimulation walks random or importance-guided paths from index 0. Both expand only
 * states tagged unexplored. GenerateBranches appends the successors of a state to both the state
 * set and the state space under the same index and tags each new state. Newly found states keep
 * the unexplored tag until ExploreState handles them, so target and avoid states are never
 * expanded.
 */
using System.Linq;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.StateSpace;
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using Pelrifen.Serialization;
using Pelrifen.Modularity;
using MathNet.Numerics.Distributions;
using Pelrifen.Automaton;

namespace Pelrifen.ModelChecking
{
    internal partial class PartialExploration<T> : IDisposable where T : struct, IState<T>
    {
        private readonly PartialExploration.Configuration configuration;
        private readonly Network<T> network;
        /// <summary>
        /// An avoidExpression of -1 means there is no avoid condition, so no state is ever tagged
        /// as avoid.
        /// </summary>
        private readonly int avoidExpression, targetExpression;
        private readonly ValueFunction<T> importanceFunction;
        private readonly double timeBound;
        /// <summary>
        /// Scratch buffers sized to the reward expression counts. They are filled per transition
        /// and copied into the branch reward slots.
        /// </summary>
        private readonly int[] branchRewardExpressions, rateRewardExpressions;
        private readonly double[] branchRewardValues, rateRewardValues;
        private readonly SmallStateSet<T> stateSet;
        private readonly StateSpace.StateSpace stateSpace;
        private readonly Random simulationRng;
        /// <summary>
        /// Passed wherever the network asks for a random source during exploration, rather than the
        /// simulation generator.
        /// </summary>
        private static readonly Random electricRng = new ElectricRandom("Cannot sample from probability distributions during state space exploration.");
        /// <summary>
        /// Set on the first tolerated probability-sum mismatch, so that warning is reported at most
        /// once per explorer.
        /// </summary>
        private bool hasProbabilitySumNotOne = false;

        public PartialExploration(PartialExploration.Configuration config, Network<T> network,
            int avoidExpression, int targetExpression, ValueFunction<T> importanceFunction,
            double timeBound, int[] branchRewardExpressions, int[] rateRewardExpressions)
        {
            if (targetExpression < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(targetExpression));
            }

            this.configuration = config;
            this.network = network;
            this.avoidExpression = avoidExpression;
            this.targetExpression = targetExpression;
            this.importanceFunction = importanceFunction;
            this.timeBound = timeBound;
            this.branchRewardExpressions = branchRewardExpressions;
            this.rateRewardExpressions = rateRewardExpressions;
            this.branchRewardValues = new double[branchRewardExpressions.Length];
            this.rateRewardValues = new double[rateRewardExpressions.Length];

            this.stateSet = new SmallStateSet<T>(null);
            // The reward count covers branch rewards followed by rate rewards; GenerateBranches
            // writes them in that order.
            this.stateSpace = new StateSpace.StateSpace(
                config.StorageLocation, null,
                1, 3, 0, 0,
                branchRewardExpressions.Length + rateRewardExpressions.Length);

            // A fixed seed makes the sequence of simulated choices repeat whenever the same
            // explorer runs again over the same model.
            this.simulationRng = new Random(20893);
        }

        /// <summary>
        /// Explores the initial state of the network and adds it to the state space.
        /// This method must be invoked before first using the explorer.
        /// </summary>
        public unsafe void StartExploration()
        {
            using (stateSpace.GetStates(out var states))
            {
                using (stateSpace.GetAtomicProposition(PartialExploration.TargetProposition, out var targetStates))
                {
                    using (stateSpace.GetAtomicProposition(PartialExploration.AvoidProposition, out var avoidStates))
                    {
                        using (stateSpace.GetAtomicProposition(PartialExploration.UnexploredProposition, out var unexploredStates))
                        {
                            // The slot is reserved, filled in place by GetInitialState and only
                            // then committed with AddNext. The initial state therefore becomes
                            // index 0 in both the state set and the state space.
                            ref var initialState = ref stateSet.ReserveNext();
                            network.GetInitialState(electricRng, out initialState);
                            stateSet.AddNext(out var index);

                            // A NaN exit rate is how a state is recorded as not Markovian; the
                            // explore loops test for it.
                            states[0] = new State(0, 0L, double.NaN);
                            targetStates[0] = network.GetBooleanExpressionValue(ref initialState, targetExpression);
                            avoidStates[0] = avoidExpression != -1 && network.GetBooleanExpressionValue(ref initialState, avoidExpression);
                            // Only states that are neither target nor avoid are queued for
                            // expansion.
                            unexploredStates[0] = !targetStates[0] && !avoidStates[0];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the partial explorer exhaustively.
        /// </summary>
        public unsafe void ExploreExhaustive(int minTimeMs, ref bool hasMarkovianState,
            string statusFormat, OperationState operationState, LocationErrorHandler leh)
        {
            try
            {
                // With minTimeMs set, exploration stops once that time has passed. A value of 0
                // means no time limit, only cancellation.
                var endTime = minTimeMs == 0 ? null : new CancellationTokenSource(minTimeMs);
                var currentStateIndex = 0;
                using (operationState.SetStatusCallback(() =>
                {
                    return string.Format(statusFormat, Status.ShortenNumber(stateSet.Count - currentStateIndex) + " states pending");
                }))
                {
                    using (var ss = stateSpace.StartExpand(true))
                    {
                        // stateSet.Count grows as successors are added, so the loop continues
                        // until every discovered state has been visited, or until it is stopped.
                        while (currentStateIndex < stateSet.Count)
                        {
                            // Cancellation and time-out are polled only at indices 0, 1024, 2048
                            // and so on, which keeps the per-state cost low.
                            if ((currentStateIndex & 1023) == 0)
                            {
                                if (operationState.CancellationToken.IsCancellationRequested || endTime?.IsCancellationRequested == true)
                                {
                                    break;
                                }
                            }
                            if (ss.AtomicPropositions[PartialExploration.UnexploredProposition][currentStateIndex])
                            {
                                ExploreState(ss, currentStateIndex, leh);
                                // hasMarkovianState only ever goes from false to true, so it
                                // accumulates across calls through the ref parameter.
                                if (!hasMarkovianState && !double.IsNaN(ss.States[currentStateIndex].ExitRate))
                                {
                                    hasMarkovianState = true;
                                }
                            }
                            ++currentStateIndex;
                        }
                        // Progress is set to 1 whenever the loop ends, including on cancellation
                        // or time-out.
                        operationState.Progress = 1;
                    }
                }
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }

        unsafe public void ExploreBySimulation(int minTimeMs, ref bool hasMarkovianState,
            string statusFormat, OperationState operationState, LocationErrorHandler leh)
        {
            try
            {
                // Unlike the exhaustive mode, the time limit here keeps runs going until it
                // elapses; see shouldContinue.
                var timeoutSource = minTimeMs == 0 ? null : new CancellationTokenSource(minTimeMs);
                var previousStateCount = stateSet.Count;

                var run = 0;
                bool shouldContinue()
                {
                    // Runs continue until all three hold: the minimum run count has been reached,
                    // the state count has not changed during the latest run, and any time limit has elapsed.
                    // A cancellation request always stops the runs.
                    return
                        !(
                            (run >= configuration.SimulationMinRunCount) &&
                            (previousStateCount == stateSet.Count) &&
                            (timeoutSource == null || timeoutSource.IsCancellationRequested)
                         ) &&
                        !operationState.CancellationToken.IsCancellationRequested;
                };

                using (operationState.SetStatusCallback(() =>
                {
                    return string.Format(statusFormat, run.ToString(CultureInfo.InvariantCulture) + " runs done");
                }))
                {
                    using (var ss = stateSpace.StartExpand(true))
                    {
                        do
                        {
                            previousStateCount = stateSet.Count;
                            // Every run starts again from the initial state at index 0.
                            var currentIndex = 0;
                            var step = 0;
                            var totalDelta = 0d;
                            // A run ends on reaching a target or avoid state, so only paths
                            // through unexplored or already expanded intermediate states are
                            // walked.
                            while (!ss.AtomicPropositions[PartialExploration.TargetProposition][currentIndex] &&
                                !ss.AtomicPropositions[PartialExploration.AvoidProposition][currentIndex])
                            {
                                // Because && binds tighter than ||, this is (step is a multiple of
                                // 1024 and runs should stop) or (a run cap is set and has been
                                // reached).
                                if ((step % 1024) == 0 && !shouldContinue() ||
                                    configuration.SimulationMaxRunLength != 0 && step >= configuration.SimulationMaxRunLength)
                                {
                                    break;
                                }

                                if (ss.AtomicPropositions[PartialExploration.UnexploredProposition][currentIndex])
                                {
                                    ExploreState(ss, currentIndex, leh);

                                    if(!hasMarkovianState && !double.IsNaN(ss.States[currentIndex].ExitRate))
                                    {
                                        hasMarkovianState = true;
                                    }
                                }

                                // sample delay in Markovian states for time-bounded properties.
                                // if the time bound is reached, the run terminates immediately
                                if(!double.IsNaN(timeBound) && !double.IsNaN(ss.States[currentIndex].ExitRate))
                                {
                                    // The delay is exponential with the state's exit rate; a rate
                                    // of 2 gives a mean delay of 0.5. Accumulated delays past
                                    // timeBound end the run, and a NaN timeBound disables this
                                    // check.
                                    totalDelta += MathNet.Numerics.Distributions.Exponential.Sample(simulationRng, ss.States[currentIndex].ExitRate);
                                    if(totalDelta > timeBound)
                                    {
                                        break;
                                    }
                                }

                                int nextIndex;
                                bool hasNoSuccessor;
                                // Without an importance function, successors are picked at random;
                                // otherwise SelectImportantSuccessor chooses them.
                                if(importanceFunction == null)
                                {
                                    nextIndex = SelectRandomSuccessor(ss, currentIndex, out hasNoSuccessor);
                                }
                                else
                                {
                                    nextIndex = SelectImportantSuccessor(ss, currentIndex, out hasNoSuccessor);
                                }

                                // A state without successors reports itself as the next index;
                                // ending here keeps the run from looping on it.
                                if(hasNoSuccessor && currentIndex == nextIndex)
                                {
                                    break;
                                }

                                currentIndex = nextIndex;
                                ++step;
                            }
                            ++run;
                        }
                        while (shouldContinue());
                        operationState.Progress = 1;
                    }
                }
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Adds one branch for every target combination with nonzero probability and returns how
        /// many were added. New successor states are appended and tagged along the way. A
        /// combination that reaches an already known state still adds its own branch.
        /// </summary>
        private unsafe int GenerateBranches(StateSpace.StateSpace.Accessor ss,
            Synchronisation sync, ref T currentState, double[] branchRewardValues,
            double[] rateRewardValues, LocationErrorHandler leh, double probabilityWeight = 1)
        {
            var numberOfBranches = 0;
            var probabilitySum = 0d;
            foreach (var targetCombination in network.GetTargetCombinations(ref currentState, sync))
            {
                var probability = 1.0;
                // The probability of a combination is the product of its component probabilities.
                // Components whose target entry is negative contribute no factor.
                for (int i = 0; i < targetCombination.Length; ++i)
                {
                    var target = targetCombination[i];
                    if (target >= 0)
                    {
                        var p = network.Components[i].GetProbability(ref currentState, sync.Transitions[i], target);
                        probability *= p;
                    }
                }
                // The product is scaled by probabilityWeight. The sum check below therefore
                // expects the branches to total probabilityWeight rather than 1.
                probability *= probabilityWeight;
                // Zero-probability combinations create neither a state nor a branch.
                if (probability != 0)
                {
                    probabilitySum += probability;

                    // Jump fills the reserved slot and the branch reward buffer. AddNext then
                    // reports whether the state is new and yields its index.
                    ref var nextState = ref stateSet.ReserveNext();
                    network.Jump(ref currentState, sync, targetCombination, electricRng,
                        branchRewardExpressions, branchRewardValues, out nextState);
                    // Each new state-set entry gets exactly one AddState, which keeps state-set
                    // indices and state-space indices equal; the proposition writes below rely on
                    // that.
                    if (stateSet.AddNext(out var nextIndex))
                    {
                        // new state added - update state space
                        ss.AddState(0, 0, double.NaN);
                        var tpProp = ss.AtomicPropositions[PartialExploration.TargetProposition][nextIndex] =
                            network.GetBooleanExpressionValue(ref stateSet[nextIndex], targetExpression);
                        var apProp = ss.AtomicPropositions[PartialExploration.AvoidProposition][nextIndex] =
                            avoidExpression != -1 && network.GetBooleanExpressionValue(ref stateSet[nextIndex], avoidExpression);
                        ss.AtomicPropositions[PartialExploration.UnexploredProposition][nextIndex] = !tpProp && !apProp;
                    }

                    // add transition
                    var branchIndex = ss.AddBranch(probability, (long)nextIndex);
                    // Branch rewards occupy the first reward slots, in the order of
                    // branchRewardExpressions.
                    for(var i = 0; i < branchRewardValues.Length; ++i)
                    {
                        ss.RewardValues[i][branchIndex] = branchRewardValues[i];
                    }
                    // The remaining slots hold the rate rewards, shifted by the number of branch
                    // rewards; a null rate array writes 0 into each.
                    for(var i = branchRewardValues.Length; i < stateSpace.RewardCount; ++i)
                    {
                        ss.RewardValues[i][branchIndex] = rateRewardValues == null ? 0 : rateRewardValues[i - branchRewardValues.Length];
                    }
                    ++numberOfBranches;
                }
            }
            if(probabilitySum != probabilityWeight)
            {
                // With weight 1, a sum of 0.9999995 differs by 5e-7, below 1e-5, and only triggers
                // the one-time warning. A sum of 0.99 throws instead.
                if(Math.Abs(probabilitySum - probabilityWeight) < probabilityWeight*1e-5)
                {
                    // tolerantly accept probability rounding errors
                    if (!hasProbabilitySumNotOne)
                    {
                        leh(string.Empty, $"The probabilities for a transition do not sum up to 1. Results will likely be affected by floating-point errors.");
                    }
                    hasProbabilitySumNotOne = true;
                }
                else
                {
                    throw new ExplorationException($"The probabilities for a transition do not sum up to the expected value of {probabilityWeight.ToInvariantString()} (actual sum: {probabilitySum.ToInvariantString()}).");
                }
            }
            return numberOfBranches;
        }

        /// <summary>
        /// The explorer is discouraged from keeping references to the state set beyond the
        /// scope of the explorer (because exploration may still operate on reserved elements).
        /// </summary>
        public SmallStateSet<T> States => stateSet;

        public StateSpace.StateSpace StateSpace => stateSpace;

        /// <summary>
        /// Only the state space is released; the state set is not touched here.
        /// </summary>
        public void Dispose()
        {
            stateSpace.Dispose();
        }
    }
}
