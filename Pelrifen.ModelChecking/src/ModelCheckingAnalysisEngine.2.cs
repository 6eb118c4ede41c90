using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Exploration;
using Pelrifen.Exploration.Formulas;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking {
	[Export(typeof(Pelrifen.Modularity.IComponent))]
	public sealed partial class ModelCheckingAnalysisEngine : AnalysisEngine<NSHAModel, ModelCheckingAnalysisEngine.EngineParams, ModelCheckingAnalysisEngine.AnalysisParams> {
		/// <summary>Identifier of this analysis engine (and related components).</summary>
		internal static readonly Guid id = new Guid("A25CB97E-6EEF-432E-AF59-9BCD9AB68E8A");

		/// <inheritdoc />
		protected override IEnumerable<IExperimentParameter> GetExperimentParameters(AnalysisParams analysisParameters, NSHAModel model) {
			return model.Parameters;
		}

		/// <inheritdoc />
		protected override AnalysisDataSet Analyze(AnalysisParams analysisParameters, NSHAModel model, IEnumerable<IExperiment> modelParameters, OperationState operationState, IErrorHandler errors) {
			// The segments cover preparation, transformations, restriction checks and the
			// per-instance model checking, which takes the bulk of the weight.
			OperationState[] progressSegments = operationState.Bind(0.01f, 0.99f, 0.99f, 98f);
			var parameters = modelParameters.ToArray();
			progressSegments[0].Status = "Preparing model checking...";
			bool usesFactor;
			bool usesResidualProbability;
			bool useDtmcSemantics;
			try {
				// Refine the model type and features where needed.
				if(model.AutomataNetwork.ModelType != ModelType.DTMC && model.AutomataNetwork.ModelType != ModelType.CTMC && model.AutomataNetwork.ModelType != ModelType.CTMDP) {
					try {
						model = new NSHAModel(
							model.AutomataNetwork.RefineModelTypeAndFeatures(),
							model.Document,
							model.OriginalDocument,
							model.Restrictions,
							model.Tags);
					}
					catch(ErrorException ex) {
						errors.Add(ex.ToError(id));
						return null;
					}
				}

				// Check that the model is supported.
				if(model.AutomataNetwork.ModelType == ModelType.None) {
					errors.Add(new Error(string.Empty, "The model does not conform to a valid model type.", Severity.Critical, model.AutomataNetwork.Location, id));
					return null;
				}
				else {
					// This chooses the article "an" for type names that begin with a vowel sound
					// when read aloud.
					string a = (model.AutomataNetwork.ModelType == ModelType.LTS || model.AutomataNetwork.ModelType == ModelType.MDP || model.AutomataNetwork.ModelType == ModelType.MA || model.AutomataNetwork.ModelType == ModelType.STA || model.AutomataNetwork.ModelType == ModelType.HA || model.AutomataNetwork.ModelType == ModelType.SHA) ? "n" : string.Empty;
					errors.Add(new Error(string.Empty, model.AutomataNetwork.Name + " is a" + a + " " + ModelTypeHelper.ToString(model.AutomataNetwork.ModelType).ToUpperInvariant() + " model.", Severity.Info, model.AutomataNetwork.Location, id));
				}
				// Factor and residual-probability flags turn on the optional transformations and
				// the rate restriction below. DTMC semantics are passed on to the checker.
				switch(model.AutomataNetwork.ModelType) {
					case ModelType.LTS:
					case ModelType.CTMC:
					case ModelType.MDP:
					case ModelType.MA:
						usesFactor = false;
						usesResidualProbability = false;
						useDtmcSemantics = false;
						break;
					case ModelType.TA:
					case ModelType.PTA:
						usesFactor = true;
						usesResidualProbability = false;
						useDtmcSemantics = false;
						break;
					case ModelType.STA:
						usesFactor = true;
						usesResidualProbability = true;
						useDtmcSemantics = false;
						break;
					case ModelType.DTMC:
						usesFactor = false;
						usesResidualProbability = false;
						useDtmcSemantics = true;
						break;
					case ModelType.CTMDP:
						errors.Add(new Error(string.Empty, "CTMDP models are not supported.", Severity.Critical, model.AutomataNetwork.Location, id));
						return null;
					case ModelType.HA:
					case ModelType.PHA:
					case ModelType.SHA:
						errors.Add(new Error(string.Empty, "Hybrid models are not supported.", Severity.Critical, model.AutomataNetwork.Location, id));
						return null;
					default:
						errors.Add(new Error(string.Empty, "Unexpected model type.", Severity.Critical, model.AutomataNetwork.Location, id));
						return null;
				}
				progressSegments[0].Progress = 1.0f;
			}
			finally {
				// The preparation segment completes even on an early return.
				progressSegments[0].MarkCompleted();
			}

			// Chain transformations.
			Guid experimentsTransformation = new Guid("EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278");
			Guid patternsTransformation = new Guid("938E85C2-166C-4F42-BD1A-AF9B3F6608FC");
			// Guid.Empty entries are disabled steps in the chain. Flattening, residual probability
			// and factor handling appear in it only when enabled.
			Guid residualProbabilityTransformation = usesResidualProbability ? new Guid("CAE97978-4436-443A-BE7B-B5B1A1F869D4") : Guid.Empty;
			Guid variablesTransformation = new Guid("10D9051D-FA26-468F-B138-60F26C729037");
			// The order is significant, and the patterns transformation runs twice in the
			// sequence.
			var transformationSequence = new[] {
				experimentsTransformation,
				new Guid("14323163-B374-4AEC-976A-49EBDFE9D458"),
				patternsTransformation,
				residualProbabilityTransformation,
				new Guid("1368A6D0-059C-4268-AA13-D9F6FAF45C0C"),
				new Guid("48CB372F-922C-4637-AC2A-25BD436D2233"),
				patternsTransformation,
				analysisParameters.FlattenModel ? new Guid("44BFD4AE-505E-4C93-AB6C-F74C6301C1E7") : Guid.Empty,
				new Guid("7889940B-1581-4F79-9EF5-23F080483EAF"),
				new Guid("CBBE1BF4-B8A4-469F-850C-10788D3A8157"),
				variablesTransformation,
				usesFactor ? new Guid("874497E4-F535-4EA1-B13E-54B5E59C3F22") : Guid.Empty
			};
			var transformation = new TransformationGraph(transformationSequence);
			var paramSetter = transformation.GetDefaultParameters();

			// Experiments are expanded here, so each returned model is a single instance.
			paramSetter(experimentsTransformation).SetValue("Experiments", parameters);
			paramSetter(patternsTransformation).SetValue("IgnoreUnsupportedPatterns", true);

			if(usesResidualProbability) {
				paramSetter(residualProbabilityTransformation).SetValue("ResidualProbability", analysisParameters.ResidualProbability);
			}
			paramSetter(variablesTransformation).SetValue("OptimizeVariables", analysisParameters.OptimizeVariables);

			IModel[] transformedModels = transformation.Execute(model, paramSetter, progressSegments[1], errors);
			// A null result means errors have already been reported.
			if(transformedModels == null) {
				return null;
			}
			var networks = Array.ConvertAll(transformedModels, m => (NSHAModel)m);

			// Check restrictions.
			var restrictions = new[]{
				usesFactor ? AutomatonComponents.NoRatesRestriction : Guid.Empty,
				AutomatonComponents.NoContinuousVariablesRestriction,
				AutomatonComponents.NoInfiniteDistributionsRestriction,
				AutomatonComponents.NoNondeterministicExpressionsRestriction,
				AutomatonComponents.NoClockVariablesRestriction,
				AutomatonComponents.NoInputEnablingsRestriction,
				AutomatonComponents.NoExitRewardsRestriction
			};
			if(!restrictions.CheckRestrictions(networks, progressSegments[2], errors)) {
				return null;
			}

			// Sanity checks for input validity.
			if(analysisParameters.EnablePartitioning && analysisParameters.StorageLocation is DirectoryInfo di && !di.Exists) {
				errors.Add(new Error(string.Empty, "The specified folder for data storage on disk does not exist.", Severity.Critical, networks[0].AutomataNetwork.Location, id));
				return null;
			}

			var compilerParameters = new CompilationParameters() {
				GenerateUnsafeCode = EngineParameters.GenerateUnsafeCode,
				DefaultIntegerType = analysisParameters.DefaultIntegerType == IntegerType.Int ? typeof(int) : typeof(short)
			};

			// Run model checker for each instance.
			List<AnalysisDataSet> results = new List<AnalysisDataSet>();
			object modelCheckingParameters;
			if(analysisParameters.PartialExplorationMode == PartialExplorationMode.None) {
				// A target state terminates exploration unless an exhaustive state space is
				// requested. The thread count always comes from the processor count, not from the
				// ThreadCount engine setting.
				modelCheckingParameters = new MAModelChecker.Parameters() {
					AnalysisTechnique = analysisParameters.AnalysisTechnique,
					BoundedTechnique = analysisParameters.RewardBoundedTechnique,
					TimeBoundedTechnique = analysisParameters.TimeBoundedTechnique,
					LongRunTechnique = analysisParameters.LongRunTechnique,
					CollectDiagnostics = EngineParameters.CollectDiagnostics,
					ConvergenceEpsilon = analysisParameters.ConvergenceEpsilon,
					IsRelativeEpsilon = analysisParameters.IsRelativeEpsilon,
					MaximumIterationCount = analysisParameters.MaximumIterationCount,
					HalfWidth = analysisParameters.HalfWidth,
					IsRelativeWidth = analysisParameters.IsRelativeWidth,
					UnifPlusKappa = analysisParameters.UnifPlusKappa,
					EnableProb0Precomputation = analysisParameters.EnableProb0Precomputation,
					EnableProb1Precomputation = analysisParameters.EnableProb1Precomputation,
					CollapseEndComponents = analysisParameters.CollapseEndComponents,
					ReduceToEssentialStates = analysisParameters.ReduceToEssentialStates,
					MakeTargetStatesTerminating = !analysisParameters.ExhaustiveStateSpace,
					FixDeadlocks = analysisParameters.FixDeadlocks,
					UseDtmcSemantics = useDtmcSemantics,
					CompressStateChains = analysisParameters.CompressStateChains,
					EnablePartitioning = analysisParameters.EnablePartitioning,
					PartitioningPropertyName = analysisParameters.PartitioningPropertyName,
					StorageLocation = analysisParameters.StorageLocation,
					StorageMode = analysisParameters.StorageMode,
					StorageCompressionMode = analysisParameters.StorageCompressionMode,
					ThreadCount = Environment.ProcessorCount,
					ComputeScheduler = analysisParameters.SchedulerFile!=null,
					SchedulerFile = analysisParameters.SchedulerFile,
					SchedulerInformation = analysisParameters.SchedulerInfo,
					ExportStateSpace = analysisParameters.StateSpaceFile!=null,
					StateSpaceFile = analysisParameters.StateSpaceFile,
					StateSpaceExportFormat = analysisParameters.StateSpaceExportFormat,
					StateSpaceExportCompact = analysisParameters.StateSpaceExportCompact,
					ReturnPartialResults = analysisParameters.ReturnPartialResults
				};

				// Incompatible settings are adjusted here with warnings. An existing output file
				// is a critical error, so nothing is overwritten.
				if(((MAModelChecker.Parameters)modelCheckingParameters).ComputeScheduler) {
					if(((MAModelChecker.Parameters)modelCheckingParameters).BoundedTechnique == RewardBoundedTechnique.StateElimination) {
						errors.Add(new Error(string.Empty, "State elimination for reward-bounded properties is not compatible with computing optimal schedulers, using modified value iteration instead.", Severity.Warning, new DocumentLocation(networks[0].OriginalDocument), id));
						((MAModelChecker.Parameters)modelCheckingParameters).BoundedTechnique = RewardBoundedTechnique.ModifiedIteration;
					}
					if(((MAModelChecker.Parameters)modelCheckingParameters).SchedulerFile.Exists) {
						errors.Add(new Error(string.Empty, "Scheduler file \"" + analysisParameters.SchedulerFile.FullName + "\" already exists.", Severity.Critical, new DocumentLocation(networks[0].OriginalDocument), id));
						return null;
					}
					if(((MAModelChecker.Parameters)modelCheckingParameters).CollapseEndComponents) {
						errors.Add(new Error(string.Empty, "Collapsing of maximal end components is not compatible with computing optimal schedulers. No schedulers will be computed.", Severity.Warning, new DocumentLocation(networks[0].OriginalDocument), id));
						((MAModelChecker.Parameters)modelCheckingParameters).ComputeScheduler = false;
						((MAModelChecker.Parameters)modelCheckingParameters).SchedulerFile = null;
					}
				}
				if(((MAModelChecker.Parameters)modelCheckingParameters).ExportStateSpace) {
					if(((MAModelChecker.Parameters)modelCheckingParameters).StateSpaceFile.Exists) {
						errors.Add(new Error(string.Empty, "State space file \"" + analysisParameters.StateSpaceFile.FullName + "\" already exists.", Severity.Critical, new DocumentLocation(networks[0].OriginalDocument), id));
						return null;
					}
					// A single export file cannot hold several instances, so export is disabled
					// whenever there is more than one.
					if(networks.Length != 1) {
						errors.Add(new Error(string.Empty, "Exporting the state space to file is not compatible with performing multiple experiments. No state spaces will be exported.", Severity.Warning, new DocumentLocation(networks[0].OriginalDocument), id));
						((MAModelChecker.Parameters)modelCheckingParameters).ExportStateSpace = false;
						((MAModelChecker.Parameters)modelCheckingParameters).StateSpaceFile = null;
					}
				}
			} else {
				modelCheckingParameters = new PartialMAModelChecker.Parameters() {
					Mode = analysisParameters.PartialExplorationMode,
					Simulation = analysisParameters.PartialExplorationSim,
					BoundedTechnique = analysisParameters.RewardBoundedTechnique,
					TimeBoundedTechnique = analysisParameters.TimeBoundedTechnique,
					CollectDiagnostics = EngineParameters.CollectDiagnostics,
					HalfWidth = analysisParameters.HalfWidth,
					IsRelativeWidth = analysisParameters.IsRelativeWidth,
					MaximumIterationCount = analysisParameters.MaximumIterationCount,
					UnifPlusKappa = analysisParameters.UnifPlusKappa,
					EnableProb0Precomputation = analysisParameters.EnableProb0Precomputation,
					EnableProb1Precomputation = analysisParameters.EnableProb1Precomputation,
					CollapseEndComponents = analysisParameters.CollapseEndComponents,
					ReduceToEssentialStates = analysisParameters.ReduceToEssentialStates,
					FixDeadlocks = analysisParameters.FixDeadlocks,
					UseDtmcSemantics = useDtmcSemantics,
					StorageLocation = analysisParameters.StorageLocation,
					StorageMode = analysisParameters.StorageMode,
					MaxRunLength = analysisParameters.MaxRunLength,
					ImportancePropertyName = analysisParameters.ImportancePropertyName,
				};
				// Options unsupported by partial exploration only raise warnings, because the
				// partial parameters do not carry them.
				if(analysisParameters.ExhaustiveStateSpace) {
					errors.Add(new Error(string.Empty, "Exhaustive state space exploration is not supported with partial exploration. Only relevant states will be explored.", Severity.Warning, new DocumentLocation(networks[0].OriginalDocument), id));
				}
				if(analysisParameters.CompressStateChains) {
					errors.Add(new Error(string.Empty, "Compression of chains of states is not supported with partial exploration. No compression will be performed.", Severity.Warning, new DocumentLocation(networks[0].OriginalDocument), id));
				}
				if(analysisParameters.EnablePartitioning) {
					errors.Add(new Error(string.Empty, "Partitioned state space exploration and analysis is not supported with partial exploration. No partitioning will be performed.", Severity.Warning, new DocumentLocation(networks[0].OriginalDocument), id));
				}
				if(analysisParameters.SchedulerFile != null) {
					errors.Add(new Error(string.Empty, "Computation of optimal schedulers is not supported with partial exploration. No schedulers will be computed.", Severity.Warning, new DocumentLocation(networks[0].OriginalDocument), id));
				}
			}
			var modelProgressSegments = progressSegments[3].Bind(networks.Length);
			for(var i = 0; i < networks.Length; i++) {
				if(operationState.CancellationToken.IsCancellationRequested) {
					return null;
				}

				// The first instance creates the scheduler file and fails if it exists. Later
				// instances append a header separated by a blank line, and the checker writes that
				// instance's schedulers after it.
				if(modelCheckingParameters is MAModelChecker.Parameters mcparams && mcparams.ComputeScheduler) {
					string parameterString = networks[i].Tags.OfType<IExperiment>().Select(experiment => experiment.ToString(CultureInfo.InvariantCulture)).Implode(",");
					try {
						using(var fst = mcparams.SchedulerFile.Open(i == 0 ? FileMode.CreateNew : FileMode.Append, FileAccess.Write, FileShare.Read)) {
							using(var stw = new StreamWriter(fst, Encoding.UTF8)) {
								if(i != 0) {
									stw.WriteLine();
								}
								stw.Write("Schedulers");
								if(!string.IsNullOrEmpty(parameterString)) {
									stw.Write(" for " + parameterString);
								}
								stw.WriteLine();
							}
						}
					} catch {
						errors.Add(new Error(string.Empty, "Error writing to scheduler file.", Severity.Critical, new DocumentLocation(networks[i].OriginalDocument), id));
						break;
					}
				}

				var result = ModelCheck(networks[i], compilerParameters, modelCheckingParameters, modelProgressSegments[i], errors);

				// A failed instance stops the loop, and the earlier results are kept.
				if(result == null) {
					break;
				}
				results.Add(result);
			}
			// The merged results are named after the first network's original document. With no
			// instances, networks[0] would throw.
			return results.Merge(networks[0].OriginalDocument.Name);
		}

		private static AnalysisDataSet ModelCheck(NSHAModel model, CompilationParameters compilationParams, object parametersObj, OperationState operationState, IErrorHandler errors) {
			// These segments cover preprocessing, compilation and checking.
			var ostates = operationState.Bind(0.5f, 1.25f, 98.25f);

			// Determine the current instance and generate a string representation.
			string currInstanceStr = model.Tags.OfType<IExperiment>().Select(experiment => experiment.ToString(CultureInfo.InvariantCulture)).Implode(",");
			string currInstanceStr2 = string.IsNullOrEmpty(currInstanceStr) ? string.Empty : " for " + currInstanceStr;

			ostates[0].Status = "Preprocessing properties" + currInstanceStr2 + "...";

			// The type is refined again after the transformations, which can change it. That type
			// drives the rate-reward and time-bound checks.
			ModelType mtype = model.AutomataNetwork.RefineModelTypeAndFeatures().ModelType;
			var parameters = parametersObj as MAModelChecker.Parameters;
			var ppparams = parametersObj as PartialMAModelChecker.Parameters;
			var location = new DocumentLocation(model.OriginalDocument);
			if(ppparams != null) {
				// In exhaustive mode, or with an empty name, the importance name is cleared. From
				// here on, null alone means no importance property.
				if(ppparams.Mode == PartialExplorationMode.Exhaustive || string.IsNullOrEmpty(ppparams.ImportancePropertyName)) {
					ppparams.ImportancePropertyName = null;
				}
			}
			// This is true only for the partial checker with a named importance property. In that
			// case the property supplies the importance, and componentised properties are not
			// built.
			var importanceSpecifiedNotFunction = ppparams != null && ppparams.ImportancePropertyName != null;
			// Compositional importance is used only under importance simulation, in a
			// non-exhaustive mode, without a named importance property. Only then are state
			// projections and componentised properties created.
			var usePartialExploration = ppparams != null && !importanceSpecifiedNotFunction && ppparams.Simulation == PartialExplorationSimulation.Importance && ppparams.Mode != PartialExplorationMode.Exhaustive;
			StateProjections projections = null;
			if(usePartialExploration) {
				projections = StateProjections.Create(model.AutomataNetwork, true, true);
			}
			var reachabilityProperties = new List<ReachabilityPropertyInfo>();
			if(parameters != null) {
				// The partitioning name is cleared unless partitioning is enabled and a name is
				// given. Null later means partitions are determined automatically.
				if(!parameters.EnablePartitioning || string.IsNullOrEmpty(parameters.PartitioningPropertyName)) {
					parameters.PartitioningPropertyName = null;
				}
			}
			Expression partitioningExpression = null;
			Expression importanceExpression = null;
			var atomicPropositions = new Dictionary<Expression, int>();
			var atomicPropositionExpressions = new HashSet<int>();
			var unsupportedProperties = new HashSet<Pair<string, ILocation>>();
			foreach(Property property in model.Properties) {
				// Precedence makes this read (partitioning match) || (importance match). A
				// property used as the partition or importance function is taken as a state
				// expression and is never model-checked itself.
				if(parameters != null && property.Name == parameters.PartitioningPropertyName || importanceSpecifiedNotFunction && property.Name == ppparams.ImportancePropertyName) {
					var exp = property.Expression;
					// A filtered property is reduced to its value expression before the
					// state-property check.
					var ffexp = exp as PropertyFilter;
					if(ffexp != null) {
						exp = ffexp.Values;
					}
					// Any expression class outside the listed state-expression classes leaves a
					// nonzero bit after masking. Such an expression cannot be evaluated per state,
					// so it is rejected.
					if((exp.ExpressionClass & ~(ExpressionClasses.Arithmetic | ExpressionClasses.Conditional | ExpressionClasses.Constant | ExpressionClasses.Integer | ExpressionClasses.Logic | ExpressionClasses.Real | ExpressionClasses.Variable)) != ExpressionClasses.Unknown) {
						errors.Add(new Error(string.Empty, "The property that determines the " + (parameters != null ? "partitions" : "importance") + " must be a state property.", Severity.Critical, exp.Location, id));
						return null;
					}
					if(parameters != null) {
						partitioningExpression = exp;
					} else {
						importanceExpression = exp;
					}
				} else {
					var rpi = MAModelChecker.IsCompatible(property);
					if(rpi == null) {
						var p = Pair.Create(property.Name, property.Location);
						// The name/location pair ensures each unsupported property is warned about
						// once, even if it appears again.
						if(unsupportedProperties.Add(p)) {
							errors.Add(new Error(string.Empty, "Skipping unsupported property \"" + property.Name + "\".", Severity.Warning, property.Location, id));
						}
					} else {
						switch(mtype) {
							case ModelType.CTMC:
							case ModelType.MA:
								break;
							default:
								// Rate rewards are accepted only for CTMC and MA. On any other
								// model type the property is skipped.
								if(rpi.RewardIsRateReward) {
									errors.Add(new Error(string.Empty, "Rate rewards are only supported for CTMC and MA, skipping property \"" + property.Name + "\".", Severity.Warning, property.Location, id));
									continue;
								}
								break;
						}
						// An untimed model keeps a property with a time bound only if the bound is
						// a non-negative numeric constant, and then drops the bound. A bound that
						// is not a constant skips the property.
						if(rpi.TimeBoundValueExpression != null && mtype != ModelType.MA && mtype != ModelType.CTMC && mtype != ModelType.CTMDP) {
							var val = rpi.TimeBoundValueExpression as NumericValue;
							if(val != null && val.Value >= 0) {
								errors.Add(new Error(string.Empty, "Ignoring time bound in property \"" + property.Name + "\" because the model is untimed.", Severity.Info, property.Location, id));
								rpi.TimeBoundValueExpression = null;
							} else {
								errors.Add(new Error(string.Empty, "Skipping property \"" + property.Name + "\" because the model is untimed and the value of the time bound cannot be determined statically.", Severity.Warning, property.Location, id));
								continue;
							}
						}
						if(!reachabilityProperties.Contains(rpi)) {
							// A repeated property adds no new indices. The partitioning,
							// importance and reward expressions are indexed later without this
							// cap.
							var newApCount = (rpi.StateProperty == null || atomicPropositions.ContainsKey(rpi.StateProperty) ? 0 : 1) + (rpi.AvoidProperty == null || atomicPropositions.ContainsKey(rpi.AvoidProperty) ? 0 : 1);
							// Each distinct state or avoid expression takes one index, capped at
							// 63. newApCount counts only expressions not yet indexed, so with 62
							// already present a property adding two new ones is skipped: 62 + 2 >
							// 63.
							if(atomicPropositions.Count + newApCount > 63) {
								errors.Add(new Error(string.Empty, "Cannot check more than 63 different atomic propositions at once, skipping property \"" + property.Name + "\".", Severity.Warning, property.Location, id));
								continue;
							}
							if(rpi.StateProperty != null) {
								if(!atomicPropositions.ContainsKey(rpi.StateProperty)) {
									atomicPropositions.Add(rpi.StateProperty, atomicPropositions.Count);
								}
								atomicPropositionExpressions.Add(rpi.StatePropertyIndex = atomicPropositions[rpi.StateProperty]);
							}
							if(rpi.AvoidProperty != null) {
								if(!atomicPropositions.ContainsKey(rpi.AvoidProperty)) {
									atomicPropositions.Add(rpi.AvoidProperty, atomicPropositions.Count);
								}
								atomicPropositionExpressions.Add(rpi.AvoidPropertyIndex = atomicPropositions[rpi.AvoidProperty]);
							}
							reachabilityProperties.Add(rpi);
						}

						// Chains have no nondeterminism. Probability properties are therefore
						// marked don't-care, and reward properties are set to maximise.
						if(mtype == ModelType.DTMC || mtype == ModelType.CTMC) {
							rpi.MaxMin = rpi.RewardExpression == null ? NondeterminismResolution.DoNotCare : NondeterminismResolution.Maximize;
						}
					}
				}
			}
			// This array runs parallel to reachabilityProperties, index for index. Entries stay
			// null unless compositional partial exploration fills them.
			var componentisedProperties = new ComponentisedExpression[reachabilityProperties.Count];
			if(usePartialExploration) {
				for(var i = 0; i < reachabilityProperties.Count; i++) {
					var rpi = reachabilityProperties[i];
					// Only probability properties are componentised, and only when importance
					// simulation is on and no importance property is named. A null result leaves
					// that slot empty and raises a warning.
					if(rpi.PropertyType == PropertyType.Probability && importanceExpression == null && (ppparams.Simulation & PartialExplorationSimulation.Importance) == PartialExplorationSimulation.Importance) {
						componentisedProperties[i] = ComponentisedExpression.ComponentiseExpression(rpi.StateProperty, projections, GetOperatorDistance, atomicPropositions);
						if(componentisedProperties[i] == null) {
							errors.Add(new Error(string.Empty, "Property \"" + rpi.Property.Name + "\" is not supported by the compositional methods for partial exploration.", Severity.Warning, rpi.Property.Location, id));
						}
					}
				}
			}

			var rewardExpressions = new HashSet<int>();
			var rateRewardExpressions = new HashSet<int>();
			// Reward expressions share the atomic-proposition index space. Their indices come
			// after the state and avoid propositions, so they are not counted in the 63 limit.
			foreach(ReachabilityPropertyInfo itemp in reachabilityProperties) {
				if(itemp.RewardExpression != null) {
					if(!atomicPropositions.ContainsKey(itemp.RewardExpression)) {
						atomicPropositions.Add(itemp.RewardExpression, atomicPropositions.Count);
					}
					(itemp.RewardIsRateReward ? rateRewardExpressions : rewardExpressions).Add(itemp.RewardExpressionIndex = atomicPropositions[itemp.RewardExpression]);
				}
				if(itemp.BranchRewardBoundRewardExpression != null) {
					if(!atomicPropositions.ContainsKey(itemp.BranchRewardBoundRewardExpression)) {
						atomicPropositions.Add(itemp.BranchRewardBoundRewardExpression, atomicPropositions.Count);
					}
					rewardExpressions.Add(itemp.BranchRewardBoundRewardExpressionIndex = atomicPropositions[itemp.BranchRewardBoundRewardExpression]);
				}
			}
			// A partitioning name was given, but no property with that name was found in the
			// model.
			if(parameters != null && parameters.EnablePartitioning && parameters.PartitioningPropertyName != null && partitioningExpression == null) {
				errors.Add(new Error(string.Empty, "A property named \"" + parameters.PartitioningPropertyName + "\" to determine the partitions could not be found.", Severity.Critical, location, id));
				return null;
			}
			// -1 signals that no partitioning expression exists.
			var partitioningExpressionIndex = -1;
			if(partitioningExpression != null) {
				if(!atomicPropositions.ContainsKey(partitioningExpression)) {
					atomicPropositions.Add(partitioningExpression, atomicPropositions.Count);
				}
				partitioningExpressionIndex = atomicPropositions[partitioningExpression];
			}
			object expinfo;
			var importanceExpressionIndex = -1;
			if(importanceSpecifiedNotFunction) {
				if(importanceExpression == null) {
					errors.Add(new Error(string.Empty, "A property named \"" + ppparams.ImportancePropertyName + "\" to use as importance function could not be found.", Severity.Critical, location, id));
					return null;
				}
				if(!atomicPropositions.ContainsKey(importanceExpression)) {
					atomicPropositions.Add(importanceExpression, atomicPropositions.Count);
				}
				importanceExpressionIndex = atomicPropositions[importanceExpression];
			}
			// The compiled network evaluates expressions in index order. The indices assigned
			// above therefore map directly to positions in this array.
			var aps = atomicPropositions.OrderBy(kvp => kvp.Value).Select(kvp => kvp.Key);
			// Strict comparisons are mapped to their non-strict form. Any other operator yields
			// null.
			Operator? GetOperatorDistance(Operator op) {
				if(op == Operator.Le) {
					return Operator.Leq;
				} else if(op == Operator.Ge) {
					return Operator.Geq;
				}
				return null;
			}
			if(parametersObj is MAModelChecker.Parameters) {
				expinfo = new MAModelChecker.ExpressionsInfo {
					AtomicPropositionExpressions = atomicPropositionExpressions.ToArray(),
					BranchRewardExpressions = rewardExpressions.ToArray(),
					RateRewardExpressions = rateRewardExpressions.ToArray(),
					PartitioningExpressionIndex = partitioningExpressionIndex
				};
				// The index arrays come from hash sets with no defined order, so they are sorted
				// here.
				Array.Sort(((MAModelChecker.ExpressionsInfo)expinfo).AtomicPropositionExpressions);
				Array.Sort(((MAModelChecker.ExpressionsInfo)expinfo).BranchRewardExpressions);
				Array.Sort(((MAModelChecker.ExpressionsInfo)expinfo).RateRewardExpressions);
			} else {
				expinfo = new PartialMAModelChecker.ExpressionsInfo {
					AtomicPropositionExpressions = atomicPropositionExpressions.ToArray(),
					BranchRewardExpressions = rewardExpressions.ToArray(),
					RateRewardExpressions = rateRewardExpressions.ToArray(),
					ImportanceExpressionIndex = importanceExpressionIndex
				};
				Array.Sort(((PartialMAModelChecker.ExpressionsInfo)expinfo).AtomicPropositionExpressions);
				Array.Sort(((PartialMAModelChecker.ExpressionsInfo)expinfo).BranchRewardExpressions);
				Array.Sort(((PartialMAModelChecker.ExpressionsInfo)expinfo).RateRewardExpressions);
			}

			ostates[0].Progress = 1.0f;
			ostates[0].MarkCompleted();

			// The preprocessing segment is completed first, so progress stays consistent even when
			// nothing is checked.
			if(reachabilityProperties.Count == 0) {
				errors.Add(new Error(string.Empty, "No properties to check.", Severity.Critical, location, id));
				return null;
			}

			var config = new ExplorationConfiguration(ExplorationSamplingType.Sequential, ExplorationTimeType.Dense, compilationParams.DefaultIntegerType, !compilationParams.GenerateUnsafeCode);
			// ModelCheckGeneric is found by name through reflection. It is instantiated below with
			// the compiled network's state type, so renaming it or changing its binding breaks
			// this lookup.
			var methodCall = new NetworkGenericMethod(typeof(ModelCheckingAnalysisEngine).GetMethod("ModelCheckGeneric", BindingFlags.Static | BindingFlags.NonPublic), null,
				expinfo, currInstanceStr, projections, reachabilityProperties.ToArray(), componentisedProperties, parametersObj, location, ostates[2], errors.GetComponentErrorHandler(id));
			try {
				// Compilation receives the atomic propositions in index order, together with the
				// projections, which exist only in compositional partial exploration.
				var cnetwork = NetworkCompilerHelper.Compile(model.AutomataNetwork, config, aps.ToArray(), new Expression[0], null, projections?.AutomataProjections, projections?.VariableProjections, ostates[1], currInstanceStr2, false);
				methodCall.InstantiateGenericParameters(cnetwork.StateType);
				return (AnalysisDataSet)methodCall.Invoke(cnetwork.Instantiate(true));
			}
			catch(ErrorException ex) {
				errors.Add(ex.ToError(ModelCheckingAnalysisEngine.id));
				return null;
			}
			catch(OperationCanceledException) {
				return null;
			}
		}

		/// <inheritdoc />
		public override Guid Id => id;

		/// <inheritdoc />
		public override string Name => "mcsta";

		/// <inheritdoc />
		public override string Description => "Explicit-state model checking of MDP, MA, PTA and STA";

		/// <inheritdoc />
		protected override string AnalysisStatusString => "Preparing model checking...";

		/// <summary>The class that represents configuration of the analysis engine (e.g. the number of threads).</summary>
		public sealed class EngineParams : ParameterObject {
			/// <summary>
			/// Zero means one thread per logical processor, so negative values are rejected.
			/// </summary>
			private int threadCount = 0;
			private bool collectDiagnostics = false;
			private bool generateUnsafeCode = false;

			/// <summary>Initialises a new instance of the <see cref="EngineParams" /> class.</summary>
			public EngineParams() {
			}

			/// <summary>Gets or sets the number of threads.</summary>
			/// <value>The number of threads, or 0 if the number of logical processors should be used as the number of threads.
			/// Default: 0</value>
			[Browsable(false)]
			[Category("")]
			[DisplayName("Thread count")]
			[Description("The number of threads to use for model checking, or 0 to use one thread per logical CPU (default).")]
			[DefaultValue(0)]
			public int ThreadCount {
				get => threadCount;
				set => threadCount = value;
			}

			/// <summary>Gets or sets a value indicating whether to collect diagnostic information during state space exploration or not.</summary>
			/// <value><see langword="true" /> if diagnostic information shall be collected (may change runtime performance);
			/// otherwise, <see langword="false" />. Default: <see langword="false" /></value>
			[Browsable(true)]
			[Category("")]
			[DisplayName("Collect diagnostics")]
			[Description("Collect diagnostic information during model checking. May reduce performance.")]
			[DefaultValue(false)]
			public bool CollectDiagnostics {
				get => collectDiagnostics;
				set => collectDiagnostics = value;
			}

			/// <summary>Gets or sets a value indicating whether to omit runtime checks in the generated code or not.</summary>
			/// <value><see langword="true" /> if runtime checks shall be omitted; otherwise, <see langword="false" />.
			/// Default: <see langword="false" /></value>
			[Category("")]
			[DisplayName("Unsafe")]
			[Description("Generate faster code for state-space exploration by omitting some runtime checks.")]
			[DefaultValue(false)]
			[Browsable(true)]
			public bool GenerateUnsafeCode {
				get => generateUnsafeCode;
				set => generateUnsafeCode = value;
			}

			/// <inheritdoc />
			public override bool IsValid(LocationErrorHandler leh) {
				bool valid1 = base.IsValid(leh);
				var valid2 = true;
				if(threadCount < 0) {
					leh(string.Empty, "The number of threads for model checking must be non-negative.", Severity.Critical);
					valid2 = false;
				}
				return valid1 && valid2;
			}
		}

		/// <summary>The class that represents the analysis to perform (e.g. value iteration).</summary>
		public class AnalysisParams : ParameterObject {
			private bool flattenModel = false;
			private bool optimizeVariables = true;
			/// <summary>
			/// This is used only for STA models, through the residual-probability transformation.
			/// </summary>
			private double residualProbability = 0.05;
			private MDPAnalysisTechnique analysisTechnique = MDPAnalysisTechnique.ValueIteration;
			private RewardBoundedTechnique boundedTechnique = RewardBoundedTechnique.ModifiedIteration;
			private TimeBoundedTechnique timeBoundedTechnique = TimeBoundedTechnique.UnifPlus;
			private LongRunTechnique longRunTechnique = LongRunTechnique.ValueIteration;
			private double convergenceEpsilon = 1e-6;
			private bool isRelativeEpsilon = true;
			private double halfWidth = 0.001;
			private bool isRelativeWidth = false;
			/// <summary>
			/// Zero means there is no iteration limit.
			/// </summary>
			private int maximumIterationCount = 0;
			private double unifPlusKappa = 0.1;
			private bool enableProb0Precomputation = false;
			private bool enableProb1Precomputation = false;
			private bool collapseEndComponents = false;
			private bool reduceToEssentialStates = false;
			private bool exhaustiveStateSpace = false;
			private bool fixDeadlocks = true;
			private bool compressStateChains = false;
			private bool enablePartitioning = false;
			private string partitioningPropertyName = null;
			private DirectoryInfo storageLocation = null;
			private StorageMode storageMode = StorageMode.Hybrid;
			private CompressionMode storageCompressionMode = CompressionMode.LZ4;
			private IntegerType defaultIntegerType = IntegerType.Int;
			private bool returnPartialResults = true;
			private FileInfo schedulerFile = null;
			private SchedulerInformation schedulerInfo = null;
			private FileInfo stateSpaceFile = null;
			private ExportFormat stateSpaceExportFormat = ExportFormat.Text;
			private bool stateSpaceExportCompact = false;
			private PartialExplorationMode partialExplorationMode = PartialExplorationMode.None;
			private PartialExplorationSimulation partialExplorationSim = PartialExplorationSimulation.Simple;
			private string importancePropertyName = null;
			/// <summary>
			/// Zero means runs are unbounded.
			/// </summary>
			private int maxRunLength = 65536;

			/// <summary>Initialises a new instance of the <see cref="AnalysisParams" /> class.</summary>
			public AnalysisParams() {
			}

			/// <summary>Gets or sets a value indicating whether the model should be flattened or not.</summary>
			/// <value><see langword="true" /> to roll out the interleaving semantics of all concurrent behaviour,
			/// <see langword="false" /> otherwise. Default: <see langword="false" /></value>
			[DisplayName("Flatten model")]
			[Category("Input")]
			[Browsable(true)]
			[Description("Roll out the interleaving semantics of all concurrent behaviour.")]
			[DefaultValue(false)]
			public bool FlattenModel {
				get => flattenModel;
				set => flattenModel = value;
			}

			/// <summary>Gets or sets a value indicating whether the variables of the model should be optimised.</summary>
			/// <value><see langword="true" /> to optimise the set of variables of the model, <see langword="false" />
			/// otherwise. Default: <see langword="true" /></value>
			[Browsable(true)]
			[Category("Input")]
			[Description("Optimise the set of variables of the model (default).")]
			[DefaultValue(true)]
			public bool OptimizeVariables {
				get => optimizeVariables;
				set => optimizeVariables = value;
			}

			/// <summary>Gets or sets the residual probability for interval abstraction of sampling assignments.</summary>
			/// <value>The residual probability. Default: 0.05</value>
			[Browsable(true)]
			[Category("Stochastic timed automata")]
			[DisplayName("Residual probability")]
			[Description("The residual probability for interval abstraction of sampling assignments in STA.")]
			[DefaultValue(0.05)]
			public double ResidualProbability {
				get => residualProbability;
				set => residualProbability = value;
			}

			/// <summary>Gets or sets the iterative numeric analysis technique to use.</summary>
			/// <value>The analysis technique to use. Default: <see cref="MDPAnalysisTechnique.ValueIteration" /></value>
			[Browsable(false)]
			[Category("Algorithms")]
			[DisplayName("Algorithm")]
			[Description("The iterative numeric analysis algorithm to use.")]
			[DefaultValue(MDPAnalysisTechnique.ValueIteration)]
			public MDPAnalysisTechnique AnalysisTechnique {
				get => analysisTechnique;
				set => analysisTechnique = value;
			}

			/// <summary>Gets or sets the analysis technique to use for reward-bounded properties.</summary>
			/// <value>The analysis technique to use. Default: <see cref="RewardBoundedTechnique.ModifiedIteration" /></value>
			[Browsable(true)]
			[Category("Algorithms")]
			[DisplayName("Reward-bounded algorithm")]
			[Description("The analysis algorithm to use for reward-bounded properties in MDP and PTA.")]
			[DefaultValue(RewardBoundedTechnique.ModifiedIteration)]
			public RewardBoundedTechnique RewardBoundedTechnique {
				get => boundedTechnique;
				set => boundedTechnique = value;
			}

			/// <summary>Gets or sets the analysis technique to use for time-bounded properties.</summary>
			/// <value>The analysis technique to use. Default: <see cref="TimeBoundedTechnique.UnifPlus" /></value>
			[Browsable(true)]
			[Category("Algorithms")]
			[DisplayName("Time-bounded algorithm")]
			[Description("The analysis algorithm to use for time-bounded properties in MA.")]
			[DefaultValue(TimeBoundedTechnique.UnifPlus)]
			public TimeBoundedTechnique TimeBoundedTechnique {
				get => timeBoundedTechnique;
				set => timeBoundedTechnique = value;
			}

			/// <summary>Gets or sets the analysis technique to use for long-run average properties.</summary>
			/// <value>The analysis technique to use. Default: <see cref="LongRunTechnique.ValueIteration" /></value>
			[DefaultValue(LongRunTechnique.ValueIteration)]
			[Category("Algorithms")]
			[DisplayName("Long-run average algorithm")]
			[Description("The analysis algorithm to use for long-run average reward properties in MA.")]
			[Browsable(true)]
			public LongRunTechnique LongRunTechnique {
				get => longRunTechnique;
				set => longRunTechnique = value;
			}

			/// <summary>Gets or sets the convergence epsilon for value iteration.</summary>
			/// <value>The convergence epsilon. Default: 1e-6</value>
			[Browsable(true)]
			[Category("Algorithms")]
			[DisplayName("Convergence epsilon")]
			[Description("The threshold to use for detecting convergence in value iteration. Default: 1e-6.")]
			[DefaultValue(1e-6)]
			public double ConvergenceEpsilon {
				get => convergenceEpsilon;
				set => convergenceEpsilon = value;
			}

			/// <summary>Gets or sets a value indicating whether to use the relative error (<see langword="true" />) or the
			/// absolute error (<see langword="false" />) in value iteration.</summary>
			/// <value><see langword="true" /> to use the relative error in value iteration,
			/// <see langword="false" /> to use the absolute error in value iteration. Default: <see langword="true" /></value>
			[DefaultValue(true)]
			[Category("Algorithms")]
			[DisplayName("Use relative epsilon")]
			[Description("Use the relative error to detect convergence in value iteration instead of the absolute error.")]
			[Browsable(true)]
			public bool IsRelativeEpsilon {
				get => isRelativeEpsilon;
				set => isRelativeEpsilon = value;
			}

			/// <summary>Gets or sets the maximum number of iterations.</summary>
			/// <value>The maximum number of iterations, or 0 if no limit is applied. Default: 0</value>
			[Browsable(true)]
			[Category("Algorithms")]
			[DisplayName("Max. iterations")]
			[Description("The maximum number of iterations for value or interval iteration, or 0 for no upper bound (default).")]
			[DefaultValue(0)]
			public int MaximumIterationCount {
				get => maximumIterationCount;
				set => maximumIterationCount = value;
			}

			/// <summary>Gets or sets the half-width for interval iteration.</summary>
			/// <value>The maximum half-width of computed intervals. Default: 1e-3</value>
			[Browsable(true)]
			[Category("Algorithms")]
			[DisplayName("Width")]
			[Description("The maximum half-width of the bounds intervals computed by sound numeric methods. Default: 1e-3.")]
			[DefaultValue(0.001)]
			public double HalfWidth {
				get => halfWidth;
				set => halfWidth = value;
			}

			/// <summary>Gets or sets a value indicating whether to use the relative (<see langword="true" />) or the
			/// absolute width (<see langword="false" />) for interval iteration.</summary>
			/// <value><see langword="true" /> to use the relative width for interval iteration,
			/// <see langword="false" /> to use the absolute width for interval iteration. Default: <see langword="false" /></value>
			[Browsable(true)]
			[Category("Algorithms")]
			[DisplayName("Use relative width")]
			[Description("Interpret the half-width parameter as a relative width w.r.t. the centre of the interval instead of as an absolute width.")]
			[DefaultValue(false)]
			public bool IsRelativeWidth {
				get => isRelativeWidth;
				set => isRelativeWidth = value;
			}

			/// <summary>Gets or sets the truncation error ratio parameter for Unif+.</summary>
			/// <value>The truncation error ratio parameter for Unif+. Default: 0.1</value>
			[Browsable(true)]
			[Category("Algorithms")]
			[DisplayName("Truncation error ratio")]
			[Description("The truncation error ratio parameter for Unif+. Default: 0.1.")]
			[DefaultValue(0.1)]
			public double UnifPlusKappa {
				get => unifPlusKappa;
				set => unifPlusKappa = value;
			}

			/// <summary>Gets or sets a value indicating whether to enable Prob0 precomputation or not.</summary>
			/// <value><see langword="true" /> to enable precomputation of probability 0 states, <see langword="false" /> otherwise. Default: <see langword="false" /></value>
			[Browsable(true)]
			[Category("Algorithms")]
			[DisplayName("P0 precomputation")]
			[Description("Enable precomputation of probability 0 states.")]
			[DefaultValue(false)]
			public bool EnableProb0Precomputation {
				get => enableProb0Precomputation;
				set => enableProb0Precomputation = value;
			}

			/// <summary>Gets or sets a value indicating whether to enable Prob1 precomputation or not.</summary>
			/// <value><see langword="true" /> to enable precomputation of probability 1 states, <see langword="false" /> otherwise. Default: <see langword="false" /></value>
			[Browsable(true)]
			[Category("Algorithms")]
			[DisplayName("P1 precomputation")]
			[Description("Enable precomputation of probability 1 states.")]
			[DefaultValue(false)]
			public bool EnableProb1Precomputation {
				get => enableProb1Precomputation;
				set => enableProb1Precomputation = value;
			}

			/// <summary>Gets or sets a value indicating whether to collapse all maximal end components in the state space or not.</summary>
			/// <value><see langword="true" /> to collapse all maximal end components; <see langword="false" /> otherwise.
			/// Default: <see langword="false" /></value>
			[Browsable(true)]
			[Category("State space")]
			[DisplayName("Collapse end components")]
			[Description("Find and collapse all maximal end components.")]
			[DefaultValue(false)]
			public bool CollapseEndComponents {
				get => collapseEndComponents;
				set => collapseEndComponents = value;
			}

			/// <summary>Gets or sets a value indicating whether to reduce the state space to essential states only or not.</summary>
			/// <value><see langword="true" /> to reduce to essential states; <see langword="false" /> otherwise.
			/// Default: <see langword="false" /></value>
			[Browsable(true)]
			[Category("State space")]
			[DisplayName("Essential states reduction")]
			[Description("Reduce to essential states.")]
			[DefaultValue(false)]
			public bool ReduceToEssentialStates {
				get => reduceToEssentialStates;
				set => reduceToEssentialStates = value;
			}

			/// <summary>Gets or sets a value indicating whether to perform an exhaustive or a goal-oriented state space exploration or not</summary>
			/// <value><see langword="true" /> to explore the entire state space containing all possible states,
			/// including states unreachable from initial states via intermediate goal states; <see langword="false" />
			/// to perform a goal-oriented exploration of the state space only containing states reachable from initial
			/// states via intermediate goal states. Default: <see langword="false" /></value>
			[Browsable(true)]
			[Category("State space")]
			[DisplayName("Exhaustive")]
			[Description("Perform an exhaustive exploration of the state space, including irrelevant states such as those only reachable via goal states.")]
			[DefaultValue(false)]
			public bool ExhaustiveStateSpace {
				get => exhaustiveStateSpace;
				set => exhaustiveStateSpace = value;
			}

			/// <summary>Gets or sets a value indicating whether to add self-loops to deadlock states or not.</summary>
			/// <value><see langword="true" /> to add self-loops, <see langword="false" /> otherwise. Default: <see langword="true" /></value>
			[Browsable(true)]
			[Category("State space")]
			[DisplayName("Fix deadlocks")]
			[Description("Add self-loops to deadlock states.")]
			[DefaultValue(true)]
			public bool FixDeadlocks {
				get => fixDeadlocks;
				set => fixDeadlocks = value;
			}

			/// <summary>Gets or sets a value indicating whether to compress chains of states or not.</summary>
			/// <value><see langword="true" /> to enable, <see langword="false" /> otherwise. Default: <see langword="false" /></value>
			[Browsable(true)]
			[Category("State space")]
			[DisplayName("Compress state chains")]
			[Description("Compress linear chains of states.")]
			[DefaultValue(false)]
			public bool CompressStateChains {
				get => compressStateChains;
				set => compressStateChains = value;
			}

			/// <summary>Gets or sets a value indicating whether to do a partitioned analysis or not.</summary>
			/// <value><see langword="true" /> to perform a partitioned analysis, <see langword="false" /> otherwise.
			/// Default: <see langword="false" /></value>
			[Browsable(true)]
			[Category("Disk-based analysis")]
			[DisplayName("Enable partitioned analysis")]
			[Description("Perform partitioned state space exploration and analysis.")]
			[DefaultValue(false)]
			public bool EnablePartitioning {
				get => enablePartitioning;
				set => enablePartitioning = value;
			}

			/// <summary>Gets or sets the name of the property to use for partitions.</summary>
			/// <value>The name of the property to use for partitions, or <see langword="null" /> if the partitions
			/// are determined automatically. Default: <see langword="null" /></value>
			[Browsable(true)]
			[Category("Disk-based analysis")]
			[DisplayName("Partitioning property")]
			[Description("The name of a state property. Each value of this property determines a partition in the partitioned analysis. If not specified, the partitions are determined automatically.")]
			[DefaultValue(null)]
			public string PartitioningPropertyName {
				get => partitioningPropertyName;
				set => partitioningPropertyName = value;
			}

			/// <summary>Gets or sets the directory in which to store data on disk.</summary>
			/// <value>The directory for storing data on disk, or <see langword="null" />
			/// if the system's temporary files folder shall be used. Default: <see langword="null" />.</value>
			[Browsable(true)]
			[Category("Disk-based analysis")]
			[DisplayName("Storage location")]
			[Description("Specifies the folder to use for storing data on disk. If not specified, the system's temporary files folder is used.")]
			[DefaultValue(null)]
			public DirectoryInfo StorageLocation {
				get => storageLocation;
				set => storageLocation = value;
			}

			/// <summary>Gets or sets the storage mode for data on disk.</summary>
			/// <value>The storage mode. Default: <see cref="StorageMode.Hybrid" /></value>
			[DisplayName("Storage mode")]
			[Category("Disk-based analysis")]
			[Browsable(true)]
			[Description("Determines which parts of the state space are stored on disk during exploration and analysis. Default: Hybrid.")]
			[DefaultValue(StorageMode.Hybrid)]
			public StorageMode StorageMode {
				get => storageMode;
				set => storageMode = value;
			}

			/// <summary>Gets or sets the type of compression to use.</summary>
			/// <value>The type of compression to use. Default: <see cref="CompressionMode.LZ4" /></value>
			[Browsable(true)]
			[Category("Disk-based analysis")]
			[DisplayName("Storage compression")]
			[Description("The type of compression to use for data on disk where possible. Default: LZ4.")]
			[DefaultValue(CompressionMode.LZ4)]
			public CompressionMode StorageCompressionMode {
				get => storageCompressionMode;
				set => storageCompressionMode = value;
			}

			/// <summary>Gets or sets the integer type to use for unbounded integer variables.</summary>
			/// <value>The runtime type to use for unbounded integer variables. Default: <see cref="IntegerType.Int" /></value>
			[Description("The runtime type to use for unbounded integer values. Default: Int (32 bits signed).")]
			[Category("Configuration")]
			[DisplayName("Integer type")]
			[Browsable(true)]
			[DefaultValue(IntegerType.Int)]
			public IntegerType DefaultIntegerType {
				get => defaultIntegerType;
				set => defaultIntegerType = value;
			}

			/// <summary>Gets or sets a value indicating whether to return partial results if an analysis is aborted before termination.</summary>
			/// <value><see langword="true" /> to return partial results, <see langword="false" /> otherwise. Default: <see langword="true" />.</value>
			[Browsable(true)]
			[Category("Output")]
			[DisplayName("Return partial results")]
			[Description("Return partial results when the analysis is aborted before termination.")]
			[DefaultValue(true)]
			public bool ReturnPartialResults {
				get => returnPartialResults;
				set => returnPartialResults = value;
			}

			/// <summary>Gets or sets the file to write optimal scheduler information to.</summary>
			/// <value>The file to write optimal scheduler information to, or <see langword="null" /> if no information shall be written. Default: <see langword="null" /></value>
			[Description("Specifies the file to write the optimal schedulers computed during model checking to. Increases memory usage.")]
			[Category("Output")]
			[DisplayName("Scheduler file")]
			[Browsable(true)]
			[DefaultValue(null)]
			public FileInfo SchedulerFile {
				get => schedulerFile;
				set => schedulerFile = value;
			}

			/// <summary>Gets or sets the level of detail for optimal scheduler information.</summary>
			/// <value>The level of detail for optimal scheduler information. Default: <see langword="null" /></value>
			[Description("Specifies the level of information about the optimal scheduler's decisions to write to file.")]
			[Category("Output")]
			[DisplayName("Scheduler information")]
			[Browsable(true)]
			[DefaultValue(null)]
			public SchedulerInformation SchedulerInfo {
				get => schedulerInfo;
				set => schedulerInfo = value;
			}

			/// <summary>Gets or sets the file to write the state space to.</summary>
			/// <value>The file to write the state space to, or <see langword="null" /> if the state space shall not be written.
			/// Default: <see langword="null" /></value>
			[Browsable(true)]
			[Category("Output")]
			[DisplayName("State space file")]
			[Description("Specifies the file to write the explored state space to. Increases memory usage.")]
			[DefaultValue(null)]
			public FileInfo StateSpaceFile {
				get => stateSpaceFile;
				set => stateSpaceFile = value;
			}

			/// <summary>Gets or sets the output format for writing the state space.</summary>
			/// <value>The output format for the state space. Default: <see cref="ExportFormat.Text" /></value>
			[DefaultValue(ExportFormat.Text)]
			[Category("Output")]
			[DisplayName("State space export format")]
			[Description("Specifies the output format for the explored state space. Default: Text.")]
			[Browsable(true)]
			public ExportFormat StateSpaceExportFormat {
				get => stateSpaceExportFormat;
				set => stateSpaceExportFormat = value;
			}

			/// <summary>Gets or sets a value indicating whether to write the state space in a compact format or not.</summary>
			/// <value><see langword="true" /> to write the state space in a compact format, <see langword="false" /> otherwise.
			/// Default: <see langword="false" /></value>
			[Browsable(true)]
			[Category("Output")]
			[DisplayName("Compact exported state space")]
			[Description("Omit probabilistic branching nodes and expand probabilistic transitions into individual edges for every branch in the exported state space.")]
			[DefaultValue(false)]
			public bool StateSpaceExportCompact {
				get => stateSpaceExportCompact;
				set => stateSpaceExportCompact = value;
			}

			/// <summary>Gets or sets the partial exploration method to use.</summary>
			/// <value>The partial exploration method to use. Default: <see cref="PartialExplorationMode.None" />.</value>
			[DisplayName("Partial exploration mode")]
			[Category("Partial exploration")]
			[Browsable(true)]
			[Description("Specifies how to perform partial exploration.")]
			[DefaultValue(PartialExplorationMode.None)]
			public PartialExplorationMode PartialExplorationMode {
				get => partialExplorationMode;
				set => partialExplorationMode = value;
			}

			/// <summary>Gets or sets the simulation type to use for simulation-based partial exploration.</summary>
			/// <value>The simulation type to use. Default: <see cref="PartialExplorationSimulation.Simple" />.</value>
			[DisplayName("Simulation type")]
			[Category("Partial exploration")]
			[Browsable(true)]
			[Description("Specifies the type of simulation runs to perform in simulation-based partial exploration.")]
			[DefaultValue(PartialExplorationSimulation.Simple)]
			public PartialExplorationSimulation PartialExplorationSim {
				get => partialExplorationSim;
				set => partialExplorationSim = value;
			}

			/// <summary>Gets or sets the name of the property that determines the importance of a state in simulation-based partial exploration.</summary>
			/// <value>The name of the importance property, or <see langword="null" /> if every state is equally important.</value>
			[Browsable(true)]
			[Category("Partial exploration")]
			[DisplayName("Importance property")]
			[Description("The name of a state property. The value of this property determines the importance of a state. If not specified, all states are assumed to be equally important.")]
			[DefaultValue(null)]
			public string ImportancePropertyName {
				get => importancePropertyName;
				set => importancePropertyName = value;
			}

			/// <summary>Gets or sets the maximum run length in simulation-based partial exploration.</summary>
			/// <value>The maximum run length in simulation-based partial exploration. Default: 65536.</value>
			[Browsable(true)]
			[Category("Partial exploration")]
			[DisplayName("Maximum run length")]
			[Description("The maximum run length in simulation-based partial exploration. Use 0 for unbounded runs. Default: 65536.")]
			[DefaultValue(65536)]
			public int MaxRunLength {
				get => maxRunLength;
				set => maxRunLength = value;
			}

			/// <inheritdoc />
			public override bool IsValid(LocationErrorHandler leh) {
				bool valid1 = base.IsValid(leh);
				bool valid2 = true;

				// Validate that numeric parameters are within valid range.
				if(convergenceEpsilon < 0.0) {
					leh(string.Empty, "The threshold to use for detecting convergence in value iteration must be positive.", Severity.Critical);
					valid2 = false;
				}
				if(halfWidth <= 0.0) {
					leh(string.Empty, "The maximum half-width of the bounds intervals computed by sound numeric methods must be positive.", Severity.Critical);
					valid2 = false;
				}
				if(maximumIterationCount < 0) {
					leh(string.Empty, "The maximum number of iterations for value or interval iteration must not be negative.", Severity.Critical);
					valid2 = false;
				}
				// Both endpoints are excluded. For example, 0.1 is valid, but 0 and 1 are not.
				if(unifPlusKappa <= 0.0 || unifPlusKappa >= 1.0) {
					leh(string.Empty, "The truncation error ratio for Unif+ must be in (0, 1).", Severity.Critical);
					valid2 = false;
				}
				if(maxRunLength < 0) {
					leh(string.Empty, "The maximum run length for simulation-based partial exploration must not be negative.", Severity.Critical);
					valid2 = false;
				}
				// The switch-step time-bounded algorithm works only with an absolute width.
				if(timeBoundedTechnique == TimeBoundedTechnique.SwitchStep && isRelativeWidth) {
					leh(string.Empty, "The switch-step algorithm for time-bounded properties on MA does not support interpreting the half-width parameter as a relative width.", Severity.Critical);
					valid2 = false;
				}

				return valid1 && valid2;
			}
		}

		/// <summary>
		/// This carries settings from the engine and analysis parameters to network compilation.
		/// The integer type is either int or short.
		/// </summary>
		private sealed class CompilationParameters {
			public bool GenerateUnsafeCode = false;
			public Type DefaultIntegerType = typeof(int);
		}
	}
}
