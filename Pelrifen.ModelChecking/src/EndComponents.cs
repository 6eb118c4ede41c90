using System.Globalization;

using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking;

/// <summary>
/// Provides calculations of maximal end components.
/// </summary>
public static partial class EndComponents
{
    /// <summary>
    /// Nested into the per-iteration status text of the refinement loop below.
    /// </summary>
    private const string Action = "end components";

    /// <summary>
    /// When <see langword="true" />, maximal end component computation is performed using the native library rather than in managed code.
    /// </summary>
    public static bool UseNativeImplementation { get; set; } = false;

    /// <summary>
    /// Configures a <see cref="PropertyAnalysisTask" /> for the identification of end components.
    /// </summary>
    /// <param name="task">Configured task.</param>
    /// <param name="endComponentsKey">Key under which the end component number of each state will be stored.</param>
    /// <param name="expectedRewardIndex">Index of reward value tuple member containing expected reward for system operation. If <c>-1</c>, no such reward is to be computed.</param>
    /// <param name="boundRewardIndex">Index of reward value tuple member containing reward against which system operation is to be bounded. If <c>-1</c>, no such reward is to be computed.</param>
    /// <param name="isTimeBounded">When <see langword="true" />, system operation is time bounded.</param>
    /// <param name="compactTransitionsAndBranches">When <see langword="true" />, transitions and branches are to be compacted.</param>
    /// <param name="reportEndComponentNumber">When <see langword="true" />, the maximal end component number is reported as an informational message.</param>
    /// <returns>A <see cref="EndComponentsConfiguration" /> that controls <see cref="EndComponents" />, to which further configuration settings may be applied.</returns>
    public static EndComponentsConfiguration AddEndComponents(this PropertyAnalysisTask task, string endComponentsKey,
                                                              int expectedRewardIndex = -1, int boundRewardIndex = -1, bool isTimeBounded = false,
                                                              bool compactTransitionsAndBranches = false, bool reportEndComponentNumber = false)
    {
        if (task == null) throw new ArgumentNullException(nameof(task));

        var configuration = new EndComponentsConfiguration(endComponentsKey, expectedRewardIndex, boundRewardIndex, isTimeBounded, compactTransitionsAndBranches, reportEndComponentNumber);
        // The key "End components" must match the one read back in GetEndComponents.
        task.AddConfiguration("End components", configuration);
        return configuration;
    }

    /// <summary>
    /// Returns the end components configuration for a <see cref="PropertyAnalysisTask" />.
    /// </summary>
    /// <param name="task">Configured task.</param>
    /// <returns>A <see cref="EndComponentsConfiguration" /> holding settings to be applied to end components.</returns>
    public static EndComponentsConfiguration GetEndComponents(this PropertyAnalysisTask task)
    {
        // Reads back what AddEndComponents stored under the same key. An object of another type
        // under that key makes the cast throw.
        return (EndComponentsConfiguration)task.GetConfiguration("End components");
    }

    /// <summary>
    /// Performs maximal end component computation.
    /// </summary>
    public static bool ComputeEndComponents(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, AnalysisDataSet dataSet, string statusFormat, LocationErrorHandler leh, OperationState operationState)
    {
        // The switch is static, so it applies to every computation started after it is set.
        if (EndComponents.UseNativeImplementation)
        {
            return Native.ComputeEndComponents(task, stateSpace, dataSet, statusFormat, leh, operationState);
        }
        return EndComponents.ComputeEndComponentsManaged(task, stateSpace, dataSet, statusFormat, leh, operationState);
    }

    /// <summary>
    /// Returns false only when the state space is too large. Cancellation surfaces as an exception,
    /// and operationState is marked completed either way.
    /// </summary>
    private unsafe static bool ComputeEndComponentsManaged(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, AnalysisDataSet dataSet, string statusFormat, LocationErrorHandler leh, OperationState operationState)
    {
        try
        {
            operationState.Status = string.Format(statusFormat, "end components (preprocessing)");
            // Progress is split into two parts weighted 0.9 and 0.1. Part 0 follows the refinement
            // loop and part 1 the final renumbering.
            var operationStates = operationState.Bind(0.9f, 0.1f);

            // Get the end components configuration.
            var config = task.GetEndComponents();

            // Ensure no more than int.MaxValue - 1 states.
            if (stateSpace.StateCount > int.MaxValue - 1)
            {
                // State indices, component numbers and Tarjan indices are all held in int. Every
                // state may end up with a number of its own, so the component count can grow as
                // large as the state count.
                leh?.Invoke(string.Empty, "End component decomposition is not supported for state spaces with more than " + (int.MaxValue - 1).ToString(CultureInfo.InvariantCulture) + " states.", Severity.Error);
                return false;
            }

            // Number of end components assigned so far.
            int ecCount = 0;

            // Allocate space in the state space to let the decomposition store the end component index each state is mapped
            //   to.
            stateSpace.AllocateData<int>(config.EndComponentsKey, stateSpace.StateCount, false);

            // Reward values. these are obtained later
            double* expectedRewardValues = null;
            double* boundRewardValues = null;

            // Obtain handles to serve as efficient proxies for some primitive operations on state space data
            //   in fundamental loops.
            using (var states = stateSpace.GetStates(out State* statesHandle))
            using (var exitRate = stateSpace.GetExitRates(out double* exitRateHandle))
            using (var transitions = stateSpace.GetTransitions(out Transition* transitionsHandle))
            using (var branches = stateSpace.GetBranches(out Branch* branchesHandle))
            {
                // With no reward index the default Disposer is kept, so the matching finally can
                // dispose it in either case.
                var expectedRewards = config.ExpectedRewardIndex != -1 ? stateSpace.GetRewardValues(config.ExpectedRewardIndex, out expectedRewardValues) : default(Disposer);
                try
                {
                    var boundRewards = config.BoundRewardIndex != -1 ? stateSpace.GetRewardValues(config.BoundRewardIndex, out boundRewardValues) : default(Disposer);
                    try
                    {
                        // Both bitmap handles may be null; the loop below then counts no state as
                        // avoid or target.
                        var avoid = stateSpace.GetBitmap(task.AvoidStatesKey, out UnsafeBitSet avoidHandle);
                        try
                        {
                            var target = stateSpace.GetBitmap(task.TargetStatesKey, out UnsafeBitSet targetHandle);
                            try
                            {
                                // Filled in place through the pointer, in the storage allocated
                                // under the same key above.
                                var ecNumbers = stateSpace.GetData<int>(config.EndComponentsKey, out int* ecNumbersHandle);
                                try
                                {
                                    operationState.CancellationToken.ThrowIfCancellationRequested();

                                    // Assign initial end component numbers: each time-bounded state gets a number of its own, while
                                    //   target states, avoid states and all remaining states each share a single number.
                                    int s0MaximalEndComponentNumber = -1;
                                    int s1MaximalEndComponentNumber = -1;
                                    int zeroMaximalEndComponentNumber = -1;
                                    // The order of the tests sets the priority: a time-bounded
                                    // state is never grouped, and a state that is both target and
                                    // avoid goes with the targets. Numbers are handed out on first
                                    // encounter. For example, without time bounds the states
                                    // target, plain, avoid, target, plain get 0, 1, 2, 0, 1.
                                    for (int s = 0; s < stateSpace.StateCount; s++)
                                    {
                                        // A NaN exit rate, or no exit rate array at all, sends a
                                        // state on to the grouped cases even when time bounded.
                                        if (config.IsTimeBounded && exitRateHandle != null && !double.IsNaN(exitRateHandle[s]))
                                        {
                                            ecNumbersHandle[s] = ecCount++;
                                        }
                                        else if (targetHandle != null && targetHandle[s])
                                        {
                                            if (s1MaximalEndComponentNumber == -1) s1MaximalEndComponentNumber = ecCount++;
                                            ecNumbersHandle[s] = s1MaximalEndComponentNumber;
                                        }
                                        else if (avoidHandle != null && avoidHandle[s])
                                        {
                                            if (s0MaximalEndComponentNumber == -1) s0MaximalEndComponentNumber = ecCount++;
                                            ecNumbersHandle[s] = s0MaximalEndComponentNumber;
                                        }
                                        else
                                        {
                                            if (zeroMaximalEndComponentNumber == -1) zeroMaximalEndComponentNumber = ecCount++;
                                            ecNumbersHandle[s] = zeroMaximalEndComponentNumber;
                                        }
                                    }

                                    // Only the group of remaining states is refined. If every
                                    // state is time-bounded, target or avoid, no iteration runs
                                    // and no iteration count is reported.
                                    if (zeroMaximalEndComponentNumber != -1)
                                    {
                                        // Repeatedly split the remaining states into strongly connected components, without dealing with
                                        //   time bounded states, avoid states or target states, until no new components are found.
                                        operationState.CancellationToken.ThrowIfCancellationRequested();

                                        int iteration = 0;
                                        string stepStatusFormat = Utilities.NestFormatString(statusFormat, Action + " (iteration {0})", 1);
                                        // The preprocessing text is shown until the first
                                        // iteration starts.
                                        using (operationStates[0].SetStatusCallback(() => iteration == 0 ? string.Format(statusFormat, "end components (preprocessing)") : string.Format(CultureInfo.InvariantCulture, stepStatusFormat, iteration)))
                                        {
                                            using var _ = stateSpace.OpenDataScope();

                                            // Allocate Tarjan data for each state.
                                            stateSpace.AllocateData<StateInfo>("TarjanData", stateSpace.StateCount, true);
                                            // Zeroed entries read as unvisited, because StateInfo
                                            // stores its index plus one.
                                            using var tarjanData = stateSpace.GetData<StateInfo>("TarjanData", out StateInfo* tarjanDataHandle);

                                            // One stack is shared by all StrongConnect calls of an
                                            // iteration.
                                            Stack<int> s = new Stack<int>();
                                            int[] subSccCounts;
                                            int tarjanIndex;

                                            // End components marked here are not explored again; initially this applies to every end
                                            //   component except the one holding the remaining states.
                                            bool[] nonBottom = new bool[ecCount];
                                            for (int ec = 0; ec < nonBottom.Length; ec++)
                                                if (ec != zeroMaximalEndComponentNumber)
                                                    nonBottom[ec] = true;

                                            // Go around the SCC detection loop until no new SCCs are created in an iteration.
                                            while (true)
                                            {
                                                iteration++;

                                                // ecCount only grows during an iteration, so
                                                // comparing with this value tells whether any
                                                // component was split.
                                                int oldSccCount = ecCount;

                                                // Zero Tarjan data.
                                                stateSpace.ZeroData("TarjanData");
                                                // Sized to the numbers that exist before the
                                                // iteration, which are the only ones tested after
                                                // it.
                                                subSccCounts = new int[ecCount];
                                                // Tarjan indices restart at zero each iteration,
                                                // matching the zeroed state data.
                                                tarjanIndex = 0;

                                                // Iterate over each state.
                                                for (int i = 0; i < stateSpace.StateCount; i++)
                                                {
                                                    // If the state has not yet had strong connect-ness run on it, do so.
                                                    if (!tarjanDataHandle[i].HasIndex && !nonBottom[ecNumbersHandle[i]])
                                                    {
                                                        // Checked once per search root, not once per state
                                                        // visited.
                                                        operationState.CancellationToken.ThrowIfCancellationRequested();
                                                        StrongConnect(i, ecNumbersHandle[i], ref ecCount, statesHandle, transitionsHandle, branchesHandle, ecNumbersHandle, tarjanDataHandle, s, ref tarjanIndex, subSccCounts, expectedRewardValues, boundRewardValues);
                                                    }
                                                }

                                                // Any end component that yielded exactly one strongly connected component is not explored again.
                                                for (int scc = 0; scc < nonBottom.Length; scc++)
                                                    if (subSccCounts[scc] == 1)
                                                        nonBottom[scc] = true;
                                                // Array.Resize pads with false, so components
                                                // created in this iteration are explored in the next
                                                // one.
                                                Array.Resize(ref nonBottom, ecCount);

                                                // If no new end components were created in the iteration, exit the loop.
                                                if (ecCount == oldSccCount) break;
                                            }
                                        }

                                        // Report iterations to the data set.
                                        if (dataSet != null) dataSet.AddResult(new AnalysisResult("Iterations", iteration), AnalysisDataSet.Position.Post);
                                    }

                                    // Conclude progress monitoring of SCC iteration.
                                    operationState.CancellationToken.ThrowIfCancellationRequested();
                                    // Set even when no refinement ran, so part 0 always reaches
                                    // completion.
                                    operationStates[0].Progress = 1;
                                    operationStates[0].MarkCompleted();

                                    // Report end component number if requested.
                                    if (config.ReportEndComponentNumber && leh != null)
                                    {
                                        // Counts every number handed out, before renumbering.
                                        leh(string.Empty, "Identified " + ecCount.ToString(CultureInfo.InvariantCulture) + " maximal end components.", Severity.Information);
                                    }

                                    // Renumber end components in ascending order.
                                    EndComponents.RenumberEndComponents(ecNumbersHandle, ecCount, stateSpace.StateCount, statusFormat, operationStates[1]);

                                    // Report end component number as an analysis result.
                                    if (dataSet != null) dataSet.AddResult(new AnalysisResult("MECs", ecCount), AnalysisDataSet.Position.Post);

                                    // Store end component number in the configuration for future retrieval by others.
                                    config.EndComponentCount = ecCount;

                                    // Return success.
                                    return true;
                                }
                                finally
                                {
                                    // Each finally releases its handle in reverse order of
                                    // acquisition.
                                    ecNumbers.Dispose();
                                }
                            }
                            finally
                            {
                                target.Dispose();
                            }
                        }
                        finally
                        {
                            avoid.Dispose();
                        }
                    }
                    finally
                    {
                        boundRewards.Dispose();
                    }
                }
                finally
                {
                    expectedRewards.Dispose();
                }
            }
        }
        finally
        {
            // Mark operation completed so that listeners are never waiting endlessly.
            operationState.MarkCompleted();
        }
    }

    /// <summary>
    /// Renumbers end components so that each end component has a number, and the numbers are ascending incrementally from zero.
    /// </summary>
    internal unsafe static void RenumberEndComponents(int* ecNumbers, int ecCount, long stateCount, string statusFormat, OperationState operationState)
    {
        // Precondition: every entry of ecNumbers lies in [0, ecCount), since it indexes
        // translation directly.
        try
        {
            // Declared outside the loop so the status callback can report the states still to go.
            long i = 0;
            operationState.Status = string.Format(statusFormat, "end components (finalising)");
            string stepStatusFormat = Utilities.NestFormatString(statusFormat, "end components (finalising, {0} states remaining)", 1);
            int[] translation = new int[ecCount];
            using (operationState.SetStatusCallback(() => string.Format(stepStatusFormat, Status.ShortenNumber(stateCount - i))))
            {
                // -1 marks a number not met yet.
                for (int ecNum = 0; ecNum < translation.Length; ecNum++) translation[ecNum] = -1;
                int newSCCNum = 0;
                for (i = 0; i < stateCount; i++)
                {
                    int currentecNum = ecNumbers[i];
                    // For example, the numbers 3, 0, 3, 5 become 0, 1, 0, 2.
                    if (translation[currentecNum] == -1) translation[currentecNum] = newSCCNum++;
                    ecNumbers[i] = translation[currentecNum];
                }
            }
            operationState.Progress = 1;
        }
        finally
        {
            // Runs in finally so listeners see completion even when an exception is thrown.
            operationState.MarkCompleted();
        }
    }

    /// <summary>
    /// Configuration settings for the end components calculation.
    /// </summary>
    public sealed class EndComponentsConfiguration
    {
        // Configuration is made at construction time.
        readonly string endComponentsKey;
        readonly int expectedRewardIndex;
        readonly int boundRewardIndex;
        readonly bool isTimeBounded;
        readonly bool compactTransitionsAndBranches;
        readonly bool reportEndComponentNumber;

        // End component count -- -1 if not specified.
        int endComponentCount = -1;

        /// <summary>
        /// No argument is checked here; a reward index of -1 means no such reward.
        /// </summary>
        public EndComponentsConfiguration(string endComponentsKey, int expectedRewardIndex, int boundRewardIndex, bool isTimeBounded, bool compactTransitionsAndBranches, bool reportEndComponentNumber)
        {
            this.endComponentsKey = endComponentsKey;
            this.expectedRewardIndex = expectedRewardIndex;
            this.boundRewardIndex = boundRewardIndex;
            this.isTimeBounded = isTimeBounded;
            this.compactTransitionsAndBranches = compactTransitionsAndBranches;
            this.reportEndComponentNumber = reportEndComponentNumber;
        }

        /// <summary>
        /// Gets the end components key under which end component numbers are stored.
        /// </summary>
        public string EndComponentsKey => this.endComponentsKey;

        /// <summary>
        /// Gets index of reward value tuple member containing expected reward for system operation. If <c>-1</c>, no such reward is to be computed.
        /// </summary>
        public int ExpectedRewardIndex => this.expectedRewardIndex;

        /// <summary>
        /// Gets index of reward value tuple member containing reward against which system operation is to be bounded. If <c>-1</c>, no such reward is to be computed.
        /// </summary>
        public int BoundRewardIndex => this.boundRewardIndex;

        /// <summary>
        /// Gets value indicating whether the operation is time bounded.
        /// </summary>
        public bool IsTimeBounded => this.isTimeBounded;

        /// <summary>
        /// Gets a value indicating whether transitions and branches are to be compacted.
        /// </summary>
        public bool CompactTransitionsAndBranches => this.compactTransitionsAndBranches;

        /// <summary>
        /// Gets the number of end components, once known.
        /// </summary>
        public int EndComponentCount
        {
            get
            {
                // -1 marks an unknown count, so reading before a computation has stored one
                // throws.
                if (this.endComponentCount == -1)
                    throw new InvalidOperationException();
                return this.endComponentCount;
            }
            set
            {
                // Write-once: a second assignment throws, whatever the value.
                if (this.endComponentCount != -1)
                    throw new InvalidOperationException();
                this.endComponentCount = value;
            }
        }

        /// <summary>
        /// Gets whether the end component number is to be displayed.
        /// </summary>
        public bool ReportEndComponentNumber => this.reportEndComponentNumber;
    }

    /// <summary>
    /// Holds state information tracked by Tarjan's algorithm.
    /// </summary>
    private struct StateInfo
    {
        // Tarjan index plus one, with 0 indicating that no index has been assigned.
        int index;

        // Lowest link index of any successor state.
        public int LowLink;

        // True if this state is currently on the depth-first search stack without being assigned a component, false otherwise.
        public bool IsOnStack;

        // The Tarjan index of this state.
        public int Index { readonly get { return this.index - 1; } set { this.index = value + 1; } }

        // True if this state has had its Tarjan Index set in the algorithm.
        public readonly bool HasIndex
        {
            // Zeroed memory reads as "no index", so clearing the data resets every state at once.
            get { return this.index != 0; }
        }
    }

    /// <summary>
    /// Per-component counters and flags. The flags share one int, one bit each.
    /// </summary>
    private struct EndComponentInfo
    {
        // State count for this end component
        public long StateCount;

        // Transition count for this end component.
        public long TransitionCount;

        // Branch count for this end component.
        public long BranchCount;

        // Exit rate for this end component.
        public double ExitRate;

        // Bitfield holding a set of Boolean properties of the end component
        private int bitField;

        /// <summary>
        /// Bits 0 to 4 belong to IsZero, IsTarget, IsS1, NeedsSelfLoop and IsNonTrivial in that
        /// order, so a new flag needs the next free bit.
        /// </summary>
        public bool IsZero
        {
            readonly get { return (this.bitField & 0b001) != 0; }
            set { this.bitField = value ? (this.bitField | 0b001) : (this.bitField & ~0b001); }
        }

        public bool IsTarget
        {
            readonly get { return (this.bitField & 0b010) != 0; }
            set { this.bitField = value ? (this.bitField | 0b010) : (this.bitField & ~0b010); }
        }

        public bool IsS1
        {
            readonly get { return (this.bitField & 0b100) != 0; }
            set { this.bitField = value ? (this.bitField | 0b100) : (this.bitField & ~0b100); }
        }

        public bool NeedsSelfLoop
        {
            readonly get { return (this.bitField & 0b1000) != 0; }
            set { this.bitField = value ? (this.bitField | 0b1000) : (this.bitField & ~0b1000); }
        }

        public bool IsNonTrivial
        {
            readonly get { return (this.bitField & 0b10000) != 0; }
            set { this.bitField = value ? (this.bitField | 0b10000) : (this.bitField & ~0b10000); }
        }
    }
}
