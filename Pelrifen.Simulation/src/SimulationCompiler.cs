/*
 * Turns a model configuration and its property configurations into compiled counterparts for
 * simulation, or returns null after reporting problems through the error handler. It works in
 * stages: check cancellation, derive upper bounds for PTA clocks, build any state projections that
 * rare-event simulation or restricted schedulers need, and collect every property's expressions
 * and time bounds into shared index tables. Then it picks sampling and time types by model type
 * and hands everything to the network compiler. Progress is split into a short preparation phase
 * and the main compilation phase, and the operation state is completed on every exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Pelrifen.Automaton;
using Pelrifen.Exploration;
using Pelrifen.Exploration.Formulas;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.Simulation
{
    static class SimulationCompiler
    {
        /// <summary>
        /// Returns null on cancellation, on any error reported through ceh, or when the network
        /// compiler yields nothing. An unsupported model type throws NotImplementedException, which
        /// is not caught here.
        /// </summary>
        public static (CompiledModelConfiguration modelConfig, CompiledPropertyConfiguration[] propertyConfigs)? Compile(ModelConfiguration modelConfig, PropertyConfiguration[] propertyConfigs, bool generateUnsafeCode, bool generateHashImplementationStrings, OperationState operationState, string extraStatusString, ComponentErrorHandler ceh)
        {
            try
            {
                var ct = operationState.CancellationToken;
                if (ct.IsCancellationRequested)
                {
                    return null;
                }

                // The two child states are used in turn: index 0 tracks this preparation and index
                // 1 is handed to the network compiler.
                var childStates = operationState.Bind(1f, 99f);

                childStates[0].Status = "Preparing simulator" + extraStatusString + "...";


                // Find maximum assigned values for the variables used in this network

                var maximumClockValues = new Dictionary<VariableSymbol, Expression>();

                // Only the PTA model types need clock bounds; for all others maximumClockValues
                // stays empty when passed on.
                if (modelConfig.ModelType == ModelType.RegionPTA || modelConfig.ModelType == ModelType.RepresentativePTA || modelConfig.ModelType == ModelType.ZonePTA)
                {
                    // Gathers global clocks plus every automaton's local clocks, since any of them
                    // may lack a bound.
                    var clocks = modelConfig.Model.GlobalVariables.Where(gvar => ClockType.Instance.Equals(gvar.Type)).Concat(modelConfig.Model.AutomataComposition.Automata.SelectMany(ar => ar.Automaton.Variables.Where(lvar => ClockType.Instance.Equals(lvar.Type)))).ToList();
                    if (clocks.Count > 0)
                    {
                        var maximumAssignedValues = AssignedValueBounds.GetMaximumAssignedValues(modelConfig.Model, true);
                        // The computed map replaces the empty one. A clock mapped to null has no
                        // fixed bound, so the loop below drops it and the Except check then
                        // catches it along with clocks missing from the map.
                        maximumClockValues = modelConfig.Model.AllExpressions.GetMaximumClockValues(maximumAssignedValues);

                        foreach (var clock in clocks)
                        {
                            if (maximumClockValues.TryGetValue(clock, out var ubExpr))
                            {
                                if (ubExpr == null)
                                {
                                    // oops, that clock doesn't have a fixed upper bound
                                    maximumClockValues.Remove(clock);
                                }
                            }
                        }

                        // Check whether we still have clocks with unknown upper bounds
                        var unknownLocation = clocks.Except(maximumClockValues.Keys).FirstOrDefault();
                        // Only the first unbounded clock is reported, at its own location or the
                        // model's when it has none.
                        if (unknownLocation != null)
                        {
                            ceh(string.Empty, $"Cannot determine upper bound for clock variable \"{unknownLocation.Name}\".", Severity.Error, unknownLocation.Location ?? modelConfig.Model.Location);
                            return null;
                        }
                    }
                }


                // Create the state projections

                StateProjection[] projections = null;

                // Compositional projections are needed only when some property uses rare-event
                // simulation without an explicit importance expression; its importance is then
                // derived per component.
                if (propertyConfigs.Any(pc => pc.RareEventSimulationMethod != RareEventSimulationMethod.None && pc.ImportanceExpression == null))
                {
                    projections = AutomatonStateProjections.Create(modelConfig.Model, true, true, false);
                }

                // A property asks for distributed schedulers either directly or through its
                // learning configuration.
                var usedDistributedSchedulers = propertyConfigs.FirstOrDefault(pc => pc.UseDistributedSchedulers || (pc.LearningConfiguration != null && pc.LearningConfiguration.LearnDistributedScheduler)) != null;
                if (usedDistributedSchedulers)
                {
                    // distributed scheduler -- no useful state projections possible

                    if (projections != null)
                    {
                        // Reports at the first property that requested distributed schedulers.
                        ceh(string.Empty, "Cannot combine the use of distributed schedulers with rare-event simulation with compositional importance functions.", Severity.Error, propertyConfigs.First(pc => pc.UseDistributedSchedulers || (pc.LearningConfiguration != null && pc.LearningConfiguration.LearnDistributedScheduler)).Location);
                        return null;
                    }

                    // The loop below reads projections[i + 1] for automaton i, which relies on
                    // slot 0 being the global projection.
                    projections = AutomatonStateProjections.Create(modelConfig.Model, false, false, false);

                    // for distributed schedulers, we need to project out all variables
                    var projectVariables = modelConfig.Model.GlobalVariables.Concat(modelConfig.Model.AutomataComposition.Automata.SelectMany(a => a.Automaton.Variables));
                    // Warns once per component with what its projection keeps. A component keeping
                    // x and its location reads: sees variables "x", "A.location". With nothing
                    // kept it reads: sees no variables.
                    for (var i = 0; i < modelConfig.Model.AutomataComposition.Automata.Length; ++i)
                    {
                        var sha = modelConfig.Model.AutomataComposition.Automata[i].Automaton;

                        // projectVariables covers every global and local variable of the model, so
                        // a component's projection may be reported as seeing variables owned by
                        // other automata.
                        var seenProjectedVariables = (from v in projectVariables where projections[i + 1].ContainsVariable(v) select v.Name);
                        var seenProjectedAutomata = projections[i + 1].ContainsAutomaton(sha) ? new[] { sha.Name + ".location" } : Enumerable.Empty<string>();

                        var seenProjectedItemNames = seenProjectedVariables.Concat(seenProjectedAutomata).ToArray();

                        var seenProjectedItemsText = (seenProjectedItemNames.Length == 0 ? string.Empty : " ") + seenProjectedItemNames.Implode(", ", string.Empty, "\"", "\"", string.Empty);

                        ceh(string.Empty, $"Distributed scheduler for component \"{sha.Name}\" sees {(seenProjectedItemNames.Length == 0 ? "no " : string.Empty)}variable{(seenProjectedItemNames.Length == 1 ? string.Empty : "s")}{seenProjectedItemsText}.", Severity.Warning, sha.SourceLocation);
                    }
                }
                else
                {
                    // Checked only when no distributed scheduler is used, so distributed
                    // schedulers take precedence.
                    var usedPartiallyObservingSchedulers = propertyConfigs.FirstOrDefault(pc => pc.UsePartiallyObservingSchedulers || (pc.LearningConfiguration != null && pc.LearningConfiguration.LearnPartiallyObservingScheduler)) != null;
                    if (usedPartiallyObservingSchedulers)
                    {
                        // uniform resolution for all observable variables -- create fixed state projection

                        if (projections != null)
                        {
                            ceh(string.Empty, "Cannot combine the use of partially-observing schedulers with rare-event simulation with compositional importance functions.", Severity.Error, propertyConfigs.First(pc => pc.UsePartiallyObservingSchedulers || (pc.LearningConfiguration != null && pc.LearningConfiguration.LearnPartiallyObservingScheduler)).Location);
                            return null;
                        }

                        // This array has a single element, and that length of 1 is what sets the
                        // Observable projection kind when the compiled model is built.
                        projections = new[]
                        {
                            new StateProjection(
                                // projecting all automata
                                sha => false,
                                // keeping only observable variables
                                sym => sym.IsObservable)
                        };
                    }
                }


                // Compile the expressions

                var expressions = new Dictionary<Expression, int>();
                // Each map gives every distinct expression the index it had when first added, so
                // an expression shared by several properties is compiled once and all of them
                // store the same index. Time bounds get their own numbering, separate from other
                // expressions.
                var timeConstraints = new Dictionary<Expression, int>();

                var cpropertyConfigs = new List<CompiledPropertyConfiguration>(propertyConfigs.Length);
                for (var i = 0; i < propertyConfigs.Length; ++i)
                {
                    var pc = propertyConfigs[i];

                    var cpc = new CompiledPropertyConfiguration(pc)
                    {
                        PropertyKind = pc.PropertyInfo.Kind,
                        SimulationPropertyTypeId = pc.PropertyInfo.SimulationProperty.Id,
                        RunEvaluatorData = pc.PropertyInfo.Data,
                        RunEvaluatorSettings = pc.PropertyInfo.Settings
                    };

                    // -1 marks a property without an importance expression.
                    if (pc.ImportanceExpression != null)
                    {
                        if (!expressions.ContainsKey(pc.ImportanceExpression))
                            expressions.Add(pc.ImportanceExpression, expressions.Count);
                        cpc.ImportanceExpressionIndex = expressions[pc.ImportanceExpression];
                    }
                    else
                    {
                        cpc.ImportanceExpressionIndex = -1;
                    }

                    // Splits the target-set expression along the per-component projections and
                    // maps Or and And to the configured importance operations. The shared
                    // expression table is passed in as well.
                    if (pc.RareEventSimulationMethod != RareEventSimulationMethod.None && pc.ImportanceExpression == null)
                    {
                        // Construct the formula and obtain the literal -> expression and REs

                        var ce = ComponentisedExpression.ComponentiseExpression(pc.PropertyInfo.SimulationProperty.GetTargetSetExpression(pc.PropertyInfo.Data), StateProjections.Create(modelConfig.Model, true, true), op =>
                        {
                            // For example, Or with ImportanceDisjunctionOperation set to Max
                            // yields Operator.Max. Any other operator, or an unset operation,
                            // yields null.
                            var conjunctionOperation = op == Operator.Or ? pc.ImportanceDisjunctionOperation : op == Operator.And ? pc.ImportanceConjunctionOperation : (ImportanceOperation?)null;

                            switch (conjunctionOperation)
                            {
                                case ImportanceOperation.Add:
                                    return Operator.Add;

                                case ImportanceOperation.Max:
                                    return Operator.Max;

                                case ImportanceOperation.Min:
                                    return Operator.Min;

                                case ImportanceOperation.Mul:
                                    return Operator.Mul;

                                default:
                                    return null;
                            }
                        }, expressions);

                        // An unsupported property is dropped with a warning and never added to
                        // cpropertyConfigs.
                        if (ce == null)
                        {
                            ceh(string.Empty, "Property \"" + pc.Property.Name + "\" is not supported by rare-event simulation and will be ignored.", Severity.Warning, pc.Property.Location);
                            continue;
                        }

                        cpc.TargetSetFormula = ce.Formula;
                        cpc.TargetSetLiteralOwners = ce.LiteralOwners;
                        cpc.TargetSetLiteralIndices = ce.LiteralIndices;
                    }

                    // State and jump expressions share one table with importance expressions; time
                    // bounds go in the separate table.
                    cpc.StateExpressionIndices = Array.ConvertAll(pc.PropertyInfo.StateExpressions, exp =>
                    {
                        if (!expressions.ContainsKey(exp))
                            expressions.Add(exp, expressions.Count);
                        return expressions[exp];
                    });
                    cpc.JumpExpressionIndices = Array.ConvertAll(pc.PropertyInfo.JumpExpressions, exp =>
                    {
                        if (!expressions.ContainsKey(exp))
                            expressions.Add(exp, expressions.Count);
                        return expressions[exp];
                    });
                    cpc.TimeConstraintIndices = Array.ConvertAll(pc.PropertyInfo.TimeBounds, tc =>
                    {
                        if (!timeConstraints.ContainsKey(tc))
                            timeConstraints.Add(tc, timeConstraints.Count);
                        return timeConstraints[tc];
                    });
                    
                    cpropertyConfigs.Add(cpc);
                }
            
                // Reached when every property was dropped above, or when none were given.
                if (cpropertyConfigs.Count == 0)
                {
                    ceh(string.Empty, "There are no compatible properties to evaluate.", Severity.Error, modelConfig.Model.Location);
                    return null;
                }

                // Ordering by stored index rebuilds arrays in which each expression sits at its
                // own index, so the indices kept in the compiled property configs address these
                // arrays directly.
                var otherExpressions = expressions.OrderBy(kvp => kvp.Value).Select(kvp => kvp.Key).ToArray();
                var timeExpressions = timeConstraints.OrderBy(kvp => kvp.Value).Select(kvp => kvp.Key).ToArray();

                // In this case the time-bound array built on the line above is discarded.
                if (modelConfig.ModelType == ModelType.ZonePTA)
                {
                    // timeExpressions is really otherExpressions (not time constraints)
                    timeExpressions = otherExpressions;
                    otherExpressions = Array.Empty<Expression>();
                }
                
                
                // Create the ExplorationConfiguration
                
                ExplorationTimeType timeType;
                ExplorationSamplingType samplingType;
                
                // Every supported model type uses concrete sampling; only the time representation
                // differs.
                switch (modelConfig.ModelType)
                {
                    case ModelType.NonlinearSHA:
                        samplingType = ExplorationSamplingType.Concrete;
                        timeType = ExplorationTimeType.Symbolic;
                        break;
                    
                    case ModelType.SingularSHA:
                        samplingType = ExplorationSamplingType.Concrete;
                        timeType = ExplorationTimeType.Real;
                        break;
                    
                    case ModelType.RegionPTA:
                    case ModelType.RepresentativePTA:
                        samplingType = ExplorationSamplingType.Concrete;
                        timeType = ExplorationTimeType.Regions;
                        break;
                    
                    case ModelType.ZonePTA:
                        samplingType = ExplorationSamplingType.Concrete;
                        timeType = ExplorationTimeType.Zones;
                        break;
                    
                    case ModelType.MA:
                        samplingType = ExplorationSamplingType.Concrete;
                        timeType = ExplorationTimeType.Real;
                        break;
                    
                    case ModelType.MDP:
                        samplingType = ExplorationSamplingType.Concrete;
                        timeType = ExplorationTimeType.Real;
                        break;
                    
                    default:
                        throw new NotImplementedException();
                }
                
                // The safe-code flag passed is the negation of generateUnsafeCode.
                var ec = new ExplorationConfiguration(samplingType, timeType, null, !generateUnsafeCode, generateHashImplementationStrings);
                
                // The preparation phase finishes before the long compilation starts.
                childStates[0].Progress = 1f;
                childStates[0].MarkCompleted();

                // Perform the actual compilation...
                
                try
                {
                    // When no projections were built, an empty array is passed instead of null.
                    var compiledNetwork = NetworkCompilerHelper.Compile(modelConfig.Model, ec, otherExpressions, timeExpressions, maximumClockValues, projections ?? Array.Empty<StateProjection>(), childStates[1], extraStatusString);
                    if (compiledNetwork == null)
                    {
                        return null;
                    }
                
                    // The projection kind is None without projections, Distributed when
                    // distributed schedulers were used, Observable for a single projection, and
                    // Compositional otherwise.
                    var cmodelConfig = new CompiledModelConfiguration(compiledNetwork)
                    {
                        ModelType = modelConfig.ModelType,
                        Source = new CompiledModelSource
                        {
                            Model = modelConfig.Model,
                            Configuration = ec,
                            Expressions = otherExpressions,
                            TimeConstraints = timeExpressions,
                            ClockBounds = maximumClockValues,
                            Projections = projections == null ? CompiledModelSource.ProjectionKind.None : usedDistributedSchedulers ? CompiledModelSource.ProjectionKind.Distributed : projections.Length == 1 ? CompiledModelSource.ProjectionKind.Observable : CompiledModelSource.ProjectionKind.Compositional
                        }
                    };
                
                    // The indices set here follow the layouts built above: global at 0 with
                    // components at 1..n (distributed schedulers and compositional importance
                    // functions), or the single observable projection at 0.
                    if (projections != null)
                    {
                        if (cmodelConfig.Source.Projections != CompiledModelSource.ProjectionKind.Observable)
                        {
                            cmodelConfig.GlobalProjection = 0;
                            cmodelConfig.ComponentProjections = new int[projections.Length - 1];
                            for (var i = 0; i < projections.Length - 1; ++i)
                            {
                                // Component k maps to projection k + 1; with four projections,
                                // ComponentProjections becomes {1, 2, 3}.
                                cmodelConfig.ComponentProjections[i] = i + 1;
                            }
                        }
                        else
                        {
                            cmodelConfig.ObservableProjection = 0;
                        }
                    }
                
                    return (cmodelConfig, cpropertyConfigs.ToArray());
                }
                catch (ErrorException err)
                {
                    // Compilation errors are turned into component errors through ceh instead of
                    // escaping.
                    err.RaiseComponentError(ceh);
                    return null;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during compilation ends quietly with null and no error report.
                    return null;
                }
            }
            finally
            {
                // Runs on every path, including early returns and exceptions, so callers always
                // see the operation completed.
                operationState.MarkCompleted();
            }
        }
    }
}
