/*
 * Checks the properties one after another: predecessor exploration counts incoming branches, then
 * state elimination turns those counts into the initial state's optimal reachability probability,
 * and the outcome is wrapped in one data set per property inside a data set for the experiment. A
 * property that is cancelled or fails still yields a data set, with a Status and a Time entry. The
 * outer finally marks the whole operation completed even when an exception escapes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking.Symblicit
{
	public sealed partial class SymblicitAnalysisEngine
	{
		/// <summary>
		/// Checks each property on the compiled network: predecessor exploration counts the
		/// incoming branches of every state, then state elimination computes the minimum or
		/// maximum reachability probability of the initial state. Returns one data set per
		/// property, inside a data set for the experiment.
		/// </summary>
		private static AnalysisDataSet ModelCheckGeneric<T>(Network<T> network, SymblicitPropertyInfo[] properties, SymblicitModelChecker.Parameters parameters,
			string experimentString, ILocation location, OperationState operationState, ComponentErrorHandler ceh)
			where T : struct, IState<T>
		{
			try
			{
				var forEx = string.IsNullOrEmpty(experimentString) ? string.Empty : " for " + experimentString;
				// Math.Max gives Bind at least one part when there are no properties.
				var propertyStates = operationState.Bind(Math.Max(1, properties.Length));
				var dataSets = new List<AnalysisDataSet>();
				for (var i = 0; i < properties.Length; i++)
				{
					var prop = properties[i];
					var propertyState = propertyStates[i];
					// Once a property is cancelled, it and every later property get no data set at
					// all.
					if (propertyState.CancellationToken.IsCancellationRequested)
						break;
					var stopwatch = Stopwatch.StartNew();
					var results = new List<AnalysisResult>();
					AnalysisResult? main = null;
					AnalysisDataSet? details = null;
					try
					{
						// The bound is evaluated inside the try, so an ErrorException here is
						// reported as an Error status for this property.
						if (prop.ComparisonValueExpression != null)
							prop.ComparisonValue = (double)SymblicitModelChecker.EvaluateBound(prop.ComparisonValueExpression);
						// Two equally weighted progress phases: [0] for counting, [1] for
						// elimination.
						var phases = propertyState.Bind(1f, 1f);
						var predecessorDiagnostics = new PredecessorExploration.Diagnostics();
						// Elimination reads the target and avoid flags and the counts from this
						// space, so both configurations must use the same target and avoid
						// indices.
						var counts = PredecessorExploration.CountPredecessors(network, new PredecessorExploration.Configuration
						{
							CollectDiagnostics = parameters.CollectDiagnostics,
							FixDeadlocks = parameters.FixDeadlocks,
							TargetExpressionIndex = prop.StatePropertyIndex,
							AvoidExpressionIndex = prop.AvoidPropertyIndex
						}, parameters.UseDtmcSemantics, predecessorDiagnostics, forEx, phases[0], location);
						phases[0].MarkCompleted();

						var eliminationDiagnostics = new StateElimination.Diagnostics();
						var probability = StateElimination.ComputeReachabilityProbability(network, counts, new StateElimination.Configuration
						{
							CollectDiagnostics = parameters.CollectDiagnostics,
							UseDtmcSemantics = parameters.UseDtmcSemantics,
							ComputeMax = prop.MaxMin == NondeterminismResolution.Maximum,
							TargetExpressionIndex = prop.StatePropertyIndex,
							AvoidExpressionIndex = prop.AvoidPropertyIndex
						}, eliminationDiagnostics, forEx, phases[1], ceh.GetLocationErrorHandler(location), out var peakStateCount);
						phases[1].MarkCompleted();

						// With a bound, the main result is the Boolean comparison and the
						// probability becomes a secondary result; without one, the probability
						// itself is the main result.
						if (prop.ComparisonValueExpression != null)
						{
							main = new AnalysisResult("Result", Compare(probability, prop.ComparisonOperator, prop.ComparisonValue));
							results.Add(new AnalysisResult("Probability", probability));
						}
						else
						{
							main = new AnalysisResult("Probability", probability);
						}

						// Details exist only when both phases finish; on cancellation or error,
						// subSets stays null.
						details = new AnalysisDataSet("Details", null, new[]
						{
							new AnalysisDataSet("Predecessor exploration", new[]
							{
								new AnalysisResult("States", predecessorDiagnostics.StateCount),
								new AnalysisResult("Time", predecessorDiagnostics.Time.TotalSeconds, "s")
							}),
							new AnalysisDataSet("State elimination", new[]
							{
								new AnalysisResult("Peak states", peakStateCount),
								new AnalysisResult("Time", eliminationDiagnostics.Time.TotalSeconds, "s")
							})
						});
					}
					catch (OperationCanceledException)
					{
						results.Add(new AnalysisResult("Status", "Cancelled"));
					}
					catch (ErrorException ex)
					{
						ceh(ex.Identifier, ex.Message, Severity.Error, ex.Location);
						results.Add(new AnalysisResult("Status", "Error"));
					}
					finally
					{
						// Marks this property's progress complete on success, cancellation or
						// error alike.
						propertyState.MarkCompleted();
					}
					stopwatch.Stop();
					results.Add(new AnalysisResult("Time", stopwatch.Elapsed.TotalSeconds, "s"));
					var subSets = details != null ? new[] { details } : null;
					// main stays null when an exception was caught, so that data set has no main
					// result.
					dataSets.Add(main != null
						? new AnalysisDataSet(prop.Property!.Name, main, results, subSets)
						: new AnalysisDataSet(prop.Property!.Name, results, subSets));
				}
				return new AnalysisDataSet(string.IsNullOrEmpty(experimentString) ? string.Empty : "Experiment " + experimentString, null, dataSets);
			}
			finally
			{
				operationState.MarkCompleted();
			}
		}

		private static bool Compare(double value, ComparisonOperator op, double comparisonValue)
		{
			// A NaN probability, which elimination returns when the solver fails, makes every
			// listed comparison false: NaN <= 0.5 is false.
			switch (op)
			{
				case ComparisonOperator.LessThan: return value < comparisonValue;
				case ComparisonOperator.LessThanOrEqual: return value <= comparisonValue;
				case ComparisonOperator.GreaterThan: return value > comparisonValue;
				case ComparisonOperator.GreaterThanOrEqual: return value >= comparisonValue;
				case ComparisonOperator.Equal: return value == comparisonValue;
				// Any operator other than the five above is treated as not-equal, which is true
				// for NaN.
				default: return value != comparisonValue;
			}
		}
	}
}
