/*
 * Computes a probability or expected reward for one property of a Network<T>. It does this by
 * running LRTDP over a graph of explored states and collapsing closed cycles of the current greedy
 * policy. FretMain packs its flat arguments into one Parameters object, which the solvers, graphs
 * and Tarjan searches read for goal, avoid, bound and convergence tests. A step, time or
 * branch-reward bound sends the work to the bounded variants on a StepCountGraph; otherwise the
 * MergeGraph variants run. Maximum-probability solving alternates LRTDP with trap merging, and
 * maximum-reward solving restarts on a fresh graph with a larger rewardMax cap. The loops poll the
 * OperationState cancellation token and then return the initial node's current value.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Exploration;
using System.Linq;
using System.Threading;
using Pelrifen.Modularity;

namespace Pelrifen.Planning;

/// <summary>
/// Holds no state of its own; mutable state lives in the Parameters instance, the graph handed
/// between methods, and the static DeadEndCheck set cleared in FretMain.
/// </summary>
public static class FRET<T> where T : struct, IState<T>
{
    /// <summary>
    /// Configuration for one FRET run, built by FretMain and read by every solver step; the
    /// reward-maximising solvers overwrite rewardMax while it is in use.
    /// </summary>
    public class Parameters
    {
        /// <summary>
        /// Lets InBounds treat the instant branch-reward bound as an equality test instead of an
        /// upper limit.
        /// </summary>
        public enum BoundType
        {
            Step,
            Time,
            BranchReward,
            BranchRewardInstant
        }
        /// <summary>
        /// One interval constraint: a side applies only when its isBounded flag is set, and the
        /// Inclusive flags choose between strict and non-strict comparison. FretMain sets no lower
        /// fields on the instant bound, so that bound has no lower side.
        /// </summary>
        public class BoundInfo
        {
            public BoundType boundType { get; set; }
            public bool isBoundedUpper { get; set; }
            public bool isBoundedLower { get; set; }
            public bool boundOperatorUpperInclusive { get; set; }
            public bool boundOperatorLowerInclusive { get; set; }
            public double boundValueLower { get; set; }
            public double boundValueUpper { get; set; }
            /// <summary>
            /// Set only on the two branch-reward bounds; InBounds and OverBoundDeadEnd do not read
            /// it.
            /// </summary>
            public int boundExpressionIndex { get; set; }
        }

        public Network<T> network { get; set; }
        public string propertyName { get; set; }
        public OperationState operationState { get; set; }

        /// <summary>
        /// -1 means there is no goal predicate, in which case IsGoalBounded tests the bounds alone.
        /// </summary>
        public int statePropertyIndex { get; set; }
        /// <summary>
        /// -1 turns the avoid check in IsAvoidState off.
        /// </summary>
        public int avoidExpressionIndex { get; set; }
        public int rewardExpressionIndex { get; set; }
        /// <summary>
        /// With expReward this picks the solver: calcMax false always gives a minimising run,
        /// calcMax with expReward a reward maximisation, calcMax alone a probability maximisation.
        /// </summary>
        public bool calcMax { get; set; }
        public bool expReward { get; set; }
        public BoundInfo stepBound { get; set; }
        public BoundInfo timeBound { get; set; }
        public BoundInfo branchRewardBound { get; set; }
        public BoundInfo branchRewardInstantBound { get; set; }
        /// <summary>
        /// The reward-maximising solvers reset this to 4 and raise it during solving, so the value
        /// passed to FretMain does not survive into them.
        /// </summary>
        public double rewardMax { get; set; }

        /// <summary>
        /// Threshold for IsEpsilonConsistent; FretMain stores a tenth of the caller's epsilon here.
        /// </summary>
        private double epsilon { get; set; }

        public Parameters(double epsilon)
        {
            this.epsilon = epsilon;
        }

        public bool IsGoal(ref T state)
        {
            return network.GetBooleanExpressionValue(ref state, statePropertyIndex);
        }

        /// <summary>
        /// One comparisonValue is checked against all four bounds, so the caller passes the single
        /// counter its graph tracks.
        /// </summary>
        public bool IsGoalBounded(ref T state, double stepCounter)
        {
            if (statePropertyIndex == -1)
            {
                return InBounds(stepCounter);
            }
            else
            {
                return IsGoal(ref state) && InBounds(stepCounter);
            }
        }

        public bool IsAvoidState(ref T state)
        {
            return avoidExpressionIndex != -1 && network.GetBooleanExpressionValue(ref state, avoidExpressionIndex);
        }

        /// <summary>
        /// Returns false at the first failing side of any bound and skips sides whose flag is
        /// clear. Example: an inclusive upper step bound of 10 accepts 10 and rejects 11; the
        /// exclusive form already rejects 10. The instant branch-reward bound accepts only a value
        /// exactly equal to its upper value.
        /// </summary>
        public bool InBounds(double comparisonValue)
        {
            // All four entries must be non-null, since their flags are read directly; FretMain
            // always creates all four.
            List<BoundInfo> bounds = new List<BoundInfo> { stepBound, timeBound, branchRewardBound, branchRewardInstantBound };
            foreach (BoundInfo bound in bounds)
            {
                if (bound.isBoundedLower)
                {
                    if (bound.boundOperatorLowerInclusive)
                    {
                        if (comparisonValue < bound.boundValueLower)
                            return false;
                    }
                    else
                    {
                        if (comparisonValue <= bound.boundValueLower)
                            return false;
                    }
                }
                if (bound.isBoundedUpper)
                {
                    if (bound.boundType == BoundType.BranchRewardInstant)
                    {
                        if (comparisonValue != bound.boundValueUpper)
                            return false;
                    }
                    else if (bound.boundOperatorUpperInclusive)
                    {
                        if (comparisonValue > bound.boundValueUpper)
                            return false;
                    }
                    else
                    {
                        if (comparisonValue >= bound.boundValueUpper)
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Flags the counter as past reach once it exceeds any upper bound; lower bounds play no
        /// part. The instant bound is tested here by its inclusive flag like the others, and
        /// FretMain leaves that flag false, so a value equal to the instant value already returns
        /// true.
        /// </summary>
        public bool OverBoundDeadEnd(double comparisonValue)
        {
            List<BoundInfo> bounds = new List<BoundInfo> { stepBound, timeBound, branchRewardBound, branchRewardInstantBound };
            foreach (BoundInfo bound in bounds)
            {
                if (bound.isBoundedUpper)
                {
                    if (bound.boundOperatorUpperInclusive)
                    {
                        if (comparisonValue > bound.boundValueUpper)
                            return true;
                    }
                    else
                    {
                        if (comparisonValue >= bound.boundValueUpper)
                            return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Infinities are tested first because infinity minus infinity is NaN, and a comparison
        /// with NaN is false. Without that test, two infinite values would never count as
        /// converged. Any two infinities, of either sign, pass; one infinite and one finite value
        /// fail. Example: with epsilon 0.0001, 0.5 against 0.50005 passes and against 0.5002 fails.
        /// </summary>
        public bool IsEpsilonConsistent(double oldVal, double newVal)
        {
            return
                ((double.IsInfinity(oldVal) && double.IsInfinity(newVal)) || (Math.Abs(oldVal - newVal) < epsilon));
        }
    }

    /// <summary>
    /// Builds Parameters, picks one solver from the bound flags, calcMax and expReward, and returns
    /// that solver's initial-node value. The instant bound value arrives as an int and is widened
    /// to double.
    /// </summary>
    public static double FretMain(Network<T> network, string propertyName, OperationState operationState, int statePropertyIndex,
        int avoidExpressionIndex, int rewardExpressionIndex, double epsilon, bool calcMax, bool expReward,
        bool isStepBoundedUpper, bool isStepBoundedLower, bool stepBoundOperatorLowerInclusive, bool stepBoundOperatorUpperInclusive, double stepBoundValueLower, double stepBoundValueUpper,
        bool isTimeBoundedUpper, bool isTimeBoundedLower, bool timeBoundOperatorLowerInclusive, bool timeBoundOperatorUpperInclusive, double timeBoundValueLower, double timeBoundValueUpper,
        bool isBranchRewardBoundedUpper, bool branchRewardBoundedUpperInclusive, double branchRewardBoundValueUpper,
        bool isBranchRewardBoundedLower, bool branchRewardBoundedLowerInclusive, double branchRewardBoundValueLower,
        int boundExpressionIndex, bool isBranchRewardInstantBound, int branchRewardInstantBoundValue,
        double rewardMax)
    {
        // The per-node convergence test is ten times tighter than the requested epsilon, e.g.
        // 0.001 becomes 0.0001.
        Parameters parameters = new Parameters(epsilon / 10)
        {
            network = network,
            propertyName = propertyName,
            operationState = operationState,
            statePropertyIndex = statePropertyIndex,
            avoidExpressionIndex = avoidExpressionIndex,
            rewardExpressionIndex = rewardExpressionIndex,
            calcMax = calcMax,
            expReward = expReward,
            stepBound = new Parameters.BoundInfo
            {
                boundType = Parameters.BoundType.Step,
                isBoundedUpper = isStepBoundedUpper,
                isBoundedLower = isStepBoundedLower,
                boundOperatorLowerInclusive = stepBoundOperatorLowerInclusive,
                boundOperatorUpperInclusive = stepBoundOperatorUpperInclusive,
                boundValueLower = stepBoundValueLower,
                boundValueUpper = stepBoundValueUpper
            },
            timeBound = new Parameters.BoundInfo
            {
                boundType = Parameters.BoundType.Time,
                isBoundedUpper = isTimeBoundedUpper,
                isBoundedLower = isTimeBoundedLower,
                boundOperatorLowerInclusive = timeBoundOperatorLowerInclusive,
                boundOperatorUpperInclusive = timeBoundOperatorUpperInclusive,
                boundValueLower = timeBoundValueLower,
                boundValueUpper = timeBoundValueUpper
            },
            branchRewardBound = new Parameters.BoundInfo
            {
                boundType = Parameters.BoundType.BranchReward,
                isBoundedUpper = isBranchRewardBoundedUpper,
                isBoundedLower = isBranchRewardBoundedLower,
                boundOperatorLowerInclusive = branchRewardBoundedLowerInclusive,
                boundOperatorUpperInclusive = branchRewardBoundedUpperInclusive,
                boundValueLower = branchRewardBoundValueLower,
                boundValueUpper = branchRewardBoundValueUpper,
                boundExpressionIndex = boundExpressionIndex
            },
            branchRewardInstantBound = new Parameters.BoundInfo
            {
                boundType = Parameters.BoundType.BranchRewardInstant,
                isBoundedUpper = isBranchRewardInstantBound,
                boundValueUpper = branchRewardInstantBoundValue,
                boundExpressionIndex = boundExpressionIndex
            },
            rewardMax = rewardMax,
        };
        

        // Built before the branch below; only the unbounded solvers use it.
        MergeGraph<T> mergeGraph = new MergeGraph<T>(parameters);
        // isDeadEnd is static, shared state, so it is emptied first to keep entries from an
        // earlier property or network out of this run.
        DeadEndCheck<T>.isDeadEnd.Clear();
        operationState.Status = "calling FRET for property " + propertyName;

        // The instant branch-reward bound is not part of this test, so setting only that bound
        // keeps the unbounded path.
        if (parameters.stepBound.isBoundedLower || parameters.stepBound.isBoundedUpper || 
            parameters.timeBound.isBoundedLower || parameters.timeBound.isBoundedUpper ||
            parameters.branchRewardBound.isBoundedUpper || parameters.branchRewardBound.isBoundedLower)
        {
            StepCountGraph<T> stepCountGraph = new StepCountGraph<T>(parameters);
            if (!parameters.expReward && parameters.calcMax)
            {
                return FRETBoundedPMax(parameters, stepCountGraph);
            }
            else if (parameters.expReward && parameters.calcMax)
            {
                return FRETBoundedRewMax(parameters, stepCountGraph);
            }
            // Reached for every minimising request, probability or reward alike.
            return FRETBoundedMin(parameters, stepCountGraph);
        }

        if (parameters.calcMax && !parameters.expReward)
        {
            return FretPMax(parameters, mergeGraph);
        }

        // Covers both minimum probability and minimum expected reward; FretMin treats them the
        // same way.
        if (!parameters.calcMax)
        {
            return FretMin(parameters, mergeGraph);
        }

        if (parameters.calcMax && parameters.expReward)
        {
            return FretRewMax(parameters, mergeGraph);
        }

        throw new NotImplementedException("This property type is not supported.");
    }

    /// <summary>
    /// LRTDP improves values under the current greedy policy, and trap elimination then merges
    /// closed cycles. A merge changes the graph, so LRTDP must run again. The loop ends once a pass
    /// merges nothing. On cancellation the partly converged initial value is returned.
    /// </summary>
    public static double FretPMax(Parameters parameters, MergeGraph<T> mergeGraph)
    {
        bool cont = true;
        while (cont)
        {
            LRTDP<T>.LrtdpMain(parameters, mergeGraph);
            cont = EliminateTrapsProb(parameters, mergeGraph);
            if (parameters.operationState.CancellationToken.IsCancellationRequested)
            {
                return mergeGraph.GetInitialNode().GetValue();
            }
        }
        return mergeGraph.GetInitialNode().GetValue();
    }

    /// <summary>
    /// A single LRTDP run with no trap merging.
    /// </summary>
    public static double FretMin(Parameters parameters, MergeGraph<T> mergeGraph)
    {
        LRTDP<T>.LrtdpMain(parameters, mergeGraph);
        return mergeGraph.GetInitialNode().GetValue();
    }

    /// <summary>
    /// Solves under a reward cap and, when any explored node's value goes above the cap, raises the
    /// cap and starts over on a new graph. The loop ends when no node exceeds the cap, or on
    /// cancellation.
    /// </summary>
    public static double FretRewMax(Parameters parameters, MergeGraph<T> mergeGraph)
    {
        // Starts from a small cap of 4 regardless of the rewardMax given to FretMain.
        parameters.rewardMax = 4;
        bool x;
        double val;
        CancellationToken ct;
        do
        {
            x = false;
            LRTDP<T>.LrtdpMain(parameters, mergeGraph);
            // An infinite initial value is returned at once without checking the cap.
            if (mergeGraph.GetInitialNode().GetValue() == double.PositiveInfinity)
                return double.PositiveInfinity;
            // Visits every explored node; the first whose value is above the cap triggers a
            // restart.
            foreach (MergeGraph<T>.Node node in mergeGraph.GetStatesToNode().Values)
            {
                val = node.GetValue();
                if ((val > parameters.rewardMax))
                {
                    x = true;
                    // The new cap is twice the rounded value plus one; e.g. 5.3 gives
                    // Math.Round(6.3) = 6 and a cap of 12. Doubling means the number of restarts
                    // grows only logarithmically with the largest value.
                    parameters.rewardMax = Math.Round(val + 1) *2;
                    // The next LRTDP pass starts from scratch under the new cap. Only this
                    // method's local reference is replaced, not the caller's graph.
                    mergeGraph = new MergeGraph<T>(parameters);
                    break;
                }
            }

            // No node exceeded the cap, so the current value stands.
            if (!x)
                break;

            // Cancellation is checked only after a restart, so when it ends the loop the value
            // returned is read from the graph just rebuilt.
            ct = parameters.operationState.CancellationToken;
        } while (!ct.IsCancellationRequested);
        return mergeGraph.GetInitialNode().GetValue();
    }

    /// <summary>
    /// Same alternation as FretPMax, on a StepCountGraph with LRTDPBounded and the bounded trap
    /// check.
    /// </summary>
    public static double FRETBoundedPMax(Parameters parameters, StepCountGraph<T> stepCountGraph)
    {
        bool cont = true;
        while (cont)
        {
            LRTDPBounded<T>.LrtdpBoundedMain(parameters, stepCountGraph);
            cont = EliminateTrapsProbBounded(parameters, stepCountGraph);
            if (parameters.operationState.CancellationToken.IsCancellationRequested)
            {
                return stepCountGraph.GetInitialNode().GetValue();
            }
        }
        return stepCountGraph.GetInitialNode().GetValue();
    }

    /// <summary>
    /// A single LRTDPBounded run, as in FretMin.
    /// </summary>
    public static double FRETBoundedMin(Parameters parameters, StepCountGraph<T> stepCountGraph)
    {
        LRTDPBounded<T>.LrtdpBoundedMain(parameters, stepCountGraph);
        return stepCountGraph.GetInitialNode().GetValue();
    }

    /// <summary>
    /// Mirrors FretRewMax on a StepCountGraph: the cap starts at 4, an infinite initial value is
    /// returned at once, and any node above the cap restarts solving with a doubled cap.
    /// </summary>
    public static double FRETBoundedRewMax(Parameters parameters, StepCountGraph<T> stepCountGraph)
    {
        parameters.rewardMax = 4;
        bool x;
        double val;
        CancellationToken ct;
        do
        {
            x = false;
            LRTDPBounded<T>.LrtdpBoundedMain(parameters, stepCountGraph);
            if (stepCountGraph.GetInitialNode().GetValue() == double.PositiveInfinity)
                return double.PositiveInfinity;
            foreach (StepCountGraph<T>.Node node in stepCountGraph.GetStateAndCountToNode().Values)
            {
                val = node.GetValue();
                if ((val > parameters.rewardMax))
                {
                    x = true;
                    // Example: a node value of 9.6 gives Math.Round(10.6) = 11 and a new cap of
                    // 22.
                    parameters.rewardMax = Math.Round(val + 1) * 2;
                    stepCountGraph = new StepCountGraph<T>(parameters);
                    break;
                }
            }

            if (!x)
                break;

            ct = parameters.operationState.CancellationToken;
        } while (!ct.IsCancellationRequested);
        return stepCountGraph.GetInitialNode().GetValue();
    }

    /// <summary>
    /// Runs Tarjan on the greedy-policy graph and merges each closed component, one from which no
    /// member's greedy successor leads outside, so a run under that policy never leaves it. Returns
    /// whether any merge happened, which keeps FretPMax looping; on cancellation it returns false
    /// so that loop stops.
    /// </summary>
    private static bool EliminateTrapsProb(Parameters parameters, MergeGraph<T> mergeGraph)
    {
        bool modified = false;

        if (parameters.operationState.CancellationToken.IsCancellationRequested)
        {
            return false;
        }

        // The component list is computed once, before any merge, so several components can be
        // merged in one pass.
        foreach (HashSet<MergeGraph<T>.Node> scc in Tarjan<T>.DetectCycle(parameters, mergeGraph, mergeGraph.GetGreedyPolicy()))
        {
            if (parameters.operationState.CancellationToken.IsCancellationRequested)
            {
                return false;
            }
            // A single node is a trap only when its greedy edge loops back to it alone; one
            // without a greedy edge (goal or dangling) is skipped.
            if (scc.Count() > 1 || mergeGraph.GetGreedyPolicy()[scc.First()] is not null)
            {
                // Example: with greedy edges A→B, B→A and B→C, Tarjan yields {C} and {A,B}. {C}
                // has no greedy edge and is skipped, and {A,B} is not closed because B reaches C.
                // Without B→C, {A,B} would be merged.
                bool eliminateTrap = true;
                //test if node from components has an transition which is not in component
                foreach (MergeGraph<T>.Node node in scc)
                {
                    // Only successors under the node's greedy edge count; the node's other actions
                    // are ignored.
                    foreach (MergeGraph<T>.Node successor in mergeGraph.GetSuccessorNodes(node, mergeGraph.GetGreedyPolicy()[node]))
                    {
                        {
                            if (!scc.Contains(successor))
                            {
                                eliminateTrap = false;
                            }
                        }
                    }
                }
                if (eliminateTrap)
                {
                    modified = true;
                    mergeGraph.Merge(scc);
                }
            }
        }
        return modified;
    }

    /// <summary>
    /// Merges nothing: for each closed component of two or more nodes it jumps along every member's
    /// greedy edge for each target combination, reading the reward. Returns true at the first
    /// transition with reward zero or more, and false if no closed component has one.
    /// </summary>
    public static bool EliminateTrapsRewMax(Parameters parameters, MergeGraph<T> mergeGraph)
    {
        foreach (HashSet<MergeGraph<T>.Node> scc in Tarjan<T>.DetectCycle(parameters, mergeGraph, mergeGraph.GetGreedyPolicy()))
        {
            // Single-node components are never examined here, unlike in EliminateTrapsProb.
            if (scc.Count() > 1)
            {
                //test if node from components has an transition which is not in component
                bool eliminateTrap = true;
                foreach (MergeGraph<T>.Node node in scc)
                {
                    foreach (MergeGraph<T>.Node successor in mergeGraph.GetSuccessorNodes(node, mergeGraph.GetGreedyPolicy()[node]))
                    {
                        {
                            if (!scc.Contains(successor))
                            {
                                eliminateTrap = false;
                            }
                        }
                    }
                }
                if (eliminateTrap)
                {
                    // Jump gets one-element index and result arrays, so it is asked for the reward
                    // expression only, and values[0] is read after each call.
                    int[] rewardExpressionIndex = { parameters.rewardExpressionIndex };
                    double[] values = new double[1];
                    foreach (MergeGraph<T>.Node node in scc)
                    {
                        MergeGraph<T>.Edge edge = mergeGraph.GetGreedyEdge(node);
                        var targetCombinations = parameters.network.GetTargetCombinations(ref edge.GetSource(), edge.GetSync());
                        foreach (int[] indexArray in targetCombinations)
                        {
                            T target;
                            // The successor state written to target is not used; only the reward
                            // matters.
                            parameters.network.Jump(ref edge.GetSource(), edge.GetSync(), indexArray, null,
                                rewardExpressionIndex, values, out target);
                            // A reward of exactly zero also counts.
                            if (values[0] >= 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Merges the first closed multi-node component whose greedy transitions all carry a reward of
    /// zero or less, then stops, so at most one merge happens per call. A component with any
    /// positive-reward transition is left unmerged. Returns whether a merge took place.
    /// </summary>
    public static bool EliminateTrapsRewMin(Parameters parameters, MergeGraph<T> mergeGraph)
    {
        List<HashSet<MergeGraph<T>.Node>> sccs = Tarjan<T>.DetectCycle(parameters, mergeGraph, mergeGraph.GetGreedyPolicy());
        bool modified = false;
        foreach (HashSet<MergeGraph<T>.Node> scc in sccs)
        {
            if (scc.Count() > 1)
            {
                //test if node from components has an transition which is not in component
                bool eliminateTrap = true;
                foreach (MergeGraph<T>.Node node in scc)
                {
                    foreach (MergeGraph<T>.Node successor in mergeGraph.GetSuccessorNodes(node, mergeGraph.GetGreedyPolicy()[node]))
                    {
                        {
                            if (!scc.Contains(successor))
                            {
                                eliminateTrap = false;
                            }
                        }
                    }
                }
                if (eliminateTrap)
                {
                    int[] rewardExpressionIndex = { parameters.rewardExpressionIndex };
                    double[] values = new double[1];
                    bool tempEliminate = true;
                    foreach (MergeGraph<T>.Node node in scc)
                    {
                        // Cleared by the inner loop on a positive reward; this check then ends the
                        // node loop as well.
                        if (!tempEliminate)
                            break;
                        MergeGraph<T>.Edge edge = mergeGraph.GetGreedyEdge(node);
                        var targetCombinations = parameters.network.GetTargetCombinations(ref edge.GetSource(), edge.GetSync());
                        foreach (int[] indexArray in targetCombinations)
                        {
                            T target;
                            parameters.network.Jump(ref edge.GetSource(), edge.GetSync(), indexArray, null,
                                rewardExpressionIndex, values, out target);
                            // Strictly positive, so zero-reward transitions still allow the merge,
                            // unlike the >= 0 test in EliminateTrapsRewMax.
                            if (values[0] > 0)
                            {
                                tempEliminate = false;
                                break;
                            }
                        }
                    }
                    if (tempEliminate)
                    {
                        modified = true;
                        mergeGraph.Merge(scc);
                        // Ends the scan after one merge; any other closed component waits for a
                        // later call.
                        break;
                    }
                }
            }
        }
        return modified;
    }


    /// <summary>
    /// Bounded counterpart of EliminateTrapsProb, using TarjanBounded on the StepCountGraph's
    /// greedy policy and returning false on cancellation. Only components with more than one node
    /// are examined, so a single node whose greedy edge loops back to itself is not merged here.
    /// </summary>
    private static bool EliminateTrapsProbBounded(Parameters parameters, StepCountGraph<T> stepCountGraph)
    {
        bool modified = false;

        if (parameters.operationState.CancellationToken.IsCancellationRequested)
        {
            return false;
        }

        foreach (HashSet<StepCountGraph<T>.Node> scc in TarjanBounded<T>.DetectCycle(parameters, stepCountGraph, stepCountGraph.GetGreedyPolicy()))
        {
            if (parameters.operationState.CancellationToken.IsCancellationRequested)
            {
                return false;
            }
            if (scc.Count() > 1)
            {
                bool eliminateTrap = true;
                //test if node from components has an transition which is not in component
                foreach (StepCountGraph<T>.Node node in scc)
                {
                    foreach (StepCountGraph<T>.Node successor in stepCountGraph.GetSuccessorNodes(node, stepCountGraph.GetGreedyPolicy()[node]))
                    {
                        {
                            if (!scc.Contains(successor))
                            {
                                eliminateTrap = false;
                            }
                        }
                    }
                }
                if (eliminateTrap)
                {
                    modified = true;
                    stepCountGraph.Merge(scc);
                }
            }
        }
        return modified;
    }

    /// <summary>
    /// Same check as EliminateTrapsRewMax on a StepCountGraph: returns true at the first transition
    /// of a closed multi-node component with reward zero or more, and merges nothing.
    /// </summary>
    public static bool EliminateTrapsRewMaxBounded(Parameters parameters, StepCountGraph<T> stepCountGraph)
    {
        foreach (HashSet<StepCountGraph<T>.Node> scc in TarjanBounded<T>.DetectCycle(parameters, stepCountGraph, stepCountGraph.GetGreedyPolicy()))
        {
            if (scc.Count() > 1)
            {
                //test if node from components has an transition which is not in component
                bool eliminateTrap = true;
                foreach (StepCountGraph<T>.Node node in scc)
                {
                    foreach (StepCountGraph<T>.Node successor in stepCountGraph.GetSuccessorNodes(node, stepCountGraph.GetGreedyPolicy()[node]))
                    {
                        {
                            if (!scc.Contains(successor))
                            {
                                eliminateTrap = false;
                            }
                        }
                    }
                }
                if (eliminateTrap)
                {
                    int[] rewardExpressionIndex = { parameters.rewardExpressionIndex };
                    double[] values = new double[1];
                    foreach (StepCountGraph<T>.Node node in scc)
                    {
                        StepCountGraph<T>.Edge edge = stepCountGraph.GetGreedyEdge(node);
                        var targetCombinations = parameters.network.GetTargetCombinations(ref edge.GetSource(), edge.GetSync());
                        foreach (int[] indexArray in targetCombinations)
                        {
                            T target;
                            parameters.network.Jump(ref edge.GetSource(), edge.GetSync(), indexArray, null,
                                rewardExpressionIndex, values, out target);
                            if (values[0] >= 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Same as EliminateTrapsRewMin on a StepCountGraph: merges at most the first closed multi-node
    /// component with no positive-reward greedy transition.
    /// </summary>
    public static bool EliminateTrapsRewMinBounded(Parameters parameters, StepCountGraph<T> stepCountGraph)
    {
        List<HashSet<StepCountGraph<T>.Node>> sccs = TarjanBounded<T>.DetectCycle(parameters, stepCountGraph, stepCountGraph.GetGreedyPolicy());
        bool modified = false;
        foreach (HashSet<StepCountGraph<T>.Node> scc in sccs)
        {
            if (scc.Count() > 1)
            {
                //test if node from components has an transition which is not in component
                bool eliminateTrap = true;
                foreach (StepCountGraph<T>.Node node in scc)
                {
                    foreach (StepCountGraph<T>.Node successor in stepCountGraph.GetSuccessorNodes(node, stepCountGraph.GetGreedyPolicy()[node]))
                    {
                        {
                            if (!scc.Contains(successor))
                            {
                                eliminateTrap = false;
                            }
                        }
                    }
                }
                if (eliminateTrap)
                {
                    int[] rewardExpressionIndex = { parameters.rewardExpressionIndex };
                    double[] values = new double[1];
                    bool tempEliminate = true;
                    foreach (StepCountGraph<T>.Node node in scc)
                    {
                        if (!tempEliminate)
                            break;
                        StepCountGraph<T>.Edge edge = stepCountGraph.GetGreedyEdge(node);
                        var targetCombinations = parameters.network.GetTargetCombinations(ref edge.GetSource(), edge.GetSync());
                        foreach (int[] indexArray in targetCombinations)
                        {
                            T target;
                            parameters.network.Jump(ref edge.GetSource(), edge.GetSync(), indexArray, null,
                                rewardExpressionIndex, values, out target);
                            // Strictly positive, so zero-reward cycles still qualify for merging.
                            if (values[0] > 0)
                            {
                                tempEliminate = false;
                                break;
                            }
                        }
                    }
                    if (tempEliminate)
                    {
                        modified = true;
                        stepCountGraph.Merge(scc);
                        break;
                    }
                }
            }
        }
        return modified;
    }

}
