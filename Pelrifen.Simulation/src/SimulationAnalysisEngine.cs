/*
 * Runs statistical model checking on an automata network model. Analyze instantiates the model
 * once per experiment when it has open parameters and hands each instance to AnalyzeModel, which
 * refines the model type, keeps the requested supported properties, compiles the network with them
 * and builds a Master from local and remote workers. The compiled state type is known only then,
 * so RunGeneric is invoked through reflection; it runs the master and may add a strategy data set.
 * CreatePropertyConfiguration turns the shared AnalysisParams into one configuration per property,
 * filling zero-valued defaults and choosing the evaluation method.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Pelrifen.Automaton;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation
{
    using AutomatonModelType = Pelrifen.Automaton.ModelType;

    /// <summary>
    /// The simulation engine "modes": statistical model checking. It estimates the probabilities
    /// and expected values of a model's properties by simulating runs, on local
    /// threads and, when hosts are given, on remote workers.
    /// </summary>
    public sealed class SimulationAnalysisEngine : AnalysisEngine<NSHAModel, SimulationAnalysisEngine.AnalysisParams>
    {
        /// <summary>
        /// Analyze uses Id to pick the error handler of this component, so that errors are reported
        /// under this engine.
        /// </summary>
        public override Guid Id => SimulationComponents.SimulationAnalysisEngine;

        public override string Name => "modes";

        public override string Description => "Statistical model checking (simulation)";

        protected override string AnalysisStatusString => "Preparing simulation...";

        /// <summary>
        /// The model's open parameters are the experiment parameters; Analyze receives the chosen
        /// experiments and instantiates the model with them.
        /// </summary>
        protected override IEnumerable<IExperimentParameter> GetExperimentParameters(AnalysisParams analysisParameters, NSHAModel model) => model.Parameters;

        protected override AnalysisDataSet Analyze(AnalysisParams ap, NSHAModel model, int index, bool isLast, IExperiment[] experiments, OperationState operationState, IErrorHandler errors)
        {
            // ceh reports this component's errors. leh, bound to the network's location, is passed
            // on for connecting remote workers and writing strategies.
            var ceh = errors.GetComponentErrorHandler(Id);
            var leh = ceh.GetLocationErrorHandler(model.AutomataNetwork.Location);
            // Progress is split into two parts weighted 1 and 99: instantiating the models, then
            // simulating them.
            var states = operationState.Bind(1f, 99f);

            // Constants left open in the model are set per experiment.
            NSHAModel[] models;
            if (!model.Parameters.Any())
                models = new[] { model };
            else
            {
                var experimentsTransformer = AutomatonComponents.ExperimentInstantiationConversion;
                var graph = new TransformationGraph(experimentsTransformer);
                var gp = graph.GetDefaultParameters();
                // The experiments are handed to the instantiation conversion through its
                // "Experiments" parameter, and Execute returns the instantiated models as an
                // array.
                gp(experimentsTransformer).SetValue("Experiments", experiments);
                var converted = graph.Execute(model, gp, states[0], errors);
                // A null result from the conversion ends the whole analysis with null.
                if (converted == null)
                    return null!;
                models = Array.ConvertAll(converted, m => (NSHAModel)m);
            }
            states[0].MarkCompleted();

            var results = new List<AnalysisDataSet>();
            // Each model gets its own progress part inside the simulation share.
            var modelStates = states[1].Bind(models.Length);
            for (int i = 0; i < models.Length; i++)
            {
                // The experiment is named only when there are several models and exactly one
                // experiment per model, so the index matches. Otherwise the string stays empty and
                // status messages get no suffix.
                string experimentString = models.Length == 1 || experiments.Length != models.Length ? string.Empty : experiments[i].ToString();
                var result = AnalyzeModel(ap, models[i].AutomataNetwork, experimentString, modelStates[i], ceh, leh);
                modelStates[i].MarkCompleted();
                // A null result from any model makes the whole analysis return null, and the
                // results of earlier models are dropped.
                if (result == null)
                    return null!;
                results.Add(result);
                // Cancellation keeps the results gathered so far, including the current model's.
                if (operationState.CancellationToken.IsCancellationRequested)
                    break;
            }
            // Several results are merged into one data set under the network's name.
            return results.Count == 1 ? results[0] : results.Merge(model.AutomataNetwork.Name);
        }

        /// <summary>
        /// The simulation model type for a model, as chosen or from the model's own type.
        /// </summary>
        private static ModelType? GetSimulationModelType(ModelType chosen, AutomatonModelType modelType)
        {
            // An explicit choice is returned without being checked against the model's own type.
            if (chosen != ModelType.Auto)
                return chosen;
            // Auto maps the automaton type to simulation semantics: LTS, DTMC and MDP become MDP,
            // and CTMC, CTMDP and MA become MA.
            switch (modelType)
            {
                case AutomatonModelType.LTS:
                case AutomatonModelType.DTMC:
                case AutomatonModelType.MDP:
                    return ModelType.MDP;
                case AutomatonModelType.CTMC:
                case AutomatonModelType.CTMDP:
                case AutomatonModelType.MA:
                    return ModelType.MA;
                case AutomatonModelType.TA:
                case AutomatonModelType.PTA:
                case AutomatonModelType.STA:
                    // Clocks as real numbers: the delays are chosen by the scheduler.
                    return ModelType.SingularSHA;
                case AutomatonModelType.HA:
                case AutomatonModelType.PHA:
                case AutomatonModelType.SHA:
                    return ModelType.NonlinearSHA;
                // Any other type gives null, which AnalyzeModel reports as a model that cannot be
                // simulated.
                default:
                    return null;
            }
        }

        private AnalysisDataSet AnalyzeModel(AnalysisParams ap, AutomataNetwork network, string experimentString, OperationState operationState, ComponentErrorHandler ceh, LocationErrorHandler leh)
        {
            // Three progress parts: selecting properties (1), compiling (10) and simulating (89).
            var states = operationState.Bind(1f, 10f, 89f);
            // The suffix is added to status messages, so messages for different experiments can be
            // told apart.
            string extraStatusString = string.IsNullOrEmpty(experimentString) ? string.Empty : " for " + experimentString;

            // The model type
            if (network.ModelType != AutomatonModelType.DTMC && network.ModelType != AutomatonModelType.CTMC && network.ModelType != AutomatonModelType.CTMDP)
            {
                // Every type except DTMC, CTMC and CTMDP is refined first. The refined network
                // replaces the original, and its ModelType is the one that GetSimulationModelType
                // reads.
                try
                {
                    network = network.RefineModelTypeAndFeatures();
                }
                catch (ErrorException ex)
                {
                    // A refinement error is reported, and this model ends with null.
                    ceh(ex.Identifier, ex.Message, Severity.Error, ex.Location);
                    return null!;
                }
            }
            var modelType = GetSimulationModelType(ap.ModelType, network.ModelType);
            if (modelType == null)
            {
                ceh(string.Empty, "The model does not conform to a model type that can be simulated.", Severity.Error, network.Location);
                return null!;
            }

            // The properties: each must be of a kind that the simulator handles.
            var propertyConfigs = new List<PropertyConfiguration>();
            foreach (var property in network.Properties)
            {
                // When the list is non-empty, only the properties it names are kept; a null or
                // empty list keeps all of them.
                if (ap.Properties != null && ap.Properties.Length != 0 && !ap.Properties.Contains(property.Name))
                    continue;
                // IsCompatible gives the information the simulator needs, or null; an unsupported
                // property is reported as an error, but the other properties are still simulated.
                var info = SimulationProperty.IsCompatible(property, ceh);
                if (info == null)
                {
                    ceh(string.Empty, "Property \"" + property.Name + "\" is not supported by the simulator.", Severity.Error, property.Location);
                    continue;
                }
                propertyConfigs.Add(CreatePropertyConfiguration(ap, property, info, ceh));
            }
            states[0].MarkCompleted();
            // Having no properties left is only a warning, but nothing remains to run, so the
            // model gives null.
            if (propertyConfigs.Count == 0)
            {
                ceh(string.Empty, "There are no properties to simulate.", Severity.Warning, network.Location);
                return null!;
            }

            // Compile the model with the expressions of the properties
            var compiled = SimulationCompiler.Compile(new ModelConfiguration(network) { ModelType = modelType.Value }, propertyConfigs.ToArray(), ap.GenerateUnsafeCode, false, states[1], extraStatusString, ceh);
            // Compilation gives null on failure, and an empty array of compiled properties also
            // ends the model with null.
            if (compiled == null)
                return null!;
            var (modelConfig, compiledPropertyConfigs) = compiled.Value;
            if (compiledPropertyConfigs.Length == 0)
                return null!;

            // The workers: local threads, and remote workers when hosts are given
            var master = new Master(ap.ThreadAllowance, ap.CollectDiagnostics, experimentString, extraStatusString);
            // 0 is turned into Environment.ProcessorCount.
            int threadCount = ap.ThreadCount == 0 ? Environment.ProcessorCount : ap.ThreadCount;
            TraceConfiguration? traceConfig = null;
            // FileInfo.Create overwrites any existing file; the stream is disposed by the finally
            // block around the run.
            if (ap.TraceFile != null)
            {
                traceConfig = new TraceConfiguration
                {
                    TraceStream = ap.TraceFile.Create(),
                    TraceStreamFileName = ap.TraceFile.FullName,
                    TraceStreamFormat = ap.TraceFormat,
                    TraceIncludeInitialState = true,
                    TraceIncludeTraceEnd = true,
                    TraceIntermediateDelays = ap.TraceIntermediateDelays,
                };
            }
            // Local threads run when no hosts are given, or alongside the hosts when
            // UseLocalThreadsToo is set.
            if (ap.Hosts == null || ap.Hosts.Length == 0 || ap.UseLocalThreadsToo)
            {
                // Tracing forces the single-threaded worker, even when ThreadCount asks for more
                // threads.
                if (threadCount == 1 || traceConfig != null)
                {
                    // Traces come from one thread, so that they are written in order.
                    var worker = new SingleThreadedWorker(ap.CollectDiagnostics);
                    if (traceConfig != null)
                        worker.EnableTracing(traceConfig);
                    master.AddWorker(worker);
                }
                else
                    master.AddWorker(new MultiThreadedWorker(threadCount, ap.CollectDiagnostics));
            }
            if (ap.Hosts != null && ap.Hosts.Length != 0)
            {
                // A missing password is sent as an empty string, and this model's cancellation
                // token is passed to the connection attempt.
                var remoteWorkers = RemoteWorker.Connect(ap.Hosts, ap.Password ?? string.Empty, ap.CollectDiagnostics, operationState.CancellationToken, leh);
                // Null means the hosts could not all be reached; the model then fails rather than
                // running on fewer workers.
                if (remoteWorkers == null)
                {
                    ceh(string.Empty, "Could not connect to all remote workers.", Severity.Error, network.Location);
                    return null!;
                }
                master.AddWorkers(remoteWorkers);
            }

            // Run the master for the model's state type
            try
            {
                // The state type exists only after compilation, so RunGeneric is closed over it by
                // reflection and invoked with its arguments in parameter order.
                var stateType = modelConfig.CompiledNetwork.StateType;
                var run = typeof(SimulationAnalysisEngine).GetMethod(nameof(RunGeneric), BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(stateType);
                return (AnalysisDataSet)run.Invoke(null, new object?[] { master, modelConfig, compiledPropertyConfigs, ap, experimentString, network.Location, states[2], ceh, leh })!;
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                // Rethrows the run's own exception with its original stack trace in place of the
                // TargetInvocationException from Invoke; the throw statement after it is not
                // reached.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                // Closes the trace stream whether the run finished or threw.
                traceConfig?.TraceStream?.Dispose();
            }
        }

        private static AnalysisDataSet RunGeneric<T>(Master master, CompiledModelConfiguration modelConfig, CompiledPropertyConfiguration[] propertyConfigs, AnalysisParams ap, string experimentString, ILocation modelLocation, OperationState operationState, ComponentErrorHandler ceh, LocationErrorHandler leh)
            where T : struct, IState<T>
        {
            // 95 for simulating, and 5 for writing strategies.
            var states = operationState.Bind(95f, 5f);
            var result = master.Run<T>(modelConfig, propertyConfigs, ap.Timeout, modelLocation, states[0], ceh);
            // Strategies are written only for properties that have a tracing folder, which
            // CreatePropertyConfiguration sets when both a strategy file and a scheduler id are
            // given.
            if (ap.StrategyFile != null && propertyConfigs.Any(pc => pc.SchedulerTracingFolder != null))
            {
                // The strategy writer gets a network instance of the compiled state type.
                var network = (Network<T>)modelConfig.CompiledNetwork.Instantiate(true);
                // An ObservableProjection of -1 is passed as null.
                var strategies = StrategyFile<T>.WriteStrategiesToFile(ap.StrategyFile, network, propertyConfigs.Where(pc => pc.SchedulerTracingFolder != null).ToArray(), experimentString, modelConfig.ObservableProjection == -1 ? null : modelConfig.ObservableProjection, ap.CollectDiagnostics, states[1], leh);
                // A failed write is reported, but the simulation result is still returned;
                // strategies are added only to a non-null result.
                if (strategies == null)
                    ceh(string.Empty, "Could not write the strategy file \"" + ap.StrategyFile.FullName + "\".", Severity.Error, modelLocation);
                else if (result != null)
                    result.AddDataSet(strategies);
            }
            else
                states[1].MarkCompleted();
            // result may be null here, as the check above allows, and it is returned unchanged.
            return result!;
        }

        private static PropertyConfiguration CreatePropertyConfiguration(AnalysisParams ap, Property property, SimulationPropertyInfo info, ComponentErrorHandler ceh)
        {
            // Most settings are copied one to one. BatchSize is lowered to a smaller non-zero
            // RunCount, so 30 runs with a batch size of 100 give a batch size of 30.
            var pc = new PropertyConfiguration(property, info)
            {
                BatchSize = ap.RunCount != 0 && ap.RunCount < ap.BatchSize ? (int)ap.RunCount : ap.BatchSize,
                RNGType = ap.RNGType,
                Seed = ap.Seed,
                MaxRunLength = ap.MaxRunLength,
                MaxCycleLength = ap.MaxCycleLength,
                IndependentRuns = ap.IndependentRuns,
                RunCount = ap.RunCount,
                Confidence = ap.Confidence,
                Width = ap.Width,
                IsRelativeWidth = ap.IsRelativeWidth,
                Resolver = ap.Resolver,
                Scheduler = ap.Scheduler,
                SchedulerId = ap.SchedulerId,
                UseSchedulerSampling = ap.UseSchedulerSampling,
                // Auto: smart sampling, which spends its runs on the schedulers that look best.
                SchedulerSamplingStrategy = ap.SchedulerSamplingStrategy == SchedulerSamplingStrategy.Auto ? SchedulerSamplingStrategy.Smart : ap.SchedulerSamplingStrategy,
                SchedulerCount = ap.SchedulerCount,
                SchedulerIterationBudget = ap.SchedulerIterationBudget,
                CollectSchedulerResults = ap.CollectSchedulerResults,
                SchedulerSeed = ap.SchedulerSeed,
                // "": the empty class, ml().
                STASchedulerClass = STASchedulerClass.Parse(string.IsNullOrEmpty(ap.STASchedulerClass) ? "ml()" : ap.STASchedulerClass),
                UseDistributedSchedulers = ap.UseDistributedSchedulers,
                UsePartiallyObservingSchedulers = ap.UsePartiallyObservingSchedulers,
                RareEventSimulationMethod = ap.RareEventSimulationMethod,
                RareEventSimulationMethodParameter = ap.RareEventSimulationMethodParameter,
                ImportanceFunctionCalculation = ap.ImportanceFunctionCalculation,
                // 0: whole steps for distances, hundredths for probabilities.
                ImportanceFunctionPrecision = ap.ImportanceFunctionPrecision != 0 ? ap.ImportanceFunctionPrecision : ap.ImportanceFunctionCalculation == ImportanceFunctionCalculation.Distance ? 1 : 0.01,
                SplittingLevelCalculation = ap.SplittingLevelCalculation,
                // 0: sequences of 1000 runs for sequential Monte Carlo, otherwise 1.
                SplittingLevelCalculationParameter = ap.SplittingLevelCalculationParameter != 0 ? ap.SplittingLevelCalculationParameter : ap.SplittingLevelCalculation == SplittingLevelCalculation.SequentialMonteCarlo ? 1000 : 1,
                ManualSplittingLevels = ParseManualLevels(ap.ManualSplittingLevels)!,
                PerSchedulerLevels = ap.PerSchedulerLevels,
                // 0: RESTART splits each run in 2 at a static level; fixed effort runs 1000 per level.
                RareEventSimulationEffort = ap.RareEventSimulationEffort != 0 ? ap.RareEventSimulationEffort : ap.RareEventSimulationMethod == RareEventSimulationMethod.Restart ? 2 : 1000,
                LearningMethod = ap.LearningMethod,
                // Learning optimises in the property's direction unless its settings give one.
                LearningConfiguration = ap.LearningMethod == LearningMethod.None ? null! : LearningConfiguration.FromString(ap.LearningSpec!) is var lc && lc.Optimisation != LearningOptimisation.AsInProperty ? lc
                    : lc.WithOptimisationDirection(info.NondeterminismResolution == NondeterminismResolution.Minimum ? LearningOptimisation.Minimise : LearningOptimisation.Maximise),
                Integrator = ap.Integrator,
                IntegrationSpec = ap.IntegrationSpec!,
                RootFinding = ap.RootFinding,
                RootFindingSpec = ap.RootFindingSpec!,
            };
            // The automatic choice: a test for a bound on a probability, a fixed-precision estimate
            // of a probability, and a confidence interval for any other value. Adaptive, Okamoto
            // and the SPRT apply to probabilities only, so a value gets confidence intervals; the
            // SPRT decides only a comparison with a bound, so a probability without one gets the
            // automatic choice.
            bool isQualitative = (info.Kind & SimulationPropertyKinds.Qualitative) == SimulationPropertyKinds.Qualitative;
            bool isProbability = (info.Kind & SimulationPropertyKinds.Probability) == SimulationPropertyKinds.Probability;
            // Take a probability without a bound and the SPRT: isProbability is true, but
            // isQualitative is false and the method is SPRT, so applies is false. An expected
            // value with Okamoto also fails, since only Auto and CI apply to it.
            bool applies = isProbability && (isQualitative || ap.EvaluationMethod != EvaluationMethod.SPRT) || ap.EvaluationMethod is EvaluationMethod.Auto or EvaluationMethod.CI;
            // The warning names what replaces the method: the automatic choice for a probability,
            // and confidence intervals for any other value.
            if (!applies)
                ceh(string.Empty, "The evaluation method " + ap.EvaluationMethod + " does not apply to property \"" + property.Name + "\", which is not a " + (isProbability ? "probability with a bound; the automatic choice is" : "probability; confidence intervals are") + " used instead.", Severity.Warning, property.Location);
            // Worked through: a probability without a bound, with the SPRT requested and an
            // absolute width, passes the first two choices and gets Okamoto; with a relative width
            // it gets CI.
            pc.EvaluationMethod = ap.EvaluationMethod != EvaluationMethod.Auto && applies ? ap.EvaluationMethod
                : isQualitative && isProbability ? EvaluationMethod.SPRT
                : isProbability && !ap.IsRelativeWidth ? EvaluationMethod.Okamoto
                : EvaluationMethod.CI;
            // A given number of runs fixes the effort, and the interval width follows from it.
            if (ap.RunCount != 0 && pc.EvaluationMethod is EvaluationMethod.CI or EvaluationMethod.Okamoto)
                pc.Width = 0;
            // Each property gets its own new folder in the temporary directory, later read by
            // RunGeneric for the strategy file; "N" formats the Guid as 32 digits without hyphens.
            if (ap.StrategyFile != null && ap.SchedulerId != null)
                pc.SchedulerTracingFolder = Path.Combine(Path.GetTempPath(), "modes-strategy-" + Guid.NewGuid().ToString("N"));
            // The folder is created here, before any run starts.
            if (pc.SchedulerTracingFolder != null)
                Directory.CreateDirectory(pc.SchedulerTracingFolder);
            return pc;
        }

        /// <summary>
        /// Reads manual splitting levels "importance:splitting,...", or gives null.
        /// </summary>
        private static (int, double)[]? ParseManualLevels(string? levels)
        {
            // Each trimmed, comma-separated entry must split on ':' into exactly two parts: the
            // importance as plain digits, with no sign or spaces, and the splitting as an
            // invariant-culture number. An entry that fails becomes null, and "2:4,4:4.5" gives
            // (2, 4) and (4, 4.5).
            var parsed = levels?.Split(',', StringSplitOptions.TrimEntries).Select(l => l.Split(':')).Select(l => l.Length == 2 && int.TryParse(l[0], NumberStyles.None, CultureInfo.InvariantCulture, out int importance) && double.TryParse(l[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double splitting) ? (importance, splitting) : ((int, double)?)null).ToArray();
            // A single bad entry makes the whole list null, so "2:4,x" gives null rather than one
            // level; a null input also gives null.
            return parsed == null || parsed.Any(l => l == null) ? null : parsed.Select(l => l!.Value).ToArray();
        }

        /// <summary>
        /// The options of a simulation: those of each property configuration, plus worker hosts,
        /// password, thread count and trace and strategy output.
        /// </summary>
        public sealed class AnalysisParams : ParameterObject
        {
            /// <summary>
            /// Auto lets GetSimulationModelType derive the semantics from the refined model type;
            /// any other value is used as it is.
            /// </summary>
            [Browsable(true), Category("Model"), DisplayName("Model type"), Description("The semantics to simulate the model with.")]
            [DefaultValue(ModelType.Auto)]
            public ModelType ModelType { get; set; } = ModelType.Auto;

            /// <summary>
            /// Hidden from the property grid; AnalyzeModel compares these names with each
            /// property's Name.
            /// </summary>
            [Browsable(false), Category("Model"), DisplayName("Properties"), Description("The names of the properties to simulate, or none for all.")]
            public string[]? Properties { get; set; }

            [Browsable(true), Category("Model"), DisplayName("Generate unsafe code"), Description("Compile the model to unsafe code.")]
            [DefaultValue(false)]
            public bool GenerateUnsafeCode { get; set; }

            /// <summary>
            /// CreatePropertyConfiguration lowers this to RunCount when RunCount is non-zero and
            /// smaller.
            /// </summary>
            [Browsable(true), Category("Runs"), DisplayName("Batch size"), Description("The number of runs a worker thread performs before reporting.")]
            [DefaultValue(100)]
            public int BatchSize { get; set; } = 100;

            [Browsable(true), Category("Runs"), DisplayName("Random number generator")]
            [DefaultValue(RNGType.MersenneTwister)]
            public RNGType RNGType { get; set; } = RNGType.MersenneTwister;

            [Browsable(true), Category("Runs"), DisplayName("Seed"), Description("The seed of the random number generators.")]
            [DefaultValue(0)]
            public int Seed { get; set; }

            [Browsable(true), Category("Runs"), DisplayName("Maximum run length"), Description("The maximum number of steps of a run, or 0 for no limit.")]
            [DefaultValue(0)]
            public int MaxRunLength { get; set; }

            [Browsable(true), Category("Runs"), DisplayName("Maximum cycle length"), Description("The length of the cycles (of states without random choices) that end a run, or 0 for no cycle detection.")]
            [DefaultValue(1)]
            public int MaxCycleLength { get; set; } = 1;

            [Browsable(true), Category("Runs"), DisplayName("Independent runs"), Description("Do not share runs between properties.")]
            [DefaultValue(false)]
            public bool IndependentRuns { get; set; }

            /// <summary>
            /// Passed unchanged to the master's Run.
            /// </summary>
            [Browsable(true), Category("Runs"), DisplayName("Timeout"), Description("The simulation timeout in seconds, or 0 for none.")]
            [DefaultValue(0)]
            public int Timeout { get; set; }

            /// <summary>
            /// Auto, and any method that does not apply to a property, are resolved for each
            /// property in CreatePropertyConfiguration.
            /// </summary>
            [Browsable(true), Category("Statistics"), DisplayName("Evaluation method")]
            [DefaultValue(EvaluationMethod.Auto)]
            public EvaluationMethod EvaluationMethod { get; set; } = EvaluationMethod.Auto;

            /// <summary>
            /// A non-zero count also caps the batch size and sets the width of every CI or Okamoto
            /// property to 0.
            /// </summary>
            [Browsable(true), Category("Statistics"), DisplayName("Run count"), Description("The number of runs for methods with a fixed number of runs, or 0 to derive it.")]
            [DefaultValue(0L)]
            public long RunCount { get; set; }

            [Browsable(true), Category("Statistics"), DisplayName("Confidence")]
            [DefaultValue(0.95)]
            public double Confidence { get; set; } = 0.95;

            /// <summary>
            /// IsValid requires a positive width, even though a given RunCount later sets it to 0
            /// for CI and Okamoto.
            /// </summary>
            [Browsable(true), Category("Statistics"), DisplayName("Width"), Description("The half-width of the confidence interval, or the indifference region of the SPRT.")]
            [DefaultValue(0.01)]
            public double Width { get; set; } = 0.01;

            [Browsable(true), Category("Statistics"), DisplayName("Relative width")]
            [DefaultValue(false)]
            public bool IsRelativeWidth { get; set; }

            /// <summary>
            /// With Strict, several transitions enabled at the chosen delay raise a structural
            /// nondeterminism exception.
            /// </summary>
            [Browsable(true), Category("Nondeterminism"), DisplayName("Resolver"), Description("How to resolve a choice between transitions.")]
            [DefaultValue(Resolver.Strict)]
            public Resolver Resolver { get; set; } = Resolver.Strict;

            /// <summary>
            /// With Strict, every enabled guard must allow one and the same single delay.
            /// </summary>
            [Browsable(true), Category("Nondeterminism"), DisplayName("Scheduler"), Description("How to choose delays.")]
            [DefaultValue(Scheduler.Strict)]
            public Scheduler Scheduler { get; set; } = Scheduler.Strict;

            /// <summary>
            /// When set, it chooses among transitions in place of the resolver, and together with a
            /// strategy file it turns on decision tracing.
            /// </summary>
            [Browsable(true), Category("Nondeterminism"), DisplayName("Scheduler id"), Description("The lightweight scheduler to use.")]
            public int? SchedulerId { get; set; }

            [Browsable(true), Category("Nondeterminism"), DisplayName("Scheduler sampling")]
            [DefaultValue(false)]
            public bool UseSchedulerSampling { get; set; }

            /// <summary>
            /// Auto becomes Smart in CreatePropertyConfiguration.
            /// </summary>
            [Browsable(true), Category("Nondeterminism"), DisplayName("Scheduler sampling strategy")]
            public SchedulerSamplingStrategy SchedulerSamplingStrategy { get; set; }

            [Browsable(true), Category("Nondeterminism"), DisplayName("Scheduler count")]
            [DefaultValue(1000)]
            public int SchedulerCount { get; set; } = 1000;

            [Browsable(true), Category("Nondeterminism"), DisplayName("Scheduler iteration budget")]
            [DefaultValue(0)]
            public int SchedulerIterationBudget { get; set; }

            [Browsable(true), Category("Nondeterminism"), DisplayName("Collect scheduler results")]
            [DefaultValue(false)]
            public bool CollectSchedulerResults { get; set; }

            [Browsable(true), Category("Nondeterminism"), DisplayName("Scheduler seed")]
            [DefaultValue(0)]
            public int SchedulerSeed { get; set; }

            /// <summary>
            /// Null or empty stands for ml(); IsValid rejects any non-empty string that
            /// STASchedulerClass.Parse cannot read.
            /// </summary>
            [Browsable(true), Category("Nondeterminism"), DisplayName("STA scheduler class"), Description("For example hist(l,v,2) or ml(t,e).")]
            public string? STASchedulerClass { get; set; }

            [Browsable(true), Category("Nondeterminism"), DisplayName("Distributed schedulers")]
            [DefaultValue(false)]
            public bool UseDistributedSchedulers { get; set; }

            [Browsable(true), Category("Nondeterminism"), DisplayName("Partially observing schedulers")]
            [DefaultValue(false)]
            public bool UsePartiallyObservingSchedulers { get; set; }

            [Browsable(true), Category("Rare events"), DisplayName("Rare event simulation method")]
            [DefaultValue(RareEventSimulationMethod.None)]
            public RareEventSimulationMethod RareEventSimulationMethod { get; set; } = RareEventSimulationMethod.None;

            [Browsable(true), Category("Rare events"), DisplayName("Rare event method parameter")]
            [DefaultValue(0)]
            public int RareEventSimulationMethodParameter { get; set; }

            [Browsable(true), Category("Rare events"), DisplayName("Importance function")]
            public ImportanceFunctionCalculation ImportanceFunctionCalculation { get; set; }

            [Browsable(true), Category("Rare events"), DisplayName("Importance function precision"), Description("The step to which importance values are rounded, or 0 for 1 with distances and 0.01 with probabilities.")]
            [DefaultValue(0.0)]
            public double ImportanceFunctionPrecision { get; set; }

            [Browsable(true), Category("Rare events"), DisplayName("Splitting levels")]
            public SplittingLevelCalculation SplittingLevelCalculation { get; set; }

            [Browsable(true), Category("Rare events"), DisplayName("Splitting level parameter"), Description("The expected successes, sequence runs, level count or level width of the method, or 0 for its default.")]
            [DefaultValue(0)]
            public int SplittingLevelCalculationParameter { get; set; }

            [Browsable(true), Category("Rare events"), DisplayName("Per-scheduler levels")]
            [DefaultValue(false)]
            public bool PerSchedulerLevels { get; set; }

            /// <summary>
            /// Read by ParseManualLevels, and checked by IsValid only when the levels are manual
            /// and a rare event method is chosen.
            /// </summary>
            [Browsable(true), Category("Rare events"), DisplayName("Manual splitting levels"), Description("For manual levels: importance:splitting for each level, for example \"2:4,4:4\".")]
            public string? ManualSplittingLevels { get; set; }

            [Browsable(true), Category("Rare events"), DisplayName("Effort"), Description("The runs per level of fixed effort, or the splitting of RESTART at static levels; 0 for 1000 and 2.")]
            [DefaultValue(0)]
            public int RareEventSimulationEffort { get; set; }

            [Browsable(true), Category("Learning"), DisplayName("Learning method")]
            public LearningMethod LearningMethod { get; set; }

            /// <summary>
            /// Parsed only when LearningMethod is not None; an optimisation left as in the property
            /// takes its direction from the property.
            /// </summary>
            [Browsable(true), Category("Learning"), DisplayName("Learning settings"), Description("For example \"episodes=10000,rate=0.1,epsilon=0.15,opt=max\".")]
            public string? LearningSpec { get; set; }

            [Browsable(true), Category("Hybrid"), DisplayName("Integrator")]
            [DefaultValue(NonlinearIntegrationMethod.DormandPrince54)]
            public NonlinearIntegrationMethod Integrator { get; set; } = NonlinearIntegrationMethod.DormandPrince54;

            [Browsable(true), Category("Hybrid"), DisplayName("Integrator settings"), Description("For example \"infinity=100,max-step=0.1\"; \"infinity\", the time taken as unbounded, is needed for non-linear models.")]
            public string? IntegrationSpec { get; set; }

            [Browsable(true), Category("Hybrid"), DisplayName("Root finding")]
            public RootFindingMethod RootFinding { get; set; }

            [Browsable(true), Category("Hybrid"), DisplayName("Root finding settings")]
            public string? RootFindingSpec { get; set; }

            [Browsable(true), Category("Workers"), DisplayName("Thread count"), Description("The number of local threads, or 0 for one per logical CPU.")]
            [DefaultValue(0)]
            public int ThreadCount { get; set; }

            [Browsable(true), Category("Workers"), DisplayName("Thread allowance"), Description("The number of threads that use a job before it gets another one, or 0 to disable.")]
            [DefaultValue(0)]
            public int ThreadAllowance { get; set; }

            /// <summary>
            /// Hidden from the property grid; HostList below is the form shown for editing.
            /// </summary>
            [Browsable(false), Category("Workers"), DisplayName("Hosts"), Description("Remote workers as host[:port].")]
            public string[]? Hosts { get; set; }

            // The server cannot describe a list, so clients give the hosts as one string.
            [Browsable(true), Category("Workers"), DisplayName("Hosts"), Description("Remote workers as host[:port], separated by commas.")]
            public string? HostList
            {
                // Joined with commas and no spaces, so ["a", "b:9"] gives "a,b:9".
                get => Hosts == null ? null : string.Join(",", Hosts);
                // Blank input clears the hosts. Otherwise entries are trimmed and empty ones
                // dropped, so " a, ,b:9 " gives ["a", "b:9"].
                set => Hosts = string.IsNullOrWhiteSpace(value) ? null : value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }

            /// <summary>
            /// A missing password is sent as an empty string.
            /// </summary>
            [Browsable(true), Category("Workers"), DisplayName("Password"), Description("The password of the remote workers.")]
            public string? Password { get; set; }

            [Browsable(true), Category("Workers"), DisplayName("Local threads too"), Description("Use local threads as well as the remote workers.")]
            [DefaultValue(false)]
            public bool UseLocalThreadsToo { get; set; }

            [Browsable(true), Category("Output"), DisplayName("Collect diagnostics")]
            [DefaultValue(false)]
            public bool CollectDiagnostics { get; set; }

            /// <summary>
            /// Setting it makes the local worker single-threaded, and an existing file is
            /// overwritten.
            /// </summary>
            [Browsable(true), Category("Output"), DisplayName("Trace file"), Description("Write the simulated runs to this file.")]
            public FileInfo? TraceFile { get; set; }

            [Browsable(true), Category("Output"), DisplayName("Trace format")]
            [DefaultValue(TraceStreamFormat.CSVInvariant)]
            public TraceStreamFormat TraceFormat { get; set; } = TraceStreamFormat.CSVInvariant;

            [Browsable(true), Category("Output"), DisplayName("Trace intermediate delays")]
            [DefaultValue(false)]
            public bool TraceIntermediateDelays { get; set; }

            /// <summary>
            /// Used only together with SchedulerId, in which case properties trace their decisions
            /// into temporary folders.
            /// </summary>
            [Browsable(true), Category("Output"), DisplayName("Strategy file"), Description("Write the decisions of the lightweight scheduler to this file.")]
            public FileInfo? StrategyFile { get; set; }

            /// <summary>
            /// Every check runs and each failure is reported, so all invalid settings show up at
            /// once.
            /// </summary>
            public override bool IsValid(LocationErrorHandler leh)
            {
                bool ok = base.IsValid(leh);
                if (BatchSize < 1) { leh(string.Empty, "The batch size must be positive.", Severity.Error); ok = false; }
                if (MaxRunLength < 0 || MaxCycleLength < 0) { leh(string.Empty, "The maximum run and cycle lengths must be non-negative.", Severity.Error); ok = false; }
                // 0 is accepted, but 1 is not.
                if (Confidence < 0 || Confidence >= 1) { leh(string.Empty, "The confidence must be in [0, 1).", Severity.Error); ok = false; }
                if (Width <= 0) { leh(string.Empty, "The width must be positive.", Severity.Error); ok = false; }
                if (ThreadCount < 0) { leh(string.Empty, "The thread count must be non-negative.", Severity.Error); ok = false; }
                if (Timeout < 0) { leh(string.Empty, "The timeout must be non-negative.", Severity.Error); ok = false; }
                // Fully qualified, because the STASchedulerClass property hides the type of the
                // same name here.
                if (!string.IsNullOrEmpty(STASchedulerClass) && Pelrifen.Simulation.STASchedulerClass.Parse(STASchedulerClass) == null) { leh(string.Empty, "The STA scheduler class is not valid.", Severity.Error); ok = false; }
                if (SplittingLevelCalculation == SplittingLevelCalculation.Manual && RareEventSimulationMethod != RareEventSimulationMethod.None && ParseManualLevels(ManualSplittingLevels) == null) { leh(string.Empty, "Manual splitting levels must be given as importance:splitting, for example \"2:4,4:4\".", Severity.Error); ok = false; }
                // FromString is given leh, and only its null result is checked here.
                if (!string.IsNullOrEmpty(LearningSpec) && Pelrifen.Simulation.LearningConfiguration.FromString(LearningSpec, leh) == null) ok = false;
                return ok;
            }
        }
    }
}
