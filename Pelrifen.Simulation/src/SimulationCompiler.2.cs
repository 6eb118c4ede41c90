/*
 * Turns a model configuration and its property configurations into compiled forms for simulation.
 * It derives clock upper bounds for the PTA model types, builds state projections when rare-event
 * or distributed-scheduler properties need them, gives each distinct property expression and time
 * bound a shared index, and then passes the index-ordered arrays to NetworkCompilerHelper.
 * Failures are reported through the ComponentErrorHandler and signalled by returning null instead
 * of throwing, and cancellation also returns null. The first worker carries the preparation
 * status, the second is handed to the network compiler, and the finally block marks the whole
 * operation completed on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Exploration;
using Pelrifen.Exploration.Formulas;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.Simulation {
    // the simulation compiler can also be re-used in the verification tool,
    // so this class does only simulation-independent compilation tasks.
    internal static class SimulationCompiler {

        /// <summary>
        /// The returned array holds only the properties that survived; any property rejected for
        /// rare-event simulation is left out, so it can be shorter than propertyConfigs and its
        /// positions need not match the input positions.
        /// </summary>
        public static Tuple<CompiledModelConfiguration, CompiledPropertyConfiguration[]> Compile(
            ModelConfiguration modelConfig, PropertyConfiguration[] propertyConfigs,
            bool generateUnsafeCode,
            bool isDistributed,
            OperationState operationState,
            string extraStatusString,
            ComponentErrorHandler ceh
        ) {
            // The try/finally makes operationState.MarkCompleted run on the early null returns and
            // on exceptions as well as on success.
            try {
                var cancellationToken = operationState.CancellationToken;
                // Cancellation is checked once here before any work; cancellation during network
                // compilation is caught separately further down.
                if (cancellationToken.IsCancellationRequested) {
                    return null;
                }

                var workers = operationState.Bind(1f, 99f);
                workers[0].Status = "Preparing simulator" + extraStatusString + "...";

                // determine upper GCD bounds for clock division
                Dictionary<VariableSymbol, Expression> clockBoundsMap = new Dictionary<VariableSymbol, Expression>();
                {
                    // Only the region, representative and zone PTA types get clock bounds; for
                    // every other type the map stays empty but is still passed to the network
                    // compiler.
                    if (modelConfig.ModelType == ModelType.RegionPTA ||
                        modelConfig.ModelType == ModelType.RepresentativePTA ||
                        modelConfig.ModelType == ModelType.ZonePTA
                    ) {
                        // determine all clock variables
                        var clocks = (
                            modelConfig.Model.GlobalVariables
                            .Where(gvar => ClockType.Instance.Equals(gvar.Type))
                            .Concat(
                                modelConfig.Model.AutomataComposition.Automata
                                .SelectMany(ar =>
                                    ar.Automaton.Variables
                                    .Where(lvar => ClockType.Instance.Equals(lvar.Type))
                                )
                            )
                        ).ToList();
                        // With no clock variables the bound computation is skipped and the map
                        // stays empty.
                        if (clocks.Count > 0) {
                            // determine assignment values
                            var valueBoundsMap = AssignedValueBounds.GetMaximumAssignedValues(modelConfig.Model, onlyClocks: true);
                            // determine GCD bounds for all expressions
                            clockBoundsMap = modelConfig.Model.AllExpressions.GetMaximumClockValues(valueBoundsMap);
                            // remove unbounded clocks, if any, from the mapping
                            foreach (VariableSymbol clock in clocks) {
                                // A clock mapped to null has no bound; removing it makes the
                                // Except below treat it the same as a clock that never appeared in
                                // the map.
                                if (clockBoundsMap.ContainsKey(clock) && clockBoundsMap[clock] == null) {
                                    clockBoundsMap.Remove(clock);
                                }
                            }
                            // make sure the mapping contains all clocks, or fail
                            VariableSymbol unboundedClock = clocks.Except(clockBoundsMap.Keys).FirstOrDefault();
                            // The first clock without a bound aborts the whole compilation,
                            // reported at the clock's location or, if it has none, at the model's
                            // location.
                            if (unboundedClock != null) {
                                ceh.Invoke(
                                    string.Empty,
                                    "Cannot determine upper bound for clock variable \"" + unboundedClock.Name + "\".",
                                    Severity.Error,
                                    unboundedClock.Location ?? modelConfig.Model.Location
                                );
                                return null;
                            }
                        }
                    }
                }

                // gather relevant state projections from properties
                StateProjections stateProjections = null;
                {
                    // by default, do not perform state space reductions.
                    // then, only perform state space reduction if there is
                    // at least one property that makes use of it (i.e. a
                    // rare event importance property without importance 
                    // function expression)
                    if (propertyConfigs.Any(pc => pc.RareEventSimulationMethod != 0 && pc.ImportanceExpression == null)) {
                        // Created only once even when several properties qualify, and shared by
                        // all of them.
                        stateProjections = StateProjections.Create(modelConfig.Model, true, true);
                    }
                }

                // if we use decomposed schedulers, also unconditionally create state projections
                if (propertyConfigs.Any(pc => pc.UseDistributedSchedulers)) {
                    // A non-null value here means some property needs the projections created
                    // above, which are built with different arguments than the
                    // distributed-scheduler ones, so combining both is reported as an error.
                    if (stateProjections != null) {
                        ceh.Invoke(
                            string.Empty,
                            "Cannot combine the use of distributed schedulers with rare-event simulation with compositional importance functions.",
                            Severity.Error,
                            propertyConfigs.First(pc => pc.UseSchedulerSampling && pc.UseDistributedSchedulers).Location
                        );
                        return null;
                    }
                    // Replaces nothing: this point is reached only when no rare-event projection
                    // was created.
                    stateProjections = StateProjections.Create(modelConfig.Model, false, false);

                    // Emits one informational message per automaton naming the variables its
                    // distributed scheduler can see, with "variable" or "variables" chosen by the
                    // count.
                    for (int i = 0; i < modelConfig.Model.AutomataComposition.Automata.Length; i++) {

                        // The component index i is mapped to its projection index, which then
                        // selects that projection's variable list.
                        var variables = stateProjections.VariableProjections[stateProjections.ComponentProjectionIndices[i]];
                        string varStr = Array.ConvertAll(variables, sym => sym.Name).Implode(", ", string.Empty, "\"", "\"", string.Empty);
                        Automaton.Automaton automaton = modelConfig.Model.AutomataComposition.Automata[i].Automaton;
                        ceh.Invoke(
                            string.Empty,
                            "Distributed scheduler for component \"" + automaton.Name + "\" sees variable" + (variables.Length == 1 ? string.Empty : "s") + " " + varStr + ".",
                            Severity.Info,
                            automaton.SourceLocation
                        );
                    }
                }

                // Each distinct expression gets the next free index in insertion order, so one
                // expression used by several properties, or as both importance and state
                // expression, is compiled once; time bounds use a separate index space in the next
                // dictionary.
                var expressions = new Dictionary<Expression, int>();
                var timeConstraints = new Dictionary<Expression, int>();
                // The initial capacity is only a size hint.
                var compiledPropertyConfigs = new List<CompiledPropertyConfiguration>(propertyConfigs.Length);
                for (int i = 0; i < propertyConfigs.Length; i++) {

                    var pc = propertyConfigs[i];
                    var compiledConfig = new CompiledPropertyConfiguration(pc) {
                        PropertyKind = pc.PropertyInfo.Kind,
                        SimulationPropertyTypeId = pc.PropertyInfo.SimulationProperty.Id,
                        RunEvaluatorData = pc.PropertyInfo.Data,
                        RunEvaluatorSettings = pc.PropertyInfo.Settings
                    };

                    // The importance expression shares the index space with state and jump
                    // expressions; -1 marks a property without one.
                    if (pc.ImportanceExpression != null) {
                        if (!expressions.ContainsKey(pc.ImportanceExpression)) {
                            expressions.Add(pc.ImportanceExpression, expressions.Count);
                        }
                        compiledConfig.ImportanceExpressionIndex = expressions[pc.ImportanceExpression];
                    } else {
                        compiledConfig.ImportanceExpressionIndex = -1;
                    }

                    // Rare-event properties without an importance expression get one derived from
                    // their target set, using the state projections created earlier.
                    if (pc.RareEventSimulationMethod != 0 && pc.ImportanceExpression == null) {

                        // convert the component-level target set of the property to a formula that uses component-level
                        // variables (otherwise the interpretation of that target set does not make sense)
                        var componentisedExpression = ComponentisedExpression.ComponentiseExpression(
                            pc.PropertyInfo.SimulationProperty.GetTargetSetExpression(pc.PropertyInfo.Data),
                            stateProjections,
                            (Operator op) => {
                                // Maps conjunction and disjunction to the fast operator picked by
                                // this property's settings, e.g. Max for conjunction yields
                                // FastMax; any other operator or unlisted setting returns null.
                                ImportanceOperation impOp;
                                if (op == Operator.Conjunction) impOp = pc.ImportanceConjunctionOperation;
                                else if (op == Operator.Disjunction) impOp = pc.ImportanceDisjunctionOperation;
                                else return null;
                                switch (impOp) {
                                    case ImportanceOperation.Add: return Operator.FastSum;
                                    case ImportanceOperation.Max: return Operator.FastMax;
                                    case ImportanceOperation.Min: return Operator.FastMin;
                                    case ImportanceOperation.Mul: return Operator.FastProduct;
                                    default: return null;
                                }
                            },
                            expressions
                        );
                        // A property that cannot be componentised is skipped entirely: continue
                        // bypasses the Add at the end of the loop body.
                        if (componentisedExpression == null) {
                            // report when rare event analysis is not supported for the target set of this property
                            ceh.Invoke(string.Empty, "Property \"" + pc.Property.Name + "\" is not supported by rare-event simulation and will be ignored.", Severity.Info, pc.Property.Location);
                            continue;
                        }
                        compiledConfig.TargetSetFormula = componentisedExpression.Formula;
                        compiledConfig.TargetSetLiteralOwners = componentisedExpression.LiteralOwners;
                        compiledConfig.TargetSetLiteralIndices = componentisedExpression.LiteralIndices;
                    }

                    // Each state expression reuses an existing index when already present as a
                    // key, otherwise takes the next one; jump expressions below use the same
                    // scheme and the same dictionary.
                    compiledConfig.StateExpressionIndices = Array.ConvertAll(pc.PropertyInfo.StateExpressions, exp => {
                        if (!expressions.ContainsKey(exp)) {
                            expressions.Add(exp, expressions.Count);
                        }
                        return expressions[exp];
                    });
                    compiledConfig.JumpExpressionIndices = Array.ConvertAll(pc.PropertyInfo.JumpExpressions, exp => {
                        if (!expressions.ContainsKey(exp)) {
                            expressions.Add(exp, expressions.Count);
                        }
                        return expressions[exp];
                    });
                    // Time bounds are numbered in their own dictionary, so index 0 here is
                    // unrelated to expression index 0.
                    compiledConfig.TimeConstraintIndices = Array.ConvertAll(pc.PropertyInfo.TimeBounds, tc => {
                        if (!timeConstraints.ContainsKey(tc)) {
                            timeConstraints.Add(tc, timeConstraints.Count);
                        }
                        return timeConstraints[tc];
                    });

                    compiledPropertyConfigs.Add(compiledConfig);
                }

                // Reached when propertyConfigs was empty or every property was skipped above.
                if (compiledPropertyConfigs.Count == 0) {
                    ceh.Invoke(string.Empty, "There are no compatible properties to evaluate.", Severity.Error, modelConfig.Model.Location);
                    return null;
                }

                // sort expressions to make sure they are in the correct order
                var sortedExpressions = (
                    from kvp in expressions
                    orderby kvp.Value
                    select kvp.Key
                ).ToArray();
                // Ordering by assigned index makes array position equal the stored index, e.g.
                // entries A→0 and B→1 always give [A, B] whatever the dictionary's enumeration
                // order.
                var sortedTimeConstraints = (
                    from kvp in timeConstraints
                    orderby kvp.Value
                    select kvp.Key
                ).ToArray();
                // For zone PTAs the expression array is passed in the time-constraint slot and the
                // expression slot is emptied, so the time bound array collected above is not
                // passed on.
                if (modelConfig.ModelType == ModelType.ZonePTA) {
                    // for zone PTA simulation, the state expressions are passed in the time constraints field
                    sortedTimeConstraints = sortedExpressions;
                    sortedExpressions = new Expression[] { };
                }

                // set up exploration parameters
                var simulationType = modelConfig.ModelType == ModelType.SHA ? ExplorationSamplingType.Uniform : ExplorationSamplingType.SchedulerSampling;
                // MDPs run untimed, region and representative PTAs use discrete clock variables,
                // zone PTAs use zone time, and all other types use continuous time; only SHA uses
                // uniform sampling, the rest use scheduler sampling.
                var treatAsMDP = modelConfig.ModelType == ModelType.MDP;
                ExplorationTimeType timeType;
                if (treatAsMDP) {
                    timeType = ExplorationTimeType.UntimedMDP;
                } else if (modelConfig.ModelType == ModelType.RegionPTA || modelConfig.ModelType == ModelType.RepresentativePTA) {
                    timeType = ExplorationTimeType.CumulativeRewardsDiscreteClockVariables;
                } else if (modelConfig.ModelType == ModelType.ZonePTA) {
                    timeType = ExplorationTimeType.ZoneTime;
                } else {
                    timeType = ExplorationTimeType.ContinuousTime;
                }
                var explorationConfig = new ExplorationConfiguration(simulationType, timeType, null, !generateUnsafeCode);

                // finish up the preparation status
                workers[0].Progress = 1f;
                // The preparation stage ends here, before the network compilation reports through
                // the second worker.
                workers[0].MarkCompleted();

                // compile everything
                CompiledNetwork compiledNetwork;
                // ErrorException is turned into component errors and cancellation into a null
                // result; any other exception propagates after the finally block runs.
                try {
                    compiledNetwork = NetworkCompilerHelper.Compile(
                        modelConfig.Model, explorationConfig, sortedExpressions, sortedTimeConstraints,
                        clockBoundsMap, stateProjections?.AutomataProjections, stateProjections?.VariableProjections,
                        workers[1],
                        extraStatusString, isDistributed
                    );
                    // A null network is passed on as a null result; no error is reported here.
                    if (compiledNetwork == null) {
                        return null;
                    }
                } catch (ErrorException ex) {
                    ex.RaiseComponentError(ceh);
                    return null;
                } catch (OperationCanceledException) {
                    return null;
                }

                // wrap model in simulation-specific representation
                var modelConfiguration = new CompiledModelConfiguration(compiledNetwork) {
                    ModelType = modelConfig.ModelType
                };
                // Projection indices are copied only when projections were created; otherwise both
                // properties keep their initial values.
                if (stateProjections != null) {
                    modelConfiguration.GlobalProjection = stateProjections.GlobalProjectionIndex;
                    modelConfiguration.ComponentProjections = stateProjections.ComponentProjectionIndices;
                }
                return Tuple.Create(modelConfiguration, compiledPropertyConfigs.ToArray());

            }
            finally {
                // Runs on every exit path, including the null returns and propagating exceptions.
                operationState.MarkCompleted();
            }
        }

    }
}
