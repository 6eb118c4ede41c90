/*
 * Builds a symbolic automaton by exhaustively exploring a compiled automata network, then writes
 * that automaton out as a PHAVer model. FromAutomataNetwork compiles the network and reflectively
 * invokes the generic FromCompiledNetwork with the compiled state type. FromCompiledNetwork walks
 * every reachable state, turning each one into a SymbolicLocation with guarded, probabilistic
 * edges and per-location expression values, and returns null on cancellation or an invalid
 * probability sum. ToPhaver reads the finished locations, variables and initial states and emits
 * one automaton named aut, with an extra error location for forbidden states and a closing
 * reach_graph command. ProbabilitiesToWeights, SanitizeVariableName and the nested
 * PhaverOperatorInfo support that output.
 */
using Pelrifen.Expressions;
using Pelrifen.Exploration;
using Pelrifen.Exploration.Formulas;
using Pelrifen.IO;
using Pelrifen.Modularity;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Boolean = Pelrifen.Exploration.Formulas.Boolean;

namespace Pelrifen.Hybrid;

/// <summary>
/// The representation of an <see cref="HybridAutomaton">automaton</see> in the form of a symbolic automaton produced by the explorer analysis mode.
/// </summary>
internal sealed class SymbolicAutomaton
{
    #region Constructor

    /// <summary>
    /// Initialises a new instance of the <see cref="SymbolicAutomaton" /> class.
    /// </summary>
    /// <param name="locations">The symbolic locations of the automaton.</param>
    /// <param name="initialLocations">The initial locations of the automaton.</param>
    /// <param name="initialStates">The initial states of the automaton.</param>
    /// <param name="constantNames">The names of the constants in the automaton.</param>
    /// <param name="symbolicVariables">The names of the variables in the automaton.</param>
    public SymbolicAutomaton(SymbolicLocation[] locations, SymbolicLocation[] initialLocations, Formula initialStates,
        string[] constantNames, SymbolicVariableInfo[] symbolicVariables)
    {
        // A symbolic automaton needs at least one location and at least one initial location, so
        // an empty array for either is rejected with an ArgumentException, while an empty
        // constantNames array is accepted.
        ArgumentNullException.ThrowIfNull(locations, nameof(locations));
        if (locations.Length == 0) throw new ArgumentException();

        ArgumentNullException.ThrowIfNull(initialLocations, nameof(initialLocations));
        if (initialLocations.Length == 0) throw new ArgumentException();

        ArgumentNullException.ThrowIfNull(initialStates, nameof(initialStates));
        ArgumentNullException.ThrowIfNull(constantNames, nameof(constantNames));

        ArgumentNullException.ThrowIfNull(symbolicVariables, nameof(symbolicVariables));
        // Only discrete and clock variables are accepted; a variable of any other type makes
        // construction throw InvalidOperationException instead of ArgumentException, even though
        // the caller passed it as an argument.
        if (symbolicVariables.FirstOrDefault(svi => svi.Type != SymbolicVariableType.Discrete && svi.Type != SymbolicVariableType.Clock) != null)
        {
            throw new InvalidOperationException();
        }

        // The arrays are stored as given and are not copied, so later changes a caller makes to
        // them show through the Locations, InitialLocations, ConstantNames and SymbolicVariables
        // properties.
        this.Locations = locations;
        this.InitialLocations = initialLocations;
        this.InitialStates = initialStates;
        this.ConstantNames = constantNames;
        this.SymbolicVariables = symbolicVariables;
    }

    #endregion

    #region Static methods

    /// <summary>
    /// Constructs a symbolic automaton from an <see cref="AutomataNetwork" />.
    /// </summary>
    /// <param name="automataNetwork">The automata network.</param>
    /// <param name="expressions">The expressions used to record the values of expressions for each reachable state in <paramref name="automataNetwork" />.</param>
    /// <param name="operationState">A state object used to control the operation.</param>
    /// <param name="ceh">A method that is invoked whenever the operation produces a message.</param>
    /// <returns>The constructed symbolic automaton or <c>null</c> if the operation fails.</returns>
    public static SymbolicAutomaton? FromAutomataNetwork(AutomataNetwork automataNetwork, Expression[] expressions, OperationState operationState, ComponentErrorHandler ceh)
    {
        // Bind(2) yields two operation states: index 0 goes to network compilation and index 1 to
        // the symbolic exploration in FromCompiledNetwork. The outer operationState is marked
        // completed in the finally block whichever way the method exits.
        OperationState[] operationState2 = operationState.Bind(2);

        try
        {
            var configuration = new ExplorationConfiguration(ExplorationSamplingType.Off, ExplorationTimeType.Continuous);
            // FromCompiledNetwork is generic over the compiled state type, which exists only after
            // compilation, so it is found by reflection and wrapped with its remaining arguments
            // already bound. The expression index array holds one index per entry of expressions;
            // for three expressions it is [0, 1, 2].
            var networkGenericMethod = new NetworkGenericMethod(typeof(SymbolicAutomaton).GetMethod(nameof(FromCompiledNetwork), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!, null, new object[]
            {
                expressions.SelectArray((_, i) => i),
                operationState2[1],
                ceh.GetLocationErrorHandler(automataNetwork.Location)
            });

            CompiledNetwork compiledNetwork;
            try
            {
                // Compilation errors are reported through ceh at the point they occur, and the
                // method returns null, so a caller only sees the failure as a null result.
                compiledNetwork = NetworkCompilerHelper.Compile(automataNetwork, configuration, expressions, Array.Empty<Expression>(), null, null, null, operationState2[0], null);
            }
            catch (ErrorException e)
            {
                e.RaiseComponentError(ceh);
                return null;
            }

            try
            {
                // The generic parameter must be bound to the compiled state type before Invoke;
                // the instantiated network is then passed as the one argument that was not bound
                // in advance.
                networkGenericMethod.InstantiateGenericParameters(new Type[] { compiledNetwork.StateType });
                return (SymbolicAutomaton)networkGenericMethod.Invoke(compiledNetwork.Instantiate(true))!;
            }
            catch (ErrorException e)
            {
                e.RaiseComponentError(ceh);
                return null;
            }
            catch (ExplorationException e)
            {
                // Exploration errors are reported at their own location when they carry one, and
                // at the network's location otherwise.
                ceh(string.Empty, e.Message, Severity.Error, e.Location ?? automataNetwork.Location);
                return null;
            }
            catch (System.OverflowException)
            {
                ceh(string.Empty, "Value out of range (overflow).", Severity.Error, automataNetwork.Location);
                return null;
            }
            catch (IndexOutOfRangeException)
            {
                ceh(string.Empty, "Array index out of range.", Severity.Error, automataNetwork.Location);
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not reported as an error; the method simply returns null.
                return null;
            }
        }
        finally
        {
            operationState.MarkCompleted();
        }
    }

    /// <summary>
    /// Explores the reachable states depth-first and builds one SymbolicLocation for each distinct
    /// state value. The dictionary maps each state to its location, so a state reached along
    /// several paths becomes a single location, and the stack holds states whose edges are not yet
    /// built.
    /// </summary>
    private static SymbolicAutomaton? FromCompiledNetwork<T>(Network<T> network, int[] expressionIndices, OperationState operationState, LocationErrorHandler leh) where T : struct, IState<T>
    {
        // A cancellation request made before exploration starts returns null right away, before
        // any state is computed.
        if (operationState.CancellationToken.IsCancellationRequested)
        {
            return null;
        }

        var symbolicLocations = new Dictionary<T, SymbolicLocation>();
        var stateStack = new List<T>(); // used during construction of the symbolic locations

        T state;
        // The initial state is the root of the exploration, and its location is the only one
        // placed in the result's InitialLocations.
        network.GetInitialState(null, out state);

        // Locations start with only their invariant. Edges and expression values are filled in
        // once the state is popped from the stack, because edge targets may not exist until their
        // states are discovered.
        var initialSymbolicLocation = new SymbolicLocation(network.GetSymbolicInvariant(ref state), null, null);
        // Each state is added to the dictionary at the moment it is pushed, never when it is
        // popped, so it is pushed exactly once and the loop ends once no new states appear.
        symbolicLocations.Add(state, initialSymbolicLocation);
        stateStack.Add(state);

        var warningEmitted = false;
        var zero = new Number(0);

        // Create the symbolic locations.
        while (stateStack.Count != 0)
        {
            // Check for cancelling the operation.
            if (operationState.CancellationToken.IsCancellationRequested)
            {
                return null;
            }

            // Create the edges between the symbolic locations.
            state = stateStack[stateStack.Count - 1];
            // The last element is taken first, so exploration is depth-first; the order only
            // affects how the dictionary and the returned Locations array are ordered.
            stateStack.RemoveAt(stateStack.Count - 1);

            var synchronisations = network.GetTransitions(ref state, false);
            var edges = new List<SymbolicEdge>(synchronisations.Length);

            foreach (var synchronisation in synchronisations)
            {
                // Create the edge to one or more symbolic locations.
                var guard = network.GetSymbolicGuard(ref state, synchronisation).Optimize();
                // Transitions whose optimized guard is literally false can never fire and produce
                // no edge; a guard that depends on variables is kept as it is.
                if (!Boolean.False.Equals(guard))  // only transitions with an enabled guard are considered
                {
                    Rational sum = 0;
                    var targetCombinations = network.GetTargetCombinations(ref state, synchronisation);
                    // The array is sized for every target combination but filled only with
                    // branches of nonzero probability; idx counts the filled slots, and the array
                    // is trimmed to that count before the edge is built.
                    var branches = new SymbolicBranch[targetCombinations.Length];
                    var idx = 0;
                    var hasNondeterministicProbability = false;

                    for (var i = 0; i < targetCombinations.Length; i++)
                    {
                        Formula probability = network.GetSymbolicProbability(ref state, synchronisation, targetCombinations[i]).Optimize();

                        // Only probabilities that optimize to a numeric constant can be checked,
                        // so a single symbolic probability switches off the sum-to-one check for
                        // the whole transition.
                        if (probability is Number number)
                        {
                            sum += number.Value;
                        }
                        else
                        {
                            hasNondeterministicProbability = true;
                        }

                        // A branch with probability exactly zero is left out of the edge, and its
                        // target state is neither computed nor explored. It still counts toward
                        // the sum, but it adds nothing.
                        if (!zero.Equals(probability))
                        {
                            var branchUpdates = network.GetSymbolicUpdates(ref state, synchronisation, targetCombinations[i]);

                            // Jump computes the successor state for this target combination. A
                            // successor not seen before gets a new location and is pushed, so it
                            // is explored later.
                            network.Jump(ref state, synchronisation, targetCombinations[i], null, null, null, out var targetState);
                            if (!symbolicLocations.ContainsKey(targetState))
                            {
                                symbolicLocations.Add(targetState, new SymbolicLocation(network.GetSymbolicInvariant(ref targetState), null, null));
                                stateStack.Add(targetState);
                            }

                            branches[idx++] = new SymbolicBranch(probability, branchUpdates, symbolicLocations[targetState]);
                        }
                    }

                    // check probabilities
                    if (!hasNondeterministicProbability && sum != 1)
                    {
                        // Try to recover from a floating point error.
                        if (!sum.IsPrecise && Math.Abs(1 - (double)sum) < 1e-12)
                        {
                            // The floating-point warning is shown at most once per construction,
                            // however many transitions are slightly off. For example, an imprecise
                            // sum of 0.9999999999999999 is within 1e-12 of 1 and only warns.
                            if (!warningEmitted)
                            {
                                leh(string.Empty, "The probabilities for a transition do not sum up to 1 (actual sum: " + ((double)sum).ToString(CultureInfo.InvariantCulture) + "); the results may be affected by floating-point errors.", Severity.Warning);
                            }

                            warningEmitted = true;
                        }
                        else
                        {
                            // A sum that is exact but wrong, for example 1/2 + 1/3 = 5/6, or an
                            // imprecise sum more than 1e-12 away from 1, is an error that aborts
                            // the whole construction with null.
                            leh(string.Empty, "The probabilities for a transition do not sum up to 1 (actual sum: " + sum.ToString(CultureInfo.InvariantCulture, true, true) + ").", Severity.Error);
                            return null;
                        }
                    }

                    Array.Resize(ref branches, idx);
                    edges.Add(new SymbolicEdge(guard, branches));
                }
            }

            // A state with no enabled transition gets an empty edge array, never null.
            symbolicLocations[state].SetEdges(edges.ToArray());

            // Get the values of the expressions in the current state.
            var expressionValues = new Formula[expressionIndices.Length];

            // expressionValues[i] holds the symbolic value of the expression at
            // expressionIndices[i] in this state; ToPhaver later reads the avoid and forbidden
            // sets out of this array by position.
            for (var i = 0; i < expressionIndices.Length; i++)
            {
                expressionValues[i] = network.GetSymbolicExpressionValue(ref state, expressionIndices[i]);
            }

            symbolicLocations[state].SetExpressionValues(expressionValues);
        }

        // The locations come from the dictionary's value order, and the initial location is always
        // the one built for the network's initial state.
        return new SymbolicAutomaton(symbolicLocations.Values.ToArray(), new SymbolicLocation[] { initialSymbolicLocation }, network.GetSymbolicInitialStates(), network.SymbolicConstantNames, network.SymbolicVariables);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets the symbolic locations in this symbolic automaton.
    /// </summary>
    /// <value>The symbolic locations in this symbolic automaton.</value>
    public SymbolicLocation[] Locations { get; }

    /// <summary>
    /// Gets the initial locations in this symbolic automaton.
    /// </summary>
    /// <value>The initial locations in this symbolic automaton.</value>
    public SymbolicLocation[] InitialLocations { get; }

    /// <summary>
    /// Gets the initial states of this symbolic automaton.
    /// </summary>
    /// <value>The initial states of this symbolic automaton as a Boolean <see cref="Formula">expression</see>.</value>
    public Formula InitialStates { get; }

    /// <summary>
    /// Gets the names of the constants in this symbolic automaton.
    /// </summary>
    /// <value>The names of the constants in this symbolic automaton.</value>
    public string[] ConstantNames { get; }

    /// <summary>
    /// Gets the names of the variables in this symbolic automaton.
    /// </summary>
    /// <value>The names of the variables in this symbolic automaton.</value>
    public SymbolicVariableInfo[] SymbolicVariables { get; }

    #endregion

    #region Methods for phaver

    /// <summary>
    /// Writes this symbolic automaton to <paramref name="stream" /> in the phaver format.
    /// </summary>
    /// <param name="stream">Where to write the symbolic automaton to.</param>
    /// <param name="config">The current phaver config.</param>
    /// <param name="avoidSetExpressionIndex">The index of the state expression for the set of avoid states in this symbolic automaton.</param>
    /// <param name="forbiddenSetExpressionIndex">The index of the state expression for the set of forbidden states in this symbolic automaton.</param>
    /// <param name="timeBound">The time bound to inject in the phaver model or <c>null</c>, if no time bound should be injected.</param>
    /// <param name="graphFile">The file where the reach graph is saved to.</param>
    public void ToPhaver(ITextStream stream, PhaverOutputConfiguration config, int avoidSetExpressionIndex, int forbiddenSetExpressionIndex, Rational? timeBound, string graphFile)
    {
        // Formulas that name an open constant cannot be written, so this lookup always throws and
        // stops the export at the first constant it meets.
        string getConstantName(int index)
        {
            throw new SymbolicErrorException(string.Empty, "Open constants are not supported.");
        }

        // The one formatter instance is shared by all formulas written below, and it throws on
        // operators PHAVer lacks, so an unsupported operator can stop the export halfway through
        // the stream.
        PhaverOperatorInfo operatorInfo = new PhaverOperatorInfo();
        // Holds the indices of the variables assigned by the current branch. It is cleared before
        // each branch so the variables it does not assign can be kept unchanged.
        var modified = new HashSet<int>(); // used when writing symbolic locations

        // Write phaver parameter settings.
        if (config.NoPartitionCheckRelevanceDuring)
        {
            // Each PHAVer setting is written only when the configuration turns it off, and a blank
            // line follows only if at least one setting was written.
            stream.WriteLine("PARTITION_CHECK_TIME_RELEVANCE_DURING = false;");
        }

        if (config.NoCheapContainReturnOthers)
        {
            stream.WriteLine("CHEAP_CONTAIN_RETURN_OTHERS = false;");
        }

        if (config.NoPartitionCheckRelevanceDuring || config.NoCheapContainReturnOthers)
        {
            stream.WriteLine();
        }

        // Write the time constant definition.
        if (timeBound.HasValue)
        {
            // The bound is written as an exact rational constant named time_bound, which the time
            // variable below is compared against in invariants and forbidden-state guards.
            stream.Write("time_bound := ").Write(timeBound.Value.ToString(CultureInfo.InvariantCulture, true, true)).WriteLine(";");
            stream.WriteLine();
        }

        // Write the beginning of the automaton definition.
        stream.WriteLine("automaton aut");

        // Write the synclabs.
        stream.WriteLine("\tsynclabs: jump, error;");

        // Write the state variable definitions.
        stream.Write("\tstate_var: ");

        // Maps each variable index used in formulas to its PHAVer name. The time and time_bound
        // entries are added only when a time bound is given.
        var variableNames = new Dictionary<int, string>();
        var timeVariableIndex = -1;
        var timeBoundVariableIndex = -1;
        Formula? timeEqualsTimeBound = null;

        if (timeBound != null)
        {
            // The time and time_bound variables get the two indices right after the
            // SymbolicVariables count, so formulas built here can refer to them through Variable
            // nodes like any model variable.
            timeVariableIndex = SymbolicVariables.Length;
            timeBoundVariableIndex = timeVariableIndex + 1;

            variableNames.Add(timeVariableIndex, "time");
            variableNames.Add(timeBoundVariableIndex, "time_bound");

            stream.Write("time");
            // Despite its name, this formula says time <= time_bound; it is later conjoined with
            // the forbidden-state condition so that entering the error location is limited to
            // times within the bound.
            timeEqualsTimeBound = new Operation(Operator.LessThanOrEqualTo, new Variable(timeVariableIndex), new Variable(timeBoundVariableIndex));
        }

        // When a time bound is present, "time" was already written, so every model variable then
        // needs a leading comma.
        var first = timeBound == null;
        foreach (var svi in SymbolicVariables)
        {
            if (!first)
            {
                stream.Write(", ");
            }

            first = false;

            // The name joins a type prefix, the one-based index and the cleaned name; for example,
            // a clock at index 0 named "x" becomes "clk_1_x". The index keeps names unique even
            // when cleaning makes two names equal.
            var variableName = "" + (svi.Type == SymbolicVariableType.Clock ? "clk" : "var") + '_' + (svi.Index + 1) + '_' + SanitizeVariableName(svi.Name);
            stream.Write(variableName);
            variableNames.Add(svi.Index, variableName);
        }

        stream.WriteLine(";");

        // Compute the names of the locations in the phaver model.
        var errorLocation = "loc_error";
        var locationNames = new Dictionary<SymbolicLocation, string>();

        foreach (var symbolicLocation in this.Locations)
        {
            // Locations get numbered names in array order, starting at loc_1, so the order of
            // Locations fixes the names in the output.
            locationNames.Add(symbolicLocation, "loc_" + (locationNames.Count + 1));
        }

        // Write the locations.
        foreach (var symbolicLocation in this.Locations)
        {
            stream.Write("\tloc ").Write(locationNames[symbolicLocation]).WriteLine(":");

            // The invariant is split at its top-level conjunctions; any clause that mentions a
            // derivative describes dynamics, and every other clause stays part of the invariant.
            var clauses = symbolicLocation.Invariant.GetConjunctiveClauses();
            Formula invariant = Boolean.True; // defines the symbolic location's invariant
            Formula continuousChangeSpecification = Boolean.True; // defines the dynamics in the symbolic location

            // Split the clauses into the invariant and the continuous change specification.
            foreach (var clause in clauses)
            {
                if (clause.Contains(Operator.Derivative)) // continuous change clause
                {
                    // PHAVer dynamics must be convex, so a disjunction inside a derivative clause
                    // aborts the export rather than being split.
                    if (clause.Contains(Operator.Or))
                    {
                        throw new SymbolicErrorException(string.Empty, "To specify continuous dynamics, PHAVer only supports convex linear formulas over the continuous variables and their derivatives.");
                    }

                    continuousChangeSpecification = new Operation(Operator.And, continuousChangeSpecification, clause);
                }
                else
                {
                    invariant = new Operation(Operator.And, invariant, clause);
                }
            }

            // Clocks progress at rate 1.
            foreach (var svi in SymbolicVariables)
            {
                if (svi.Type == SymbolicVariableType.Clock)
                {
                    // Each clock variable gets the conjunct clock' == 1 in every location, in
                    // addition to any dynamics the location itself states.
                    continuousChangeSpecification = new Operation(Operator.And, continuousChangeSpecification, new Operation(Operator.EqualTo, new Operation(Operator.Derivative, new Variable(svi.Index)), Number.One));
                }
            }

            continuousChangeSpecification = continuousChangeSpecification.Optimize();

            // Write the automaton transitions to phaver's syntax.
            {
                // Restrict the invariant to the states outside the avoid set.
                var expressionValue = symbolicLocation.ExpressionValues[avoidSetExpressionIndex];
                // When the avoid-set value in this location is not literally false, its
                // ToNNF(true) form is conjoined into the invariant, so the while condition also
                // reflects the avoid set.
                if (expressionValue != Boolean.False)
                {
                    invariant = new Operation(Operator.And, invariant, expressionValue.ToNNF(true));
                }

                invariant = invariant.Optimize();

                // Write the while condition with atomic propositions.
                stream.Write("\t\twhile ");

                if (timeBound != null)
                {
                    stream.Write("time <= time_bound & ");
                }

                // The invariant follows "time <= time_bound & ", so a top operator that binds no
                // more tightly than "&", such as "|", must be bracketed to keep its meaning. A
                // top-level "&" needs no brackets because conjunction is associative.
                if (timeBound != null && invariant is Operation o && o.Operator != Operator.And && operatorInfo.GetPrecedence(o.Operator) <= operatorInfo.GetPrecedence(Operator.And))  // we need brackets
                {
                    stream.Write('(');
                    invariant.Format(stream, operatorInfo, (int index) => variableNames[index], getConstantName, CultureInfo.InvariantCulture);
                    stream.Write(')');
                }
                else
                {
                    invariant.Format(stream, operatorInfo, (int index) => variableNames[index], getConstantName, CultureInfo.InvariantCulture);
                }

                // Write the wait statement including the time-progress condition.
                stream.WriteLine();
                stream.Write("\t\twait { ");

                if (timeBound != null)
                {
                    // The time variable advances at rate 1 alongside the location's own dynamics,
                    // so its value is the elapsed time since the start.
                    stream.Write("time' == 1 & ");
                }

                if (timeBound != null && continuousChangeSpecification is Operation o2 && o2.Operator != Operator.And && operatorInfo.GetPrecedence(o2.Operator) <= operatorInfo.GetPrecedence(Operator.And))  // we need brackets
                {
                    stream.Write('(');
                    continuousChangeSpecification.Format(stream, operatorInfo, (int index) => variableNames[index], getConstantName, CultureInfo.InvariantCulture);
                    stream.Write(')');
                }
                else
                {
                    continuousChangeSpecification.Format(stream, operatorInfo, (int index) => variableNames[index], getConstantName, CultureInfo.InvariantCulture);
                }

                stream.WriteLine(" };");

                // Write the transitions.
                {
                    var forbiddenStates = symbolicLocation.ExpressionValues[forbiddenSetExpressionIndex];
                    // A location whose forbidden-set value is literally false gets no error
                    // transition, and its edge guards are left unchanged.
                    if (forbiddenStates != Boolean.False)
                    {
                        if (timeEqualsTimeBound != null)
                        {
                            // With a time bound, reaching the error location additionally requires
                            // time <= time_bound, so forbidden states after the bound are not
                            // counted.
                            forbiddenStates = new Operation(Operator.And, forbiddenStates, timeEqualsTimeBound).Optimize();
                        }

                        stream.Write("\t\twhen ");
                        forbiddenStates.Optimize().Format(stream, operatorInfo, (int index) => variableNames[index], getConstantName, CultureInfo.InvariantCulture);
                        stream.Write(" sync ");
                        stream.Write("error");
                        stream.Write(" do { ");

                        // Reset all variables.
                        if (timeBound != null)
                        {
                            // The error transition sets every variable, including time, to zero,
                            // so all runs reaching the error location arrive in one and the same
                            // state there.
                            stream.Write("time' == 0");
                        }

                        var first1 = timeBound == null;
                        foreach (var svi in this.SymbolicVariables)
                        {
                            if (!first1)
                            {
                                stream.Write(" & ");
                            }

                            first1 = false;
                            stream.Write(variableNames[svi.Index]).Write("' == 0");
                        }

                        // Jump to the error location.
                        stream.Write(" } goto ").Write(errorLocation).WriteLine(";");
                    }

                    // Each symbolic edge becomes one transition labelled jump. An edge with
                    // several branches becomes one palt group of weighted alternatives, while a
                    // single-branch edge is written without palt or a weight.
                    foreach (var edge in symbolicLocation.Edges)
                    {
                        stream.Write("\t\twhen ");
                        Formula guard = edge.Guard;
                        if (forbiddenStates != Boolean.False)
                        {
                            // Ordinary edges are guarded by ToNNF(true) of the same forbidden
                            // formula, so in those states the error transition, not these edges,
                            // is the one PHAVer offers.
                            guard = new Operation(Operator.And, guard, forbiddenStates.ToNNF(true));
                        }

                        guard.Optimize().Format(stream, operatorInfo, (int index) => variableNames[index], getConstantName, CultureInfo.InvariantCulture);
                        stream.Write(" sync ");
                        stream.Write("jump");

                        if (edge.Branches.Length != 1)
                        {
                            stream.Write(" palt {");
                        }

                        stream.WriteLine();

                        // Convert the probabilities to phaver weights.
                        var probabilities = new double[edge.Branches.Length];

                        for (var i = 0; i < edge.Branches.Length; i++)
                        {
                            if (edge.Branches[i].Probability is Number n)
                            {
                                // PHAVer weights need concrete numbers, so every branch
                                // probability must have optimized to a Number. A symbolic
                                // probability, which FromCompiledNetwork allowed, aborts the
                                // export here.
                                probabilities[i] = (double)n.Value;
                            }
                            else
                            {
                                throw new SymbolicErrorException(string.Empty, "Failed to compute the numeric value of a branch's probability.");
                            }
                        }

                        // The weights are converted once for the whole edge, so they stay in the
                        // same ratio as the branch probabilities.
                        var weights = ProbabilitiesToWeights(probabilities, config.WeightPrecision);

                        for (var i = 0; i < edge.Branches.Length; i++)
                        {
                            // If the edge has multiple branches write the branch and its weight.
                            var branch = edge.Branches[i];

                            if (i != 0)
                            {
                                stream.WriteLine(",");
                            }

                            stream.Write("\t\t\t");
                            if (edge.Branches.Length != 1)
                            {
                                // Weights are written only for palt alternatives; a single-branch
                                // edge uses no weight.
                                stream.Write(weights[i]).Write(": ");
                            }

                            stream.Write("do { ");

                            // Write the branch's updates making sure each variable gets assigned a new value.
                            modified.Clear();
                            Formula updates = Boolean.True;

                            foreach (var update in branch.Updates)
                            {
                                // Only plain assignments, with ExecutionIndex 0, can be turned
                                // into PHAVer constraints; any other index aborts the export.
                                if (update.ExecutionIndex != 0)
                                {
                                    throw new SymbolicErrorException(string.Empty, "Indexed assignments are not supported.");
                                }

                                modified.Add(update.VariableIndex);

                                // The left side is a Derivative node wrapping the variable; in a
                                // do block it denotes the variable's new value, just as the
                                // literal "time' == time" does for time.
                                var left = new Operation(Operator.Derivative, new Variable(update.VariableIndex));

                                // A nondeterministic interval assignment becomes bound constraints
                                // on the new value; for example, [0, 5) gives 0 <= x' & x' < 5,
                                // and an infinite bound adds no constraint.
                                if (update.NewValue is Interval interval)
                                {
                                    if (!interval.LowerBoundIsInfinity)
                                    {
                                        updates = new Operation(Operator.And, updates, new Operation(interval.LowerBoundIsInclusive ? Operator.LessThanOrEqualTo : Operator.LessThan, interval.LowerBound, left));
                                    }

                                    if (!interval.UpperBoundIsInfinity)
                                    {
                                        updates = new Operation(Operator.And, updates, new Operation(interval.UpperBoundIsInclusive ? Operator.LessThanOrEqualTo : Operator.LessThan, left, interval.UpperBound));
                                    }
                                }
                                else
                                {
                                    var assignment = new Operation(Operator.EqualTo, left, update.NewValue);
                                    updates = new Operation(Operator.And, updates, assignment);
                                }
                            }

                            // PHAVer would otherwise leave an unassigned variable unconstrained,
                            // so each variable the branch does not assign gets x' == x and keeps
                            // its value.
                            foreach (var svi in SymbolicVariables)
                            {
                                if (!modified.Contains(svi.Index))
                                {
                                    var left = new Operation(Operator.Derivative, new Variable(svi.Index));
                                    updates = new Operation(Operator.And, updates, new Operation(Operator.EqualTo, left, new Variable(svi.Index)));
                                }
                            }

                            updates = updates.Optimize();

                            if (timeBound != null)
                            {
                                // The jump itself takes no time, so time keeps its value across
                                // every branch.
                                stream.Write("time' == time & ");
                            }

                            // A top operator that binds no more tightly than "&" is bracketed
                            // whether or not a time bound is present. This keeps the update block
                            // correct after any "time' == time & " prefix.
                            if (updates is Operation o3 && o3.Operator != Operator.And && operatorInfo.GetPrecedence(o3.Operator) <= operatorInfo.GetPrecedence(Operator.And))  // we need brackets
                            {
                                stream.Write('(');
                                updates.Optimize().Format(stream, operatorInfo, (int index) => variableNames[index], getConstantName, CultureInfo.InvariantCulture);
                                stream.Write(')');
                            }
                            else
                            {
                                updates.Optimize().Format(stream, operatorInfo, (int index) => variableNames[index], getConstantName, CultureInfo.InvariantCulture);
                            }

                            // Write the branch's target location.
                            stream.Write(" } goto ");
                            // Every branch target is a location of this automaton, so its name was
                            // assigned in the naming loop above.
                            stream.Write(locationNames[branch.Target]);
                        }

                        if (edge.Branches.Length != 1)
                        {
                            stream.Write(" }");
                        }

                        stream.WriteLine(";");
                    }
                }
            }
        }

        // Create the self loops at the error location.
        stream.Write("\tloc ").Write(errorLocation).Write(": while true wait { ");

        // The error location freezes every variable, time included, by setting all derivatives to
        // zero, so the state it was entered with stays fixed while its invariant holds.
        if (timeBound != null)
        {
            stream.Write("time' == 0");
        }

        var first2 = timeBound == null;
        foreach (var svi in this.SymbolicVariables)
        {
            if (!first2)
            {
                stream.Write(" & ");
            }

            first2 = false;
            stream.Write(variableNames[svi.Index]).Write("' == 0");
        }

        stream.WriteLine(" };");

        // Write the initial state subformula of the phaver model.
        stream.Write("\tinitially: ");
        // PHAVer accepts only one initial location, so more than one aborts the export here, after
        // most of the model has already been written to the stream.
        if (this.InitialLocations.Length != 1)
        {
            throw new SymbolicErrorException(string.Empty, "PHAVer only supports a single initial location.");
        }
        stream.Write(locationNames[this.InitialLocations[0]]);
        // An initial-states formula of literally true adds no constraint; anything else is
        // conjoined, bracketed by the same precedence rule as the invariant.
        if (this.InitialStates != Boolean.True)
        {
            stream.Write(" & ");
            if (this.InitialStates is Operation o && o.Operator != Operator.And && operatorInfo.GetPrecedence(o.Operator) <= operatorInfo.GetPrecedence(Operator.And))  // we need brackets
            {
                stream.Write('(');
                this.InitialStates.Format(stream, operatorInfo, (int index) => variableNames[index], getConstantName, CultureInfo.InvariantCulture);
                stream.Write(')');
            }
            else
            {
                this.InitialStates.Format(stream, operatorInfo, (int index) => variableNames[index], getConstantName, CultureInfo.InvariantCulture);
            }
        }

        if (timeBound != null)
        {
            stream.Write(" & time == 0");
        }

        stream.WriteLine(";");
        // The end keyword closes the aut automaton; the lines after it are PHAVer commands that
        // run on that automaton.
        stream.WriteLine("end");
        stream.WriteLine();

        // Setup partitioning at the time bound.
        if (timeBound != null && config.TimeBoundPartitioning != 0)
        {
            // When a time bound and a nonzero partitioning value are both set, PHAVer is told to
            // refine locations along the time variable using that value, attached to a new tick
            // label.
            stream.WriteLine("aut.add_label(tick);");
            stream.Write("aut.set_refine_constraints((time, ").Write(config.TimeBoundPartitioning.ToString(CultureInfo.InvariantCulture)).WriteLine("), tick);");
            stream.WriteLine();
        }

        // Create a new automaton consisting only of forbidden states.
        stream.Write("forbidden = aut.{ ").Write(errorLocation).WriteLine(" & true };");

        // Write the graph to a file.
        stream.WriteLine("aut.reach_graph(\"" + graphFile + "\", forbidden);");
    }

    /// <summary>
    /// Turns branch probabilities into PHAVer weight strings with fixed decimals, in the same ratio
    /// as the probabilities. For example, 0.05 and 0.95 at precision 3 become "0.050" and "0.950",
    /// then "050" and "950", then "05" and "95" after trailing zeros are dropped, and finally "5"
    /// and "95".
    /// </summary>
    private static string[] ProbabilitiesToWeights(double[] probabilities, int weightPrecision)
    {
        if (probabilities.Length == 0)
        {
            return Array.Empty<string>();
        }

        if (probabilities.Length == 1)
        {
            // A single branch always gets weight "1", whatever its probability, and needs no
            // formatting.
            return new string[] { "1" };
        }

        // Each probability is formatted with exactly weightPrecision decimals using the invariant
        // culture, so '.' is always the decimal separator.
        var weights = probabilities.SelectArray(p => p.ToString("F" + weightPrecision.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));

        // A probability that rounds to all zeros at this precision would become a zero weight, so
        // it is rejected before any trimming. For example, 0.0004 at precision 3 gives "0.000".
        if (weights.Any(ws => ws.All(c => c == '0' || c == '.')))
        {
            throw new SymbolicErrorException(string.Empty, "Some probabilities are zero or too small for an analysis with PHAVer at the current weight precision of " + weightPrecision.ToString(CultureInfo.InvariantCulture) + ".");
        }

        // Remove the leading "0." of each weight.
        for (var i = 0; i < weights.Length; i++)
        {
            // This drops the first two characters, which for a probability below 1 are the "0."
            // prefix, leaving exactly weightPrecision digits.
            weights[i] = weights[i].Substring(2, weights[i].Length - 2);
        }

        // Remove the trailing digits that are zero in all weights.
        var length = weightPrecision;
        // At least one digit is always kept. For 0.25 and 0.75 at precision 4, the digits "2500"
        // and "7500" shrink to "25" and "75", because the last two digit columns are zero in every
        // weight.
        while (length > 1 && weights.All(w => w[length - 1] == '0'))
        {
            length--;
        }

        for (var i = 0; i < weights.Length; i++)
        {
            // Every weight is cut to the same length, so all of them keep the same scale after
            // trimming.
            weights[i] = weights[i].Substring(0, length);
        }

        // Remove the leading zeros of each weight.
        for (var i = 0; i < weights.Length; i++)
        {
            // Leading zeros are dropped only while more than one character is left, so a weight
            // never becomes an empty string.
            while (weights[i].Length > 1 && weights[i][0] == '0')
            {
                weights[i] = weights[i].Substring(1, weights[i].Length - 1);
            }
        }

        // This second check repeats the zero test on the trimmed weights, just before they are
        // returned.
        if (weights.Any(ws => ws.All(c => c == '0' || c == '.')))
        {
            throw new SymbolicErrorException(string.Empty, "Some probabilities are zero or too small for an analysis with PHAVer.");
        }

        return weights;
    }

    /// <summary>
    /// Copies the name, replacing every character that is not an ASCII letter, digit or underscore
    /// with an underscore; a digit in the first position is also replaced. For example, "1a.b"
    /// becomes "_a_b", and the result always has the same length as the input.
    /// </summary>
    private static string SanitizeVariableName(string name)
    {
        string result = string.Empty;

        for (var i = 0; i < name.Length; i++)
        {
            if (name[i] >= 'A' && name[i] <= 'Z' || name[i] >= 'a' && name[i] <= 'z' || i != 0 && name[i] >= '0' && name[i] <= '9' || name[i] == '_')
            {
                result += name[i];
            }
            else
            {
                result += "_";
            }
        }

        return result;
    }

    /// <summary>
    /// A class that formats <see cref="Formula">formulas</see> to the phaver syntax. It throws <see cref="SymbolicErrorException" /> in cases where the formula contains unsupported operators.
    /// </summary>
    private sealed class PhaverOperatorInfo : OperatorInfo
    {
        /// <summary>
        /// Rejects, with a PHAVer-specific message, each operator listed here that PHAVer lacks,
        /// writes "&amp;" and "|" for conjunction and disjunction, and leaves all other operators
        /// to the base formatter.
        /// </summary>
        public override string ToString(Operator op)
        {
            switch (op)
            {
                case Operator.NotEqualTo:
                    throw new SymbolicErrorException(string.Empty, "Inequality comparisons are not supported by PHAVer.");
                case Operator.Not:
                    throw new SymbolicErrorException(string.Empty, "The negation operator is not supported by PHAVer.");
                case Operator.Power:
                case Operator.Round:
                case Operator.Floor:
                case Operator.Ceiling:
                case Operator.Truncate:
                case Operator.Log:
                case Operator.Ln:
                case Operator.Sin:
                case Operator.Sinh:
                case Operator.Cos:
                case Operator.Cosh:
                case Operator.Tan:
                case Operator.Tanh:
                case Operator.Asin:
                case Operator.Acos:
                case Operator.Atan:
                case Operator.Min:
                case Operator.Max:
                case Operator.Mod:
                    // The function name in the message comes from the default operator formatter,
                    // so it reads as it would in an ordinary formula.
                    throw new SymbolicErrorException(string.Empty, "The " + OperatorInfo.Default.ToString(op) + " function is not supported by PHAVer.");
                case Operator.Uniform:
                case Operator.Normal:
                case Operator.Exponential:
                case Operator.Gamma:
                    // The random distribution operators are rejected with a single shared message,
                    // since they all stand for sampling.
                    throw new SymbolicErrorException(string.Empty, "Sampling is not supported by PHAVer.");
                case Operator.And:
                    return "&";
                case Operator.Or:
                    return "|";
                default:
                    return base.ToString(op);
            }
        }

        /// <summary>
        /// An interval cannot appear inside a formula written in PHAVer syntax. ToPhaver turns
        /// interval assignments into bound constraints itself, so reaching this method anywhere
        /// else aborts the export.
        /// </summary>
        public override void FormatInterval(Interval interval, ITextStream stream, Func<int, string> getVariableName, Func<int, string> getConstantName, IFormatProvider? provider)
        {
            throw new SymbolicErrorException(string.Empty, "Nondeterministic values are only supported in initial values and assignments.");
        }
    }
}
#endregion
