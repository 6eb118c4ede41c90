using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Google.OrTools.LinearSolver;
using Pelrifen.Automaton;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using static System.FormattableString;

namespace Pelrifen.ModelChecking.Symblicit
{
	/// <summary>
	/// Analysis engine to perform symblicit probabilistic model checking.
	/// </summary>
	public sealed partial class SymblicitAnalysisEngine : AnalysisEngine<SymblicitAnalysisParameters>
	{
		/// <inheritdoc/>
		protected override AnalysisDataSet? Analyze(SymblicitAnalysisParameters analysisParameters,
			NSHAModel[] models, int index, bool isLast, bool useDtmcSemantics,
			bool isContinuousTimeMarkovModel, OperationState operationState, IErrorHandler errors)
		{
			// Set up compilation parameters
			var compilationParams = new CompilationParameters {
				GenerateUnsafeCode = analysisParameters.GenerateUnsafeCode,
				DefaultIntegerType = analysisParameters.DefaultIntegerType == IntegerType.Int ? typeof(int) : typeof(short),
			};

			// Set up analysis parameters
			var parameters = new SymblicitModelChecker.Parameters {
				CollectDiagnostics = analysisParameters.CollectDiagnostics,
				FixDeadlocks = analysisParameters.FixDeadlocks,
				UseDtmcSemantics = useDtmcSemantics,
				ReturnPartialResults = analysisParameters.ReturnPartialResults,
			};

			// One progress sub-state per model, so each model reports its own share of the overall
			// progress.
			var models_opstate = operationState.Bind(models.Length);
			var dataSets = new List<AnalysisDataSet>();
			for (var m = 0; m < models.Length; m++)
			{
				// Cancellation discards the data sets of models already checked, not just the
				// current one.
				if (operationState.CancellationToken.IsCancellationRequested)
				{
					return null;
				}

				var dataSet = ModelCheck(models[m], compilationParams, parameters, models_opstate[m], errors);
				// A null result (no properties, an error or cancellation) stops the loop, but the
				// models checked so far are still merged below.
				if (dataSet == null)
				{
					break;
				}

				// Merge data
				dataSets.Add(dataSet);
			}
			// The merged set is named after the first model's document, so models must not be
			// empty.
			return dataSets.Merge(models[0].OriginalDocument.Name);
		}

		private AnalysisDataSet? ModelCheck(NSHAModel model, CompilationParameters compilationParams, SymblicitModelChecker.Parameters parameters,
			OperationState operationState, IErrorHandler errors)
		{
			// Weights of the three phases: index 0 is property preprocessing, 1 is compilation, 2
			// is the checking itself, which takes nearly all of the time.
			var process_opstate = operationState.Bind(0.1f, 0.4f, 99.5f);
			// The invariant culture keeps the experiment text independent of the user's locale;
			// without experiments the string is empty and forEx adds nothing.
			string experimentString = model.Tags.OfType<IExperiment>().Select(experiment => experiment.ToString(System.Globalization.CultureInfo.InvariantCulture)).Implode(",");
			string forEx = string.IsNullOrEmpty(experimentString) ? string.Empty : " for " + experimentString;

			var location = new DocumentLocation(model.OriginalDocument);

			// Check model type
			process_opstate[0].Status = "Preprocessing properties" + forEx + "...";

			// The model type is needed before the property loop, because rate rewards and the
			// min/max choice below depend on it.
			var modelType = model.AutomataNetwork.RefineModelTypeAndFeatures().ModelType;

			// Prepare properties
			var propertyInfos = new List<SymblicitPropertyInfo>();
			// Gives each distinct expression a dense index in insertion order. State, avoid and
			// reward expressions share it, so an expression used twice is compiled once.
			var expressionIndices = new Dictionary<Expression, int>();
			var stateExpressions = new HashSet<int>();
			// Keyed by name and location, so a property seen twice triggers only one warning.
			var unsupportedProperties = new HashSet<Pair<string, ILocation>>();
			foreach (var property in model.Properties)
			{
				var prop = (Property)property;
				var propInfo = SymblicitModelChecker.IsCompatible(prop);

				// Check whether property type is supported
				if (propInfo == null)
				{
					var namedLoc = Pair.Create(prop.Name, prop.Location);
					if (unsupportedProperties.Add(namedLoc))
					{
						errors.Add(new Error(string.Empty, "Skipping unsupported property \"" + prop.Name + "\".", Severity.Warning, prop.Location, Id));
					}
					continue;
				}

				// Check model type
				switch (modelType)
				{
					// Only models with rates can carry rate rewards.
					case ModelType.CTMC:
					case ModelType.MA:
						break;
					default:
						// Check whether rate reward is possible
						if (propInfo.RewardIsRateReward)
						{
							errors.Add(new Error(string.Empty, "Rate rewards are only supported for CTMC and MA, skipping property \"" + prop.Name + "\".", Severity.Warning, prop.Location, Id));
							continue;
						}
						break;
				}

				// Add properties
				if (!propertyInfos.Contains(propInfo))
				{
					if (propInfo.StateProperty != null)
					{
						if (!expressionIndices.ContainsKey(propInfo.StateProperty))
						{
							expressionIndices.Add(propInfo.StateProperty, expressionIndices.Count);
						}
						stateExpressions.Add(propInfo.StatePropertyIndex = expressionIndices[propInfo.StateProperty]);
					}

					if (propInfo.AvoidProperty != null)
					{
						if (!expressionIndices.ContainsKey(propInfo.AvoidProperty))
						{
							expressionIndices.Add(propInfo.AvoidProperty, expressionIndices.Count);
						}
						stateExpressions.Add(propInfo.AvoidPropertyIndex = expressionIndices[propInfo.AvoidProperty]);
					}

					// Add property info
					propertyInfos.Add(propInfo);
				}

				// Adjust nondeterminism resolution according to PRISM semantics
				if (modelType == ModelType.DTMC || modelType == ModelType.CTMC)
				{
					// Chains have no nondeterminism, so the choice is fixed: Min for
					// probabilities, Max when a reward is present.
					propInfo.MaxMin = propInfo.RewardExpression == null ? NondeterminismResolution.Minimum : NondeterminismResolution.Maximum;
				}
			}

			// Add reward expressions
			var branchRewardExprs = new HashSet<int>();
			var rateRewardExprs = new HashSet<int>();
			// Reward indices are assigned after all state and avoid expressions, so they always
			// follow them in the expression order.
			foreach (var propInfo in propertyInfos)
			{
				if (propInfo.RewardExpression != null)
				{
					if (!expressionIndices.ContainsKey(propInfo.RewardExpression))
					{
						expressionIndices.Add(propInfo.RewardExpression, expressionIndices.Count);
					}
					(propInfo.RewardIsRateReward ? rateRewardExprs : branchRewardExprs).Add(propInfo.RewardExpressionIndex = expressionIndices[propInfo.RewardExpression]);
				}
			}

			// Reorder expressions
			var expressions = expressionIndices.OrderBy(kvp => kvp.Value).Select(kvp => kvp.Key);
			// Completes the preprocessing phase before the model is compiled.
			process_opstate[0].Progress = 1;
			process_opstate[0].MarkCompleted();

			// Check whether we have properties to check
			if (propertyInfos.Count == 0)
			{
				// Only an information message; the caller treats the null result as the end of its
				// model loop.
				errors.Add(new Error(string.Empty, "No properties to check.", Severity.Information, location, Id));
				return null;
			}

			// Set up exploration and additional expressions
			var explorationConfiguration = new ExplorationConfiguration(ExplorationSamplingType.None, ExplorationTimeType.Stochastic, compilationParams.DefaultIntegerType, !compilationParams.GenerateUnsafeCode, false);

			// Perform exploration
			var networkMethod = new NetworkGenericMethod(typeof(SymblicitAnalysisEngine).GetMethod("ModelCheckGeneric", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!, null, new object?[] { propertyInfos.ToArray(), parameters, experimentString, location, process_opstate[2], errors.GetComponentErrorHandler(Id) });
			try
			{
				// The expression array is in index order, so each StatePropertyIndex,
				// AvoidPropertyIndex and RewardExpressionIndex addresses its compiled expression
				// by position. The lazy query is evaluated here, after all indices are assigned.
				var networkData = NetworkCompilerHelper.Compile(model.AutomataNetwork, explorationConfiguration, expressions.ToArray(), Array.Empty<Expression>(), null, Array.Empty<StateProjection>(), process_opstate[1], forEx);
				// The state type exists only after compilation. ModelCheckGeneric is found by name
				// through reflection, so renaming it breaks this call.
				networkMethod.InstantiateGenericParameters(networkData.StateType);
				return (AnalysisDataSet?)networkMethod.Invoke(networkData.Instantiate(true));
			}
			catch (ErrorException ex)
			{
				// Compilation or checking errors become a reported error and a null result instead
				// of propagating.
				errors.Add(ex.ToError(Id));
				return null;
			}
			catch (OperationCanceledException)
			{
				// Cancellation ends quietly with no message.
				return null;
			}
		}

		/// <inheritdoc/>
		public override Guid Id => ModelCheckingComponents.SymblicitAnalysisEngine;

		/// <inheritdoc/>
		public override string Name => base.Name + "/symblicit";

		/// <inheritdoc/>
		public override string Description => "Symblicit probabilistic model checking using state elimination";
	}

	/// <summary>
	/// Provides methods for performing probabilistic model checking using the symblicit algorithm.
	/// </summary>
	public static class SymblicitModelChecker
	{
		#region Checker types

		internal sealed class Parameters
		{
			public bool CollectDiagnostics;
			public bool FixDeadlocks;
			public bool UseDtmcSemantics;
			/// <summary>
			/// Partial results are returned unless a caller turns this off.
			/// </summary>
			public bool ReturnPartialResults = true;
		}

		#endregion

		/// <summary>
		/// Returns null for anything unsupported. Only a filter over the initial states is
		/// accepted, holding a min or max probability of an unbounded until or eventually,
		/// optionally compared with a constant.
		/// </summary>
		internal static SymblicitPropertyInfo? IsCompatible(Property property)
		{
			// ComparisonValue stays NaN unless a value is set later; a property without a
			// comparison keeps it.
			var pi = new SymblicitPropertyInfo { Property = property, ComparisonValue = double.NaN };

			// Property filter with initial state precondition
			if (!(property.Expression is PropertyFilter preFilter) || !(preFilter.States is InitialStatePredicate))
			{
				return null;
			}
			var valueExpr = preFilter.Values;

			// Property comparison?
			if (valueExpr is Comparison comparison)
			{
				// Check that right-hand operand is a constant
				if (!comparison.Right.IsConstant)
				{
					// If it's not, flip the right and left operand -- needed for upper bounds
					if (comparison.Left.IsConstant)
					{
						// Flip operands for upper bounds
						comparison = comparison.Flip();
					}
					else
					{
						// Cannot compare two non-constant expressions
						return null;
					}
				}

				// Fix comparison value and operator
				pi.ComparisonValueExpression = comparison.Right;
				// After the optional flip the constant is always on the right, so Left holds the
				// probability operator.
				pi.ComparisonOperator = comparison.Operator;

				valueExpr = comparison.Left;
			}

			// Probability value
			if (valueExpr is ProbabilityValue probValue)
			{
				pi.PropertyType = PropertyType.ProbabilisticReachability;
				// Any probability operator other than a maximum resolves to Min.
				pi.MaxMin = probValue is MaximumProbabilityValue ? NondeterminismResolution.Maximum : NondeterminismResolution.Minimum;

				// Check path formula type
				Eventually? evtl;
				// a U b is checked as eventually b, with the states violating a avoided.
				if (probValue.Expression is Until until)
				{
					// Construct eventually path formula from until
					evtl = new Eventually(until.Right, until.StepBounds, until.TimeBounds, until.RewardBounds, until.Location);

					// Check whether the left expression contains property operators
					if (until.Left.ContainsPropertyOperator())
					{
						return null;
					}

					// Avoid the states violating the left expression unless it is true
					if (!BooleanValue.True.Equals(until.Left))
					{
						// A literal true left side avoids nothing, so no avoid expression is
						// added.
						pi.AvoidProperty = new BooleanNot(until.Left);
					}
				}
				else
				{
					// This looks like a reachability property already
					evtl = probValue.Expression as Eventually;
				}

				// Only unbounded reachability is accepted: each step or time bound must be the
				// whole real line or a constant zero to infinity, and there must be no reward
				// bounds. Other path formulas leave evtl null.
				if (evtl == null || (!evtl.StepBounds.IsRealLine && !evtl.StepBounds.IsConstantZeroToInfinity)
					|| (!evtl.TimeBounds.IsRealLine && !evtl.TimeBounds.IsConstantZeroToInfinity)
					|| evtl.RewardBounds.Length != 0)
				{
					return null;
				}

				// Check whether property contains nesting of probability operators
				if (evtl.Expression.ContainsPropertyOperator())
				{
					return null;
				}

				pi.StateProperty = evtl.Expression;
				return pi;
			}

			// Unsupported type
			return null;
		}

		/// <summary>
		/// Evaluates a constant expression depending on the model inputs.
		/// </summary>
		/// <param name="expression">Expression to evaluate</param>
		/// <param name="requireIntegerValue">Whether the result must be an integer</param>
		/// <returns>Value of the expression</returns>
		public static Rational EvaluateBound(Expression expression, bool requireIntegerValue = false)
		{
			// Substitute parameters
			if (expression.Replace(exp => exp is ConstantReference cr ? cr.Constant.Value ??
				throw new ErrorException(string.Empty, Invariant($"No value specified for model parameter '{cr.Constant.Name}'."), cr.Constant.Location) : exp).Optimize() is NumericValue nval)
			{
				// Ensure the value is an integer if required
				if (requireIntegerValue)
				{
					// Checked after parameter substitution and optimization, so a bound like N/2
					// is accepted only if the value of N makes it whole.
					if (!nval.Value.IsInteger)
					{
						throw new ErrorException(string.Empty, "Bound must be an integer expression.", expression.Location);
					}
				}

				return nval.Value;
			}
			else
			{
				// Reached when the expression does not reduce to a number, for instance when it
				// still refers to model state.
				throw new ErrorException(string.Empty, "Cannot evaluate bound expression.", expression.Location);
			}
		}

		/// <summary>
		/// Expression information.
		/// </summary>
		public sealed class ExpressionsInfo
		{
			/// <summary>
			/// Gets the indices of the atomic propositions expressions that are required.
			/// </summary>
			public int[]? AtomicPropositionExpressions;

			/// <summary>
			/// Gets the indices of the branch reward expressions that are required.
			/// </summary>
			public int[]? BranchRewardExpressions;

			/// <summary>
			/// Gets the indices of the rate reward expressions that are required.
			/// </summary>
			public int[]? RateRewardExpressions;
		}
	}
}
