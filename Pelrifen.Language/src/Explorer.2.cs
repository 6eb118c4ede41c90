/*
 * Builds a location-and-edge automaton from a tree of Construct terms by worklist exploration.
 * GetLocation gives each Construct key, compared by the cache dictionary's equality, one named
 * Location, and ExpandLocation sends it through Dispatch to a type-specific Visit. Most Visit
 * methods first expand the child construct, then copy and rewrite the child's outgoing edges
 * (label, rate, guard, destinations) before finalizing the parent location with a time-progress
 * condition, transient values and those edges. A destination that has not terminated is usually
 * redirected to a new construct of the same kind wrapped around the child's target, and the agenda
 * explores those residual terms later. A deadline expression is stored in the shared weak table
 * for every edge built here. Errors go through a handler that also records whether any error
 * occurred, and the public Explore returns null in that case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Pelrifen.Modularity;
using Pelrifen.Diagnostics;
using Pelrifen.Expressions;
using System.Globalization;
using Pelrifen.Language.AbstractSyntaxTree;
using Pelrifen.Automaton;

namespace Pelrifen.Language
{
	public sealed class Explorer
	{
		/// <summary>
		/// Holds the hooks invoked during exploration; ProcessCalled runs once per visit of a
		/// ProcessCall, with the called process.
		/// </summary>
		public sealed class Callbacks
		{
			public Action<ProcessSymbol> ProcessCalled { get; private set; }

			public Callbacks(Action<ProcessSymbol> processCalled)
			{
				// A null hook becomes a no-op, so Visit(ProcessCall) can call it without checking.
				ProcessCalled = processCalled ?? (_ => { });
			}
		}

		/// <summary>
		/// Assignment index given to assignments of a sending (non-Sync, non-Receive) action in
		/// Visit(ProbabilisticAlternative).
		/// </summary>
		internal const int SendAssignmentsIndex = -1;
		/// <summary>
		/// Assignment index given to assignments of a receiving action in
		/// Visit(ProbabilisticAlternative).
		/// </summary>
		internal const int ReceiveAssignmentsIndex = 1;

		/// <summary>
		/// FIFO of locations waiting to be expanded; a location may be queued several times, and
		/// ExpandLocation ignores repeats through the cache flag.
		/// </summary>
		private readonly Queue<Location> agenda = new Queue<Location>();
		/// <summary>
		/// Maps each construct to its location and to a flag that turns true once Dispatch has
		/// finalized that location; the entry count also numbers new location names.
		/// </summary>
		private readonly Dictionary<Construct, Pair<Location, bool>> cache = new Dictionary<Construct, Pair<Location, bool>>();
		private readonly Callbacks callbacks;

		private readonly ModelType modelType;
		/// <summary>
		/// Receives one deadline per edge created here; ConditionalWeakTable.Add throws for a key
		/// already present, so every entry uses a freshly built Edge.
		/// </summary>
		private readonly ConditionalWeakTable<Edge, Expression> deadlines;
		private readonly ComponentErrorHandler errorHandler;
		/// <summary>
		/// Forward map from a language label to its per-role edge labels; GetEdgeLabel indexes it
		/// by SyncRole and the parallel visitors read its Labels.
		/// </summary>
		private readonly Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabelMapping> edgeLabels;
		/// <summary>
		/// Reverse map from an edge label to its language label and role; a null edge label stands
		/// for the silent action and is checked before any lookup.
		/// </summary>
		private readonly Dictionary<EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels;
		/// <summary>
		/// Index used for assignments derived from "with" conditions in GetTransientValues.
		/// </summary>
		private readonly int withAssignmentsIndex;
		/// <summary>
		/// Index passed to GetAssignments when a construct becomes the target of a destination
		/// (loop restart, sequence continuation, catch block, probabilistic branch).
		/// </summary>
		private readonly int targetAssignmentsIndex;

		private Explorer(
			Callbacks callbacks,
			ModelType modelType,
			Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabelMapping> edgeLabels,
			Dictionary<EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels,
			ConditionalWeakTable<Edge, Expression> deadlines,
			int minAssignmentIndex,
			int maxAssignmentIndex,
			ComponentErrorHandler errorHandler)
		{
			if(errorHandler == null)
				throw new ArgumentNullException("errorHandler");
			if(edgeLabels == null)
				throw new ArgumentNullException("edgeLabels");
			if(reverseEdgeLabels == null)
				throw new ArgumentNullException("reverseEdgeLabels");
			if(deadlines == null)
				throw new ArgumentNullException("deadlines");
			if(callbacks == null)
				throw new ArgumentNullException("callbacks");

			this.callbacks = callbacks;

			this.modelType = modelType;
			this.edgeLabels = edgeLabels;
			this.reverseEdgeLabels = reverseEdgeLabels;
			this.deadlines = deadlines;
			this.errorHandler = errorHandler;
			// The two derived indices lie just outside the given range: with min 0 and max 3,
			// "with" assignments use -1 and target assignments use 4.
			withAssignmentsIndex = minAssignmentIndex - 1;
			targetAssignmentsIndex = maxAssignmentIndex + 1;
		}

		/// <summary>
		/// Entry point: explores the whole behaviour and returns its initial location, or null if
		/// any error-severity diagnostic was reported along the way.
		/// </summary>
		public static Location Explore(Construct behaviour, Callbacks callbacks, ModelType modelType, Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabelMapping> edgeLabels, Dictionary<EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels, ConditionalWeakTable<Edge, Expression> deadlines, int minAssignmentIndex, int maxAssignmentIndex, ComponentErrorHandler errors)
		{
			if(behaviour == null)
				throw new ArgumentNullException("behaviour");
			if(callbacks == null)
				throw new ArgumentNullException("callbacks");
			if(errors == null)
				throw new ArgumentNullException("errors");

			var hasError = false;
			// Wraps the caller's handler so that every Error-severity report also sets hasError,
			// while still forwarding each diagnostic unchanged.
			var explorer = new Explorer(callbacks, modelType, edgeLabels, reverseEdgeLabels, deadlines, minAssignmentIndex, maxAssignmentIndex, (string identifier, string message, Severity severity, ILocation location) =>
			{
				hasError |= severity == Severity.Error;
				errors(identifier, message, severity, location);
			});
			// Registers a terminated-process location before anything else, so it is created while
			// the cache is empty and receives the name "loc_0"; it is expanded only once some
			// destination reaches it.
			explorer.GetLocation(new TerminatedProcess(behaviour.Location));
			var initialLocation = explorer.Explore(behaviour);
			// An error anywhere voids the result, even when exploration itself completed and
			// produced a location.
			return hasError ? null : initialLocation;
		}

		/// <summary>
		/// Seeds the agenda with the behaviour's location and expands locations breadth-first until
		/// the queue is empty; an ErrorException from any Visit aborts the whole run.
		/// </summary>
		private Location Explore(Construct behaviour)
		{
			var initialLocation = GetLocation(behaviour);
			agenda.Enqueue(initialLocation);
			try
			{
				while(agenda.Count != 0)
				{
					var loc = agenda.Dequeue();
					ExpandLocation(Lookup(loc));
				}
			}
			catch(ErrorException e)
			{
				// Raising the error through the wrapped handler also sets hasError in the static
				// Explore.
				e.RaiseComponentError(errorHandler);
				return null;
			}

			return initialLocation;
		}

		/// <summary>
		/// Returns the cached location for a construct, or creates one named "loc_" plus the number
		/// of cache entries at that moment and stores it as not yet expanded; the construct itself
		/// becomes the location's label, which Lookup casts back.
		/// </summary>
		private Location GetLocation(Construct element)
		{
			if(cache.ContainsKey(element))
				return cache[element].Item1;
			var loc = new Location("loc_" + cache.Count.ToString(CultureInfo.InvariantCulture), element, element.Location, null);
			cache.Add(element, Pair.Create(loc, false));
			// For constructs not at the termination's source position, the location's source
			// position is replaced by, or aggregated with, the construct's position.
			if(element.Location != TerminatedProcess.Termination.Location)
			{
				if(loc.SourceLocation == TerminatedProcess.Termination.Location)
				{
					loc.SourceLocation = element.Location;
				}
				else if(!loc.SourceLocation.Equals(element.Location))
				{
					loc.SourceLocation = new AggregateLocation(loc.SourceLocation, element.Location);
				}
			}
			return loc;
		}

		/// <summary>
		/// The silent label maps to a null edge label; any other label is looked up by role, and a
		/// label without an entry makes the dictionary lookup throw.
		/// </summary>
		private EdgeLabel GetEdgeLabel(PelrifenEdgeLabel pelrifenEdgeLabel, SyncRole syncRole)
		{
			return pelrifenEdgeLabel == PelrifenEdgeLabel.Silent ? null : edgeLabels[pelrifenEdgeLabel][syncRole];
		}

		/// <summary>
		/// Recovers the construct from a location; this holds for every location made by
		/// GetLocation, which stores the construct as the label.
		/// </summary>
		private Construct Lookup(Location loc)
		{
			return (Construct)loc.Label;
		}

		/// <summary>
		/// Expands a construct at most once: Dispatch finalizes its location, the flag is set only
		/// after Dispatch returns, and every destination target is queued. Visit methods call this
		/// on children, so children are expanded depth-first inside the parent's Dispatch and their
		/// edges are ready to be copied.
		/// </summary>
		private Location ExpandLocation(Construct element)
		{
			var state = GetLocation(element);
			if(!cache[element].Item2)
			{
				Dispatch(element);
				cache[element] = Pair.Create(state, true);
				// Queues the targets of the finalized edges; targets already expanded are skipped
				// when dequeued.
				foreach(var edge in state.Edges)
				{
					foreach(var dest in edge.Destinations)
					{
						agenda.Enqueue(dest.TargetNode);
					}
				}
			}
			return state;
		}

		/// <summary>
		/// Merges two transient-value lists keyed by the assigned variable. A null second list
		/// yields a copy of the first; a left side that is not a VariableReference throws
		/// InvalidOperationException. Example: {x:=1} with {x:=1, y:=2} gives {x:=1, y:=2}, but
		/// {x:=1} with {x:=2} raises an ErrorException that Explore turns into a reported error.
		/// </summary>
		private Assignment[] CombineTransientValues(IEnumerable<Assignment> first, IEnumerable<Assignment> second)
		{
			if(second == null)
				return first.ToArray();

			var firstDictionary = new Dictionary<VariableReference, Assignment>();
			foreach(var assignment in first)
			{
				var varRef = assignment.Left as VariableReference;
				if(varRef == null)
					throw new InvalidOperationException();
				firstDictionary.Add(varRef, assignment);
			}
			foreach(var assignment in second)
			{
				var varRef = assignment.Left as VariableReference;
				if(varRef == null)
					throw new InvalidOperationException();
				if(firstDictionary.ContainsKey(varRef))
				{
					// An identical assignment to the same variable is merged silently; only a
					// differing one counts as a conflict.
					if(!firstDictionary[varRef].Equals(assignment))
					{
						throw new ErrorException(string.Empty, "Potentially inconsistent transient value assignments.", AggregateLocation.Create(firstDictionary[varRef].Location, assignment.Location));
					}
				}
				else
				{
					firstDictionary.Add(varRef, assignment);
				}
			}
			return firstDictionary.Values.ToArray();
		}

		/// <summary>
		/// Routes a construct to its Visit by runtime type; the first matching case wins, and a
		/// type without a case throws NotSupportedException.
		/// </summary>
		private void Dispatch(Construct element)
		{
			switch(element)
			{
				case ActionCall actionCall: Visit(actionCall); break;
				case Alternative alternative: Visit(alternative); break;
				case AuxDo auxDo: Visit(auxDo); break;
				case Delay delay: Visit(delay); break;
				case ErrorProcess errorProcess: Visit(errorProcess); break;
				case Extend extend: Visit(extend); break;
				case Guard guard: Visit(guard); break;
				case Invariant invariant: Visit(invariant); break;
				case Loop loop: Visit(loop); break;
				case Parallel parallel: Visit(parallel); break;
				case ProbabilisticAlternative probabilisticAlternative: Visit(probabilisticAlternative); break;
				case ProcessCall processCall: Visit(processCall); break;
				case Rate rate: Visit(rate); break;
				case Relabeling relabeling: Visit(relabeling); break;
				case Restrict restrict: Visit(restrict); break;
				case Sequence sequence: Visit(sequence); break;
				case StaticInvariant staticInvariant: Visit(staticInvariant); break;
				case StaticWith staticWith: Visit(staticWith); break;
				case StopProcess stopProcess: Visit(stopProcess); break;
				case SyncVectorParallel syncVectorParallel: Visit(syncVectorParallel); break;
				case TerminatedProcess terminatedProcess: Visit(terminatedProcess); break;
				case Throw throwElement: Visit(throwElement); break;
				case TryCatch tryCatch: Visit(tryCatch); break;
				case Urgent urgent: Visit(urgent); break;
				case With with: Visit(with); break;
				default: throw new NotSupportedException();
			}
		}

		/// <summary>
		/// An action call is one edge labelled with the action in its role, guard true and deadline
		/// false, leading with probability 1 to the termination location; its time progress is true
		/// and it has no transient values.
		/// </summary>
		private void Visit(ActionCall element)
		{
			var state = GetLocation(element);
			var destinations = new Destination[]{
				new Destination(GetLocation(TerminatedProcess.Termination), new CommentedExpression(new NumericValue(1, element.Location), null, null), Assignments.None, element.Location, null)
			};
			// Rate 1 is attached only for CTMC and MA models; other model types get a null rate.
			var rate = modelType == ModelType.CTMC || modelType == ModelType.MA ? new CommentedExpression(new NumericValue(1, element.Location), null, null) : null;
			var transition = new Edge(GetEdgeLabel(element.Action, element.SyncRole), rate, new CommentedExpression(new BooleanValue(true, element.Location), null, null), destinations, element.Location, null);
			deadlines.Add(transition, new BooleanValue(false, element.Location));
			state.Finalize(new CommentedExpression(new BooleanValue(true, element.Location), null, null), Assignments.None, transition);
		}

		/// <summary>
		/// A choice offers the union of all alternatives' edges with their destinations unchanged,
		/// so after an edge is taken the process continues in that alternative. Time progress is
		/// the alternatives' conditions combined by ImplodeCNF, and the transient values are
		/// merged, raising an error on conflicting assignments.
		/// </summary>
		private void Visit(Alternative element)
		{
			var state = GetLocation(element);
			var timeProgressConditions = new List<Expression>(element.Alternatives.Length);
			IEnumerable<Assignment> transientValues = new Assignment[0];
			var transitions = new List<Edge>();
			foreach(var alternative in element.Alternatives)
			{
				var childState = ExpandLocation(alternative);
				timeProgressConditions.Add(childState.TimeProgress.Expression);
				transientValues = CombineTransientValues(transientValues, childState.TransientValues);
				foreach(var outgoingEdge in childState.Edges)
				{
					var newEdge = new Edge(outgoingEdge.Label, outgoingEdge.Rate, outgoingEdge.Guard, outgoingEdge.Destinations, outgoingEdge.SourceLocation, null);
					deadlines.Add(newEdge, deadlines.GetOrCreateValue(outgoingEdge));
					transitions.Add(newEdge);
				}
			}
			state.Finalize(new CommentedExpression(NormalForms.ImplodeCNF(timeProgressConditions, null), null, null), transientValues.ToArray(), transitions.ToArray());
		}

		/// <summary>
		/// A delay keeps the child's edges but adds the delay constraint to each guard and drops
		/// their rates. The constraint is the condition together with clock &gt;= delay, optimized;
		/// when it optimizes to false it is treated as trivial and deadlines are copied unchanged.
		/// Destinations are not wrapped, so the delay applies only to the first step.
		/// </summary>
		private void Visit(Delay element)
		{
			var state = GetLocation(element);
			var childState = ExpandLocation(element.Behaviour);
			// A constant delay compares the clock with the delay expression; otherwise it compares
			// the clock with the sample variable.
			var delayConstraint = (new BooleanAnd(element.Condition, new GreaterThanOrEqual(element.ClockVariable, element.IsConstantDelay ? element.Expression : element.SampleVariable, element.Location), element.Location)).Optimize();
			var isDelayConstraintTrivial = BooleanValue.False.Equals(delayConstraint);
			var transformedTransitions = Array.ConvertAll(childState.Edges, e =>
			{
				if(e.Rate != null)
					errorHandler(string.Empty, "Cannot combine rates and delays.", Severity.Error, element.Location);
				var conjunctCondition = new BooleanAnd(e.Guard.Expression, delayConstraint, element.Location);
				var transition = new Edge(e.Label, null, new CommentedExpression(conjunctCondition, null, null), e.Destinations, e.SourceLocation, null);
				// Example: a child edge with deadline false and constraint c gets the deadline
				// false ∨ c, so that edge becomes due as soon as the delay is satisfied.
				deadlines.Add(transition, isDelayConstraintTrivial || e.Rate != null ? deadlines.GetOrCreateValue(e) : new BooleanOr(deadlines.GetOrCreateValue(e), delayConstraint, element.Location));
				return transition;
			});
			state.Finalize(childState.TimeProgress, childState.TransientValues, transformedTransitions);
		}

		/// <summary>
		/// The error process is a self-loop labelled with the error action, probability 1 and guard
		/// true, so once reached it never leaves that location.
		/// </summary>
		private void Visit(ErrorProcess element)
		{
			var state = GetLocation(element);
			var destinations = new Destination[]{
				new Destination(state, new CommentedExpression(new NumericValue(1, element.Location), null, null), Assignments.None, element.Location, null)
			};
			var rate = modelType == ModelType.CTMC || modelType == ModelType.MA ? new CommentedExpression(new NumericValue(1, element.Location), null, null) : null;
			var transition = new Edge(GetEdgeLabel(ActionSymbol.ErrorAction, SyncRole.Sync), rate, new CommentedExpression(new BooleanValue(true, element.Location), null, null), destinations, element.Location, null);
			deadlines.Add(transition, new BooleanValue(false, element.Location));
			state.Finalize(new CommentedExpression(new BooleanValue(true, element.Location), null, null), Assignments.None, transition);
		}

		/// <summary>
		/// Keeps the child's edges and wraps each non-terminated destination in a new Extend with
		/// the same actions, so the extension carries over to every later step until the behaviour
		/// terminates.
		/// </summary>
		private void Visit(Extend element)
		{
			var extendState = GetLocation(element);
			var childState = ExpandLocation(element.Behaviour);
			var transitions = Array.ConvertAll(childState.Edges, e =>
			{
				var newDestinations = Array.ConvertAll(e.Destinations, d => d.TargetNode.IsSuccessfullyTerminated() ? d : new Destination(GetLocation(new Extend(element.Actions, Lookup(d.TargetNode), element.Location)), d.Probability, d.Assignments, d.SourceLocation, d.Comment));
				var newEdge = new Edge(e.Label, e.Rate, e.Guard, newDestinations, e.SourceLocation, null);
				deadlines.Add(newEdge, deadlines.GetOrCreateValue(e));
				return newEdge;
			});
			extendState.Finalize(childState.TimeProgress, childState.TransientValues, transitions);
		}

		/// <summary>
		/// Adds the guard condition to each edge of the child; a condition equal to the literal
		/// true leaves the guard as it is. Destinations are not wrapped, so the condition restricts
		/// only the first step.
		/// </summary>
		private void Visit(Guard element)
		{
			var state = GetLocation(element);
			var childState = ExpandLocation(element.Behaviour);
			var transitions = Array.ConvertAll(childState.Edges, e =>
			{
				var edge = new Edge(e.Label, e.Rate, element.Condition.Equals(BooleanValue.True) ? e.Guard : new CommentedExpression(new BooleanAnd(e.Guard.Expression, element.Condition, null), null, null), e.Destinations, e.SourceLocation, null);
				deadlines.Add(edge, deadlines.GetOrCreateValue(e));
				return edge;
			});
			state.Finalize(childState.TimeProgress, childState.TransientValues, transitions);
		}

		/// <summary>
		/// Adds the invariant condition to the child's time-progress condition for this location
		/// only; edges are copied unchanged and destinations are not wrapped, so later locations do
		/// not carry the invariant.
		/// </summary>
		private void Visit(Invariant element)
		{
			var state = GetLocation(element);
			var childState = ExpandLocation(element.Behaviour);
			var transitions = Array.ConvertAll(childState.Edges, e =>
			{
				var edge = new Edge(e.Label, e.Rate, e.Guard, e.Destinations, e.SourceLocation, null);
				deadlines.Add(edge, deadlines.GetOrCreateValue(e));
				return edge;
			});
			var timeProgress = new BooleanAnd(element.Condition, childState.TimeProgress.Expression, null);
			state.Finalize(new CommentedExpression(timeProgress, null, null), childState.TransientValues, transitions);
		}

		/// <summary>
		/// Like Invariant, but each non-terminated destination is wrapped in a new StaticInvariant,
		/// so the condition is added to the time progress of every location until termination.
		/// </summary>
		private void Visit(StaticInvariant element)
		{
			var state = GetLocation(element);
			var childState = ExpandLocation(element.Behaviour);
			var transitions = Array.ConvertAll(childState.Edges, e =>
			{
				var destinations = Array.ConvertAll(e.Destinations, d => d.TargetNode.IsSuccessfullyTerminated() ? d : new Destination(GetLocation(new StaticInvariant(element.Condition, Lookup(d.TargetNode), element.Location)), d.Probability, d.Assignments, d.SourceLocation, d.Comment));
				var edge = new Edge(e.Label, e.Rate, e.Guard, destinations, e.SourceLocation, null);
				deadlines.Add(edge, deadlines.GetOrCreateValue(e));
				return edge;
			});
			var timeProgress = new BooleanAnd(element.Condition, childState.TimeProgress.Expression, null);
			state.Finalize(new CommentedExpression(timeProgress, null, null), childState.TransientValues, transitions);
		}

		/// <summary>
		/// A loop location offers the edges of all its alternatives. An edge labelled break becomes
		/// a silent edge to termination; on other edges, a terminated destination goes back to the
		/// loop location and a non-terminated one enters an AuxDo tracking the running body. Time
		/// progress and transient values combine as in Alternative.
		/// </summary>
		private void Visit(Loop element)
		{
			var loopState = GetLocation(element);
			var timeProgressConditions = new List<Expression>(element.Alternatives.Length);
			IEnumerable<Assignment> transientValues = new Assignment[0];
			var transitions = new List<Edge>();
			foreach(var alternative in element.Alternatives)
			{
				var childState = ExpandLocation(alternative);
				timeProgressConditions.Add(childState.TimeProgress.Expression);
				transientValues = CombineTransientValues(transientValues, childState.TransientValues);
				foreach(var outgoingEdge in childState.Edges)
				{
					// Break edges are found by their language label; silent edges (null label) are
					// never breaks.
					if(outgoingEdge.Label != null && reverseEdgeLabels[outgoingEdge.Label].Item1 == ActionSymbol.BreakAction)
					{
						// Only the break edge's first destination is kept: its assignments,
						// position and comment move to a single probability-1 destination at the
						// termination location.
						Destination[] targetDestinations = { new Destination(GetLocation(TerminatedProcess.Termination), new CommentedExpression(new NumericValue(1, element.Location), null, null), outgoingEdge.Destinations[0].Assignments, outgoingEdge.Destinations[0].SourceLocation, outgoingEdge.Destinations[0].Comment) };
						var newEdge = new Edge(GetEdgeLabel(PelrifenEdgeLabel.Silent, SyncRole.Sync), outgoingEdge.Rate, outgoingEdge.Guard, targetDestinations, outgoingEdge.SourceLocation, null);
						deadlines.Add(newEdge, deadlines.GetOrCreateValue(outgoingEdge));
						transitions.Add(newEdge);
					}
					else
					{
						var destinations = Array.ConvertAll(outgoingEdge.Destinations, d =>
										   {
											   if(d.TargetNode.IsSuccessfullyTerminated())
											   {
												   // The body finished one iteration, so control
												   // returns to the loop location with the loop's
												   // target-index assignments appended after the body's
												   // own.
												   return new Destination(loopState, d.Probability, d.Assignments.Concat(element.GetAssignments(targetAssignmentsIndex).ToList()), d.SourceLocation, d.Comment);
											   }
											   else
											   {
												   // A body still running is wrapped in AuxDo with a
												   // reference to this loop, so its eventual
												   // termination can restart the loop.
												   var auxDo = new AuxDo(Lookup(d.TargetNode), element, element.Location);
												   return new Destination(GetLocation(auxDo), d.Probability, d.Assignments, d.SourceLocation, d.Comment);
											   }
										   });
						var newEdge = new Edge(outgoingEdge.Label, outgoingEdge.Rate, outgoingEdge.Guard, destinations, outgoingEdge.SourceLocation, null);
						deadlines.Add(newEdge, deadlines.GetOrCreateValue(outgoingEdge));
						transitions.Add(newEdge);
					}
				}
			}
			loopState.Finalize(new CommentedExpression(NormalForms.ImplodeCNF(timeProgressConditions, null), null, null), transientValues.ToArray(), transitions.ToArray());
		}

		/// <summary>
		/// Continues a loop body that is part-way through: break edges leave the loop silently,
		/// terminated destinations return to the owning loop's location with its target
		/// assignments, and other destinations stay wrapped in AuxDo for the same loop.
		/// </summary>
		private void Visit(AuxDo element)
		{
			var state = GetLocation(element);
			var childState = ExpandLocation(element.Behaviour);
			var incomingEdges = Array.ConvertAll(childState.Edges, e =>
			{
				if(e.Label != null && reverseEdgeLabels[e.Label].Item1 == ActionSymbol.BreakAction)
				{
					var destinations = new Destination[]{
						new Destination(GetLocation(TerminatedProcess.Termination), new CommentedExpression(new NumericValue(1, element.Location), null, null), e.Destinations[0].Assignments, e.Destinations[0].SourceLocation, e.Destinations[0].Comment)
					};
					var transition = new Edge(GetEdgeLabel(PelrifenEdgeLabel.Silent, SyncRole.Sync), e.Rate, e.Guard, destinations, e.SourceLocation, null);
					deadlines.Add(transition, deadlines.GetOrCreateValue(e));
					return transition;
				}
				else
				{
					var destinations = Array.ConvertAll(e.Destinations, d =>
										   {
											   if(d.TargetNode.IsSuccessfullyTerminated())
											   {
												   var loop = element.LoopBehaviour;
												   return new Destination(GetLocation(loop), d.Probability, d.Assignments.Concat(loop.GetAssignments(targetAssignmentsIndex).ToList()), d.SourceLocation, d.Comment);
											   }
											   else
											   {
												   var auxDo = new AuxDo(Lookup(d.TargetNode), element.LoopBehaviour, element.Location);
												   return new Destination(GetLocation(auxDo), d.Probability, d.Assignments, d.SourceLocation, d.Comment);
											   }
										   });
					var transition = new Edge(e.Label, e.Rate, e.Guard, destinations, e.SourceLocation, null);
					deadlines.Add(transition, deadlines.GetOrCreateValue(e));
					return transition;
				}
			});
			state.Finalize(childState.TimeProgress, childState.TransientValues, incomingEdges);
		}

		/// <summary>
		/// Composes two behaviours in parallel. Both children are expanded, sync vectors are built
		/// from each side's alphabet and the synchronization alphabet, and
		/// ParallelComposition.ExploreParallel creates the product edges of this location. The
		/// first callback maps a combination of child locations to a location; the second records
		/// each new edge's deadline.
		/// </summary>
		private void Visit(Parallel element)
		{
			var elementLoc = GetLocation(element);
			var b1Loc = ExpandLocation(element.FirstBehaviour);
			var b2Loc = ExpandLocation(element.SecondBehaviour);

			// The first item of each result feeds GetParallelSyncVectors; the second is handed to
			// ExploreParallel per component.
			var sv1 = ParallelHelpers.GetSyncVectorsAndInputEnabledLabels(element.FirstBehaviour.Alphabet.SelectMany(mel => edgeLabels[mel].Labels), reverseEdgeLabels, element.FirstBehaviour.Location);
			var sv2 = ParallelHelpers.GetSyncVectorsAndInputEnabledLabels(element.SecondBehaviour.Alphabet.SelectMany(mel => edgeLabels[mel].Labels), reverseEdgeLabels, element.SecondBehaviour.Location);
			var syncVectors = ParallelHelpers.GetParallelSyncVectors(1, sv1.Item1, 1, sv2.Item1, element.SynchronizationAlphabet, edgeLabels, reverseEdgeLabels, element.Location);

			ParallelComposition.ExploreParallel(elementLoc, new Location[] { b1Loc, b2Loc }, syncVectors, new EdgeLabel[][]{ sv1.Item2, sv2.Item2 }, locComb =>
			{
				// The pair of initial child locations stands for this Parallel itself; two
				// terminated children map to the termination location; any other pair becomes a
				// new Parallel over the two residual constructs.
				if(locComb[0] != b1Loc || locComb[1] != b2Loc)
				{
					if(locComb[0].IsSuccessfullyTerminated() && locComb[1].IsSuccessfullyTerminated())
						return GetLocation(TerminatedProcess.Termination);
					else
						return GetLocation(new Parallel(Lookup(locComb[0]), Lookup(locComb[1]), element.SynchronizationAlphabet, element.Location));
				}
				else
					return elementLoc;
			}, (synchronisingEdges, newEdge) => deadlines.Add(newEdge, CombineDeadlines(synchronisingEdges, deadlines, reverseEdgeLabels) ?? new BooleanValue(false, newEdge.SourceLocation)), false);
		}

		/// <summary>
		/// Same scheme as Parallel for any number of components with explicit sync vectors; no
		/// per-component label arrays are passed. The initial combination maps back to this
		/// location, all-terminated maps to termination, and anything else becomes a new
		/// SyncVectorParallel over the residual constructs.
		/// </summary>
		private void Visit(SyncVectorParallel element)
		{
			var elementLoc = GetLocation(element);
			var elementBehaviourStates = element.Behaviours.SelectArray(ExpandLocation);
			var syncVectors = ParallelHelpers.TransformSyncVectors(element.SyncVectors, edgeLabels);

			ParallelComposition.ExploreParallel(elementLoc, elementBehaviourStates, syncVectors, new EdgeLabel[0][], locComb =>
			{
				if(locComb.SequenceEqual(elementBehaviourStates))
					return elementLoc;
				else
					if(locComb.All(ExplorerExtensions.IsSuccessfullyTerminated))
					return GetLocation(TerminatedProcess.Termination);
				else
					return GetLocation(new SyncVectorParallel(locComb.SelectArray(lc => Lookup(lc)), element.SyncVectors, element.Location));
			}, (synchronisingEdges, newEdge) => deadlines.Add(newEdge, CombineDeadlines(synchronisingEdges, deadlines, reverseEdgeLabels) ?? new BooleanValue(false, newEdge.SourceLocation)), false);
		}

		/// <summary>
		/// Computes the deadline of a synchronized edge from the edges that produced it. No edges
		/// gives null, which callers replace with false, and one edge gives its own deadline. For
		/// several edges all must share a sync mode other than None (violations are reported but
		/// the result is still built); PelrifenPatient deadlines are combined with ImplodeCNF and
		/// others with ImplodeDNF.
		/// </summary>
		private Expression CombineDeadlines(Edge[] edges, ConditionalWeakTable<Edge, Expression> deadlines, Dictionary<EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels)
		{
			if(edges.Length == 0)
				return null;
			else if(edges.Length == 1)
				return deadlines.GetOrCreateValue(edges[0]);
			else
			{
				// The first edge's sync mode is the reference against which every other edge is
				// checked.
				var syncMode = reverseEdgeLabels[edges[0].Label].Item1.SyncMode;
				if(syncMode == SyncMode.None)
					errorHandler(string.Empty, "Invalid synchronisation.", Severity.Error, edges[0].SourceLocation);
				for(var i = 1; i < edges.Length; i++)
				{
					if(reverseEdgeLabels[edges[i].Label].Item1.SyncMode != syncMode)
						errorHandler(string.Empty, "Only actions of the same type may synchronise.", Severity.Error, edges[i].SourceLocation);
				}

				var clauses = edges.Select(e => deadlines.GetOrCreateValue(e));
				if(syncMode == SyncMode.PelrifenPatient)
					return NormalForms.ImplodeCNF(clauses, null);
				else
					return NormalForms.ImplodeDNF(clauses, null);
			}
		}

		/// <summary>
		/// A probabilistic choice becomes a single edge: the label, rate, guard and deadline come
		/// from the first edge of the expanded action construct, and each weighted alternative
		/// becomes a destination. Alternatives are only given locations here; they are explored
		/// when the agenda reaches them. Time progress is true and no transient values are set.
		/// </summary>
		private void Visit(ProbabilisticAlternative element)
		{
			var state = GetLocation(element);
			var action = ExpandLocation(element.Action).Edges[0];
			// Builds the weight total as an expression 0 + w1 + w2 + ...; with weights 1 and 3,
			// the branches get the probabilities 1/(0+1+3) and 3/(0+1+3).
			Expression weightSum = new NumericValue(0, element.Location);
			foreach(var weightedAlternative in element.WeightedAlternatives)
			{
				var conds = weightSum;
				weightSum = new Addition(conds, weightedAlternative.Weight, element.Location);
			}

			var destinations = new List<Destination>(element.WeightedAlternatives.Length);
			foreach(var weightedAlternative in element.WeightedAlternatives)
			{
				var childState = GetLocation(weightedAlternative.Behaviour);
				var probability = new Division(weightedAlternative.Weight, weightSum, element.Location);
				// Assignments of a Sync action keep their index. For a send or receive they are
				// re-indexed to SendAssignmentsIndex or ReceiveAssignmentsIndex; a non-zero
				// original index is reported for Binary or Broadcast actions, and any other sync
				// mode throws InvalidOperationException.
				var assignments = Array.ConvertAll(weightedAlternative.Assignments, assgn =>
				{
					if(element.Action.SyncRole == SyncRole.Sync)
						return assgn;
					if(assgn.Index != 0)
					{
						string sender;
						if(element.Action.Action.SyncMode == SyncMode.Binary)
							sender = "binary";
						else if(element.Action.Action.SyncMode == SyncMode.Broadcast)
							sender = "broadcast";
						else
							throw new InvalidOperationException();
						errorHandler(string.Empty, "Indexed assignments cannot be used with " + sender + " actions.", Severity.Error, assgn.Location);
					}
					return new Assignment(assgn.Left, assgn.Right, element.Action.SyncRole == SyncRole.Receive ? ReceiveAssignmentsIndex : SendAssignmentsIndex, assgn.Location, assgn.Comment);
				});
				bool changed = false;
				// A branch that matches an earlier destination's target and the same assignments
				// in any order is merged into it by adding the probabilities, so duplicates do not
				// become separate destinations.
				for(var i = 0; i < destinations.Count; i++)
				{
					if(destinations[i].TargetNode.Equals(childState) && destinations[i].Assignments.UnsequencedEquals(assignments))
					{
						destinations[i] = new Destination(childState, new CommentedExpression(new Addition(probability, destinations[i].Probability.Expression, element.Location), null, null), assignments, destinations[i].SourceLocation.Merge(weightedAlternative.Location), null);
						changed = true;
						break;
					}
				}
				if(!changed)
				{
					// A new destination carries the branch's re-indexed assignments followed by
					// the target-index assignments of the branch's behaviour.
					var transientValues = weightedAlternative.Behaviour.GetAssignments(targetAssignmentsIndex).ToList();
					destinations.Add(new Destination(childState, new CommentedExpression(probability, null, null), assignments.Concat(transientValues), weightedAlternative.Location, null));
				}
			}

			var transition = new Edge(action.Label, action.Rate, action.Guard, destinations.ToArray(), action.SourceLocation, null);
			deadlines.Add(transition, deadlines.GetOrCreateValue(action));
			state.Finalize(new CommentedExpression(new BooleanValue(true, element.Location), null, null), Assignments.None, transition);
		}

		/// <summary>
		/// A process call notifies the callback, expands the called process's behaviour and copies
		/// its edges. Edges whose label is one of the process's Actions or Exceptions are
		/// relabelled silent; non-terminated destinations are wrapped in a Relabeling built from
		/// those two arrays, unless both arrays are empty.
		/// </summary>
		private void Visit(ProcessCall element)
		{
			var state = GetLocation(element);

			var process = element.Process;

			callbacks.ProcessCalled(process);

			var behaviourState = ExpandLocation(process.Behaviour);
			var transitions = new Edge[behaviourState.Edges.Length];
			for(var i = 0; i < behaviourState.Edges.Length; i++)
			{
				var outgoingEdge = behaviourState.Edges[i];
				var destinations = new Destination[outgoingEdge.Destinations.Length];
				for(var j = 0; j < outgoingEdge.Destinations.Length; j++)
				{
					var d = outgoingEdge.Destinations[j];
					// The check reads as (no actions and no exceptions) or terminated; in either
					// case the destination is kept as it is.
					if(process.Actions.Length == 0 && process.Exceptions.Length == 0 || d.TargetNode.IsSuccessfullyTerminated())
					{
						destinations[j] = d;
					}
					else
					{
						// The Relabeling's array lists the process's Actions first, then its
						// Exceptions.
						var mapping = new List<PelrifenEdgeLabel>(process.Actions.Length + process.Exceptions.Length);
						mapping.AddRange(process.Actions);
						mapping.AddRange(process.Exceptions);
						destinations[j] = new Destination(GetLocation(new Relabeling(mapping.ToArray(), Lookup(d.TargetNode), element.Location)), d.Probability, d.Assignments, d.SourceLocation, d.Comment);
					}
				}

				// A null edge label means silent, so it is turned into the Silent label before the
				// membership checks.
				var pelrifenEdgeLabel = outgoingEdge.Label == null ? PelrifenEdgeLabel.Silent : reverseEdgeLabels[outgoingEdge.Label].Item1;
				var exceptionSymbol = pelrifenEdgeLabel as ExceptionSymbol;
				if(process.Actions.Contains(pelrifenEdgeLabel) || (exceptionSymbol != null && process.Exceptions.Contains(exceptionSymbol)))
				{
					transitions[i] = new Edge(GetEdgeLabel(PelrifenEdgeLabel.Silent, SyncRole.Sync), outgoingEdge.Rate, outgoingEdge.Guard, destinations, outgoingEdge.SourceLocation, null);
				}
				else
				{
					transitions[i] = new Edge(outgoingEdge.Label, outgoingEdge.Rate, outgoingEdge.Guard, destinations, outgoingEdge.SourceLocation, null);
				}
				deadlines.Add(transitions[i], deadlines.GetOrCreateValue(outgoingEdge));
			}

			state.Finalize(behaviourState.TimeProgress, behaviourState.TransientValues, transitions);
		}

		/// <summary>
		/// Replaces the rate of each child edge with this construct's rate expression. A child rate
		/// other than the literal one counts as a nested rate and is reported; a rate of 1, as
		/// ActionCall attaches in CTMC and MA models, is overwritten without error. Destinations
		/// are not wrapped.
		/// </summary>
		private void Visit(Rate element)
		{
			var stateState = GetLocation(element);
			var childState = ExpandLocation(element.Behaviour);
			var transitions = Array.ConvertAll(childState.Edges, e =>
			{
				if(e.Rate != null && !NumericValue.One.Equals(e.Rate.Expression))
					errorHandler(string.Empty, "The \"rate\" construct cannot be nested.", Severity.Error, element.Location);

				var transition = new Edge(e.Label, new CommentedExpression(element.RateExpression, null, null), e.Guard, e.Destinations, e.SourceLocation, null);
				deadlines.Add(transition, deadlines.GetOrCreateValue(e));
				return transition;
			});
			stateState.Finalize(childState.TimeProgress, childState.TransientValues, transitions);
		}

		/// <summary>
		/// Composes two label maps, applying first then second. Example: first {a→b} and second
		/// {b→c, d→e} give {a→c, b→c, d→e}: a's image b is remapped by second, and second's keys
		/// missing from first are added as they are.
		/// </summary>
		private IDictionary<PelrifenEdgeLabel, PelrifenEdgeLabel> MergeMaps(IDictionary<PelrifenEdgeLabel, PelrifenEdgeLabel> first, IDictionary<PelrifenEdgeLabel, PelrifenEdgeLabel> second)
		{
			// The keys are copied into a set for the membership test in the second loop.
			var firstKeys = new HashSet<PelrifenEdgeLabel>();
			firstKeys.UnionWith(first.Keys);
			var result = new Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabel>();
			foreach(var key in firstKeys)
			{
				if(second.ContainsKey(first[key]))
					result.Add(key, second[first[key]]);
				else
					result.Add(key, first[key]);
			}

			foreach(var key in second.Keys)
			{
				if(!firstKeys.Contains(key))
					result.Add(key, second[key]);
			}
			return result;
		}

		/// <summary>
		/// Applies a label map to the child's edges, keeping each edge's role. Directly nested
		/// relabelings are collapsed into one merged map, inner map first. Destinations that have
		/// not terminated are wrapped in a Relabeling, and a target that is itself a Relabeling is
		/// merged into a single one rather than nested.
		/// </summary>
		private void Visit(Relabeling element)
		{
			var element_state = GetLocation(element);
			var map = element.GetMap();
			Location childState;
			if(element.Behaviour is Relabeling)
			{
				childState = ExpandLocation(((Relabeling)element.Behaviour).Behaviour);
				map = MergeMaps(((Relabeling)element.Behaviour).GetMap(), map);
			}
			else
				childState = ExpandLocation(element.Behaviour);

			var transitions = new Edge[childState.Edges.Length];
			for(var i = 0; i < childState.Edges.Length; i++)
			{
				var transition = childState.Edges[i];
				// A silent edge is treated as Silent in the Sync role, so the map can rename
				// silent edges when it has a key for Silent.
				var pelrifenEdgeLabel = transition.Label == null ? new Pair<PelrifenEdgeLabel, SyncRole>(PelrifenEdgeLabel.Silent, SyncRole.Sync) : reverseEdgeLabels[transition.Label];
				var newPelrifenEdgeLabel = map.ContainsKey(pelrifenEdgeLabel.Item1) ? map[pelrifenEdgeLabel.Item1] : pelrifenEdgeLabel.Item1;

				var destinations = new Destination[transition.Destinations.Length];
				for(var j = 0; j < transition.Destinations.Length; j++)
				{
					var dest = transition.Destinations[j];
					// The target's construct is looked up before the termination check; it is used
					// only in the non-terminated branches.
					var childBehaviour = Lookup(dest.TargetNode);
					if(dest.TargetNode.IsSuccessfullyTerminated())
						destinations[j] = dest;
					else if(childBehaviour is Relabeling)
					{
						var subRelabeling = ((Relabeling)childBehaviour);
						var newMap = MergeMaps(subRelabeling.GetMap(), map);
						destinations[j] = new Destination(GetLocation(new Relabeling(newMap, subRelabeling.Behaviour, element.Location)), dest.Probability, dest.Assignments, dest.SourceLocation, dest.Comment);
					}
					else
						destinations[j] = new Destination(GetLocation(new Relabeling(map, childBehaviour, element.Location)), dest.Probability, dest.Assignments, dest.SourceLocation, dest.Comment);
				}
				// If the map sends a label to Silent, GetEdgeLabel returns null and the edge
				// becomes silent.
				var transformedTransition = new Edge(GetEdgeLabel(newPelrifenEdgeLabel, pelrifenEdgeLabel.Item2), transition.Rate, transition.Guard, destinations, transition.SourceLocation, null);
				deadlines.Add(transformedTransition, deadlines.GetOrCreateValue(transition));
				transitions[i] = transformedTransition;
			}
			element_state.Finalize(childState.TimeProgress, childState.TransientValues, transitions);
		}

		/// <summary>
		/// Removes child edges whose label and role pair is restricted; silent edges are always
		/// kept. Kept edges have their non-terminated destinations wrapped in a new Restrict with
		/// the same labels and roles, so the restriction applies until termination.
		/// </summary>
		private void Visit(Restrict element)
		{
			var state = GetLocation(element);
			var childState = ExpandLocation(element.Behaviour);
			// Labels and Roles are paired by position, so Roles needs at least as many entries as
			// Labels.
			var restrictedActions = new HashSet<Pair<PelrifenEdgeLabel, SyncRole>>(element.Labels.Select((l, i) => Pair.Create(l, element.Roles[i])));
			var transitions = childState.Edges.Where(e => e.Label == null || !restrictedActions.Contains(reverseEdgeLabels[e.Label])).Select(e =>
			{
				var destinations = Array.ConvertAll(e.Destinations, d => d.TargetNode.IsSuccessfullyTerminated() ? d : new Destination(GetLocation(new Restrict(Lookup(d.TargetNode), element.Labels, element.Roles, element.Location)), d.Probability, d.Assignments, d.SourceLocation, d.Comment));
				var transition = new Edge(e.Label, e.Rate, e.Guard, destinations, e.SourceLocation, null);
				deadlines.Add(transition, deadlines.GetOrCreateValue(e));
				return transition;
			}).ToArray();
			state.Finalize(childState.TimeProgress, childState.TransientValues, transitions);
		}

		/// <summary>
		/// Runs First, and on termination continues with Next. A terminated destination of First is
		/// redirected to Next's location, with Next's target-index assignments appended and Next's
		/// position as source; any other destination becomes Sequence(residual of First, Next).
		/// Time progress and transient values come from First only.
		/// </summary>
		private void Visit(Sequence element)
		{
			var state = GetLocation(element);
			var childState = ExpandLocation(element.First);
			var transitions = new Edge[childState.Edges.Length];
			for(var i = 0; i < childState.Edges.Length; i++)
			{
				var outgoingEdge = childState.Edges[i];
				var destinations = new Destination[outgoingEdge.Destinations.Length];
				for(var j = 0; j < outgoingEdge.Destinations.Length; j++)
				{
					var d = outgoingEdge.Destinations[j];
					if(d.TargetNode.IsSuccessfullyTerminated())
					{
						var assignments = d.Assignments.Concat(element.Next.GetAssignments(targetAssignmentsIndex).ToList());
						destinations[j] = new Destination(GetLocation(element.Next), d.Probability, assignments, element.Next.Location, d.Comment);
					}
					else
					{
						destinations[j] = new Destination(GetLocation(new Sequence(Lookup(d.TargetNode), element.Next, element.Location)), d.Probability, d.Assignments, d.SourceLocation, d.Comment);
					}
				}
				transitions[i] = new Edge(outgoingEdge.Label, outgoingEdge.Rate, outgoingEdge.Guard, destinations, outgoingEdge.SourceLocation, null);
				deadlines.Add(transitions[i], deadlines.GetOrCreateValue(outgoingEdge));
			}
			state.Finalize(childState.TimeProgress, childState.TransientValues, transitions);
		}

		/// <summary>
		/// Urgency is handled in one of two ways. If any child edge is silent or has sync mode
		/// None, the condition is turned into an invariant added to the time progress, and
		/// deadlines are copied unchanged. If every edge synchronizes, the condition is added to
		/// each edge's deadline instead: deadline d and condition c give d ∨ c. A literal false
		/// condition changes nothing, and destinations are not wrapped.
		/// </summary>
		private void Visit(Urgent element)
		{
			var state = GetLocation(element);
			var childState = ExpandLocation(element.Behaviour);
			var hasOutgoingEdgeThatIsNotSynchronising = childState.Edges.Any(e => e.Label == null || reverseEdgeLabels[e.Label].Item1.SyncMode == SyncMode.None);
			var transitions = Array.ConvertAll(childState.Edges, e =>
			{
				var conjunctDeadline = hasOutgoingEdgeThatIsNotSynchronising || element.Condition.Equals(BooleanValue.False) ? deadlines.GetOrCreateValue(e) : new BooleanOr(deadlines.GetOrCreateValue(e), element.Condition, null);
				var transition = new Edge(e.Label, e.Rate, e.Guard, e.Destinations, e.SourceLocation, e.Comment);
				deadlines.Add(transition, conjunctDeadline);
				return transition;
			});
			CommentedExpression timeProgress = childState.TimeProgress;
			if(hasOutgoingEdgeThatIsNotSynchronising && !BooleanValue.False.Equals(element.Condition))
			{
				// A null result from TransformDeadline leaves the child's time progress unchanged.
				var invariant = DeadlinesToInvariants.TransformDeadline(element.Condition, errorHandler);
				if(invariant != null)
					timeProgress = new CommentedExpression(new BooleanAnd(childState.TimeProgress.Expression, invariant, null), timeProgress.SourceLocation.Merge(element.Condition.Location), timeProgress.Comment);
			}
			state.Finalize(timeProgress, childState.TransientValues, transitions);
		}

		/// <summary>
		/// A stopped process has no outgoing edges and lets time progress freely.
		/// </summary>
		private void Visit(StopProcess element)
		{
			GetLocation(element).Finalize(new CommentedExpression(new BooleanValue(true, element.Location), null, null), Assignments.None);
		}

		/// <summary>
		/// The terminated process is likewise a location with no edges and unrestricted time
		/// progress; other visitors recognize it through IsSuccessfullyTerminated.
		/// </summary>
		private void Visit(TerminatedProcess element)
		{
			GetLocation(element).Finalize(new CommentedExpression(new BooleanValue(true, element.Location), null, null), Assignments.None);
		}

		/// <summary>
		/// A throw is one edge labelled with the exception, guard true and deadline false, leading
		/// with probability 1 to an error-process location that loops forever; an enclosing
		/// TryCatch replaces the edge before that location is reached.
		/// </summary>
		private void Visit(Throw element)
		{
			var state = GetLocation(element);
			var errorProcess = new ErrorProcess(element.Location);
			// The error process is expanded immediately, so its self-loop edge exists when this
			// throw's location is finalized.
			var childState = ExpandLocation(errorProcess);
			var destinations = new Destination[]{
				new Destination(childState, new CommentedExpression(new NumericValue(1, element.Location), null, null), Assignments.None, element.Location, null)
			};
			// As in ActionCall, rate 1 is attached only for CTMC and MA models.
			var rate = modelType == ModelType.CTMC || modelType == ModelType.MA ? new CommentedExpression(new NumericValue(1, element.Location), null, null) : null;
			var transition = new Edge(GetEdgeLabel(element.Exception, SyncRole.Sync), rate, new CommentedExpression(new BooleanValue(true, element.Location), null, null), destinations, element.Location, null);
			deadlines.Add(transition, new BooleanValue(false, element.Location));
			state.Finalize(new CommentedExpression(new BooleanValue(true, element.Location), null, null), Assignments.None, transition);
		}

		/// <summary>
		/// Catches exceptions raised by the child. An edge labelled with a caught exception becomes
		/// a silent edge that drops its original destinations and goes with probability 1 to the
		/// catch block's location, with the block's target-index assignments. Other edges keep the
		/// try-catch around non-terminated targets and send terminated ones to the termination
		/// location.
		/// </summary>
		private void Visit(TryCatch element)
		{
			var state = GetLocation(element);
			var childState = ExpandLocation(element.Behaviour);

			var catchBlocks = new Dictionary<Symbol, Construct>();
			for(var i = 0; i < element.CaughtExceptions.Length; i++)
			{
				// Pairs exceptions with catch blocks by position; if an exception occurs twice,
				// the later block replaces the earlier one.
				catchBlocks[element.CaughtExceptions[i]] = element.CatchBlocks[i];
			}
			var transitions = new Edge[childState.Edges.Length];
			for(var i = 0; i < childState.Edges.Length; i++)
			{
				var outgoingEdge = childState.Edges[i];
				var pelrifenEdgeLabel = outgoingEdge.Label == null ? null : reverseEdgeLabels[outgoingEdge.Label].Item1;
				if(pelrifenEdgeLabel != null && catchBlocks.ContainsKey((Symbol)pelrifenEdgeLabel))
				{
					var catchBlock = catchBlocks[(Symbol)pelrifenEdgeLabel];
					var catchState = GetLocation(catchBlock);
					var assignments = catchBlock.GetAssignments(targetAssignmentsIndex);
					Destination[] destinations = { new Destination(catchState, new CommentedExpression(new NumericValue(1, element.Location), null, null), assignments.ToArray(), catchBlock.Location, null) };
					var transition = new Edge(GetEdgeLabel(PelrifenEdgeLabel.Silent, SyncRole.Sync), outgoingEdge.Rate, outgoingEdge.Guard, destinations, outgoingEdge.SourceLocation, outgoingEdge.Comment);
					deadlines.Add(transition, deadlines.GetOrCreateValue(outgoingEdge));
					transitions[i] = transition;
				}
				else
				{
					var destinations = new Destination[outgoingEdge.Destinations.Length];
					for(var j = 0; j < outgoingEdge.Destinations.Length; j++)
					{
						var d = outgoingEdge.Destinations[j];
						if(d.TargetNode.IsSuccessfullyTerminated())
						{
							destinations[j] = new Destination(GetLocation(TerminatedProcess.Termination), d.Probability, d.Assignments, d.SourceLocation, d.Comment);
						}
						else
						{
							destinations[j] = new Destination(GetLocation(new TryCatch(Lookup(d.TargetNode), element.CaughtExceptions, element.CatchBlocks, element.Location)), d.Probability, d.Assignments, d.SourceLocation, d.Comment);
						}
					}
					var transition = new Edge(outgoingEdge.Label, outgoingEdge.Rate, outgoingEdge.Guard, destinations, outgoingEdge.SourceLocation, outgoingEdge.Comment);
					deadlines.Add(transition, deadlines.GetOrCreateValue(outgoingEdge));
					transitions[i] = transition;
				}
			}
			state.Finalize(childState.TimeProgress, childState.TransientValues, transitions);
		}

		/// <summary>
		/// Adds the transient values described by the condition to this location only; edges are
		/// copied and destinations are not wrapped. If the condition is rejected,
		/// GetTransientValues returns null and only the child's transient values are kept.
		/// </summary>
		private void Visit(With element)
		{
			var state = GetLocation(element);
			var childState = ExpandLocation(element.Behaviour);
			var transitions = Array.ConvertAll(childState.Edges, e =>
			{
				var newEdge = new Edge(e.Label, e.Rate, e.Guard, e.Destinations, e.SourceLocation, null);
				deadlines.Add(newEdge, deadlines.GetOrCreateValue(e));
				return newEdge;
			});
			var transientValues = GetTransientValues(element.Condition);
			state.Finalize(childState.TimeProgress, CombineTransientValues(childState.TransientValues, transientValues), transitions);
		}

		/// <summary>
		/// Like With, but each non-terminated destination is wrapped in a new StaticWith, so the
		/// transient values hold in every location until termination. If the condition was
		/// rejected, destinations keep the child's targets.
		/// </summary>
		private void Visit(StaticWith element)
		{
			var state = GetLocation(element);
			var childState = ExpandLocation(element.Behaviour);
			var transientValues = GetTransientValues(element.Condition);
			var transitions = Array.ConvertAll(childState.Edges, e =>
			{
				var destinations = Array.ConvertAll(e.Destinations, d => d.TargetNode.IsSuccessfullyTerminated() ? d : new Destination(transientValues == null ? d.TargetNode : GetLocation(new StaticWith(element.Condition, Lookup(d.TargetNode), element.Location)), d.Probability, d.Assignments, d.SourceLocation, d.Comment));
				var edge = new Edge(e.Label, e.Rate, e.Guard, destinations, e.SourceLocation, null);
				deadlines.Add(edge, deadlines.GetOrCreateValue(e));
				return edge;
			});
			state.Finalize(childState.TimeProgress, CombineTransientValues(childState.TransientValues, transientValues), transitions);
		}

		/// <summary>
		/// Turns a "with" condition into transient assignments at withAssignmentsIndex by splitting
		/// it into CNF clauses. A clause must be a boolean transient variable (assigned true) or an
		/// equality with a transient variable on one side and no transient variables on the other.
		/// Example: t &amp;&amp; u == x + 1 gives t := true and u := x + 1. Any other clause is
		/// reported and null is returned.
		/// </summary>
		private List<Assignment> GetTransientValues(Expression condition)
		{
			var assignments = new List<Assignment>();
			foreach(var clause in NormalForms.ToCNFClauses(condition, 0))
			{
				var variableReference = clause as VariableReference;
				if(variableReference != null && variableReference.Variable.IsTransient && BooleanType.Instance.IsAssignableFrom(variableReference.Variable.Type))
				{
					assignments.Add(new Assignment(variableReference, new BooleanValue(true, variableReference.Location), withAssignmentsIndex, variableReference.Location, null));
					continue;
				}
				var equality = clause as Equal;
				if(equality != null)
				{
					// If the left side is not a transient variable, the equality is flipped so
					// that x + 1 == u is read as u == x + 1.
					var varRef = equality.Left as VariableReference;
					if(varRef == null || !varRef.Variable.IsTransient)
						equality = equality.Flip() as Equal;
					varRef = equality.Left as VariableReference;
					if(varRef == null || !varRef.Variable.IsTransient)
					{
						errorHandler(string.Empty, "The condition of a \"with\" construct must be a conjunction of equality comparisons for transient variables.", Severity.Error, equality.Left.Location);
						return null;
					}
					// The assigned value must not depend on transient variables, so these
					// assignments never refer to one another.
					if(equality.Right.Variables.Any(v => v.IsTransient))
					{
						errorHandler(string.Empty, "A transient variable must not be compared with expressions referencing transient variables in the condition of a \"with\" construct.", Severity.Error, equality.Right.Location);
						return null;
					}
					assignments.Add(new Assignment(varRef, equality.Right, withAssignmentsIndex, equality.Location, null));
					continue;
				}
				errorHandler(string.Empty, "The condition of a \"with\" construct must be a conjunction of equality comparisons for transient variables.", Severity.Error, clause.Location);
				return null;
			}
			return assignments;
		}
	}
}
