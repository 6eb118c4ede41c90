/*
 * Checks that a Pelrifen model's process call graph contains no forbidden recursion. It adds an
 * error for each problem and returns false, or true when none is found, or null when cancelled.
 * The first pass starts from each guarded call edge and searches depth first along unguarded edges
 * for a path back to the caller. On the first such cycle, it reports the edge nearest the end of
 * the path that reads a variable it also changes. The second pass reports, per strongly connected
 * component, the first internal call found that is not tail-recursive or is co-immediate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Graphs;
using Pelrifen.Modularity;

namespace Pelrifen.Language {
    public sealed class TailRecursiveRestriction : IModelRestriction {

        public Guid Id {
            get { return PelrifenComponents.TailRecursiveRestriction; }
        }

        public string Name {
            get { return "No process call cycles with non-tail-recursive calls"; }
        }

        public IEnumerable<Guid> ModellingFormalisms {
            get { yield return PelrifenComponents.PelrifenModellingFormalism; }
        }

        public bool? Check(IModel model, OperationState operationState, IErrorHandler errors) {
            if (model == null) {
                throw new ArgumentNullException("model");
            }
            if (errors == null) {
                throw new ArgumentNullException("errors");
            }
            if (!(model is PelrifenModel)) {
                throw new ArgumentException(null, "model");
            }

            operationState.Status = "Checking for absence of non-tail-recursive process call cycles...";

            try {
                if (operationState.CancellationToken.IsCancellationRequested) {
                    return null;
                }

                bool valid = true;

                CallGraph callGraph = ((PelrifenModel)model).Process.GetCallGraph();
                foreach (CallGraphNode source in callGraph.Nodes) {
                    foreach (CallGraphEdge edge in source.Edges) {
                        if (edge.CallType.HasFlag(CallTypes.Guarded)) {
                            // outer is procedure name; inner is path from root in call tree
                            List<Pair<CallGraphNode, List<CallGraphEdge>>> stack = new();
                            // Each frame holds a node and its unexplored edges. The last edge of
                            // each list is the one being followed, so the frames' last edges,
                            // bottom to top, spell the path. Example: guarded A→B and unguarded
                            // B→A give frames (A,[A→B]) and (B,[B→A]), and B→A closes the cycle.
                            stack.Add(Pair.Create(source, new List<CallGraphEdge>() { edge }));
                            while (stack.Count != 0) {
                                if (operationState.CancellationToken.IsCancellationRequested) {
                                    return null;
                                }
                                var state = stack[^1]; // last
                                // An exhausted frame is popped, and the edge that led into it is
                                // removed from its parent, so the parent moves on to its next
                                // edge.
                                if (state.Item2.Count == 0) {
                                    stack.RemoveAt(stack.Count - 1);
                                    // no new parent will be produced, so no check needed
                                    if (stack.Count != 0) {
                                        stack[^1].Item2.RemoveAt(stack[^1].Item2.Count - 1);
                                    }
                                    continue;
                                }

                                var current = state.Item2[^1]; // last
                                // This test must come before the on-stack test: source is the
                                // bottom frame's node, so the closing edge would otherwise be
                                // skipped as a revisit.
                                if (current.TargetNode == source) {
                                    bool reported = false;
                                    // Walks the path from the closing edge back towards the
                                    // guarded edge. The first edge that reads a variable it also
                                    // changes is reported, and the search for this guarded edge
                                    // stops. If no edge matches, only the closing edge is dropped
                                    // and other paths are still explored.
                                    for (int i = stack.Count - 1; i >= 0; --i) {
                                        var entryEdge = stack[i].Item2[^1];
                                        if (entryEdge.ImmediateVariables.Any(iv => entryEdge.ChangedVariables.Contains(iv))) {
                                            OnParameterChange(entryEdge, errors);
                                            valid = false;
                                            reported = true;
                                            break;
                                        }
                                    }
                                    if (reported) {
                                        break;
                                    }
                                    state.Item2.RemoveAt(state.Item2.Count - 1);
                                }
                                else if (stack.Any(f => f.Item1 == current.TargetNode)) {
                                    state.Item2.RemoveAt(state.Item2.Count - 1);
                                }
                                else {
                                    // The new frame gets only unguarded edges. The current edge
                                    // stays last in its parent's list until this frame is popped.
                                    stack.Add(Pair.Create(current.TargetNode, new List<CallGraphEdge>(
                                        from e in current.TargetNode.Edges where !e.CallType.HasFlag(CallTypes.Guarded) select e)));
                                }
                            }
                        }
                    }
                }

                // This pass runs even when the first pass failed, so both kinds of error can be
                // reported. The break leaves only the node loop, so each component yields at most
                // one error. An edge counts only if its target lies in the same component.
                foreach (CallGraphNode[] scc in StronglyConnectedComponents.GetStronglyConnectedComponents(callGraph)) {
                    foreach (CallGraphNode node in scc) {
                        if (operationState.CancellationToken.IsCancellationRequested) {
                            return null;
                        }
                        CallGraphEdge e = node.Edges.FirstOrDefault(edge => scc.Contains(edge.TargetNode) && !edge.CallType.HasFlag(CallTypes.TailRecursive));
                        if (e != null) {
                            OnNonTailRecursiveCall(e, errors);
                            valid = false;
                            break;
                        }
                        e = node.Edges.FirstOrDefault(edge => scc.Contains(edge.TargetNode) && edge.CallType.HasFlag(CallTypes.CoImmediate));
                        if (e != null) {
                            OnCalledNonImmediate(e, errors);
                            valid = false;
                            break;
                        }
                    }
                }

                operationState.Progress = 1;
                return valid;
            }
            finally {
                operationState.MarkCompleted();
            }
        }

        private void OnParameterChange(CallGraphEdge edge, IErrorHandler errors) {
            errors.Add(new Error(String.Empty, "Cannot read local variables, or process parameters that change, immediately before a recursive process call.", Severity.Error, edge.Location, this.Id));
        }

        private void OnNonTailRecursiveCall(CallGraphEdge edge, IErrorHandler errors) {
            errors.Add(new Error(String.Empty, "Process call cycle with non-tail-recursive call found.", Severity.Error, edge.Location, this.Id));
        }

        private void OnCalledNonImmediate(CallGraphEdge edge, IErrorHandler errors) {
            errors.Add(new Error(String.Empty, "Neighboring call to the same process invalidates tail-recursiveness of call.", Severity.Error, edge.Location, this.Id));
        }

    }
}
