/*
 * Represents a Markov process of detector states and turns it into automaton locations. Each State
 * refers to a detector subscenario and owns groups of weighted transitions. GenerateLocation walks
 * these groups recursively and reuses the shared locations map, so each state becomes one location
 * even when transitions form cycles. MarkovProcess stores the states and offers lookup by name or
 * by subscenario.
 */
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Xsadf
{
    public class MarkovProcess
    {
        public State InitialState
        {
            get;
            set;
        }

        public HashSet<State> States
        {
            get;
        } 

        private ILocation Location { get; }

        public MarkovProcess(ILocation location)
        {
            States = new HashSet<State>();
            Location = location;
        }

        public bool Contains(DetectorSubScenario sub)
        {
            // Compares subscenarios by reference, as neither State nor DetectorSubScenario defines
            // its own equality.
            foreach (State state in States)
            {
                if (state.SubScenario == sub)
                {
                    return true;
                }
            }
            return false;
        }

        public State GetState(string name)
        {
            var s = States.Where(sc => sc.Name == name);
            // Returns the first state with the name, or null; among several matches, which one
            // comes first depends on the set's enumeration.
            return s.Count() == 0 ? null : s.First();
        }

        public void AddState(State state)
        {
            States.Add(state);
        }
    }

    public class State
    {
        public string Name { get; }

        public DetectorSubScenario SubScenario { get;}

        public ILocation Location;

        /// <summary>
        /// Each array is one probabilistic choice; arrays are kept by reference, so two separate
        /// arrays with the same transitions both stay.
        /// </summary>
        private HashSet<Transition[]> Transitions
        {
            get;
        } 

        public State(string name, DetectorSubScenario sub, ILocation location)
        {
            Name = name;
            SubScenario = sub;
            Location = location;
            Transitions = new HashSet<Transition[]>();
        }

        public void AddTransition(Transition[] tr)
        {
            Transitions.Add(tr);
        }

        public Pelrifen.Automaton.Location GenerateLocation(EdgeLabel label, VariableSymbol symbol, Dictionary<DetectorSubScenario, int> subScenarioIds, Dictionary<State, Pelrifen.Automaton.Location> locations)
        {
            // Memoised: a state already converted returns its existing location.
            if (locations.ContainsKey(this))
            {
                return locations[this];
            }
            List<Edge> edges = new List<Edge>();
            Pelrifen.Automaton.Location decl = new Pelrifen.Automaton.Location(Name, null, Location);
            // The location is registered before its edges are built, so a transition leading back
            // here, directly or through other states, finds it and the recursion stops.
            locations.Add(this, decl);
            var inv = new CommentedExpression(new BooleanValue(true, Location));
            foreach (Transition[] transition in Transitions)
            {
                double totalWeight = 0;
                foreach (Transition t in transition)
                {
                    // Weights are normalised within each group, so weights 1 and 3 give
                    // probabilities 0.25 and 0.75.
                    totalWeight += t.Weight;
                }
                Destination[] dcs = new Destination[transition.Length];
                for (int i = 0; i < transition.Length; i++)
                {
                    Transition t = transition[i];
                    // Each branch sets the given variable to the id of the destination state's
                    // subscenario, which subScenarioIds must contain or the lookup throws
                    // KeyNotFoundException.
                    Assignment assignment = new Assignment(new VariableReference(symbol, Location), new NumericValue(subScenarioIds[t.Destination.SubScenario], t.Location), 0, Location);
                        dcs[i] = new Destination(t.Destination.GenerateLocation(label, symbol, subScenarioIds, locations), new CommentedExpression(new NumericValue((Rational)(t.Weight / totalWeight), t.Location)), new [] { assignment }, t.Location);
                }
                // Every group shares the same edge label and the always-true expression, which
                // Finalize also receives for the location.
                edges.Add(new Edge(label, null, inv, dcs, Location));
            }
            decl.Finalize(inv, Assignments.None, edges.ToArray());
            return decl;
        }
    }

    public class Transition
    {
        public double Weight { get; }
        
        public State Destination { get; }

        public ILocation Location { get; }

        public Transition(double weight, State destination, ILocation location)
        {
            Weight = weight;
            Destination = destination;
            Location = location;
        }
    }
}
