using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Reflection;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Diagnostics.CodeAnalysis;
using Pelrifen.Automaton;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Type = System.Type;
using Expression = Pelrifen.Expressions.Expression;
using Location = Pelrifen.Modularity.ILocation;
using Property = Pelrifen.Expressions.Property;
using System.Globalization;

namespace Pelrifen.Planning
{
    /// <summary>
    /// Analysis engine for model checking of MDP using the heuristic planning approach.
    /// </summary>
    public sealed class PlanningAnalysisEngine : AnalysisEngine<PlanningAnalysisEngine.AnalysisParams>
	{
		#region Data types

		/// <summary>
		/// Settings read by the planning engine. Only ConvergenceEpsilon is checked here; every
		/// other option is passed through as it stands.
		/// </summary>
		public class AnalysisParams : AnalysisParameters
		{
			/// <summary>
			/// The analysis technique to use.
			/// </summary>
			[Browsable(false)]
			[Category("Algorithms")]
			[DisplayName("Analysis technique")]
			[Description("The analysis technique to use (default: FretLrtdp).")]
			[DefaultValue(MDPAnalysisTechnique.FretLrtdp)]
			public MDPAnalysisTechnique AnalysisTechnique { get; set; }

			/// <summary>
			/// The threshold to use for detecting convergence in value iteration.
			/// </summary>
			[Browsable(true)]
			[Category("Algorithms")]
			[DisplayName("Convergence epsilon")]
			[Description("The threshold to use for detecting convergence in value iteration. Default: 1e-6.")]
			[DefaultValue(1e-6)]
			public double ConvergenceEpsilon { get; set; } = 1e-6;

			/// <summary>
			/// Use relative epsilon to detect convergence in value iteration.
			/// </summary>
			[Browsable(true)]
			[Category("Algorithms")]
			[DisplayName("Use relative epsilon")]
			[Description("Use the relative error to detect convergence in value iteration instead of the absolute error.")]
			[DefaultValue(true)]
			public bool IsRelativeEpsilon { get; set; } = true;

			/// <summary>
			/// Preprocess the MDP by finding and collapsing all maximal end components.
			/// </summary>
			[Browsable(true)]
			[Category("State space")]
			[DisplayName("Collapse end components")]
			[Description("Find and collapse all maximal end components.")]
			[DefaultValue(false)]
			public bool CollapseEndComponents { get; set; }

			/// <summary>
			/// Preprocess the MDP by mapping it to essential states.
			/// </summary>
			[Browsable(true)]
			[Category("State space")]
			[DisplayName("Essential states reduction")]
			[Description("Reduce to essential states.")]
			[DefaultValue(false)]
			public bool ReduceToEssentialStates { get; set; }

			/// <summary>
			/// Perform an exhaustive exploration of the state space.
			/// </summary>
			[Browsable(true)]
			[Category("State space")]
			[DisplayName("Exhaustive")]
			[Description("Perform an exhaustive exploration of the state space, including irrelevant states such as those only reachable via goal states.")]
			[DefaultValue(false)]
			public bool ExhaustiveStateSpace { get; set; }

			/// <summary>
			/// Perform state chain compression.
			/// </summary>
			[Browsable(true)]
			[Category("State space")]
			[DisplayName("Compress state chains")]
			[Description("Compress linear chains of states.")]
			[DefaultValue(false)]
			public bool CompressStateChains { get; set; }

            /// <summary>
            /// Validation keeps the base class result and reports every failing check to the
            /// handler, rather than stopping at the first.
            /// </summary>
            public override bool IsValid(LocationErrorHandler leh)
            {
                var isValid = base.IsValid(leh);

                // all other checks are performed at a lower level

                var convergenceEpsilonIsValid = true;
                // Zero passes this check; only a negative threshold is rejected.
                if (ConvergenceEpsilon < 0)
                    { leh(string.Empty, "The threshold to use for detecting convergence in value iteration must be positive.", Severity.Error); convergenceEpsilonIsValid = false; }

                return isValid && convergenceEpsilonIsValid;
            }
        }

        #endregion

        #region Component interface

        public override Guid Id
        {
            get
            {
				return PlanningComponents.PlanningAnalysisEngine;
            }
        }

        public override string Description
        {
            get { return "Model checking of MDP using the heuristic planning algorithm FRET-pi LRTDP"; }
        }	

		#endregion

		/// <summary>
		/// Checks each model in turn and merges the per-model results under the name of the first
		/// model's document.
		/// </summary>
		protected override AnalysisDataSet Analyze(AnalysisParams analysisParameters, NSHAModel[] models, int index, bool useDtmcSemantics, OperationState operationState, IErrorHandler errors)
		{
			var compilationParams = new CompilationParameters
			{
				GenerateUnsafeCode = analysisParameters.GenerateUnsafeCode,
				DefaultIntegerType = analysisParameters.DefaultIntegerType == IntegerType.Int ? typeof(int) : typeof(short)
			};

			// MakeTargetStatesTerminating is the inverse of ExhaustiveStateSpace, so by default
			// nothing is explored past a goal state. ThreadCount follows the machine's processor
			// count.
			var parameters = new MDPPlanner.Parameters
			{
				AnalysisTechnique = analysisParameters.AnalysisTechnique,

				CollectDiagnostics = analysisParameters.CollectDiagnostics,
				ConvergenceEpsilon = analysisParameters.ConvergenceEpsilon,
				IsRelativeEpsilon = analysisParameters.IsRelativeEpsilon,
				CollapseEndComponents = analysisParameters.CollapseEndComponents,
				ReduceToEssentialStates = analysisParameters.ReduceToEssentialStates,

				MakeTargetStatesTerminating = !analysisParameters.ExhaustiveStateSpace,

				FixDeadlocks = analysisParameters.FixDeadlocks,

				CompressStateChains = analysisParameters.CompressStateChains,

				ThreadCount = Environment.ProcessorCount,
				ReturnPartialResults = analysisParameters.ReturnPartialResults
			};

			// Splits the progress reporting into one child state per model, so operationStates[i]
			// belongs to models[i].
			var operationStates = operationState.Bind(models.Length);

			var dataSets = new List<AnalysisDataSet>();
			for (var i = 0; i < models.Length; i++)
			{
				// On cancellation, results already collected are dropped and null is returned.
				if (operationState.CancellationToken.IsCancellationRequested)
					return null;

				var dataSet = ModelCheck(models[i], compilationParams, parameters, operationStates[i], errors);
				// The first model that yields no result stops the loop, and only the results
				// gathered before it are merged.
				if (dataSet == null)
					break;
                dataSets.Add(dataSet);
			}

            return dataSets.Merge(models[0].OriginalDocument.Name);
		}

        private AnalysisDataSet ModelCheck(NSHAModel model, CompilationParameters compilationParams, object parametersObj, OperationState operationState, IErrorHandler errors)
		{
			// Progress weights for preprocessing, compilation and checking, in that order; the
			// checking stage takes most of the bar.
			var operationStates = operationState.Bind(0.5f, 1.25f, 98.25f);

			// Experiment tags become a comma-separated suffix for status text; the suffix is empty
			// when the model has no experiments.
			var experimentsString = model.Tags.OfType<IExperiment>().Select(experiment => experiment.ToString(CultureInfo.InvariantCulture)).Implode(",");
			var experimentsDisplay = string.IsNullOrEmpty(experimentsString) ? string.Empty : " for " + experimentsString;

			var location = new DocumentLocation(model.OriginalDocument);

			// PREPROCESSING

			operationStates[0].Status = "Preprocessing properties" + experimentsDisplay + "...";

			// refine the model type to get more precise results
			var modelType = model.AutomataNetwork.RefineModelTypeAndFeatures().ModelType;

			// Each distinct expression is given a dense index in first-seen order. An index is
			// both a bit position in the searcher's proposition mask and the position of the
			// expression in the array passed to compilation.
			var reachabilityPropertyInfos = new List<ReachabilityPropertyInfo>();
			var expressionsToIndexes = new Dictionary<Expression, int>();
			var atomicPropositionIndexes = new HashSet<int>();
			var warnings = new HashSet<Pair<string,Location>>();

			// Every property is screened in turn. Unsupported or unanswerable ones only produce a
			// diagnostic and are skipped, so one bad property does not stop the rest.
			foreach (Property property in model.Properties)
			{
		        // check if property is a state property or probabilistic bound property
		        var info = MDPPlanner.IsCompatible(property);
                // The warnings set keys on name and location, so a property seen more than once is
                // reported only once.
                if (info == null)
                {
                    var warning = Pair.Create(property.Name, property.Location);
                    if (warnings.Add(warning))
                        errors.Add(new Error(string.Empty, "Skipping unsupported property \"" + property.Name + "\".", Severity.Warning, property.Location, this.Id));
                    continue;
                }

				// Only CTMCs and MAs keep rate rewards; for any other model type a rate-reward
				// property is skipped.
				switch (modelType)
				{
					case ModelType.Ma:
					case ModelType.Ctmc:
						// Currently rates are only supported for CTMCs and MAs
						break;
					default:
						if (info.RewardIsRateReward)
						{
							errors.Add(new Error(string.Empty, "Rate rewards are only supported for CTMC and MA, skipping property \"" + property.Name + "\".", Severity.Warning, property.Location, this.Id));
							continue;
						}
						break;
				}

				// verify that it is a time bounded property only on timed models
				if (info.TimeBoundValueExpressionUpper != null)
				{
					// On untimed model types, a constant time bound that is not negative is
					// dropped, so the property is checked without it. Any other bound cannot be
					// resolved, so the property is skipped.
					switch (modelType)
					{
						case ModelType.Ma:
						case ModelType.Ctmc:
							break;
						default:
							if (info.TimeBoundValueExpressionUpper is NumericValue number && number.Value >= 0)
							{
								errors.Add(new Error(string.Empty, "Ignoring time bound in property \"" + property.Name + "\" because the model is untimed.", Severity.Information, property.Location, this.Id));
                                info.TimeBoundValueExpressionUpper = null;
							}
							else
							{
								errors.Add(new Error(string.Empty, "Skipping property \"" + property.Name + "\" because the model is untimed and the value of the time bound cannot be determined statically.", Severity.Warning, property.Location, this.Id));
								continue;
							}
							break;
					}
				}

				// A property info that is already present reuses the indexes assigned the first
				// time, so shared subexpressions take up only one slot.
				if (!reachabilityPropertyInfos.Contains(info))
				{
					// add the expression for the state property to the state search properties
					var numProps = (info.StateProperty == null || expressionsToIndexes.ContainsKey(info.StateProperty) ? 0 : 1) + (info.AvoidProperty == null || expressionsToIndexes.ContainsKey(info.AvoidProperty) ? 0 : 1);
					// At most 64 expressions fit in one ulong mask. Counting the slots this
					// property would add stops the table from overflowing. For example, with 63
					// entries and one new state property, 63 == 64 - 1, so the property is
					// skipped.
					if (expressionsToIndexes.Count >= 8 * sizeof(ulong) - numProps)
					{
						errors.Add(new Error(string.Empty, "Cannot check more than 63 different atomic propositions at once, skipping property \"" + property.Name + "\".", Severity.Warning, property.Location, this.Id));
						continue;
					}

					if (info.StateProperty != null)
					{
						if (!expressionsToIndexes.ContainsKey(info.StateProperty))
						{
							// note that these are not state properties on the original model, but rather state properties on the copy the searcher makes
							expressionsToIndexes.Add(info.StateProperty, expressionsToIndexes.Count);
						}

						// The index is written back into the info so that the searcher can find
						// this property's bit later.
						atomicPropositionIndexes.Add(info.StatePropertyIndex = expressionsToIndexes[info.StateProperty]);
					}

					if (info.AvoidProperty != null)
					{
						if (!expressionsToIndexes.ContainsKey(info.AvoidProperty))
						{
							// note that these are not state properties on the original model, but rather state properties on the copy the searcher makes
							expressionsToIndexes.Add(info.AvoidProperty, expressionsToIndexes.Count);
						}

						atomicPropositionIndexes.Add(info.AvoidPropertyIndex = expressionsToIndexes[info.AvoidProperty]);
					}

					reachabilityPropertyInfos.Add(info);
				}

				// Chains have no real choices, so the direction only has to be fixed: Min for
				// probabilities and Max for rewards.
				if (modelType == ModelType.Dtmc || modelType == ModelType.Ctmc)
				{
					info.MaxMin = info.RewardExpression == null ? NondeterminismResolution.Min : NondeterminismResolution.Max; // resolve non-determinism if at all
				}
			}

			// Reward expressions are indexed only after all propositions have been placed. This
			// keeps the proposition indexes in the low bits that the 63-limit check counts; reward
			// expressions are not part of that check.
			var branchRewardExpressions = new HashSet<int>();
			var rateRewardExpressions = new HashSet<int>();
			foreach (var info in reachabilityPropertyInfos)
			{
				if (info.RewardExpression != null)
				{
					if (!expressionsToIndexes.ContainsKey(info.RewardExpression))
					{
						// note that these are not state properties on the original model, but rather state properties on the copy the searcher makes
						expressionsToIndexes.Add(info.RewardExpression, expressionsToIndexes.Count);
					}

					(info.RewardIsRateReward ? rateRewardExpressions : branchRewardExpressions).Add(info.RewardExpressionIndex = expressionsToIndexes[info.RewardExpression]);
				}

				if (info.BranchRewardBoundRewardExpression != null)
				{
					if (!expressionsToIndexes.ContainsKey(info.BranchRewardBoundRewardExpression))
					{
						// note that these are not state properties on the original model, but rather state properties on the copy the searcher makes
						expressionsToIndexes.Add(info.BranchRewardBoundRewardExpression, expressionsToIndexes.Count);
					}

					branchRewardExpressions.Add(info.BranchRewardBoundRewardExpressionIndex = expressionsToIndexes[info.BranchRewardBoundRewardExpression]);
				}
			}

			// sort the search expressions by index
			var expressions = expressionsToIndexes.OrderBy(kvp => kvp.Value).Select(kvp => kvp.Key);

			var expressionsInfo = new MDPPlanner.ExpressionsInfo
			{
				AtomicPropositionExpressions = atomicPropositionIndexes.ToArray(),
				BranchRewardExpressions = branchRewardExpressions.ToArray(),
                RateRewardExpressions = rateRewardExpressions.ToArray(),
			};
			// The index arrays come from hash sets, so their order is undefined; sorting them
			// gives the searcher ascending indexes.
			Array.Sort(expressionsInfo.AtomicPropositionExpressions);
			Array.Sort(expressionsInfo.BranchRewardExpressions);
			Array.Sort(expressionsInfo.RateRewardExpressions);
			var parameters = expressionsInfo as object;

			operationStates[0].Progress = 1;
			operationStates[0].MarkCompleted();

			// This check comes after the progress stage is marked complete, so the status bar
			// still finishes when every property was skipped.
			if (reachabilityPropertyInfos.Count == 0)
			{
				errors.Add(new Error(string.Empty, "No properties to check.", Severity.Error, location, Id));
				return null;
			}

			// COMPILATION

            var compilationConfiguration = new ExplorationConfiguration(ExplorationSamplingType.None, ExplorationTimeType.None, compilationParams.DefaultIntegerType, !compilationParams.GenerateUnsafeCode, false);

			// bind other arguments, invoke generic method
	        var modelCheckingMethodWrapper = new NetworkGenericMethod(typeof(PlanningAnalysisEngine).GetMethod("ModelCheckGeneric", BindingFlags.NonPublic | BindingFlags.Static), null,
		        new object[] { parameters, experimentsString, reachabilityPropertyInfos.ToArray(), parametersObj, location, operationStates[2], errors.GetComponentErrorHandler(Id) });

	        // Compilation errors and cancellation both give null, which makes Analyze stop at this
	        // model.
	        try
	        {
		        // compile the network
		        var network = NetworkCompilerHelper.Compile(model.AutomataNetwork, compilationConfiguration, expressions.ToArray(), Array.Empty<Expression>(), null, null, operationStates[1], experimentsDisplay);

		        // instantiate the state as a run-time generic type parameter
		        modelCheckingMethodWrapper.InstantiateGenericParameters(network.StateType);

		        // instantiate the network and invoke model checking
		        return (AnalysisDataSet)modelCheckingMethodWrapper.Invoke(network.Instantiate(true));
	        }
	        catch (ErrorException e)
	        {
		        errors.Add(e.ToError(Id));
		        return null;
	        }
	        catch (OperationCanceledException)
	        {
		        return null;
	        }
        }

		/// <summary>
		/// Called through reflection with the compiled network's state type: runs FRET on each
		/// property; the planner evaluates the bounds itself.
		/// </summary>
		private static AnalysisDataSet ModelCheckGeneric<T>(Network<T> network, MDPPlanner.ExpressionsInfo expressionsInfo, string experiments,
			ReachabilityPropertyInfo[] properties, object parametersObj, Location location, OperationState operationState, ComponentErrorHandler ceh)
			where T : struct, IState<T>
		{
			var planner = new MDPPlanner<T>(network, expressionsInfo, properties, (MDPPlanner.Parameters)parametersObj, location);
			return planner.ModelCheckFRET(experiments, operationState, ceh);
		}
    }
}
