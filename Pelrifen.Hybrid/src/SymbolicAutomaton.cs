/*
 * Builds and holds a finite symbolic model of a hybrid network. The model consists of locations
 * with guarded probabilistic edges, one formula for the initial states, and index and name tables
 * for constants, clock variables and continuous variables. FromAutomataNetwork compiles an
 * automata network with symbolic time. It then invokes the generic FromCompiledNetwork by
 * reflection, once the compiled state type is known; that method explores the reachable discrete
 * states depth-first and turns each one into a SymbolicLocation. Index lookups use binary search,
 * so the constructor sorts each index array together with its name array unless told they are
 * already sorted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;

using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Automaton;
using Pelrifen.Exploration;
using Pelrifen.Exploration.Formulas;

using Boolean = Pelrifen.Exploration.Formulas.Boolean;

namespace Pelrifen.Hybrid
{
    internal sealed partial class SymbolicAutomaton
    {
        /// <summary>
        /// Every location of the model, including the initial ones; the constructor keeps the given
        /// array rather than a copy.
        /// </summary>
        private readonly SymbolicLocation[] locations;
        
        private readonly SymbolicLocation[] initialLocations;
        private readonly Formula initialStates;

        /// <summary>
        /// Each index array is parallel to the name array after it, so position p of the names
        /// belongs to position p of the indices; lookups rely on the index arrays being in
        /// ascending order.
        /// </summary>
        private readonly int[] constants;
        private readonly String[] constantNames;

        private readonly int[] clockVariables;
        private readonly String[] clockVariableNames;

        private readonly int[] continuousVariables;
        private readonly String[] continuousVariableNames;

        // Constructors
        public SymbolicAutomaton(
            SymbolicLocation[] locations, SymbolicLocation[] initialLocations, Formula initialStates,
            int[] constants, String[] constantNames, int[] clockVariables, String[] clockVariableNames,
            int[] continuousVariables, String[] continuousVariableNames, bool constantsAndVariablesAreSorted = false)
        {
            // Every array and formula argument must be non-null, and locations and
            // initialLocations must each hold at least one entry; the other arrays may be empty.
            if (locations == null)
                throw new ArgumentNullException("locations");
            if (locations.Length == 0)
                throw new ArgumentException();
            if (initialLocations == null)
                throw new ArgumentNullException("initialLocations");
            if (initialLocations.Length == 0)
                throw new ArgumentException();
            if (initialStates == null)
                throw new ArgumentNullException("initialStates");
            if (constants == null)
                throw new ArgumentNullException("constants");
            if (constantNames == null)
                throw new ArgumentNullException("constantNames");
            if (clockVariables == null)
                throw new ArgumentNullException("clockVariables");
            if (clockVariableNames == null)
                throw new ArgumentNullException("clockVariableNames");
            if (continuousVariables == null)
                throw new ArgumentNullException("continuousVariables");
            if (continuousVariableNames == null)
                throw new ArgumentNullException("continuousVariableNames");

            this.locations = locations;
            this.initialLocations = initialLocations;
            this.initialStates = initialStates;
            this.constants = constants;
            this.constantNames = constantNames;
            this.clockVariables = clockVariables;
            this.clockVariableNames = clockVariableNames;
            this.continuousVariables = continuousVariables;
            this.continuousVariableNames = continuousVariableNames;

            // Array.Sort(keys, items) reorders the names along with the indices so the pairs stay
            // matched; for example, indices {5, 2} with names {"b", "a"} become {2, 5} and {"a",
            // "b"}. The sort works in place, so the caller's arrays are reordered too.
            if (!constantsAndVariablesAreSorted)
            {
                Array.Sort(this.constants, this.constantNames);
                Array.Sort(this.clockVariables, this.clockVariableNames);
                Array.Sort(this.continuousVariables, this.continuousVariableNames);
            }
        }

        // Methods
        public bool IsClock(int variableIndex)
        {
            // A non-negative BinarySearch result means the index was found; on an unsorted array
            // the search result is undefined.
            return Array.BinarySearch(clockVariables, variableIndex) >= 0;
        }

        public bool IsContinuous(int variableIndex)
        {
            return Array.BinarySearch(continuousVariables, variableIndex) >= 0;
        }

        public String GetConstantName(int constantIndex)
        {
            // Precondition: constantIndex must be present in constants, because a negative search
            // result used as an array index throws IndexOutOfRangeException.
            return constantNames[Array.BinarySearch(constants, constantIndex)];
        }

        public String GetVariableName(int variableIndex)
        {
            // Clocks are searched first; any index that is not a clock is looked up among the
            // continuous variables, and an index found in neither throws IndexOutOfRangeException.
            int clockPosition = Array.BinarySearch(clockVariables, variableIndex);
            if (clockPosition < 0)
                return continuousVariableNames[Array.BinarySearch(continuousVariables, variableIndex)];
            return clockVariableNames[clockPosition];
        }

        // Properties
        public SymbolicLocation[] Locations
        {
            get { return locations; }
        }

        public SymbolicLocation[] InitialLocations
        {
            get { return initialLocations; }
        }

        public Formula InitialStates
        {
            get { return initialStates; }
        }

        public int[] Constants
        {
            get { return constants; }
        }

        public String[] ConstantNames
        {
            get { return constantNames; }
        }

        public int[] ClockVariables
        {
            get { return clockVariables; }
        }

        public String[] ClockVariableNames
        {
            get { return clockVariableNames; }
        }

        public int[] ContinuousVariables
        {
            get { return continuousVariables; }
        }

        public String[] ContinuousVariableNames
        {
            get { return continuousVariableNames; }
        }

        // Static methods
        public static SymbolicAutomaton FromAutomataNetwork(AutomataNetwork automataNetwork, Expression[] expressions, OperationState operationState, ComponentErrorHandler ceh)
        {
            // Splits the progress state into two parts: subStates[0] goes to compilation and
            // subStates[1] to the exploration.
            OperationState[] subStates = operationState.Bind(2);
            try
            {
                // Exploration settings for this call: no sampling and symbolic time.
                ExplorationConfiguration configuration = new ExplorationConfiguration(ExplorationSamplingType.None, ExplorationTimeType.Symbolic, null, true, false);
                // FromCompiledNetwork is generic over a state type that exists only after
                // compilation, so it is looked up by reflection here. Its trailing arguments are
                // fixed now: the identity indices 0..n-1, so expression i of the array is queried
                // as index i, the exploration progress state, and a location-bound error handler.
                NetworkGenericMethod method = new NetworkGenericMethod(
                    typeof(SymbolicAutomaton).GetMethod("FromCompiledNetwork", BindingFlags.Static | BindingFlags.NonPublic), null,
                    new object[] { expressions.SelectArray((exp, i) => i), subStates[1], ceh.GetLocationErrorHandler(automataNetwork.Location) });
                try
                {
                    CompiledNetwork compiledNetwork = NetworkCompilerHelper.Compile(automataNetwork, configuration, expressions, Array.Empty<Expression>(), null, null, subStates[0], null);
                    // Binds the generic parameter T to the compiled state type before invoking;
                    // the instantiated network becomes the method's first argument.
                    method.InstantiateGenericParameters(new Type[] { compiledNetwork.StateType });
                    return (SymbolicAutomaton)method.Invoke(compiledNetwork.Instantiate(true));
                }
                catch (ErrorException ex)
                {
                    // Each handled failure is reported through ceh and yields null; cancellation
                    // yields null silently.
                    ex.RaiseComponentError(ceh);
                    return null;
                }
                catch (ExplorationException ex)
                {
                    ceh(String.Empty, ex.Message, Severity.Error, ex.Location ?? automataNetwork.Location);
                    return null;
                }
                catch (OverflowException)
                {
                    ceh(String.Empty, "Value out of range (overflow).", Severity.Error, automataNetwork.Location);
                    return null;
                }
                catch (IndexOutOfRangeException)
                {
                    ceh(String.Empty, "Array index out of range.", Severity.Error, automataNetwork.Location);
                    return null;
                }
                catch (OperationCanceledException)
                {
                    return null;
                }
            }
            finally
            {
                // Runs on every exit, including exceptions not caught above, so the progress state
                // is always marked completed.
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Explores depth-first, using unexploredStates as a stack. A state enters locationsByState
        /// when it is first reached, so each state is expanded only once, and edges may point to
        /// locations whose own edges are filled in later.
        /// </summary>
        private static SymbolicAutomaton FromCompiledNetwork<T>(Network<T> network, int[] expressionIndices, OperationState operationState, LocationErrorHandler leh)
            where T : struct, IState<T>
        {
            // Cancellation is checked before the search and once per popped state; either check
            // returns null and discards the partial model.
            if (operationState.CancellationToken.IsCancellationRequested)
                return null;

            Dictionary<T, SymbolicLocation> locationsByState = new Dictionary<T, SymbolicLocation>();
            List<T> unexploredStates = new List<T>();

            T state;
            network.GetInitialState(null, out state);
            // A new location gets only its invariant at first; its edges and expression values are
            // set when its state is popped.
            SymbolicLocation initialLocation = new SymbolicLocation(network.GetSymbolicInvariant(ref state), null, null);
            locationsByState.Add(state, initialLocation);
            unexploredStates.Add(state);

            bool precisionWarningIssued = false;
            Number zero = new Number((Rational)0);
            while (unexploredStates.Count != 0)
            {
                if (operationState.CancellationToken.IsCancellationRequested)
                    return null;

                state = unexploredStates[unexploredStates.Count - 1];
                unexploredStates.RemoveAt(unexploredStates.Count - 1);

                Synchronisation[] transitions = network.GetTransitions(ref state, false);
                List<SymbolicEdge> edges = new List<SymbolicEdge>(transitions.Length);
                foreach (Synchronisation transition in transitions)
                {
                    // A guard that simplifies to false produces no edge at all.
                    Formula guard = network.GetSymbolicGuard(ref state, transition).Optimize();
                    if (Boolean.False.Equals(guard))
                        continue;

                    Rational probabilitySum = (Rational)0;
                    int[][] targetCombinations = network.GetTargetCombinations(ref state, transition);
                    SymbolicBranch[] branches = new SymbolicBranch[targetCombinations.Length];
                    int branchCount = 0;
                    bool hasSymbolicProbability = false;
                    for (int t = 0; t < targetCombinations.Length; t++)
                    {
                        // Numeric probabilities are summed exactly. Any non-numeric probability
                        // marks the transition as symbolic and skips the sum check below.
                        Formula probability = network.GetSymbolicProbability(ref state, transition, targetCombinations[t]).Optimize();
                        Number number = probability as Number;
                        if (number != null)
                            probabilitySum += number.Value;
                        else
                            hasSymbolicProbability = true;

                        // Branches with probability exactly zero get no target, so a state
                        // reachable only through such branches is never explored; the branches
                        // array is trimmed to branchCount afterwards.
                        if (!zero.Equals(probability))
                        {
                            Update[] updates = network.GetSymbolicUpdates(ref state, transition, targetCombinations[t]);
                            T target;
                            network.Jump(ref state, transition, targetCombinations[t], null, null, null, out target);
                            if (!locationsByState.ContainsKey(target))
                            {
                                locationsByState.Add(target, new SymbolicLocation(network.GetSymbolicInvariant(ref target), null, null));
                                unexploredStates.Add(target);
                            }
                            // The dictionary lookup ensures every branch into the same discrete
                            // state shares one SymbolicLocation object.
                            branches[branchCount++] = new SymbolicBranch(probability, updates, locationsByState[target]);
                        }
                    }

                    // The sum is checked only when every probability is a number. An imprecise sum
                    // within 1e-12 of 1, such as 0.9999999999999998, only warns, and only
                    // once per exploration. Any other mismatch is an error and yields null.
                    if (!hasSymbolicProbability && probabilitySum != (Rational)1)
                    {
                        // An exact sum such as 1/2 + 1/3 = 5/6 is precise and therefore always an
                        // error, however close it is to 1.
                        if (!probabilitySum.IsPrecise && Math.Abs(1.0 - (double)probabilitySum) < 1e-12)
                        {
                            if (!precisionWarningIssued)
                                leh(String.Empty, "The probabilities for a transition do not sum up to 1 (actual sum: " + ((double)probabilitySum).ToString(CultureInfo.InvariantCulture) + "); the results may be affected by floating-point errors.", Severity.Warning);
                            precisionWarningIssued = true;
                        }
                        else
                        {
                            leh(String.Empty, "The probabilities for a transition do not sum up to 1 (actual sum: " + probabilitySum.ToString(CultureInfo.InvariantCulture, true, true) + ").", Severity.Error);
                            return null;
                        }
                    }

                    Array.Resize(ref branches, branchCount);
                    edges.Add(new SymbolicEdge(guard, branches));
                }
                locationsByState[state].SetEdges(edges.ToArray());

                // Expression values are stored in the order of expressionIndices; ToPhaver reads
                // the avoid and forbidden sets from them by position.
                Formula[] expressionValues = new Formula[expressionIndices.Length];
                for (int e = 0; e < expressionIndices.Length; e++)
                    expressionValues[e] = network.GetSymbolicExpressionValue(ref state, expressionIndices[e]);
                locationsByState[state].SetExpressionValues(expressionValues);
            }

            // Only the start location is marked initial. The network's index arrays are passed as
            // already sorted, so the constructor leaves them unchanged. Location order follows the
            // dictionary's enumeration.
            return new SymbolicAutomaton(
                locationsByState.Values.ToArray(), new SymbolicLocation[] { initialLocation }, network.GetSymbolicInitialStates(),
                network.SymbolicConstantIndices, network.SymbolicConstantNames,
                network.SymbolicClockVariableIndices, network.SymbolicClockVariableNames,
                network.SymbolicContinuousVariableIndices, network.SymbolicContinuousVariableNames, true);
        }
    }
}
