using System.Diagnostics;
using System.Globalization;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking
{
    public static partial class StronglyConnectedComponents
    {
        /// <summary>
        /// Computes the strongly connected components of the state space graph (all branches of all
        /// transitions) with Tarjan's algorithm, using explicit stacks instead of recursion. Stores
        /// under <see cref="StronglyConnectedComponentsConfiguration.SccStatesKey" /> one long per
        /// position: the states in a topological order of their components, the component of the
        /// initial state 0 first and state 0 first within it. The atomic proposition
        /// <see cref="StronglyConnectedComponentsConfiguration.SccStartIndicesKey" /> marks each
        /// position that starts a component. Cancellation surfaces as an exception.
        /// </summary>
        public static unsafe AnalysisDataSet ComputeSCCs(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, bool collectDiagnostics, string statusFormat, LocationErrorHandler leh, OperationState operationState)
        {
            var config = task.GetStronglyConnectedComponents();
            if (config == null) throw new InvalidOperationException();

            try
            {
                operationState.Status = string.Format(statusFormat, "strongly connected components");
                var stopwatch = Stopwatch.StartNew();
                long n = stateSpace.StateCount;
                long sccCount = 0;

                stateSpace.AllocateData<long>(config.SccStatesKey, Math.Max(n, 1));
                // Atomic propositions outlive data scopes, so a later computation on the same
                // state space reuses the proposition.
                bool hasStartIndices = stateSpace.GetAtomicPropositionKeys().Contains(config.SccStartIndicesKey);
                if (!hasStartIndices) stateSpace.AddAtomicProposition(config.SccStartIndicesKey, true);

                using (stateSpace.GetStates(out State* states))
                using (stateSpace.GetTransitions(out Transition* transitions))
                using (stateSpace.GetBranches(out Branch* branches))
                using (stateSpace.GetTemporaryData<StateInfo>(Math.Max(n, 1), out StateInfo* info, true))
                using (stateSpace.GetTemporaryData<long>(Math.Max(n, 1), out long* finished))
                using (stateSpace.GetTemporaryData<byte>(UnsafeBitSet.SizeOf(Math.Max(n, 1)), out byte* blockStartBytes, true))
                using (stateSpace.GetData<long>(config.SccStatesKey, out long* order))
                using (stateSpace.GetAtomicProposition(config.SccStartIndicesKey, out UnsafeBitSet orderStarts))
                {
                    // Positions in finished where a component begins; components are completed in
                    // reverse topological order, each ending with its root.
                    var blockStarts = new UnsafeBitSet(blockStartBytes, n);
                    if (hasStartIndices) orderStarts.Clear(false, 0, n);
                    var tarjanStack = new Stack<long>((int)Math.Min(n, InitialStackSize));
                    var callStack = new Stack<(long State, long Branch, long BranchEnd)>((int)Math.Min(n, InitialStackSize));
                    long index = 0;
                    long finishedCount = 0;

                    void Visit(long v)
                    {
                        info[v].Index = index;
                        info[v].LowLink = index;
                        info[v].HasIndex = true;
                        info[v].IsOnStack = true;
                        index++;
                        tarjanStack.Push(v);
                        // The branches of all transitions of a state are contiguous.
                        long firstTransition = states[v].TransitionIndex;
                        callStack.Push((v, transitions[firstTransition].BranchIndex, transitions[firstTransition + states[v].TransitionCount].BranchIndex));
                    }

                    for (long root = 0; root < n; root++)
                    {
                        if (info[root].HasIndex) continue;
                        operationState.CancellationToken.ThrowIfCancellationRequested();
                        Visit(root);
                        while (callStack.Count > 0)
                        {
                            var (v, b, bEnd) = callStack.Pop();
                            bool descended = false;
                            while (b < bEnd)
                            {
                                long w = branches[b].TargetStateIndex;
                                b++;
                                if (!info[w].HasIndex)
                                {
                                    callStack.Push((v, b, bEnd));
                                    Visit(w);
                                    descended = true;
                                    break;
                                }
                                else if (info[w].IsOnStack)
                                {
                                    info[v].LowLink = Math.Min(info[v].LowLink, info[w].Index);
                                }
                            }
                            if (descended) continue;

                            // All successors of v are done: v roots a component if nothing on the
                            // stack below it is reachable.
                            if (info[v].LowLink == info[v].Index)
                            {
                                blockStarts[finishedCount] = true;
                                long w;
                                do
                                {
                                    w = tarjanStack.Pop();
                                    info[w].IsOnStack = false;
                                    finished[finishedCount++] = w;
                                }
                                while (w != v);
                                sccCount++;
                            }
                            if (callStack.Count > 0)
                            {
                                long parent = callStack.Peek().State;
                                info[parent].LowLink = Math.Min(info[parent].LowLink, info[v].LowLink);
                            }
                        }
                    }

                    // Reverse the completion order. The component of state 0 is the last one
                    // completed by the first search, so only components not reachable from state 0
                    // follow it in completion order; moving it to the front keeps the order
                    // topological. Reading each block backwards puts its root (state 0 for its own
                    // component) first.
                    long position = 0;
                    if (n > 0)
                    {
                        long end0 = 0;
                        while (finished[end0] != 0) end0++;
                        long start0 = end0;
                        while (!blockStarts[start0]) start0--;
                        orderStarts[position] = true;
                        for (long p = end0; p >= start0; p--) order[position++] = finished[p];
                        for (long p = n - 1; p >= 0; p--)
                        {
                            if (p >= start0 && p <= end0) continue;
                            if (p == n - 1 || blockStarts[p + 1]) orderStarts[position] = true;
                            order[position++] = finished[p];
                        }
                    }
                }

                config.SccCount = sccCount;
                if (config.ReportSccCount && leh != null)
                    leh(string.Empty, "Identified " + sccCount.ToString(CultureInfo.InvariantCulture) + " strongly connected components.", Severity.Information);

                stopwatch.Stop();
                var dataSet = new AnalysisDataSet("Strongly connected components", null, null);
                dataSet.AddResult(new AnalysisResult("SCCs", sccCount), AnalysisDataSet.Position.Append);
                dataSet.AddResult(new AnalysisResult("Time", stopwatch.Elapsed.TotalSeconds, "s"), AnalysisDataSet.Position.Append);
                operationState.Progress = 1;
                return dataSet;
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }
    }
}
