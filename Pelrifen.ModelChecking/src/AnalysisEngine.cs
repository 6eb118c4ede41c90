/*
 * Checks a network-of-automata model before handing it to a concrete checker. The model's type is
 * first refined and validated. It is then mapped to four semantic flags, and a chain of model
 * transformations is built from those flags and the analysis parameters. The results are checked
 * against restrictions on automaton features. Finally they are passed with the flags to the
 * abstract Analyze overload that subclasses implement. PropertyAnalysisTask separately carries one
 * property query: a probability, an expected reward or a long-run average reward. It also holds a
 * keyed bag of configuration objects.
 */
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;

namespace Pelrifen.ModelChecking
{
    /// <summary>
    /// A model checking engine for automata network models.
    /// </summary>
    /// <typeparam name="AP">The type of the analysis parameters.</typeparam>
    public abstract class AnalysisEngine<AP> : Pelrifen.Modularity.AnalysisEngine<NSHAModel, AP>
        where AP : AnalysisParameters, new()
    {
        /// <summary>
        /// Holds code-generation defaults: int as the integer type and unsafe generation turned
        /// off.
        /// </summary>
        protected sealed class CompilationParameters
        {
            /// <summary>
            /// Starts as typeof(int), the runtime type for integers with no explicit type.
            /// </summary>
            public Type DefaultIntegerType = typeof(int);
            public bool GenerateUnsafeCode;
        }

        /// <summary>
        /// The experiment parameters are taken directly from the model's own parameter list.
        /// </summary>
        protected override IEnumerable<IExperimentParameter> GetExperimentParameters(AP analysisParameters, NSHAModel model)
        {
            return model.Parameters;
        }

        /// <summary>
        /// Returns null whenever a stage fails, after reporting why to errors. Each stage reports
        /// progress on its own sub-operation of operationState: pa[0] for preparation, pa[1] for
        /// transformation, pa[2] for restriction checking and pa[3] for the final analysis.
        /// </summary>
        protected override AnalysisDataSet Analyze(AP analysisParameters, NSHAModel model, int index, bool isLast, IExperiment[] modelParameters, OperationState operationState, IErrorHandler errors)
        {
            // refine the model type, check if valid
            var pa = operationState.Bind(.01f, .99f, .99f, 98f);

            pa[0].Status = "Preparing model checking...";
            bool noRates, hasTimedRestrictions, useDtmcSemantics, isContinuousTimeMarkovModel;
            try
            {
                // DTMC, CTMC and CTMDP models keep their declared type. Every other type is
                // refined from the features the network actually uses, and a new NSHAModel is
                // built around the result.
                if (model.AutomataNetwork.ModelType != ModelType.DTMC && model.AutomataNetwork.ModelType != ModelType.CTMC &&
                    model.AutomataNetwork.ModelType != ModelType.CTMDP)
                {
                    try
                    {
                        model = new NSHAModel(model.AutomataNetwork.RefineModelTypeAndFeatures(),
                            model.Document, model.OriginalDocument, model.Restrictions, model.Tags);
                    }
                    catch (ErrorException ex)
                    {
                        errors.Add(ex.ToError(Id));
                        return null;
                    }
                }

                // Refinement can still end in Invalid, so this check comes after it.
                if (model.AutomataNetwork.ModelType == ModelType.Invalid)
                {
                    errors.Add(new Error(string.Empty, "The model does not conform to a valid model type.",
                        Severity.Error, model.AutomataNetwork.Location, Id));
                    return null;
                }

                // Picks the article for the informational message. For example, an MDP network
                // named X gives "X is an MDP model.", and a DTMC gives "X is a DTMC model."
                var n = model.AutomataNetwork.ModelType == ModelType.LTS || model.AutomataNetwork.ModelType == ModelType.MDP ||
                    model.AutomataNetwork.ModelType == ModelType.MA || model.AutomataNetwork.ModelType == ModelType.STA
                    || model.AutomataNetwork.ModelType == ModelType.HA || model.AutomataNetwork.ModelType == ModelType.SHA
                    ? "n"
                    : string.Empty;
                errors.Add(new Error(string.Empty, model.AutomataNetwork.Name + " is a" + n + " " +
                    ModelTypeHelper.ToString(model.AutomataNetwork.ModelType).ToUpperInvariant() + " model.",
                    Severity.Information, model.AutomataNetwork.Location, Id));

                // Every case that continues sets all four flags, so they are definitely assigned
                // when they are read after the try block. TA and PTA only eliminate rates. STA
                // also enables the sampling transformation. DTMC selects DTMC semantics, and CTMC
                // and MA are marked continuous-time Markov models.
                switch (model.AutomataNetwork.ModelType)
                {
                    case ModelType.LTS:
                    case ModelType.MDP:
                        noRates = false; hasTimedRestrictions = false; useDtmcSemantics = false; isContinuousTimeMarkovModel = false;
                        break;
                    case ModelType.CTMC:
                    case ModelType.MA:
                        noRates = false; hasTimedRestrictions = false; useDtmcSemantics = false; isContinuousTimeMarkovModel = true;
                        break;
                    case ModelType.TA:
                    case ModelType.PTA:
                        noRates = true; hasTimedRestrictions = false; useDtmcSemantics = false; isContinuousTimeMarkovModel = false;
                        break;
                    case ModelType.STA:
                        noRates = true; hasTimedRestrictions = true; useDtmcSemantics = false; isContinuousTimeMarkovModel = false;
                        break;
                    case ModelType.DTMC:
                        noRates = false; hasTimedRestrictions = false; useDtmcSemantics = true; isContinuousTimeMarkovModel = false;
                        break;
                    case ModelType.CTMDP:
                        errors.Add(new Error(string.Empty, "CTMDP models are not supported.",
                            Severity.Error, model.AutomataNetwork.Location, Id));
                        return null;
                    case ModelType.HA:
                    case ModelType.PHA:
                    case ModelType.SHA:
                        errors.Add(new Error(string.Empty, "Hybrid models are not supported.",
                            Severity.Error, model.AutomataNetwork.Location, Id));
                        return null;
                    default:
                        errors.Add(new Error(string.Empty, "Unexpected model type.",
                            Severity.Error, model.AutomataNetwork.Location, Id));
                        return null;
                }

                // Marks the preparation stage fully progressed only when the model type was
                // accepted.
                pa[0].Progress = 1;
            }
            finally
            {
                // Runs on every path, including each early return null, so the preparation stage
                // is always marked completed.
                pa[0].MarkCompleted();
            }

            // transform the model
            var experimentsTransformer = new Guid("EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278");
            // Parameters for the transformer IDs held in these locals are set by ID below.
            var parametersTransformer = new Guid("938E85C2-166C-4F42-BD1A-AF9B3F6608FC");
            // Gets a real ID only for STA models. Otherwise it is Guid.Empty.
            var samplingTransformer = hasTimedRestrictions ? new Guid("CAE97978-4436-443A-BE7B-B5B1A1F869D4") : Guid.Empty;
            var optimizeVariablesTransformer = new Guid("10D9051D-FA26-468F-B138-60F26C729037");
            // Optional entries become Guid.Empty when their condition is false. These are
            // location-variable expansion (ExpandLocationVariables), sampling (STA only),
            // flattening (FlattenModel) and the last entry, which is included only when rates are
            // eliminated.
            var transformations = new[]
            {
                experimentsTransformer,
                analysisParameters.ExpandLocationVariables ? new Guid("14323163-B374-4AEC-976A-49EBDFE9D458") : Guid.Empty,
                parametersTransformer,
                samplingTransformer,
                new Guid("1368A6D0-059C-4268-AA13-D9F6FAF45C0C"),
                new Guid("48CB372F-922C-4637-AC2A-25BD436D2233"),
                new Guid("938E85C2-166C-4F42-BD1A-AF9B3F6608FC"),
                analysisParameters.FlattenModel ? new Guid("44BFD4AE-505E-4C93-AB6C-F74C6301C1E7") : Guid.Empty,
                new Guid("7889940B-1581-4F79-9EF5-23F080483EAF"),
                new Guid("CBBE1BF4-B8A4-469F-850C-10788D3A8157"),
                optimizeVariablesTransformer,
                noRates ? new Guid("874497E4-F535-4EA1-B13E-54B5E59C3F22") : Guid.Empty,
            };

            // gp maps a transformer ID to the parameter object that the graph will pass to that
            // transformer.
            var graph = new TransformationGraph(transformations);
            var gp = graph.GetDefaultParameters();
            // Passes the experiments being analysed to the experiments transformer.
            gp(experimentsTransformer).SetValue("Experiments", modelParameters);
            gp(parametersTransformer).SetValue("IgnoreUnsupportedPatterns", true);
            // Guarded because samplingTransformer is Guid.Empty unless the model is an STA.
            if (hasTimedRestrictions)
                gp(samplingTransformer).SetValue("ResidualProbability", (double?)analysisParameters.ResidualProbability);
            gp(optimizeVariablesTransformer).SetValue("OptimizeVariables", analysisParameters.OptimizeVariables);

            // Can yield several models. A null result means the graph already reported the
            // failure.
            var models = graph.Execute(model, gp, pa[1], errors);

            if (models == null)
                return null;

            // Each transformed model must be an NSHAModel, or the cast throws
            // InvalidCastException.
            var nsha = Array.ConvertAll(models, m => (NSHAModel)m);

            // Each transformed model is checked against these restrictions. The rate restriction
            // is present only when noRates is set; otherwise its slot is Guid.Empty.
            var restrictions = new Guid[]
            {
                // eliminate rates
                noRates ? AutomatonComponents.NoRatesRestriction : Guid.Empty,

                // eliminate continuous variables
                AutomatonComponents.NoContinuousVariablesRestriction,

                // eliminate infinite distributions
                AutomatonComponents.NoInfiniteDistributionsRestriction,

                // eliminate nondeterministic expressions
                AutomatonComponents.NoNondeterministicExpressionsRestriction,

                // eliminate clocks
                AutomatonComponents.NoClockVariablesRestriction,

                // enable all input transitions
                AutomatonComponents.NoInputEnablingsRestriction,

                // eliminate exit rewards
                AutomatonComponents.NoExitRewardsRestriction,
            };

            // Returns null if any model violates a restriction.
            if (!restrictions.CheckRestrictions(nsha, pa[2], errors))
                return null;

            // Hands the transformed models, the DTMC and continuous-time flags and the last
            // progress stage to the subclass.
            return Analyze(analysisParameters, nsha, index, isLast, useDtmcSemantics, isContinuousTimeMarkovModel,
                pa[3], errors);
        }

        /// <summary>
        /// Implemented by concrete checkers. It receives the already transformed and
        /// restriction-checked models.
        /// </summary>
        protected abstract AnalysisDataSet Analyze(AP analysisParameters, NSHAModel[] models, int index,
            bool isLast, bool useDtmcSemantics, bool isContinuousTimeMarkovModel, OperationState operationState,
            IErrorHandler errors);

        /// <summary>
        /// Returns the name of the engine.
        /// </summary>
        public override string Name => "mcsta";

        /// <summary>
        /// Reused as the preparation status text set on pa[0].
        /// </summary>
        protected override string AnalysisStatusString => "Preparing model checking...";
    }

    /// <summary>
    /// The kind of query is encoded in expectedRewardIndex. The value -1 means a probability query,
    /// and any other value names the reward structure used by expected-reward and long-run-average
    /// queries.
    /// </summary>
    public sealed class PropertyAnalysisTask
    {
        private readonly Dictionary<string, object> configurations = new Dictionary<string, object>();
        private readonly bool collectDiagnostics;

        private readonly NondeterminismResolution nondeterminismResolution;
        private readonly string propertyName;
        private int expectedRewardIndex;
        private bool floatingPointErrorReported;
        private string avoidStatesKey;
        private string targetStatesKey;

        /// <summary>
        /// Private, so instances come only from the three factory methods, which set up the
        /// state-key combinations.
        /// </summary>
        private PropertyAnalysisTask(string propertyName, string avoidStatesKey, string targetStatesKey, int expectedReward, NondeterminismResolution nondeterminismResolution, bool collectDiagnostics = false)
        {
            if (propertyName == null) throw new ArgumentNullException("propertyName");

            this.propertyName = propertyName;
            this.avoidStatesKey = avoidStatesKey;
            this.targetStatesKey = targetStatesKey;
            expectedRewardIndex = expectedReward;
            this.nondeterminismResolution = nondeterminismResolution;
            this.collectDiagnostics = collectDiagnostics;
        }

        /// <summary>
        /// Reachability-probability query. targetStatesKey is required, while avoidStatesKey is
        /// passed through unchecked and may be null.
        /// </summary>
        public static PropertyAnalysisTask Probability(string propertyName, string avoidStatesKey,
            string targetStatesKey, NondeterminismResolution maxMin, bool collectDiagnostics = false)
        {
            if (targetStatesKey == null) throw new ArgumentNullException("targetStatesKey");

            // -1 is the sentinel that makes IsProbability true.
            return new PropertyAnalysisTask(propertyName, avoidStatesKey, targetStatesKey, -1, maxMin, collectDiagnostics);
        }

        public static PropertyAnalysisTask ExpectedReward(string propertyName, string targetStatesKey,
            int expectedReward, NondeterminismResolution maxMin, bool collectDiagnostics = false)
        {
            if (targetStatesKey == null) throw new ArgumentNullException("targetStatesKey");
            // Negative indices are rejected so that an expected-reward task can never collide with
            // the -1 probability sentinel.
            if (expectedReward < 0) throw new ArgumentOutOfRangeException("expectedReward");

            return new PropertyAnalysisTask(propertyName, null, targetStatesKey, expectedReward, maxMin, collectDiagnostics);
        }

        public static PropertyAnalysisTask LongRunAverageReward(string propertyName, int longRunReward,
            NondeterminismResolution maxMin, bool collectDiagnostics = false)
        {
            // Neither avoid nor target states are set, and longRunReward is stored as the reward
            // index without a range check.
            return new PropertyAnalysisTask(propertyName, null, null, longRunReward, maxMin, collectDiagnostics);
        }

        /// <summary>
        /// Returns null for a missing key, which cannot be told apart from a key stored with a null
        /// value.
        /// </summary>
        public object GetConfiguration(string key)
        {
            if (!configurations.ContainsKey(key))
                return null;
            return configurations[key];
        }

        public void AddConfiguration(string key, object configuration)
        {
            // Dictionary.Add throws ArgumentException if the key is already present, so replacing
            // a configuration needs RemoveConfiguration first.
            configurations.Add(key, configuration);
        }

        public void RemoveConfiguration(string key)
        {
            // Removing a key that is not present does nothing.
            configurations.Remove(key);
        }

        public string PropertyName
        {
            get => propertyName;
        }

        public string AvoidStatesKey
        {
            get => avoidStatesKey;
            set => avoidStatesKey = value;
        }

        public string TargetStatesKey
        {
            get => targetStatesKey;
            set => targetStatesKey = value;
        }

        public bool IsProbability
        {
            get => expectedRewardIndex == -1;
        }

        public bool IsExpectedReward
        {
            get => expectedRewardIndex != -1;
        }

        public int ExpectedRewardIndex
        {
            get => expectedRewardIndex;
            // Setting this to -1 turns the task into a probability query, and any other value
            // turns it into a reward query.
            set => expectedRewardIndex = value;
        }

        public NondeterminismResolution NondeterminismResolution
        {
            get => nondeterminismResolution;
        }

        public bool CollectDiagnostics
        {
            get => collectDiagnostics;
        }

        public bool FloatingPointErrorReported
        {
            get => floatingPointErrorReported;
            set => floatingPointErrorReported = value;
        }
    }
}
