/*
 * Models a detector process. On top of the Process state, it keeps named scenarios and
 * subscenarios and two extra integer variables, one for the active subscenario and one for
 * subscenario completion. The global-variable and initial-value methods build lists in the same
 * order, so the value at each index initialises the variable at the same index. Scenarios and
 * subscenarios are registered through Add methods that reject a name already in use. The
 * synchronization alphabet collects one request label per scenario.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Edge = Pelrifen.Automaton.Edge;
using Location = Pelrifen.Modularity.ILocation;

namespace Pelrifen.Xsadf
{

    public sealed class Detector : Process
    {
        public HashSet<DetectorSubScenario> Subscenarios { get; }

        public VariableSymbol CurrentSubScenario { get; }

        public VariableSymbol SubscenarioCompletion { get; }

        /// <summary>
        /// Always yields the cost and current-subscenario variables, then adds each completion
        /// variable only when its analysis tag bit is set; GetGlobalInitialValues must test the
        /// same conditions in the same order.
        /// </summary>
        public override VariableSymbol[] GetGlobalVariables()
        {
            var vars = new List<VariableSymbol>();
            vars.Add(CostVariable);
            vars.Add(CurrentSubScenario);
            if ((Analyze & AnalyzingTag.ScenarioCompletion) != 0)
                vars.Add(ScenarioCompletion);
            if ((Analyze & AnalyzingTag.SubscenarioCompletion) != 0)
                vars.Add(SubscenarioCompletion);
            return vars.ToArray();
        }

        public override Expression[] GetGlobalInitialValues()
        {
            var vals = new List<Expression>();
            // Cost starts at 0; reading Idle.Location means the idle state must be assigned before
            // this runs, or a NullReferenceException follows.
            vals.Add(new NumericValue(0, Idle.Location));
            // The current subscenario starts at -1, and so does each completion variable that is
            // present; with both tags set the values are 0, -1, -1, -1.
            vals.Add(new NumericValue(-1, Location));
            if ((Analyze & AnalyzingTag.ScenarioCompletion) != 0)
                vals.Add(new NumericValue(-1, Location));
            if ((Analyze & AnalyzingTag.SubscenarioCompletion) != 0)
                vals.Add(new NumericValue(-1, Location));
            return vals.ToArray();
        }

        /// <summary>
        /// Gets the alphabet of edge labels of the scenarios of this detector.
        /// </summary>
        public EdgeLabel[] SynchronizationAlphabet
        {
            get
            {
                var alphabet = new List<EdgeLabel>();

                // The label order follows the enumeration order of the scenarios set, which a
                // HashSet does not guarantee to match insertion order.
                foreach (ProcessScenario scenario in Scenarios)
                {
                    alphabet.Add(scenario.EdgeLabel);
                }

                return alphabet.ToArray();
            }
        }

        /// <summary>
        /// Constructs a new detector instance.
        /// </summary>
        /// <param name="name">Name of the detector</param>
        /// <param name="location">Location object defining the source code location</param>
        public Detector(string name, Location location)
            : base(name, location)
        {
            Subscenarios = new HashSet<DetectorSubScenario>();
            // Both names derive from the detector name, so detector D gets sub_D and subc_D;
            // Location here is the base property already set by the Process constructor.
            CurrentSubScenario = new VariableSymbol("sub_" + name, IntegerType.Instance, false, Location, null);
            SubscenarioCompletion = new VariableSymbol("subc_" + name, IntegerType.Instance, false, Location, null);
        }

        /// <summary>
        /// Adds a new scenario to this detector
        /// </summary>
        /// <param name="scenario">Scenario that is added</param>
        public void AddScenario(ProcessScenario scenario)
        {
            // GetScenario returns a match only when exactly one scenario has the name; since this
            // check stops a second one being added, a non-null result means the name is taken.
            if (GetScenario(scenario.Name) != null)
            {
                throw new Modularity.ErrorException("", "Scenario with name " + scenario.Name + " was already defined for Detector " + Name, scenario.Location);
            }
            Scenarios.Add(scenario);
        }

        public override ProcessScenario GetScenario(string name)
        {
            var matches = Scenarios.Where(sc => sc.Name == name);
            if (matches.Count() == 1)
            {
                return matches.First();
            }
            else
            {
                return null;
            }
        }

        public void AddSubScenario(DetectorSubScenario subscenario)
        {
            if (GetSubScenario(subscenario.Name) != null)
            {
                throw new Modularity.ErrorException("", "Subscenario with name " + subscenario.Name + " was already defined for Detector " + Name, subscenario.Location);
            }
            Subscenarios.Add(subscenario);
        }

        public DetectorSubScenario GetSubScenario(string name)
        {
            var matches = Subscenarios.Where(sc => sc.Name == name);
            // Unlike GetScenario, this returns the first match even when several subscenarios
            // share a name, because the public set can be filled directly.
            if (matches.Count() == 0)
            {
                return null;
            }
            else
            {
                return matches.First();
            }
        }
    }

}
