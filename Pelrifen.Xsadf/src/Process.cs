/*
 * Defines the process model of an XSADF system: an abstract process with generated clock,
 * execution-time, cost and scenario-completion variables, a kernel process, the scenarios a
 * process can run, and the subscenarios used by detectors. Each process derives its variable names
 * from its own name at construction. Subclasses report which of those variables are global, and
 * their initial values, as arrays aligned by position. Analysis tags accumulate as bit flags,
 * while the idle state and a scenario's Markov process can each be written only once through
 * internal setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Xsadf
{

    public abstract class Process
    {

        #region Fields

        private readonly string name;
        private readonly VariableSymbol clock;
        private readonly VariableSymbol executionTime;
        private readonly VariableSymbol costs;
        private readonly VariableSymbol scenarioCompletion;
        private readonly ILocation location;
        /// <summary>
        /// Only AddAnalysisTag writes this, combining with bitwise OR, so tags are only ever added
        /// and never cleared.
        /// </summary>
        private AnalyzingTag analyze;
        private IdleState idle;
        /// <summary>
        /// The set is handed out mutable through Scenarios; the duplicate-name check lives only in
        /// the subclasses' AddScenario methods.
        /// </summary>
        readonly HashSet<ProcessScenario> scenarios = new HashSet<ProcessScenario>();

        #endregion
        #region Constructors

        protected Process(string name, ILocation location)
        {
            // Name and location are checked before any variable is created, because every variable
            // name below is built from the name.
            if (name == null)
                throw new ArgumentNullException("name");
            if (name.Length == 0)
                throw new ArgumentException();
            if (location == null)
                throw new ArgumentNullException("location");
            this.name = name;
            this.location = location;
            // For a process named P the variables are c_P as a clock, b_P as a real, p_P as a real
            // created with true where the others pass false, and f_P as an integer.
            this.clock = new VariableSymbol("c_" + name, ClockType.Instance, false, location, null);
            this.executionTime = new VariableSymbol("b_" + name, RealType.Instance, false, location, null);
            this.costs = new VariableSymbol("p_" + name, RealType.Instance, true, location, null);
            this.scenarioCompletion = new VariableSymbol("f_" + name, IntegerType.Instance, false, location, null);
        }

        #endregion
        #region Public properties

        /// <summary>
        /// Gets the name of this process.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets a collection of analysis objectives assigned to this particular process.
        /// </summary>
        public AnalyzingTag Analyze
        {
            get { return analyze; }
        }

        /// <summary>
        /// Gets or sets the idle state associated with this process.
        /// </summary>
        public IdleState Idle
        {
            get { return idle; }
            // Write-once: after a non-null value is stored, any further assignment throws
            // InvalidOperationException; assigning null while unset leaves the property
            // assignable.
            internal set
            {
                if (idle != null)
                    throw new InvalidOperationException();
                idle = value;
            }
        }

        /// <summary>
        /// Gets a collection of scenarios assigned to this particular process.
        /// </summary>
        public HashSet<ProcessScenario> Scenarios
        {
            get { return scenarios; }
        }

        #endregion

        internal void AddAnalysisTag(AnalyzingTag tag)
        {
            analyze |= tag;
        }

        /// <summary>
        /// Gets the local system variables of this process.
        /// </summary>
        /// <returns>System variables</returns>
        public VariableSymbol[] GetLocalVariables()
        {
            // Clock comes first and execution time second, the same order as the equalities
            // returned by GetLocalInitialValues.
            return new[] { clock, executionTime };
        }

        /// <summary>
        /// Gets the local initial values of the system variables of this process.
        /// </summary>
        /// <returns>System variables</returns>
        public Expression[] GetLocalInitialValues()
        {
            // Both entries are Equal expressions fixing each variable to 0, whereas the global
            // initial values are bare numbers.
            return new Expression[] { new Equal(new VariableReference(clock, location), new NumericValue(0, location), location), new Equal(new VariableReference(executionTime, location), new NumericValue(0, location), location) };
        }

        public abstract ProcessScenario GetScenario(string name);

        public abstract VariableSymbol[] GetGlobalVariables();

        public abstract Expression[] GetGlobalInitialValues();

        public VariableSymbol Clock
        {
            get { return clock; }
        }

        public VariableSymbol ExecutionTime
        {
            get { return executionTime; }
        }

        public VariableSymbol CostVariable
        {
            get { return costs; }
        }

        public VariableSymbol ScenarioCompletion
        {
            get { return scenarioCompletion; }
        }

        public ILocation Location
        {
            get { return location; }
        }
    }

    public sealed class Kernel : Process
    {

        /// <summary>
        /// Gets the global system variables of this process.
        /// </summary>
        /// <returns>System variables</returns>
        public override VariableSymbol[] GetGlobalVariables()
        {
            // Kernels have no subscenario variable, so the list holds the cost variable plus, only
            // when the scenario-completion tag is set, the completion variable.
            var vars = new List<VariableSymbol>();
            vars.Add(CostVariable);
            if ((Analyze & AnalyzingTag.ScenarioCompletion) != 0)
                vars.Add(ScenarioCompletion);
            return vars.ToArray();
        }

        /// <summary>
        /// Gets the global initial values of the system variables of this process.
        /// </summary>
        /// <returns>System variables</returns>
        public override Expression[] GetGlobalInitialValues()
        {
            var vals = new List<Expression>();
            // Idle must already be set; when completion is tracked, its flag starts at -1, giving
            // either [0] or [0, -1].
            vals.Add(new NumericValue(0, Idle.Location));
            if ((Analyze & AnalyzingTag.ScenarioCompletion) == AnalyzingTag.ScenarioCompletion)
                vals.Add(new NumericValue(-1, Location));
            return vals.ToArray();
        }


        /// <summary>
        /// Constructs a new kernel instance.
        /// </summary>
        /// <param name="name">Name of the kernel</param>
        /// <param name="location">Location object defining the source code location</param>
        public Kernel(string name, ILocation location)
            : base(name, location)
        {
        }

        /// <summary>
        /// Adds a new scenario to this kernel
        /// </summary>
        /// <param name="scenario">Scenario that is added</param>
        public void AddScenario(ProcessScenario scenario)
        {
            // Same duplicate-name rule as Detector.AddScenario: an existing exact match raises an
            // ErrorException at the new scenario's location.
            if (GetScenario(scenario.Name) != null)
            {
                throw new Modularity.ErrorException("", "Scenario with name " + scenario.Name + " was already defined for Kernel " + Name, scenario.Location);
            }
            Scenarios.Add(scenario);
        }

        public override ProcessScenario GetScenario(string name)
        {
            var matches = Scenarios.Where(sc => sc.Name == name);
            // Returns null both when no scenario and when more than one scenario carries the name.
            if (matches.Count() == 1)
            {
                return matches.First();
            }
            else
            {
                return null;
            }
        }
    }

    public sealed class ProcessScenario
    {

        #region Constants

        /// <summary>
        /// Name given to scenarios created by DefaultScenario.
        /// </summary>
        public const string DEFAULT = "default";

        #endregion

        public static ProcessScenario DefaultScenario(ILocation location)
        {
            // Goes through the two-argument constructor, so the default scenario has a null
            // ExecutionTime and a CostRate of 0.
            return new ProcessScenario(DEFAULT, location);
        }

        #region Fields

        private readonly string name;
        /// <summary>
        /// Stays null when the scenario is built through the two-argument constructor.
        /// </summary>
        private readonly Pair<Expression, double>[] executionTime;
        private readonly double costRate;
        /// <summary>
        /// Control channels map to a token and a double, while data channels map to an int count
        /// and a double.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ControlChannel, Pair<ControlToken, double>> controlChannels = new System.Collections.Generic.Dictionary<ControlChannel, Pair<ControlToken, double>>();
        private readonly System.Collections.Generic.Dictionary<DataChannel, Pair<int, double>> consumingChannels = new System.Collections.Generic.Dictionary<DataChannel, Pair<int, double>>();
        private readonly System.Collections.Generic.Dictionary<DataChannel, Pair<int, double>> producingChannels = new System.Collections.Generic.Dictionary<DataChannel, Pair<int, double>>();
        private readonly EdgeLabel edgeLabel;
        private readonly ILocation location;
        private MarkovProcess markovProcess;

        #endregion
        #region Constructors

        public ProcessScenario(string name, ILocation location)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            if (name.Length == 0)
                throw new ArgumentException();
            if (location == null)
                throw new ArgumentNullException("location");
            this.name = name;
            this.location = location;
            // Relies on name being assigned above, since Name reads the field; scenario S gets the
            // label req_S, which Detector.SynchronizationAlphabet collects.
            edgeLabel = new EdgeLabel("req_" + Name, location, null);
        }

        public ProcessScenario(string name, Pair<Expression, double>[] executionTime, double energyConsumption, ILocation location)
            : this(name, location)
        {
            // The chained constructor has already validated name and location, so a null
            // execution-time array is reported only after those checks pass.
            if (executionTime == null)
                throw new ArgumentNullException("executionTime");
            this.executionTime = executionTime;
            // The energyConsumption argument is stored as the cost rate.
            costRate = energyConsumption;
        }

        #endregion
        #region Public properties

        public string Name
        {
            get { return name; }
        }

        public Pair<Expression, double>[] ExecutionTime
        {
            get { return executionTime; }
        }

        public double CostRate
        {
            get { return costRate; }
        }

        public EdgeLabel EdgeLabel
        {
            get { return edgeLabel; }
        }

        #endregion

        public System.Collections.Generic.Dictionary<ControlChannel, Pair<ControlToken, double>> ControlChannels
        {
            get { return controlChannels; }
        }

        public System.Collections.Generic.Dictionary<DataChannel, Pair<int, double>> ConsumingChannels
        {
            get { return consumingChannels; }
        }

        public System.Collections.Generic.Dictionary<DataChannel, Pair<int, double>> ProducingChannels
        {
            get { return producingChannels; }
        }

        public MarkovProcess MarkovProcess
        {
            get
            {
                return markovProcess;
            }
            // Write-once like Process.Idle: reassigning after a non-null value throws
            // InvalidOperationException.
            internal set
            {
                if (markovProcess != null)
                    throw new InvalidOperationException();
                markovProcess = value;
            }
        }

        public ILocation Location
        {
            get { return location; }
        }
    }

    /// <summary>
    /// Holds one detector subscenario: execution-time pairs, a cost rate, and its data and control
    /// channel maps. Unlike ProcessScenario, it has no edge label or Markov process, and every
    /// constructor argument except costRate is checked for null.
    /// </summary>
    public sealed class DetectorSubScenario
    {
        private readonly string name;
        private readonly Pair<Expression, double>[] executionTime;
        private readonly double costRate;
        private readonly System.Collections.Generic.Dictionary<DataChannel, Pair<int, double>> consumingDataChannels = new System.Collections.Generic.Dictionary<DataChannel, Pair<int, double>>();
        private readonly System.Collections.Generic.Dictionary<DataChannel, Pair<int, double>> producingDataChannels = new System.Collections.Generic.Dictionary<DataChannel, Pair<int, double>>();
        /// <summary>
        /// Each produced control channel maps to an int, a control token and a double, one more
        /// field than a scenario's control channel entry.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ControlChannel, Tuple<int, ControlToken, double>> producingControlChannels = new System.Collections.Generic.Dictionary<ControlChannel, Tuple<int, ControlToken, double>>();
        private readonly ILocation location;

        public DetectorSubScenario(string name, Pair<Expression, double>[] executionTime, double costRate, ILocation location)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            if (name.Length == 0)
                throw new ArgumentException();
            if (executionTime == null)
                throw new ArgumentNullException("executionTime");
            if (location == null)
                throw new ArgumentNullException("location");
            this.name = name;
            this.executionTime = executionTime;
            this.costRate = costRate;
            this.location = location;
        }

        #region Public Properties

        public string Name
        {
            get { return name; }
        }

        public Pair<Expression, double>[] ExecutionTime
        {
            get { return executionTime; }
        }

        public double CostRate
        {
            get { return costRate; }
        }

        public System.Collections.Generic.Dictionary<DataChannel, Pair<int, double>> ConsumingDataChannels
        {
            get { return consumingDataChannels; }
        }

        public System.Collections.Generic.Dictionary<DataChannel, Pair<int, double>> ProducingDataChannels
        {
            get { return producingDataChannels; }
        }

        public System.Collections.Generic.Dictionary<ControlChannel, Tuple<int, ControlToken, double>> ProducingControlChannels
        {
            get { return producingControlChannels; }
        }

        public ILocation Location
        {
            get { return location; }
        }

        #endregion
    }
}
