/*
 * Converts an xSADF model into a network of probabilistic timed automata, returned as an
 * NSHAModel. Convert calls BuildAutomataNetwork, which numbers scenarios, subscenarios and control
 * tokens into one ConversionData object that every later builder reads. It then declares a global
 * variable and an initial-value equation for each channel and each process global, and builds one
 * automaton composition per kernel or detector. These compositions are concatenated, with their
 * synchronisation vectors shifted past the automata already present. Data channels are modelled as
 * token counters, while control channels are token sequences changed through the head, tail,
 * length and append functions of the ChannelDataStructure. Convert then reports progress, honours
 * cancellation and runs the semantic checks before returning the model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Xsadf
{
    /// <summary>
    /// Component that implements conversion from xSADF to NSTA.
    /// </summary>
    [Export(typeof(IComponent))]
    public sealed class XsadfToNSTAConversion : ModelConversion<XsadfModel>
    {
        private const bool PRECONSUMING = false;
        private const bool RESET_OPT = true;
        private const bool TIME_VARIABLE_ELIM = false;

        /// <summary>
        /// The same Guid is used in Convert to obtain this component's error handler, so every
        /// reported conversion error is attributed to this component.
        /// </summary>
        public override Guid Id
        {
            get { return XsadfComponents.XsadfToNSTAConversion; }
        }

        public override String Name
        {
            get { return "xSADF → NSTA"; }
        }

        /// <summary>
        /// The input must be in the xSADF modelling formalism; the framework uses this to offer the
        /// conversion only for such models.
        /// </summary>
        public override Guid SourceFormalism
        {
            get { return XsadfComponents.XsadfModellingFormalism; }
        }

        /// <summary>
        /// No extra restrictions are placed on the source model, whatever the parameters.
        /// </summary>
        public override IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters)
        {
            return Enumerable.Empty<Guid>();
        }

        /// <summary>
        /// The result is declared in the NSHA modelling formalism, matching the NSHAModel that
        /// Convert builds.
        /// </summary>
        public override Guid TargetFormalism
        {
            get { return AutomatonComponents.NSHAModellingFormalism; }
        }

        /// <summary>
        /// No extra restrictions are placed on the produced model, whatever the parameters.
        /// </summary>
        public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters)
        {
            return Enumerable.Empty<Guid>();
        }

        protected override string ConversionStatusString
        {
            get { return "Converting from xSADF to NSTA..."; }
        }

        /// <summary>
        /// Runs the whole conversion and returns a one-element array, or null when building fails,
        /// the operation is cancelled or the semantic checks fail. Errors are not thrown to the
        /// caller; they are reported through the component error handler before null is returned.
        /// </summary>
        protected override sealed IModel[] Convert(XsadfModel xsadfModel, OperationState operationState, IErrorHandler errors)
        {
            // The handler is scoped to this component's Id and passed down, so errors raised while
            // building the network carry this component's identity.
            var errorHandler = errors.GetComponentErrorHandler(Id);
            var automataNetwork = BuildAutomataNetwork(xsadfModel, operationState, errorHandler);
            // BuildAutomataNetwork returns null only after it has already raised the
            // ErrorException into errorHandler, so there is nothing left to report here.
            if (automataNetwork == null)
                return null;

            // Building takes most of the work, so progress jumps to 90% before the semantic checks
            // run.
            operationState.Progress = .9f;

            // Cancellation is checked only once, after the network is built; a cancelled run
            // returns null, just as a failed one does.
            if (operationState.CancellationToken.IsCancellationRequested)
                return null;

            // The semantic checks report their own errors into errorHandler; a failed check
            // discards the network.
            if (!SemanticChecks.CheckSemantics(automataNetwork, errorHandler))
                return null;

            operationState.Progress = 1f;
            // The new model keeps the source model's document, original document and tags, so
            // later tools can trace back to the xSADF input.
            return new[] { new NSHAModel(automataNetwork, xsadfModel.Document, xsadfModel.OriginalDocument, Enumerable.Empty<Guid>(), xsadfModel.Tags) };
        }

        /// <summary>
        /// Shared lookup state for one conversion run. It is filled completely at the start of
        /// BuildAutomataNetwork, before any automaton is built, because guards and assignments read
        /// it through the dictionary indexer, which throws KeyNotFoundException for an entry that
        /// was never numbered.
        /// </summary>
        private sealed class ConversionData
        {
            /// <summary>
            /// Supplies each channel's variable and the head, tail, length and append functions
            /// used in control-channel expressions; its datatypes and functions become part of the
            /// final network.
            /// </summary>
            public readonly ChannelDataStructure ChannelDataStructure;
            /// <summary>
            /// Scenario numbers start at 1 and restart for every kernel and detector, so a number
            /// is unique only within one process. For example, a kernel with scenarios A and B gets
            /// A=1 and B=2, and the next kernel starts again at 1. Add throws if the same scenario
            /// object is numbered twice.
            /// </summary>
            public readonly Dictionary<ProcessScenario, int> ScenarioIds = new Dictionary<ProcessScenario, int>();
            /// <summary>
            /// Subscenario numbers start at 1 within each detector and are counted separately from
            /// that detector's scenario numbers.
            /// </summary>
            public readonly Dictionary<DetectorSubScenario, int> SubScenarioIds = new Dictionary<DetectorSubScenario, int>();
            /// <summary>
            /// Token numbers are global across all control channels and start at 0, assigned in the
            /// order in which token types are first met.
            /// </summary>
            public readonly Dictionary<ControlToken, int> ControlTokenIds = new Dictionary<ControlToken, int>();

            public ConversionData(ChannelDataStructure channelDataStructure)
            {
                // The channel structure is required, because every channel variable and channel
                // function is taken from it.
                if (channelDataStructure == null)
                    throw new ArgumentNullException("channelDataStructure");
                this.ChannelDataStructure = channelDataStructure;
            }
        }

        /// <summary>
        /// Builds the complete network. It numbers scenarios, subscenarios and tokens first, then
        /// collects global variables and their initial equations, then composes the per-process
        /// automata, and last translates the properties. Properties and guards depend on the
        /// numbering, so that step must come first. Returns null only when the network constructor
        /// or refinement raises an ErrorException.
        /// </summary>
        public static Automaton.AutomataNetwork BuildAutomataNetwork(Xsadf.XsadfModel xsadfModel, OperationState operationState, ComponentErrorHandler errors)
        {
            var synchronizationAlphabet = new HashSet<EdgeLabel>();
            var globalVariables = new List<VariableSymbol>();
            var initialValuesCNF = new List<Expression>();
            // The channel structure is created once here and shared by all builders. Its datatypes
            // and functions are read only after every automaton and property has been built.
            var conversionData = new ConversionData(new ChannelDataStructure(xsadfModel.Location));

            // Set up numbering of scenarios and control tokens
            foreach (var kernel in xsadfModel.Kernels)
            {
                // The counter is reset for each kernel and pre-incremented, so numbering starts at
                // 1.
                int scenarioIdx = 0;
                foreach (var scenario in kernel.Scenarios)
                    conversionData.ScenarioIds.Add(scenario, ++scenarioIdx);
            }

            foreach (var detector in xsadfModel.Detectors)
            {
                int scenarioIdx = 0;
                foreach (var scenario in detector.Scenarios)
                    conversionData.ScenarioIds.Add(scenario, ++scenarioIdx);

                // Subscenarios are numbered from 1 again, independent of the scenario numbers just
                // assigned to the same detector.
                scenarioIdx = 0;
                foreach (var subscenario in detector.Subscenarios)
                    conversionData.SubScenarioIds.Add(subscenario, ++scenarioIdx);
            }

            // A token type listed in several control channels keeps the first number it got. Count
            // is read before Add, so numbers run 0, 1, 2 and so on. For example, channels with
            // tokens {X, Y} and {Y, Z} give X=0, Y=1 and Z=2.
            foreach (var controlToken in xsadfModel.Channels.OfType<ControlChannel>().SelectMany(cc => cc.TokenTypes))
            {
                if (!conversionData.ControlTokenIds.ContainsKey(controlToken))
                    conversionData.ControlTokenIds.Add(controlToken, conversionData.ControlTokenIds.Count);
            }

            // Add all channel variables to global variables
            foreach (var channel in xsadfModel.Channels)
            {
                // Channel variables come first in the global variable list, followed by process
                // globals in process order.
                var channelVar = channel.GetVariable(conversionData.ChannelDataStructure);
                globalVariables.Add(channelVar);

                // A data channel starts with its InitialTokenCount, while a control channel starts
                // as an empty token sequence. Each equality becomes one clause of the
                // initial-value conjunction.
                if (channel is DataChannel)
                {
                    initialValuesCNF.Add(new Equal(
                        new VariableReference(channelVar, ((DataChannel)channel).Location),
                        new NumericValue(((DataChannel)channel).InitialTokenCount, ((DataChannel)channel).Location), ((DataChannel)channel).Location));
                }
                else
                {
                    initialValuesCNF.Add(new Equal(
                        new VariableReference(channelVar, ((ControlChannel)channel).Location),
                        new EmptyOption(((ControlChannel)channel).Location), ((ControlChannel)channel).Location));
                }
            }

            // Build single automaton for each process and compose these via asynchronous product
            AutomataComposition network = null;
            // Each process adds its globals and one automaton composition. The network grows by
            // concatenation, so the automata keep process order.
            foreach (var process in xsadfModel.Processes)
            {
                // Variables and initial values are paired by index, so processInit must have at
                // least as many entries as processVars.
                var processVars = process.GetGlobalVariables();
                var processInit = process.GetGlobalInitialValues();
                for (int i = 0; i < processVars.Length; i++)
                {
                    globalVariables.Add(processVars[i]);
                    initialValuesCNF.Add(new Equal(
                        new VariableReference(processVars[i], processInit[i].Location),
                        processInit[i], processInit[i].Location));
                }

                // Only detectors add labels to the network's synchronisation alphabet; kernel
                // automata carry no edge labels.
                if (process is Detector)
                    synchronizationAlphabet.UnionWith(((Detector)process).SynchronizationAlphabet);

                var automatonComposition = BuildProcessAutomaton(process, conversionData);

                // The offset is the number of automata already in the network, so the new automata
                // occupy the positions that follow it.
                var offset = network == null ? 0 : network.Automata.Length;
                // Each sync vector's label array is widened to offset plus this composition's
                // automaton count, with the original labels copied from position offset onwards
                // and nulls before them. For example, with 3 automata already present and a
                // detector adding 3, a vector of length 3 becomes length 6, with its labels at
                // positions 3 to 5.
                var offsetSyncVectors = Array.ConvertAll(automatonComposition.Synchronisations, sync =>
                {
                    var newLabels = new EdgeLabel[offset + automatonComposition.Automata.Length];
                    Array.Copy(sync.Labels, 0, newLabels, offset, sync.Labels.Length);
                    return new SyncVector(newLabels, sync.Result, sync.SourceLocation, sync.Comment);
                });

                // The first composition is taken as it is; later ones are appended, together with
                // their shifted vectors and merged source locations.
                network = network == null ? automatonComposition :
                    new AutomataComposition(network.Automata.Concat(automatonComposition.Automata), network.Synchronisations.Concat(offsetSyncVectors),
                        network.Location.Merge(automatonComposition.Location));
            }

            // Each property may expand into several NSHA properties. They are translated using the
            // scenario and subscenario numbering, so this step must follow the numbering.
            var properties = xsadfModel.PropertyList.SelectMany(mcp =>
                mcp.ToNSHAProperty(conversionData.ChannelDataStructure, conversionData.ScenarioIds, conversionData.SubScenarioIds)).ToArray();
            
            var datatypes = conversionData.ChannelDataStructure.Datatypes.ToArray();
            var functions = conversionData.ChannelDataStructure.Functions.ToArray();

            // The network is built with no constants, and the collected equalities are joined into
            // one initial condition with ImplodeCNF. RefineModelTypeAndFeatures then narrows the
            // declared model type and features.
            try
            {
                return (new AutomataNetwork(1, xsadfModel.Name, new Metadata(), ModelType.Sha, ModelFeatures.All,
                    synchronizationAlphabet.ToArray(),
                    new ConstantSymbol[0], globalVariables.ToArray(),
                    new CommentedExpression(NormalForms.ImplodeCNF(initialValuesCNF, xsadfModel.Location)),
                    datatypes, functions, properties, network, xsadfModel.Location)).RefineModelTypeAndFeatures();
            }
            catch (ErrorException ex)
            {
                // A modelling error found while constructing or refining the network is reported
                // as a component error instead of propagating, and null signals the failure to
                // Convert.
                ex.RaiseComponentError(errors);
                return null;
            }
        }

        /// <summary>
        /// Chooses the builder by the process's runtime type; any process that is neither a Kernel
        /// nor a Detector throws InvalidOperationException.
        /// </summary>
        private static AutomataComposition BuildProcessAutomaton(Process process, ConversionData conversionData)
        {
            var kernel = process as Kernel;
            if (kernel != null)
                return BuildKernelAutomaton(kernel, conversionData);

            var detector = process as Detector;
            if (detector != null)
                return BuildDetectorAutomaton(detector, conversionData);

            throw new InvalidOperationException();
        }

        /// <summary>
        /// Builds one unsynchronised automaton for a kernel. It has an idle location and, for each
        /// scenario, a waiting and a processing location. Idle to waiting takes the expected
        /// control tokens. Waiting to processing starts once input data and output space allow it,
        /// choosing an execution time at random by weight. Processing returns to idle when the
        /// clock reaches that time, updating the channels and the cost.
        /// </summary>
        private static AutomataComposition BuildKernelAutomaton(Kernel kernel, ConversionData conversionData)
        {
            var clockVar = new VariableReference(kernel.Clock, kernel.Location);
            var costVar = new VariableReference(kernel.CostVariable, kernel.Location);
            var execTimeVar = new VariableReference(kernel.ExecutionTime, kernel.Location);

            // Resets the clock to 0. It is the first assignment on every edge built here, so the
            // clock always measures time spent in the location just entered.
            var enforceTimeProgress = new Assignment(clockVar, new NumericValue(0, kernel.Location), index: 0, location: kernel.Location);
            // Clears the execution-time variable when a scenario completes.
            var resetExecTimeAssign = new Assignment(execTimeVar, new NumericValue(0, kernel.Location), index: 0, location: kernel.Location);

            // Cost rate assignment used in idle and waiting states
            var idleCostAssign = new[]
            {
                    new Assignment(costVar, new NumericValue((Rational)kernel.Idle.CostRate, kernel.Location),
                        index: 0, location: kernel.Location),
            };

            var locations = new List<Location>();

            // The idle location is also the initial location. Its invariant and edges are set only
            // after all scenarios have been processed, because the invariant gathers a condition
            // from each scenario.
            var idleLocation = new Location("i_" + kernel.Name, null, kernel.Location);
            locations.Add(idleLocation);

            var edges = new List<Edge>();

            // Stays null until some scenario has a control channel.
            Expression initInvariant = null;

            foreach (var scenario in kernel.Scenarios)
            {
                // The assignment list is reused for all three edges of a scenario. ToArray takes a
                // snapshot for each destination, and Clear starts the next edge afresh.
                var costAssignments = new List<Assignment>();
                double costRate = 0;

                var waitingLocation = new Location("w_" + scenario.Name, null, scenario.Location);
                locations.Add(waitingLocation);
                // Computed before any edge, because it depends only on the scenario's channels.
                var waitingInvariant = KernelWaitingInvariant(scenario, conversionData);

                costAssignments.Add(enforceTimeProgress);

                // Transition from idle to waiting
                foreach (var kvp in scenario.ControlChannels)
                {
                    // Item1 of the value is the expected token type, which KernelInitToWaiting
                    // checks; Item2 is summed into the cost charged on this edge.
                    costRate += kvp.Value.Item2;
                    var channelReference = new VariableReference(kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location);
                    var tailCall = new FunctionCall(conversionData.ChannelDataStructure.TailFunction, new[] { channelReference }, scenario.Location);
                    // Replacing the channel with its tail removes the head token, which consumes
                    // the control token that the edge guard required.
                    costAssignments.Add(new Assignment(channelReference, tailCall, index: 0, location: scenario.Location));
                }
                // The sum is assigned to the cost variable rather than added to it. For example,
                // two control channels with weights 3 and 2 give cost := 5.
                costAssignments.Add(new Assignment(costVar, new NumericValue((Rational)costRate, scenario.Location), index: 0, location: scenario.Location));

                var initDestinations = new[]
                {
                    new Destination(waitingLocation, new CommentedExpression(new NumericValue(1, scenario.Location)),
                        costAssignments.ToArray(), scenario.Location)
                };

                // A null label leaves this edge unsynchronised. Its guard requires the expected
                // token at the head of each control channel.
                var initEdge = new Edge(null, null,
                    new CommentedExpression(KernelInitToWaiting(scenario, conversionData)),
                    initDestinations, scenario.Location);
                edges.Add(initEdge);

                costAssignments.Clear();
                costRate = 0;

                // Build processing location
                var processingLocation = new Location("p_" + scenario.Name, null, scenario.Location);
                locations.Add(processingLocation);

                // Used as the processing location's invariant. Together with the completion edge's
                // guard clock >= execTime, it forces the kernel to leave processing exactly when
                // the clock reaches the chosen execution time.
                var guard = new LessThanOrEqual(clockVar, execTimeVar, scenario.Location);
                costAssignments.Add(enforceTimeProgress);

                var processDestinations = new List<Destination>();
                // The weights are summed so that each outcome's probability is its weight divided
                // by the total. For example, weights 1 and 3 give 0.25 and 0.75.
                var totalProb = 0.0;

                foreach (var execTime in scenario.ExecutionTime)
                    totalProb += execTime.Item2;

                foreach (var execTime in scenario.ExecutionTime)
                {
                    // The execution-time assignment is added only for this destination's snapshot
                    // and removed again, so each destination carries the clock reset plus its own
                    // execution time.
                    var execTimeAssign = new Assignment(execTimeVar, execTime.Item1, 0, scenario.Location);
                    costAssignments.Add(execTimeAssign);
                    processDestinations.Add(new Destination(processingLocation, new CommentedExpression(new NumericValue((Rational)(execTime.Item2 / totalProb), scenario.Location)), costAssignments.ToArray(), scenario.Location));
                    costAssignments.Remove(execTimeAssign);
                }

                // Unlabelled edge to processing with one destination per execution-time outcome;
                // an empty ExecutionTime list leaves the edge with no destinations.
                var processEdge = new Edge(null, null, new CommentedExpression(KernelWaitingToProcessing(scenario, conversionData)), processDestinations.ToArray(), scenario.Location);

                // The waiting invariant is the negation of the start condition, so the kernel can
                // stay waiting only while data or space is lacking. The edge must be taken as soon
                // as both are present.
                waitingLocation.Finalize(new CommentedExpression(waitingInvariant),
                    idleCostAssign, new[] { processEdge });

                costAssignments.Clear();
                costRate = 0;

                // Adds this scenario's "control channel is empty" conditions to the idle
                // invariant.
                KernelInitInvariant(scenario, ref initInvariant, kernel.Location, conversionData);

                // The completion edge resets both the clock and the execution time before the
                // channel updates are applied.
                costAssignments.Add(enforceTimeProgress);
                costAssignments.Add(resetExecTimeAssign);

                // Kernel writes data to its output FIFOs
                foreach (var kvp in scenario.ProducingChannels)
                {
                    // Item1 is the number of tokens written, which is added to the channel, and
                    // Item1 * Item2 is added to the cost. For example, 2 tokens at weight 0.5 add
                    // 1.0.
                    costRate += kvp.Value.Item1 * kvp.Value.Item2;
                    var channelReference = new VariableReference(kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location);
                    var channelAdd = new Addition(channelReference, new NumericValue(kvp.Value.Item1, scenario.Location), scenario.Location);
                    costAssignments.Add(new Assignment(channelReference, channelAdd, index: 0, location: scenario.Location));
                }

                // Input tokens are removed only on completion; the edge into processing merely
                // checked that they were there.
                foreach (var kvp in scenario.ConsumingChannels)
                {
                    costRate += kvp.Value.Item1 * kvp.Value.Item2;
                    var channelReference = new VariableReference(kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location);
                    Expression channelSub = new Subtraction(channelReference, new NumericValue(kvp.Value.Item1, scenario.Location), scenario.Location);
                    costAssignments.Add(new Assignment(channelReference, channelSub, index: 0, location: scenario.Location));
                }

                // Unlike the idle-to-waiting edge, this edge adds its cost to the current value of
                // the cost variable.
                var costSum = new Addition(costVar, new NumericValue((Rational)costRate, scenario.Location), scenario.Location);
                costAssignments.Add(new Assignment(costVar, costSum, index: 0, location: scenario.Location));

                // When ScenarioCompletion analysis is requested, completion records the scenario's
                // number, which is unique only within this kernel.
                if ((kernel.Analyze & AnalyzingTag.ScenarioCompletion) != 0)
                {
                    var scenarioCompletionVar = new VariableReference(kernel.ScenarioCompletion, kernel.Location);
                    costAssignments.Add(new Assignment(scenarioCompletionVar, new NumericValue(conversionData.ScenarioIds[scenario], scenario.Location), 0, scenario.Location));
                }

                // Taken once the clock reaches the execution time; it returns to idle with
                // probability 1.
                var cycleEdge = new Edge(null, null,
                    new CommentedExpression(new GreaterThanOrEqual(clockVar, execTimeVar, scenario.Location)),
                    new[] { new Destination(idleLocation, new CommentedExpression(new NumericValue(1, scenario.Location)), costAssignments.ToArray(), scenario.Location) }, scenario.Location);

                // The scenario's cost rate is given as the processing location's assignment, in
                // the same place where idleCostAssign serves the idle and waiting locations.
                var finalCost = new[]
                {
                    new Assignment(costVar, new NumericValue((Rational)scenario.CostRate, scenario.Location),
                        index: 0, location: scenario.Location)
                };
                processingLocation.Finalize(new CommentedExpression(guard), finalCost, new[] { cycleEdge });
            }

            // No scenario had a control channel, so the idle invariant becomes false. Idle cannot
            // then be held, and an edge out of idle must be taken at once.
            if (initInvariant == null)
                initInvariant = new BooleanValue(false, kernel.Location);
            // The idle invariant is the conjunction of "channel is empty" for every control
            // channel read by any scenario. For example, scenarios reading c1 and c2 give
            // !(length(c1) >= 1) && !(length(c2) >= 1).
            idleLocation.Finalize(new CommentedExpression(initInvariant), idleCostAssign, edges.ToArray());

            // Local variables and their initial condition come from the kernel, and idle is the
            // single initial location.
            var automaton = new Automaton.Automaton(kernel.Name, 
                kernel.GetLocalVariables(), 
                new CommentedExpression(NormalForms.ImplodeCNF(kernel.GetLocalInitialValues())),
                locations.ToArray(), new[] { idleLocation }, new UserDefinedFunctionSymbol[0], kernel.Location);
            // A kernel becomes a one-automaton composition with no labels and no sync vectors.
            return new AutomataComposition(new[]
            {
                new AutomataComposition.AutomatonReference(automaton, new EdgeLabel[0], kernel.Location)
            }, new SyncVector[0], kernel.Location);
        }

        /// <summary>
        /// Returns the negation of the start condition: enough tokens in each consumed channel and,
        /// for bounded outputs, room for the produced tokens. For example, consuming 2 from a and
        /// producing 3 into b with buffer 10 gives !(a &gt;= 2 &amp;&amp; b &lt;= 10 - 3). With no
        /// condition at all, the result is false.
        /// </summary>
        private static Expression KernelWaitingInvariant(ProcessScenario scenario, ConversionData conversionData)
        {
            Expression result = null;
            foreach (var kvp in scenario.ConsumingChannels) // Requirement on each channel consumed from
            {
                var expr = new GreaterThanOrEqual(new VariableReference(
                        kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location), 
                        new NumericValue(kvp.Value.Item1, scenario.Location), scenario.Location);
                result = result == null ? expr : new BooleanAnd(result, expr, scenario.Location);
            }
            foreach (var kvp in scenario.ProducingChannels) // Requirement on buffersize-reading-rate difference in each channel produced to
            {
                // A BufferSize of -1 marks an unbounded channel, which adds no space condition.
                if (kvp.Key.BufferSize != -1)
                {
                    var expr = new LessThanOrEqual( new VariableReference(
                        kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location),
                        new Subtraction(new NumericValue(kvp.Key.BufferSize, scenario.Location), new NumericValue(kvp.Value.Item1, scenario.Location), scenario.Location),
                        scenario.Location);
                    result = result == null ? expr : new BooleanAnd(result, expr, scenario.Location);
                }
            }
            return result != null ? new BooleanNot(result, scenario.Location) : new BooleanValue(false, scenario.Location);
        }

        /// <summary>
        /// Builds the idle-to-waiting guard, starting from true and adding, for each control
        /// channel, that it is not empty and that its head equals the expected token number. For
        /// example, a token numbered 2 gives true &amp;&amp; length(c) &gt;= 1 &amp;&amp; head(c)
        /// == 2.
        /// </summary>
        private static Expression KernelInitToWaiting(ProcessScenario scenario, ConversionData conversionData)
        {
            Expression result = new BooleanValue(true, scenario.Location);
            foreach (var kvp in scenario.ControlChannels) // Control channel guards
            {
                var channelReference = new VariableReference(kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location);
                var lengthCall = new FunctionCall(conversionData.ChannelDataStructure.LengthFunction, new[] { channelReference }, scenario.Location);
                var expr = new GreaterThanOrEqual(lengthCall, new NumericValue(1, scenario.Location), scenario.Location);
                result = new BooleanAnd(result, expr, scenario.Location);

                var headCall = new FunctionCall(conversionData.ChannelDataStructure.HeadFunction, new Expression[] { channelReference }, scenario.Location);
                // The indexer needs the token type to have been numbered from the control
                // channels' TokenTypes in BuildAutomataNetwork.
                var tokenNumberExpr = new NumericValue(conversionData.ControlTokenIds[kvp.Value.Item1], kvp.Value.Item1.Location);
                var tokenGuard = new Equal(headCall, tokenNumberExpr, scenario.Location);
                result = new BooleanAnd(result, tokenGuard, scenario.Location);
            }
            return result;
        }

        /// <summary>
        /// Builds the start condition that KernelWaitingInvariant negates, but conjoined onto true.
        /// With no consumed and no bounded produced channels, the edge is always enabled.
        /// </summary>
        private static Expression KernelWaitingToProcessing(ProcessScenario scenario, ConversionData conversionData)
        {
            Expression result = new BooleanValue(true, scenario.Location);
            foreach (var kvp in scenario.ConsumingChannels) // Requirement on being able to consume data
            {
                var expr = new GreaterThanOrEqual(new VariableReference(
                        kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location), 
                        new NumericValue(kvp.Value.Item1, scenario.Location), scenario.Location);
                result = new BooleanAnd(result, expr, scenario.Location);
            }

            foreach (var kvp in scenario.ProducingChannels) // Requirement on buffer space in each channel produced to
            {
                if (kvp.Key.BufferSize != -1)
                {
                    var expr = new LessThanOrEqual(new VariableReference(
                        kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location),
                        new Subtraction(new NumericValue(kvp.Key.BufferSize, scenario.Location), new NumericValue(kvp.Value.Item1, scenario.Location), scenario.Location), scenario.Location);
                    result = new BooleanAnd(result, expr, scenario.Location);
                }
            }
            return result;
        }

        /// <summary>
        /// Adds !(length(c) &gt;= 1) for each control channel of the scenario to the idle
        /// invariant, passed by reference. The combined nodes take the given location, while each
        /// comparison keeps the scenario's location.
        /// </summary>
        private static void KernelInitInvariant(ProcessScenario scenario, ref Expression initInvariant, ILocation location, ConversionData conversionData)
        {
            foreach (var kvp in scenario.ControlChannels)
            {
                var channelReference = new VariableReference(kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location);
                var lengthCall = new FunctionCall(conversionData.ChannelDataStructure.LengthFunction, new[] { channelReference }, scenario.Location);
                var expr = new GreaterThanOrEqual(lengthCall, new NumericValue(1, scenario.Location), scenario.Location);
                initInvariant = (initInvariant != null) ? new BooleanAnd(initInvariant, new BooleanNot(expr, location), location) : new BooleanNot(expr, location);
            }
        }

        /// <summary>
        /// Builds a detector as a main automaton plus one Markov automaton per scenario. The main
        /// automaton has idle, one waiting location per scenario and one processing location per
        /// subscenario of that scenario's Markov process. Its idle-to-waiting edge carries the
        /// scenario's edge label, and each processing edge is guarded by CurrentSubScenario
        /// matching the subscenario's number. Unlike kernels, control tokens can also be produced,
        /// by appending to control channels.
        /// </summary>
        private static AutomataComposition BuildDetectorAutomaton(Detector detector, ConversionData conversionData)
        {
            var clockVar = new VariableReference(detector.Clock, detector.Location);
            var costVar = new VariableReference(detector.CostVariable, detector.Location);
            var execTimeVar = new VariableReference(detector.ExecutionTime, detector.Location);
            var currentSubScenarioVar = new VariableReference(detector.CurrentSubScenario, detector.Location);

            var enforceTimeProgress = new Assignment(clockVar, new NumericValue(0, detector.Location), index: 0, location: detector.Location);
            var resetExecTimeAssign = new Assignment(execTimeVar, new NumericValue(0, detector.Location), index: 0, location: detector.Location);
            // Sets CurrentSubScenario to -1 on completion; since subscenario numbers start at 1,
            // no processing edge is enabled until a new subscenario number is set.
            var noSubscenarioAssign = new Assignment(currentSubScenarioVar, new NumericValue(-1, detector.Location), index: 0, location: detector.Location);

            // Cost rate assignment used in idle and waiting states
            var idleCostAssign = new[]
            {
                    new Assignment(costVar, new NumericValue((Rational)detector.Idle.CostRate, detector.Location),
                        index: 0, location: detector.Location),
            };

            var locations = new List<Location>();

            var idleLocation = new Location("i_" + detector.Name, null, detector.Location);
            locations.Add(idleLocation);

            var edges = new List<Edge>();

            Expression initInvariant = null;

            // Build scenarios (composed of a control channel guard, a number of subscenarios and edges stemming from subscenarios requiring channels to have a certain size)
            foreach (var scenario in detector.Scenarios)
            {
                var costAssignments = new List<Assignment>();
                double costRate = 0;

                var waitingLocation = new Location("w_" + scenario.Name, null, scenario.Location);
                locations.Add(waitingLocation);
                // Built up from each of the scenario's subscenarios; it stays null if the
                // scenario's Markov process contains none of the detector's subscenarios.
                Expression waitingInvariant = null;

                costAssignments.Add(enforceTimeProgress);

                // Transition from idle to waiting
                foreach (var kvp in scenario.ControlChannels)
                {
                    // Item1 is the expected token type; Item2 is summed into the cost that is
                    // assigned on this edge.
                    costRate += kvp.Value.Item2;
                    var channelReference = new VariableReference(kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location);
                    var tailCall = new FunctionCall(conversionData.ChannelDataStructure.TailFunction, new[] { channelReference }, scenario.Location);
                    costAssignments.Add(new Assignment(channelReference, tailCall, index: 0, location: scenario.Location));
                }
                costAssignments.Add(new Assignment(costVar, new NumericValue((Rational)costRate, scenario.Location), index: 0, location: scenario.Location));

                var initDestinations = new[]
                {
                    new Destination(waitingLocation, new CommentedExpression(new NumericValue(1, scenario.Location)),
                        costAssignments.ToArray(), scenario.Location)
                };

                // The scenario's edge label makes this edge synchronise, through the composition's
                // sync vectors, with the Markov automaton built for the same scenario.
                var initEdge = new Edge(scenario.EdgeLabel,
                    null, new CommentedExpression(DetectorInitToWaiting(scenario, conversionData)),
                    initDestinations, scenario.Location);
                edges.Add(initEdge);

                costAssignments.Clear();
                costRate = 0;

                // Build subscenarios and transition to processing locations corresponding to execution time probabilities
                var processEdges = new List<Edge>();
                // Subscenarios are visited in the detector's order and filtered by membership in
                // this scenario's Markov process. A subscenario used by several scenarios gets a
                // separate processing location for each one, all named p_ followed by its name.
                foreach (var subscenario in detector.Subscenarios)
                {
                    if (!scenario.MarkovProcess.Contains(subscenario))
                        continue;

                    var processingLocation = new Location("p_" + subscenario.Name, null, subscenario.Location);
                    locations.Add(processingLocation);

                    // Used as the invariant of the subscenario's processing location, in the same
                    // way as for kernels.
                    var guard = new LessThanOrEqual(clockVar, execTimeVar, subscenario.Location);
                    costAssignments.Add(enforceTimeProgress);

                    // Transition to proc location (corresponding to execution time probabilities)
                    var processDestinations = new List<Destination>();
                    // Probabilities are normalised as for kernels, for example weights 2 and 2
                    // give 0.5 each.
                    var totalProb = 0.0;

                    foreach (var execTime in subscenario.ExecutionTime)
                        totalProb += execTime.Item2;

                    foreach (var execTime in subscenario.ExecutionTime)
                    {
                        var execTimeAssign = new Assignment(execTimeVar, execTime.Item1, 0, scenario.Location);
                        costAssignments.Add(execTimeAssign);
                        processDestinations.Add(new Destination(processingLocation, new CommentedExpression(new NumericValue((Rational)(execTime.Item2 / totalProb), subscenario.Location)),
                            costAssignments.ToArray(), subscenario.Location));
                        costAssignments.Remove(execTimeAssign);
                    }

                    // Each subscenario adds its own edge from the shared waiting location, enabled
                    // only when CurrentSubScenario holds this subscenario's number.
                    var processEdge = new Edge(null, null,
                        new CommentedExpression(DetectorWaitingToProcessing(detector, subscenario, conversionData)),
                        processDestinations.ToArray(), subscenario.Location);

                    processEdges.Add(processEdge);

                    costAssignments.Clear();
                    costRate = 0;
                    // Adds this subscenario's negated start condition to the scenario's waiting
                    // invariant.
                    DetectorWaitingInvariant(detector, subscenario, ref waitingInvariant, scenario.Location, conversionData);

                    // Completion resets the clock and the execution time, and clears the current
                    // subscenario.
                    costAssignments.Add(enforceTimeProgress);
                    costAssignments.Add(resetExecTimeAssign);
                    costAssignments.Add(noSubscenarioAssign);

                    // Consume
                    foreach (var kvp in subscenario.ConsumingDataChannels)
                    {
                        // Input data tokens are removed only on completion, with Item1 tokens and
                        // a cost of Item1 * Item2.
                        costRate += kvp.Value.Item1 * kvp.Value.Item2;
                        var channelReference = new VariableReference(kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location);
                        Expression channelSub = new Subtraction(channelReference, new NumericValue(kvp.Value.Item1, subscenario.Location), subscenario.Location);
                        costAssignments.Add(new Assignment(channelReference, channelSub, 0, subscenario.Location));
                    }

                    // Produce
                    foreach (var kvp in subscenario.ProducingDataChannels)
                    {
                        costRate += kvp.Value.Item1 * kvp.Value.Item2;
                        var channelReference = new VariableReference(kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location);
                        var channelAdd = new Addition(channelReference, new NumericValue(kvp.Value.Item1, subscenario.Location), subscenario.Location);
                        costAssignments.Add(new Assignment(channelReference, channelAdd, index: 0, location: subscenario.Location));
                    }

                    // The value's Item1 is the token count, Item2 the token type and Item3 the
                    // cost weight. Append adds Item1 copies of the token's number; for example,
                    // count 2 of token 1 gives append(c, 1, 2) and adds 2 * Item3 to the cost.
                    foreach (var kvp in subscenario.ProducingControlChannels)
                    {
                        costRate += kvp.Value.Item1 * kvp.Value.Item3;
                        Expression channelChange = null;
                        var channelReference = new VariableReference(kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location);
                        channelChange = new FunctionCall(conversionData.ChannelDataStructure.AppendFunction,
                            new Expression[] { channelReference, new NumericValue(conversionData.ControlTokenIds[kvp.Value.Item2], subscenario.Location), new NumericValue(kvp.Value.Item1, subscenario.Location) }, subscenario.Location);

                        if (channelChange != null)
                            costAssignments.Add(new Assignment(channelReference, channelChange, index: 0, location: subscenario.Location));
                    }

                    // Unlike a kernel's completion edge, this edge assigns the summed cost instead
                    // of adding it to the cost variable.
                    costAssignments.Add(new Assignment(costVar, new NumericValue((Rational)costRate, subscenario.Location), index: 0, location: subscenario.Location));

                    // Records the scenario's number, which is unique only within this detector.
                    if ((detector.Analyze & AnalyzingTag.ScenarioCompletion) != 0)
                    {
                        var scenarioCompletionVar = new VariableReference(detector.ScenarioCompletion, detector.Location);
                        costAssignments.Add(new Assignment(scenarioCompletionVar, new NumericValue(conversionData.ScenarioIds[scenario], scenario.Location), 0, scenario.Location));
                    }

                    // Records the subscenario's number, which is unique only within this detector.
                    if ((detector.Analyze & AnalyzingTag.SubscenarioCompletion) != 0)
                    {
                        var subscenarioCompletionVar = new VariableReference(detector.SubscenarioCompletion, detector.Location);
                        costAssignments.Add(new Assignment(subscenarioCompletionVar, new NumericValue(conversionData.SubScenarioIds[subscenario], subscenario.Location), 0, subscenario.Location));
                    }

                    // Returns to idle with probability 1 once the clock reaches the chosen
                    // execution time.
                    var cycleEdge = new Edge(null, null,
                        new CommentedExpression(new GreaterThanOrEqual(clockVar, execTimeVar, subscenario.Location)),
                        new[] { new Destination(idleLocation, new CommentedExpression(new NumericValue(1, subscenario.Location)), costAssignments.ToArray(), subscenario.Location) }, subscenario.Location);
                    
                    var finalCost = new[]
                    {
                        new Assignment(costVar, new NumericValue((Rational)subscenario.CostRate, subscenario.Location),
                            index: 0, location: subscenario.Location)
                    };
                    processingLocation.Finalize(new CommentedExpression(guard), finalCost, new[] { cycleEdge });
                    // Clears the shared list so the next subscenario starts with no assignments.
                    costAssignments.Clear();
                }

                // The same "control channel is empty" conditions as for kernels are added to the
                // idle invariant.
                DetectorInitInvariant(scenario, ref initInvariant, detector.Location, conversionData);

                // The waiting location's only edges are the per-subscenario processing edges
                // collected above.
                waitingLocation.Finalize(new CommentedExpression(waitingInvariant), idleCostAssign, processEdges.ToArray());
            }

            // No scenario had a control channel, so idle cannot be held, just as in the kernel
            // case.
            if (initInvariant == null)
                initInvariant = new BooleanValue(false, detector.Location);

            idleLocation.Finalize(new CommentedExpression(initInvariant), idleCostAssign, edges.ToArray());

            var automaton = new Automaton.Automaton(detector.Name, 
                detector.GetLocalVariables(), 
                new CommentedExpression(NormalForms.ImplodeCNF(detector.GetLocalInitialValues())),
                locations.ToArray(), new[] { idleLocation }, new UserDefinedFunctionSymbol[0], detector.Location);

            // One Markov automaton is built per scenario; its sync vector i holds a label only at
            // position i.
            var markov = BuildMarkovAutomata(detector, conversionData);

            // The main automaton takes index 0, so the Markov automaton of scenario i sits at
            // index i + 1.
            var automatonReferences = new[]
            {
                new AutomataComposition.AutomatonReference(automaton, new EdgeLabel[0], detector.Location)
            }.Concat(markov.Automata);
            // Each Markov vector gets its result label prepended for the main automaton. For
            // example, with two scenarios the vector [L0, null] becomes [L0, L0, null], making the
            // main automaton's idle-to-waiting edge and the Markov step move together.
            var syncVectors = markov.Synchronisations.SelectArray(sv =>
                new SyncVector(new[] { sv.Result }.Concat(sv.Labels), sv.Result, sv.SourceLocation));
            markov = new AutomataComposition(automatonReferences, syncVectors, detector.Location);

            return markov;
        }

        /// <summary>
        /// Adds !(length(c) &gt;= 1) for each of the scenario's control channels to the shared idle
        /// invariant, in the same way as KernelInitInvariant.
        /// </summary>
        private static void DetectorInitInvariant(ProcessScenario scenario, ref Expression initInvariant, ILocation location, ConversionData conversionData)
        {
            foreach (var kvp in scenario.ControlChannels)
            {
                var channelReference = new VariableReference(kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location);
                var lengthCall = new FunctionCall(conversionData.ChannelDataStructure.LengthFunction, new[] { channelReference }, scenario.Location);
                var expr = new GreaterThanOrEqual(lengthCall, new NumericValue(1, scenario.Location), scenario.Location);
                initInvariant = (initInvariant != null) ? new BooleanAnd(initInvariant, new BooleanNot(expr, location), location) : new BooleanNot(expr, location);
            }
        }

        /// <summary>
        /// Builds the start condition of one subscenario: it is the current subscenario, each
        /// consumed data channel has enough tokens, and each bounded output has room. The negation
        /// is conjoined into the scenario's waiting invariant. For example, subscenario 2 consuming
        /// 1 from a gives !(current == 2 &amp;&amp; a &gt;= 1).
        /// </summary>
        private static void DetectorWaitingInvariant(Detector detector, DetectorSubScenario subscenario, ref Expression waitingInvariant, ILocation location, ConversionData conversionData)
        {
            Expression result = new Equal(
                new VariableReference(detector.CurrentSubScenario, detector.Location),
                new NumericValue(conversionData.SubScenarioIds[subscenario], subscenario.Location), location);
            foreach (var kvp in subscenario.ConsumingDataChannels) // Requirement on each channel consumed from
            {
                var channelReference = new VariableReference(kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location);
                var numValueExpr = new NumericValue(kvp.Value.Item1, kvp.Key.Location);
                var expr = new GreaterThanOrEqual(channelReference, numValueExpr, subscenario.Location); 
                result = new BooleanAnd(result, expr, location);
            }
            foreach (var kvp in subscenario.ProducingDataChannels) // Requirement on buffersize-reading-rate difference in each channel produced to
            {
                if (kvp.Key.BufferSize != -1)
                {
                    var channelReference = new VariableReference(kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location);
                    var bufferSizeExpr = new NumericValue(kvp.Key.BufferSize, subscenario.Location);
                    var writeRateExpr = new NumericValue(kvp.Value.Item1, subscenario.Location);
                    var expr = new LessThanOrEqual(channelReference, new Subtraction(bufferSizeExpr, writeRateExpr, subscenario.Location), subscenario.Location);
                    result = new BooleanAnd(result, expr, subscenario.Location);
                }
            }
            // For control channels, the length of the token sequence, not the variable itself, is
            // compared with BufferSize minus the number of tokens written.
            foreach (var kvp in subscenario.ProducingControlChannels) // Requirement on buffersize-reading-rate difference in each channel produced to
            {
                if (kvp.Key.BufferSize != -1)
                {
                    var channelReference = new VariableReference(kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location);
                    var lengthCall = new FunctionCall(conversionData.ChannelDataStructure.LengthFunction, new[] { channelReference }, subscenario.Location);
                    var bufferSizeExpr = new NumericValue(kvp.Key.BufferSize, subscenario.Location);
                    var writeRateExpr = new NumericValue(kvp.Value.Item1, subscenario.Location);
                    var expr = new LessThanOrEqual(lengthCall, new Subtraction(bufferSizeExpr, writeRateExpr, subscenario.Location), subscenario.Location);
                    result = new BooleanAnd(result, expr, subscenario.Location);
                }
            }
            // The waiting location can be held only while no subscenario is both selected and able
            // to start.
            waitingInvariant = (waitingInvariant != null) ? new BooleanAnd(waitingInvariant, new BooleanNot(result, location), location) : new BooleanNot(result, location);
        }
         
        /// <summary>
        /// Builds the same idle-to-waiting guard as KernelInitToWaiting: each control channel is
        /// non-empty and holds the expected token number at its head.
        /// </summary>
        private static Expression DetectorInitToWaiting(ProcessScenario scenario, ConversionData conversionData)
        {
            Expression result = new BooleanValue(true, scenario.Location);
            foreach (var kvp in scenario.ControlChannels) // Control channel guards
            {
                var channelReference = new VariableReference(kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location);
                var lengthCall = new FunctionCall(conversionData.ChannelDataStructure.LengthFunction, new[] { channelReference }, scenario.Location);
                var expr = new GreaterThanOrEqual(lengthCall, new NumericValue(1, scenario.Location), scenario.Location);
                result = new BooleanAnd(result, expr, scenario.Location);

                var headCall = new FunctionCall(conversionData.ChannelDataStructure.HeadFunction, new Expression[] { channelReference }, scenario.Location);
                var tokenNumberExpr = new NumericValue(conversionData.ControlTokenIds[kvp.Value.Item1], kvp.Value.Item1.Location);
                var tokenGuard = new Equal(headCall, tokenNumberExpr, scenario.Location);
                result = new BooleanAnd(result, tokenGuard, scenario.Location);
            }
            return result;
        }

        /// <summary>
        /// Builds the processing-edge guard, which is the same condition that
        /// DetectorWaitingInvariant negates, beginning with the check that the subscenario is the
        /// current one.
        /// </summary>
        private static Expression DetectorWaitingToProcessing(Detector detector, DetectorSubScenario subscenario, ConversionData conversionData)
        {
            Expression result = new Equal(new VariableReference(detector.CurrentSubScenario, detector.Location),
                new NumericValue(conversionData.SubScenarioIds[subscenario], subscenario.Location), subscenario.Location);
            foreach (var kvp in subscenario.ConsumingDataChannels) // Requirement on each channel consumed from
            {
                var channelReference = new VariableReference(kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location);
                var numValueExpr = new NumericValue(kvp.Value.Item1, subscenario.Location);
                var expr = new GreaterThanOrEqual(channelReference, numValueExpr, subscenario.Location); 
                result = new BooleanAnd(result, expr, subscenario.Location);
            }

            foreach (var kvp in subscenario.ProducingDataChannels) // Requirement on buffer space in each channel produced to
            {
                if (kvp.Key.BufferSize != -1)
                {
                    var channelReference = new VariableReference(kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location);
                    var bufferSizeExpr = new NumericValue(kvp.Key.BufferSize, subscenario.Location);
                    var writeRateExpr = new NumericValue(kvp.Value.Item1, subscenario.Location);
                    var expr = new LessThanOrEqual(channelReference, new Subtraction(bufferSizeExpr, writeRateExpr, subscenario.Location), subscenario.Location);
                    result = new BooleanAnd(result, expr, subscenario.Location);
                }
            }
            foreach (var kvp in subscenario.ProducingControlChannels) // Requirement on buffersize-reading-rate difference in each channel produced to
            {
                if (kvp.Key.BufferSize != -1)
                {
                    var channelReference = new VariableReference(kvp.Key.GetVariable(conversionData.ChannelDataStructure), kvp.Key.Location);
                    var lengthCall = new FunctionCall(conversionData.ChannelDataStructure.LengthFunction, new[] { channelReference }, subscenario.Location);
                    var bufferSizeExpr = new NumericValue(kvp.Key.BufferSize, subscenario.Location);
                    var writeRateExpr = new NumericValue(kvp.Value.Item1, subscenario.Location);
                    var expr = new LessThanOrEqual(lengthCall, new Subtraction(bufferSizeExpr, writeRateExpr, subscenario.Location), subscenario.Location);
                    result = new BooleanAnd(result, expr, subscenario.Location);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds one automaton per detector scenario from its Markov process, in the order of
        /// detector.Scenarios. Each automaton has no variables and a true initial condition. Its
        /// sync vector i carries the scenario's edge label only at position i, so it moves alone
        /// when that label fires.
        /// </summary>
        private static AutomataComposition BuildMarkovAutomata(Detector detector, ConversionData conversionData)
        {
            var scenarios = detector.Scenarios.ToList();
            var automatonReferences = new AutomataComposition.AutomatonReference[scenarios.Count];
            var synchronisations = new SyncVector[scenarios.Count];

            // Can be empty, since probabilistic edges are synchronized with the master.
            var synchronisationAlphabet = new EdgeLabel[0];

            // Markov processes are listed in the same order as scenarios, so index i selects a
            // matching pair.
            var markovProcesses = scenarios.Select(s => s.MarkovProcess).ToList();

            for (int i = 0; i < automatonReferences.Length; i++)
            {
                var scenario = scenarios[i];
                var markov = markovProcesses[i];
                // After GenerateLocation runs, the dictionary's values are exactly the automaton's
                // locations; the returned initial location comes from the process's initial state.
                var locationDictionary = new Dictionary<State, Location>();
                var initialLocation = markov.InitialState.GenerateLocation(scenario.EdgeLabel, detector.CurrentSubScenario, conversionData.SubScenarioIds, locationDictionary);
                        
                var automaton = new Automaton.Automaton(scenario.Name,
                    new VariableSymbol[0], 
                    new CommentedExpression(new BooleanValue(true, scenario.Location)),
                    locationDictionary.Values.ToArray(),
                    new [] { initialLocation }, new UserDefinedFunctionSymbol[0], scenario.Location);
                        
                // The empty alphabet is given for every Markov automaton reference.
                automatonReferences[i] = new AutomataComposition.AutomatonReference(automaton, synchronisationAlphabet, scenario.Location);

                // All other positions stay null, so only automaton i takes part in this vector;
                // BuildDetectorAutomaton later prepends the label for the main automaton.
                var labels = new EdgeLabel[automatonReferences.Length];
                labels[i] = scenario.EdgeLabel;
                synchronisations[i] = new SyncVector(labels, scenario.EdgeLabel, scenario.Location);
            }

            // The composition uses the detector's location for its source.
            return new AutomataComposition(automatonReferences, synchronisations, detector.Location);
        }
    }
}
