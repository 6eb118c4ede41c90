/*
 * Builds a call graph from a root process: each reachable process gets one node, and each process
 * call in a behaviour becomes an edge. Each edge carries call-type flags, the variables the call
 * depends on immediately and the variables it may change. A dictionary acts as a worklist, since
 * creating a node for a called process queues it, and each queued behaviour is walked once by a
 * recursive type dispatch. The walk passes four pieces of context downward: call-type flags, a
 * shared list of process calls, and two sets of immediate variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
  public static class CallGraphExtensions
  {
    /// <summary>
    /// A new builder per call, so no state carries over between graphs.
    /// </summary>
    public static CallGraph GetCallGraph(this ProcessSymbol process)
    {
      return new CallGraphBuilder().BuildCallGraph(process);
    }

    // Helper class to derive a call graph.
    private sealed class CallGraphBuilder
    {
      /// <summary>
      /// Maps each process to its node and a processed flag; entries still flagged false form the
      /// worklist.
      /// </summary>
      private IDictionary<ProcessSymbol, Tuple<CallGraphNode, bool>> nodes = new Dictionary<ProcessSymbol, Tuple<CallGraphNode, bool>>();

      public CallGraphBuilder()
      {
      }

      public CallGraph BuildCallGraph(ProcessSymbol process)
      {
        // Creating the root node queues it as the first unprocessed entry.
        CallGraphNode root = GetNode(process);
        // Each pass walks one unprocessed behaviour, starting as TailRecursive with no list and no
        // variable sets, then marks it processed. Walking can add new entries, so the loop goes on
        // until every process reachable from the root is done. Recursive calls end the loop too,
        // because each process is walked once.
        while (true)
        {
          // Get not processed node.
          var nodeEntry = nodes.FirstOrDefault(entry => !entry.Value.Item2);
          // FirstOrDefault yields a default pair with a null key once every entry is processed.
          if (nodeEntry.Key == null)
            break;

          // Dispatch behaviour to build up call graph.
          Dispatch(nodeEntry.Key.Behaviour, nodeEntry.Value.Item1, CallTypes.TailRecursive, null, null, null);

          // Set node to processed.
          nodes[nodeEntry.Key] = Tuple.Create(nodeEntry.Value.Item1, true);
        }

        // Only the root is kept; the other nodes stay reachable through its edges.
        nodes.Clear();

        return new CallGraph(root);
      }

      private CallGraphNode GetNode(ProcessSymbol process)
      {
        // Ensures one node per process; a new node starts unprocessed and is thereby queued for
        // the loop in BuildCallGraph.
        if (!nodes.ContainsKey(process))
        {
          nodes.Add(process, Tuple.Create(new CallGraphNode(process), false));
        }

        return nodes[process].Item1;
      }

      /// <summary>
      /// Routes a construct to its Visit overload. callType holds CallTypes flags, and coImmediate
      /// collects calls visited under the same alternative or loop. immediateVars holds variables
      /// from conditions and delays on the way to a call, and staticImmediateVars those from static
      /// constructs. The variable sets are copied before they grow, so sibling branches never see
      /// each other's additions.
      /// </summary>
      private void Dispatch(Construct construct, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        switch (construct)
        {
          case Alternative alternative:
            Visit(alternative, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case AuxDo auxDo:
            Visit(auxDo, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case Delay delay:
            Visit(delay, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case Extend extend:
            Visit(extend, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case Guard guard:
            Visit(guard, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case Invariant invariant:
            Visit(invariant, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case Loop loop:
            Visit(loop, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case Parallel parallel:
            Visit(parallel, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case ProbabilisticAlternative probabilisticAlternative:
            Visit(probabilisticAlternative, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case ProcessCall processCall:
            Visit(processCall, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case Rate rate:
            Visit(rate, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case Relabeling relabeling:
            Visit(relabeling, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case Restrict restrict:
            Visit(restrict, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case Sequence sequence:
            Visit(sequence, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case StaticInvariant staticInvariant:
            Visit(staticInvariant, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case StaticWith staticWith:
            Visit(staticWith, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case SyncVectorParallel syncVectorParallel:
            Visit(syncVectorParallel, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case TryCatch tryCatch:
            Visit(tryCatch, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case Urgent urgent:
            Visit(urgent, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          case With with:
            Visit(with, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
          default:
            // Any other construct passes its context unchanged to all of its children.
            foreach (var e in construct.Children)
              Dispatch(e, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
            break;
        }
      }

      private void Visit(Alternative element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        // Reuses an enclosing list or starts one, so the calls of all alternatives are collected
        // together and a later call to the same process can be flagged CoImmediate.
        coImmediate = coImmediate ?? new LinkedList<ProcessCall>();
        foreach (Construct behaviour in element.Alternatives)
          Dispatch(behaviour, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
      }

      private void Visit(AuxDo element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        // The body is never a tail position.
        Dispatch(element.Behaviour, callNode, callType & ~CallTypes.TailRecursive, coImmediate, immediateVars, staticImmediateVars);
        // If the body is just termination, the loop part starts immediately and keeps the list and
        // immediate variables. Otherwise it is marked Guarded and starts with neither. Either way
        // it loses TailRecursive, and the static variables pass through.
        bool immediateness = element.Behaviour.Equals(TerminatedProcess.Termination);
        callType = immediateness ? callType & ~CallTypes.TailRecursive : (callType | CallTypes.Guarded) & ~CallTypes.TailRecursive;
        Dispatch(element.LoopBehaviour, callNode, callType, immediateness ? coImmediate : null, immediateness ? immediateVars : null, staticImmediateVars);
      }

      private void Visit(Delay element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        // Adds the condition's variables plus the clock and sample variables to a fresh copy,
        // leaving the caller's set untouched.
        var newImmediateVars = new HashSet<VariableSymbol>();
        if (immediateVars != null)
          newImmediateVars.UnionWith(immediateVars);
        newImmediateVars.UnionWith(element.Condition.Variables);
        newImmediateVars.Add(element.ClockVariable.Variable);
        newImmediateVars.Add(element.SampleVariable.Variable);
        Dispatch(element.Behaviour, callNode, callType, coImmediate, newImmediateVars, staticImmediateVars);
      }

      private void Visit(Extend element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        // Everything under an Extend is non-tail; the rest of the context is unchanged.
        Dispatch(element.Behaviour, callNode, callType & ~CallTypes.TailRecursive, coImmediate, immediateVars, staticImmediateVars);
      }

      private void Visit(Guard element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        // Same pattern as Delay but with only the condition's variables; Invariant, Rate, Urgent
        // and With below do the same with their condition or rate expression.
        var newImmediateVars = new HashSet<VariableSymbol>();
        if (immediateVars != null)
          newImmediateVars.UnionWith(immediateVars);
        newImmediateVars.UnionWith(element.Condition.Variables);
        Dispatch(element.Behaviour, callNode, callType, coImmediate, newImmediateVars, staticImmediateVars);
      }

      private void Visit(Invariant element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        var newImmediateVars = new HashSet<VariableSymbol>();
        if (immediateVars != null)
          newImmediateVars.UnionWith(immediateVars);
        newImmediateVars.UnionWith(element.Condition.Variables);
        Dispatch(element.Behaviour, callNode, callType, coImmediate, newImmediateVars, staticImmediateVars);
      }

      private void Visit(Loop element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        // Unlike Alternative, a loop body is never tail recursive; the alternatives still share
        // one list.
        callType &= ~CallTypes.TailRecursive;
        coImmediate = coImmediate ?? new LinkedList<ProcessCall>();
        foreach (Construct behaviour in element.Alternatives)
          Dispatch(behaviour, callNode, callType, coImmediate, immediateVars, staticImmediateVars);
      }

      private void Visit(Parallel element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        // Neither parallel operand is in tail position.
        Dispatch(element.FirstBehaviour, callNode, callType & ~CallTypes.TailRecursive, coImmediate, immediateVars, staticImmediateVars);
        Dispatch(element.SecondBehaviour, callNode, callType & ~CallTypes.TailRecursive, coImmediate, immediateVars, staticImmediateVars);
      }

      private void Visit(ProbabilisticAlternative element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        // Each weighted branch starts fresh: Guarded, with no list and no immediate variables.
        // TailRecursive is kept if present, and the static variables still pass.
        foreach (WeightedAlternative weightedAlternative in element.WeightedAlternatives)
          Dispatch(weightedAlternative.Behaviour, callNode, callType | CallTypes.Guarded, null, null, staticImmediateVars);
      }

      /// <summary>
      /// Emits one edge from the process being walked to the called process, whose node is created
      /// and queued if new.
      /// </summary>
      private void Visit(ProcessCall element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        // The edge's immediate variables are the union of both sets, either of which may be null.
        var newImmediateVars = new HashSet<VariableSymbol>();
        if (immediateVars != null)
          newImmediateVars.UnionWith(immediateVars);
        if (staticImmediateVars != null)
          newImmediateVars.UnionWith(staticImmediateVars);
        // Changed variables are the called process's Variables plus each parameter whose argument
        // is not just a reference to that same parameter. E.g. for P(x, y) called as P(x, y + 1),
        // x is left out and y is added. The loop expects at least as many arguments as the process
        // has parameters.
        var newChangedVars = new HashSet<VariableSymbol>();
        newChangedVars.UnionWith(element.Process.Variables);
        for (int i = 0; i < element.Process.Parameters.Length; i++)
        {
          VariableReference parameterReference = new VariableReference(element.Process.Parameters[i].Variable, element.Location);
          if (!parameterReference.Equals(element.Parameters[i]))
            newChangedVars.Add(parameterReference.Variable);
        }
        // CoImmediate is set only if the list already holds a call to the same process that is not
        // Equal to this one. E.g. with alternatives calling P(1) and P(2), the second one visited
        // gets the flag and the first does not. Two equal calls P(1) flag neither.
        CallTypes newCallType = coImmediate != null && coImmediate.Any(call => call.Process == element.Process && !call.Equals(element)) ? callType | CallTypes.CoImmediate : callType;
        callNode.AddEdge(new CallGraphEdge(callNode, GetNode(element.Process), newCallType, newImmediateVars.ToArray(), newChangedVars.ToArray(), element.Location));
        // Added after the check so the call is never compared with itself; skipped when there is
        // no list.
        coImmediate?.Add(element);
      }

      private void Visit(Rate element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        var newImmediateVars = new HashSet<VariableSymbol>();
        if (immediateVars != null)
          newImmediateVars.UnionWith(immediateVars);
        newImmediateVars.UnionWith(element.RateExpression.Variables);
        Dispatch(element.Behaviour, callNode, callType, coImmediate, newImmediateVars, staticImmediateVars);
      }

      private void Visit(Relabeling element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        // Relabeling and Restrict, like Extend, only clear TailRecursive.
        Dispatch(element.Behaviour, callNode, callType & ~CallTypes.TailRecursive, coImmediate, immediateVars, staticImmediateVars);
      }

      private void Visit(Restrict element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        Dispatch(element.Behaviour, callNode, callType & ~CallTypes.TailRecursive, coImmediate, immediateVars, staticImmediateVars);
      }

      private void Visit(Sequence element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        // If First is just termination, Next runs immediately and inherits the list and variables;
        // otherwise Next is Guarded and starts with neither. Next keeps TailRecursive from the
        // caller, and First never has it. Next is walked before First, so its edges come first in
        // the node's edge list.
        bool immediateness = element.First.Equals(TerminatedProcess.Termination);
        Dispatch(element.Next, callNode, immediateness ? callType : callType | CallTypes.Guarded, immediateness ? coImmediate : null, immediateness ? immediateVars : null, staticImmediateVars);
        Dispatch(element.First, callNode, callType & ~CallTypes.TailRecursive, coImmediate, immediateVars, staticImmediateVars);
      }

      private void Visit(StaticInvariant element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        var newStaticImmediateVars = new HashSet<VariableSymbol>();
        if (staticImmediateVars != null)
          newStaticImmediateVars.UnionWith(staticImmediateVars);
        // Static conditions grow the separate static set, which survives guarding and is merged
        // into every edge below. The immediate set is untouched and TailRecursive is cleared, the
        // same as in StaticWith.
        newStaticImmediateVars.UnionWith(element.Condition.Variables);
        Dispatch(element.Behaviour, callNode, callType & ~CallTypes.TailRecursive, coImmediate, immediateVars, newStaticImmediateVars);
      }

      private void Visit(StaticWith element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        var newStaticImmediateVars = new HashSet<VariableSymbol>();
        if (staticImmediateVars != null)
          newStaticImmediateVars.UnionWith(staticImmediateVars);
        newStaticImmediateVars.UnionWith(element.Condition.Variables);
        Dispatch(element.Behaviour, callNode, callType & ~CallTypes.TailRecursive, coImmediate, immediateVars, newStaticImmediateVars);
      }

      private void Visit(SyncVectorParallel element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        // Every component of a sync vector is non-tail.
        foreach (Construct behaviour in element.Behaviours)
          Dispatch(behaviour, callNode, callType & ~CallTypes.TailRecursive, coImmediate, immediateVars, staticImmediateVars);
      }

      private void Visit(TryCatch element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        // Catch blocks follow Sequence's rule for Next: they are immediate and unguarded only when
        // the protected body is just termination. They are walked before the body and keep
        // TailRecursive; the body loses it.
        bool immediateness = element.Behaviour.Equals(TerminatedProcess.Termination);
        CallTypes newCallType = immediateness ? callType : callType | CallTypes.Guarded;
        ICollection<ProcessCall> newCoImmediate = immediateness ? coImmediate : null;
        HashSet<VariableSymbol> newImmediateVars = immediateness ? immediateVars : null;
        foreach (var c in element.CatchBlocks)
          Dispatch(c, callNode, newCallType, newCoImmediate, newImmediateVars, staticImmediateVars);
        Dispatch(element.Behaviour, callNode, callType & ~CallTypes.TailRecursive, coImmediate, immediateVars, staticImmediateVars);
      }

      private void Visit(Urgent element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        var newImmediateVars = new HashSet<VariableSymbol>();
        if (immediateVars != null)
          newImmediateVars.UnionWith(immediateVars);
        newImmediateVars.UnionWith(element.Condition.Variables);
        Dispatch(element.Behaviour, callNode, callType, coImmediate, newImmediateVars, staticImmediateVars);
      }

      private void Visit(With element, CallGraphNode callNode, CallTypes callType, ICollection<ProcessCall> coImmediate, HashSet<VariableSymbol> immediateVars, HashSet<VariableSymbol> staticImmediateVars)
      {
        var newImmediateVars = new HashSet<VariableSymbol>();
        if (immediateVars != null)
          newImmediateVars.UnionWith(immediateVars);
        newImmediateVars.UnionWith(element.Condition.Variables);
        Dispatch(element.Behaviour, callNode, callType, coImmediate, newImmediateVars, staticImmediateVars);
      }
    }
  }

  // Call graph node of a Pelrifen process.
  public sealed class CallGraphNode : Graphs.INode<CallGraphNode, CallGraphEdge, CallGraphEdge>
  {
    // Pelrifen process.
    private readonly ProcessSymbol process;

    // Call edges from process.
    private List<CallGraphEdge> edges = new List<CallGraphEdge>();

    // Constructs a call graph node.
    public CallGraphNode(ProcessSymbol process)
    {
      if (process == null)
        throw new ArgumentNullException(nameof(process));
      this.process = process;
    }

    // Add edge to call graph node.
    public void AddEdge(CallGraphEdge edge)
    {
      // Edges are appended in visit order with no merging, so two calls to the same process give
      // two edges.
      edges.Add(edge);
    }

    // Pelrifen process.
    public ProcessSymbol Process => process;

    // Call edges from process.
    public IEnumerable<CallGraphEdge> Edges => edges;
  }

  // Call graph edge from one Pelrifen process to another Pelrifen process.
  public sealed class CallGraphEdge : Graphs.IEdge<CallGraphNode, CallGraphEdge, CallGraphEdge>, Graphs.ITarget<CallGraphNode, CallGraphEdge, CallGraphEdge>
  {
    // Constructs a call graph edge.
    public CallGraphEdge(CallGraphNode sourceNode, CallGraphNode targetNode, CallTypes callType, VariableSymbol[] immediateVariables, VariableSymbol[] changedVariables, ILocation location)
    {
      if (sourceNode == null)
        throw new ArgumentNullException(nameof(sourceNode));
      if (targetNode == null)
        throw new ArgumentNullException(nameof(targetNode));      
      if (immediateVariables == null)
        throw new ArgumentNullException(nameof(immediateVariables));
      if (location == null)
        throw new ArgumentNullException(nameof(location));

      this.SourceNode = sourceNode;
      this.TargetNode = targetNode;
      this.CallType = callType;
      this.ImmediateVariables = immediateVariables;
      this.ChangedVariables = changedVariables;
      this.Location = location;
    }

    // Call graph edge source node.
    public CallGraphNode SourceNode { get; }

    // Call graph edge target node.
    public CallGraphNode TargetNode { get; }

    // Edge call type.
    public CallTypes CallType { get; }

    // Edge call immediate variables.
    public VariableSymbol[] ImmediateVariables { get; }

    // Edge call changed variables.
    public VariableSymbol[] ChangedVariables { get; }

    // Location of the call.
    public ILocation Location { get; }

    IEnumerable<CallGraphEdge> Graphs.IEdge<CallGraphNode, CallGraphEdge, CallGraphEdge>.Targets
    {
      get
      {
        // An edge is its own single target, so graph algorithms reach TargetNode through it.
        yield return this;
      }
    }
  }
}
