/*
 * Translates a behaviour syntax tree into an automaton of locations and edges by breadth-first
 * exploration. The static Explore seeds a queue with the location of the root construct, and
 * ExpandLocation takes entries from it and lets Dispatch hand each construct to the Visit overload
 * for its runtime type. A Visit expands the sub-behaviours whose first steps it needs and copies
 * or rewrites their edges. It wraps every destination that has not terminated into a derived
 * construct, such as the rest of a sequence followed by its second part, and finalizes the
 * location; those targets are queued for later expansion. Locations are shared through a cache
 * keyed by construct, and new edges are registered in a weak table with a deadline derived from
 * the edges they replace. An Error-severity report or an ErrorException makes the public Explore
 * return null.
 */
namespace Pelrifen.Language
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics.Contracts;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using Pelrifen.Automaton;
    using Pelrifen.Expressions;
    using Pelrifen.Modularity;

    /// <summary>
    /// Instances are built only by the static Explore and serve a single run: the agenda and cache
    /// fill up during that run and are never cleared.
    /// </summary>
    public sealed class Explorer
    {
        /// <summary>
        /// Holds the hooks invoked during exploration; the only one is ProcessCalled, which
        /// Visit(ProcessCall) raises before expanding the called process's behaviour.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible", Justification = "Please don't nag, I know what I'm doing.")]
        public sealed class Callbacks
        {
            /// <summary>
            /// Invoked each time a ProcessCall location is expanded, with the called process; call
            /// sites that do not compare equal are separate locations, so one process can be
            /// reported more than once.
            /// </summary>
            public Action<ProcessSymbol> ProcessCalled { get; private set; }

            public Callbacks(Action<ProcessSymbol> processCalled)
            {
                // Substitutes a do-nothing delegate for null, so Visit(ProcessCall) can invoke the
                // hook without a null check.
                this.ProcessCalled = processCalled ?? (_ => { });
            }
        }

        /// <summary>
        /// Index given to the assignments of a probabilistic alternative whose action has neither
        /// the sync nor the receive role.
        /// </summary>
        internal const int SendAssignmentsIndex = -1;

        /// <summary>
        /// Index given to the assignments of a probabilistic alternative whose action has the
        /// receive role; it differs from SendAssignmentsIndex only in sign.
        /// </summary>
        internal const int ReceiveAssignmentsIndex = +1;

        /// <summary>
        /// Locations waiting for expansion, in first-in first-out order. A location may be queued
        /// several times, and ExpandLocation ignores the repeats because of the expanded flag in
        /// the cache.
        /// </summary>
        private readonly Queue<Location> agenda = new Queue<Location>();

        private readonly Callbacks callbacks;

        /// <summary>
        /// Maps each construct met so far to its location and a flag telling whether Dispatch has
        /// already finalized that location. Lookup uses Construct equality, so a freshly built
        /// derived construct such as Sequence(rest, next) reuses a location only when it compares
        /// equal to an existing key; that reuse is what lets exploration of loops and recursion
        /// come to an end.
        /// </summary>
        private readonly Dictionary<Construct, Pair<Location, bool>> cache = new Dictionary<Construct, Pair<Location, bool>>();

        /// <summary>
        /// Only CTMC and CTMDP change anything here: in those models action, error and throw edges
        /// get rate 1.
        /// </summary>
        private readonly ModelType modelType;

        /// <summary>
        /// Maps (original) <strong>action</strong> edges to the guard corresponding
        /// to the conditions under which the underlying behaviour may <em>not</em> let time pass (i.e. we
        /// can perform the action as soon as we get to the source state of the edge;
        /// this guard must be added to the source invariant of the edge derived from
        /// the original edge, which is necessary for deadlocks in composite behaviour to be detected correctly).
        /// </summary>
        private readonly ConditionalWeakTable<Edge, Expression> deadlines;

        /// <summary>
        /// The wrapper built in the static Explore, which also records whether a message with Error
        /// severity was reported.
        /// </summary>
        private readonly ComponentErrorHandler errorHandler;

        /// <summary>
        /// Maps a language-level label to its automaton labels. GetEdgeLabel indexes the mapping by
        /// SyncRole, and the parallel composition enumerates its Labels for the alphabets; a
        /// missing key throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabelMapping> edgeLabels;

        /// <summary>
        /// Inverse of edgeLabels: recovers the language-level label and the sync role behind an
        /// automaton label. Only non-null labels are looked up, because silent edges carry a null
        /// label.
        /// </summary>
        private readonly Dictionary<EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels;

        /// <summary>
        /// One below the smallest assignment index, so transient assignments derived from with
        /// conditions get an index below every index in the given range.
        /// </summary>
        private readonly int withAssignmentsIndex;

        /// <summary>
        /// One above the largest assignment index; used for the assignments attached when control
        /// enters a target construct, such as a sequence continuation, a loop restart or a handler.
        /// Example: a range of 0 to 3 gives index -1 for with assignments and 4 for target
        /// assignments.
        /// </summary>
        private readonly int targetAssignmentsIndex;

        /// <summary>
        /// Rejects null for the handler, both label maps, the deadline table and the callbacks, and
        /// stores them. The assignment range becomes the two indices just outside it.
        /// </summary>
        private Explorer(Callbacks callbacks, ModelType modelType, Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabelMapping> edgeLabels,
            Dictionary<EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels,
            ConditionalWeakTable<Edge, Expression> deadlines,
            int minAssignmentIndex, int maxAssignmentIndex,
            ComponentErrorHandler errorHandler)
        {
            if (errorHandler == null)
            {
                throw new ArgumentNullException("errorHandler");
            }

            if (edgeLabels == null)
            {
                throw new ArgumentNullException("edgeLabels");
            }

            if (reverseEdgeLabels == null)
            {
                throw new ArgumentNullException("reverseEdgeLabels");
            }

            if (deadlines == null)
            {
                throw new ArgumentNullException("deadlines");
            }

            if (callbacks == null)
            {
                throw new ArgumentNullException("callbacks");
            }

            this.callbacks = callbacks;
            this.modelType = modelType;
            this.edgeLabels = edgeLabels;
            this.reverseEdgeLabels = reverseEdgeLabels;
            this.deadlines = deadlines;
            this.errorHandler = errorHandler;
            
            this.withAssignmentsIndex = minAssignmentIndex - 1;
            this.targetAssignmentsIndex = maxAssignmentIndex + 1;
        }

        /// <summary>
        /// Validates the arguments it uses itself, while the constructor checks the rest. It wraps
        /// the handler so Error-severity reports are noted, explores from behaviour, and returns
        /// the root location. The result is null if any error was reported or an ErrorException
        /// ended the run; warnings alone do not cause a null result.
        /// </summary>
        public static Location Explore(Construct behaviour, Callbacks callbacks, ModelType modelType, Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabelMapping> edgeLabels,
            Dictionary<EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels,
            ConditionalWeakTable<Edge, Expression> deadlines,
            int minAssignmentIndex, int maxAssignmentIndex,
            ComponentErrorHandler errors)
        {
            if (behaviour == null)
            {
                throw new ArgumentNullException("behaviour");
            }

            if (callbacks == null)
            {
                throw new ArgumentNullException("callbacks");
            }

            if (errors == null)
            {
                throw new ArgumentNullException("errors");
            }

            // Captured by the lambda below; it is set as soon as one reported message has Error
            // severity and is never reset.
            var hasError = false;

            var explorer = new Explorer(callbacks, modelType, edgeLabels, reverseEdgeLabels, deadlines, minAssignmentIndex, maxAssignmentIndex,
                (identifier, message, severity, location) =>
                {
                    hasError |= (severity == Severity.Error);
                    errors(identifier, message, severity, location);
                });

            // Add termination state to the cache.
            explorer.GetLocation(new TerminatedProcess(behaviour.Location));
            // The termination entry already exists at this point, so it occupies the first cache
            // slot before the root construct is looked up.
            var result = explorer.Explore(behaviour);

            // Errors reported through the handler do not stop exploration, so the automaton is
            // built completely before it is discarded here.
            if (hasError)
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Seeds the agenda with the root location and expands until the queue is empty. Each
        /// expansion queues the edge targets of the new location, so the agenda reaches only
        /// locations reachable from the root. An ErrorException aborts the whole run: it is passed
        /// to the handler and null is returned, leaving the cache partly filled.
        /// </summary>
        private Location Explore(Construct behaviour)
        {
            var initialState = this.GetLocation(behaviour);
            this.agenda.Enqueue(initialState);

            try
            {
                while (this.agenda.Count != 0)
                {
                    // The queue holds locations; Lookup recovers the construct so that
                    // ExpandLocation can consult the cache.
                    var currentCachedState = this.agenda.Dequeue();
                    this.ExpandLocation(Lookup(currentCachedState));
                }
            }
            catch (ErrorException e)
            {
                e.RaiseComponentError(this.errorHandler);
                return null;
            }

            return initialState;
        }

        /// <summary>
        /// Returns the cached location for a construct, or creates one with the expanded flag
        /// false; it never expands anything. The name is the construct's own name or, when that is
        /// null, loc_ followed by the current cache size, for example loc_7 when seven constructs
        /// are cached. The cache only grows, so generated names differ from each other.
        /// </summary>
        [Pure]
        private Location GetLocation(Construct element)
        {
            if (this.cache.ContainsKey(element))
            {
                return this.cache[element].Item1;
            }

            var name = element.GetName() ?? ("loc_" + this.cache.Count.ToString(CultureInfo.InvariantCulture));
            var newCachedState = new Location(name, element, element.Location);
            this.cache.Add(element, Pair.Create(newCachedState, false));

            // We aggregate the (sub-)locations of the construct AST.
            // Note that if we reuse an AST element in multiple places, the corresponding
            // locations will be different (i.e. the set has more than one element).
            if (!ReferenceEquals(element.Location, TerminatedProcess.Termination.Location))
            {
                // The termination location acts as a placeholder here: a source location identical
                // to it is replaced outright, while a different, unequal location is kept and
                // combined with the construct's own location.
                if (ReferenceEquals(newCachedState.SourceLocation, TerminatedProcess.Termination.Location))
                {
                    newCachedState.SourceLocation = element.Location;
                }
                else if (!newCachedState.SourceLocation.Equals(element.Location))
                {
                    newCachedState.SourceLocation = new AggregateLocation(newCachedState.SourceLocation, element.Location);
                }
            }

            return newCachedState;
        }

        /// <summary>
        /// Translates a language label and sync role into the automaton label through edgeLabels.
        /// The silent label yields null, which is how every silent edge is represented and what the
        /// Label == null checks elsewhere rely on.
        /// </summary>
        [Pure]
        private EdgeLabel GetEdgeLabel(PelrifenEdgeLabel pelrifenEdgeLabel, SyncRole syncRole)
        {
            if (ReferenceEquals(pelrifenEdgeLabel, PelrifenEdgeLabel.Silent))
            {
                return null;
            }

            return this.edgeLabels[pelrifenEdgeLabel][syncRole];
        }

        /// <summary>
        /// Inverse of GetLocation: every location made there carries its construct as label, so the
        /// cast holds for locations from this explorer; a label of another type would throw
        /// InvalidCastException.
        /// </summary>
        [Pure]
        private static Construct Lookup(Location loc)
        {
            return (Construct)loc.Label;
        }

        /// <summary>
        /// Expands a construct via the associated automaton location.
        /// </summary>
        /// <param name="element">The construct to expand.</param>
        /// <returns>The associated explored location.</returns>
        private Location ExpandLocation(Construct element)
        {
            // Creates the location if needed, so expansion also works for sub-behaviours a Visit
            // reaches directly and that were never queued.
            var currentCachedState = this.GetLocation(element);

            // Dispatch finalizes the location first; only then is the pair replaced with the flag
            // set, and later calls return the location without redoing the work.
            if (!this.cache[element].Item2)
            {
                // element has not been expanded yet, do so.
                this.Dispatch(element);
                this.cache[element] = Pair.Create(currentCachedState, true);

                // remember the successor locations for exploration
                foreach (var e in currentCachedState.Edges)
                {
                    foreach (var d in e.Destinations)
                    {
                        this.agenda.Enqueue(d.TargetNode);
                    }
                }
            }

            return currentCachedState;
        }

        /// <summary>
        /// Merges two sets of transient assignments keyed by the assigned variable. A null second
        /// set, which GetTransientValues returns after reporting an error, yields the first set
        /// unchanged as an array. A left side that is not a plain variable reference throws
        /// InvalidOperationException, and two entries of the first set for the same variable make
        /// Dictionary.Add throw. A repeated equal assignment from the second set is dropped, while
        /// an unequal one raises ErrorException and ends the run. Example: {x := 1} with {x := 1, y
        /// := 2} gives {x := 1, y := 2}, but {x := 1} with {x := 2} fails.
        /// </summary>
        [Pure]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private static Assignment[] CombineTransientValues(IEnumerable<Assignment> first, IEnumerable<Assignment> second)
        {
            if (second == null)
            {
                return first.ToArray();
            }

            var combined = new Dictionary<VariableReference, Assignment>();

            foreach (var a in first)
            {
                var a1 = a.Left as VariableReference;

                if (a1 == null)
                {
                    throw new InvalidOperationException();
                }

                combined.Add(a1, a);
            }

            foreach (var a in second)
            {
                var a2 = a.Left as VariableReference;

                if (a2 == null)
                {
                    throw new InvalidOperationException();
                }

                if (combined.ContainsKey(a2))
                {
                    if (!combined[a2].Equals(a))
                    {
                        throw new ErrorException(string.Empty, "Potentially inconsistent transient value assignments.",
                            AggregateLocation.Create(combined[a2].Location, a.Location));
                    }
                }
                else
                {
                    combined.Add(a2, a);
                }
            }

            return combined.Values.ToArray();
        }

        /// <summary>
        /// Perform the appropriate action for the element.
        /// This method should not be called directly, only through ExpandLocation(Construct).
        /// </summary>
        /// <param name="element">The construct to expand.</param>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Pattern matching code is inherently complex.")]
        private void Dispatch(Construct element)
        {
            // Each type test is tried in turn and the first match wins, so each expansion visits a
            // construct once. A type not listed throws NotSupportedException, which Explore does
            // not catch.
            var actionCall = element as ActionCall;
            if (actionCall != null)
            {
                this.Visit(actionCall);
                return;
            }

            var alternative = element as Alternative;
            if (alternative != null)
            {
                this.Visit(alternative);
                return;
            }

            var auxDo = element as AuxDo;
            if (auxDo != null)
            {
                this.Visit(auxDo);
                return;
            }

            var delay = element as Delay;
            if (delay != null)
            {
                this.Visit(delay);
                return;
            }

            var error = element as ErrorProcess;
            if (error != null)
            {
                this.Visit(error);
                return;
            }

            var extend = element as Extend;
            if (extend != null)
            {
                this.Visit(extend);
                return;
            }

            var guard = element as Guard;
            if (guard != null)
            {
                this.Visit(guard);
                return;
            }

            var invariant = element as Invariant;
            if (invariant != null)
            {
                this.Visit(invariant);
                return;
            }

            var loop = element as Loop;
            if (loop != null)
            {
                this.Visit(loop);
                return;
            }

            var namedBehaviour = element as NamedBehaviour;
            if (namedBehaviour != null)
            {
                this.Visit(namedBehaviour);
                return;
            }

            var parallel = element as Parallel;
            if (parallel != null)
            {
                this.Visit(parallel);
                return;
            }

            var probabilisticAlternative = element as ProbabilisticAlternative;
            if (probabilisticAlternative != null)
            {
                this.Visit(probabilisticAlternative);
                return;
            }

            var processCall = element as ProcessCall;
            if (processCall != null)
            {
                this.Visit(processCall);
                return;
            }

            var rate = element as Rate;
            if (rate != null)
            {
                this.Visit(rate);
                return;
            }

            var relabeling = element as Relabeling;
            if (relabeling != null)
            {
                this.Visit(relabeling);
                return;
            }

            var restriction = element as Restrict;
            if (restriction != null)
            {
                this.Visit(restriction);
                return;
            }

            var sequence = element as Sequence;
            if (sequence != null)
            {
                this.Visit(sequence);
                return;
            }

            var staticInvariant = element as StaticInvariant;
            if (staticInvariant != null)
            {
                this.Visit(staticInvariant);
                return;
            }

            var staticWith = element as StaticWith;
            if (staticWith != null)
            {
                this.Visit(staticWith);
                return;
            }

            var stop = element as StopProcess;
            if (stop != null)
            {
                this.Visit(stop);
                return;
            }

            var syncParallel = element as SyncVectorParallel;
            if (syncParallel != null)
            {
                this.Visit(syncParallel);
                return;
            }

            var term = element as TerminatedProcess;
            if (term != null)
            {
                this.Visit(term);
                return;
            }

            var throwE = element as Throw;
            if (throwE != null)
            {
                this.Visit(throwE);
                return;
            }

            var tryCatch = element as TryCatch;
            if (tryCatch != null)
            {
                this.Visit(tryCatch);
                return;
            }

            var urgent = element as Urgent;
            if (urgent != null)
            {
                this.Visit(urgent);
                return;
            }

            var with = element as With;
            if (with != null)
            {
                this.Visit(with);
                return;
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// A single action leading to successful termination. It builds one edge labelled with the
        /// action in its sync role, with guard true and one destination to the termination location
        /// with probability 1 and no assignments. The deadline is false and time progress true, so
        /// this construct alone never forces the action; Delay and Urgent add such conditions to
        /// the deadline.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(ActionCall element)
        {
            var uniqueState = this.GetLocation(element);

            var destinations = new[]
                {
                    new Destination(this.GetLocation(TerminatedProcess.Termination), new CommentedExpression(new NumericValue(new Rational(1), element.Location), null), new Assignment[0], element.Location)
                };

            CommentedExpression rate = null;
            // In CTMC and CTMDP every action edge carries rate 1, so that the Rate construct can
            // tell "no explicit rate" apart from a nested rate.
            if (this.modelType == ModelType.CTMC || this.modelType == ModelType.CTMDP)
            {
                rate = new CommentedExpression(new NumericValue(new Rational(1), element.Location), null);
            }

            // The label is looked up with the call's own sync role, so send, receive and sync
            // calls of the same action are mapped separately.
            var edge = new Edge(this.GetEdgeLabel(element.Action, element.SyncRole), rate, new CommentedExpression(new BooleanValue(true, element.Location), null), destinations, element.Location);

            // The deadline is registered under this exact edge object; wrapping Visits read it
            // back through GetOrCreateValue.
            this.deadlines.Add(edge, new BooleanValue(false, element.Location));

            uniqueState.Finalize(new CommentedExpression(new BooleanValue(true, element.Location), null), new Assignment[0], new[] { edge });
        }

        /// <summary>
        /// Nondeterministic choice: the location offers the edges of all alternatives at once, so
        /// taking a first step commits to one alternative, and its destinations stay unchanged.
        /// Each edge is copied so the copy can get its own deadline entry, because
        /// ConditionalWeakTable.Add throws when a key is already present. Time progress conditions
        /// are imploded with ImplodeCNF, and transient values must agree, otherwise
        /// CombineTransientValues raises an error.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Has to cover all alternatives to avoid complications elsewhere, e.g. in the model checkers.")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(Alternative element)
        {
            var state = this.GetLocation(element);

            var conditions = new List<Expression>(element.Alternatives.Length);
            // Starts as an empty set, which CombineTransientValues accepts as its first argument.
            IEnumerable<Assignment> combinedTransientValues = new Assignment[0];
            var edges = new List<Edge>();

            foreach (var alt in element.Alternatives)
            {
                // Expanded eagerly because its first edges are needed now; its successors are
                // reached later through the agenda.
                var expandedLoc = this.ExpandLocation(alt);
                conditions.Add(expandedLoc.TimeProgress.Expression);
                combinedTransientValues = CombineTransientValues(combinedTransientValues, expandedLoc.TransientValues);

                foreach (var origEdge in expandedLoc.Edges)
                {
                    var edge = new Edge(origEdge.Label, origEdge.Rate, origEdge.Guard, origEdge.Destinations, origEdge.SourceLocation);

                    this.deadlines.Add(edge, this.deadlines.GetOrCreateValue(origEdge));

                    edges.Add(edge);
                }
            }

            state.Finalize(new CommentedExpression(conditions.ImplodeCNF(null), null), combinedTransientValues.ToArray(), edges.ToArray());
        }

        /// <summary>
        /// Delays the first step of the behaviour until the delay condition holds and the clock has
        /// reached the constant delay expression or the sample variable. That constraint is added
        /// to every edge's guard, and the edge loses its rate; an existing rate is reported as an
        /// error. Destinations, time progress and transient values are unchanged, so the delay
        /// applies only at this location. Example: a constant delay of 5 with condition c turns
        /// guard g into g and (c and clock &gt;= 5), possibly simplified by Optimize.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(Delay element)
        {
            var uniqueState = this.GetLocation(element);

            var expandedLoc = this.ExpandLocation(element.Behaviour);

            var sampleConstraints = new BooleanAnd(element.Condition, new GreaterThanOrEqual(element.ClockVariable, element.IsConstantDelay ? element.Expression : element.SampleVariable, element.Location), element.Location).Optimize();

            // When the constraints optimize to false the rewritten edges can never be taken, and
            // their deadlines are left as they were.
            var isTrivial = BooleanValue.False.Equals(sampleConstraints);

            // Modify all transitions according to the guard introduced by the delay.
            var modifiedEdges = Array.ConvertAll(expandedLoc.Edges,
                e =>
                {
                    if (e.Rate != null)
                    {
                        errorHandler(string.Empty, "Cannot combine rates and delays.", Severity.Error, element.Location);
                    }

                    var edge = new Edge(e.Label, null, new CommentedExpression(new BooleanAnd(e.Guard.Expression, sampleConstraints, element.Location), null), e.Destinations, e.SourceLocation);

                    // Otherwise the deadline becomes the original one or the constraints, so by
                    // the meaning of the deadline table, time may not pass once the delay has
                    // elapsed. An edge that had a rate, already reported, keeps its deadline.
                    this.deadlines.Add(edge, (isTrivial || (e.Rate != null)) ? this.deadlines.GetOrCreateValue(e) : new BooleanOr(this.deadlines.GetOrCreateValue(e), sampleConstraints, element.Location));
                    return edge;
                });

            uniqueState.Finalize(expandedLoc.TimeProgress, expandedLoc.TransientValues, modifiedEdges);
        }

        /// <summary>
        /// A sink that repeats the error action forever. It has one edge labelled with the error
        /// action in the sync role, with guard true, leading back to this same location with
        /// probability 1. As for an action, the deadline is false and the rate is 1 in CTMC and
        /// CTMDP models.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(ErrorProcess element)
        {
            var uniqueState = this.GetLocation(element);

            var destinations = new[]
                {
                    new Destination(uniqueState, new CommentedExpression(new NumericValue(new Rational(1), element.Location), null), new Assignment[0], element.Location)
                };

            CommentedExpression rate = null;
            if (this.modelType == ModelType.CTMC || this.modelType == ModelType.CTMDP)
            {
                rate = new CommentedExpression(new NumericValue(new Rational(1), element.Location), null);
            }

            var edge = new Edge(this.GetEdgeLabel(ActionSymbol.ErrorAction, SyncRole.Sync), rate, new CommentedExpression(new BooleanValue(true, element.Location), null), destinations, element.Location);

            this.deadlines.Add(edge, new BooleanValue(false, element.Location));

            uniqueState.Finalize(new CommentedExpression(new BooleanValue(true, element.Location), null), new Assignment[0], new[] { edge });
        }

        /// <summary>
        /// Carries itself along the behaviour. Edges keep label, rate, guard and assignments, and
        /// every destination that has not terminated successfully is wrapped in a new Extend with
        /// the same actions. The actions are only passed on here; this method changes no labels
        /// with them, and a terminated destination ends the wrapping.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(Extend element)
        {
            var uniqueState = this.GetLocation(element);

            var expandedLoc = this.ExpandLocation(element.Behaviour);

            var edges = Array.ConvertAll(expandedLoc.Edges,
                e =>
                {
                    var destinations = Array.ConvertAll(e.Destinations,
                        d =>
                        {
                            if (!d.TargetNode.IsSuccessfullyTerminated())
                            {
                                // The new Extend is only looked up or created here; it is expanded
                                // when it comes off the agenda.
                                return new Destination(this.GetLocation(new Extend(element.Actions, Lookup(d.TargetNode), element.Location)), d.Probability, d.Assignments, d.SourceLocation, d.Comment);
                            }

                            return d;
                        });
                    var edge = new Edge(e.Label, e.Rate, e.Guard, destinations, e.SourceLocation);

                    this.deadlines.Add(edge, this.deadlines.GetOrCreateValue(e));
                    return edge;
                });

            uniqueState.Finalize(expandedLoc.TimeProgress, expandedLoc.TransientValues, edges);
        }

        /// <summary>
        /// Adds the condition to the guard of each first edge. Destinations are not wrapped, so
        /// later steps are unaffected, and time progress and transient values pass through.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(Guard element)
        {
            var uniqueState = this.GetLocation(element);

            var expandedLoc = this.ExpandLocation(element.Behaviour);

            var edges = Array.ConvertAll(expandedLoc.Edges,
                e =>
                {
                    var newEdgeGuard =
                        element.Condition.Equals(BooleanValue.True) ? // Don't combine {...} and true in the output...
                        e.Guard : new CommentedExpression(BooleanAnd.Combine(e.Guard.Expression, element.Condition), null);
                    var edge = new Edge(e.Label, e.Rate, newEdgeGuard, e.Destinations, e.SourceLocation);

                    this.deadlines.Add(edge, this.deadlines.GetOrCreateValue(e));
                    return edge;
                });

            uniqueState.Finalize(expandedLoc.TimeProgress, expandedLoc.TransientValues, edges);
        }

        /// <summary>
        /// Strengthens the time progress of this location only, to the conjunction of the condition
        /// and the behaviour's own. Edges are copied unchanged and destinations are not wrapped, so
        /// successors do not inherit the invariant.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(Invariant element)
        {
            var uniqueState = this.GetLocation(element);

            var expandedLoc = this.ExpandLocation(element.Behaviour);

            var edges = Array.ConvertAll(expandedLoc.Edges,
                e =>
                {
                    var edge = new Edge(e.Label, e.Rate, e.Guard, e.Destinations, e.SourceLocation);

                    this.deadlines.Add(edge, this.deadlines.GetOrCreateValue(e));
                    return edge;
                });

            var newInvariant = BooleanAnd.Combine(element.Condition, expandedLoc.TimeProgress.Expression);
            uniqueState.Finalize(new CommentedExpression(newInvariant, null), expandedLoc.TransientValues, edges);
        }

        /// <summary>
        /// Like Invariant, except that every destination that has not terminated is wrapped in a
        /// new StaticInvariant with the same condition. The condition therefore constrains time
        /// progress in all locations until the behaviour terminates successfully.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(StaticInvariant element)
        {
            var uniqueState = this.GetLocation(element);

            var expandedLoc = this.ExpandLocation(element.Behaviour);

            var edges = Array.ConvertAll(expandedLoc.Edges,
                e =>
                {
                    var destinations = Array.ConvertAll(e.Destinations,
                        d =>
                        {
                            if (!d.TargetNode.IsSuccessfullyTerminated())
                            {
                                return new Destination(this.GetLocation(new StaticInvariant(element.Condition, Lookup(d.TargetNode), element.Location)), d.Probability, d.Assignments, d.SourceLocation, d.Comment);
                            }

                            return d;
                        });
                    var edge = new Edge(e.Label, e.Rate, e.Guard, destinations, e.SourceLocation);

                    this.deadlines.Add(edge, this.deadlines.GetOrCreateValue(e));
                    return edge;
                });

            var newInvariant = BooleanAnd.Combine(element.Condition, expandedLoc.TimeProgress.Expression);
            uniqueState.Finalize(new CommentedExpression(newInvariant, null), expandedLoc.TransientValues, edges);
        }

        /// <summary>
        /// Repeats a choice among its alternatives until a break action. As in Visit(Alternative),
        /// the location offers the edges of all alternatives. A break edge becomes a silent edge to
        /// the termination location. Any other edge is rewritten so that a finished alternative
        /// returns to this loop location, while an unfinished one continues inside an AuxDo that
        /// remembers the loop. Time progress and transient values are combined as for an
        /// alternative.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Loop handling is inherently complex.")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "This method is called after validating the arguments.")]
        private void Visit(Loop element)
        {
            var elementState = this.GetLocation(element);

            var conditions = new List<Expression>(element.Alternatives.Length);
            IEnumerable<Assignment> combinedTransientValues = new Assignment[0];
            var edges = new List<Edge>();

            foreach (var alt in element.Alternatives)
            {
                var expandedLoc = this.ExpandLocation(alt);
                conditions.Add(expandedLoc.TimeProgress.Expression);
                combinedTransientValues = CombineTransientValues(combinedTransientValues, expandedLoc.TransientValues);

                foreach (var origEdge in expandedLoc.Edges)
                {
                    // Silent edges have a null label and are never treated as break. A break edge
                    // collapses to one destination with probability 1, which takes the
                    // assignments, source location and comment of the first original destination
                    // only.
                    if (origEdge.Label != null && this.reverseEdgeLabels[origEdge.Label].Item1 == ActionSymbol.BreakAction)
                    {
                        var edgeDestinations = new[]
                        {
                            new Destination(this.GetLocation(TerminatedProcess.Termination), new CommentedExpression(new NumericValue(new Rational(1), element.Location), null), origEdge.Destinations[0].Assignments, origEdge.Destinations[0].SourceLocation, origEdge.Destinations[0].Comment)
                        };

                        var edge = new Edge(this.GetEdgeLabel(PelrifenEdgeLabel.Silent, SyncRole.Sync), origEdge.Rate, origEdge.Guard, edgeDestinations, origEdge.SourceLocation);

                        this.deadlines.Add(edge, this.deadlines.GetOrCreateValue(origEdge));

                        edges.Add(edge);
                    }
                    else
                    {
                        var edgeDestinations = Array.ConvertAll(origEdge.Destinations,
                            d =>
                            {
                                if (d.TargetNode.IsSuccessfullyTerminated())
                                {
                                    // Finishing an alternative restarts the loop: control returns
                                    // to this very location, with the loop's target assignments
                                    // appended after the destination's own.
                                    return new Destination(elementState, d.Probability, d.Assignments.Concat(element.GetAssignments(this.targetAssignmentsIndex)).ToArray(), d.SourceLocation, d.Comment);
                                }
                                // The unfinished rest is paired with the loop in an AuxDo, so that
                                // when it terminates or breaks later, control can be routed back
                                // to the loop.
                                var auxDo = new AuxDo(Lookup(d.TargetNode), element, element.Location);
                                return new Destination(this.GetLocation(auxDo), d.Probability, d.Assignments, d.SourceLocation, d.Comment);
                            });

                        var edge = new Edge(origEdge.Label, origEdge.Rate, origEdge.Guard, edgeDestinations, origEdge.SourceLocation);

                        this.deadlines.Add(edge, this.deadlines.GetOrCreateValue(origEdge));

                        edges.Add(edge);
                    }
                }
            }

            elementState.Finalize(new CommentedExpression(conditions.ImplodeCNF(null), null), combinedTransientValues.ToArray(), edges.ToArray());
        }

        /// <summary>
        /// Runs the rest of a loop body on behalf of its loop. Break edges become silent edges to
        /// termination with the first destination's assignments, as in Visit(Loop). A terminated
        /// destination returns to the loop construct's location with its target assignments
        /// appended, and an unfinished one is wrapped in a new AuxDo for the same loop. Time
        /// progress and transient values are those of the body.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(AuxDo element)
        {
            var uniqueState = this.GetLocation(element);

            var expandedLoc = this.ExpandLocation(element.Behaviour);

            var edges = Array.ConvertAll(expandedLoc.Edges,
                e =>
                {
                    if (e.Label != null && this.reverseEdgeLabels[e.Label].Item1 == ActionSymbol.BreakAction)
                    {
                        var destinations = new[]
                        {
                            new Destination(this.GetLocation(TerminatedProcess.Termination), new CommentedExpression(new NumericValue(new Rational(1), element.Location), null), e.Destinations[0].Assignments, e.Destinations[0].SourceLocation, e.Destinations[0].Comment)
                        };

                        var edge = new Edge(this.GetEdgeLabel(PelrifenEdgeLabel.Silent, SyncRole.Sync), e.Rate, e.Guard, destinations, e.SourceLocation);

                        this.deadlines.Add(edge, this.deadlines.GetOrCreateValue(e));
                        return edge;
                    }
                    else
                    {
                        var destinations = Array.ConvertAll(e.Destinations,
                        d =>
                        {
                            if (d.TargetNode.IsSuccessfullyTerminated())
                            {
                                var loopBehaviour = element.LoopBehaviour;
                                return new Destination(this.GetLocation(loopBehaviour), d.Probability, d.Assignments.Concat(loopBehaviour.GetAssignments(this.targetAssignmentsIndex)).ToArray(), d.SourceLocation, d.Comment);
                            }
                            var auxDo = new AuxDo(Lookup(d.TargetNode), element.LoopBehaviour, element.Location);
                            return new Destination(this.GetLocation(auxDo), d.Probability, d.Assignments, d.SourceLocation, d.Comment);
                        });

                        var edge = new Edge(e.Label, e.Rate, e.Guard, destinations, e.SourceLocation);

                        this.deadlines.Add(edge, this.deadlines.GetOrCreateValue(e));
                        return edge;
                    }
                });

            uniqueState.Finalize(expandedLoc.TimeProgress, expandedLoc.TransientValues, edges);
        }

        /// <summary>
        /// Passes the behaviour through: time progress, transient values and edges are taken over,
        /// and the edges are copied only so each copy can carry its own deadline entry.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(NamedBehaviour element)
        {
            // It's not actually necessary to GetLocation() for a named behaviour, just passing it through
            // would allow the DEA to use whatever's inside. But for now, keep the structure allowing a new location.
            var uniqueState = this.GetLocation(element);

            var expandedLoc = this.ExpandLocation(element.Behaviour);

            var edges = Array.ConvertAll(expandedLoc.Edges,
                e =>
                {
                    var edge = new Edge(e.Label, e.Rate, e.Guard, e.Destinations, e.SourceLocation);

                    this.deadlines.Add(edge, this.deadlines.GetOrCreateValue(e));
                    return edge;
                });

            uniqueState.Finalize(expandedLoc.TimeProgress, expandedLoc.TransientValues, edges);
        }

        /// <summary>
        /// Binary parallel composition. The alphabet of each side is mapped to automaton labels and
        /// turned into sync vectors plus input-enabled labels, and GetParallelSyncVectors combines
        /// them with the synchronisation alphabet, passing 1 for each side. ExploreParallel then
        /// builds this location's edges, asking the first lambda for the location of each pair of
        /// successor locations.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "This method is an unusually convenient structure to maintain.")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(Parallel element)
        {
            var elementLoc = this.GetLocation(element);
            // Both sides are expanded eagerly because the composition works from their first
            // edges.
            var b1Loc = this.ExpandLocation(element.FirstBehaviour);
            var b2Loc = this.ExpandLocation(element.SecondBehaviour);

            var b1SyncVectors = ParallelHelpers.GetSyncVectorsAndInputEnabledLabels(
                element.FirstBehaviour.Alphabet.SelectMany(mel => this.edgeLabels[mel].Labels),
                this.reverseEdgeLabels, element.FirstBehaviour.Location);
            var b2SyncVectors = ParallelHelpers.GetSyncVectorsAndInputEnabledLabels(
                element.SecondBehaviour.Alphabet.SelectMany(mel => this.edgeLabels[mel].Labels),
                this.reverseEdgeLabels, element.SecondBehaviour.Location);

            var syncVectors = ParallelHelpers.GetParallelSyncVectors(1, b1SyncVectors.Item1, 1, b2SyncVectors.Item1, element.SynchronizationAlphabet,
                this.edgeLabels, this.reverseEdgeLabels, element.Location);

            // The deadline of each new edge combines the deadlines of its synchronising edges, and
            // falls back to false when CombineDeadlines gets none and returns null.
            ParallelComposition.ExploreParallel(elementLoc,
                new[] { b1Loc, b2Loc }, syncVectors, new[] { b1SyncVectors.Item2, b2SyncVectors.Item2 },
                locComb =>
                {
                    // Returning to the starting pair maps back to this location, which closes
                    // cycles. Otherwise, if both sides have terminated, so has the composition;
                    // any other pair becomes a new Parallel of the two remaining constructs with
                    // the same synchronisation alphabet.
                    if (!ReferenceEquals(locComb[0], b1Loc) || !ReferenceEquals(locComb[1], b2Loc))
                    {
                        if (locComb[0].IsSuccessfullyTerminated() && locComb[1].IsSuccessfullyTerminated())
                        {
                            return this.GetLocation(TerminatedProcess.Termination);
                        }

                        return this.GetLocation(new Parallel(Lookup(locComb[0]), Lookup(locComb[1]), element.SynchronizationAlphabet, element.Location));
                    }
                    return elementLoc;
                },
                (synchronisingEdges, newEdge) => this.deadlines.Add(newEdge, this.CombineDeadlines(synchronisingEdges, this.deadlines, this.reverseEdgeLabels) ?? new BooleanValue(false, newEdge.SourceLocation)));
        }

        /// <summary>
        /// Composition of any number of behaviours, driven by the construct's own sync vectors. It
        /// works like Visit(Parallel), but passes no input-enabled labels (an empty array).
        /// Successor locations are chosen in the same three cases: the starting tuple maps back
        /// here, all terminated maps to termination, and any other tuple becomes a new
        /// SyncVectorParallel.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(SyncVectorParallel element)
        {
            var elementLoc = this.GetLocation(element);
            // Every component is expanded eagerly; together their locations form the starting
            // tuple that the naming lambda compares against.
            var elementBehaviourStates = element.Behaviours.SelectArray(this.ExpandLocation);
            var syncVectors = ParallelHelpers.TransformSyncVectors(element.SyncVectors, this.edgeLabels);

            ParallelComposition.ExploreParallel(elementLoc,
                elementBehaviourStates, syncVectors, new EdgeLabel[0][],
                locComb =>
                {
                    // SequenceEqual compares with Equals, whereas Visit(Parallel) compares with
                    // reference equality.
                    if (locComb.SequenceEqual(elementBehaviourStates))
                    {
                        return elementLoc;
                    }
                    if (locComb.All(ExplorerExtensions.IsSuccessfullyTerminated))
                    {
                        return this.GetLocation(TerminatedProcess.Termination);
                    }
                    return this.GetLocation(new SyncVectorParallel(locComb.SelectArray(lc => Lookup(lc)), element.SyncVectors, element.Location));
                },
                (synchronisingEdges, newEdge) => this.deadlines.Add(newEdge, this.CombineDeadlines(synchronisingEdges, this.deadlines, this.reverseEdgeLabels) ?? new BooleanValue(false, newEdge.SourceLocation)));
        }

        /// <summary>
        /// Computes the deadline of an edge that arises from several synchronising edges. No edges
        /// give null, and a single edge keeps its own deadline. With more edges, all labels must
        /// share one sync mode and that mode must not be None. A violation is reported through the
        /// handler, yet a combined deadline is still returned. The parameters are always the
        /// matching fields.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private Expression CombineDeadlines(Edge[] edges, ConditionalWeakTable<Edge, Expression> deadlines, Dictionary<EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels)
        {
            if (edges.Length == 0)
            {
                return null;
            }

            if (edges.Length == 1)
            {
                return deadlines.GetOrCreateValue(edges[0]);
            }

            var syncMode = reverseEdgeLabels[edges[0].Label].Item1.SyncMode;
            if (syncMode == SyncMode.None)
            {
                this.errorHandler(string.Empty, "Invalid synchronisation.", Severity.Error, edges[0].SourceLocation);
            }

            for (var i = 1; i < edges.Length; i++)
            {
                if (reverseEdgeLabels[edges[i].Label].Item1.SyncMode != syncMode)
                {
                    this.errorHandler(string.Empty, "Only actions of the same type may synchronise.", Severity.Error, edges[i].SourceLocation);
                }
            }

            // GetOrCreateValue adds a default entry for an edge that has no deadline yet instead
            // of failing.
            var deadlineExpressions = edges.Select(e => deadlines.GetOrCreateValue(e));
            
            if (syncMode != SyncMode.PelrifenPatient)
            {
                // In binary / broadcast mode, all deadlines have to be met by the synchronised transition.
                return deadlineExpressions.ImplodeDNF(null);
            }

            // In "Pelrifen mode", at least one deadline has to be enabled for the synchronised transition.
            return deadlineExpressions.ImplodeCNF(null);
        }

        /// <summary>
        /// Attaches a probability distribution to a single action. The action's construct is
        /// expanded, and its first edge supplies label, rate, guard and deadline, while the
        /// destinations are rebuilt from the weighted alternatives. Weights are divided by their
        /// symbolic sum, unless that sum reduces to the constant 1. The location has time progress
        /// true, no transient values and exactly this one edge.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        [SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly", Justification = "Managed to hit the sweet spot between convenient and confusing :-).")]
        private void Visit(ProbabilisticAlternative element)
        {
            var elementState = this.GetLocation(element);

            // Only the first edge is used; its own destinations are discarded and replaced below.
            var originalEdge = this.ExpandLocation(element.Action).Edges[0];

            // Find the common denominator of the expressions; whenever possible, we prefer numeric values.
            var dict = new Dictionary<Expression, (int, Rational)>(); // Expression | Position | Factor
            // numericPart collects the sum of all constant terms, and dict the coefficient of
            // every other term with the position of its first occurrence; terms whose coefficients
            // cancel out are removed.
            var numericPart = new Rational(0);
            foreach (var wAlt in element.WeightedAlternatives)
            {
                Explorer.CollectAdditionAndSubtraction(wAlt.Weight, dict, ref numericPart, new Rational(1));
            }

            Expression commonDenominator = null;
            // Example: weights 1, 2 and x give numericPart 3 and {x: (0, 1)}, so the denominator
            // is 3 + 1*x, up to simplification by Combine, and the probabilities are 1/(3 + x),
            // 2/(3 + x) and x/(3 + x). Weights 1/4 and 3/4 sum to the constant 1 and are used as
            // they are.
            var cDenIsConst = dict.Count == 0 && numericPart == 1;
            if (!cDenIsConst)
            {
                commonDenominator = new NumericValue(numericPart, element.Location);

                // Terms are added in order of first occurrence, so the denominator does not depend
                // on dictionary enumeration order.
                foreach (var kvp2 in dict.OrderBy(kvp2 => kvp2.Value.Item1))
                {
                    commonDenominator = Addition.Combine(commonDenominator, Multiplication.Combine(new NumericValue(kvp2.Value.Item2, kvp2.Key.Location), kvp2.Key));
                }
            }

            var successors = new List<Destination>(element.WeightedAlternatives.Length);

            foreach (var wAlt in element.WeightedAlternatives)
            {
                // Only a location is obtained here; ExpandLocation queues it through the finished
                // edge.
                var targetLocation = this.GetLocation(wAlt.Behaviour);

                // When the weights already sum to 1, each weight is its probability without a
                // division.
                var wAltProb = cDenIsConst ? wAlt.Weight : new Division(wAlt.Weight, commonDenominator, element.Location);

                var assignments = Array.ConvertAll(wAlt.Assignments, assgn =>
                    {
                        // Synchronised actions keep their assignments as written. For other roles,
                        // an assignment with a nonzero index is reported as an error that names
                        // the action's sync mode, and that step throws NotSupportedException if
                        // the mode is neither binary nor broadcast. Every such assignment is then
                        // re-indexed to ReceiveAssignmentsIndex or SendAssignmentsIndex.
                        if (element.Action.SyncRole == SyncRole.Sync)
                        {
                            return assgn;
                        }
                        
                        if (assgn.Index != 0)
                        {
                            var which = element.Action.Action.SyncMode == SyncMode.Binary ? "binary" : element.Action.Action.SyncMode == SyncMode.Broadcast ? "broadcast" : throw new NotSupportedException();
                            this.errorHandler(string.Empty, "Indexed assignments cannot be used with " + which + " actions.", Severity.Error, assgn.Location);
                        }
                        return new Assignment(assgn.Left, assgn.Right, (element.Action.SyncRole == SyncRole.Receive) ? ReceiveAssignmentsIndex : SendAssignmentsIndex, assgn.Location, assgn.Comment);
                    });

                // Alternatives that lead to the same location with the same assignments, in any
                // order, are merged into one destination whose probability is the sum of both and
                // whose source locations are merged.
                var existingIndex = -1;
                for (var i = 0; i < successors.Count; i++)
                {
                    if (successors[i].TargetNode.Equals(targetLocation) &&
                        successors[i].Assignments.UnsequencedEquals(assignments))
                    {
                        existingIndex = i;
                        break;
                    }
                }

                if (existingIndex >= 0)
                {
                    successors[existingIndex] = new Destination(targetLocation, new CommentedExpression(new Addition(wAltProb, successors[existingIndex].Probability.Expression, element.Location), null), assignments, 
                        successors[existingIndex].SourceLocation.Merge(wAlt.Location));
                }
                else
                {
                    // A new destination also gets the target behaviour's target assignments after
                    // the alternative's own.
                    var resultingAssignments = wAlt.Behaviour.GetAssignments(this.targetAssignmentsIndex).ToList();
                    successors.Add(new Destination(targetLocation, new CommentedExpression(wAltProb, null), assignments.Concat(resultingAssignments).ToArray(), wAlt.Location));
                }
            }

            var edge = new Edge(originalEdge.Label, originalEdge.Rate, originalEdge.Guard, successors.ToArray(), originalEdge.SourceLocation);

            this.deadlines.Add(edge, this.deadlines.GetOrCreateValue(originalEdge));

            elementState.Finalize(new CommentedExpression(new BooleanValue(true, element.Location), null), new Assignment[0], new[] { edge });
        }

        /// <summary>
        /// Inlines a process's behaviour at the call site after notifying the callback. An edge
        /// becomes silent if its language label is one of the process's actions, or an exception
        /// symbol among its exceptions; all other edges keep their label. Unless the process lists
        /// no actions and no exceptions, each destination that has not terminated is wrapped in a
        /// Relabeling built from those labels, so later steps are treated the same way. Deadlines,
        /// time progress and transient values are carried over.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(ProcessCall element)
        {
            var uniqueState = this.GetLocation(element);

            var processSymbol = element.Process;

            this.callbacks.ProcessCalled(processSymbol);

            // The behaviour is expanded directly, so its first edges appear under the call
            // location; the callback has already fired by then.
            var expandedLoc = this.ExpandLocation(processSymbol.Behaviour);

            var edges = new Edge[expandedLoc.Edges.Length];
            for (var i = 0; i < expandedLoc.Edges.Length; i++)
            {
                var orgEdge = expandedLoc.Edges[i];
                var dsts = new Destination[orgEdge.Destinations.Length];

                for (var j = 0; j < orgEdge.Destinations.Length; j++)
                {
                    var d = orgEdge.Destinations[j];

                    // Nothing is listed for hiding, or the destination has terminated, so it is
                    // kept as it is.
                    if ((processSymbol.Actions.Length == 0 && processSymbol.Exceptions.Length == 0) || d.TargetNode.IsSuccessfullyTerminated())
                    {
                        dsts[j] = d;
                    }
                    else
                    {
                        var hiddenLabels = new List<PelrifenEdgeLabel>(processSymbol.Actions.Length + processSymbol.Exceptions.Length);
                        hiddenLabels.AddRange(processSymbol.Actions);
                        hiddenLabels.AddRange(processSymbol.Exceptions);

                        dsts[j] = new Destination(this.GetLocation(new Relabeling(hiddenLabels.ToArray(), Lookup(d.TargetNode), element.Location)), d.Probability, d.Assignments, d.SourceLocation, d.Comment);
                    }
                }

                // Check whether edge is subject to hiding and compute resulting label.
                var edgeLabel = orgEdge.Label == null ? PelrifenEdgeLabel.Silent : this.reverseEdgeLabels[orgEdge.Label].Item1;
                var exceptionSymbol = edgeLabel as ExceptionSymbol;

                // An exception label is hidden only if it is an ExceptionSymbol listed among the
                // process's exceptions; any other label is checked against the actions.
                if (processSymbol.Actions.Contains(edgeLabel) || (exceptionSymbol != null && processSymbol.Exceptions.Contains(exceptionSymbol)))
                {
                    // Hide edge.
                    edges[i] = new Edge(this.GetEdgeLabel(PelrifenEdgeLabel.Silent, SyncRole.Sync), orgEdge.Rate, orgEdge.Guard, dsts, orgEdge.SourceLocation);
                }
                else
                {
                    edges[i] = new Edge(orgEdge.Label, orgEdge.Rate, orgEdge.Guard, dsts, orgEdge.SourceLocation);
                }

                this.deadlines.Add(edges[i], this.deadlines.GetOrCreateValue(orgEdge));
            }

            uniqueState.Finalize(expandedLoc.TimeProgress, expandedLoc.TransientValues, edges);
        }

        /// <summary>
        /// Sets the rate of every first edge to the rate expression. Destinations are not wrapped,
        /// so only this step gets the rate. An existing rate equal to one is accepted, because
        /// action, error and throw edges carry rate 1 in CTMC and CTMDP models. Any other existing
        /// rate is reported as a nested rate construct and is still overwritten.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(Rate element)
        {
            var uniqueState = this.GetLocation(element);

            var expandedLoc = this.ExpandLocation(element.Behaviour);

            var edges = Array.ConvertAll(expandedLoc.Edges,
                e =>
                {
                    if (e.Rate != null)
                    {
                        if (!NumericValue.One.Equals(e.Rate.Expression))
                        {
                            this.errorHandler.Invoke(string.Empty, "The \"rate\" construct cannot be nested.", Severity.Error, element.Location);
                        }
                    }

                    var edge = new Edge(e.Label, new CommentedExpression(element.RateExpression, null), e.Guard, e.Destinations, e.SourceLocation);

                    this.deadlines.Add(edge, this.deadlines.GetOrCreateValue(e));
                    return edge;
                });

            uniqueState.Finalize(expandedLoc.TimeProgress, expandedLoc.TransientValues, edges);
        }

        /// <summary>
        /// Composes two relabeling maps, applying first before second. A key of first maps to
        /// second's image of its target when second has one, otherwise to its own target, and keys
        /// found only in second are added as they are. Example: first {a → b} and second {b → c, d
        /// → e} give {a → c, b → c, d → e}.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private static IDictionary<PelrifenEdgeLabel, PelrifenEdgeLabel> MergeMaps(IDictionary<PelrifenEdgeLabel, PelrifenEdgeLabel> first, IDictionary<PelrifenEdgeLabel, PelrifenEdgeLabel> second)
        {
            // Holds the keys of first; the second loop uses it to skip keys already handled.
            var overlappingKeys = new HashSet<PelrifenEdgeLabel>();
            overlappingKeys.UnionWith(first.Keys);

            var mergedDict = new Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabel>();

            foreach (var actionLabel in overlappingKeys)
            {
                if (second.ContainsKey(first[actionLabel]))
                {
                    mergedDict.Add(actionLabel, second[first[actionLabel]]);
                }
                else
                {
                    mergedDict.Add(actionLabel, first[actionLabel]);
                }
            }

            foreach (var actionLabel in second.Keys)
            {
                if (!overlappingKeys.Contains(actionLabel))
                {
                    mergedDict.Add(actionLabel, second[actionLabel]);
                }
            }

            return mergedDict;
        }

        /// <summary>
        /// Renames edge labels through the relabeling map. A directly nested Relabeling is
        /// collapsed by expanding its behaviour and merging the two maps, inner map first. Each
        /// edge's language label, or silent for a null label, is mapped when present in the map and
        /// keeps its original sync role. Destinations that have not terminated are wrapped again,
        /// and a Relabeling already found there is merged with this map rather than wrapped in a
        /// second one.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(Relabeling element)
        {
            var uniqueState = this.GetLocation(element);

            // The map takes language labels to language labels; the silent label is looked up like
            // any other.
            var relabelMap = element.GetMap();

            Location expandedLoc;
            var relabeling = element.Behaviour as Relabeling;
            if (relabeling != null)
            {
                // Only one nested level is collapsed here; a deeper Relabeling is collapsed in
                // turn when this expansion visits it.
                expandedLoc = this.ExpandLocation(relabeling.Behaviour);
                relabelMap = MergeMaps(relabeling.GetMap(), relabelMap);
            }
            else
            {
                expandedLoc = this.ExpandLocation(element.Behaviour);
            }

            var edges = new Edge[expandedLoc.Edges.Length];
            for (var i = 0; i < expandedLoc.Edges.Length; i++)
            {
                var orgEdge = expandedLoc.Edges[i];

                // Check whether edge is subject to relabeling and compute resulting label.
                var oldLabel = orgEdge.Label == null ? Pair.Create(PelrifenEdgeLabel.Silent, SyncRole.Sync) : this.reverseEdgeLabels[orgEdge.Label];

                // Labels absent from the map are kept.
                var l = relabelMap.ContainsKey(oldLabel.Item1) ? relabelMap[oldLabel.Item1] : oldLabel.Item1;

                var dsts = new Destination[orgEdge.Destinations.Length];

                for (var j = 0; j < orgEdge.Destinations.Length; j++)
                {
                    var d = orgEdge.Destinations[j];
                    var underlyingConstruct = Lookup(d.TargetNode);

                    if (d.TargetNode.IsSuccessfullyTerminated())
                    {
                        dsts[j] = d;
                    }
                    else
                    {
                        var relabel = underlyingConstruct as Relabeling;
                        if (relabel != null)
                        {
                            var mergedMap = MergeMaps(relabel.GetMap(), relabelMap);
                            dsts[j] = new Destination(this.GetLocation(new Relabeling(mergedMap, relabel.Behaviour, element.Location)), d.Probability, d.Assignments, d.SourceLocation, d.Comment);
                        }
                        else
                        {
                            var newState = new Relabeling(relabelMap, underlyingConstruct, element.Location);
                            dsts[j] = new Destination(this.GetLocation(newState), d.Probability, d.Assignments, d.SourceLocation, d.Comment);
                        }
                    }
                }

                // This has to go after dsts are calculated since successors can map to different actions than predecessors.
                edges[i] = new Edge(this.GetEdgeLabel(l, oldLabel.Item2), orgEdge.Rate, orgEdge.Guard, dsts, orgEdge.SourceLocation);

                this.deadlines.Add(edges[i], this.deadlines.GetOrCreateValue(orgEdge));
            }

            uniqueState.Finalize(expandedLoc.TimeProgress, expandedLoc.TransientValues, edges);
        }

        /// <summary>
        /// Drops the first edges whose pair of label and role is in the restricted set; silent
        /// edges are never dropped. Surviving edges keep label, rate and guard. Their destinations
        /// that have not terminated are wrapped in a new Restrict, so the restriction holds until
        /// termination. Labels and Roles are paired by index.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(Restrict element)
        {
            var uniqueState = this.GetLocation(element);

            var expandedLoc = this.ExpandLocation(element.Behaviour);

            // Ignore edges subject to restriction.
            var restrictedActions = new HashSet<Pair<PelrifenEdgeLabel, SyncRole>>(element.Labels.Select((l, i) => Pair.Create(l, element.Roles[i])));

            var edges = expandedLoc.Edges.Where(e => e.Label == null || !restrictedActions.Contains(this.reverseEdgeLabels[e.Label])).Select(e =>
            {
                var dsts = Array.ConvertAll(e.Destinations,
                    d =>
                    {
                        if (d.TargetNode.IsSuccessfullyTerminated())
                        {
                            return d;
                        }

                        return new Destination(this.GetLocation(new Restrict(Lookup(d.TargetNode), element.Labels, element.Roles, element.Location)),
                            d.Probability, d.Assignments, d.SourceLocation, d.Comment);
                    });

                var edge = new Edge(e.Label, e.Rate, e.Guard, dsts, e.SourceLocation);

                this.deadlines.Add(edge, this.deadlines.GetOrCreateValue(e));
                return edge;
            }).ToArray();

            uniqueState.Finalize(expandedLoc.TimeProgress, expandedLoc.TransientValues, edges);
        }

        /// <summary>
        /// Runs First, then Next. First's edges are kept. A destination where First terminated goes
        /// straight to Next's location, with Next's target assignments appended and Next's source
        /// location, and any other destination becomes a Sequence of the remaining construct and
        /// Next. Next's own edges therefore come from expanding its location off the agenda, and
        /// this location takes First's time progress and transient values.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(Sequence element)
        {
            var uniqueState = this.GetLocation(element);

            var expandedLoc = this.ExpandLocation(element.First);

            var edges = new Edge[expandedLoc.Edges.Length];
            for (var i = 0; i < expandedLoc.Edges.Length; i++)
            {
                var orgEdge = expandedLoc.Edges[i];
                var dsts = new Destination[orgEdge.Destinations.Length];

                for (var j = 0; j < orgEdge.Destinations.Length; j++)
                {
                    var d = orgEdge.Destinations[j];

                    if (d.TargetNode.IsSuccessfullyTerminated())
                    {
                        // Next's target assignments are performed on the same step that leaves
                        // First.
                        var combinedAssignments = d.Assignments.Concat(element.Next.GetAssignments(this.targetAssignmentsIndex)).ToArray();
                        dsts[j] = new Destination(this.GetLocation(element.Next), d.Probability, combinedAssignments, element.Next.Location, d.Comment);
                    }
                    else
                    {
                        dsts[j] = new Destination(this.GetLocation(new Sequence(Lookup(d.TargetNode), element.Next, element.Location)), d.Probability, d.Assignments, d.SourceLocation, d.Comment);
                    }
                }

                edges[i] = new Edge(orgEdge.Label, orgEdge.Rate, orgEdge.Guard, dsts, orgEdge.SourceLocation);

                this.deadlines.Add(edges[i], this.deadlines.GetOrCreateValue(orgEdge));
            }

            uniqueState.Finalize(expandedLoc.TimeProgress, expandedLoc.TransientValues, edges);
        }

        /// <summary>
        /// A deadlock: no edges and time progress true, so time may pass forever.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(StopProcess element)
        {
            var uniqueState = this.GetLocation(element);

            uniqueState.Finalize(new CommentedExpression(new BooleanValue(true, element.Location), null), new Assignment[0], new Edge[0]);
        }

        /// <summary>
        /// Same shape as a stop; the other Visits tell the two apart with IsSuccessfullyTerminated
        /// and pass terminated destinations through unwrapped.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(TerminatedProcess element)
        {
            var uniqueState = this.GetLocation(element);

            uniqueState.Finalize(new CommentedExpression(new BooleanValue(true, element.Location), null), new Assignment[0], new Edge[0]);
        }

        /// <summary>
        /// Raises an exception as an action. It builds one edge labelled with the exception in the
        /// sync role, leading with probability 1 to an error process location. The deadline is
        /// false, the rate is 1 for CTMC and CTMDP, and time progress is true. An enclosing
        /// TryCatch that catches the exception redirects this edge to its handler.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(Throw element)
        {
            var elementState = this.GetLocation(element);

            var errProcess = new ErrorProcess(element.Location);
            // The error location is expanded immediately rather than left to the agenda.
            var errorState = this.ExpandLocation(errProcess);

            var destinations = new[]
                {
                    new Destination(errorState, new CommentedExpression(new NumericValue(new Rational(1), element.Location), null), new Assignment[0], element.Location)
                };

            CommentedExpression rate = null;
            if (this.modelType == ModelType.CTMC || this.modelType == ModelType.CTMDP)
            {
                rate = new CommentedExpression(new NumericValue(new Rational(1), element.Location), null);
            }

            var edge = new Edge(this.GetEdgeLabel(element.Exception, SyncRole.Sync), rate, new CommentedExpression(new BooleanValue(true, element.Location), null), destinations, element.Location);

            this.deadlines.Add(edge, new BooleanValue(false, element.Location));

            elementState.Finalize(new CommentedExpression(new BooleanValue(true, element.Location), null), new Assignment[0], new[] { edge });
        }

        /// <summary>
        /// Sends caught exceptions to their handlers. An edge whose label is a caught exception
        /// becomes a silent edge with probability 1 to the handler's location, carrying only the
        /// handler's target assignments, and the original destinations are dropped. Other edges
        /// keep their label and comment; a terminated destination goes to the termination location
        /// and any other is wrapped in a new TryCatch with the same handlers.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(TryCatch element)
        {
            var uniqueState = this.GetLocation(element);

            var expandedLoc = this.ExpandLocation(element.Behaviour);

            var exceptionHandlers = new Dictionary<Symbol, Construct>();
            // Exceptions and catch blocks are paired by index; when an exception appears twice,
            // the later block wins.
            for (var i = 0; i < element.CaughtExceptions.Length; i++)
            {
                exceptionHandlers[element.CaughtExceptions[i]] = element.CatchBlocks[i];
            }

            var edges = new Edge[expandedLoc.Edges.Length];
            for (var i = 0; i < expandedLoc.Edges.Length; i++)
            {
                var orgEdge = expandedLoc.Edges[i];

                // Silent edges give null and are never caught.
                var edgeLabel = orgEdge.Label != null ? this.reverseEdgeLabels[orgEdge.Label].Item1 : null;

                if (edgeLabel != null && exceptionHandlers.ContainsKey(edgeLabel))
                {
                    // Jump to exception handler
                    var handler = exceptionHandlers[edgeLabel];
                    // The handler's location is that of the catch block itself, not a wrapped
                    // TryCatch, so exceptions raised inside a handler are not caught by this
                    // construct.
                    var euState = this.GetLocation(handler);
                    var ehAssignment = handler.GetAssignments(this.targetAssignmentsIndex);

                    var edgeDestinations = new[]
                    {
                        new Destination(euState, new CommentedExpression(new NumericValue(new Rational(1), element.Location), null), ehAssignment.ToArray(), handler.Location)
                    };

                    edges[i] = new Edge(this.GetEdgeLabel(PelrifenEdgeLabel.Silent, SyncRole.Sync), orgEdge.Rate, orgEdge.Guard, edgeDestinations, orgEdge.SourceLocation, orgEdge.Comment);
                }
                else
                {
                    // Retain old behaviour.
                    var destinations = new Destination[orgEdge.Destinations.Length];

                    for (var j = 0; j < orgEdge.Destinations.Length; j++)
                    {
                        var d = orgEdge.Destinations[j];

                        if (d.TargetNode.IsSuccessfullyTerminated())
                        {
                            // Termination inside the try block ends the whole construct, so the
                            // destination becomes the shared termination location.
                            destinations[j] = new Destination(this.GetLocation(TerminatedProcess.Termination), d.Probability, d.Assignments, d.SourceLocation, d.Comment);
                        }
                        else
                        {
                            destinations[j] = new Destination(this.GetLocation(new TryCatch(Lookup(d.TargetNode), element.CaughtExceptions, element.CatchBlocks, element.Location)), d.Probability, d.Assignments, d.SourceLocation, d.Comment);
                        }
                    }

                    edges[i] = new Edge(orgEdge.Label, orgEdge.Rate, orgEdge.Guard, destinations, orgEdge.SourceLocation, orgEdge.Comment);
                }

                this.deadlines.Add(edges[i], this.deadlines.GetOrCreateValue(orgEdge));
            }

            uniqueState.Finalize(expandedLoc.TimeProgress, expandedLoc.TransientValues, edges);
        }

        /// <summary>
        /// Makes the first step urgent under the condition. A condition of false changes nothing,
        /// and destinations are not wrapped, so later steps are unaffected. An edge counts as
        /// non-synchronising when it is silent or its sync mode is None.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(Urgent element)
        {
            var uniqueState = this.GetLocation(element);

            var expandedLoc = this.ExpandLocation(element.Behaviour);

            // Computed once for all edges, so a single non-synchronising edge changes how urgency
            // is expressed for every edge of the location.
            var hasNonSynchronisingEdge = expandedLoc.Edges.Any(e => e.Label == null || this.reverseEdgeLabels[e.Label].Item1.SyncMode == SyncMode.None);

            // If all edges synchronise, urgency is expressed through the deadlines of the edges;
            // otherwise it is enforced through the invariant below.
            var edges = Array.ConvertAll(expandedLoc.Edges,
                e =>
                {
                    var newGuard = (hasNonSynchronisingEdge || BooleanValue.False.Equals(element.Condition)) ? this.deadlines.GetOrCreateValue(e) : BooleanOr.Combine(this.deadlines.GetOrCreateValue(e), element.Condition);
                    var edge = new Edge(e.Label, e.Rate, e.Guard, e.Destinations, e.SourceLocation, e.Comment);
                    this.deadlines.Add(edge, newGuard);
                    return edge;
                });

            var invariant = expandedLoc.TimeProgress;
            if (hasNonSynchronisingEdge && !BooleanValue.False.Equals(element.Condition))
            {
                var transformedCondition = DeadlinesToInvariants.TransformDeadline(element.Condition, this.errorHandler);
                // When TransformDeadline yields null, the time progress condition stays as it was.
                if (transformedCondition != null)
                {
                    invariant = new CommentedExpression(BooleanAnd.Combine(expandedLoc.TimeProgress.Expression, transformedCondition),
                        invariant.SourceLocation.Merge(element.Condition.Location), invariant.Comment);
                }
            }

            uniqueState.Finalize(invariant, expandedLoc.TransientValues, edges);
        }

        /// <summary>
        /// Adds the transient values derived from the condition to this location only; edges are
        /// copied unchanged and destinations are not wrapped. If GetTransientValues rejects the
        /// condition it returns null, and only the behaviour's transient values remain.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(With element)
        {
            var uniqueState = this.GetLocation(element);

            var expandedLoc = this.ExpandLocation(element.Behaviour);

            // It's not actually necessary to GetLocation() for a with, just passing it through
            // would allow the DEA to use whatever's inside. But for now, keep the structure allowing a new location.
            var edges = Array.ConvertAll(expandedLoc.Edges,
                e =>
                {
                    var edge = new Edge(e.Label, e.Rate, e.Guard, e.Destinations, e.SourceLocation);
                    this.deadlines.Add(edge, this.deadlines.GetOrCreateValue(e));
                    return edge;
                });

            var element_tv = this.GetTransientValues(element.Condition);

            uniqueState.Finalize(expandedLoc.TimeProgress, CombineTransientValues(expandedLoc.TransientValues, element_tv), edges);
        }

        /// <summary>
        /// Like With, except that destinations that have not terminated are wrapped in a new
        /// StaticWith, so the transient values hold in every location until termination. When the
        /// condition was rejected and the values are null, destinations are left unwrapped.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private void Visit(StaticWith element)
        {
            var uniqueState = this.GetLocation(element);

            var expandedLoc = this.ExpandLocation(element.Behaviour);

            var elementTransientValues = this.GetTransientValues(element.Condition);

            var edges = Array.ConvertAll(expandedLoc.Edges,
                e =>
                {
                    var destinations = Array.ConvertAll(e.Destinations,
                        d =>
                        {
                            if (d.TargetNode.IsSuccessfullyTerminated())
                            {
                                return d;
                            }

                            return new Destination(
                                elementTransientValues == null ? d.TargetNode : this.GetLocation(new StaticWith(element.Condition, Lookup(d.TargetNode), element.Location)),
                                d.Probability, d.Assignments, d.SourceLocation, d.Comment);
                        });

                    var edge = new Edge(e.Label, e.Rate, e.Guard, destinations, e.SourceLocation);

                    this.deadlines.Add(edge, this.deadlines.GetOrCreateValue(e));
                    return edge;
                });

            uniqueState.Finalize(expandedLoc.TimeProgress, CombineTransientValues(expandedLoc.TransientValues, elementTransientValues), edges);
        }

        /// <summary>
        /// Reads a with condition as a list of transient assignments. The condition is split into
        /// its conjuncts, and a bare transient Boolean variable b becomes b := true. An equality
        /// with a transient variable on either side becomes an assignment to that variable, flipped
        /// when needed, and every assignment gets withAssignmentsIndex. Any other conjunct, an
        /// equality without a transient variable, or a right side that mentions transient variables
        /// is reported, and the method returns null. Example: 3 == t and b gives [t := 3, b :=
        /// true].
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "errorHandler", Justification = "This method simply delegates to errorHandler.")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method is called after validating the arguments.")]
        private List<Assignment> GetTransientValues(Expression condition)
        {
            var element_tv = new List<Assignment>();

            var conjuncts = condition.Explode<BooleanAnd>();
            foreach (var conjunct in conjuncts)
            {
                var conjVarRef = conjunct as VariableReference;
                if (conjVarRef != null && conjVarRef.Variable.IsTransient && BooleanType.Instance.IsAssignableFrom(conjVarRef.Variable.Type))
                {
                    element_tv.Add(new Assignment(conjVarRef, new BooleanValue(true, conjVarRef.Location), this.withAssignmentsIndex, conjVarRef.Location));
                }
                else
                {
                    var equal = conjunct as Equal;
                    if (equal != null)
                    {
                        // Swap sides if required.
                        var left = equal.Left as VariableReference;
                        if (left == null || !left.Variable.IsTransient)
                        {
                            // Flip only swaps the operands; the second check below catches the
                            // case where neither side is a transient variable reference.
                            equal = (Equal)equal.Flip();
                        }

                        // Check again whether we have a transient variable on the left hand side.
                        left = equal.Left as VariableReference;
                        if (left == null || !left.Variable.IsTransient)
                        {
                            this.errorHandler(string.Empty, "The condition of a \"with\" construct must be a conjunction of equality comparisons for transient variables.", Severity.Error, equal.Left.Location);
                            return null;
                        }

                        // Check that the right hand side does not reference transient variables.
                        if (equal.Right.Variables.Any(v => v.IsTransient))
                        {
                            this.errorHandler(string.Empty, "A transient variable must not be compared with expressions referencing transient variables in the condition of a \"with\" construct.", Severity.Error, equal.Right.Location);
                            return null;
                        }

                        element_tv.Add(new Assignment(left, equal.Right, this.withAssignmentsIndex, equal.Location));
                    }
                    else
                    {
                        this.errorHandler(string.Empty, "The condition of a \"with\" construct must be a conjunction of equality comparisons for transient variables.", Severity.Error, conjunct.Location);
                        return null;
                    }
                }
            }

            return element_tv;
        }

        /// <summary>
        /// Decomposes a weight into a linear combination. Constants are summed into numericPart,
        /// and every other term is stored in dict with its accumulated coefficient and the position
        /// of its first occurrence. factor is the coefficient built up from enclosing operators,
        /// and the return value is the next free position, threaded through the recursion. Sums
        /// pass factor on, subtraction and unary minus negate it for their operand, and multiplying
        /// or dividing by a numeric operand scales it.
        /// </summary>
        [Pure]
        internal static int CollectAdditionAndSubtraction(Expression e, Dictionary<Expression, (int, Rational)> dict, ref Rational numericPart, Rational factor, int nextPosition = 0)
        {
            var add = e as Addition;
            if (add != null)
            {
                nextPosition = CollectAdditionAndSubtraction(add.Left, dict, ref numericPart, factor, nextPosition);
                return CollectAdditionAndSubtraction(add.Right, dict, ref numericPart, factor, nextPosition);
            }

            var sub = e as Subtraction;
            if (sub != null)
            {
                nextPosition = CollectAdditionAndSubtraction(sub.Left, dict, ref numericPart, factor, nextPosition);
                // Only the right operand of a subtraction is negated.
                return CollectAdditionAndSubtraction(sub.Right, dict, ref numericPart, -factor, nextPosition);
            }

            var un = e as UnaryMinus;
            if (un != null)
            {
                return CollectAdditionAndSubtraction(un.Expression, dict, ref numericPart, -factor, nextPosition);
            }

            // A product with neither operand numeric falls through and is stored whole as a single
            // term.
            var mul = e as Multiplication;
            if (mul != null)
            {
                var l1 = mul.Left as NumericValue;
                if (l1 != null)
                {
                    return CollectAdditionAndSubtraction(mul.Right, dict, ref numericPart, factor * l1.Value, nextPosition);
                }
                var l2 = mul.Right as NumericValue;
                if (l2 != null)
                {
                    return CollectAdditionAndSubtraction(mul.Left, dict, ref numericPart, factor * l2.Value, nextPosition);
                }
            }
            else
            {
                var div = e as Division;
                if (div != null)
                {
                    var l1 = div.Right as NumericValue;
                    if (l1 != null)
                    {
                        return CollectAdditionAndSubtraction(div.Left, dict, ref numericPart, factor / l1.Value, nextPosition);
                    }
                    // A numeric numerator other than 1 is pulled out, so 3 / x is recorded as 3
                    // times 1 / x and all multiples of 1 / x share one entry; a numerator of 1
                    // ends here and the whole division becomes a term.
                    var l2l = div.Left as NumericValue;
                    if (l2l != null && l2l.Value != 1)
                    {
                        return CollectAdditionAndSubtraction(new Division(new NumericValue(new Rational(1), div.Left.Location), div.Right, div.Location), dict, ref numericPart, factor * l2l.Value, nextPosition);
                    }
                }
                else
                {
                    var nv = e as NumericValue;
                    if (nv != null)
                    {
                        // Example: with factor -1/2, the constant 4 subtracts 2 from numericPart.
                        numericPart += factor * nv.Value;
                        return nextPosition;
                    }
                }
            }

            // Update dict.
            if (dict.ContainsKey(e))
            {
                // A term seen before keeps its original position and only its coefficient changes;
                // a coefficient that reaches 0 removes the term, so x - x leaves no entry.
                // Example: x + 2 - x / 2 yields numericPart 2 and {x: (0, 1/2)}.
                var kvp = dict[e];
                var kvp_key = kvp.Item1;
                var kvp_val = kvp.Item2;

                // Update existing entry (except nextPosition).
                kvp_val += factor;
                if (kvp_val == 0)
                {
                    dict.Remove(e);
                }
                else
                {
                    dict[e] = (kvp_key, kvp_val);
                }

                return nextPosition;
            }
            else
            {
                // Insert new entry.
                dict.Add(e, (nextPosition, factor));
                // The next new term gets the following position. Removed terms leave gaps, which
                // are harmless because positions are used only for ordering.
                return nextPosition + 1;
            }
        }
    }
}
