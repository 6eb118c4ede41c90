/*
 * Runs FRET-based model checking over a list of reachability properties and packages the outcome
 * as nested analysis data sets. The constructor only checks and stores its inputs. ModelCheckFRET
 * first turns each property's bound expressions into numbers, then checks the properties one at a
 * time through CheckPropertyFRET and times each one. Each finished property becomes either a raw
 * probability or value entry or, when it has a comparison threshold, a boolean result. Progress
 * goes to an operation state: slot 0 covers preparation and slot 1 holds one child per property.
 */
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System;
using System.Diagnostics;

namespace Pelrifen.Planning
{
	internal sealed class MDPPlanner<T> where T : struct, IState<T>
	{
		/// <summary>
		/// Holds one property's outcome: a number that is NaN when unknown, plus an optional
		/// boolean verdict that callers may fill in later through the Result setter.
		/// </summary>
		public sealed class PropertyResult
		{
			/// <summary>
			/// A shared instance with no value and no verdict, so HasValue is false and Result is
			/// null.
			/// </summary>
			public static readonly PropertyResult None = new PropertyResult();

			private readonly double value;
			private bool? result;

			private PropertyResult()
			{
				this.value = double.NaN;
			}

			/// <summary>
			/// A verdict-only result; the value stays NaN, so HasValue reports false.
			/// </summary>
			public PropertyResult(bool result)
			{
				this.value = double.NaN;
				this.result = result;
			}

			public PropertyResult(double value)
			{
				this.value = value;
			}

			public bool HasValue
			{
				// NaN stands for "no value", so a NaN coming from the checker also reads as
				// absent.
				get { return !double.IsNaN(this.value); }
			}

			public double Value
			{
				get { return this.value; }
			}

			public bool? Result
			{
				get { return this.result; }
				set { this.result = value; }
			}
		}

		public MDPPlanner(Network<T> network, MDPPlanner.ExpressionsInfo expInfo, ReachabilityPropertyInfo[] properties, MDPPlanner.Parameters parameters, ILocation documentLocation)
		{
			if (network == null)
				throw new ArgumentNullException("network");
			if (expInfo == null)
				throw new ArgumentNullException("expInfo");
			if (properties == null)
				throw new ArgumentNullException("properties");
			if (properties.Length == 0)
				throw new ArgumentException();
			if (parameters == null)
				throw new ArgumentNullException("parameters");
			if (documentLocation == null)
				throw new ArgumentNullException("documentLocation");

			this.network = network;
			this.expInfo = expInfo;
			this.properties = properties;
			this.parameters = parameters;
			this.documentLocation = documentLocation;
		}

		/// <summary>
		/// Returns null when a bound expression fails to evaluate, after reporting it through ceh.
		/// Otherwise it returns an experiment-level data set whose children are the properties that
		/// finished before the first failure or cancellation.
		/// </summary>
		public AnalysisDataSet ModelCheckFRET(string experimentString, OperationState operationState, ComponentErrorHandler ceh)
		{
			// sep is appended to every status text; for example, experiment "N=3" gives " for
			// N=3".
			string sep = string.Empty;
			if (!string.IsNullOrEmpty(experimentString))
				sep = " for " + experimentString;

			var topLevel = operationState.Bind(1.0f, this.properties.Length);

			topLevel[0].Status = "Preparing model checking" + sep + "...";
			topLevel[0].MarkCompleted();

			try
			{
				// convert time and step bound expressions to double values

				for (int i = 0; i < this.properties.Length; i++)
				{
					var prop = this.properties[i];
					try
					{
						// An absent bound becomes NaN, which CheckPropertyFRET and the result
						// stage read as "unbounded" or "no comparison". The properties are changed
						// in place, so those later reads depend on this pass having run.
						prop.ComparisonValue = prop.ComparisonValueExpression == null ? double.NaN : (double)MDPPlanner.EvaluateBound(prop.ComparisonValueExpression, false);
						prop.TimeBoundValueUpper = prop.TimeBoundValueExpressionUpper == null ? double.NaN : (double)MDPPlanner.EvaluateBound(prop.TimeBoundValueExpressionUpper, false);
						prop.TimeBoundValueLower = prop.TimeBoundValueExpressionLower == null ? double.NaN : (double)MDPPlanner.EvaluateBound(prop.TimeBoundValueExpressionLower, false);
						prop.StepBoundValueUpper = prop.StepBoundValueExpressionUpper == null ? double.NaN : (double)MDPPlanner.EvaluateBound(prop.StepBoundValueExpressionUpper, false);
						prop.StepBoundValueLower = prop.StepBoundValueExpressionLower == null ? double.NaN : (double)MDPPlanner.EvaluateBound(prop.StepBoundValueExpressionLower, false);
						prop.BranchRewardBoundValueLower = prop.BranchRewardBoundValueExpressionLower == null ? double.NaN : (double)MDPPlanner.EvaluateBound(prop.BranchRewardBoundValueExpressionLower, false);
						prop.BranchRewardBoundValueUpper = prop.BranchRewardBoundValueExpressionUpper == null ? double.NaN : (double)MDPPlanner.EvaluateBound(prop.BranchRewardBoundValueExpressionUpper, false);
						// The instant branch-reward bound is cast to int and uses -1, not NaN, to
						// mean absent; CheckPropertyFRET tests for -1.
						prop.BranchRewardInstantBoundValue = prop.BranchRewardInstantBoundValueExpression == null ? -1 : (int)MDPPlanner.EvaluateBound(prop.BranchRewardInstantBoundValueExpression, true);
					}
					catch (ErrorException ex)
					{
						// The first failing expression stops the whole run before any property is
						// checked; the outer finally still marks the operation completed.
						ceh(ex.Identifier, ex.Message, Severity.Error, ex.Location);
						return null;
					}
				}

				// start checking:
				var stopwatch = new Stopwatch();

				var properties = topLevel[1].Bind(this.properties.Length);
				var propertyResults = new PropertyResult[this.properties.Length];
				var propertyDataSets = new AnalysisDataSet[this.properties.Length];
				for (int i = 0; i < this.properties.Length; i++)
				{
					// The data sets are created up front so the finally block below can attach the
					// elapsed time even to a property that throws.
					propertyDataSets[i] = new AnalysisDataSet(this.properties[i].Property.Name, null, null);
				}

				// The loop breaks at the first property that does not finish, so the completed
				// properties are always indices 0 to propertiesCompleted-1, which the result stage
				// depends on.
				int propertiesCompleted = 0;
				for (int i = 0; i < this.properties.Length; i++)
				{
					stopwatch.Restart();
					var prop = this.properties[i];
					var propertyDataSet = propertyDataSets[i];
					try
					{
						string operation = "Checking property \"" + prop.Property.Name + "\"" + sep;

						properties[i].Status = operation + "...";

						// Stays false on out-of-memory or cancellation, which stops every
						// remaining property.
						bool continueChecking = false;
						try
						{
							var result = CheckPropertyFRET(prop, prop.StatePropertyIndex, prop.AvoidPropertyIndex, properties[i], ceh);

							if (result != null)
								propertyResults[i] = result;

							continueChecking = true;
							propertiesCompleted++;
						}
						catch (OutOfMemoryException)
						{
							// Out of memory is reported once against the document location;
							// cancellation is swallowed without a message.
							ceh(string.Empty, "Out of memory.", Severity.Error, this.documentLocation);
						}
						catch (OperationCanceledException) { }

						if (!continueChecking)
							break;
					}
					finally
					{
						stopwatch.Stop();
						// Time is recorded in the finally so that a failed or cancelled property
						// still gets an entry, although only completed properties are returned.
						propertyDataSet.AddResult(new AnalysisResult("Time", stopwatch.Elapsed.TotalSeconds, "s"));
						properties[i].MarkCompleted();
					}
				}


				// add results
				var newPropertyDataSets = new AnalysisDataSet[propertiesCompleted];
				for (int i = 0; i < propertiesCompleted; i++)
				{
					var propertyDataSet = propertyDataSets[i];

					AnalysisResult result;
					// Reward properties are labelled "Value", the others "Probability".
					bool rewards = this.properties[i].RewardExpressionIndex != -1;
					var propResult = propertyResults[i];

					double resultValue = propertyResults[i].Value;
					double thresholdValue = this.properties[i].ComparisonValue;
					// A NaN threshold means the property has no comparison operator, so the number
					// itself is the result.
					if (double.IsNaN(thresholdValue))
					{
						// no operator, store probability directly:
						result = new AnalysisResult(rewards ? "Value" : "Probability", resultValue);

						// check if cancelled:
						if (properties[i].CancellationToken.IsCancellationRequested)
						{
							// A value can exist while the token is set, so it is marked as
							// partial.
							propertyDataSet.AddResult(new AnalysisResult("Status", "Cancelled, Partial result given"));
						}
					}
					else
					{
						// store result:
						if (propertyResults[i].Result == null)
						{
							// Only computed when no verdict was supplied. Equal allows a tolerance
							// of ConvergenceEpsilon; for example, threshold 0.5 with epsilon 1e-6
							// accepts 0.4999995. NotEqual uses exact inequality. A NaN value makes
							// every test false except NotEqual.
							var cop = this.properties[i].ComparisonOperator;
							propResult.Result = (cop == ComparisonOperator.Equal && resultValue >= thresholdValue - this.parameters.ConvergenceEpsilon && resultValue <= thresholdValue + this.parameters.ConvergenceEpsilon) ||
							(cop == ComparisonOperator.Greater && resultValue > thresholdValue) ||
							(cop == ComparisonOperator.GreaterOrEqual && resultValue >= thresholdValue) ||
							(cop == ComparisonOperator.Less && resultValue < thresholdValue) ||
							(cop == ComparisonOperator.LessOrEqual && resultValue <= thresholdValue) ||
							(cop == ComparisonOperator.NotEqual && resultValue != thresholdValue);
						}
						// The branch above fills any null verdict, so Result always has a value
						// here.
						result = new AnalysisResult("Result", propResult.Result.Value);

						// store probability (only if known):
						if (propResult.HasValue)
							propertyDataSet.AddResult(new AnalysisResult((this.properties[i].MaxMin == NondeterminismResolution.Maximise ? "Max" : "Min") + ". probability", resultValue));

						// check if cancelled:
						if (properties[i].CancellationToken.IsCancellationRequested)
						{
							propertyDataSet.AddResult(new AnalysisResult("Status", "Cancelled, Partial result given"));
						}
					}
					// The result becomes the data set's main entry, next to Time and any
					// probability or status entries.
					newPropertyDataSets[i] = propertyDataSet.MakePropertyDataSet(result);
				}
				// Progress is set to full only when every property completed.
				if (propertiesCompleted == this.properties.Length)
					topLevel[1].Progress = 1;

				topLevel[1].MarkCompleted();

				return new AnalysisDataSet(string.IsNullOrEmpty(experimentString) ? string.Empty : "Experiment " + experimentString, null, newPropertyDataSets);
			}
			finally
			{
				// Runs on every exit, including the early null return.
				operationState.MarkCompleted();
			}
		}

#pragma warning disable CA1822
		/// <summary>
		/// Turns the NaN and -1 markers into bounded/unbounded flags and passes them, together with
		/// the raw bounds, to FRET&lt;T&gt;.FretMain, then wraps the returned number. Only
		/// FretLrtdp is handled; any other technique throws. Progress goes to full only if not
		/// cancelled, and the slot is marked completed on every exit.
		/// </summary>
		private PropertyResult CheckPropertyFRET(ReachabilityPropertyInfo prop, int reachExpIndex, int avoidExpIndex, OperationState operationState, ComponentErrorHandler ceh)
		{
			bool expRewards = prop.RewardExpressionIndex != -1;
			int branchRewardExpIndex = prop.BranchRewardBoundRewardExpressionIndex;
			// Only the upper time bound decides timeBounded; a lower bound alone sets
			// lowerBoundedTime but not timeBounded.
			bool timeBounded = !double.IsNaN(prop.TimeBoundValueUpper);
			bool lowerBoundedTime = !double.IsNaN(prop.TimeBoundValueLower);
			bool stepBounded = !double.IsNaN(prop.StepBoundValueUpper);
			bool lowerBoundedSteps = !double.IsNaN(prop.StepBoundValueLower);
			// The presence of an upper branch-reward bound is what sets boundedExactBranchReward.
			bool boundedExactBranchReward = !double.IsNaN(prop.BranchRewardBoundValueUpper);
			bool lowerBoundedBranchReward = !double.IsNaN(prop.BranchRewardBoundValueLower);
			bool boundedInstantBranchReward = prop.BranchRewardInstantBoundValue != -1;

			try
			{
				double value = 0;

				if (this.parameters.AnalysisTechnique == MDPAnalysisTechnique.FretLrtdp)
				{
					value = FRET<T>.FretMain(this.network, prop.Property.Name, operationState, reachExpIndex, avoidExpIndex, prop.RewardExpressionIndex, this.parameters.ConvergenceEpsilon, prop.MaxMin == NondeterminismResolution.Maximise, expRewards, stepBounded, lowerBoundedSteps, prop.StepBoundOperatorLowerInclusive, prop.StepBoundOperatorUpperInclusive, prop.StepBoundValueLower, prop.StepBoundValueUpper, timeBounded, lowerBoundedTime, prop.TimeBoundOperatorLowerInclusive, prop.TimeBoundOperatorUpperInclusive, prop.TimeBoundValueLower, prop.TimeBoundValueUpper, boundedExactBranchReward, prop.BranchRewardBoundUpperInclusive, prop.BranchRewardBoundValueUpper, lowerBoundedBranchReward, prop.BranchRewardBoundLowerInclusive, prop.BranchRewardBoundValueLower, prop.BranchRewardBoundRewardExpressionIndex, boundedInstantBranchReward, prop.BranchRewardInstantBoundValue, 4); // rewardMax: the reward searches restart from this ceiling anyway
				}
				else
				{
					throw new NotImplementedException();
				}

				if (!operationState.CancellationToken.IsCancellationRequested)
					operationState.Progress = 1;

				return new PropertyResult(value);
			}

			finally
			{
				operationState.MarkCompleted();
			}
		}

		private readonly Network<T> network;
		private readonly MDPPlanner.ExpressionsInfo expInfo;
		private readonly ReachabilityPropertyInfo[] properties;
		private readonly MDPPlanner.Parameters parameters;
		private readonly ILocation documentLocation;
	}

}
