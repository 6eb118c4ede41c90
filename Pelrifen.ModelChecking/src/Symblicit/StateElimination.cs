using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Pelrifen.Automaton;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking.Symblicit
{
    /// <summary>
    /// State elimination algorithm.
    /// </summary>
    internal static partial class StateElimination
    {
        /// <summary>
        /// Eliminate a state.
        /// </summary>
        /// <typeparam name="T">Type of the states.</typeparam>
        /// <param name="ss">State space.</param>
        /// <param name="stateIndex">State to eliminate.</param>
        /// <param name="keepState">Keep a self-loop in the state?</param>
        private static void EliminateState<T>(LinkedStateSpace<T, long> ss, int stateIndex, bool keepState = false)
            where T : struct, IState<T>
        {
            // The set of substitute transitions that need to be inserted in place
            // of the incoming branches.
            var newTransitions = new List<Dictionary<int, double>>();

            // For each outgoing transition...
            // Outgoing transitions are rewritten into a list first, so that incoming branches can
            // then be replaced by each of them.
            int outgoingTransitionIndex = ss.GetFirstTransition(stateIndex);
            while (outgoingTransitionIndex != -1)
            {
                // For each branch, dispose the outgoing self-loops, which are incoming branches as well, and that way dealt with ;)
                double p = 0;
                int numNonLoopBranches = 0;
                int outgoingBranchIndex = ss.GetFirstBranch(outgoingTransitionIndex);
                // Self-loop branches are removed and their mass is collected in p; the next index
                // is read before disposal so the walk can continue.
                do
                {
                    int outgoingBranchIndex2 = outgoingBranchIndex;
                    outgoingBranchIndex = ss.GetNextBranch(outgoingBranchIndex);
                    ref var outgoingBranch = ref ss.Branches[outgoingBranchIndex2];
                    if (outgoingBranch.SuccessorStateIndex == stateIndex)
                    {
                        p += outgoingBranch.Probability;
                        ss.DisposeBranch(outgoingBranchIndex2);
                    }
                    else numNonLoopBranches++;
                } while (outgoingBranchIndex != -1);
                // Every branch looped back to this state, so it is absorbing: a single
                // probability-1 self-loop is restored and the state has to be kept.
                if (numNonLoopBranches == 0)
                {
                    // Absorbing state, because restricted state space
                    keepState = true;
                    ss.AddBranch(outgoingTransitionIndex, 1, stateIndex);
                    newTransitions.Add(new Dictionary<int, double>(1) { [stateIndex] = 1 });
                    outgoingTransitionIndex = ss.GetNextTransition(outgoingTransitionIndex);
                    continue;
                }
                // Dividing by q = 1 - p spreads the self-loop mass over the other branches; for
                // example, with p = 0.5, a branch of 0.2 becomes 0.4.
                double q = 1 - p;

                // Re-scale the outgoing transitions and store the result for later
                var newTransition = new Dictionary<int, double>(numNonLoopBranches);
                outgoingBranchIndex = ss.GetFirstBranch(outgoingTransitionIndex);
                do
                {
                    int outgoingBranchIndex2 = outgoingBranchIndex;
                    outgoingBranchIndex = ss.GetNextBranch(outgoingBranchIndex);
                    int successorStateIndex = ss.Branches[outgoingBranchIndex2].SuccessorStateIndex;
                    double newProbability = ss.Branches[outgoingBranchIndex2].Probability / q;
                    // Several branches to the same successor are merged by adding their
                    // probabilities.
                    if (newTransition.ContainsKey(successorStateIndex)) newTransition[successorStateIndex] += newProbability;
                    else newTransition.Add(successorStateIndex, newProbability);
                    // A kept state keeps its rescaled branches in place; otherwise they are
                    // disposed of.
                    if (keepState) ss.Branches[outgoingBranchIndex2].Probability = newProbability;
                    else ss.DisposeBranch(outgoingBranchIndex2);
                } while (outgoingBranchIndex != -1);
                newTransitions.Add(newTransition);

                // Dispose current transition
                int outgoingTransitionIndex2 = outgoingTransitionIndex;
                outgoingTransitionIndex = ss.GetNextTransition(outgoingTransitionIndex);
                if (!keepState) ss.DisposeTransition(outgoingTransitionIndex2);
            }

            // Replacing incoming branches with the scaled outgoing transitions
            ref int incomingTransitionIndex = ref ss.GetUserTransitionIndex(0);
            ref int incomingBranchIndex = ref ss.GetUserBranchIndex(0);
            incomingBranchIndex = ss.GetFirstIncomingBranch(stateIndex);
            while (incomingBranchIndex != -1)
            {
                // Resize the outgoing transition (if necessary)
                double incomingBranchProbability = ss.Branches[incomingBranchIndex].Probability;
                incomingTransitionIndex = ss.Branches[incomingBranchIndex].TransitionIndex;
                int sourceStateIndex = ss.Transitions[incomingTransitionIndex].StateIndex;
                // Self-loop incoming branches were already disposed of above, so those from this
                // state are not substituted.
                if (sourceStateIndex != stateIndex)
                {
                    // Move to the next incoming branch before this transition is disposed of,
                    // since disposal unlinks the current one.
                    incomingBranchIndex = ss.GetNextIncomingBranch(incomingBranchIndex);

                    // Cache old branches
                    var oldBranches = new Dictionary<int, double>();
                    int branchIndex = ss.GetFirstBranch(incomingTransitionIndex);
                    while (branchIndex != -1)
                    {
                        int successorIndex = ss.Branches[branchIndex].SuccessorStateIndex;
                        if (oldBranches.ContainsKey(successorIndex)) oldBranches[successorIndex] += ss.Branches[branchIndex].Probability;
                        else oldBranches.Add(successorIndex, ss.Branches[branchIndex].Probability);
                        int branchIndex2 = branchIndex;
                        branchIndex = ss.GetNextBranch(branchIndex);
                        ss.DisposeBranch(branchIndex2);
                    }
                    // The incoming transition is replaced by one copy for each outgoing transition
                    // of the eliminated state.
                    ss.DisposeTransition(incomingTransitionIndex);

                    // Insert new transitions
                    for (int i = 0; i < newTransitions.Count; i++)
                    {
                        var newTransition = newTransitions[i];
                        int newTransitionIndex = ss.AddTransition(sourceStateIndex);
                        foreach (var branch in oldBranches)
                        {
                            // Mass that went to the eliminated state is redistributed through the
                            // rescaled outgoing probabilities instead.
                            if (branch.Key == stateIndex) continue;
                            double probability = branch.Value;
                            // Successors reached both directly and through the eliminated state
                            // add both probabilities together: the direct value plus incoming ×
                            // outgoing.
                            if (newTransition.ContainsKey(branch.Key)) probability += incomingBranchProbability * newTransition[branch.Key];
                            ss.AddBranch(newTransitionIndex, probability, branch.Key);
                        }
                        foreach (var newBranch in newTransition)
                        {
                            // These successors were already handled in the loop above, together
                            // with the old branches.
                            if (oldBranches.ContainsKey(newBranch.Key)) continue;
                            ss.AddBranch(newTransitionIndex, incomingBranchProbability * newBranch.Value, newBranch.Key);
                        }
                    }
                }
                else incomingBranchIndex = ss.GetNextIncomingBranch(incomingBranchIndex);
            }
            // A state is kept only when asked to by the caller, or when it turned out to be
            // absorbing.
            if (!keepState) ss.DisposeState(stateIndex);
        }

        /// <summary>
        /// Structure accessible by the status callback.
        /// </summary>
        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Will never be accessed from user code.")]
        private sealed class StatusCallbackData
        {
            /// <summary>
            /// String describing the experimenting level.
            /// </summary>
            public string experimentString;

            /// <summary>
            /// Number of stored states.
            /// </summary>
            public long storedStateCount;

            /// <summary>
            /// Number of explored states.
            /// </summary>
            public long exploredStateCount;

            /// <summary>
            /// Number of states open.
            /// </summary>
            public long openStateCount;

            /// <summary>
            /// Number of eliminated states.
            /// </summary>
            public long eliminatedStateCount;

            /// <summary>
            /// Number of states done the last time the callback was called.
            /// </summary>
            public long lastDoneStateCount;

            /// <summary>
            /// Last time the callback was called.
            /// </summary>
            public DateTime lastCallbackTime;

            /// <summary>
            /// Memory usage at the begin of the analysis.
            /// </summary>
            public long initialMemory;

            /// <summary>
            /// Memory usage during the analysis.
            /// </summary>
            public long currentMemory;

            /// <summary>
            /// Peak memory usage.
            /// </summary>
            public long peakMemory;

            /// <summary>
            /// Estimated current state exploration rate.
            /// </summary>
            public double lastExplorationRate = -1;
        }
        /// <summary>
        /// Status callback.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static string StatusCallback(StatusCallbackData data)
        {
            string statusMessage = "Eliminating states" + data.experimentString + " (";
            lock (data)
            {
                DateTime now = DateTime.Now;
                double elapsedTimeInSeconds = (now - data.lastCallbackTime).TotalSeconds;
                // Same 0.25 s threshold and 5 s smoothing as the predecessor status callback; the
                // rate is measured in explored states.
                if (elapsedTimeInSeconds >= 0.25)
                {
                    long exploredStateCount = data.exploredStateCount;
                    if (exploredStateCount != 0)
                    {
                        // New measurement
                        long numberOfStatesInLastTimeSlice = exploredStateCount - data.lastDoneStateCount;
                        data.lastDoneStateCount = exploredStateCount;
                        data.lastCallbackTime = now;

                        // New exploration rate: Wheighted average of the last exploration rate and the most recent speed, based on the time between the two measurements
                        double currentSpeed = numberOfStatesInLastTimeSlice / elapsedTimeInSeconds;
                        if (data.lastExplorationRate < 0) data.lastExplorationRate = currentSpeed;
                        else
                        {
                            // Linear interpolation with the last rate, introducing a lag of 5 seconds
                            double alpha = Math.Min(elapsedTimeInSeconds * .2, 1);
                            data.lastExplorationRate = (1 - alpha) * data.lastExplorationRate + alpha * currentSpeed;
                        }
                    }
                }
                statusMessage += Status.ShortenNumber(data.exploredStateCount) + " states explored";
                if (data.eliminatedStateCount != 0)
                    statusMessage += ", " + Status.ShortenNumber(data.eliminatedStateCount) + " eliminated";
                if (data.openStateCount != 0)
                    statusMessage += ", " + Status.ShortenNumber(data.openStateCount) + " waiting";
                if (data.storedStateCount != 0)
                    statusMessage += ", " + Status.ShortenNumber(data.storedStateCount) + " stored";
                if (data.lastExplorationRate >= 0)
                    statusMessage += ", " + Status.ShortenImpreciseNumber((long)Math.Min(data.lastExplorationRate, int.MaxValue)) + "/s";
                if (data.currentMemory - data.initialMemory > 0)
                    statusMessage += ", " + Math.Ceiling((data.currentMemory - data.initialMemory) / (double)(1024 * 1024)).ToString("F0", CultureInfo.InvariantCulture) + "\u2009MB";
                statusMessage += ")";
            }
            return statusMessage + "...";
        }



        /// <summary>
        /// Random number generator.
        /// </summary>
        private static readonly System.Random rng = new ElectricRandom("Cannot sample from probability distributions during state space exploration.");



        /// <summary>
        /// Collection of statistics about the exploration.
        /// </summary>
        public sealed class Diagnostics
        {
            /// <summary>
            /// Time spent.
            /// </summary>
            public TimeSpan Time;

            /// <summary>
            /// Number of analyzed states per second.
            /// </summary>
            public double Rate;

            /// <summary>
            /// Peak memory usage.
            /// </summary>
            public long PeakMemory;
        }

        /// <summary>
        /// Configuration.
        /// </summary>
        public sealed class Configuration
        {
            /// <summary>
            /// Collect diagnostics?
            /// </summary>
            public bool CollectDiagnostics;

            /// <summary>
            /// Use DTMC semantics?
            /// </summary>
            public bool UseDtmcSemantics;

            /// <summary>
            /// Maximize instead of minimizing non-determinism?
            /// </summary>
            public bool ComputeMax;

            /// <summary>
            /// Index of the target expression.
            /// </summary>
            public int TargetExpressionIndex;

            /// <summary>
            /// Expression that is evaluated to abort the analysis when true.
            /// </summary>
            public int AvoidExpressionIndex;
        }



        /// <summary>
        /// Information about a branch that will be removed.
        /// </summary>
        private struct BranchInfo : IComparable<BranchInfo>
        {
            public double Probability;
            public int SuccessorStateIndex;

            public BranchInfo(double probability, int successorStateIndex)
            {
                Probability = probability;
                SuccessorStateIndex = successorStateIndex;
            }

            public int CompareTo(BranchInfo other)
            {
                // Branches are ordered by successor only, so probability plays no part in sorting.
                return SuccessorStateIndex.CompareTo(other.SuccessorStateIndex);
            }
        }
    }
}
